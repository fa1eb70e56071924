using System.Globalization;
using Lynx.Tests.Adapters;
using TickTerminalBench;
using Xunit;
using static Lynx.Tests.Terminal.PaperChartTradingTests;

namespace Lynx.Tests.Terminal;

/// <summary>
/// Real-mode Bybit from the main scene's chart, behind an opened licence, against the exchange
/// stand-in, which checks every request's signature: keys saved and tested, real mode armed, the
/// order leverage applied, a depth double-click limit with its stop-loss and take-profit, moved by
/// dragging its line and cancelled with Ctrl+C; then a market entry (Alt+D) that F1 closes.
/// </summary>
[Collection("Terminal player")]
public sealed class BybitRealTradingTests : IDisposable
{
    // The player starts first, so the venue's addresses are the last the settings take.
    readonly BybitPrivateClient client = TerminalPlayer.Find<BybitPrivateClient>();
    readonly BybitVenue venue = new();
    readonly TradeStateSimulator trade;
    bool selected = true;

    public BybitRealTradingTests()
    {
        Environment.SetEnvironmentVariable("LYNX_BYBIT_API_URL", venue.PlainUrl);
        trade = Open();
        Quote(100f, 3);
    }

    public void Dispose()
    {
        Until(() => TerminalPlayer.Run(() => client.TrySetTradingMode(false, out _)));
        if (!selected) TerminalPlayer.Run(() => trade.SelectExecutionMode(false));
        TerminalPlayer.Run(() => client.Configure("", "", false, false));
        Close();
        venue.Dispose();
    }

    string VenueOrder(string field) => venue.Orders.Count == 0 ? null : (string)venue.Orders[^1][field];

    [Fact]
    public void Saved_keys_arm_real_mode_then_a_depth_limit_with_protection_is_placed_amended_by_drag_and_cancelled()
    {
        // SAVE and TEST of the Bybit API window.
        TerminalPlayer.Run(() => client.Configure(BybitVenue.Key, BybitVenue.Secret, false, false));
        Assert.True(UserDataStore.Instance.GetSetting("bybit_private_json", "").Contains(BybitVenue.Key), client.Status);
        var tested = TerminalPlayer.Run(() => client.TestConnectionAsync());
        Assert.True(Until(() => tested.IsCompleted) && tested.Result, client.Status);
        // The mode switch: the Bybit connection enables trading, and real execution is selected.
        Assert.True(Until(() => TerminalPlayer.Run(() => client.TrySetTradingMode(true, out _))));
        selected = TerminalPlayer.Run(() => trade.RealExecutionSelected);
        if (!selected) TerminalPlayer.Run(() => trade.SelectExecutionMode(true));
        Assert.True(TerminalPlayer.Run(() => trade.RealTradingEnabled));

        // TRADE SETTINGS › ORDER: 20 USDT at 7x; the chart's preparation sets the leverage at the venue.
        // An entry also waits for the private event stream, which real mode connects at the same time.
        Assert.True(TerminalPlayer.Run(() => trade.TryApplyOrderDefaults(20f, 7, LicenseClient.Current, out _)));
        Assert.True(Until(() => venue.Leverage == 7m));
        Assert.True(Until(() => TerminalPlayer.Run(() => client.privateWebSocket.IsExecutionReady)));

        Press("click " + AtPrice(99.5f), "click " + AtPrice(99.5f));
        Assert.True(Until(() => VenueOrder("orderStatus") == "New"), TerminalPlayer.Run(() => trade.OrderFeedback));
        Assert.Equal(("Buy", "Limit", "99.5"), (VenueOrder("side"), VenueOrder("orderType"), VenueOrder("price")));
        Assert.True(decimal.Parse(VenueOrder("stopLoss"), CultureInfo.InvariantCulture) < 99.5m && decimal.Parse(VenueOrder("takeProfit"), CultureInfo.InvariantCulture) > 99.5m);

        Press("down " + AtPrice(99.5f), "move " + AtPrice(99.5f, 20f), "move " + AtPrice(99.5f, 40f), "up " + AtPrice(99.5f, 40f));
        Assert.True(Until(() => decimal.Parse(VenueOrder("price"), CultureInfo.InvariantCulture) < 99.4m), TerminalPlayer.Run(() => trade.OrderFeedback));

        Press("hold LeftControl", "key C", "release LeftControl");
        Assert.True(Until(() => VenueOrder("orderStatus") == "Cancelled"));
        Assert.Single(venue.Orders);

        // Alt+D enters at market; the private stream brings the position to the terminal, and F1 closes all of it at the venue.
        Assert.True(Until(() => TerminalPlayer.Run(() => !client.HasPendingCancellation && !client.orderState.Orders.Any(TradeStateSimulator.IsUnresolvedEntry))));
        Press("hold LeftAlt", "key D", "release LeftAlt");
        Assert.True(Until(() => TerminalPlayer.Run(() => trade.HasPosition)), TerminalPlayer.Run(() => trade.OrderFeedback));
        Assert.Single(venue.Positions);
        Press("key F1");
        Assert.True(Until(() => venue.Positions.Count == 0 && !TerminalPlayer.Run(() => trade.HasPosition)), TerminalPlayer.Run(() => trade.OrderFeedback));
    }
}
