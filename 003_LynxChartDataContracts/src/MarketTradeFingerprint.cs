/*
 * Builds a looser duplicate key for a trade from its routing fields, event time, side and
 * fixed-point price and size. Two reports of one trade that carry different stable keys can
 * therefore still be matched, while the same stable key with a different price gives a different
 * fingerprint. Price and size become whole-number ticks on construction, so equality and hashing
 * compare longs exactly instead of doubles. Instances come from the envelope's Fingerprint
 * property, because the constructor is internal.
 */
using System;
using Lynx.Trading;

namespace Lynx.ChartData.Contracts;

/// <summary>
/// Duplicate fingerprint for a market trade. This is deliberately NOT the
/// durable identity (<see cref="MarketTradeIdentity"/>): it includes the
/// event time, side and the quantized price and size instead of the stable
/// key.
/// </summary>
public readonly struct MarketTradeFingerprint : IEquatable<MarketTradeFingerprint>
{
    private const double QuantizationScale = 1e8;

    public string Symbol { get; }
    public string Exchange { get; }
    public string MarketType { get; }
    public ExchangeEnvironment Environment { get; }
    public long EventTimeMs { get; }
    public long PriceTicks { get; }
    public long SizeTicks { get; }
    public TradeSide Side { get; }

    internal MarketTradeFingerprint(string symbol, string exchange, string marketType, long eventTimeMs, double price, double size, TradeSide side, ExchangeEnvironment environment)
    {
        Symbol = symbol;
        Exchange = exchange;
        MarketType = marketType;
        Environment = environment;
        EventTimeMs = eventTimeMs;
        PriceTicks = Quantize(price);
        SizeTicks = Quantize(size);
        Side = side;
    }

    /// <summary>
    /// Scales by 1e8 and rounds halves away from zero. A price of 100.000000001 becomes
    /// 10000000000.1 and rounds to 10000000000, the same ticks as 100.0, so differences below the
    /// eighth decimal place do not separate two fingerprints.
    /// </summary>
    private static long Quantize(double value)
        => (long)Math.Round(value * QuantizationScale, MidpointRounding.AwayFromZero);

    public bool Equals(MarketTradeFingerprint other)
        => string.Equals(Symbol, other.Symbol, StringComparison.Ordinal)
        && string.Equals(Exchange, other.Exchange, StringComparison.Ordinal)
        && string.Equals(MarketType, other.MarketType, StringComparison.Ordinal)
        && Environment == other.Environment
        && EventTimeMs == other.EventTimeMs
        && PriceTicks == other.PriceTicks
        && SizeTicks == other.SizeTicks
        && Side == other.Side;

    public override bool Equals(object? obj) => obj is MarketTradeFingerprint other && Equals(other);

    public override int GetHashCode()
    {
        unchecked
        {
            int hash = 17;
            hash = (hash * 31) + StringComparer.Ordinal.GetHashCode(Symbol ?? string.Empty);
            hash = (hash * 31) + StringComparer.Ordinal.GetHashCode(Exchange ?? string.Empty);
            hash = (hash * 31) + StringComparer.Ordinal.GetHashCode(MarketType ?? string.Empty);
            hash = (hash * 31) + (int)Environment;
            // Time and ticks are hashed as longs, the same values Equals compares, so equal
            // fingerprints always hash alike.
            hash = (hash * 31) + EventTimeMs.GetHashCode();
            hash = (hash * 31) + PriceTicks.GetHashCode();
            hash = (hash * 31) + SizeTicks.GetHashCode();
            hash = (hash * 31) + (int)Side;
            return hash;
        }
    }
}
