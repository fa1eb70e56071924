/*
 * Sends focus window, focus tail and active and setup reconciliation requests to the priority HTTP
 * lane; every other request kind falls through default to the background lane.
 */
namespace TickTerminalBench
{
    public static class CacheServiceHttpLanePolicy
    {
        public static CacheServiceHttpLane Select(CacheServiceRequestKind requestKind)
        {
            switch (requestKind)
            {
                case CacheServiceRequestKind.FocusWindow:
                case CacheServiceRequestKind.FocusTail:
                case CacheServiceRequestKind.ActiveReconciliation:
                case CacheServiceRequestKind.SetupReconciliation:
                    return CacheServiceHttpLane.Priority;
                default:
                    return CacheServiceHttpLane.Background;
            }
        }
    }
}
