/*
 * Picks up to a budget of ticks inside a visual-index and price window for drawing trade dots.
 * Picks are marked in a flag array that the indexer reads by snapshot index. Select reuses its
 * arrays across calls and grows them only for a larger snapshot. Rank hashes each trade from its
 * own data only, so a trade keeps its rank across frames and snapshot orders.
 */
using System;
using UnityEngine;

namespace TickTerminalBench
{
    // Bounded, order-independent trade sampling: keeps the latest in-range
    // trade and fills the budget by hash rank without per-frame allocation.
    public sealed class StableTradeDotSelection
    {
        /// <summary>
        /// Reflects the last Select only for indices below that snapshot's Count; higher entries
        /// may be stale.
        /// </summary>
        public bool this[int index] => selected[index];

        private Candidate[] candidates = Array.Empty<Candidate>();
        private bool[] selected = Array.Empty<bool>();
        public bool Sampled { get; private set; }

        public int Select(MarketTickRenderSnapshot snapshot, float start, float end,
            float min, float max, int budget)
        {
            if (selected.Length < snapshot.Count)
            {
                // Grows to at least 64 slots and at least double the old size: 100 ticks with 64
                // slots gives 128.
                int size = Math.Max(snapshot.Count, Math.Max(64, selected.Length * 2));
                selected = new bool[size];
                candidates = new Candidate[size];
            }
            // Clears only the prefix this snapshot uses.
            Array.Clear(selected, 0, snapshot.Count);
            int total = 0;
            int nearest = -1;
            for (int i = 0; i < snapshot.Count; i++)
            {
                MarketTick tick = snapshot[i];
                if (tick.VisualIndex < start || tick.VisualIndex > end || tick.Price < min || tick.Price > max)
                    continue;
                candidates[total++] = new Candidate { Rank = Rank(tick), Index = i };
                // Ends as the highest snapshot index in range, which is always kept when sampling.
                nearest = i;
            }
            // A budget of zero or less is treated as 1.
            budget = Math.Max(1, budget);
            Sampled = total > budget;
            // When everything fits, all in-range ticks are kept and no sort runs.
            if (!Sampled)
            {
                for (int i = 0; i < total; i++) selected[candidates[i].Index] = true;
                return total;
            }
            // Equal rank requires a total (Index) comparator so unstable
            // QuickSort still has one deterministic winner.
            Array.Sort(candidates, 0, total);
            selected[nearest] = true;
            int used = 1;
            // Fills the rest with the lowest ranks, skipping the tick already kept; total exceeds
            // budget, so enough candidates remain. With 10 in range and budget 3, the last one is
            // kept plus the two lowest-ranked others.
            for (int i = 0; used < budget; i++)
            {
                int index = candidates[i].Index;
                if (index == nearest) continue;
                selected[index] = true;
                used++;
            }
            return used;
        }

        private struct Candidate : IComparable<Candidate>
        {
            public ulong Rank;
            public int Index;
            public int CompareTo(Candidate other)
            {
                int result = Rank.CompareTo(other.Rank);
                return result == 0 ? Index.CompareTo(other.Index) : result;
            }
        }

        /// <summary>
        /// With a trade id, the hash uses only the id's characters; otherwise it mixes time, the
        /// price and size hash codes, and side.
        /// </summary>
        public static ulong Rank(MarketTick tick)
        {
            ulong hash = 14695981039346656037UL;
            if (!string.IsNullOrEmpty(tick.TradeId))
            {
                string id = tick.TradeId;
                for (int i = 0; i < id.Length; i++) { hash ^= id[i]; hash *= 1099511628211UL; }
            }
            else
            {
                hash = (hash ^ (ulong)tick.TimeMs) * 1099511628211UL;
                // Hash codes are cast to uint so negative values do not sign-extend into the high
                // bits.
                hash = (hash ^ (uint)tick.Price.GetHashCode()) * 1099511628211UL;
                hash = (hash ^ (uint)tick.Size.GetHashCode()) * 1099511628211UL;
                hash = (hash ^ (tick.IsBuy ? 1UL : 0UL)) * 1099511628211UL;
            }
            // MurmurHash3 finalizer for uniform, seedless ranks.
            hash ^= hash >> 33; hash *= 0xff51afd7ed558ccdUL;
            hash ^= hash >> 33; hash *= 0xc4ceb9fe1a85ec53UL;
            return hash ^ (hash >> 33);
        }
    }
}
