/*
 * Captures the context, instrument and generation that a caller worked under, so they can be
 * checked again later.
 */
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Application;

public readonly struct CapturedExecutionScope
{
    public TradingContext Context { get; }
    public InstrumentKey Instrument { get; }
    public long Generation { get; }

    internal CapturedExecutionScope(
        TradingContext context,
        InstrumentKey instrument,
        long generation)
    {
        Context = context;
        Instrument = instrument;
        Generation = generation;
    }

    /// <summary>
    /// The scope is valid only if the context accepts the instrument and the generation is above
    /// zero, so a generation of 0 or below always fails.
    /// </summary>
    public bool IsValid => Context.Accepts(Instrument) && Generation > 0;
}
