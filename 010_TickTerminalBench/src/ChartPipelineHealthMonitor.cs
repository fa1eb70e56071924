/*
 * Samples, once a second, the twelve resources chart data accuracy and smooth rendering rest on:
 * frame time, the exchange clock, the feed connection, the live, repair and history queues, trade
 * throughput, the age of the newest drawn trade, visible gaps, gap coverage, chart build time and
 * managed memory. Each resource reports a value, a reason and a severity (0 OK, 1 pressure,
 * 2 blocker; a blocker is not OK) and keeps its last 600 OK/not-OK samples for the timeline the
 * overlay draws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class ChartPipelineHealthMonitor : MonoBehaviour
    {
        /// <summary>
        /// Six hundred samples at the one-second sample rate keep ten minutes of timeline.
        /// </summary>
        private const int HistoryLength = 600;

        public sealed class ResourceState
        {
            /// <summary>
            /// A ring buffer: historyStart is the slot of the oldest sample, and historyCount grows
            /// to HistoryLength and then stays there.
            /// </summary>
            private readonly bool[] history = new bool[HistoryLength];
            private int historyStart, historyCount;

            public string Name { get; }
            public string Description { get; }
            public string Value { get; private set; } = "—";
            public string Reason { get; private set; } = "waiting for the first sample";
            public int Severity { get; private set; }
            public bool IsOk => Severity < 2;
            public int HistoryCount => historyCount;

            internal ResourceState(string name, string description)
            {
                Name = name;
                Description = description;
            }

            /// <summary>Samples are indexed oldest first; an index outside the kept samples reads nothing.</summary>
            public bool TryGetHistorySample(int index, out bool isOk)
            {
                isOk = false;
                if (index < 0 || index >= historyCount) return false;
                // For example, after 605 records historyStart is 5, so index 0 reads slot 5 and
                // index 599 reads slot (5 + 599) % 600 = 4.
                isOk = history[(historyStart + index) % HistoryLength];
                return true;
            }

            internal void Record(string value, int severity, string reason)
            {
                Value = value;
                Severity = severity;
                Reason = reason;
                // IsOk is read after Severity is set, so the stored sample matches the new
                // severity. Until the buffer is full it appends. After that it overwrites the
                // oldest slot and moves the start one step on.
                if (historyCount < HistoryLength) history[(historyStart + historyCount++) % HistoryLength] = IsOk;
                else { history[historyStart] = IsOk; historyStart = (historyStart + 1) % HistoryLength; }
            }
        }

        private readonly List<ResourceState> resources = new List<ResourceState>();
        private BybitPublicFeed feed;
        private TickChartRenderer chart;
        private float nextSample, smoothedFrameMs;

        public IReadOnlyList<ResourceState> Resources => resources;

        private void Awake()
        {
            // The order of this list fixes the indexes that Sample writes to, so reordering it
            // moves values onto the wrong resource.
            foreach (var (name, description) in new[]
            {
                ("Frame time", "Smoothed time of one terminal frame"),
                ("Exchange clock", "Exchange time sync used for trade ages"),
                ("Feed connection", "Live market stream for the open chart"),
                ("Live queue", "Live trades waiting to be applied"),
                ("Repair queue", "Repair and setup trades waiting"),
                ("History queue", "Progressive history trades waiting"),
                ("Throughput", "Trades received and rendered per second"),
                ("Newest trade", "Age of the newest drawn trade"),
                ("Visible gaps", "Empty stretches on the visible chart"),
                ("Gap coverage", "Result of the last gap repair check"),
                ("Chart build", "Time to build the chart mesh"),
                ("Memory", "Managed memory in use")
            })
                resources.Add(new ResourceState(name, description));
        }

        private void Update()
        {
            float frameMs = Time.unscaledDeltaTime * 1000f;
            // An exponential moving average that gives each new frame a weight of 0.1, seeded by
            // the first frame. For example, a smoothed 16 ms followed by a 116 ms frame gives 14.4
            // + 11.6 = 26.0 ms.
            smoothedFrameMs = smoothedFrameMs <= 0f ? frameMs : smoothedFrameMs * 0.9f + frameMs * 0.1f;
            // Smoothing runs every frame, but sampling runs only once a second of unscaled time.
            // nextSample starts at 0, so the first frame samples at once.
            if (Time.unscaledTime < nextSample) return;
            nextSample = Time.unscaledTime + 1f;
            // The lookups repeat at each sample while they are null, so a feed or chart created
            // later is still found.
            if (feed == null) feed = FindObjectOfType<BybitPublicFeed>();
            if (chart == null) chart = FindObjectOfType<TickChartRenderer>();
            Sample();
        }

        /// <summary>
        /// Both thresholds are inclusive: with (50, 250), a value of exactly 50 grades 1 and 250
        /// grades 2.
        /// </summary>
        private static int Grade(double value, double pressure, double blocker) => value >= blocker ? 2 : value >= pressure ? 1 : 0;

        private static string Number(double value, string format = "0") => value.ToString(format, CultureInfo.InvariantCulture);

        private void Sample()
        {
            bool live = feed != null && !string.IsNullOrEmpty(feed.SubscribedSymbol);
            resources[0].Record(Number(smoothedFrameMs, "0.0") + " ms", Grade(smoothedFrameMs, 50, 250), "frame budget 50 ms");
            // An unsynced clock is a blocker only while a symbol is subscribed; otherwise it is
            // only pressure.
            resources[1].Record(ExchangeClock.IsReady ? "±" + Number(ExchangeClock.UncertaintyMs) + " ms" : "not synced",
                ExchangeClock.IsReady ? Grade(ExchangeClock.UncertaintyMs, 250, 1000) : live ? 2 : 1, "trade ages need a synced clock");
            // Without a feed or a subscribed symbol the connection grades 1. A subscribed feed
            // grades 0 when connected and 2 in any other state.
            resources[2].Record(feed == null ? "no feed" : feed.IsConnected ? "connected" : feed.IsConnecting ? "connecting" : feed.Status,
                feed == null || !live ? 1 : feed.IsConnected ? 0 : 2, live ? feed.SubscribedSymbol : "no chart open");
            // A missing feed reads as empty queues, which grade 0.
            int liveQueue = feed?.PendingTradeCount ?? 0, repairQueue = feed?.PendingRepairTradeCount ?? 0, historyQueue = feed?.PendingProgressiveHistoryTradeCount ?? 0;
            resources[3].Record(Number(liveQueue), Grade(liveQueue, 2000, 10000), "applied within frame budgets");
            resources[4].Record(Number(repairQueue), Grade(repairQueue, 5000, 50000), feed?.RepairStatus ?? string.Empty);
            resources[5].Record(Number(historyQueue), Grade(historyQueue, 20000, 100000), feed?.OpenPipelineStatus ?? string.Empty);
            int received = feed?.TradesReceivedPerSecond ?? 0, rendered = feed?.TradesRenderedPerSecond ?? 0;
            // Integer division halves the received rate. With 5 received, the bound is 2, so 1
            // drawn is pressure and 2 drawn is OK.
            resources[6].Record("rx " + Number(received) + "/s · drawn " + Number(rendered) + "/s",
                received > 0 && rendered < received / 2 ? 1 : 0, "drawn trades keep up with received ones");
            long newest = chart != null ? chart.LastRenderedTradeTimeMs : 0L;
            // With no drawn trade, the age is infinite and shows as "none". A newest trade ahead
            // of the clock clamps to 0. A trade 10,000 ms old reads 10.0 s.
            double age = newest > 0L ? Math.Max(0L, ExchangeClock.UtcNowMs - newest) / 1000d : double.PositiveInfinity;
            // Age is graded only while live and connected; in that state an infinite age grades 2.
            resources[7].Record(double.IsInfinity(age) ? "none" : Number(age, "0.0") + " s", live && feed.IsConnected ? Grade(age, 5, 30) : 0, chart?.LastRenderedSymbol ?? string.Empty);
            int gaps = chart?.LastGapCount ?? 0;
            // One to three gaps are pressure, and four or more are a blocker.
            resources[8].Record(Number(gaps), gaps == 0 ? 0 : gaps <= 3 ? 1 : 2, chart?.LastGapKind ?? "OK");
            // A blocking coverage result grades 2 before the verified check is considered; an
            // unverified result grades 1.
            resources[9].Record(feed == null || !feed.HasLastGapLifecycle ? "no repair yet" : feed.LastGapCoverageVerified ? "verified" : "unverified",
                feed != null && feed.LastGapCoverageBlocking ? 2 : feed != null && feed.HasLastGapLifecycle && !feed.LastGapCoverageVerified ? 1 : 0,
                feed?.LastGapCoverageConclusion ?? string.Empty);
            double build = chart?.LastBuildMilliseconds ?? 0d;
            resources[10].Record(Number(build, "0.00") + " ms", Grade(build, 8, 20), chart?.LastRenderLayerMode ?? string.Empty);
            // Passing false reads the heap without forcing a collection; 1048576 bytes make one
            // megabyte here.
            double megabytes = GC.GetTotalMemory(false) / 1048576d;
            resources[11].Record(Number(megabytes) + " MB", Grade(megabytes, 1500, 3000), "managed heap");
        }
    }
}
