/*
 * Exercises the market activity window through the player's drawn controls, and checks which
 * telemetry server addresses the trade statistics client accepts. Click is the file's only input
 * helper: it finds a drawn control by its trailing text and clicks its centre.
 */
using System.Globalization;
using TickTerminalBench;
using UnityEngine;
using Xunit;

namespace Lynx.Tests.Terminal;

/// <summary>The market activity heatmap opened from the workspace's top bar, fed by the activity server.</summary>
[Collection("Terminal player")]
public sealed class MarketActivityTests
{
    public MarketActivityTests() => TerminalPlayer.Restart();

    [Fact]
    public void TheActivityPanelOpensTheHeatmapWhoseWeeksAndTimezoneTheServerAnswers()
    {
        TerminalPlayer.OpenLicenceForTest();
        try
        {
            // The activity client is a component of the main scene's overlay object.
            var client = TerminalPlayer.Run(() => MarketActivityClient.Instance);
            TerminalPlayer.Frames(3);
            Click("Activity");
            Assert.True(TerminalPlayer.Run(() => MarketActivityWindow.IsOpen));
            Click("12 нед");
            Click("Москва · UTC+3 ▾");
            // Polls for at most 200 rounds of a 20 ms sleep plus one frame, about four seconds
            // plus frame time, until the client holds a map.
            for (int i = 0; i < 200 && TerminalPlayer.Run(() => client.Map == null); i++) { Thread.Sleep(20); TerminalPlayer.Frames(1); }
            var map = TerminalPlayer.Run(() => client.Map);
            // The weekly array holds one cell per hour of the week, so 7 × 24 = 168.
            Assert.Equal((12, "UTC", 7 * 24), (map.weeks, map.timezone, map.weekly.Length));
            Assert.Contains(TerminalPlayer.Drawn, line => line.EndsWith(" ● 12 нед"));
            Assert.Contains(TerminalPlayer.Drawn, line => line.EndsWith(" Сейчас  —   ·   Warming"));
            Click("×");
            Assert.False(TerminalPlayer.Run(() => MarketActivityWindow.IsOpen));
        }
        finally { TerminalPlayer.CloseLicence(); }
    }

    [Fact]
    public void TradeStatisticsAndQualityWindowsTakeOnlyAnHttpsTelemetryServerSoThePinStaysInForce()
    {
        // The previous value, possibly null, is restored in finally so that this setting does not
        // leak into other tests.
        string set = Environment.GetEnvironmentVariable("LYNX_TELEMETRY_URL");
        try
        {
            Environment.SetEnvironmentVariable("LYNX_TELEMETRY_URL", "http://127.0.0.1:5180");
            // A plain-http value is not taken, so the built-in https server stays in force.
            Assert.Equal("https://203.0.113.10:4185", TradeStatsClient.TelemetryServer);
            Environment.SetEnvironmentVariable("LYNX_TELEMETRY_URL", "https://127.0.0.1:5180/");
            Assert.Equal("https://127.0.0.1:5180", TradeStatsClient.TelemetryServer);
        }
        finally { Environment.SetEnvironmentVariable("LYNX_TELEMETRY_URL", set); }
    }

    private static void Click(string text)
    {
        float[] r = TerminalPlayer.Box(TerminalPlayer.Drawn.First(l => l.EndsWith(") " + text)));
        // For example, a box of (10, 20, 100, 30) is clicked at (60, 35). First throws when no
        // drawn line ends with the text.
        TerminalPlayer.Input(string.Create(CultureInfo.InvariantCulture, $"click {r[0] + r[2] / 2} {r[1] + r[3] / 2}"), "wait 2");
    }
}
