/*
 * Gives each trade a value identity so that duplicates compare and hash equal. A key with a trade
 * ID compares on symbol and ID alone. A key without one compares on symbol, exchange time, price
 * and size scaled to integer ticks, and side. FromTrade is the only way to build a non-default
 * key, and a key with an ID never equals one without, even for the same trade. StableKey applies
 * the same split as a string.
 */
using System;

namespace TickTerminalBench
{
    /// <summary>
    /// Stable market trade identity. Trade IDs are authoritative when present; otherwise
    /// the exchange time, quantized price/size and side form an explicit fallback identity.
    /// </summary>
    public readonly struct MarketTradeKey : IEquatable<MarketTradeKey>
    {
        public readonly string Symbol;
        public readonly string TradeId;
        public readonly long TimeMs;
        public readonly long PriceTicks;
        public readonly long SizeTicks;
        public readonly bool IsBuy;
        public readonly bool HasTradeId;

        private MarketTradeKey(string symbol, string tradeId, long timeMs,
            long priceTicks, long sizeTicks, bool isBuy, bool hasTradeId)
        {
            // Null inputs become empty strings. A default struct still holds null fields, and
            // IsValid reports such a struct as invalid.
            Symbol = symbol ?? string.Empty;
            TradeId = tradeId ?? string.Empty;
            TimeMs = timeMs;
            PriceTicks = priceTicks;
            SizeTicks = sizeTicks;
            IsBuy = isBuy;
            HasTradeId = hasTradeId;
        }

        /// <summary>A trade must have a symbol and at least one durable identity component.</summary>
        public bool IsValid { get { return !string.IsNullOrEmpty(Symbol) && (HasTradeId || TimeMs > 0); } }

        /// <summary>Stable lookup key: the trade ID, or the fallback identity components.</summary>
        public string StableKey
        {
            get
            {
                // Example fallback key: symbol "ABC", TimeMs 5, price 1.5, size 2, buy gives
                // "ABC|FP|5|150000000|200000000|B".
                return HasTradeId
                    ? TradeId
                    : Symbol + "|FP|" + TimeMs + "|" + PriceTicks + "|" + SizeTicks + "|" + (IsBuy ? "B" : "S");
            }
        }

        public bool Equals(MarketTradeKey other)
        {
            if (!string.Equals(Symbol, other.Symbol, StringComparison.Ordinal) ||
                HasTradeId != other.HasTradeId) return false;
            if (HasTradeId) return string.Equals(TradeId, other.TradeId, StringComparison.Ordinal);
            return TimeMs == other.TimeMs && PriceTicks == other.PriceTicks &&
                   SizeTicks == other.SizeTicks && IsBuy == other.IsBuy;
        }

        public override bool Equals(object obj) { return obj is MarketTradeKey other && Equals(other); }

        public override int GetHashCode()
        {
            // Hashes exactly the fields that Equals compares in each branch, so equal keys always
            // produce equal hashes.
            return HasTradeId
                ? HashCode.Combine(Symbol, TradeId, true)
                : HashCode.Combine(Symbol, TimeMs, PriceTicks, SizeTicks, IsBuy);
        }

        /// <summary>Create an identity from a trade. Trade ID wins when available.</summary>
        public static MarketTradeKey FromTrade(string normalizedSymbol, long timeMs,
            float price, float size, bool isBuy, string tradeId = "")
        {
            // An empty symbol yields default, and IsValid is false for that value.
            if (string.IsNullOrEmpty(normalizedSymbol)) return default;
            // A whitespace-only ID counts as absent. The ID is trimmed, so " 42 " and "42" match.
            // Time, price and size are zeroed because ID keys ignore them.
            if (!string.IsNullOrWhiteSpace(tradeId))
                return new MarketTradeKey(normalizedSymbol, tradeId.Trim(), 0, 0, 0, false, true);
            return new MarketTradeKey(normalizedSymbol, string.Empty, timeMs, Quantize(price), Quantize(size), isBuy, false);
        }

        private static long Quantize(float value)
        {
            // Scales by 1e8 in double precision and rounds halves away from zero. For example,
            // 0.1f is about 0.10000000149, which becomes 10000000.149 and rounds to 10000000.
            return (long)Math.Round(value * 100000000.0, MidpointRounding.AwayFromZero);
        }
    }
}
