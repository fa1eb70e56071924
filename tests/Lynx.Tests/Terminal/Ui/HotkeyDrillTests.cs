using TickTerminalBench;
using Xunit;

namespace Lynx.Tests.Terminal;

public class HotkeyDrillTests
{
    [Fact]
    public void PromptTimesOnlyVisibleUnsuspendedSecondsCountsWrongKeysAndGradesByMode()
    {
        var drill = new HotkeyDrill(HotkeyMode.Recall, seed: 7, HotkeyScenario.Exit);
        var flat = new HotkeyTradeState(0, 0);
        var open = new HotkeyTradeState(1, 0);

        // An exit drill on a flat account asks the host to open a position first and chooses nothing.
        drill.Tick(flat, 0, suspended: false);
        Assert.Equal(HotkeyPreparation.OpenPosition, drill.Preparation(flat, 0));
        Assert.Null(drill.Current);

        drill.Tick(open, 1, suspended: false);
        HotkeyAction action = drill.Current!.Value;
        Assert.True(action >= HotkeyAction.CloseMarket || action == HotkeyAction.CancelLimits);
        Assert.NotEqual(HotkeyAction.CancelLimits, action); // no orders rest, so cancel is not eligible

        drill.Presented(2);
        HotkeyAction wrong = action == HotkeyAction.CloseMarket ? HotkeyAction.CloseLimit : HotkeyAction.CloseMarket;
        Assert.False(drill.Accept(wrong, 3));
        drill.Tick(open, 4, suspended: true);     // 2 s visible so far
        drill.Tick(open, 10, suspended: false);   // suspended time is not counted
        Assert.True(drill.Accept(action, 10.5));
        drill.Succeeded(action, 10.5);

        HotkeyReaction reaction = Assert.Single(drill.Reactions);
        Assert.Equal(action.ToString(), reaction.Action);
        Assert.Equal(2.5, reaction.Seconds, 6);
        Assert.Equal(1, reaction.Errors);
        Assert.Equal(1, drill.Errors);
        Assert.Null(drill.Current);
        // 2.5 s is Good in Recall but only Average with hints.
        Assert.Equal("Good", drill.Grade);
        Assert.Equal("Average", HotkeyDrill.Rate(HotkeyMode.Guided, 2.5));

        // A prompt the market makes impossible is dropped as interrupted, not as an error.
        drill.Tick(open, 13, suspended: false);
        Assert.NotNull(drill.Current);
        drill.Tick(flat, 14, suspended: false);
        Assert.Equal(1, drill.Interrupted);
        Assert.Null(drill.Current);
        Assert.Equal(1, drill.Errors);
    }
}
