/*
 * Groups closed trades into per-coin time windows and totals each window's profit, fees, notional
 * and margin for display. Build walks every trade in open-time order. It extends a window while
 * the symbol, real flag, exchange and scope match and the span stays within the limit. Only trades
 * from the visible list are copied into that window's row, and rows are returned newest window
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TickTerminalBench
{
    public static partial class CoinTrades
    {
        public sealed class Group
        {
            public readonly List<TradeStateSimulator.TradeRecord> Trades = new List<TradeStateSimulator.TradeRecord>();
            public double Pnl, Fees, Notional, Margin;
            public DateTime Start, End;
            public void Add(TradeStateSimulator.TradeRecord r)
            {
                if (Trades.Count == 0) { Start = r.OpenedAt; End = r.ClosedAt; }
                Start = r.OpenedAt < Start ? r.OpenedAt : Start;
                End = r.ClosedAt > End ? r.ClosedAt : End;
                Trades.Add(r); Pnl += r.PnlUsd; Fees += r.FeeUsd; Notional += r.NotionalUsd; Margin += r.MarginUsd;
            }
        }

        public static List<Group> Build(
            IReadOnlyList<TradeStateSimulator.TradeRecord> source,
            IReadOnlyList<TradeStateSimulator.TradeRecord> visible,
            int minutes)
        {
            if (minutes < 1) throw new ArgumentOutOfRangeException("minutes");
            var shown = new HashSet<(int, bool, string, long, long)>(visible.Select(Key));
            var ordered = source.OrderBy(r => r.OpenedAt).ThenBy(r => r.ClosedAt).ThenBy(r => r.Id);
            var groups = new List<Group>();
            Group cluster = null, row = null;
            foreach (var r in ordered)
            {
                // A new window starts on any change of key, on a trade that closes before it
                // opens, or when the span from the window start to the later end exceeds minutes.
                // With minutes set to 15, a window starting at 10:00 still takes a trade closing
                // at 10:15 but not one closing at 10:16.
                if (cluster == null || !string.Equals(cluster.Trades[0].Symbol, r.Symbol, StringComparison.OrdinalIgnoreCase) ||
                    cluster.Trades[0].IsReal != r.IsReal ||
                       !string.Equals(cluster.Trades[0].ContractExchange, r.ContractExchange, StringComparison.OrdinalIgnoreCase) ||
                       !string.Equals(cluster.Trades[0].ContractScope, r.ContractScope, StringComparison.Ordinal) ||
                       r.OpenedAt < cluster.Start || r.ClosedAt < r.OpenedAt ||
                    (((r.ClosedAt > cluster.End ? r.ClosedAt : cluster.End) - cluster.Start).TotalMinutes > minutes))
                { cluster = new Group(); row = null; }
                cluster.Add(r);
                // Each window yields at most one row, created on its first visible trade. Windows
                // with no visible trades add nothing, and row totals cover visible trades only.
                if (shown.Contains(Key(r)))
                {
                    if (row == null) { row = new Group(); groups.Add(row); }
                    row.Add(r);
                }
            }
            groups.Reverse();
            return groups;
        }
    }
}
