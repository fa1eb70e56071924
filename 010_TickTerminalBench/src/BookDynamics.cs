/*
 * Turns recent trades and the order book near a price into two balance scores from -100 to 100,
 * then keeps a smoothed 15-second history of them in a ring buffer of 160 points. Add resets the
 * history on a context change or a time break, smooths each score exponentially, and compares the
 * newest point with one about a second old to derive Trend. Status combines Alignment with that
 * direction, or reports that it is waiting when either input is invalid.
 */
using System;
using System.Collections.Generic;

namespace TickTerminalBench
{
    /// <summary>
    /// Custom helper metrics for trade flow and order book pressure.
    /// </summary>
    public sealed class BookDynamics
    {
        public readonly struct Point
        {
            public readonly long Time;
            public readonly double Flow, Book;
            public readonly bool FlowValid, BookValid;
            public Point(long time, double flow, double book, bool fv, bool bv)
            {
                Time = time; Flow = flow; Book = book; FlowValid = fv; BookValid = bv;
            }
        }

        /// <summary>
        /// Ring buffer: the logical item i sits at (start + i) modulo 160, and count items are
        /// live.
        /// </summary>
        private readonly Point[] points = new Point[160];
        private int start, count;
        private string context;
        /// <summary>
        /// Time since which both inputs have been valid and contiguous; Trend is only computed
        /// after one second of that.
        /// </summary>
        private long validSince;
        public string Status { get; private set; } = "WAITING FOR DATA";
        public int Count { get { return count; } }
        public Point this[int i] { get { return points[(start + i) % points.Length]; } }
        public Point Current { get { return count > 0 ? this[count - 1] : default(Point); } }
        public double Trend { get; private set; }

        public void Reset()
        {
            start = count = 0;
            context = null;
            validSince = 0;
            Status = "WAITING FOR DATA";
            Trend = 0;
        }

        /// <summary>Unit-normalized analysis slider, not a P&L position.</summary>
        public static double Balance(double buy, double sell)
        {
            // Written as a negated comparison so that zero, negative and NaN totals all return 0.
            // Example: buy 300 and sell 100 give 100 × 200 / 400 = 50.
            if (!(buy + sell > 0)) return 0;
            return Math.Max(-100, Math.Min(100, 100.0 * (buy - sell) / (buy + sell)));
        }

        public static double Flow(IReadOnlyList<DumpIndicatorsV3.Trade> trades, long now)
        {
            double buy = 0, sell = 0;
            foreach (var trade in trades)
                if (trade.Time > now - 1000 && trade.Time <= now &&
                    trade.Price > 0 && trade.Size > 0 && DecisionSettings.Finite(trade.Price * trade.Size))
                {
                    if (trade.Buy) buy += trade.Price * trade.Size;
                    else sell += trade.Price * trade.Size;
                }
            return Balance(buy, sell);
        }

        public static double Book(BookLevel[] bids, BookLevel[] asks, double price)
        {
            // Cumulative value-depth bid/ask pressure within 0.5% of price.
            double buy = 0, sell = 0;
            if (price <= 0 || !DecisionSettings.Finite(price)) return 0;
            // Both sides use the same band from 0.995 to 1.005 of price, so levels outside half a
            // percent either way are ignored.
            if (bids != null) foreach (var p in bids)
                if (p.Price >= price * .995 && p.Price <= price * 1.005 && p.Size > 0 && float.IsFinite(p.Size))
                    buy += (double)p.Price * p.Size;
            if (asks != null) foreach (var p in asks)
                if (p.Price <= price * 1.005 && p.Price >= price * .995 && p.Size > 0 && float.IsFinite(p.Size))
                    sell += (double)p.Price * p.Size;
            return Balance(buy, sell);
        }

        /// <summary>
        /// Both scores must pass ±15 in the same direction to support or resist. Opposite signs
        /// beyond ±15 are contested, and anything weaker is neutral.
        /// </summary>
        public static string Alignment(double flow, double book)
        {
            if (flow > 15 && book > 15) return "SUPPORTING";
            if (flow < -15 && book < -15) return "RESISTING";
            if ((flow > 15 && book < -15) || (flow < -15 && book > 15)) return "CONTESTED";
            return "NEUTRAL";
        }

        public void Add(string next, long now, double flow, double book, bool fv, bool bv)
        {
            // A new context, time running backwards, or a gap of more than 1.5 seconds starts the
            // history over.
            if (context != next || (count > 0 && (now < Current.Time || now - Current.Time > 1500)))
                Reset();
            context = next;
            // Points that are not strictly later than the newest one are dropped, so Time always
            // rises along the buffer.
            if (count > 0 && now <= Current.Time) return;
            fv &= DecisionSettings.Finite(flow);
            bv &= DecisionSettings.Finite(book);
            var previous = Current;
            // The smoothing weights depend on elapsed time. After 100 ms, flow moves 1 -
            // e^(-100/1200) ≈ 8% toward the new value and book moves 1 - e^(-100/400) ≈ 22%, so
            // book reacts faster than flow.
            double flowAlpha = count > 0 ? 1 - Math.Exp(-(now - previous.Time) / 1200.0) : 1;
            double bookAlpha = count > 0 ? 1 - Math.Exp(-(now - previous.Time) / 400.0) : 1;
            // Smoothing carries over only when the gap is at most 400 ms and the previous value
            // was valid; otherwise the raw value starts fresh, and invalid inputs are stored as 0.
            bool contiguous = count > 0 && now - previous.Time <= 400;
            flow = fv ? (contiguous && previous.FlowValid ? previous.Flow + flowAlpha * (flow - previous.Flow) : flow) : 0;
            book = bv ? (contiguous && previous.BookValid ? previous.Book + bookAlpha * (book - previous.Book) : book) : 0;
            if (!fv || !bv || !contiguous || !previous.FlowValid || !previous.BookValid)
                validSince = now;
            // Points older than 15 seconds are dropped first; if the buffer is still full, the
            // oldest point is dropped to make room.
            while (count > 0 && this[0].Time < now - 15000)
            {
                start = (start + 1) % points.Length; count--;
            }
            if (count == points.Length) { start = (start + 1) % points.Length; count--; }
            points[(start + count) % points.Length] = new Point(now, flow, book, fv, bv);
            count++;
            Trend = 0;
            string direction = "…";
            if (fv && bv && now - validSince >= 1000)
            {
                // Searches backward for the newest point at least 1000 ms old, and gives up if
                // that point is more than 1350 ms old or invalid. Flow is weighted 0.6 and book
                // 0.4, and a result beyond ±10 counts as a direction.
                for (int i = count - 2; i >= 0; i--)
                {
                    if (this[i].Time > now - 1000) continue;
                    var old = this[i];
                    if (now - old.Time > 1350 || !old.FlowValid || !old.BookValid) break;
                    Trend = .6 * (flow - old.Flow) + .4 * (book - old.Book);
                    direction = Trend > 10 ? "IMPROVING" : Trend < -10 ? "WEAKENING" : "STABLE";
                    break;
                }
            }
            Status = fv && bv ? Alignment(flow, book) + " · " + direction : "WAITING FOR DATA";
        }
    }
}
