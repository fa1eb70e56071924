/*
 * Holds the routing coordinate and stable key that the envelope's Identity property copies out of
 * a validated trade. Two identities are equal only when every field matches, with ordinal,
 * case-sensitive string comparison, so a trade that repeats one key on the same symbol, exchange,
 * market type and environment counts as the same trade.
 */
using System;
using Lynx.Trading;

namespace Lynx.ChartData.Contracts;

/// <summary>
/// Dedup identity for a market trade: the routing coordinate
/// (symbol, exchange, market type, environment) plus a stable key.
/// </summary>
public readonly struct MarketTradeIdentity : IEquatable<MarketTradeIdentity>
{
    public string Symbol { get; }
    public string Exchange { get; }
    public string MarketType { get; }
    public ExchangeEnvironment Environment { get; }
    public string StableKey { get; }

    /// <summary>
    /// Internal, so code outside this assembly gets identities only from envelopes, whose fields
    /// are already trimmed and normalized.
    /// </summary>
    internal MarketTradeIdentity(string symbol, string exchange, string marketType, string stableKey, ExchangeEnvironment environment)
    {
        Symbol = symbol;
        Exchange = exchange;
        MarketType = marketType;
        Environment = environment;
        StableKey = stableKey;
    }

    public bool Equals(MarketTradeIdentity other)
        => string.Equals(Symbol, other.Symbol, StringComparison.Ordinal)
        && string.Equals(Exchange, other.Exchange, StringComparison.Ordinal)
        && string.Equals(MarketType, other.MarketType, StringComparison.Ordinal)
        && Environment == other.Environment
        && string.Equals(StableKey, other.StableKey, StringComparison.Ordinal);

    public override bool Equals(object? obj) => obj is MarketTradeIdentity other && Equals(other);

    public override int GetHashCode()
    {
        unchecked
        {
            int hash = 17;
            // A null field, as in a default instance, hashes as an empty string instead of
            // throwing; Equals still tells null and empty apart.
            hash = (hash * 31) + StringComparer.Ordinal.GetHashCode(Symbol ?? string.Empty);
            hash = (hash * 31) + StringComparer.Ordinal.GetHashCode(Exchange ?? string.Empty);
            hash = (hash * 31) + StringComparer.Ordinal.GetHashCode(MarketType ?? string.Empty);
            hash = (hash * 31) + (int)Environment;
            hash = (hash * 31) + StringComparer.Ordinal.GetHashCode(StableKey ?? string.Empty);
            return hash;
        }
    }
}
