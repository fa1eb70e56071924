/*
 * Tracks, per order book update, how much quote value rests in three distance bands on each side
 * of the mid price, along with a baseline from an earlier moment and a scale for normalizing both.
 * Update validates the top of book, rolls baselines forward when their trail has expired, sums the
 * bands through Aggregate, and then sets Scale. Alpha reports how far each band's trail has faded.
 * Indices 0 to 2 are the bid bands and 3 to 5 the ask bands, nearest first.
 */
using System;

namespace TickTerminalBench
{
    /// <summary>
    /// Pool-relative depth motion reveals large newly posted distance bands.
    /// Sustained walls fade; squeezed liquidity retains a trailing ghost.
    /// </summary>
    public sealed class BookDepthMotion
    {
        /// <summary>
        /// Seconds a baseline is held before it is replaced; Alpha falls linearly from 1 to 0 over
        /// this time.
        /// </summary>
        public const double TrailSeconds = 1.2;
        private string symbol;
        private double last;
        public double Mid { get; private set; }
        public double Scale { get; private set; } = 1;
        public bool Ready { get; private set; }
        public readonly double[] Values = new double[6];
        public readonly double[] Baseline = new double[6];
        public readonly double[] Changed = new double[6];
        /// <summary>
        /// True when the side's levels reach at least that band's outer distance, so a band's total
        /// covers its whole range.
        /// </summary>
        public readonly bool[] Complete = new bool[6];

        public void Reset()
        {
            Ready = false;
            symbol = null;
            Scale = 1;
            Array.Clear(Values, 0, 6);
            Array.Clear(Baseline, 0, 6);
        }

        public double Alpha(int i, double now)
        {
            // Example: 0.6 seconds after Changed, the result is 1 - 0.6 / 1.2 = 0.5; from 1.2
            // seconds on it stays at 0.
            return Math.Max(0, 1.0 - (now - Changed[i]) / TrailSeconds);
        }

        public void Update(string next, double now, BookLevel[] bids, BookLevel[] asks)
        {
            if (bids == null || asks == null || bids.Length == 0 || asks.Length == 0 ||
                !float.IsFinite(bids[0].Price) || !float.IsFinite(asks[0].Price) ||
                bids[0].Price <= 0 || asks[0].Price <= bids[0].Price)
            {
                Reset();
                return;
            }
            // History is discarded on the first update, on a symbol change, when time runs
            // backwards, or after a gap of more than 1.5 seconds.
            bool fresh = !Ready || symbol != next || now < last || now - last > 1.5;
            for (int i = 0; i < 6; i++)
            {
                if (fresh || now - Changed[i] >= TrailSeconds)
                {
                    // This runs before Values is cleared, so an expired baseline takes the band
                    // totals from the previous update.
                    Baseline[i] = Values[i];
                    Changed[i] = now;
                }
            }
            Mid = ((double)bids[0].Price + asks[0].Price) * .5;
            Array.Clear(Values, 0, 6);
            Array.Clear(Complete, 0, 6);
            Aggregate(bids, true);
            Aggregate(asks, false);
            double raw = 1;
            for (int i = 0; i < 6; i++)
            {
                // Visible seconds establish both baseline and pool scale.
                if (fresh) Baseline[i] = Values[i];
                raw = Math.Max(raw, Math.Max(Values[i], Baseline[i]));
            }
            // Decay only an unchanged scale; never normalise a visible trail
            // against a newly incompatible pool scale.
            Scale = fresh ? raw : Math.Max(raw, Scale * Math.Exp(-Math.Max(0, now - last) / 3.0));
            last = now;
            symbol = next;
            Ready = true;
        }

        private void Aggregate(BookLevel[] levels, bool bid)
        {
            int offset = bid ? 0 : 3;
            double maximum = 0;
            foreach (var level in levels)
            {
                if (!float.IsFinite(level.Price) || !float.IsFinite(level.Size) ||
                    level.Price <= 0 || level.Size <= 0) continue;
                // Distance is a percentage of mid. With mid 100, a bid at 99.2 is 0.8% away and
                // falls in band 1, while an ask at 103.5 is 3.5% away and is left out of every
                // band but still raises maximum.
                double distance = (bid ? Mid - level.Price : level.Price - Mid) / Mid * 100.0;
                // A level on the wrong side of mid gives a negative distance and is ignored.
                if (distance < 0) continue;
                maximum = Math.Max(maximum, distance);
                int band = distance < .5 ? 0 : distance < 1.5 ? 1 : distance <= 3 ? 2 : -1;
                // A band holds quote value, price times size, rather than raw size.
                if (band >= 0) Values[offset + band] += (double)level.Price * level.Size;
            }
            Complete[offset] = maximum >= .5;
            Complete[offset + 1] = maximum >= 1.5;
            Complete[offset + 2] = maximum >= 3;
        }
    }
}
