/*
 * Fences a chart consumer to one instrument, chart session id and feed generation, and decides
 * through Accepts whether a validated trade belongs inside that fence. Both TryCreate overloads
 * end in the InstrumentKey one, which requires a valid instrument and a positive session id and
 * generation. Every scope they return is therefore valid, and a trade's zero, meaning not
 * asserted, can never match. Equality and hashing cover the same three fields that Accepts
 * compares.
 */
using System;
using Lynx.Trading;

namespace Lynx.ChartData.Contracts;

/// <summary>
/// Identifies which chart session (one instrument + one session-active
/// period) a trade consumer is willing to bind to: the
/// (instrument, chartSessionId, feedGeneration) fence.
///
/// A trade does NOT match a scope if any of instrument/session/generation
/// differ, or if either side is invalid - an unset generation or session
/// is never accidentally accepted as a wildcard match.
///
/// Use <see cref="TryCreate(string, int, int, out ChartSessionScope, out string)"/>
/// rather than the private constructor; an invalid scope has no public
/// way to construct.
/// </summary>
public readonly struct ChartSessionScope : IEquatable<ChartSessionScope>
{
    /// <summary>
    /// The instrument the chart session is running on (symbol + venue +
    /// market type - see <see cref="Symbol"/> for the symbol accessor).
    /// </summary>
    public InstrumentKey Instrument { get; }

    public string Symbol => Instrument.Symbol;
    public int ChartSessionId { get; }
    public int FeedGeneration { get; }

    public bool IsValid => Instrument.IsValid && ChartSessionId > 0 && FeedGeneration > 0;

    private ChartSessionScope(InstrumentKey instrument, int chartSessionId, int feedGeneration)
    {
        Instrument = instrument;
        ChartSessionId = chartSessionId;
        FeedGeneration = feedGeneration;
    }

    /// <summary>
    /// Creates a scope for the given symbol/session/generation tuple.
    /// Thin wrapper over
    /// <see cref="TryCreate(InstrumentKey, int, int, out ChartSessionScope, out string)"/>
    /// that accepts a raw <paramref name="symbol"/> string and maps it
    /// through <see cref="LegacyBybitMarket.Instrument"/>.
    /// </summary>
    public static bool TryCreate(
        string symbol,
        int chartSessionId,
        int feedGeneration,
        out ChartSessionScope scope,
        out string reason)
    {
        scope = default;
        // Null, empty and whitespace-only symbols are rejected here, before any instrument mapping
        // runs.
        if (string.IsNullOrWhiteSpace(symbol))
        {
            reason = "invalid_symbol";
            return false;
        }

        try
        {
            // The symbol is mapped to an instrument by the legacy market helper. An
            // ArgumentException from that mapping becomes invalid_instrument, while reasons from
            // the inner overload pass through unchanged.
            return TryCreate(LegacyBybitMarket.Instrument(symbol), chartSessionId, feedGeneration, out scope, out reason);
        }
        catch (ArgumentException)
        {
            reason = "invalid_instrument";
            return false;
        }
    }

    /// <summary>
    /// Creates a scope for callers that already hold an
    /// <see cref="InstrumentKey"/>; the instrument, session id and feed
    /// generation must all be valid.
    /// </summary>
    public static bool TryCreate(
        InstrumentKey instrument,
        int chartSessionId,
        int feedGeneration,
        out ChartSessionScope scope,
        out string reason)
    {
        scope = default;
        if (!instrument.IsValid)
        {
            reason = "invalid_instrument";
            return false;
        }

        // A trade with no asserted session carries zero, so requiring a positive id keeps such
        // trades from ever matching.
        if (chartSessionId <= 0)
        {
            reason = "invalid_chart_session";
            return false;
        }

        if (feedGeneration <= 0)
        {
            reason = "invalid_feed_generation";
            return false;
        }

        scope = new ChartSessionScope(instrument, chartSessionId, feedGeneration);
        reason = string.Empty;
        return true;
    }

    public bool Accepts(MarketTradeEnvelope trade)
    {
        // A default scope or default trade is rejected outright; IsValid also covers a scope whose
        // ids are zero, so no match is ever made on missing values.
        if (!IsValid || !trade.IsValid)
        {
            return false;
        }

        // Instrument uses InstrumentKey's own Equals. A scope with session 4 and generation 2
        // accepts a trade on the same instrument tagged 4 and 2, but rejects one tagged 4 and 1.
        return Instrument.Equals(trade.Instrument)
            && trade.ChartSessionId == ChartSessionId
            && trade.FeedGeneration == FeedGeneration;
    }

    public bool Equals(ChartSessionScope other)
        => Instrument.Equals(other.Instrument)
        && ChartSessionId == other.ChartSessionId
        && FeedGeneration == other.FeedGeneration;

    public override bool Equals(object? obj) => obj is ChartSessionScope other && Equals(other);

    /// <summary>
    /// Uses HashCode.Combine over the same three fields that Equals compares, so equal scopes hash
    /// alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Instrument, ChartSessionId, FeedGeneration);
}
