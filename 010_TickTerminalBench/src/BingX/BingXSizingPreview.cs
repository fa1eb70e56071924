/*
 * Holds one risk sizing result together with the inputs it was computed from: trading context,
 * instrument, price, quantity, position side and position mode. Each value is set once in the
 * constructor and exposed read-only, so a preview cannot change after it is built.
 */
using Lynx.Trading;

namespace TickTerminalBench.BingX
{
    /// <summary>Risk sizing computed for one BingX instrument, with the price, quantity, side and mode it used.</summary>
    public sealed class BingXSizingPreview
    {
        public BingXSizingPreview(TradingContext context, InstrumentKey instrument, RiskSizingResult result, decimal price,
            decimal quantity, PositionSide side, TradingPositionMode positionMode)
        {
            Context = context; Instrument = instrument; Result = result; Price = price; Quantity = quantity; Side = side; PositionMode = positionMode;
        }
        public TradingContext Context { get; }
        public InstrumentKey Instrument { get; }
        public RiskSizingResult Result { get; }
        public decimal Price { get; }
        public decimal Quantity { get; }
        public PositionSide Side { get; }
        public TradingPositionMode PositionMode { get; }
    }
}
