/*
 * Outcomes of adopting protection; Adopted is zero, so an unset value reads as Adopted.
 */
namespace Lynx.Trading.Contracts;

public enum ProtectionAdoptionStatus
{
    Adopted,
    Updated,
    IgnoredStale,
    RejectedScope,
    Unsupported,
    Conflict,
    JournalUnavailable
}
