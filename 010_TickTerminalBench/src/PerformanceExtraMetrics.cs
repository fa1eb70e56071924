/*
 * Computes trade statistics from closed-trade records. Calculate folds a whole list into period
 * totals, and BuildSeries produces a downsampled running curve of one chosen statistic for
 * charting. Both walk the records in close-time order, keeping a running net, its peak and the
 * largest fall below that peak, and counting limit versus market order sides. PercentOfBalance and
 * Project30Days turn dollar amounts into percentages of an account balance and yield NaN when the
 * balance is unusable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class PerformanceExtraMetrics
    {
        public double Net;
        public double SummedPnlPercent;
        public double MaxDrawdown;
        public int PercentCount;
        public int Limits;
        public int Markets;
        public int Unknown;
        /// <summary>
        /// This is the sum, not the average, of the finite trade percentages, and it is null when
        /// none was finite.
        /// </summary>
        public double? PnlPercent => PercentCount > 0 ? SummedPnlPercent : null;
        /// <summary>
        /// Every trade contributes two sides, so 3 limit and 1 market sides give 75. Unknown sides
        /// are left out of the ratio, and with no known side the result is null.
        /// </summary>
        public double? LimitPercent => Limits + Markets > 0 ? 100.0 * Limits / (Limits + Markets) : null;
        public static PerformanceExtraMetrics Calculate(IReadOnlyList<TradeStateSimulator.TradeRecord> records)
        {
            var result = new PerformanceExtraMetrics();
            // Sorts a copy so the caller's list keeps its order. List.Sort is not stable, so
            // trades sharing a close time may be visited in any order.
            var sorted = new List<TradeStateSimulator.TradeRecord>(records.Count);
            foreach (var record in records) sorted.Add(record);
            sorted.Sort((a, b) => DateTime.Compare(a.ClosedAt, b.ClosedAt));
            // Peak starts at zero, so a first losing trade already counts as drawdown. PnLs of
            // +10, −15 and +3 give cumulative values 10, −5 and −2, a peak of 10 and a MaxDrawdown
            // of 15.
            double cumulative = 0.0, peak = 0.0;
            foreach (var record in sorted)
            {
                if (float.IsFinite(record.PnlUsd))
                {
                    result.Net += record.PnlUsd;
                    cumulative += record.PnlUsd;
                    peak = Math.Max(peak, cumulative);
                    result.MaxDrawdown = Math.Max(result.MaxDrawdown, peak - cumulative);
                }
                if (float.IsFinite(record.PnlPercent))
                {
                    result.SummedPnlPercent += record.PnlPercent;
                    result.PercentCount++;
                }
                result.CountKind(record.EntryOrderKind);
                result.CountKind(record.ExitOrderKind);
            }
            return result;
        }
        public static double PercentOfBalance(double value, double balance) => !double.IsFinite(balance) || balance <= 0.0 ? double.NaN : value / balance * 100.0;
        /// <summary>
        /// Takes the daily average times 30 as a share of balance: net 50 over 10 days with balance
        /// 1000 gives 150, which is 15. A span under one day is treated as one day.
        /// </summary>
        public static double Project30Days(double net, double balance, DateTime from, DateTime through) => PercentOfBalance(net / Math.Max(1.0, (through - from).TotalDays) * 30.0, balance);
        /// <summary>
        /// Expects records already sorted by close time, and clears the output list before
        /// refilling it. Metric 30 gives the summed percent, 31 drawdown as a percent of balance,
        /// 32 the limit share, and any other value the 30-day projection up to each point's close
        /// time.
        /// </summary>
        public static void BuildSeries(IReadOnlyList<TradeStateSimulator.TradeRecord> sorted, int metric, double balance,
            DateTime from, DateTime through, List<float> output)
        {
            output.Clear();
            double net = 0.0, peak = 0.0, drawdown = 0.0, sumPercent = 0.0;
            int limits = 0, markets = 0, percentCount = 0;
            // Keeps at most about 240 points. With 1000 records the step is (1000 + 239) / 240 =
            // 5, so indexes 0, 5, …, 995 are sampled plus the last index, 999.
            int step = Math.Max(1, (sorted.Count + 239) / 240);
            for (int index = 0; index < sorted.Count; index++)
            {
                var record = sorted[index];
                net += record.PnlUsd;
                if (float.IsFinite(record.PnlPercent))
                {
                    sumPercent += record.PnlPercent;
                    percentCount++;
                }
                peak = Math.Max(peak, net);
                drawdown = Math.Max(drawdown, peak - net);
                if (record.EntryOrderKind == "L") limits++;
                else if (record.EntryOrderKind == "M") markets++;
                if (record.ExitOrderKind == "L") limits++;
                else if (record.ExitOrderKind == "M") markets++;
                if (index % step != 0 && index != sorted.Count - 1) continue;
                double value = metric switch
                {
                    30 => percentCount > 0 ? sumPercent : double.NaN,
                    31 => PercentOfBalance(drawdown, balance),
                    32 => limits + markets > 0 ? 100.0 * limits / (limits + markets) : double.NaN,
                    _ => Project30Days(net, balance, from, index == sorted.Count - 1 ? through : record.ClosedAt),
                };
                // Non-finite values are skipped: no percent data, no known order side, or an
                // unusable balance. The output can therefore be shorter than the sample count, or
                // empty.
                if (double.IsFinite(value)) output.Add((float)value);
            }
        }
        void CountKind(string kind)
        {
            // Kinds are normalised first. Anything that does not map to "L" or "M" counts as
            // Unknown, so the three counters total twice the number of records.
            switch (TradeOrderKinds.Normalize(kind))
            {
                case "L": Limits++; break;
                case "M": Markets++; break;
                default: Unknown++; break;
            }
        }
    }
}
