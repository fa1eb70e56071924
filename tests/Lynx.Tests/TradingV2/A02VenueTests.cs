/*
 * End-to-end tests of the A02 order path against the local Bybit venue fixture: fact reading,
 * signed creates, lost answers, journal recovery and a corrupt journal. Every test arms an
 * execution authority over a per-instance temp folder, then drives an executor by pumping it
 * against a stopwatch clock. The venue's counters and its switch for dropping answers show what
 * really reached the exchange.
 */
using System.Diagnostics;
using Lynx.TradingV2;
using Xunit;

namespace Lynx.Tests.TradingV2;

/// <summary>
/// LYNX_BYBIT_API_URL is process-wide, so these tests run apart from every other test class.
/// </summary>
[CollectionDefinition("A02 venue", DisableParallelization = true)]
public class A02VenueCollection { }

/// <summary>
/// The A02 path as A02UnityController joins it: sources, store, authority, transport and executor
/// for one account, against the local venue.
/// </summary>
[Collection("A02 venue")]
public class A02VenueTests : IClassFixture<BybitVenue>
{
    readonly BybitVenue venue;
    /// <summary>
    /// The stopwatch supplies the local seconds used for capture times and for server timestamps.
    /// </summary>
    readonly Stopwatch clock = Stopwatch.StartNew();
    readonly string dir = Path.Combine(Path.GetTempPath(), "a02-" + Guid.NewGuid().ToString("N"));
    public A02VenueTests(BybitVenue venue) { this.venue = venue; }

    double Now() => clock.Elapsed.TotalSeconds;

    /// <summary>
    /// Authorization comes before controlled live, which fails without it. Both steps are asserted
    /// so a test never runs unarmed.
    /// </summary>
    A02ExecutionAuthority Armed(A02Scope scope)
    {
        var authority = new A02ExecutionAuthority(scope, dir, () => true);
        Assert.True(authority.AuthorizeExplicit());
        Assert.True(authority.SetControlledLiveExplicit(true));
        return authority;
    }

    /// <summary>
    /// The 25000 price is the price the venue lists for every symbol.
    /// </summary>
    CapturedRequest Tap(A02Scope scope, string intent) => new CapturedRequest(intent, scope, 25000m, 100m, 26000m, 24000m, A02Basis.LastPrice, A02Basis.MarkPrice, Now(), "s1", "b1");

    static A02Scope Scope(string symbol) => new A02Scope(BybitVenue.Uid, "mainnet", symbol);

    /// <summary>
    /// Pumps every 5 ms until the condition holds or the time runs out. One more pump after the
    /// loop lets a step that is already due run even on timeout.
    /// </summary>
    void PumpUntil(A02Executor executor, Func<bool> done, double seconds)
    {
        double end = Now() + seconds;
        while (!done() && Now() < end) { executor.Pump(); Thread.Sleep(5); }
        executor.Pump();
    }

    [Fact]
    public async Task TransportPostsOneSignedCreateAndMapsTheAnswer()
    {
        var scope = Scope("ETHUSDT");
        using var sources = new A02BybitSources(BybitVenue.Key, BybitVenue.Secret, "mainnet", 0.0006m, "policy", Now);
        var facts = await sources.ReadAsync(scope, CancellationToken.None);
        var terms = PreparedTerms.Prepare(Tap(scope, "transport"), facts);
        using var authority = Armed(scope);
        using var transport = new A02CreateTransport(authority);

        // The create is signed with a server timestamp taken from the facts' clock. The returned
        // order id must equal the venue's id for the same client id.
        var receipt = await transport.CreateOrderAsync(sources.SignRequest(terms, facts.Timestamp(Now())), CancellationToken.None);
        Assert.Equal(A02ReceiptKind.Accepted, receipt.Kind);
        Assert.Equal(venue.OrderId(terms.NativeClientId), receipt.NativeOrderId);

        // The same terms with a made-up signature are answered and mapped to Rejected.
        var forged = new A02CreateRequest(terms, facts.Timestamp(Now()), BybitVenue.Key, new string('0', 64));
        Assert.Equal(A02ReceiptKind.Rejected, (await transport.CreateOrderAsync(forged, CancellationToken.None)).Kind);

        // Once revoked, the transport reports HardDisabled for any create.
        authority.Revoke();
        Assert.Equal(A02ReceiptKind.HardDisabled, (await transport.CreateOrderAsync(forged, CancellationToken.None)).Kind);
    }

