/*
 * Turns a closed trade into the record the trade-statistics outbox uploads. The event id is a hash
 * of the installation and the trade's identity (exchange, id, symbol, side and open and close
 * times), so the same trade queued twice keeps one id and the server can drop the repeat. Times
 * are ISO 8601 in UTC.
 */
using System.Globalization;

namespace TickTerminalBench
{
    public sealed partial class TradeStatsClient
    {
        private static Record Convert(TradeStateSimulator.TradeRecord trade, string installation)
        {
            string opened = trade.OpenedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            string closed = trade.ClosedAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
            string exchange = string.IsNullOrEmpty(trade.ContractExchange) ? "BYBIT" : trade.ContractExchange;
            return new Record
            {
                eventId = Hash(installation + "|" + exchange + "|" + trade.Id.ToString(CultureInfo.InvariantCulture) + "|" + trade.Symbol + "|" +
                    (trade.IsLong ? "L" : "S") + "|" + opened + "|" + closed),
                id = trade.Id, symbol = trade.Symbol, exchange = exchange, isLong = trade.IsLong,
                entryPrice = trade.EntryPrice, exitPrice = trade.ExitPrice, marginUsd = trade.MarginUsd, notionalUsd = trade.NotionalUsd,
                leverage = trade.Leverage, pnlUsd = trade.PnlUsd, pnlPercent = trade.PnlPercent, feeUsd = trade.FeeUsd, reason = trade.Reason,
                openedAt = opened, closedAt = closed, entryVisualIndex = trade.EntryVisualIndex, exitVisualIndex = trade.ExitVisualIndex,
                isReal = trade.IsReal, entryDumpRebound = trade.EntryDumpRebound, entryScamRisk = trade.EntryScamRisk,
                entryDumpQualityV2 = trade.EntryDumpQualityV2, exitDumpRebound = trade.ExitDumpRebound, exitScamRisk = trade.ExitScamRisk,
                exitDumpQualityV2 = trade.ExitDumpQualityV2, entryTiltRisk = trade.EntryTiltRisk, exitTiltRisk = trade.ExitTiltRisk
            };
        }
    }
}
