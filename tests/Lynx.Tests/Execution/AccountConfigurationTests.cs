/*
 * Tests a leverage change end to end. A venue double wraps the paper desk's transport, so orders
 * still reach the paper exchange while configuration commands set the double's own Leverage field.
 * The application prepares and submits the change and the venue accepts it. The change stays
 * unconfirmed until authoritative evidence of the new shared leverage is reconciled.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Xunit;

namespace Lynx.Tests.Execution;

public class AccountConfigurationTests
{
    /// <summary>
    /// The paper exchange keeps one fixed leverage, so the change runs against a venue double
    /// that holds a shared instrument leverage and forwards orders to the paper exchange.
    /// </summary>
    sealed class LeverageVenue : IExecutionTransport, IAccountConfigurationTransport
    {
        readonly PaperDesk desk;
        public decimal Leverage = 10m;
        public LeverageVenue(PaperDesk desk) { this.desk = desk; }
        public TradingContext Context => desk.Transport.Context;
        public ExecutionCapabilities GetCapabilities(InstrumentKey instrument) => desk.Transport.GetCapabilities(instrument);
        public Task<DispatchReceipt> DispatchAsync(ExecutionCommand command, string nativeTargetId, Func<ExecutionError> authorizeWrite, CancellationToken cancellation) =>
            desk.Transport.DispatchAsync(command, nativeTargetId, authorizeWrite, cancellation);
        /// <summary>
        /// Reports the leverage as shared per instrument, with a deadline one minute past the desk
        /// clock's monotonic time. The other arguments are fixed values.
        /// </summary>
        public AccountConfigurationCapabilities GetAccountConfigurationCapabilities(PositionKey target, TradingPositionMode currentMode) =>
            new AccountConfigurationCapabilities(target, currentMode, AccountConfigurationScope.InstrumentShared, "BOTH", 1, 1,
                desk.Clock.MonotonicMilliseconds + 60000, "venue", true, 1m, 100m, 1m);
        public Task<DispatchReceipt> DispatchAccountConfigurationAsync(AccountConfigurationIntent intent, Func<ExecutionError> authorizeWrite, CancellationToken cancellation)
        {
            // The write authorisation runs first. A refusal returns NotSent and leaves Leverage
            // unchanged.
            var error = authorizeWrite();
            if (error != ExecutionError.None) return Task.FromResult(new DispatchReceipt(intent.Id, ReceiptStatus.NotSent, error));
            Leverage = intent.RequestedLeverage!.Value;
            return Task.FromResult(new DispatchReceipt(intent.Id, ReceiptStatus.Accepted));
        }
    }

    [Fact]
    public async Task LeverageChangeIsAppliedAndReconciled()
    {
        using var desk = new PaperDesk();
        var venue = new LeverageVenue(desk);
        // The desk's default application is disposed, so Open can build a new one with this venue
        // as its execution route.
        desk.App.Dispose();
        desk.Open(new PaperAccountSettings(10000m, 10m, 0.02m, 0.055m, TradingPositionMode.OneWay, 50000m), venue);
        desk.Quote(100m, 100.5m);
        // The paper exchange alone offers no configuration route.
        using (var paperOnly = new PaperDesk())
            Assert.Equal(ExecutionError.Unsupported, paperOnly.App.PrepareAccountConfiguration(paperOnly.Scope, "x", paperOnly.LongPosition,
                AccountConfigurationOperation.SetLeverage, 20m, null, null, 30000).Error);

        var prepared = desk.App.PrepareAccountConfiguration(desk.Scope, "lev-20", desk.LongPosition,
            AccountConfigurationOperation.SetLeverage, 20m, null, null, 30000);
        Assert.Equal(ExecutionError.None, prepared.Error);
        var receipt = await desk.App.SubmitAccountConfigurationAsync(prepared.Intent!);
        Assert.Equal(ReceiptStatus.Accepted, receipt.Status);
        Assert.Equal(20m, venue.Leverage);
        // The venue has accepted the change, but nothing confirms it until evidence is reconciled.
        Assert.False(desk.App.SnapshotAccountConfiguration().Single().Confirmed);

        // The evidence names the intent and reports a shared leverage of 20, matching the request,
        // and reconciliation is expected to confirm it.
        var evidence = new AccountConfigurationEvidence(prepared.Intent!.Id, desk.LongPosition, 1, 2, desk.Clock.MonotonicMilliseconds + 60000,
            TradingPositionMode.OneWay, AccountConfigurationScope.InstrumentShared, "BOTH", null, null, null, TradingMarginMode.Cross,
            "venue", OrderEvidenceAuthority.AuthoritativeQuery, null, desk.Clock.UtcNow, actualSharedLeverage: 20m);
        Assert.True(desk.App.ReconcileAccountConfiguration(evidence));
        Assert.True(desk.App.SnapshotAccountConfiguration().Single().Confirmed);
    }
}
