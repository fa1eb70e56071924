/*
 * Test fixtures for the execution tests: a manual clock, and a desk that joins one paper account
 * to an ExecutionApplication over a file journal in a temporary directory. Each paper snapshot is
 * stored in Last and fed to the application as facts, positions and strategy positions. Quote
 * advances the clock, drives the paper exchange and feeds the strategies. Restart builds a new
 * application over the same transport and directory, so both the exchange state and the journal
 * carry over.
 */
using Lynx.Trading;
using Lynx.Trading.Application;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Lynx.Trading.Persistence;
using Xunit;

namespace Lynx.Tests.Execution;

/// <summary>
/// Test clock: wall and monotonic time move only when a test advances them.
/// </summary>
sealed class ManualClock : IExecutionClock
{
    public DateTimeOffset UtcNow { get; private set; } = new DateTimeOffset(2026, 1, 5, 9, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Monotonic time starts at 1000, and each Advance moves it and wall time by the same amount.
    /// </summary>
    public long MonotonicMilliseconds { get; private set; } = 1000;
    public void Advance(long milliseconds) { MonotonicMilliseconds += milliseconds; UtcNow = UtcNow.AddMilliseconds(milliseconds); }
}

/// <summary>
/// One paper account joined as the terminal joins it: the paper backend behind its transport, a
/// file journal, and an ExecutionApplication fed with the paper snapshots' facts and positions.
/// </summary>
sealed class PaperDesk : IDisposable
{
    public static readonly VenueKey Venue = new VenueKey("PAPER", ExchangeEnvironment.Mainnet);
    public static readonly InstrumentKey Instrument = new InstrumentKey(Venue, "LINEAR", "BTCUSDT");
    public readonly TradingContext Context = new TradingContext(new ConnectionId(Venue, "desk"), TradingMode.Emulation);
    public readonly ManualClock Clock;
    public readonly string Directory;
    public PaperExecutionTransport Transport = null!;
    public FileExecutionJournal Journal = null!;
    public ExecutionApplication App = null!;
    public PaperExecutionSnapshot? Last;
    public StrategyMarketEvidence? Market;
    /// <summary>
    /// Counters for market frame revisions and permission revisions. Opening or restarting does not
    /// reset them, so each new value stays above the earlier ones.
    /// </summary>
    long revision, permissionRevision;

    public PaperDesk(ManualClock? clock = null, string? directory = null)
    {
        Clock = clock ?? new ManualClock();
        Directory = directory ?? Path.Combine(Path.GetTempPath(), "lynx-exec-" + Guid.NewGuid().ToString("N"));
        Open(new PaperAccountSettings(10000m, 10m, 0.02m, 0.055m, TradingPositionMode.OneWay, 50000m));
    }

    public void Open(PaperAccountSettings settings, IExecutionTransport? transport = null)
    {
        // Each call builds a new backend and transport, so the paper exchange starts afresh. The
        // instrument rules are fixed test values.
        var backend = new PaperExecutionBackend(Context, Clock, 1, settings,
            new[] { new PaperInstrumentRules(Instrument, 0.001m, 0.1m, 0.001m, 5m, 100000m) }, "session-1");
        Transport = new PaperExecutionTransport(backend);
        Transport.PaperSnapshotReceived += snapshot =>
        {
            Last = snapshot;
            // Snapshots can arrive while Restart has set App to null. They still update Last but
            // are not forwarded.
            if (App == null) return;
            App.UpdateFacts(snapshot.Facts);
            if (snapshot.Positions != null) App.UpdatePositions(snapshot.Positions);
            foreach (var position in snapshot.StrategyPositions) App.ObserveStrategyPosition(position);
        };
        Journal = new FileExecutionJournal(Directory);
        // A supplied transport replaces only the execution route; the other transport roles stay
        // with the paper transport.
        App = new ExecutionApplication(transport ?? Transport, Transport, Transport, Journal, Clock, 1, null, Transport);
        Permit();
    }

    /// <summary>Releases the kernel and builds a new one over the same journal and exchange.</summary>
    public void Restart(Action<FileExecutionJournal>? whileDown = null)
    {
        App.Dispose();
        // Set to null so that snapshots raised during the rebuild are not fed to the disposed
        // application.
        App = null!;
        if (whileDown != null)
        {
            // whileDown writes through a separate journal while holding the context's writer,
            // which sets up what the next start will read.
            var offline = new FileExecutionJournal(Directory);
            using (offline.AcquireWriter(Context)) whileDown(offline);
        }
        Journal = new FileExecutionJournal(Directory);
        App = new ExecutionApplication(Transport, Transport, Transport, Journal, Clock, 1, null, Transport);
        Permit();
    }

    public CapturedExecutionScope Scope => App.Capture(Instrument);
    public PositionKey LongPosition => new PositionKey(Context, Instrument, PositionSide.Long);

    /// <summary>
    /// Grants a one-minute permission whose revision is above every earlier one, so each call
    /// supersedes the last.
    /// </summary>
    public void Permit() =>
        App.UpdateSessionPermission(new ExecutionSessionPermission(Context, 1, ++permissionRevision,
            Clock.MonotonicMilliseconds + 60000, true, true, true));

    /// <summary>
    /// Publishes a quote to the paper exchange, which may fill resting orders, and the same quote
    /// (or, when given, a lagging one) to the strategies.
    /// </summary>
    public bool Quote(decimal bid, decimal ask, decimal? strategyBid = null, decimal? strategyAsk = null)
    {
        // The 10 ms step gives each frame a later time, and the counter gives it a newer revision.
        Clock.Advance(10);
        var frame = new PaperMarketFrame(Context, Instrument, 1, ++revision, Clock.MonotonicMilliseconds + 60000,
            "feed", "life-1", Clock.MonotonicMilliseconds, Clock.UtcNow, bid, ask, 5m, 5m, (bid + ask) / 2, (bid + ask) / 2);
        bool accepted = Transport.ObserveMarket(frame);
        // Strategies see the lagging prices when they are given; otherwise they see the same bid
        // and ask as the exchange.
        Market = new StrategyMarketEvidence(Context, Instrument, 1, frame.Revision, frame.DeadlineMilliseconds,
            frame.Source, frame.ObservedAt, strategyBid ?? bid, strategyAsk ?? ask, 5m, 5m, frame.Last, frame.Mark);
        App.ObserveStrategyMarket(Market);
        return accepted;
    }

    /// <summary>The exchange's latest report of a tracked order.</summary>
    public ObservedOrderAdoption Observed(OrderKey key) =>
        Last!.Orders.Orders.Single(o => o.NativeOrderId == Order(key).NativeOrderId);

    /// <summary>
    /// Throws unless exactly one tracked order has this key.
    /// </summary>
    public ExecutionOrderView Order(OrderKey key) => App.Snapshot().Orders.Single(o => o.Target.Equals(key));

    public async Task<ExecutionCommand> EnterLimit(string id, decimal quantity, decimal price)
    {
        var prepared = App.PrepareLimit(Scope, id, PositionSide.Long, quantity, price, 30000, TradingPositionMode.OneWay);
        Assert.Equal(ExecutionError.None, prepared.Error);
        var receipt = await App.SubmitAsync(prepared.Command!);
        Assert.True(receipt.Status == ReceiptStatus.Accepted, receipt.Status + " " + receipt.Error + " " + receipt.Reason);
        return prepared.Command!;
    }

    public void Dispose()
    {
        // Errors here are ignored, so disposal never throws.
        try { App.Dispose(); } catch { }
        try { System.IO.Directory.Delete(Directory, true); } catch { }
    }
}
