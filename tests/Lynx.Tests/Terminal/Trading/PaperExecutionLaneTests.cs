/*
 * Each test drives a paper execution owner with a hand-stepped clock: it posts a quote, ticks the
 * owner armed, then prepares and submits limit entries through the owner's lane. Quotes and ticks
 * must come in that order before any entry is prepared. The tests check three outcomes: entry goes
 * through, the clock stepping back shuts entries off, and an expired close stops blocking. Dispose
 * drains the owner and removes the journal directory.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Persistence;
using TickTerminalBench;
using Xunit;

namespace Lynx.Tests.Terminal;

/// <summary>
/// The terminal's paper account as TerminalExchangeSessions starts it: a TerminalPaperExecutionOwner
/// over the paper exchange, its lane and a file journal, armed by the owner's own Tick.
/// </summary>
public sealed class PaperExecutionLaneTests : IDisposable
{
    /// <summary>
    /// Advance moves the monotonic and wall readings by the same amount, but the public setter lets
    /// a test move only the monotonic one, as the fence test does.
    /// </summary>
    sealed class StepClock : IExecutionClock
    {
        public DateTimeOffset UtcNow { get; private set; } = new DateTimeOffset(2026, 1, 5, 9, 0, 0, TimeSpan.Zero);
        public long MonotonicMilliseconds { get; set; } = 10_000;
        public void Advance(long ms) { MonotonicMilliseconds += ms; UtcNow = UtcNow.AddMilliseconds(ms); }
    }

    static readonly VenueKey Venue = new VenueKey("BYBIT", ExchangeEnvironment.Mainnet);
    static readonly InstrumentKey Instrument = new InstrumentKey(Venue, "LINEAR", "BTCUSDT");
    readonly TradingContext context = new TradingContext(new ConnectionId(Venue, "paper-desk"), TradingMode.Emulation);
    readonly StepClock clock = new StepClock();
    /// <summary>
    /// A fresh GUID per instance gives each test its own journal directory, and Dispose deletes it.
    /// </summary>
    readonly string directory = Path.Combine(Path.GetTempPath(), "lynx-paper-lane-" + Guid.NewGuid().ToString("N"));
    readonly TerminalPaperExecutionOwner owner;

    public PaperExecutionLaneTests()
    {
        var rules = new PublicDecimalInstrumentRules(Instrument, 0.001m, 0.1m, 0.001m, 5m, 100m, 50m, true,
            1, 0, 600_000, "instruments-info");
        // xUnit builds a new instance for every test, so each test starts with its own owner,
        // clock and journal.
        owner = new TerminalPaperExecutionOwner(context, 1, clock,
            new PaperAccountSettings(10_000m, 10m, 0.02m, 0.055m, TradingPositionMode.OneWay, 5_000m),
            rules, 1_000, new FileExecutionJournal(directory), "session-1");
    }

    /// <summary>
    /// Each quote first advances the clock 10 ms, so every frame is later than the last. The frame
    /// expires 30 s after that reading, and its mid is the bid and ask average, e.g. 100 and 100.1
    /// give 100.05.
    /// </summary>
    bool Quote(decimal bid, decimal ask)
    {
        clock.Advance(10);
        return owner.ObserveMarket(new PaperMarketFrame(context, Instrument, 1, clock.MonotonicMilliseconds,
            clock.MonotonicMilliseconds + 30_000, "feed", "life-1", clock.MonotonicMilliseconds, clock.UtcNow,
            bid, ask, 5m, 5m, (bid + ask) / 2, (bid + ask) / 2));
    }

    /// <summary>
    /// Prepares a one-way long limit of 0.1 at the given price and fails the test with the error
    /// and reason if preparation is refused; only a prepared command is submitted.
    /// </summary>
    Task<DispatchReceipt> EnterLimit(string id, decimal price)
    {
        var prepared = owner.Lane.PrepareLimit(owner.Context, Instrument, id, PositionSide.Long, 0.1m, price,
            TradingPositionMode.OneWay);
        Assert.True(prepared.Prepared, prepared.Error + " " + prepared.Reason);
        return owner.Lane.SubmitAsync(prepared.Command!);
    }

    [Fact]
    public async Task ArmedPaperLimitEntryRestsOnThePaperExchange()
    {
        Assert.True(Quote(100m, 100.1m));
        // An armed Tick after a quote grants the lane session permission, as the fence test
        // checks.
        owner.Tick(armed: true);

        var receipt = await EnterLimit("entry-1", 99m);

        Assert.Equal(ReceiptStatus.Accepted, receipt.Status);
        var order = Assert.Single(owner.Lane.Snapshot().Orders);
        Assert.Equal(99m, order.Price);
        Assert.Contains(order.Lifecycle, new[] { OrderLifecycle.Accepted, OrderLifecycle.Working });
    }

    [Fact]
    public void ClockSteppingBackFencesTheOwnerSoNoEntryIsPrepared()
    {
        Assert.True(Quote(100m, 100.1m));
        owner.Tick(armed: true);
        Assert.True(owner.Lane.HasCurrentSessionPermission);

        // Only the monotonic reading drops, so the next Tick sees time run backwards while wall
        // time stands still.
        clock.MonotonicMilliseconds -= 5;
        owner.Tick(armed: true);

        // The fence disarms the session and drops the account facts, so preparation refuses.
        Assert.False(owner.Lane.HasCurrentSessionPermission);
        Assert.Throws<InvalidOperationException>(() => owner.Lane.PrepareLimit(owner.Context, Instrument, "entry-2",
            PositionSide.Long, 0.1m, 99m, TradingPositionMode.OneWay));
        Assert.Empty(owner.Lane.Snapshot().Orders);
    }

    [Fact]
    public async Task AFullCloseLeftUnresolvedPastItsDeadlineNoLongerBlocksNewEntries()
    {
        Assert.True(Quote(100m, 100.1m));
        owner.Tick(armed: true);
        var settled = owner.Lane.StopEntriesForFullCloseAsync(Instrument);
        owner.Tick(armed: true);
        // The settled result from stopping entries feeds the wait for positions; the empty
        // callback adds no behaviour.
        var positions = owner.Lane.AwaitFullClosePositionsAsync(await settled, () => { });

        // Nothing confirms the close within its 10 s; once it has failed, the chart may trade again.
        clock.Advance(10_000);
        Assert.True(Quote(100m, 100.1m));
        owner.Tick(armed: true);
        await Assert.ThrowsAsync<InvalidOperationException>(() => positions);
        owner.Tick(armed: true);

        Assert.Equal(ReceiptStatus.Accepted, (await EnterLimit("entry-3", 99m)).Status);
    }

    public void Dispose()
    {
        // Both cleanup steps swallow their exceptions, and the drain is given at most 5 s, so the
        // directory delete is still attempted.
        try { owner.StopAndDrainAsync().Wait(5000); } catch { }
        try { Directory.Delete(directory, true); } catch { }
    }
}
