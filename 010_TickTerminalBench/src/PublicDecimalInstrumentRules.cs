/*
 * One instrument's public trading rules as PublicInstrumentRulesCache publishes them: exact
 * decimal steps, minimums and optional maximums, whether the venue trades it, the cache revision it
 * was published under, when it was observed and until when it may be used, and its source.
 */
using Lynx.Trading;

namespace TickTerminalBench
{
    public sealed class PublicDecimalInstrumentRules
    {
        public InstrumentKey Instrument { get; }
        public decimal QuantityStep { get; }
        public decimal PriceTick { get; }
        public decimal MinimumQuantity { get; }
        public decimal MinimumNotional { get; }
        /// <summary>Null when the venue states no maximum.</summary>
        public decimal? MaximumLimitQuantity { get; }
        public decimal? MaximumMarketQuantity { get; }
        public bool TradingAvailable { get; }
        public long Revision { get; }
        public long ObservedMilliseconds { get; }
        public long DeadlineMilliseconds { get; }
        public string Source { get; }

        public PublicDecimalInstrumentRules(InstrumentKey instrument, decimal quantityStep, decimal priceTick, decimal minimumQuantity,
            decimal minimumNotional, decimal? maximumLimitQuantity, decimal? maximumMarketQuantity, bool tradingAvailable,
            long revision, long observedMilliseconds, long deadlineMilliseconds, string source)
        {
            Instrument = instrument;
            QuantityStep = quantityStep;
            PriceTick = priceTick;
            MinimumQuantity = minimumQuantity;
            MinimumNotional = minimumNotional;
            MaximumLimitQuantity = maximumLimitQuantity;
            MaximumMarketQuantity = maximumMarketQuantity;
            TradingAvailable = tradingAvailable;
            Revision = revision;
            ObservedMilliseconds = observedMilliseconds;
            DeadlineMilliseconds = deadlineMilliseconds;
            Source = source;
        }

        public override string ToString() => Instrument + " step " + QuantityStep + " tick " + PriceTick + " r" + Revision + " (" + Source + ")";
    }
}
