using System.Globalization;
using Lynx.Tests.Adapters;
using TickTerminalBench;
using UnityEngine;
using Xunit;
using static Lynx.Tests.Terminal.PaperChartTradingTests;

namespace Lynx.Tests.Terminal;

/// <summary>
/// A02 one-click depth entry (Lynx.TradingV2) on the main scene's Bybit chart, through the scene's
/// controller and depth pointer, behind an opened licence and against
/// the exchange stand-in: the A02 panel prepares the tested account, takes the entry settings, is
/// authorized and armed, and a plain double-click on the depth lane sends one long limit with its
/// take-profit and stop-loss, whose coverage A02 verifies once the limit fills.
/// </summary>
[Collection("Terminal player")]
public sealed class A02DepthEntryTests : IDisposable
{
    readonly BybitVenue venue = new();
    readonly BybitPrivateClient client;
    readonly A02UnityController controller;

    public A02DepthEntryTests()
    {
        TerminalPlayer.Restart();
        Environment.SetEnvironmentVariable("LYNX_BYBIT_API_URL", venue.PlainUrl);
        Open();
        Quote(100f, 3);
        (client, controller) = (TerminalPlayer.Find<BybitPrivateClient>(), TerminalPlayer.Find<A02UnityController>());
    }

    /// <summary>A fresh scene after: the prepared and armed A02 would own the depth input of the tests after.</summary>
    public void Dispose()
    {
        TerminalPlayer.Run(() => client.Configure("", "", false, false));
        Close();
        venue.Dispose();
        TerminalPlayer.Restart();
    }

    /// <summary>The centre of the last drawn control whose text starts with the label.</summary>
    static string Control(string label)
    {
        string line = TerminalPlayer.Drawn.LastOrDefault(l => l.Contains(") " + label));
        if (line == null) return null;
        float[] r = line[(line.IndexOf('(') + 1)..line.IndexOf(')')].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        return string.Create(CultureInfo.InvariantCulture, $"{r[0] + r[2] / 2} {r[1] + r[3] / 2}");
    }

    static void Field(string label, string text)
    {
        string line = TerminalPlayer.Drawn.SkipWhile(l => !l.EndsWith(") " + label)).Skip(1).First();
        float[] r = line[(line.IndexOf('(') + 1)..line.IndexOf(')')].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
        Press(string.Create(CultureInfo.InvariantCulture, $"click {r[0] + r[2] / 2} {r[1] + r[3] / 2}"), "type " + text);
    }

    [Fact]
    public void Prepared_authorized_and_armed_A02_sends_one_long_limit_with_take_profit_and_stop_loss_on_a_depth_double_click()
    {
        // Bybit account settings: SAVE and TEST; legacy trading stays off.
        TerminalPlayer.Run(() => client.Configure(BybitVenue.Key, BybitVenue.Secret, false, false));
        var tested = TerminalPlayer.Run(() => client.TestConnectionAsync());
        Assert.True(Until(() => tested.IsCompleted) && tested.Result);

        Press("click " + Control("A02 SETUP"));
        Press("click " + Control("Prepare selected Bybit account"));
        Assert.True(Until(() => Control("Refresh preflight") != null), TerminalPlayer.Run(() => controller.ReadinessText));
        Field("NOTIONAL_USDT", "20");
        Field("TP absolute price", "101");
        Field("SL absolute price", "99");
        Press("key Return");
        Press("click " + Control("Choose explicit basis"));   // TP trigger, then SL trigger
        Press("click " + Control("Choose explicit basis"));
        // Double-clicks before the session is armed send nothing.
        Press("click " + AtPrice(99.5f), "click " + AtPrice(99.5f));
        Assert.StartsWith("A02 REFUSED", TerminalPlayer.Run(() => controller.InputDiagnostic));
        Press("click " + Control("Authorize A02 session"));
        Press("click " + Control("ARM • Enable real A02 orders"));
        Assert.True(Until(() => TerminalPlayer.Run(() => controller.ReadinessText).Contains("A02 READY")), TerminalPlayer.Run(() => controller.ReadinessText));
        Assert.Empty(venue.Orders);

        Press("click " + AtPrice(99.5f), "click " + AtPrice(99.5f));
        Assert.True(Until(() => venue.Orders.Count > 0), TerminalPlayer.Run(() => controller.InputDiagnostic));
        var order = Assert.Single(venue.Orders);
        Assert.Equal(("Buy", "Limit", "99.5", "0.201", "101", "99"),
            ((string)order["side"], (string)order["orderType"], (string)order["price"], (string)order["qty"], (string)order["takeProfit"], (string)order["stopLoss"]));

        // A trade fills it; A02 reads the venue's TP/SL child orders covering the whole position.
        venue.Trade(99.5m);
        Assert.True(Until(() => TerminalPlayer.Drawn.Any(l => l.Contains("Native coverage TP 0.201 / SL 0.201 • qualified native bundle"))),
            string.Join("\n", TerminalPlayer.Drawn.Where(l => l.Contains("Native coverage"))));
    }
}
