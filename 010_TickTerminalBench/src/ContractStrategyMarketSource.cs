/*
 * Packages fresh top-of-book and last-trade prices as market evidence, with a deadline and a
 * revision, for each instrument. TryCapture drops whichever input is stale and reuses cached
 * evidence while its inputs are unchanged. Otherwise it builds new evidence whose deadline is the
 * moment the first input would go stale. Invalidate drops all cached evidence, so the next call
 * builds anew.
 */
using System;
using System.Collections.Generic;
using Lynx.Trading;

namespace TickTerminalBench
{
    internal sealed class ContractStrategyMarketSource
    {
        private readonly Dictionary<InstrumentKey, Capture> captures =
            new Dictionary<InstrumentKey, Capture>();
        /// <summary>
        /// Each newly built evidence takes the next value, while reused evidence keeps its
        /// revision.
        /// </summary>
        private long revision;

        internal bool TryCapture(
            TradingContext context,
            InstrumentKey instrument,
            long generation,
            long now,
            DateTimeOffset observedAt,
            int session,
            int feed,
            ExecutionBook? book,
            decimal? last,
            long lastTime,
            float lastAgeSeconds,
            out Lynx.Trading.Contracts.StrategyMarketEvidence? evidence)
        {
            evidence = null;
            // Rejects an instrument the context does not accept, a non-positive generation or
            // session, or a negative clock.
            if (!context.Accepts(instrument) || generation <= 0 ||
                now < 0 || session <= 0)
                return false;
            // The book counts only if it matches this instrument and venue, is younger than 1.5
            // seconds and its Quote call succeeds.
            var bookFresh = book is not null &&
                            book.Instrument.Equals(instrument) &&
                            book.Venue.Equals(instrument.Venue) &&
                            float.IsFinite(book.Age) &&
                            book.Age >= 0f && book.Age < 1.5f &&
                            book.Quote(true, 0, false, false,
                                out _, out _, out _, 0f);
            var tradeFresh = last is > 0 && lastTime > 0 &&
                             float.IsFinite(lastAgeSeconds) &&
                             lastAgeSeconds >= 0f && lastAgeSeconds < 3f;
            if (!bookFresh) book = null;
            if (!tradeFresh)
            {
                last = null;
                lastTime = 0;
            }
            // With neither input fresh, the cached capture is removed too, so the next fresh input
            // builds new evidence.
            if (book is null && last is null)
            {
                captures.Remove(instrument);
                return false;
            }
            // Reuse needs the same book instance, not merely an equal one, plus identical
            // generation, context, session, feed and trade.
            if (captures.TryGetValue(instrument, out var old) &&
                old.Generation == generation &&
                old.Evidence.Context.Equals(context) &&
                old.Session == session && old.Feed == feed &&
                ReferenceEquals(old.Book, book) &&
                old.LastTime == lastTime &&
                old.Last == last)
            {
                // Unchanged inputs past their deadline yield no evidence instead of a rebuilt
                // copy.
                if (old.Evidence.DeadlineMilliseconds <= now) return false;
                evidence = old.Evidence;
                return true;
            }
            // Milliseconds left is the smaller margin: a book age of 0.5 s leaves 1000 and a trade
            // age of 2.5 s leaves 500, so the deadline is now + 500.
            var remaining = long.MaxValue;
            if (book is not null) remaining = Math.Min(
                remaining, (long)Math.Floor((1.5f - book.Age) * 1000f));
            if (last is not null) remaining = Math.Min(
                remaining, (long)Math.Floor((3f - lastAgeSeconds) * 1000f));
            if (remaining <= 0) return false;
            // checked makes the revision and the deadline throw on overflow instead of wrapping.
            var currentRevision = checked(++revision);
            var deadline = checked(now + remaining);
            // Bid and ask prices and sizes come from the first level of each book side, or are
            // null without a book.
            evidence = new Lynx.Trading.Contracts.StrategyMarketEvidence(
                context, instrument, generation, currentRevision, deadline,
                "public-chart/" + session + "/feed/" + feed,
                observedAt,
                book is { } ready ? (decimal)ready.Bids[0].Price : null,
                book is { } ready2 ? (decimal)ready2.Asks[0].Price : null,
                book is { } ready3 ? (decimal)ready3.Bids[0].Size : null,
                book is { } ready4 ? (decimal)ready4.Asks[0].Size : null,
                last,
                null);
            captures[instrument] = new Capture
            { Book = book, Last = last, LastTime = lastTime,
              Generation = generation, Session = session, Feed = feed,
              Evidence = evidence };
            return true;
        }

        internal void Invalidate()
        {
            captures.Clear();
        }

        /// <summary>
        /// Holds the inputs the cached evidence was built from, compared on the next call to decide
        /// reuse.
        /// </summary>
        private sealed class Capture
        {
            internal ExecutionBook? Book;
            internal decimal? Last;
            internal long LastTime;
            internal long Generation;
            internal int Session;
            internal int Feed;
            internal Lynx.Trading.Contracts.StrategyMarketEvidence Evidence = null!;
        }
    }
}
