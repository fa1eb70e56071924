/*
 * Turns the newest trades of a legacy snapshot into apply commands in snapshot order. Each command
 * carries the snapshot's chart session and the "warmup_snapshot" source tag. The symbol is passed
 * through unchanged.
 */
using System;

namespace TickTerminalBench
{
    /// <summary>
    /// Converts recent legacy cache snapshots into ordinary canonical apply commands.
    /// </summary>
    public static class CanonicalBootstrapSnapshotBuilder
    {
        public static MarketTradeApplyCommand[] Build(
            string symbol,
            MarketTickRenderSnapshot snapshot,
            int maxTrades)
        {
            // Empty input, a non-positive limit or a blank symbol yields an empty array rather
            // than null.
            if (snapshot.Count <= 0 || maxTrades <= 0 || string.IsNullOrWhiteSpace(symbol))
                return Array.Empty<MarketTradeApplyCommand>();

            // Takes the tail of the snapshot: with Count 10 and maxTrades 4, take is 4 and first
            // is 6, so ticks 6 to 9 become commands.
            int take = Math.Min(snapshot.Count, maxTrades);
            int first = snapshot.Count - take;
            MarketTradeApplyCommand[] commands = new MarketTradeApplyCommand[take];
            for (int index = 0; index < take; index++)
            {
                MarketTick tick = snapshot[first + index];
                commands[index] = new MarketTradeApplyCommand(
                    symbol,
                    tick.Price,
                    tick.Size,
                    tick.IsBuy,
                    tick.VisualIndex,
                    tick.Time,
                    tick.IsAggregated,
                    tick.TimeMs,
                    tick.TradeId,
                    snapshot.ChartSessionId,
                    "warmup_snapshot");
            }
            return commands;
        }
    }
}
