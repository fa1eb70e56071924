/*
 * Tests for turning a captured chart tap and account facts into A02 order terms, checked against
 * the Bybit-style payload, and for the refusals that guard it. The same file also covers the
 * double-click gesture, the server-clock timestamp and the writer lease. Each test builds its
 * inputs from the shared scope and rules below.
 */
using Lynx.TradingV2;
using Xunit;

namespace Lynx.Tests.TradingV2;

public class A02TermsTests
{
    static readonly A02Scope Scope = new A02Scope("12345", "mainnet", "BTCUSDT");
    static readonly A02Rules Rules = new A02Rules(0.5m, 0.001m, 0.001m, 0.01m, 5m, 1m, 1000000m);
    /// <summary>
    /// The last three values are a local sample time of 10 s and a server-clock interval of 1000000
    /// to 1000040 ms; the fee rate is 0.0006.
    /// </summary>
    static A02Facts Facts(decimal available = 1000m) => new A02Facts(Scope, Rules, "bundle", 1, true, true, true, true, true, available, 0.0006m, 0, "policy", 10, 1000000, 1000040);
    /// <summary>
    /// Take-profit and stop-loss sit 1000 above and below the price, on last and mark price bases,
    /// captured at second 10.
    /// </summary>
    static CapturedRequest Tap(decimal price, decimal notional) => new CapturedRequest("intent", Scope, price, notional, price + 1000m, price - 1000m, A02Basis.LastPrice, A02Basis.MarkPrice, 10, "s1", "b1");

    [Fact]
    public void DoubleTapOnARowPreparesOneLinearLongLimitWithFixedTpSl()
    {
        // Clicks one and two, 0.2 s apart and close in position, make a double tap. The third
        // click, 0.1 s later, is not reported as another one.
        var gesture = new A02DepthGesture();
        Assert.False(gesture.Click("chart", 30000m, 100, 100, 1.0, true));
        Assert.True(gesture.Click("chart", 30000m, 105, 104, 1.2, true));
        Assert.False(gesture.Click("chart", 30000m, 105, 104, 1.3, true));

        // 100 USDT at 30000 is 0.00333, floored to the 0.001 step; the reservation adds the fee twice.
        var terms = PreparedTerms.Prepare(Tap(30000m, 100m), Facts());
        Assert.Equal(0.003m, terms.Quantity);
        // 0.003 × 30000 gives 90 of notional, and two fees of 0.0006 give the 1.0012 factor, so
        // 90.108 in all.
        Assert.Equal(90m * 1.0012m, terms.Reservation);
        Assert.Contains("\"category\":\"linear\",\"symbol\":\"BTCUSDT\",\"side\":\"Buy\",\"orderType\":\"Limit\",\"qty\":\"0.003\",\"price\":\"30000\"", terms.Payload);
        Assert.Contains("\"takeProfit\":\"31000\",\"stopLoss\":\"29000\"", terms.Payload);
        // The order link id is the terms' own client id, which lets the order be found again by
        // that id.
        Assert.Contains("\"orderLinkId\":\"" + terms.NativeClientId + "\"", terms.Payload);
    }

    [Fact]
    public void PrepareRefusesOffTickPriceSizesOutsideBoundsAndShortCapacity()
    {
        // 30000.2 is not a multiple of the 0.5 price tick.
        Assert.Throws<InvalidOperationException>(() => PreparedTerms.Prepare(Tap(30000.2m, 100m), Facts()));
        Assert.Throws<InvalidOperationException>(() => PreparedTerms.Prepare(Tap(30000m, 20m), Facts()));   // 0.0006 floors to 0 < min
        Assert.Throws<InvalidOperationException>(() => PreparedTerms.Prepare(Tap(30000m, 400m), Facts()));  // 0.013 > max 0.01
        // 90 available is short of the 90.108 reservation worked out above.
        Assert.Throws<InvalidOperationException>(() => PreparedTerms.Prepare(Tap(30000m, 100m), Facts(available: 90m)));
        // A take-profit with an unspecified price basis is refused, even with valid prices.
        var wrongBasis = new CapturedRequest("intent", Scope, 30000m, 100m, 31000m, 29000m, A02Basis.Unspecified, A02Basis.MarkPrice, 10, "s1", "b1");
        Assert.Throws<InvalidOperationException>(() => PreparedTerms.Prepare(wrongBasis, Facts()));
    }

    [Fact]
    public void ServerClockIntervalGivesTheMidpointAndRefusesAStaleSample()
    {
        // The sample is taken at local second 100. 100.5 gives the interval midpoint 1000020 plus
        // 500 ms. A time 5.5 s later, or one before the sample, is refused.
        var facts = new A02Facts(Scope, Rules, "bundle", 1, true, true, true, true, true, 1000m, 0.0006m, 0, "policy", 100.0, 1000000, 1000040);
        Assert.Equal(1000520, facts.Timestamp(100.5));
        Assert.Throws<InvalidOperationException>(() => facts.Timestamp(105.5));
        Assert.Throws<InvalidOperationException>(() => facts.Timestamp(99.0));
    }

    [Fact]
    public void AuthorityGrantsTheWriterLeaseToOneHolderOnly()
    {
        // Every authority in this test shares one fresh folder, so they compete for the same
        // lease.
        string dir = Path.Combine(Path.GetTempPath(), "a02-lease-" + Guid.NewGuid().ToString("N"));
        using var first = new A02ExecutionAuthority(Scope, dir, () => true);
        using var second = new A02ExecutionAuthority(Scope, dir, () => true);
        bool entitled = false;
        using var unentitled = new A02ExecutionAuthority(new A02Scope("777", "mainnet", "BTCUSDT"), dir, () => entitled);

        // Controlled live cannot be switched on before the explicit authorization succeeds.
        Assert.False(first.SetControlledLiveExplicit(true));
        Assert.True(first.AuthorizeExplicit());
        Assert.True(first.SetControlledLiveExplicit(true));
        // While the first authority holds the lease for this scope, the second is refused and is
        // not current.
        Assert.False(second.AuthorizeExplicit());
        Assert.False(second.Current);
        Assert.False(unentitled.AuthorizeExplicit());

        // Disposing releases the lease and drops controlled live, after which the second authority
        // can take it.
        first.Dispose();
        Assert.False(first.ControlledLive);
        Assert.True(second.AuthorizeExplicit());
    }
}
