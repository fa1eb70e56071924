/*
 * The other half of ObservationScope: equality over the same three fields its hash combines, and
 * the instrument-and-session match that ignores the feed generation.
 */
using Lynx.Trading;

namespace Lynx.ChartData.Canonical;

internal readonly partial struct ObservationScope
{
    public bool Equals(ObservationScope other)
        => instrument.Equals(other.instrument)
        && session == other.session
        && generation == other.generation;

    /// <summary>
    /// True for an observation on this instrument and chart session in any feed generation.
    /// </summary>
    public bool MatchesSession(InstrumentKey symbol, int chartSessionId)
        => instrument.Equals(symbol) && session == chartSessionId;
}
