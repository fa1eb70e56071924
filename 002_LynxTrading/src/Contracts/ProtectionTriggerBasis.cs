/*
 * Price bases a protection trigger can use; Last is zero, the default.
 */
namespace Lynx.Trading.Contracts;

public enum ProtectionTriggerBasis
{
    Last,
    Mark,
    Index
}
