/*
 * Collects per-action order latencies into fixed-bucket histograms and hands them off as one
 * report window. Order records under a shared lock while Enabled is set. TakeOrders moves the
 * current histograms and the unsent count into a Window and starts fresh ones, so each window
 * holds only events since the previous call. Window is the serializable report record that the
 * telemetry client fills and stores.
 */
using System;
using System.Linq;
using UnityEngine;

namespace TickTerminalBench
{
    public static class QualityMetrics
    {
        public const string Contract = "lynx-sla-1.0-baseline-20260911";
        private static readonly object Sync = new object();
        /// <summary>
        /// Only these action names are recorded; Order ignores any other string, and this order
        /// fixes the histogram order in each window.
        /// </summary>
        private static readonly string[] Actions = { "limit_client", "amend_client", "cancel_client", "exit_limit_client", "market_client", "stops_client" };
        private static Distribution[] orders = NewOrders();
        private static int unsent;
        /// <summary>
        /// Volatile so the unlocked check in Order sees changes made on other threads.
        /// </summary>
        public static volatile bool Enabled;
        private static Distribution[] NewOrders()
        {
            var result = new Distribution[Actions.Length];
            for (var i = 0; i < result.Length; i++) result[i] = new Distribution { name = Actions[i] };
            return result;
        }
        public static void Order(string action, double ms, bool sent)
        {
            if (!Enabled) return;
            lock (Sync) for (var i = 0; i < Actions.Length; i++) if (Actions[i] == action)
                {
                    // Order latencies use scale 10, so buckets are 0.1 ms wide: 12.34 ms lands in
                    // bucket ceil(123.4) = 124.
                    if (sent) orders[i].Add(ms, 10.0);
                    else unsent++;
                    return;
                }
        }

        public static void TakeOrders(Window window)
        {
            // The arrays are handed over rather than copied, and they are replaced inside the same
            // lock, so no later Order call can write into a window already taken.
            lock (Sync) { window.orders = orders; window.unsentCommands = unsent; orders = NewOrders(); unsent = 0; }
        }

        [Serializable] public sealed class Distribution
        {
            public string name; public int count; public double maxMs;
            /// <summary>
            /// Index 0 holds exact zeros, 1 to 1000 hold the scaled ceiling, and 1001 collects
            /// every larger value through the clamp.
            /// </summary>
            public int[] buckets = new int[1002];
            public void Add(double ms, double scale)
            {
                // NaN, infinite and negative samples are dropped without counting.
                if (double.IsNaN(ms) || double.IsInfinity(ms) || ms < 0.0) return;
                buckets[(int)Math.Min(1001.0, Math.Ceiling(ms * scale))]++; count++; maxMs = Math.Max(maxMs, ms);
            }
        }
        [Serializable] public sealed class Window
        {
            public string contract = Contract; public string sessionId; public string eventId; public string appVersion;
            public string startedUtc; public string endedUtc; public string origin = "terminal"; public string cpu; public string gpu; public string ownerSubject;
            public int ramMb; public int width; public int height; public int sequence; public int excludedFrames;
            public int queueMax; public int historyQueueMax; public int freezes100; public int freezes250;
            public int rollingFreezes300Max; public int unsentCommands;
            public double seconds; public double rateMax; public double activeSeconds; public double continuousActiveSeconds;
            public long writerDropped; public long writerErrors; public long localDropped; public long uploadDropped;
            /// <summary>
            /// orders stays null until TakeOrders fills it.
            /// </summary>
            public Distribution frames = new Distribution { name = "frame" }; public Distribution[] orders;
        }
    }
}
