/*
 * Checks the trade envelope and chart session scope contracts. MarketTradeEnvelope.TryCreate
 * normalises venue strings and rejects bad fields by reason code. Identity follows the trade key
 * while Fingerprint follows the quantised payload. ChartSessionScope accepts only envelopes that
 * match its symbol, session and generation, and the Trade helper builds a valid envelope that the
 * tests vary one argument at a time.
 */
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using Xunit;

namespace Lynx.Tests.ChartData;

public class MarketTradeContractTests
{
    /// <summary>
    /// Passes the key as both key arguments and a second timestamp 5 after time. By default it also
    /// passes a padded exchange and a lowercase symbol, so every envelope goes through
    /// normalisation. A failing reason becomes the assertion message.
    /// </summary>
    internal static MarketTradeEnvelope Trade(string key, long time, double price, double size = 0.5, TradeSide side = TradeSide.Buy,
        int session = 4, int generation = 2, MarketDataOrigin origin = MarketDataOrigin.Live, string symbol = "btcusdt", long sequence = 1)
    {
        Assert.True(MarketTradeEnvelope.TryCreate(symbol, " bybit ", "linear", key, key, time, time + 5, price, size, side, origin,
            session, generation, sequence, out MarketTradeEnvelope trade, out string reason), reason);
        return trade;
    }

    [Fact]
    public void TryCreateNormalisesAGoodTradeOntoTheLegacyVenue()
    {
        MarketTradeEnvelope trade = Trade("T1", 1000, 60000);
        Assert.True(trade.IsValid);
        Assert.Equal(LegacyBybitMarket.Instrument("BTCUSDT"), trade.Instrument);
        Assert.Equal(ExchangeEnvironment.Mainnet, trade.Environment);
        // The helper's padded " bybit " and lowercase "btcusdt" are expected back trimmed and
        // upper-cased.
        Assert.Equal(("BTCUSDT", "BYBIT", "LINEAR"), (trade.Symbol, trade.Exchange, trade.MarketType));
    }

    [Theory]
    [InlineData(0L, 1.0, 1.0, TradeSide.Buy, "invalid_event_time")]
    [InlineData(1000L, double.NaN, 1.0, TradeSide.Buy, "invalid_price")]
    [InlineData(1000L, 1.0, -1.0, TradeSide.Sell, "invalid_size")]
    [InlineData(1000L, 1.0, 1.0, TradeSide.Unknown, "invalid_side")]
    public void TryCreateNamesTheRejectedField(long time, double price, double size, TradeSide side, string expected)
    {
        // Each row breaks one field (zero event time, NaN price, negative size, unknown side) and
        // expects the reason naming it, with the out envelope left invalid.
        Assert.False(MarketTradeEnvelope.TryCreate("BTCUSDT", "BYBIT", "LINEAR", "T1", "T1", time, 1000, price, size, side,
            MarketDataOrigin.Live, 0, 0, 0, out MarketTradeEnvelope trade, out string reason));
        Assert.Equal(expected, reason);
        Assert.False(trade.IsValid);
    }

    [Fact]
    public void IdentityFollowsTheStableKeyAndFingerprintTheQuantisedPayload()
    {
        MarketTradeEnvelope first = Trade("T1", 1000, 100.0);
        // This one uses another key and origin, and a price that differs only in the ninth
        // decimal. The identity must change, but the quantised fingerprint must not.
        MarketTradeEnvelope otherSource = Trade("cache-77", 1000, 100.000000001, origin: MarketDataOrigin.RemoteCache);
        MarketTradeEnvelope repricedKey = Trade("T1", 1000, 101.0);

        Assert.NotEqual(first.Identity, otherSource.Identity);
        Assert.Equal(first.Fingerprint, otherSource.Fingerprint);
        Assert.Equal(first.Identity, repricedKey.Identity);
        Assert.NotEqual(first.Fingerprint, repricedKey.Fingerprint);
        Assert.NotEqual(first.Fingerprint, Trade("T1", 1000, 100.0, side: TradeSide.Sell).Fingerprint);
    }

    [Fact]
    public void ChartSessionScopeAcceptsOnlyItsInstrumentSessionAndGeneration()
    {
        // The leading space and lowercase are normalised, so the scope matches the helper's
        // defaults of BTCUSDT, session 4 and generation 2. Changing any one of them, or passing a
        // default envelope, is refused.
        Assert.True(ChartSessionScope.TryCreate(" btcusdt", 4, 2, out ChartSessionScope scope, out _));
        Assert.True(scope.Accepts(Trade("T1", 1000, 1)));
        Assert.False(scope.Accepts(Trade("T1", 1000, 1, generation: 1)));
        Assert.False(scope.Accepts(Trade("T1", 1000, 1, session: 5)));
        Assert.False(scope.Accepts(Trade("T1", 1000, 1, symbol: "ETHUSDT")));
        Assert.False(scope.Accepts(default));

        Assert.False(ChartSessionScope.TryCreate("BTCUSDT", 0, 2, out _, out string reason));
        Assert.Equal("invalid_chart_session", reason);
        Assert.False(ChartSessionScope.TryCreate(" ", 4, 2, out _, out reason));
        Assert.Equal("invalid_symbol", reason);
    }
}
