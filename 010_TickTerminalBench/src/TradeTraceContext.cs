/*
 * Captures which chart a trade trace belongs to (its symbol, chart session id, replay state and
 * visual timebase) and later reports whether the market simulator still shows that same context.
 * Build it when the trace starts and call Matches before trusting results tied to it; a change in
 * any of the four parts makes Matches return false.
 */
using System;
using UnityEngine;

namespace TickTerminalBench {
    internal readonly struct TradeTraceContext {
        private readonly string symbol;
        private readonly int session;
        private readonly bool hasTimebase;
        private readonly bool replay;
        private readonly long anchor;
        private readonly float cursor;

        internal TradeTraceContext(MarketSimulator market, string chartSymbol) {
            symbol = chartSymbol;
            session = market.GetChartSessionId(chartSymbol);
            hasTimebase = market.TryGetSymbolVisualTimebase(chartSymbol, out anchor, out cursor);
            // Replay is stored as the bare IsTradeReplay flag, the same value Matches checks it against.
            replay = market.IsTradeReplay;
        }

        internal bool Matches(MarketSimulator market) {
            if (market == null) return false;
            string current = Lynx.Trading.PaperInstrumentIdentity.IsScoped(symbol)
                ? Lynx.Trading.PaperInstrumentIdentity.Key(market.CurrentInstrument)
                : market.CurrentSymbol;
            if (!string.Equals(symbol, current, StringComparison.Ordinal) || session != market.GetChartSessionId(symbol) || replay != market.IsTradeReplay) return false;
            bool currentHasTimebase = market.TryGetSymbolVisualTimebase(symbol, out long currentAnchor, out float currentCursor);
            // Anchor and cursor must be exactly equal; when neither call found a timebase, the out
            // values are ignored.
            return hasTimebase == currentHasTimebase && (!hasTimebase || anchor == currentAnchor && cursor == currentCursor);
        }
    }
}
