/*
 * The key a repair request is tracked under by the detect-setup transactions and the apply-batch
 * tracker: the request's window identity (TickRepairRequest.Key), or its own request id when the
 * window has none, so repeats of one window merge and unrelated requests stay apart.
 */
namespace TickTerminalBench
{
    public sealed partial class DetectSetupTransactionCoordinator
    {
        private static string KeyFor(TickRepairRequest request) =>
            string.IsNullOrEmpty(request.Key) ? request.RequestId ?? string.Empty : request.Key;
    }

    public sealed partial class RepairApplyBatchTracker
    {
        private static string KeyFor(TickRepairRequest request) =>
            string.IsNullOrEmpty(request.Key) ? request.RequestId ?? string.Empty : request.Key;
    }
}
