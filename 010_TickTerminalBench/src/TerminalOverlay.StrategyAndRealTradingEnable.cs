/*
 * Runs two asynchronous trading actions from the overlay and reports each outcome through the
 * overlay's notice fields. One action recovers a contract strategy through an execution lane, then
 * resumes or stops it, and shows the result only while the tab's trading revision is unchanged.
 * The other builds venue targets for Bybit and BingX, each with callbacks for currency,
 * verification, failure text and arming. It passes them to tradingEnableOperation together with a
 * staleness check. If any venue is enabled, the shared trade state is switched to real execution.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Lynx.Trading;
using Lynx.Trading.Contracts;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        async void ActivateContractStrategy(ChartTabContext tab, TerminalExecutionLane lane, StrategyView view, bool resume)
        {
            // contractStrategySubmitting blocks a second submission while one is in flight, and
            // the finally block always clears it.
            if (contractStrategySubmitting) return;
            contractStrategySubmitting = true;
            // The revision is captured so that a result arriving after the tab's trading state has
            // changed is not shown on that tab.
            var revision = tab.TradingRevision;
            try
            {
                // Recovery always runs before the resume or stop call, so those calls act on a
                // recovered view.
                await lane.RecoverStrategyAsync(view);
                // Resume returns its result directly, while stop has to be awaited; both results
                // are read through Error and View.
                var result = resume ? lane.ResumeStrategy(view) : await lane.StopStrategyAsync(view);
                if (tab.TradingRevision == revision)
                    ShowBingXHotkeyNotice("Strategy: " + result.Error + " / " + result.View?.Phase);
            }
            catch (Exception error)
            {
                // This method is async void, so the catch is the only place a failure surfaces,
                // and stale failures are also suppressed.
                if (tab.TradingRevision == revision) ShowBingXHotkeyNotice(error.Message);
            }
            finally
            {
                contractStrategySubmitting = false;
            }
        }
        /// <summary>
        /// A null selectedVenue means every venue, 0 means Bybit only and 1 means BingX only;
        /// automatic runs also require each venue's saved preference.
        /// </summary>
        async Task EnableRealTradingAsync(bool automatic, int? selectedVenue)
        {
            if (tradingEnableOperation.Busy) return;
            // The using declaration disposes the trace on every early return as well as at the
            // end.
            using var trace = new OrderCommandTrace("enable_real", simulator?.CurrentInstrument.Symbol ?? "");
            if (trade == null)
            {
                connectionActionNotice = tradingModeNotice = "Trading state is unavailable.";
                return;
            }
            if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested || licenseClient?.CanUseRealTrading != true)
            {
                connectionActionNotice = tradingModeNotice = TrainingSession.Enabled
                    ? "Real trading is unavailable in Training mode."
                    : TerminalUpdateManager.InstallationRequested
                        ? "Wait for the update to finish."
                        : "Your current license does not allow real trading.";
                return;
            }
            // These references are captured so StillCurrent can detect by identity that the trade
            // state, tab, client or root was replaced during the awaits.
            var capturedTrade = trade;
            var capturedTab = simulator?.GetTabContext(simulator.SelectedSymbolIndex);
            var targets = new List<TradingEnableOperation.Target>();
            var client = bybitPrivate;
            var root = BingxRoot;
            // Automatic runs skip the tab and venue checks. For a manual call with selectedVenue
            // 1, the check stays true only while showBingxConnection is true.
            bool StillCurrent()
            {
                if (this == null || !isActiveAndEnabled || TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested)
                    return false;
                if (licenseClient?.CanUseRealTrading != true || !ReferenceEquals(trade, capturedTrade))
                    return false;
                if (automatic)
                    return true;
                if (!ReferenceEquals(capturedTab, simulator?.GetTabContext(simulator.SelectedSymbolIndex)))
                    return false;
                return !selectedVenue.HasValue || showBingxConnection == (selectedVenue == 1);
            }
            if ((!selectedVenue.HasValue || selectedVenue == 0) && client != null && client.HasCredentials
                && (!automatic || RealTradingPreferences.Current.Wants(BybitTradingPreferenceContext())))
            {
                // Current fails once the client's execution generation moves past this captured
                // value, even when the same client object remains.
                var generation = client.ExecutionGeneration;
                var context = new TradingContext(
                    new ConnectionId(new VenueKey("BYBIT", client.UseTestnet ? ExchangeEnvironment.Testnet : ExchangeEnvironment.Mainnet), client.AccountingAccountId),
                    TradingMode.Real);
                // Only manual requests record the choice; automatic runs already depend on the
                // stored preference.
                if (!automatic)
                    RememberTradingChoice(context, true);
                targets.Add(new TradingEnableOperation.Target
                {
                    Venue = "Bybit",
                    Current = () => client != null && ReferenceEquals(client, bybitPrivate) && client.ExecutionGeneration == generation && client.OwnsExecutionContext(context, generation),
                    Verify = async () =>
                    {
                        // Verification tries, in order: an existing connection, a contract account
                        // refresh through the root when native reads or execution are owned, and
                        // otherwise a connection test.
                        if (client.IsConnected)
                            return true;
                        if (client.NativeAccountReadsOwned || client.NativeExecutionOwnerActive)
                            return root != null && await root.RefreshContractAccountObservationAsync(context);
                        return await client.TestConnectionAsync();
                    },
                    VerificationFailure = () => "Verification failed or is still pending: " + client.Status,
                    Arm = () =>
                    {
                        // Permission is checked again here because it can change while
                        // verification is being awaited.
                        if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested || licenseClient?.CanUseRealTrading != true)
                            return "Real trading permission changed during verification.";
                        // Arm returns null on success and returns the error text on failure.
                        return client.TrySetTradingMode(true, out var error) ? null : error;
                    }
                });
            }
            if ((!selectedVenue.HasValue || selectedVenue == 1) && root != null && root.BingXContext.HasValue
                && (!automatic || RealTradingPreferences.Current.Wants(root.BingXContext.Value)))
            {
                var context = root.BingXContext.Value;
                // currentScope is captured at this point, so the BingX target stays current only
                // for the enable scope of this context.
                var currentScope = root.CaptureBingXEnableScope(context);
                if (!automatic)
                    RememberTradingChoice(context, true);
                targets.Add(new TradingEnableOperation.Target
                {
                    Venue = "BingX",
                    Current = () => root != null && ReferenceEquals(root, BingxRoot) && currentScope(),
                    Verify = () => root.BingXConnected ? Task.FromResult(true) : root.RefreshBingXAsync(),
                    VerificationFailure = () => "Verification failed or is still pending: " + root.BingXStatus + " · " + root.BingXNotice,
                    Arm = () =>
                    {
                        if (TrainingSession.Enabled || TerminalUpdateManager.InstallationRequested || licenseClient?.CanUseRealTrading != true)
                            return "Real trading permission changed during verification.";
                        // Only automatic runs attempt a recovery review, and only when a review is
                        // required and the recovery is not blocked.
                        if (automatic && (root.BingXRecovery?.ReviewRequired ?? false) && !root.BingXRecovery.Blocked)
                            root.TryReviewBingXRecovery(context, root.BingXRecovery.Revision);
                        return root.TrySetBingXTrading(context, true, out var error) ? null : error;
                    }
                });
            }
            // An empty list means no venue had usable credentials or context, or automatic
            // preferences excluded every venue.
            if (targets.Count == 0)
            {
                connectionActionNotice = tradingModeNotice = "Save the original account credentials in Connections.";
                return;
            }
            connectionActionNotice = tradingModeNotice = tabEntryCheckText = "Checking saved accounts before enabling real trading…";
            var results = await tradingEnableOperation.EnableAsync(targets, StillCurrent);
            // If anything changed while enabling, the method stops without touching the trade
            // state or the notices.
            if (!StillCurrent())
                return;
            // A single enabled venue is enough to switch the whole trade state to real execution.
            if (results.Any(result => result.Enabled))
            {
                capturedTrade.SelectExecutionMode(true);
                // The Bybit flag is read from the client, not assumed, because Bybit may have
                // failed while BingX succeeded.
                bybitEnableLive = bybitPrivate?.TradingEnabled ?? false;
                if (welcomeState != null)
                {
                    welcomeState.userMode = "STANDARD";
                    welcomeState.Save(welcomeAccountKey);
                }
                SyncStatisticsMode();
            }
            // With both venues attempted, the summary might read "Bybit: trading enabled; native
            // readiness is checked before entry; BingX: " followed by that venue's failure reason.
            var summary = string.Join("; ", results.Select(result =>
                result.Venue + ": " + (result.Enabled ? "trading enabled; native readiness is checked before entry" : result.Reason)));
            OrderCommandTrace.Note("enable_result", summary);
            connectionActionNotice = tradingModeNotice = tabEntryCheckText = summary;
        }
    }
}
