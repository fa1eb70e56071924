using Lynx.Trading;
using Lynx.Trading.Application;
using Lynx.Trading.Contracts;
using Lynx.Trading.Persistence;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingAdapters.BingX;
using Lynx.TradingAdapters.Native;
using TickTerminalBench;
using Xunit;

namespace Lynx.Tests.Adapters;

/// <summary>
/// Each adapter joined as the terminal joins it (TerminalExchangeSessions.NativePromotion): one signed transport
/// feeding the warm service and the adapter, the private session routed to the adapter, and a
/// TerminalExecutionLane (an ExecutionApplication with a FileExecutionJournal) over the adapter that
/// also observes the adapter's protection inventory, against the exchange stand-in's venues.
/// </summary>
sealed class VenueLane : IDisposable
{
    public readonly TradingContext Context;
    public readonly InstrumentKey Instrument;
    public readonly RealClock Clock = new();
    public readonly NativeWarmService Warm;
    public readonly NativeAdapterBase Adapter;
    public readonly TerminalExecutionLane Lane;
    readonly IDisposable session;
    readonly string directory = Directory.CreateTempSubdirectory("lynx-lane-").FullName;
    Timer frames;
    long permission;

    public VenueLane(LocalVenue venue, string exchange, string symbol)
    {
        var http = venue.Client();
        Context = new TradingContext(new ConnectionId(new VenueKey(exchange, ExchangeEnvironment.Mainnet), "main"), TradingMode.Real);
        Instrument = new InstrumentKey(Context.Connection.Venue, "LINEAR", symbol);
        var scheduler = new NativeQuotaScheduler(Clock);
        if (exchange == "BYBIT")
        {
            var transport = new BybitNativeHttp(http, BybitNativeHttp.VenueOrigin(false), BybitVenue.Key, BybitVenue.Secret);
            var warm = new BybitWarmService(Context, 1, transport, Clock, scheduler, "uid-1", () => true, () => true, () => true);
            var adapter = new BybitContractAdapter(Context, 1, transport, Clock, scheduler, () => warm.VerifiedClock.Ready, () => warm.VerifiedClock.Timestamp, warm.ObservedPositionMode, null, "uid-1");
            warm.BindAdapter(adapter);
            var socket = new BybitNativeSession(BybitVenue.Key, BybitVenue.Secret, () => warm.VerifiedClock.Timestamp, Clock);
            socket.JsonReceived += adapter.RoutePrivateEvent;
            (Warm, Adapter, session) = (warm, adapter, socket);
        }
        else
        {
            var transport = new BingXNativeHttp(http, BingXNativeHttp.VenueOrigin(false), BingXVenue.Key, BingXVenue.Secret);
            var warm = new BingXWarmService(Context, 1, transport, Clock, scheduler, "uid-1", () => true, () => true, () => true);
            var adapter = new BingXContractAdapter(Context, 1, transport, Clock, scheduler, () => warm.VerifiedClock.Ready, () => warm.VerifiedClock.Timestamp, warm.ObservedPositionMode, null, "uid-1");
            warm.BindAdapter(adapter);
            var socket = new BingXNativeSession(http, BingXVenue.Key, false, "uid-1", scheduler, Clock);
            socket.JsonReceived += adapter.RoutePrivateEvent;
            (Warm, Adapter, session) = (warm, adapter, socket);
        }
        Lane = new TerminalExecutionLane(Adapter, Adapter, Adapter, Warm, new FileExecutionJournal(directory), Clock, 1, Permit);
        Adapter.ProtectionInventoryReceived += inventory => Lane.ObserveProtectionInventory(inventory, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Where the terminal runs in this process, the lane submits only under its open licence and the
    /// Personal trading context (TerminalExecutionLane.SubmitAsync): the test opens them as the
    /// terminal tests do, and closes them again.
    /// </summary>
    static void Licence(bool open)
    {
        if (LicenseClient.Current != null) Terminal.BingXTradingTests.Licence(open);
    }

    /// <summary>Readiness of the instrument, the private stream and the session permission, as the owner's start-up gives them.</summary>
    public async Task Open()
    {
        Licence(true);
        await Lane.RefreshInBackgroundAsync(Instrument, default);
        if (session is BybitNativeSession bybit) await bybit.ConnectAsync(false, default); else await ((BingXNativeSession)session).ConnectAsync(default);
        await Lane.RefreshInventoryInBackgroundAsync(default);
        Permit();
        // The owner ticks its lane every frame.
        frames = new Timer(_ => Lane.Tick(), null, 0, 20);
    }

    public void Permit() => Lane.UpdateSessionPermission(new ExecutionSessionPermission(Context, 1, ++permission, Clock.MonotonicMilliseconds + 60000, true, true, true));

    public OrderKey Key(string id) => new(Context, Instrument, id);
    public Lynx.Trading.Execution.ExecutionOrderView Order(string id) => Lane.Snapshot().Orders.Single(o => o.Target.Equals(Key(id)));
    public AmendStatus Amend(string id) => Lane.Snapshot().Commands.Single(c => c.Command.Id.Equals(Key(id))).AmendStatus;

    public async Task Submit(LocalPreparationResult prepared)
    {
        Assert.True(prepared.Prepared, prepared.Error.ToString());
        var receipt = await Lane.SubmitAsync(prepared.Command);
        Assert.True(receipt.Status == ReceiptStatus.Accepted, receipt.Status + " " + receipt.Error + " " + receipt.Reason);
    }

    /// <summary>A long limit entry of 0.5, as the chart places it.</summary>
    public Task Limit(string id, decimal price, ProtectionAttachment protection = null) =>
        Submit(Lane.PrepareLimit(Context, Instrument, id, PositionSide.Long, 0.5m, price, TradingPositionMode.OneWay, protection));

    /// <summary>The terminal's background reads after a command: the instrument's readiness, the order inventory and the exact order recovery (TerminalExchangeSessions.ContractOwners).</summary>
    public async Task Refresh()
    {
        // The venue's private events of the last command mark readiness stale as they arrive; the reads repeat until it holds.
        for (int i = 0; i < 20; i++)
        {
            await Task.Delay(50);
            await Lane.RefreshInBackgroundAsync(Instrument, default, true);
            await Lane.RefreshInventoryInBackgroundAsync(default);
            await Lane.RefreshExternalOrdersInBackgroundAsync(default);
            if (Warm.TryGetPositionObservation(Instrument, out _, out _) && Lane.TryGetFacts(Instrument, out _)) return;
        }
    }

    /// <summary>
    /// The owner's warm pass (TerminalExchangeSessions.ContractOwners): readiness, then the configuration and the
    /// protection not yet proven at the new position revision are read again.
    /// </summary>
    public async Task WarmPass()
    {
        await Refresh();
        await Lane.RefreshConfigurationInBackgroundAsync(Instrument, default);
        await Lane.RefreshProtectionInBackgroundAsync(Instrument, default);
    }

    /// <summary>
    /// One SL/TP change as the protection panel sends it (TerminalOverlay.ContractProtectionPanel): prepared, submitted and
    /// read back from the venue; returns the status the application gives it.
    /// </summary>
    public async Task<PositionProtectionStatus> Protect(string id, PositionProtectionRole role, PositionProtectionAction action, decimal? trigger)
    {
        var target = new PositionKey(Context, Instrument, PositionSide.Long);
        var identity = action == PositionProtectionAction.Set ? null : TerminalOverlay.SelectContractProtectionResource(Lane.SnapshotCurrentProtection(), target, role, out _)?.Identity;
        var plan = Lane.PrepareProtection(Context, Instrument, id, target, role, action, trigger, ProtectionTriggerBasis.Mark, 3000, identity);
        Assert.True(plan.Prepared, id + " " + plan.Error);
        var receipt = await Lane.SubmitProtectionAsync(plan.Intent);
        Assert.True(receipt.Status == ReceiptStatus.Accepted, id + " " + receipt.Status + " " + receipt.Error + " " + receipt.Reason);
        await WarmPass();
        return Lane.SnapshotProtection().Single(v => v.Intent.Id.Equals(plan.Intent.Id)).Status;
    }

    /// <summary>What the protection panel (TerminalOverlay.ContractProtectionPanel) reads for the long position's role: its first button's action and the state it shows.</summary>
    public (PositionProtectionAction Action, string State) Panel(PositionProtectionRole role)
    {
        var current = TerminalOverlay.SelectContractProtectionResource(Lane.SnapshotCurrentProtection(), new PositionKey(Context, Instrument, PositionSide.Long), role, out bool conflict);
        return (TerminalOverlay.ContractProtectionAction(current), TerminalOverlay.ContractProtectionState(current, conflict));
    }

    public void Dispose()
    {
        frames?.Dispose();
        Licence(false);
        try { Lane.StopAndDrainAsync().Wait(5000); } catch { }
        session.Dispose(); Warm.Dispose();
        try { Directory.Delete(directory, true); } catch { }
    }
}

[Collection("Venue")]
public sealed class VenueApplicationTests
{
    [Fact]
    public async Task Bybit_limit_moved_through_the_lane_is_confirmed_by_the_venue_row()
    {
        using var venue = new BybitVenue();
        using var desk = new VenueLane(venue, "BYBIT", BybitVenue.Symbol);
        await desk.Open();
        await desk.Limit("E1", 90m);
        await desk.Refresh();
        await desk.Submit(desk.Lane.PrepareMove(desk.Context, desk.Instrument, "A1", desk.Order("E1"), 95m));
        await desk.Refresh();
        Assert.Equal("95", (string)venue.Orders[0]["price"]);
        Assert.Equal(AmendStatus.Accepted, desk.Amend("A1"));
    }

    [Theory]
    [InlineData("BYBIT")]
    [InlineData("BINGX")]
    public async Task Stop_loss_and_take_profit_are_set_moved_and_removed_through_the_lane_and_confirmed(string exchange)
    {
        using LocalVenue venue = exchange == "BYBIT" ? new BybitVenue() : new BingXVenue();
        using var desk = new VenueLane(venue, exchange, exchange == "BYBIT" ? BybitVenue.Symbol : BingXVenue.Symbol);
        await desk.Open();
        await desk.Submit(desk.Lane.PrepareMarket(desk.Context, desk.Instrument, "M1", PositionSide.Long, 0.5m, 100m, TradingPositionMode.OneWay));
        await desk.Refresh();
        // Bybit keeps the trigger on the position's slot, BingX as a reduce-only conditional order.
        string AtVenue(PositionProtectionRole role) => venue is BybitVenue bybit ? (string)bybit.Positions[0][role == PositionProtectionRole.StopLoss ? "stopLoss" : "takeProfit"]
            : ((BingXVenue)venue).Orders.Where(o => (string)o["status"] == "NEW" && (string)o["type"] == (role == PositionProtectionRole.StopLoss ? "STOP_MARKET" : "TAKE_PROFIT_MARKET"))
                .Select(o => (string)o["stopPrice"]).SingleOrDefault() ?? "";
        foreach (var (role, at, moved) in new[] { (PositionProtectionRole.StopLoss, 90m, 92m), (PositionProtectionRole.TakeProfit, 120m, 115m) })
        {
            // The panel's first button sets the missing trigger, and sets it again after its removal.
            Assert.Equal((PositionProtectionStatus.Confirmed, at.ToString()), (await desk.Protect(role + "-set", role, desk.Panel(role).Action, at), AtVenue(role)));
            Assert.Equal((PositionProtectionStatus.Confirmed, moved.ToString()), (await desk.Protect(role + "-move", role, PositionProtectionAction.Change, moved), AtVenue(role)));
            Assert.Equal((PositionProtectionStatus.Removed, ""), (await desk.Protect(role + "-remove", role, PositionProtectionAction.Remove, null), AtVenue(role)));
            Assert.Equal((PositionProtectionStatus.Confirmed, at.ToString(), "Confirmed"), (await desk.Protect(role + "-again", role, desk.Panel(role).Action, at), AtVenue(role), desk.Panel(role).State));
        }
    }

    [Fact]
    public async Task Bybit_entry_protection_on_the_filled_position_reads_back_confirmed_in_the_protection_panel()
    {
        using var venue = new BybitVenue();
        using var desk = new VenueLane(venue, "BYBIT", BybitVenue.Symbol);
        await desk.Open();
        await desk.Limit("E1", 99.5m, new ProtectionAttachment(99m, 101m, ProtectionTriggerBasis.Last));
        venue.Trade(99.5m);
        await desk.WarmPass();
        // What the ACCOUNT / PROTECTION panel (TerminalOverlay.ContractProtectionPanel) reads for the position's stop-loss.
        var current = TerminalOverlay.SelectContractProtectionResource(desk.Lane.SnapshotCurrentProtection(),
            new PositionKey(desk.Context, desk.Instrument, PositionSide.Long), PositionProtectionRole.StopLoss, out bool conflict);
        Assert.Equal(("Confirmed", 99m), (TerminalOverlay.ContractProtectionState(current, conflict), current?.Trigger));
    }

    [Fact]
    public async Task BingX_one_way_leverage_change_is_confirmed_and_a_market_entry_follows()
    {
        using var venue = new BingXVenue();
        using var desk = new VenueLane(venue, "BINGX", BingXVenue.Symbol);
        await desk.Open();
        var plan = desk.Lane.PrepareLeverage(desk.Context, desk.Instrument, "L1", new PositionKey(desk.Context, desk.Instrument, PositionSide.Long), 20m);
        Assert.True(plan.Prepared, plan.Error.ToString());
        Assert.Equal(ReceiptStatus.Accepted, (await desk.Lane.SubmitAccountConfigurationAsync(plan.Intent)).Status);
        await desk.WarmPass();
        Assert.Equal((20m, AccountConfigurationStatus.Confirmed), (venue.Leverage, desk.Lane.SnapshotAccountConfiguration().Single().Status));
        await desk.Submit(desk.Lane.PrepareMarket(desk.Context, desk.Instrument, "M1", PositionSide.Long, 0.5m, 100m, TradingPositionMode.OneWay));
        Assert.Equal(0.5m, venue.Position);
    }

    [Fact]
    public async Task BingX_resting_protected_limit_moved_by_native_replace_settles_then_moves_again_and_cancels()
    {
        using var venue = new BingXVenue();
        using var desk = new VenueLane(venue, "BINGX", BingXVenue.Symbol);
        await desk.Open();
        await desk.Limit("E1", 90m, new ProtectionAttachment(80m, null, ProtectionTriggerBasis.Mark));
        await desk.Refresh();
        var moved = desk.Lane.PrepareMove(desk.Context, desk.Instrument, "A1", desk.Order("E1"), 88m);
        Assert.Equal((ExecutionError.None, AmendRoute.NativeEntryReplace), (moved.Error, moved.Command?.Amend.Route));
        var receipt = await desk.Lane.SubmitAsync(moved.Command);
        Assert.Equal((ReceiptStatus.Accepted, EntryReplaceLegStatus.Succeeded, EntryReplaceLegStatus.Succeeded), (receipt.Status, receipt.EntryReplace.CancelStatus, receipt.EntryReplace.NewOrderStatus));
        Assert.Equal(("CANCELLED", "NEW", "88", "80"), ((string)venue.Orders[0]["status"], (string)venue.Orders[^1]["status"], (string)venue.Orders[^1]["price"], venue.Orders[^1]["stopLoss"]["stopPrice"].ToString()));
        // The replacement's row settles the move, so the new order is moved again and cancelled.
        await desk.Refresh();
        Assert.Equal(AmendStatus.Accepted, desk.Amend("A1"));
        var again = desk.Lane.PrepareMove(desk.Context, desk.Instrument, "A2", desk.Order(moved.Command.Amend.ReplacementOrderId.ClientOrderId), 87m);
        Assert.Equal(ReceiptStatus.Accepted, (await desk.Lane.SubmitAsync(again.Command)).Status);
        await desk.Refresh();
        Assert.Equal(AmendStatus.Accepted, desk.Amend("A2"));
        await desk.Submit(desk.Lane.PrepareCancel(desk.Context, desk.Instrument, "C1", desk.Order(again.Command.Amend.ReplacementOrderId.ClientOrderId)));
        Assert.Equal(("87", "CANCELLED"), ((string)venue.Orders[^1]["price"], (string)venue.Orders[^1]["status"]));
    }
}
