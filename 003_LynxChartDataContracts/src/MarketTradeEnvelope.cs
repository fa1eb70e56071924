/*
 * Defines where a trade came from, which side it took, and the validated trade record that the
 * identity, fingerprint and chart-session scope all read from. Every valid record comes from
 * TryCreate. It trims and upper-cases the routing fields, confirms they form a constructible
 * instrument, then checks the key, times, price, size, side, origin and routing metadata in a
 * fixed order. It stops at the first failure with a short reason code. Only the private
 * constructor sets IsValid, so a default instance reports false and the scope's Accepts turns it
 * away.
 */
using System;
using Lynx.Trading;

namespace Lynx.ChartData.Contracts;

/// <summary>
/// Unknown, the zero value, is rejected by TryCreate, as is any number outside Live through
/// InactiveHotSync; a member added after InactiveHotSync also needs that range check widened.
/// </summary>
public enum MarketDataOrigin
{
    Unknown = 0,
    Live = 1,
    LocalCache = 2,
    RemoteCache = 3,
    HotPrefetch = 4,
    Snapshot = 5,
    LocalRestore = 6,
    ProgressiveHistory = 7,
    InactiveHotSync = 8
}

public enum TradeSide
{
    /// <summary>
    /// Unknown, like any cast number other than Buy or Sell, is rejected by TryCreate, so a valid
    /// trade always has a definite side.
    /// </summary>
    Unknown = 0,
    Buy = 1,
    Sell = 2
}

