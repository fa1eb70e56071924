/*
 * Turns an emulation quote and its order book, plus an optional trade print, into a
 * PaperMarketFrame, but only when the data is new, recent and not yet expired. TryCapture keeps
 * one Capture per instrument. Each Capture is bound to the first source identity seen for that
 * instrument and remembers the last book position, the quote deadline, the quote revision and
 * recent trade ids. Three counters shared by all instruments number the frames, the book advances
 * and the accepted prints. Any rejected input returns false with a null frame.
 */
using System;
using System.Collections.Generic;
using Lynx.Trading;
using Lynx.Trading.Contracts;

namespace TickTerminalBench
{
    internal sealed class PaperMarketFrameSource
    {
        /// <summary>
        /// Counter for emitted frames; every accepted capture gets the next value, whatever its
        /// instrument.
        /// </summary>
        private long revision;
        /// <summary>
        /// Counter shared by all instruments, bumped only when some instrument's book position
        /// changes.
        /// </summary>
        private long quoteRevision;
        private readonly string captureId;
        /// <summary>
        /// Per-instrument state that persists between calls; entries are never removed.
        /// </summary>
        private readonly Dictionary<InstrumentKey,Capture> captures = new Dictionary<InstrumentKey,Capture>();
        private sealed class Capture
        {
            public string Lifetime;
            public long BookExchange;
            public long BookUpdate;
            public long BookSequence;
            public long QuoteRevision;
            public long QuoteDeadline;
            public long EvidenceRevision;
            public long LatestTrade;
            /// <summary>
            /// Starts at 1, like the shared tradeRevision, so frames before any accepted print
            /// carry 1 and the first accepted print gets 2.
            /// </summary>
            public long TradeRevision = 1L;
            public readonly Dictionary<string,long> Trades = new Dictionary<string,long>();
        }
        private long tradeRevision = 1L;
        public PaperMarketFrameSource(string captureId = null) { this.captureId = captureId; }
        /// <summary>
        /// With no captureId the public source is used unchanged; otherwise "/capture/" and the id
        /// are appended, so captures under different ids get different identities.
        /// </summary>
        public string SourceIdentity(string publicSource) { return captureId == null ? publicSource : publicSource + "/capture/" + captureId; }
        public bool TryCapture(StrategyMarketEvidence quote, ExecutionBook book, long ruleDeadline, long now, DateTimeOffset utc, MarketTick? print, out PaperMarketFrame frame)
        {
            frame = null;
            // Rejects the input unless the quote is complete, not expired under both deadlines and
            // about the same instrument as the book, and the book age is finite and in [0, 1.5).
            if (quote == null || quote.Context.Mode != TradingMode.Emulation || book == null ||
                !book.Instrument.Equals(quote.Instrument) || !quote.Bid.HasValue || !quote.Ask.HasValue || !quote.BidQuantity.HasValue ||
                !quote.AskQuantity.HasValue || quote.DeadlineMilliseconds <= now || ruleDeadline <= now || !float.IsFinite(book.Age) || book.Age < 0f || book.Age >= 1.5f) return false;
            string lifetime = SourceIdentity(quote.Source);
            Capture lifetimeCapture;
            if (!captures.TryGetValue(quote.Instrument, out lifetimeCapture))
            {
                lifetimeCapture = new Capture { Lifetime = lifetime };
                captures.Add(quote.Instrument, lifetimeCapture);
            }
            // Once an instrument has a Capture, quotes from any other source identity are refused
            // for the life of this object.
            if (lifetimeCapture.Lifetime != lifetime) return false;
            // The book counts as advanced when any of the exchange time, update id or sequence
            // differs from the stored values.
            bool quoteAdvanced = lifetimeCapture.BookExchange != book.ExchangeMs ||
                lifetimeCapture.BookUpdate != book.UpdateId || lifetimeCapture.BookSequence != book.Sequence;
            // An advance whose exchange time is earlier than the stored one is refused; an equal
            // time with a new update id or sequence is accepted.
            if (quoteAdvanced && lifetimeCapture.BookExchange > book.ExchangeMs) return false;
            if (quoteAdvanced)
            {
                lifetimeCapture.BookExchange=book.ExchangeMs; lifetimeCapture.BookUpdate=book.UpdateId; lifetimeCapture.BookSequence=book.Sequence;
                lifetimeCapture.QuoteRevision=checked(++quoteRevision); lifetimeCapture.QuoteDeadline=quote.DeadlineMilliseconds;
            }
            decimal? tradePrice = null, tradeQuantity = null;
            PositionSide side = PositionSide.Unknown;
            long carriedTradeRevision = lifetimeCapture.TradeRevision;
            // With no print, a frame is built only if the book advanced or the quote's Revision
            // differs from the last one that produced a frame.
            if (print != null)
            {
                MarketTick t=print.Value; float tradeAge=book.TradeAgeSeconds(t.TimeMs);
                // A print must be a single, identified, positive, finite trade whose age, measured
                // by the book, is in [0, 1.5) seconds.
                if (t.IsAggregated || string.IsNullOrEmpty(t.TradeId) || t.TimeMs<=0 || !float.IsFinite(t.Price) || !float.IsFinite(t.Size) ||
                    t.Price<=0 || t.Size<=0 || !float.IsFinite(tradeAge) || tradeAge<0 || tradeAge>=1.5f) return false;
                // A trade id already seen for this instrument rejects the whole capture, so a
                // repeated print yields no frame.
                if (lifetimeCapture.Trades.ContainsKey(t.TradeId)) return false;
                lifetimeCapture.LatestTrade=Math.Max(lifetimeCapture.LatestTrade,t.TimeMs);
                List<string> expired = new List<string>();
                // Ids older than 3000 ms before the newest print time are dropped; with
                // LatestTrade 10000, an id stamped 6999 is removed and one stamped 7000 is kept.
                foreach (KeyValuePair<string,long> old in lifetimeCapture.Trades) if (old.Value < lifetimeCapture.LatestTrade - 3000L) expired.Add(old.Key);
                foreach (string old in expired) lifetimeCapture.Trades.Remove(old);
                // After pruning, a full set of 65536 recent ids refuses new prints rather than
                // growing.
                if (lifetimeCapture.Trades.Count>=65536) return false;
                lifetimeCapture.Trades.Add(t.TradeId,t.TimeMs);
                carriedTradeRevision=lifetimeCapture.TradeRevision=checked(++tradeRevision);
                tradePrice=(decimal)t.Price; tradeQuantity=(decimal)t.Size; side=t.IsBuy ? PositionSide.Long : PositionSide.Short;
            }
            else if (!quoteAdvanced && lifetimeCapture.EvidenceRevision == quote.Revision) return false;
            // The frame expires at the earliest deadline; for example, rule 5000, stored quote
            // 4200 and current quote 4800 give 4200, which must still be after now.
            long deadline = Math.Min(ruleDeadline, Math.Min(lifetimeCapture.QuoteDeadline, quote.DeadlineMilliseconds));
            if (deadline <= now) return false;
            // Recorded only once the frame is certain, so a rejected call does not suppress the
            // same quote revision later.
            lifetimeCapture.EvidenceRevision=quote.Revision;
            frame=new PaperMarketFrame(quote.Context,quote.Instrument,quote.Generation,checked(++revision),deadline,
                lifetime,lifetimeCapture.Lifetime,now,utc,quote.Bid.Value,quote.Ask.Value,quote.BidQuantity.Value,quote.AskQuantity.Value,
                quote.Last,quote.Mark,tradePrice,tradeQuantity,side,lifetimeCapture.QuoteRevision,carriedTradeRevision);
            return true;
        }
    }
}
