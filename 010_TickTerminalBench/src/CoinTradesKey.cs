/*
 * The identity CoinTrades matches a visible trade by: its id, real or emulated, symbol, and open and
 * close times (as ticks), so the same trade listed twice is one trade.
 */
namespace TickTerminalBench
{
    public static partial class CoinTrades
    {
        private static (int, bool, string, long, long) Key(TradeStateSimulator.TradeRecord r) =>
            (r.Id, r.IsReal, r.Symbol, r.OpenedAt.Ticks, r.ClosedAt.Ticks);
    }
}
