using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Xunit;

namespace Lynx.Tests.Execution;

public class ProtectionTests
{
    static async Task<DispatchReceipt> Protect(PaperDesk desk, string id, PositionProtectionAction action, decimal? trigger)
    {
        desk.Quote(100m, 100.5m);
        var prepared = desk.App.PrepareProtection(desk.Scope, id, desk.LongPosition, PositionProtectionRole.StopLoss, action, trigger, ProtectionTriggerBasis.Last, 30000);
        Assert.True(prepared.Error == ExecutionError.None, id + " " + prepared.Error);
        var receipt = await desk.App.SubmitProtectionAsync(prepared.Intent!);
        Assert.True(receipt.Status == ReceiptStatus.Accepted, id + " " + receipt.Status + " " + receipt.Error + " " + receipt.Reason);
        return receipt;
    }

    static ProtectionObservation Stop(PaperDesk desk) =>
        desk.Last!.Protection.Observations.Single(o => o.Identity.Role == PositionProtectionRole.StopLoss);

    [Fact]
    public async Task StopLossIsPlacedAndConfirmedByTheExchange()
    {
        using var desk = new PaperDesk();
        desk.Quote(100m, 100.5m);
        await desk.EnterLimit("entry-1", 1m, 100.5m);

        Assert.Equal(ReceiptStatus.Accepted, (await Protect(desk, "sl-set", PositionProtectionAction.Set, 95m)).Status);
        var view = desk.App.SnapshotProtection().Single(v => v.Intent.Id.ClientOrderId == "sl-set");
        Assert.Equal(PositionProtectionStatus.Confirmed, view.Status);
        desk.Quote(100m, 100.5m);
        Assert.Equal(95m, Stop(desk).Trigger);
    }
}
