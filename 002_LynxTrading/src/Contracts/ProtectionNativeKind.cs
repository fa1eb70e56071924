/*
 * Kinds of native protection order, numbered from zero in declaration order.
 */
namespace Lynx.Trading.Contracts;

public enum ProtectionNativeKind
{
    ConditionalMarket,
    NativeManagedMarket,
    NativePositionSlot
}
