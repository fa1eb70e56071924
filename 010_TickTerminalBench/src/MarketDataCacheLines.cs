/*
 * The cache file's line forms, the inverse of MarketDataCache's TryParseLine and
 * TryParseCandleLine: tab-separated invariant text, a trade as time, price, size, side (B or S) and
 * trade id, a candle as time, open, high, low, close and volume. A trade's key is its exchange id
 * when it has one, otherwise its time, price, size and side (MarketTradeKey's split).
 */
using System.Globalization;

namespace TickTerminalBench
{
    public sealed partial class MarketDataCache
    {
        private static string BuildTradeKey(CachedMarketTrade trade) =>
            MarketTradeKey.FromTrade(trade.Symbol, trade.TimeMs, trade.Price, trade.Size, trade.IsBuy, trade.TradeId).StableKey;

        private static string FormatLine(CachedMarketTrade trade)
        {
            return trade.TimeMs.ToString(CultureInfo.InvariantCulture) + "\t" +
                trade.Price.ToString("R", CultureInfo.InvariantCulture) + "\t" +
                trade.Size.ToString("R", CultureInfo.InvariantCulture) + "\t" +
                (trade.IsBuy ? "B" : "S") + "\t" + trade.TradeId;
        }

        private static string FormatLine(CachedMarketCandle candle)
        {
            return candle.TimeMs.ToString(CultureInfo.InvariantCulture) + "\t" +
                candle.Open.ToString("R", CultureInfo.InvariantCulture) + "\t" +
                candle.High.ToString("R", CultureInfo.InvariantCulture) + "\t" +
                candle.Low.ToString("R", CultureInfo.InvariantCulture) + "\t" +
                candle.Close.ToString("R", CultureInfo.InvariantCulture) + "\t" +
                candle.Volume.ToString("R", CultureInfo.InvariantCulture);
        }
    }
}
