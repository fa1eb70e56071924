/*
 * The identity keys the two trade stores in MarketGap.cs deduplicate by. The plain key is the whole
 * trade (time, price, size, side and id), so only a true repeat matches it; the canonical key is the
 * exchange trade id alone, and is empty for a trade without one, so the same trade seen again with
 * another time or chart position still matches.
 */
using System.Globalization;

namespace TickTerminalBench
{
    public sealed partial class MarketTradeEventStore
    {
        private static string BuildKey(MarketTradeEvent item)
        {
            return item.Symbol + "|" + item.TimeMs.ToString(CultureInfo.InvariantCulture) + "|" +
                item.Price.ToString("R", CultureInfo.InvariantCulture) + "|" + item.Size.ToString("R", CultureInfo.InvariantCulture) + "|" +
                (item.IsBuy ? "B" : "S") + "|" + item.TradeId;
        }

        private static string BuildCanonicalKey(MarketTradeEvent item)
        {
            return string.IsNullOrWhiteSpace(item.TradeId) ? string.Empty : item.Symbol + "|ID|" + item.TradeId.Trim();
        }
    }

    public sealed partial class MarketRenderTradeStore
    {
        /// <summary>A tick without exchange time or id is told apart by its chart position.</summary>
        private static string BuildKey(MarketTick tick)
        {
            string when = tick.TimeMs > 0 || !string.IsNullOrEmpty(tick.TradeId)
                ? tick.TimeMs.ToString(CultureInfo.InvariantCulture)
                : "V" + tick.VisualIndex.ToString("R", CultureInfo.InvariantCulture);
            return when + "|" + tick.Price.ToString("R", CultureInfo.InvariantCulture) + "|" +
                tick.Size.ToString("R", CultureInfo.InvariantCulture) + "|" + (tick.IsBuy ? "B" : "S") + "|" + tick.TradeId;
        }

        private static string BuildCanonicalKey(MarketTick tick)
        {
            return string.IsNullOrWhiteSpace(tick.TradeId) ? string.Empty : "ID|" + tick.TradeId.Trim();
        }
    }
}
