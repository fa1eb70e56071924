/*
 * Folds one historical tick into bucket aggregates kept in ascending start order. A tick in a
 * later bucket moves the active aggregate into completed, a tick in the active bucket is merged
 * into it, and a tick for an earlier bucket is merged into or inserted into completed at its
 * sorted place.
 */
namespace TickTerminalBench
{
    public static class HistoricalAggregateBuilder
    {
        public static void Apply(RingBuffer<MarketAggregate> completed, ref MarketAggregate active, ref bool valid,
            float start, float end, float time, float price, float size, bool buy, double order, string id)
        {
            // A one-tick aggregate seeded with the tick's price four times, its size on the buy or
            // the sell side, and its order and id twice each.
            var candidate = new MarketAggregate(
                time, start, end, price, price, price, price,
                buy ? size : 0f, buy ? 0f : size, order, order, id, id);
            // The first tick only seeds active; valid records that active holds real data.
            if (!valid)
            {
                active = candidate;
                valid = true;
                return;
            }
            if (start > active.VisualIndexStart)
            {
                completed.Add(active);
                active = candidate;
                return;
            }
            if (start == active.VisualIndexStart)
            {
                active = active.WithOrderedTick(time, price, size, buy, order, id);
                return;
            }
            // Binary search for the first completed aggregate whose start is not below the tick's,
            // which requires completed to be sorted. With starts 10, 20, 30, a tick at 20 gives
            // low = 1 and a merge, while a tick at 15 also gives low = 1 and an insert before 20.
            int low = 0, high = completed.Count;
            while (low < high)
            {
                int mid = low + (high - low) / 2;
                if (completed[mid].VisualIndexStart < start) low = mid + 1;
                else high = mid;
            }
            if (low < completed.Count && completed[low].VisualIndexStart == start)
            {
                completed[low] = completed[low].WithOrderedTick(time, price, size, buy, order, id);
            }
            else
            {
                completed.Insert(low, candidate);
            }
        }
    }
}
