/*
 * Collects observe-only capacity evidence for a live trade chart. Receive fills per-symbol 100 ms
 * arrival buckets and queues exchange-time markers. Frame records focused frame times and matches
 * markers against the rendered exchange time to measure display latency. Detect turns that state
 * into a logged prediction with a fresh id, and Opened promotes a matching prediction to a tracked
 * outcome. Each later Frame samples tracked outcomes until they resolve, logs them, and may add
 * passing ones as evidence to the per-context profile that Configure loads and a chained
 * background task saves. Flow data is touched only under Sync; the other statics are used without
 * the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TickTerminalBench {
    // Bounded runtime evidence only; prediction never changes entitlement.
    public static class FeedCapacityObserver {
        /// <summary>
        /// Guards Flows and the buckets, markers and latency window inside each Flow; every read or
        /// write of them takes this lock.
        /// </summary>
        static readonly object Sync = new object();
        static readonly Dictionary<string, Flow> Flows = new Dictionary<string, Flow>(StringComparer.OrdinalIgnoreCase);
        static readonly FeedCapacityWindow Frames = new FeedCapacityWindow();
        /// <summary>
        /// Last computed frame-time percentiles; -1 means none have been computed since the last
        /// reset.
        /// </summary>
        static int frameP95 = -1, frameP99 = -1;
        static string activeSymbol = "";
        /// <summary>
        /// All times are seconds from Now; overloadUntil holds the 3 s overload latch set by Frame.
        /// </summary>
        static double lastSample, lastFrame, focusedSince, overloadUntil;
        static int livePending, historyPending;
        static string profilePath;
        /// <summary>
        /// Predictions from Detect not yet opened, keyed by id, at most 128, expired after 30 s.
        /// </summary>
        static readonly Dictionary<string, Decision> Decisions = new Dictionary<string, Decision>();
        static readonly List<FeedCapacityOutcome> Outcomes = new List<FeedCapacityOutcome>();
        static FeedCapacityProfile profile = new FeedCapacityProfile();
        /// <summary>
        /// Time the last evidence was learned; only outcomes starting at or after it may add
        /// evidence, so overlapping windows are not learned twice.
        /// </summary>
        static double lastLearnedEnd;
        /// <summary>
        /// Tail of the save chain; each write continues from it, so profile files are written one
        /// after another in request order.
        /// </summary>
        static Task saveTail = Task.CompletedTask;
        /// <summary>
        /// Type name of a failed background save, handed to the next ObserveOutcomes through
        /// Interlocked.Exchange.
        /// </summary>
        static string saveError;
        public static bool ContextRefreshRequested { get; private set; }
        public static int ProfileEvidenceCount => profile.Evidence.Count;

        /// <summary>
        /// Logs every tracked outcome and unopened decision as incomplete, then clears them with
        /// the frame window and focus state so the next Frame starts a new focus period; Flows and
        /// the profile are kept.
        /// </summary>
        public static void Stop() {
            foreach (var x in Outcomes) ChartTelemetry.Log("feed_capacity_outcome", x.Symbol, "id=" + x.Id + " result=incomplete reason=observation_stopped");
            foreach (var x in Decisions) ChartTelemetry.Log("feed_capacity_outcome", x.Value.Symbol, "id=" + x.Key + " result=incomplete reason=observation_stopped_before_open");
            Outcomes.Clear(); Decisions.Clear(); Frames.Clear(); focusedSince = 0; lastFrame = 0; overloadUntil = 0; frameP95 = frameP99 = -1;
        }
        /// <summary>
        /// A repeat call with the same context only clears the refresh request. On a change,
        /// outcomes already bound to a context are flagged interrupted and the profile is replaced
        /// by an empty one first, so a missing, oversized or rejected file leaves no evidence.
        /// </summary>
        public static void Configure(string context, string directory) {
            ContextRefreshRequested = false;
            if (profile.Context == context) return;
            foreach (var x in Outcomes) if (x.Context != null) x.Interrupted = true;
            profile = new FeedCapacityProfile { Context = context };
            lastLearnedEnd = 0;
            profilePath = Path.Combine(directory, "feed-capacity-" + context + ".json");
            try {
                if (File.Exists(profilePath) && new FileInfo(profilePath).Length <= 65536) {
                    var loaded = JsonUtility.FromJson<FeedCapacityProfile>(File.ReadAllText(profilePath));
                    // The file is taken all or nothing: same context, at most 32 entries, and
                    // every entry needs an id, positive Tps and Burst, and non-negative Retained
                    // and History.
                    if (loaded != null && loaded.Context == context && loaded.Evidence != null && loaded.Evidence.Count <= 32) {
                        bool valid = !loaded.Evidence.Exists(delegate(FeedCapacityEvidence e) {
                            return e == null || string.IsNullOrEmpty(e.Id) || e.Tps <= 0 || e.Burst <= 0 || e.Retained < 0 || e.History < 0;
                        });
                        if (valid) foreach (var e in loaded.Evidence) profile.Add(e);
                    }
                }
            }
            catch (Exception exception) { ChartTelemetry.Log("feed_capacity_profile_error", "-", "operation=load type=" + exception.GetType().Name); }
        }
        /// <summary>
        /// Returns (trades in the last second, busiest 100 ms bucket in the last ten seconds), or
        /// (0, 0) when the symbol is untracked or silent for over 10 s. Time is counted in tenths:
        /// at now 12.34 the tenth is 123, so buckets stamped 24 to 123 count toward the peak and
        /// 114 to 123 toward the sum.
        /// </summary>
        static (int, int) Load(string symbol, double now) {
            lock (Sync) {
                Flow f; if (!Flows.TryGetValue(symbol ?? "", out f) || now - f.LastReceive > 10) return (0, 0);
                long now100 = (long)(now * 10); int l = 0, c = 0;
                for (int i = 0; i < 100; i++) if (now100 - f.Slots[i] >= 0 && now100 - f.Slots[i] < 100) {
                    c = Math.Max(c, f.Counts[i]);
                    if (now100 - f.Slots[i] < 10) l += f.Counts[i];
                }
                return (l, c);
            }
        }
        /// <summary>
        /// Acts only when the id exists and was issued for the same symbol. At eight tracked
        /// outcomes the oldest is logged incomplete and dropped. The new outcome's context stays
        /// null until the next ObserveOutcomes binds it.
        /// </summary>
        public static void Opened(string id, string symbol, int session) {
            Decision decision;
            if (!Decisions.TryGetValue(id, out decision) || decision.Symbol != symbol) return;
            Decisions.Remove(id);
            if (Outcomes.Count >= 8) {
                var old = Outcomes[0];
                ChartTelemetry.Log("feed_capacity_outcome", old.Symbol, "id=" + old.Id + " result=incomplete reason=tracking_capacity");
                Outcomes.RemoveAt(0);
            }
            // Stays set until the next Configure call clears it.
            ContextRefreshRequested = true;
            Outcomes.Add(new FeedCapacityOutcome(id, symbol, session, decision.Prediction, null, Now));
            ChartTelemetry.Log("feed_capacity_opened", symbol, "id=" + id + " session=" + session + " prediction=" + decision.Prediction);
        }
        /// <summary>
        /// Monotonic seconds from Stopwatch, unaffected by wall-clock changes.
        /// </summary>
        public static double Now { get { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; } }
        /// <summary>
        /// Runs on every Frame, focused or not. Each outcome is told whether this frame belongs to
        /// it (focused, same symbol, session and context) and is logged and removed once Result
        /// stops returning "pending".
        /// </summary>
        static void ObserveOutcomes(double now, bool active, string symbol, int session, double ms, int live, int history, int retained) {
            string failed = Interlocked.Exchange(ref saveError, null);
            if (failed != null) ChartTelemetry.Log("feed_capacity_profile_error", "-", "operation=save type=" + failed);
            var load = Load(symbol, now);
            // Walks backward so RemoveAt(i) does not skip an outcome.
            for (int i = Outcomes.Count - 1; i >= 0; i--) {
                var x = Outcomes[i];
                if (x.Context == null) x.Context = profile.Context;
                lock (Sync) {
                    Flow flow;
                    // Overflow of a marker received since the outcome started means its latency
                    // samples were lost, so the outcome is flagged incomplete.
                    if (Flows.TryGetValue(x.Symbol, out flow) && flow.DroppedMarkers > 0 && flow.LastDroppedReceive >= x.Start)
                        x.TelemetryIncomplete = true;
                }
                x.Sample(now, active && x.Symbol == symbol && x.Session == session && x.Context == profile.Context,
                    ms, live, history, retained, load.Item1, load.Item2);
                string result = x.Result(now); if (result == "pending") continue;
                ChartTelemetry.Log("feed_capacity_outcome", x.Symbol, "id=" + x.Id + " prediction=" + x.Prediction + " result=" + result +
                    " frames=" + x.Frames.Count + " coveredSeconds=" + x.Covered.ToString("F2", CultureInfo.InvariantCulture) +
                    " p95Ms=" + x.Frames.Percentile(.95) + " p99Ms=" + x.Frames.Percentile(.99) +
                    " maxFrameMs=" + x.MaxFrame.ToString("F2", CultureInfo.InvariantCulture) +
                    " frontierSamples=" + x.Frontier.Count +
                    " frontierP95Ms=" + x.Frontier.Percentile(.95) +
                    " frontierP99Ms=" + x.Frontier.Percentile(.99));
                if (result == "frame_quality_passed" && x.Start >= lastLearnedEnd && x.Tps > 0 && x.Burst > 0 && profilePath != null) {
                    profile.Add(new FeedCapacityEvidence { Id = x.Id, Tps = x.Tps, Burst = x.Burst, Retained = x.Retained, History = x.History });
                    lastLearnedEnd = now;
                    // The JSON is built here, before the continuation runs, so the file holds the
                    // profile as of this outcome.
                    string path = profilePath, json = JsonUtility.ToJson(profile);
                    // ContinueWith runs after the previous save whether it failed or not, so one
                    // failed write does not stop later ones.
                    saveTail = saveTail.ContinueWith(delegate {
                        try { AtomicUserFile.Write(path, json); }
                        catch (Exception exception) { Interlocked.Exchange(ref saveError, exception.GetType().Name); }
                    });
                    ChartTelemetry.Log("feed_capacity_profile_updated", symbol, "evidence=" + profile.Evidence.Count + " status=provisional");
                }
                Outcomes.RemoveAt(i);
            }
            // Runs only when a second has passed since the last logged sample; decisions 30 s old
            // or more are logged as not_opened and removed.
            if (now - lastSample >= 1 && Decisions.Count > 0) {
                var expired = new List<string>();
                foreach (var entry in Decisions)
                    if (now - entry.Value.Time >= 30) expired.Add(entry.Key);
                foreach (var id in expired) {
                    ChartTelemetry.Log("feed_capacity_outcome", Decisions[id].Symbol, "id=" + id + " result=not_opened");
                    Decisions.Remove(id);
                }
            }
        }
        public static (int, int) CandidateLoad(string symbol) { return Load(symbol, Now); }
        /// <summary>
        /// True for 3 s after any frame over 100 ms or with 4096 or more live items pending;
        /// otherwise only while a focused frame came within 2 s and the last p95 exceeds 24 ms, p99
        /// exceeds 50 ms or pending is at least 4096.
        /// </summary>
        public static bool RuntimeOverloaded => Now < overloadUntil || (Now - lastFrame < 2 &&
            (frameP95 > 24 || frameP99 > 50 || livePending >= 4096));
        /// <summary>
        /// Drops the symbol's flow so a new stream starts with empty buckets, markers and latency
        /// window.
        /// </summary>
        public static void BeginStream(string symbol) {
            if (string.IsNullOrEmpty(symbol)) return;
            lock (Sync) Flows.Remove(symbol);
        }
        // Pure reason precedence so promotion can be tested without Unity timing.
        public static string RuntimeReason(int samples, int p95, int p99, int pending, bool recent) {
            // Checks run in this order, so 5000 pending with 10 samples gives
            // live_queue_saturated, not insufficient_frame_samples.
            if (!recent) return "runtime_unobserved";
            if (pending >= 4096) return "live_queue_saturated";
            if (samples < 1000) return "insufficient_frame_samples";
            if (p95 > 24 || p99 > 50) return "frame_budget_exceeded";
            return "profile_not_calibrated";
        }
        /// <summary>
        /// Empty symbols and non-positive counts are ignored; the marker queued here is consumed by
        /// Frame once that exchange time is rendered.
        /// </summary>
        public static void Receive(string symbol, int count, long latestExchange) {
            if (string.IsNullOrEmpty(symbol) || count <= 0) return;
            double now = Now; long tenth = (long)(now * 10);
            lock (Sync) {
                Flow flow;
                if (!Flows.TryGetValue(symbol, out flow)) {
                    // At 128 flows the least recently touched one is evicted first.
                    if (Flows.Count >= 128) {
                        string oldest = null; double oldestTime = double.MaxValue;
                        foreach (var entry in Flows)
                            if (entry.Value.LastTouched < oldestTime) { oldest = entry.Key; oldestTime = entry.Value.LastTouched; }
                        if (oldest != null) Flows.Remove(oldest);
                    }
                    Flows[symbol] = flow = new Flow();
                }
                // The 100 buckets form a 10 s ring. A bucket stamped with an older tenth is reset
                // before use: at 12.34 the tenth 123 uses index 23, and at 22.34 tenth 223 reuses
                // index 23, clearing the old count.
                int index = (int)(tenth % 100);
                if (flow.Slots[index] != tenth) { flow.Slots[index] = tenth; flow.Counts[index] = 0; }
                flow.Counts[index] += count;
                flow.LastExchange = Math.Max(flow.LastExchange, latestExchange);
                flow.LastReceive = now; flow.LastTouched = now;
                // The oldest marker is dropped and counted so outcomes can tell latency samples
                // were lost.
                if (flow.Markers.Count >= 1024)
                {
                    flow.LastDroppedReceive = flow.Markers.Dequeue().Item2; flow.DroppedMarkers++;
                }
                flow.Markers.Enqueue((latestExchange, now));
            }
        }
        /// <summary>
        /// Uses the same window rules as Load but without its 10 s staleness cutoff, so an idle
        /// flow still reports its message age.
        /// </summary>
        static string FlowFields(string symbol, double now) {
            lock (Sync) {
                Flow flow; if (!Flows.TryGetValue(symbol ?? "", out flow)) return "candidateObserved=0";
                long now100 = (long)(now * 10); int aligned1s = 0, peak100 = 0;
                for (int i = 0; i < 100; i++) if (now100 - flow.Slots[i] >= 0 && now100 - flow.Slots[i] < 100) {
                    peak100 = Math.Max(peak100, flow.Counts[i]);
                    if (now100 - flow.Slots[i] < 10) aligned1s += flow.Counts[i];
                }
                return "candidateObserved=1 aligned100msPeak10s=" + peak100 + " aligned1sTrades=" + aligned1s +
                    " lastMessageAgeMs=" + ((now - flow.LastReceive) * 1000).ToString("F1", CultureInfo.InvariantCulture) +
                    " frontierP95Ms=" + flow.FrontierLatency.Percentile(.95) +
                    " frontierP99Ms=" + flow.FrontierLatency.Percentile(.99) +
                    " frontierSamples=" + flow.FrontierLatency.Count +
                    " markerDropped=" + flow.DroppedMarkers;
            }
        }
        public static void Frame(double milliseconds, bool active, string symbol, int live, int history, long renderedExchangeMs, int session = 0, int retained = 0) {
            double now = Now;
            // Overload is latched before anything else, even for unfocused frames.
            if (milliseconds > 100 || live >= 4096) overloadUntil = now + 3;
            ObserveOutcomes(now, active, symbol, session, milliseconds, live, history, retained);
            // Leaving focus discards the window and percentiles so timings from separate focus
            // periods never mix.
            if (!active) { if (focusedSince != 0) { Frames.Clear(); frameP95 = frameP99 = -1; } focusedSince = 0; return; }
            if (focusedSince == 0) { focusedSince = now; return; } // Do not identify startup restoration as steady state.
            Frames.Add(milliseconds); lastFrame = now; activeSymbol = symbol ?? ""; livePending = live; historyPending = history;
            lock (Sync) {
                Flow flow;
                if (Flows.TryGetValue(activeSymbol, out flow)) {
                    // Consumes each marker whose exchange time is rendered; latency runs from
                    // receipt to this frame, e.g. received at 40.100 and shown at 40.350 gives 250
                    // ms.
                    while (flow.Markers.Count > 0 && flow.Markers.Peek().Item1 <= renderedExchangeMs) {
                        var marker = flow.Markers.Dequeue(); double latency = (now - marker.Item2) * 1000;
                        flow.FrontierLatency.Add(latency);
                        foreach (var outcome in Outcomes) {
                            if (outcome.Symbol == activeSymbol && outcome.Session == session &&
                                now <= outcome.Start + 30 && marker.Item2 >= outcome.Start) outcome.Frontier.Add(latency);
                        }
                    }
                }
            }
            // Percentiles and the sample log refresh at most once per second, so RuntimeOverloaded
            // and Detect may use values up to a second old.
            if (now - lastSample < 1) return; lastSample = now;
            frameP95 = Frames.Percentile(.95); frameP99 = Frames.Percentile(.99);
            string fields = "mode=observe samples=" + Frames.Count + " p95Ms=" + frameP95 + " p99Ms=" + frameP99 +
                " livePending=" + live + " historyPending=" + history +
                " renderedExchangeMs=" + renderedExchangeMs + " " + FlowFields(symbol, now);
            ChartTelemetry.Log("feed_capacity_sample", symbol, fields);
            return;
        }
        public static string Detect(string symbol, string detect, int retained = 0, int expectedHistory = -1) {
            double now = Now;
            // Runtime evidence is recent only if a focused frame came in the last 2 s after at
            // least 5 s of focus.
            string reason = RuntimeReason(Frames.Count, frameP95, frameP99, livePending, now - lastFrame < 2 && focusedSince > 0 && now - focusedSince >= 5);
            string prediction = reason == "frame_budget_exceeded" || reason == "live_queue_saturated" ? "would_block" : "insufficient_evidence";
            var load = Load(symbol, now);
            // Only when every runtime check passes is the profile asked; within_observed_envelope
            // is the one answer giving would_allow_provisional.
            if (reason == "profile_not_calibrated") {
                reason = expectedHistory < 0 ? "candidate_history_unobserved" : profile.Forecast(load.Item1, load.Item2, retained, expectedHistory);
                if (reason == "within_observed_envelope") prediction = "would_allow_provisional";
            }
            string id = Guid.NewGuid().ToString("N");
            // When full, the id is still returned and logged but not tracked, so Opened for it
            // does nothing.
            if (Decisions.Count >= 128) ChartTelemetry.Log("feed_capacity_outcome", symbol, "result=incomplete reason=decision_capacity");
            else Decisions[id] = new Decision { Symbol = symbol, Prediction = prediction, Time = now };
            // Spaces in detect become underscores so the space-separated key=value fields stay
            // intact.
            ChartTelemetry.Log("feed_capacity_decision", symbol, "id=" + id + " policy=capacity-observe-v2 mode=observe decision=" + prediction +
                " reason=" + reason + " calibration=" + FeedCalibrationRegistry.Status + " detect=" + (detect ?? "").Replace(' ', '_') + " activeSymbol=" +
                activeSymbol + " p95Ms=" + frameP95 + " p99Ms=" + frameP99 + " livePending=" + livePending +
                " historyPending=" + historyPending + " " + FlowFields(symbol, now));
            return id;
        }
        /// <summary>
        /// Slots holds each ring bucket's tenth-of-second stamp and Counts its trades; each marker
        /// pairs an exchange time in ms with a receive time in Now seconds.
        /// </summary>
        sealed class Flow {
            public long LastExchange;
            public double LastReceive, LastTouched;
            public long DroppedMarkers;
            public double LastDroppedReceive;
            public readonly long[] Slots = new long[100];
            public readonly int[] Counts = new int[100];
            public readonly Queue<(long, double)> Markers = new Queue<(long, double)>();
            public readonly FeedCapacityWindow FrontierLatency = new FeedCapacityWindow();
        }
        sealed class Decision { public string Symbol, Prediction; public double Time; }
    }
}
