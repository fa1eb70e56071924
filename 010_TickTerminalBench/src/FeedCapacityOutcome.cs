/*
 * Follows one opened signal chart for 30 seconds after it opened and judges whether the terminal
 * kept up: frames within budget (p95 24 ms, p99 50 ms, no pause over 100 ms), live queue below
 * 4096 and display latency p99 within 200 ms, over at least 20 covered seconds. Only focused
 * frames of the same symbol, session and context count. The load it carried (peak rate, burst,
 * retained trades, history) becomes evidence when it passes.
 */
using System;

namespace TickTerminalBench
{
    public sealed class FeedCapacityOutcome
    {
        private const double WindowSeconds = 30, RequiredCoverage = 20;
        public readonly string Id, Symbol, Prediction;
        public readonly int Session;
        public readonly double Start;
        public string Context;
        public bool Interrupted, TelemetryIncomplete;
        public readonly FeedCapacityWindow Frames = new FeedCapacityWindow();
        public readonly FeedCapacityWindow Frontier = new FeedCapacityWindow();
        public double Covered, MaxFrame;
        public int Tps, Burst, Retained, History, MaxLive;
        private double lastActive = double.NaN;

        public FeedCapacityOutcome(string id, string symbol, int session, string prediction, string context, double start)
        {
            Id = id; Symbol = symbol; Session = session; Prediction = prediction; Context = context; Start = start;
        }

        /// <summary>
        /// Counts one frame toward the outcome when it belongs to it and falls inside the window;
        /// the time since the previous counted frame adds to Covered when under one second.
        /// </summary>
        public void Sample(double now, bool active, double milliseconds, int live, int history, int retained, int tps, int burst)
        {
            if (!active || now < Start || now > Start + WindowSeconds) { lastActive = double.NaN; return; }
            if (!double.IsNaN(lastActive) && now - lastActive < 1) Covered += now - lastActive;
            lastActive = now;
            Frames.Add(milliseconds);
            MaxFrame = Math.Max(MaxFrame, milliseconds);
            MaxLive = Math.Max(MaxLive, live);
            Tps = Math.Max(Tps, tps); Burst = Math.Max(Burst, burst);
            Retained = Math.Max(Retained, retained); History = Math.Max(History, history);
        }

        /// <summary>"pending" until the window has passed, then the first failed condition or frame_quality_passed.</summary>
        public string Result(double now)
        {
            if (Interrupted) return "interrupted";
            if (now < Start + WindowSeconds) return "pending";
            if (TelemetryIncomplete) return "telemetry_incomplete";
            if (Covered < RequiredCoverage) return "insufficient_coverage";
            if (Frames.Percentile(.95) > 24 || Frames.Percentile(.99) > 50 || MaxFrame > 100) return "frame_budget_exceeded";
            if (MaxLive >= 4096) return "live_queue_saturated";
            if (Frontier.Count > 0 && Frontier.Percentile(.99) > 200) return "display_latency_exceeded";
            return "frame_quality_passed";
        }
    }
}