    [Fact]
    public async Task UnknownOutcomeIsQueriedAndNeverSentAgain()
    {
        var scope = Scope("SOLUSDT");
        using var sources = new A02BybitSources(BybitVenue.Key, BybitVenue.Secret, "mainnet", 0.0006m, "policy", Now);
        Assert.Equal(BybitVenue.Uid, await sources.AccountUidAsync(CancellationToken.None));
        using var authority = Armed(scope);
        var executor = new A02Executor(scope, new A02Store(dir, scope), sources, new A02CreateTransport(authority), Now, authority);
        int createsBefore = venue.Creates;
        // The venue keeps the order but closes the connection, so the create's outcome is unknown
        // to the executor.
        venue.DropCreateAnswers = true;
        try
        {
            executor.Capture(Tap(scope, "dropped"));
            // Up to 8 s for the executor to learn the order is working.
            PumpUntil(executor, () => executor.Projection?.State == A02State.Working, 8);
            var p = executor.Projection;
            Assert.Equal(A02State.Working, p.State);
            // The receipt stays Unknown, yet the order id is found by querying it by client id.
            Assert.Equal(A02ReceiptKind.Unknown, p.Receipt);
            Assert.Equal(venue.OrderId(p.Terms.NativeClientId), p.NativeOrderId);
            int reads = venue.OrderReads;
            // Later pumps keep querying the order, while the create count shows exactly one create
            // was sent.
            PumpUntil(executor, () => venue.OrderReads > reads, 3);
            Assert.True(venue.OrderReads > reads);
            Assert.Equal(createsBefore + 1, venue.Creates);
        }
        finally { venue.DropCreateAnswers = false; executor.Dispose(); }
    }

    [Fact]
    public void StoreReplaysTheJournalAfterRestartAndPoisonsOnACorruptFrame()
    {
        var scope = Scope("XRPUSDT");
        using var sources = new A02BybitSources(BybitVenue.Key, BybitVenue.Secret, "mainnet", 0.0006m, "policy", Now);
        var authority = Armed(scope);
        var store = new A02Store(dir, scope);
        var executor = new A02Executor(scope, store, sources, new A02CreateTransport(authority), Now, authority);
        executor.Capture(Tap(scope, "journaled"));
        PumpUntil(executor, () => executor.Projection?.State == A02State.Working, 8);
        string nativeOrderId = executor.Projection.NativeOrderId;
        Assert.NotEqual("", nativeOrderId);
        executor.Dispose(); authority.Dispose();

        // A new store over the same folder replays the journal. The restored order is Unknown,
        // stale and possibly sent, and it keeps its order id. The transport is built without an
        // authority here.
        executor = new A02Executor(scope, new A02Store(dir, scope), sources, new A02CreateTransport(), Now);
        var recovered = executor.Projection;
        Assert.Equal(A02State.Unknown, recovered.State);
        Assert.True(recovered.Stale && recovered.PossibleSend);
        Assert.Equal(nativeOrderId, recovered.NativeOrderId);
        executor.Dispose();

        // Flipping the last byte of the journal corrupts its final frame.
        byte[] journal = File.ReadAllBytes(store.Path);
        journal[journal.Length - 1] ^= 0xFF;
        File.WriteAllBytes(store.Path, journal);
        using var poisoned = new A02Store(dir, scope);
        Assert.True(poisoned.RecoveryFailed);
        authority = Armed(scope);
        executor = new A02Executor(scope, poisoned, sources, new A02CreateTransport(authority), Now, authority);
        // With recovery failed, a capture is refused with a notice and no projection is made.
        executor.Capture(Tap(scope, "after-corruption"));
        executor.Pump();
        Assert.Equal("Writer/permission/storage unavailable", executor.Notice);
        Assert.Null(executor.Projection);
        executor.Dispose(); authority.Dispose();
    }
}
