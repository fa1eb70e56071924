/*
 * Wraps each inbound trade or apply command in a MarketTradeEvent that carries its apply source,
 * classifies that source with CanonicalTradeSourceClassifier, and hands both to the canonical
 * store. When no store was supplied, every entry point returns RejectedInvalid instead of
 * throwing, with the reason "canonical_store_missing" wherever a full result is returned.
 */
namespace TickTerminalBench
{
    public sealed class MarketTradeIngestAdapter
    {
        private readonly CanonicalTradeStore store;

        public MarketTradeIngestAdapter(CanonicalTradeStore store) { this.store = store; }

        public CanonicalTradeIngestResult Observe(MarketInboundTrade trade, string applySource)
        {
            if (store == null) return new CanonicalTradeIngestResult(CanonicalTradeIngestOutcome.RejectedInvalid, null, "canonical_store_missing");
            // The apply source arrives as a separate argument here; it is stored on the event and
            // is also the input to source classification.
            var evt = new MarketTradeEvent(trade.Symbol, trade.TimeMs, trade.Price, trade.Size, trade.IsBuy, trade.TradeId, applySource);
            return store.Ingest(evt, CanonicalTradeSourceClassifier.FromApplySource(applySource));
        }

        /// <summary>
        /// Performs the same conversion as Observe(command) but asks the store only for the
        /// outcome, through IngestOutcome, instead of a full result.
        /// </summary>
        public CanonicalTradeIngestOutcome ObserveOutcome(MarketTradeApplyCommand command)
        {
            if (store == null) return CanonicalTradeIngestOutcome.RejectedInvalid;
            var evt = new MarketTradeEvent(command.Symbol, command.TimeMs, command.Price, command.Size, command.IsBuy, command.TradeId, command.ApplySource);
            return store.IngestOutcome(evt, CanonicalTradeSourceClassifier.FromApplySource(command.ApplySource));
        }

        public CanonicalTradeIngestResult Observe(MarketTradeApplyCommand command)
        {
            if (store == null) return new CanonicalTradeIngestResult(CanonicalTradeIngestOutcome.RejectedInvalid, null, "canonical_store_missing");
            var evt = new MarketTradeEvent(command.Symbol, command.TimeMs, command.Price, command.Size, command.IsBuy, command.TradeId, command.ApplySource);
            return store.Ingest(evt, CanonicalTradeSourceClassifier.FromApplySource(command.ApplySource));
        }
    }
}
