/*
 * Adds two private nested types to the partial BybitPublicFeed component: a per-frame record
 * pairing a TickRepairRequest with its applied and expected visible trade counts and a
 * DetectSetupVerificationTicket, and a two-value repair lane enum.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using Lynx.ChartData.Canonical;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public sealed partial class BybitPublicFeed : MonoBehaviour
    {
        private struct RepairApplyFrameStats
        {
            public TickRepairRequest Request;
            public int AppliedTrades;
            public int ExpectedVisibleTrades;
            public DetectSetupVerificationTicket DetectSetupTicket;
        }

        /// <summary>
        /// The values are explicit, so Active is 0 and is what default(TickRepairLane) yields.
        /// </summary>
        private enum TickRepairLane
        {
            Active = 0,
            Background = 1
        }
    }
}