/// <summary>
/// A validated market trade. Instances are only created through
/// <c>TryCreate</c>, which normalizes and checks every field. Immutable.
/// </summary>
public readonly struct MarketTradeEnvelope : IEquatable<MarketTradeEnvelope>
{
    public string Symbol { get; }
    public string Exchange { get; }
    public string MarketType { get; }
    public ExchangeEnvironment Environment { get; }
    public string StableKey { get; }
    public string ExchangeTradeId { get; }
    public long EventTimeMs { get; }
    public long ReceiveTimeMs { get; }
    public double Price { get; }
    public double Size { get; }
    public TradeSide Side { get; }
    public MarketDataOrigin Origin { get; }
    /// <summary>
    /// 0 when no chart session is asserted. A valid
    /// <see cref="ChartSessionScope"/> always has a positive session id, so
    /// <see cref="ChartSessionScope.Accepts"/> never matches 0.
    /// </summary>
    public int ChartSessionId { get; }
    /// <summary>
    /// 0 when no feed generation is asserted; same rule as
    /// <see cref="ChartSessionId"/>.
    /// </summary>
    public int FeedGeneration { get; }
    /// <summary>
    /// Arrival order within an ingest loop. Orders rapid back-to-back
    /// trades even when they share a millisecond <see cref="ReceiveTimeMs"/>.
    /// 0 when no order is known.
    /// </summary>
    public long IngestSequence { get; }
    /// <summary>
    /// True for every instance built through TryCreate and false for default(MarketTradeEnvelope),
    /// whose strings are null and numbers zero.
    /// </summary>
    public bool IsValid { get; }
    /// <summary>
    /// The exchange/environment/marketType/symbol address of this trade,
    /// derived once from the already-validated routing fields above.
    /// </summary>
    public InstrumentKey Instrument { get; }

    /// <summary>
    /// Built anew on each access from the normalized fields, so it always matches them; on a
    /// default instance its strings are null.
    /// </summary>
    public MarketTradeIdentity Identity => new(Symbol, Exchange, MarketType, StableKey, Environment);

    /// <summary>
    /// Price/size-based duplicate fingerprint - see
    /// <see cref="MarketTradeFingerprint"/> for why this is deliberately NOT
    /// folded into <see cref="Identity"/>.
    /// </summary>
    public MarketTradeFingerprint Fingerprint => new(Symbol, Exchange, MarketType, EventTimeMs, Price, Size, Side, Environment);

    /// <summary>
    /// Performs no checks: it relies on TryCreate having normalized and validated every argument
    /// first.
    /// </summary>
    private MarketTradeEnvelope(
        string symbol,
        string exchange,
        string marketType,
        string stableKey,
        string exchangeTradeId,
        long eventTimeMs,
        long receiveTimeMs,
        double price,
        double size,
        TradeSide side,
        MarketDataOrigin origin,
        int chartSessionId,
        int feedGeneration,
        long ingestSequence,
        ExchangeEnvironment environment)
    {
        Symbol = symbol;
        Exchange = exchange;
        MarketType = marketType;
        Environment = environment;
        // Does not throw on the TryCreate path, because TryCreate already built a key from these
        // same values and returned early if that failed.
        Instrument = new InstrumentKey(new VenueKey(exchange, environment), marketType, symbol);
        StableKey = stableKey;
        ExchangeTradeId = exchangeTradeId;
        EventTimeMs = eventTimeMs;
        ReceiveTimeMs = receiveTimeMs;
        Price = price;
        Size = size;
        Side = side;
        Origin = origin;
        ChartSessionId = chartSessionId;
        FeedGeneration = feedGeneration;
        IngestSequence = ingestSequence;
        IsValid = true;
    }

    /// <summary>
    /// Constructs and validates a <see cref="MarketTradeEnvelope"/>; on
    /// failure <paramref name="reason"/> names the rejected field.
    ///
    /// <paramref name="exchange"/> and <paramref name="marketType"/> are
    /// trimmed and upper-cased; <paramref name="symbol"/> is too unless
    /// <paramref name="preserveSymbolCase"/> is set, in which case it is
    /// only trimmed.
    /// </summary>
    public static bool TryCreate(
        string symbol,
        string exchange,
        string marketType,
        string stableKey,
        string exchangeTradeId,
        long eventTimeMs,
        long receiveTimeMs,
        double price,
        double size,
        TradeSide side,
        MarketDataOrigin origin,
        int chartSessionId,
        int feedGeneration,
        long ingestSequence,
        out MarketTradeEnvelope trade,
        out string reason,
        ExchangeEnvironment environment = ExchangeEnvironment.Mainnet,
        bool preserveSymbolCase = false)
    {
        // Assigned first so every early return leaves the out value as an invalid default.
        trade = default;

        // Null becomes empty before trimming, so a null or blank symbol fails below with
        // invalid_symbol instead of throwing; " btcusdt " becomes "BTCUSDT", or "btcusdt" when
        // case is preserved.
        string normalizedSymbol = preserveSymbolCase
            ? (symbol ?? string.Empty).Trim()
            : NormalizeRoutingField(symbol);
        if (normalizedSymbol.Length == 0)
        {
            reason = "invalid_symbol";
            return false;
        }

        string normalizedExchange = NormalizeRoutingField(exchange);
        if (normalizedExchange.Length == 0)
        {
            reason = "invalid_exchange";
            return false;
        }

        string normalizedMarketType = NormalizeRoutingField(marketType);
        if (normalizedMarketType.Length == 0)
        {
            reason = "invalid_market_type";
            return false;
        }

        // A coordinate that is still not a legal
        // (exchange, environment, marketType, symbol) tuple after the
        // normalization above is rejected here, so no envelope ever exists
        // whose Instrument coordinate cannot be constructed.
        try
        {
            // The result is discarded; only whether construction throws matters. Only
            // ArgumentException and its subtypes are caught, and any other exception leaves
            // TryCreate.
            _ = new InstrumentKey(new VenueKey(normalizedExchange, environment), normalizedMarketType, normalizedSymbol);
        }
        catch (ArgumentException)
        {
            reason = "invalid_instrument";
            return false;
        }

        // Trimmed but not case-normalized, so keys that differ only in case stay distinct
        // identities.
        string normalizedStableKey = (stableKey ?? string.Empty).Trim();
        if (normalizedStableKey.Length == 0)
        {
            reason = "invalid_stable_key";
            return false;
        }
        // Any positive millisecond value passes; event and receive times are checked independently
        // of each other.
        if (eventTimeMs <= 0)
        {
            reason = "invalid_event_time";
            return false;
        }
        if (receiveTimeMs <= 0)
        {
            reason = "invalid_receive_time";
            return false;
        }
        // Rejects zero, negatives, NaN and both infinities, so a valid trade's price and size are
        // finite and greater than zero.
        if (!IsPositiveFinite(price))
        {
            reason = "invalid_price";
            return false;
        }
        if (!IsPositiveFinite(size))
        {
            reason = "invalid_size";
            return false;
        }
        if (side != TradeSide.Buy && side != TradeSide.Sell)
        {
            reason = "invalid_side";
            return false;
        }
        // Fails for Unknown and for any value cast into the enum beyond its last member, e.g.
        // (MarketDataOrigin)9.
        if (origin is < MarketDataOrigin.Live or > MarketDataOrigin.InactiveHotSync)
        {
            reason = "invalid_origin";
            return false;
        }
        // Zero is allowed for each and means not asserted; only negatives fail, all under one
        // reason code.
        if (chartSessionId < 0 || feedGeneration < 0 || ingestSequence < 0)
        {
            reason = "invalid_routing_metadata";
            return false;
        }

        // The exchange trade id is the one string with no emptiness check: null or blank becomes
        // an empty string and the trade is still accepted.
        trade = new MarketTradeEnvelope(
            normalizedSymbol,
            normalizedExchange,
            normalizedMarketType,
            normalizedStableKey,
            (exchangeTradeId ?? string.Empty).Trim(),
            eventTimeMs,
            receiveTimeMs,
            price,
            size,
            side,
            origin,
            chartSessionId,
            feedGeneration,
            ingestSequence,
            environment);
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// <see cref="InstrumentKey"/>-shaped overload of
    /// <see cref="TryCreate(string, string, string, string, string, long, long, double, double, TradeSide, MarketDataOrigin, int, int, long, out MarketTradeEnvelope, out string, ExchangeEnvironment, bool)"/>
    /// for callers that already hold an instrument. The instrument's symbol
    /// case is preserved.
    /// </summary>
    public static bool TryCreate(
        InstrumentKey instrument,
        string stableKey,
        string exchangeTradeId,
        long eventTimeMs,
        long receiveTimeMs,
        double price,
        double size,
        TradeSide side,
        MarketDataOrigin origin,
        int chartSessionId,
        int feedGeneration,
        long ingestSequence,
        out MarketTradeEnvelope trade,
        out string reason)
    {
        // Checked up front so an invalid key fails with invalid_instrument before any of its
        // fields are read.
        if (!instrument.IsValid)
        {
            trade = default;
            reason = "invalid_instrument";
            return false;
        }

        // Passes the key's own environment and keeps the symbol's case, while exchange and market
        // type are still upper-cased and every other check runs as for raw strings.
        return TryCreate(
            instrument.Symbol,
            instrument.Venue.Exchange,
            instrument.MarketType,
            stableKey,
            exchangeTradeId,
            eventTimeMs,
            receiveTimeMs,
            price,
            size,
            side,
            origin,
            chartSessionId,
            feedGeneration,
            ingestSequence,
            out trade,
            out reason,
            instrument.Venue.Environment,
            preserveSymbolCase: true);
    }

    private static string NormalizeRoutingField(string value)
    {
        // " spot " trims to "spot", contains a lowercase letter and returns "SPOT"; an input of
        // "SPOT" is returned unchanged.
        string trimmed = (value ?? string.Empty).Trim();
        // Upper-case only when at least one character is lowercase, so an
        // already-canonical input is returned without a new allocation.
        for (int i = 0; i < trimmed.Length; i++)
        {
            if (char.IsLower(trimmed[i]))
            {
                return trimmed.ToUpperInvariant();
            }
        }

        return trimmed;
    }

    /// <summary>
    /// The infinity test is what drops positive infinity, which would otherwise pass value &gt; 0;
    /// NaN already fails that comparison.
    /// </summary>
    private static bool IsPositiveFinite(double value)
        => value > 0d && !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Compares every stored field, origin and ingest metadata included, so one trade delivered
    /// from two origins is not Equal here even though its Identity and Fingerprint still match.
    /// </summary>
    public bool Equals(MarketTradeEnvelope other)
        => Identity.Equals(other.Identity)
        && string.Equals(ExchangeTradeId, other.ExchangeTradeId, StringComparison.Ordinal)
        && EventTimeMs == other.EventTimeMs
        && ReceiveTimeMs == other.ReceiveTimeMs
        && Price.Equals(other.Price)
        && Size.Equals(other.Size)
        && Side == other.Side
        && Origin == other.Origin
        && ChartSessionId == other.ChartSessionId
        && FeedGeneration == other.FeedGeneration
        && IngestSequence == other.IngestSequence
        && IsValid == other.IsValid;

    public override bool Equals(object? obj) => obj is MarketTradeEnvelope other && Equals(other);

    public override int GetHashCode()
    {
        unchecked
        {
            // Starts from the identity hash and leaves out ExchangeTradeId and IsValid; that stays
            // consistent with Equals, since equal values have equal hashed fields.
            int hash = Identity.GetHashCode();
            hash = (hash * 31) + EventTimeMs.GetHashCode();
            hash = (hash * 31) + ReceiveTimeMs.GetHashCode();
            hash = (hash * 31) + Price.GetHashCode();
            hash = (hash * 31) + Size.GetHashCode();
            hash = (hash * 31) + (int)Side;
            hash = (hash * 31) + (int)Origin;
            hash = (hash * 31) + ChartSessionId;
            hash = (hash * 31) + FeedGeneration;
            hash = (hash * 31) + IngestSequence.GetHashCode();
            return hash;
        }
    }
}
