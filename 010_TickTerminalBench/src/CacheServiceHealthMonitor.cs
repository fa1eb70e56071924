/*
 * Turns health probe results into one status line for the chart. Observe compares each successful
 * payload with the previous one to spot restarts, new traffic and rising degradation counters,
 * Failure marks a failed probe, and Evaluate ranks these facts into a title, detail and severity.
 * All three take the same seconds-based clock as now.
 */
using System;

namespace TickTerminalBench
{
    public readonly struct CacheHealthView
    {
        public readonly string Title;
        public readonly string Detail;
        public readonly int Severity; // 0 ok, 1 warning, 2 offline

        public CacheHealthView(string title, string detail, int severity)
        {
            Title = title;
            Detail = detail;
            Severity = severity;
        }
    }

    /// <summary>
    /// A dependency-free health state machine. It distinguishes three useful
    /// failure classes: the Go binary is unreachable, it is reachable but its
    /// Bybit feed is degraded, or its degradation counters advanced.
    /// </summary>
    public sealed class CacheServiceHealthMonitor
    {
        public const double OfflineAfterSeconds = 10d;

        private CacheHealthPayload last;
        private double lastSuccess;
        private double lastTraffic;
        private double warningUntil;
        private string warning;
        private bool failed;
        /// <summary>
        /// -1 means no failure streak is open; Failure sets it once per streak and Observe resets
        /// it.
        /// </summary>
        private double firstFailure = -1d;

        public long RoundTripMs { get; private set; }
        public int SymbolCount => last?.symbols ?? -1;

        public void Observe(CacheHealthPayload next, long roundTripMs, double now)
        {
            // Uptime moving backwards means the service restarted, so its counters started again
            // from zero.
            bool restarted = last != null && next.uptimeMs < last.uptimeMs;
            // Evaluate warns once this traffic timestamp is more than 30 seconds old.
            if (last == null || restarted || next.accepted != last.accepted ||
                next.bybit?.messages != last.bybit?.messages)
            {
                lastTraffic = now;
            }

            if (restarted)
            {
                // Counter baselines are process-local. Continuity resumes on
                // the first successful health probe of the new process.
                warning = null;
                warningUntil = 0d;
            }

            if (last != null && !restarted)
            {
                // Only rises between payloads of the same process count, and only the first cause
                // in this order is shown: fanout and validation drops rising together show
                // DELIVERY DROPS.
                string cause = next.fanoutDrops > last.fanoutDrops ? "DELIVERY DROPS" :
                    next.validationDrops > last.validationDrops ? "INVALID TRADES" :
                    next.timeRegressions > last.timeRegressions ? "OUT-OF-ORDER TRADES" :
                    (next.bybit?.parseErrors ?? 0) > (last.bybit?.parseErrors ?? 0)
                        ? "FEED PARSE ERRORS" : null;
                if (cause != null)
                {
                    warning = cause;
                    // A rise seen at now 100 keeps the warning until 110 unless a later rise
                    // extends it.
                    warningUntil = now + OfflineAfterSeconds;
                }
            }

            last = next;
            lastSuccess = now;
            RoundTripMs = Math.Max(0L, roundTripMs);
            failed = false;
            firstFailure = -1d;
        }

        public void Failure(double now)
        {
            if (firstFailure < 0d) firstFailure = now;
            failed = true;
        }

        /// <summary>
        /// The first matching check wins, so an offline or failed probe hides every softer warning.
        /// </summary>
        public CacheHealthView Evaluate(double now)
        {
            if (last == null)
            {
                // Before any success, failures are a warning for 10 seconds and offline after
                // that: a first failure at 5 is offline from now 15.
                if (failed && now - firstFailure >= OfflineAfterSeconds)
                {
                    return new CacheHealthView(
                        "CACHE OFFLINE", "NO RESPONSE · RETRYING", 2);
                }
                return new CacheHealthView(
                    "CACHE CHECK",
                    failed ? "NO RESPONSE · RETRYING" : "CONNECTING", 1);
            }
            // Health older than 10 seconds is offline whether or not probes are failing.
            if (now - lastSuccess > OfflineAfterSeconds)
            {
                return new CacheHealthView(
                    "CACHE OFFLINE", "HEALTH EXPIRED · RETRYING", 2);
            }
            if (failed)
            {
                return new CacheHealthView("CACHE WARN", "PROBE FAILED · RETRYING", 1);
            }
            if (!string.Equals(last.status, "READY", StringComparison.OrdinalIgnoreCase))
            {
                return new CacheHealthView(
                    "CACHE WAIT", "SERVER " + last.status.ToUpperInvariant(), 1);
            }
            if (last.bybit == null)
            {
                return new CacheHealthView("CACHE WARN", "FEED STATE UNKNOWN", 1);
            }
            if (!last.bybit.connected)
            {
                return new CacheHealthView(
                    "CACHE WARN", "BYBIT FEED DISCONNECTED", 1);
            }
            if (!last.memoryBounded)
            {
                return new CacheHealthView(
                    "CACHE WARN", "MEMORY LIMIT WARNING", 1);
            }
            if (now < warningUntil)
            {
                return new CacheHealthView("CACHE WARN", warning, 1);
            }
            if (RoundTripMs > 1000L)
            {
                return new CacheHealthView("CACHE SLOW", "HTTP RESPONSE > 1s", 1);
            }
            if (last.symbols <= 0)
            {
                return new CacheHealthView("CACHE WAIT", "NO ACTIVE SYMBOLS", 1);
            }
            if (now - lastTraffic > 30d)
            {
                return new CacheHealthView("CACHE WARN", "NO NEW FEED MESSAGES > 30s", 1);
            }
            return new CacheHealthView("CACHE OK", "LIVE · HISTORY UNVERIFIED", 0);
        }

        /// <summary>
        /// Only a healthy view with non-negative elapsed and no completed prefetch is replaced:
        /// elapsed 12 shows WARMING UP at severity 1, and from 30 on HISTORY WAIT at severity 2.
        /// </summary>
        public static CacheHealthView WithPrefetch(
            CacheHealthView service, double elapsed, int completed)
        {
            if (elapsed < 0d || service.Severity != 0 || completed > 0) return service;
            bool stalled = elapsed >= 30d;
            return new CacheHealthView(
                stalled ? "HISTORY WAIT" : "WARMING UP",
                stalled ? "NO PREFETCH DATA · CHECK FEED" : "LOADING CHART HISTORY",
                stalled ? 2 : 1);
        }
    }
}
