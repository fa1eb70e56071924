/*
 * The tick-level values the market caches, the chart and the feeds pass between them. MarketTick is
 * one drawn trade with its chart position; MarketTickRenderSnapshot is an owned copy of a tick range
 * with the indexes it was cut from. MarketGap is an empty stretch of the chart. MarketInboundTrade is
 * a feed trade waiting to be applied, and MarketTradeApplyCommand the same trade with its chart
 * position and apply source. MarketVisualTimebase maps exchange time to chart positions from an
 * anchor, and MarketTimestampVisualSpread pulls trades that share a timestamp apart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// One trade as drawn: display time, price, size, side and chart position, whether it stands
    /// for an aggregate, and the exchange trade id and time it came from.
    /// </summary>
    public readonly struct MarketTick
    {
        public readonly float Time;
        public readonly float Price;
        public readonly float Size;
        public readonly bool IsBuy;
        public readonly float VisualIndex;
        public readonly bool IsAggregated;
        public readonly string TradeId;
        public readonly long TimeMs;

        public MarketTick(float time, float price, float size, bool isBuy, float visualIndex, bool isAggregated, string tradeId, long timeMs)
        {
            Time = time;
            Price = price;
            Size = size;
            IsBuy = isBuy;
            VisualIndex = visualIndex;
            IsAggregated = isAggregated;
            TradeId = tradeId;
            TimeMs = timeMs;
        }
    }

    /// <summary>
    /// Ticks StartIndex..EndIndex (inclusive) of a store, copied into an array the snapshot owns.
    /// The default value and the empty range (0, -1) hold no ticks.
    /// </summary>
    public readonly struct MarketTickRenderSnapshot
    {
        private readonly MarketTick[] ticks;
        public readonly int StartIndex;
        public readonly int EndIndex;
        public readonly long AbsoluteBaseIndex;
        public readonly int ChartSessionId;

        private MarketTickRenderSnapshot(MarketTick[] ticks, int startIndex, int endIndex, long absoluteBaseIndex, int chartSessionId)
        {
            this.ticks = ticks;
            StartIndex = startIndex;
            EndIndex = endIndex;
            AbsoluteBaseIndex = absoluteBaseIndex;
            ChartSessionId = chartSessionId;
        }

        /// <summary>The array is kept, not copied: the caller hands it over.</summary>
        public static MarketTickRenderSnapshot FromOwnedArray(MarketTick[] ticks, int startIndex, int endIndex, long absoluteBaseIndex, int chartSessionId)
        {
            return new MarketTickRenderSnapshot(ticks ?? Array.Empty<MarketTick>(), startIndex, endIndex, absoluteBaseIndex, chartSessionId);
        }

        public int Count => ticks == null ? 0 : ticks.Length;

        public MarketTick this[int index] => ticks[index];

        /// <summary>
        /// On an external feed a tick keeps the position it was given; the simulator's own ticks
        /// stand at their absolute index, the base index plus the store index.
        /// </summary>
        public float GetVisualIndex(int index, bool useExternalFeed)
        {
            return useExternalFeed ? ticks[index].VisualIndex : AbsoluteBaseIndex + StartIndex + index;
        }
    }

    /// <summary>
    /// An empty chart stretch from VisualStart to VisualEnd lasting Seconds, with the kind and the
    /// reason it is shown under, and its exchange-time span when known (0 otherwise).
    /// </summary>
    public readonly struct MarketGap
    {
        public readonly float VisualStart;
        public readonly float VisualEnd;
        public readonly float Seconds;
        public readonly string Kind;
        public readonly string Reason;
        public readonly long TimeStartMs;
        public readonly long TimeEndMs;

        public MarketGap(float visualStart, float visualEnd, float seconds, string kind, string reason, long timeStartMs = 0L, long timeEndMs = 0L)
        {
            VisualStart = visualStart;
            VisualEnd = visualEnd;
            Seconds = seconds;
            Kind = kind;
            Reason = reason;
            TimeStartMs = timeStartMs;
            TimeEndMs = timeEndMs;
        }
    }

    /// <summary>
    /// A feed trade queued for the main thread, with the feed connection generation and the chart
    /// session it was read under, so the apply side can drop it once either has moved on.
    /// </summary>
    public readonly struct MarketInboundTrade
    {
        public readonly string Symbol;
        public readonly float Price;
        public readonly float Size;
        public readonly bool IsBuy;
        public readonly long TimeMs;
        public readonly int Generation;
        public readonly string TradeId;
        public readonly int ChartSessionId;

        public MarketInboundTrade(string symbol, float price, float size, bool isBuy, long timeMs, int generation = 0, string tradeId = null, int chartSessionId = 0)
        {
            Symbol = symbol;
            Price = price;
            Size = size;
            IsBuy = isBuy;
            TimeMs = timeMs;
            Generation = generation;
            TradeId = tradeId ?? string.Empty;
            ChartSessionId = chartSessionId;
        }
    }

    /// <summary>
    /// One trade ready for MarketSimulator.ApplyExternalTrade: its chart position and display time,
    /// and the apply source that the canonical store classifies it by.
    /// </summary>
    public readonly struct MarketTradeApplyCommand
    {
        public readonly string Symbol;
        public readonly float Price;
        public readonly float Size;
        public readonly bool IsBuy;
        public readonly float VisualIndex;
        public readonly float DisplayTime;
        public readonly bool IsAggregated;
        public readonly long TimeMs;
        public readonly string TradeId;
        public readonly int ChartSessionId;
        public readonly string ApplySource;

        public MarketTradeApplyCommand(string symbol, float price, float size, bool isBuy, float visualIndex, float displayTime,
            bool isAggregated, long timeMs, string tradeId, int chartSessionId, string applySource)
        {
            Symbol = symbol;
            Price = price;
            Size = size;
            IsBuy = isBuy;
            VisualIndex = visualIndex;
            DisplayTime = displayTime;
            IsAggregated = isAggregated;
            TimeMs = timeMs;
            TradeId = tradeId ?? string.Empty;
            ChartSessionId = chartSessionId;
            ApplySource = applySource;
        }

        public static MarketTradeApplyCommand FromTrade(MarketInboundTrade trade, float visualIndex, float displayTime, string applySource, bool isAggregated)
        {
            return new MarketTradeApplyCommand(trade.Symbol, trade.Price, trade.Size, trade.IsBuy, visualIndex, displayTime,
                isAggregated, trade.TimeMs, trade.TradeId, trade.ChartSessionId, applySource);
        }

        /// <summary>A named symbol and a finite positive price and size.</summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(Symbol) &&
            Price > 0f && !float.IsInfinity(Price) &&
            Size > 0f && !float.IsInfinity(Size) &&
            !float.IsNaN(VisualIndex) && !float.IsInfinity(VisualIndex);
    }

    /// <summary>
    /// Chart position of exchange time: AnchorMs stands at AnchorCursor, and each second moves the
    /// position by the ticks per second (at least 1). Example: anchor 10,000 ms at 100 with 48 per
    /// second puts 12,500 ms at 220. The default value has no anchor and is not valid.
    /// </summary>
    public readonly struct MarketVisualTimebase
    {
        public readonly long AnchorMs;
        public readonly float AnchorCursor;

        public MarketVisualTimebase(long anchorMs, float anchorCursor)
        {
            AnchorMs = anchorMs;
            AnchorCursor = anchorCursor;
        }

        public bool IsValid => AnchorMs > 0L && !float.IsNaN(AnchorCursor) && !float.IsInfinity(AnchorCursor);

        public float ToVisualIndex(long timeMs, float ticksPerSecond)
        {
            return AnchorCursor + (timeMs - AnchorMs) / 1000f * Mathf.Max(1f, ticksPerSecond);
        }

        public long ToTimeMs(float visualIndex, float ticksPerSecond)
        {
            return AnchorMs + (long)Math.Round((visualIndex - AnchorCursor) / Mathf.Max(1f, ticksPerSecond) * 1000.0);
        }
    }

    /// <summary>
    /// Trades that share an exchange millisecond are drawn one spacing apart, a tenth of the chart
    /// width of a millisecond, in the order the allocator numbers them.
    /// </summary>
    public static class MarketTimestampVisualSpread
    {
        public static float Spacing(float ticksPerSecond) => Mathf.Max(1f, ticksPerSecond) / 10000f;

        public static float Apply(float visualIndex, int sameTimestampIndex, float ticksPerSecond)
        {
            return visualIndex + Mathf.Max(0, sameTimestampIndex) * Spacing(ticksPerSecond);
        }
    }

    /// <summary>
    /// Numbers the trades of one timestamp run 0, 1, 2, ... in arrival order; a trade id seen
    /// again in the same run gets its first number back. A new timestamp starts a new run.
    /// </summary>
    public sealed class MarketTimestampVisualSpreadAllocator
    {
        private readonly Dictionary<string, int> run = new Dictionary<string, int>(StringComparer.Ordinal);
        private long runTimeMs = long.MinValue;

        public int GetIndex(long timeMs, string tradeId)
        {
            if (timeMs != runTimeMs)
            {
                run.Clear();
                runTimeMs = timeMs;
            }
            string key = tradeId ?? string.Empty;
            if (key.Length > 0 && run.TryGetValue(key, out int known)) return known;
            int index = run.Count;
            run[key.Length > 0 ? key : "#" + index] = index;
            return index;
        }
    }
}
