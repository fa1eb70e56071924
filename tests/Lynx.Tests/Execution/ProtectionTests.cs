/*
 * Tests that a stop-loss on a paper long position can be set, changed and removed in that order on
 * one desk. The Protect helper runs each action and asserts the result. After each action it
 * quotes again and re-proves any protection that is still live from the exchange, so the next
 * action starts from a proven state.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Xunit;

namespace Lynx.Tests.Execution;

public class ProtectionTests
{
    /// <summary>
    /// Prepares and submits one stop-loss action on the desk's long leg, using the Last trigger
    /// basis and a 30000 ms lifetime. It asserts the action was accepted and ends Confirmed, or
    /// Removed for a Remove. Pass a null trigger only for Remove.
    /// </summary>
    static async Task Protect(PaperDesk desk, string id, PositionProtectionAction action, decimal? trigger)
    {
        var prepared = desk.App.PrepareProtection(desk.Scope, id, desk.LongPosition, PositionProtectionRole.StopLoss, action, trigger, ProtectionTriggerBasis.Last, 30000);
        Assert.True(prepared.Error == ExecutionError.None, id + " " + prepared.Error);
        var receipt = await desk.App.SubmitProtectionAsync(prepared.Intent!);
        Assert.True(receipt.Status == ReceiptStatus.Accepted, id + " " + receipt.Status + " " + receipt.Error + " " + receipt.Reason);
        var view = desk.App.SnapshotProtection().Single(v => v.Intent.Id.Equals(prepared.Intent!.Id));
        Assert.Equal(action == PositionProtectionAction.Remove ? PositionProtectionStatus.Removed : PositionProtectionStatus.Confirmed, view.Status);
        // A later quote moves the position revision, so a live protection is proven again from
        // the exchange before the next change.
        desk.Quote(100m, 100.5m);
        if (action != PositionProtectionAction.Remove)
            Assert.True(await desk.App.RecoverProtectionAsync(desk.Scope, prepared.Intent!.Id));
    }

    /// <summary>
    /// Reads the stop-loss observation from the latest desk snapshot. Single throws unless exactly
    /// one stop-loss is observed, so this also checks that no duplicate stop exists.
    /// </summary>
    static ProtectionObservation Stop(PaperDesk desk) =>
        desk.Last!.Protection.Observations.Single(o => o.Identity.Role == PositionProtectionRole.StopLoss);

    [Fact]
    public async Task StopLossIsPlacedChangedAndRemoved()
    {
        using var desk = new PaperDesk();
        desk.Quote(100m, 100.5m);
        await desk.EnterLimit("entry-1", 1m, 100.5m);
        desk.Quote(100m, 100.5m);

        await Protect(desk, "sl-set", PositionProtectionAction.Set, 95m);
        Assert.Equal(95m, Stop(desk).Trigger);

        await Protect(desk, "sl-change", PositionProtectionAction.Change, 96m);
        Assert.Equal(96m, Stop(desk).Trigger);

        await Protect(desk, "sl-remove", PositionProtectionAction.Remove, null);
        Assert.True(Stop(desk).Removed);
    }
}
