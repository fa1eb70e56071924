/*
 * Origins of a protection observation; NativeObserved is zero, so it is the default.
 */
namespace Lynx.Trading.Contracts;

public enum ProtectionObservationOrigin
{
    NativeObserved,
    Attached
}
