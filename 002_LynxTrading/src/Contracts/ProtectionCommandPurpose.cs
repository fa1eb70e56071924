/*
 * Purposes a protection command can carry; ManagePosition is zero, the default value.
 */
namespace Lynx.Trading.Contracts;

public enum ProtectionCommandPurpose
{
    ManagePosition,
    RemoveFlatOrphan
}
