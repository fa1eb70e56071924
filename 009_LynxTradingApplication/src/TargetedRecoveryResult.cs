/*
 * Reports how a targeted recovery ended, as one RecoveryOutcome plus a count of applied events.
 */
namespace Lynx.Trading.Application;

public enum RecoveryOutcome
{
    Applied,
    NoEvidence,
    SessionChanged,
    Stopped,
    QueryFailed,
    InvalidEvidence
}

public sealed class TargetedRecoveryResult
{
    public RecoveryOutcome Outcome { get; }
    public int AppliedEvents { get; }

    /// <summary>
    /// AppliedEvents is 0 when the caller passes only an outcome.
    /// </summary>
    internal TargetedRecoveryResult(RecoveryOutcome outcome, int appliedEvents = 0)
    {
        Outcome = outcome;
        AppliedEvents = appliedEvents;
    }
}
