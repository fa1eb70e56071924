/*
 * Holds the state of one open chart as an immutable value. Open starts a session in the Opening
 * state, WithTimebase and the Mark methods return copies with a new timebase or state, and Close
 * ends it. Accepts lets trade handlers drop trades whose symbol or session id no longer matches
 * the chart. Every construction trims and upper-cases the symbol, and every transition keeps the
 * symbol, session id and open time.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace TickTerminalBench
{
    public readonly struct ChartSession
    {
        public readonly string Symbol;
        public readonly int SessionId;
        public readonly ChartSessionState State;
        public readonly MarketVisualTimebase Timebase;
        public readonly long OpenStartedAtMs;
        public readonly long LastVisibleTradeTimeMs;
        public readonly string DegradedReason;

        /// <summary>
        /// A default ChartSession has session id 0 and no symbol, so it is never open; constructed
        /// sessions always have an id of at least 1.
        /// </summary>
        public bool IsOpen => SessionId > 0 && !string.IsNullOrEmpty(Symbol) && State != ChartSessionState.Closed;
        public bool HasRenderableTimebase => Timebase.IsValid;

        private ChartSession(
            string symbol,
            int sessionId,
            ChartSessionState state,
            MarketVisualTimebase timebase,
            long openStartedAtMs,
            long lastVisibleTradeTimeMs,
            string degradedReason)
        {
            Symbol = NormalizeSymbol(symbol);
            SessionId = Math.Max(1, sessionId);
            State = state;
            Timebase = timebase;
            OpenStartedAtMs = Math.Max(0L, openStartedAtMs);
            LastVisibleTradeTimeMs = Math.Max(0L, lastVisibleTradeTimeMs);
            DegradedReason = degradedReason ?? string.Empty;
        }

        public static ChartSession Open(string symbol, int sessionId, long openStartedAtMs, MarketVisualTimebase timebase = default)
        {
            return new ChartSession(symbol, sessionId, ChartSessionState.Opening, timebase, openStartedAtMs, 0L, string.Empty);
        }

        public ChartSession WithTimebase(MarketVisualTimebase timebase)
        {
            return new ChartSession(Symbol, SessionId, State, timebase, OpenStartedAtMs, LastVisibleTradeTimeMs, DegradedReason);
        }

        public ChartSession MarkLive(long lastVisibleTradeTimeMs)
        {
            // Going live records the last visible trade time and clears any degraded reason, while
            // repairing and degraded states replace that reason and Close keeps it.
            return new ChartSession(Symbol, SessionId, ChartSessionState.Live, Timebase, OpenStartedAtMs, lastVisibleTradeTimeMs, string.Empty);
        }

        public ChartSession MarkRepairing(string reason)
        {
            return new ChartSession(Symbol, SessionId, ChartSessionState.Repairing, Timebase, OpenStartedAtMs, LastVisibleTradeTimeMs, reason);
        }

        public ChartSession MarkDegraded(string reason)
        {
            return new ChartSession(Symbol, SessionId, ChartSessionState.Degraded, Timebase, OpenStartedAtMs, LastVisibleTradeTimeMs, reason);
        }

        public ChartSession Close()
        {
            return new ChartSession(Symbol, SessionId, ChartSessionState.Closed, Timebase, OpenStartedAtMs, LastVisibleTradeTimeMs, DegradedReason);
        }

        public bool Accepts(string symbol, int chartSessionId)
        {
            // The incoming symbol is normalized the same way, so " btcusdt " with the right id
            // matches a session opened for "BTCUSDT"; a closed session accepts nothing.
            return IsOpen && SessionId == chartSessionId &&
                   string.Equals(Symbol, NormalizeSymbol(symbol), StringComparison.Ordinal);
        }

        private static string NormalizeSymbol(string symbol)
        {
            return (symbol ?? string.Empty).Trim().ToUpperInvariant();
        }
    }
}
