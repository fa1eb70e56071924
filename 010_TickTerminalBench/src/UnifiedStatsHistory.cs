/*
 * Joins the terminal's own closed trades with the positions an exchange account reports as closed,
 * so statistics show one history. An exchange position becomes a trade record scoped by venue,
 * instrument and the exchange's position id; its prices are the quantity-weighted fills that
 * opened and closed it.
 */
using System;
using System.Collections.Generic;
using Lynx.Trading;

namespace TickTerminalBench
{
    public static class UnifiedStatsHistory
    {
        /// <summary>
        /// Venue, instrument and position id; null when the exchange gave no id.
        /// </summary>
        public static string NativeScope(ClosedAccountPosition position)
        {
            if (position == null || string.IsNullOrEmpty(position.Id)) return null;
            return position.Instrument.Venue.Exchange + "|" + position.Instrument.Symbol + "|" + position.Id;
        }

        /// <summary>
        /// A real trade record for one closed exchange position. Entry and exit prices average the
        /// fills of that instrument between open and close (buys open a long, sells close it);
        /// without fills they stay 0. P&amp;L is the net result when known, otherwise the gross.
        /// </summary>
        public static TradeStateSimulator.TradeRecord NativeRecord(ClosedAccountPosition position, int id, IReadOnlyList<AccountExecution> executions)
        {
            decimal openQty = 0m, openValue = 0m, closeQty = 0m, closeValue = 0m;
            if (executions != null)
                foreach (var execution in executions)
                {
                    if (execution == null || !execution.Instrument.Equals(position.Instrument)
                        || execution.Time < position.Opened || execution.Time > position.Closed) continue;
                    bool opening = (execution.Side == "BUY") == position.IsLong;
                    if (opening) { openQty += execution.Quantity; openValue += execution.Quantity * execution.Price; }
                    else { closeQty += execution.Quantity; closeValue += execution.Quantity * execution.Price; }
                }
            decimal pnl = position.Net ?? position.Gross;
            float notional = (float)position.EntryNotional;
            return new TradeStateSimulator.TradeRecord(
                id, position.Instrument.Symbol, position.IsLong,
                openQty > 0m ? (float)(openValue / openQty) : 0f,
                closeQty > 0m ? (float)(closeValue / closeQty) : 0f,
                notional, notional, 1, (float)pnl,
                position.EntryNotional > 0m ? (float)(pnl / position.EntryNotional * 100m) : 0f,
                (float)(position.FeeCost ?? 0m), position.Reason ?? "EXCHANGE",
                DateTimeOffset.FromUnixTimeMilliseconds(position.Opened).LocalDateTime,
                DateTimeOffset.FromUnixTimeMilliseconds(position.Closed).LocalDateTime,
                -1f, -1f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, true, null, null,
                NativeScope(position), position.Id, position.Instrument.Venue.Exchange);
        }

        /// <summary>
        /// The terminal's history plus every position of the given account that history does not
        /// already hold under its scope, without archived records, oldest close first.
        /// </summary>
        public static List<TradeStateSimulator.TradeRecord> Build(IEnumerable<TradeStateSimulator.TradeRecord> history,
            IEnumerable<ClosedAccountPosition> positions, TradingContext? context, Func<TradeStateSimulator.TradeRecord, bool> archived)
        {
            var result = new List<TradeStateSimulator.TradeRecord>();
            var scopes = new HashSet<string>(StringComparer.Ordinal);
            if (history != null)
                foreach (var record in history)
                {
                    if (archived != null && archived(record)) continue;
                    result.Add(record);
                    if (!string.IsNullOrEmpty(record.ContractScope)) scopes.Add(record.ContractScope);
                }
            if (positions != null && context.HasValue)
                foreach (var position in positions)
                {
                    string scope = NativeScope(position);
                    if (scope == null || !position.Context.Equals(context.Value) || !scopes.Add(scope)) continue;
                    var record = NativeRecord(position, 0, null);
                    if (archived == null || !archived(record)) result.Add(record);
                }
            result.Sort((left, right) => DateTime.Compare(left.ClosedAt, right.ClosedAt));
            return result;
        }
    }
}
