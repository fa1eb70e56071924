/*
 * Loads a ten-minute synthetic feed onto the main scene's tick chart, then sends Tab, the wheel, a
 * drag and Space as player input and reads each effect back from the TickChartRenderer. Each step
 * builds on the one before: the zoom is measured from Tab's four-minute fit, and Space has to undo
 * the drag's pan.
 */
using TickTerminalBench;
using Xunit;

namespace Lynx.Tests.Terminal;

/// <summary>Chart interaction on the main scene's tick chart, behind an opened licence.</summary>
[Collection("Terminal player")]
public sealed class ChartInteractionTests
{
    public ChartInteractionTests() => TerminalPlayer.Restart();

    [Fact]
    public void TabAutoFitsWheelZoomsDragPansAndSpaceReturnsToTheLiveEdge()
    {
        TerminalPlayer.OpenLicenceForTest();
        // The licence is closed in finally, so a failed assertion does not leave it open.
        try { Interact(); }
        finally { TerminalPlayer.CloseLicence(); }
    }

    private static void Interact()
    {
        TerminalPlayer.Run(() =>
        {
            var market = UnityEngine.Object.FindAnyObjectByType<MarketSimulator>();
            market.AddOrSelectSymbol("ZOOMUSDT", 100f);
            // Ten minutes of trades, one every 100 ms, on the visual timebase the feed keeps.
            long start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 600_000;
            market.SetSymbolVisualTimebase("ZOOMUSDT", start, 0f, true);
            // Each tick's visual position is its elapsed seconds times the feed's visual ticks per
            // second, so tick 10 sits one second after tick 0, matching its timestamp 1000 ms
            // later.
            for (int i = 0; i < 6000; i++)
                market.AddExternalTickForSymbol("ZOOMUSDT", 100f + MathF.Sin(i / 50f), 1f, i % 2 == 0,
                    i * 0.1f * market.ExternalVisualTicksPerSecond, -1f, false, start + i * 100L, "z" + i, 0, "live");
            market.SynchronizeLiveCursor("ZOOMUSDT", start + 600_000);
        });
        TerminalPlayer.Frames(2);
        var chart = TerminalPlayer.Find<TickChartRenderer>();
        // Starting from a 5 percent grid lets the check after Tab show that auto-fit narrowed the
        // price scale.
        TerminalPlayer.Run(() => chart.SetPriceGridPercent(5f));

        TerminalPlayer.Input("move 800 500", "key Tab");
        Assert.Equal(4f, TerminalPlayer.Run(() => chart.TimeWindowMinutesFloat));
        Assert.True(TerminalPlayer.Run(() => chart.priceGridPercent) < 5f, "the price scale frames the default take-profit and stop-loss");

        // One notch down doubles the four-minute window to eight, and one notch up halves it back
        // to four.
        TerminalPlayer.Input("scroll -1");
        Assert.Equal(8f, TerminalPlayer.Run(() => chart.TimeWindowMinutesFloat));
        TerminalPlayer.Input("scroll 1");
        Assert.Equal(4f, TerminalPlayer.Run(() => chart.TimeWindowMinutesFloat));

        float top = TerminalPlayer.Run(() => chart.VisibleMaxPrice);
        TerminalPlayer.Input("down 800 500", "move 900 450", "up 900 450");
        Assert.False(TerminalPlayer.Run(() => chart.IsFollowingLive), "a drag pans back in time");
        Assert.NotEqual(top, TerminalPlayer.Run(() => chart.VisibleMaxPrice));

        TerminalPlayer.Input("key Space");
        Assert.True(TerminalPlayer.Run(() => chart.IsFollowingLive));
    }
}
