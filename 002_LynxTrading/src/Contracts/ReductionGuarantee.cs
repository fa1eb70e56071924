/*
 * Guarantees that an order only reduces; Unsupported is zero, so unset means unsupported.
 */
namespace Lynx.Trading.Contracts;

public enum ReductionGuarantee
{
    Unsupported,
    NativeReduceOnly,
    NativeLegClose
}
