/*
 * Enumerations for order classes, snapshot coverage, dynamic exit phases, limit display states and
 * exit price basis; their declaration order fixes the underlying values.
 */
namespace Lynx.Trading
{
    public enum BatchOrderClass { Entry, Exit, Protection, Unknown }
    public enum AccountSnapshotCoverage { Observed, RestAccount }

    public enum DynamicExitPhase
    {
        Active,
        ReviewRequired,
        Stopped,
        Unknown,
        Executing
    }

    public enum LimitDisplayState
    {
        Checking,
        Sending,
        Accepted,
        Working,
        PartiallyFilled,
        Unknown
    }

    /// <summary>
    /// Values are set explicitly, so reordering these members keeps their numbers.
    /// </summary>
    public enum DynamicExitPriceBasis { Last = 0, Mark = 1 }
}
