/*
 * Draws the account mode controls for the selected chart and runs contract actions triggered from
 * hotkeys: position and margin mode changes, leverage, closes and cancels. It also provides pure
 * helpers for limit prices, entry sizes, protection levels and order eligibility. Mode and
 * leverage changes share the contractConfigurationSubmitting flag, so only one runs at a time.
 * Each one prepares an intent, submits it, recovers it when the outcome is submitted or unknown,
 * and then forces a background refresh. Notices are written only if the tab still accepts them at
 * the revision captured before the first await. Closes and cancels use the chart that was selected
 * when the key was pressed and keep acting on that original chart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.Trading.Application;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Requests account-mode observation every time it draws. The mode target uses the chart's
        /// selected position side and falls back to Long when none is selected, so both capability
        /// lookups and both button rows act on that one key.
        /// </summary>
        void DrawContractAccountModes(float x, ChartTabContext tab, TerminalExecutionLane lane)
        {
            lane.RequestAccountModeObservation(tab.Instrument);
            var context = lane.Context;
            var instrument = tab.Instrument;
            var side = tab.SelectedPositionSide ?? PositionSide.Long;
            var modeTarget = new PositionKey(context, instrument, side);
            // If positions cannot be read, current is the enum default. That value appears in the
            // caption and is passed to both capability lookups.
            TradingPositionMode current = lane.TryGetPositions(tab.Instrument, out var positions, out _)
                ? positions.PositionMode
                : default(TradingPositionMode);
            var position = lane.GetAccountConfigurationCapabilities(modeTarget, current, AccountConfigurationOperation.SetPositionMode);
            var margin = lane.GetAccountConfigurationCapabilities(modeTarget, current, AccountConfigurationOperation.SetMarginMode);
            GUI.Label(new Rect(x + 12f, 240f, 436f, 44f), "Explicit exchange settings. Positions, orders and unresolved commands must be clear in the affected scope.", new GUIStyle(muted) { wordWrap = true });
            // Saves GUI.enabled, then disables both buttons while a configuration or protection
            // submission is running, while session permission is missing, or while readiness
            // evidence is absent. It restores the saved value afterwards, so controls drawn later
            // keep the caller's enabled state. The left button sends first = true and the right
            // one sends false.
            void DrawButtons(float y, string caption, AccountConfigurationCapabilities caps, AccountConfigurationOperation operation, string first, string second)
            {
                GUI.Label(new Rect(x + 12f, y, 436f, 24f), caption + " / " + (caps == null ? "Unavailable" : caps.Scope.ToString()), label);
                bool canEdit = GUI.enabled;
                bool evidence = lane.HasCurrentConfigurationReadiness(caps, operation);
                // ANDing with the saved canEdit keeps the buttons disabled when the caller has
                // already disabled this region.
                GUI.enabled = canEdit && !contractConfigurationSubmitting && !contractProtectionSubmitting && lane.HasCurrentSessionPermission && evidence;
                if (GUI.Button(new Rect(x + 12f, y + 28f, 208f, 28f), first, panel)) SendContractMode(tab, lane, modeTarget, operation, true);
                if (GUI.Button(new Rect(x + 232f, y + 28f, 208f, 28f), second, panel)) SendContractMode(tab, lane, modeTarget, operation, false);
                GUI.enabled = canEdit;
                if (!evidence) GUI.Label(new Rect(x + 12f, y + 60f, 436f, 24f), "Unsupported or awaiting authoritative configuration evidence.", muted);
            }
            DrawButtons(292f, "Position: " + current, position, AccountConfigurationOperation.SetPositionMode, "One-way", "Hedge");
            // When margin capabilities are null, the caption shows "Unknown" instead of a current
            // margin mode.
            DrawButtons(392f, "Margin: " + (margin?.CurrentMarginMode.ToString() ?? "Unknown"), margin, AccountConfigurationOperation.SetMarginMode, "Cross", "Isolated");
        }

        /// <summary>
        /// A late result may still write its notice only while its tab is the selected chart and
        /// the tab's binding revision is the one captured before the await.
        /// </summary>
        bool TabCanReceive(ChartTabContext tab, long revision)
            => simulator != null && simulator.HasActiveSymbol
               && ReferenceEquals(simulator.GetTabContext(simulator.SelectedSymbolIndex), tab)
               && tab.TradingRevision == revision;

        /// <summary>
        /// The first flag selects within the operation's pair. For MarginMode, true means Cross
        /// and false means Isolated, and the requested position mode is null. For PositionMode,
        /// true means OneWay and false means Hedge, and the requested margin mode is null. A new
        /// hyphen-free GUID ("N" format) identifies each intent.
        /// </summary>
        async void SendContractMode(ChartTabContext tab, TerminalExecutionLane lane, PositionKey target, AccountConfigurationOperation operation, bool first)
        {
            // A second click while a change is in flight is dropped instead of queued. The finally
            // block clears the flag on every exit path, including the early return on failed
            // preparation.
            if (contractConfigurationSubmitting) return;
            contractConfigurationSubmitting = true;
            // The revision is captured before any await. TabCanReceive then stops a late result
            // from overwriting the notice of a tab that has changed since.
            long revision = tab.TradingRevision;
            try
            {
                var plan = lane.PrepareAccountMode(
                    target.Context,
                    target.Instrument,
                    Guid.NewGuid().ToString("N"),
                    target,
                    operation,
                    operation == AccountConfigurationOperation.SetMarginMode ? first ? TradingMarginMode.Cross : TradingMarginMode.Isolated : default(TradingMarginMode?),
                    operation == AccountConfigurationOperation.SetPositionMode ? first ? TradingPositionMode.OneWay : TradingPositionMode.Hedge : default(TradingPositionMode?),
                    ContractInputLifetime);
                if (!plan.Prepared) { if (TabCanReceive(tab, revision)) contractConfigurationNotice = operation + ": " + plan.Error; return; }
                var receipt = await lane.SubmitAccountConfigurationAsync(plan.Intent, CancellationToken.None);
                if (TabCanReceive(tab, revision)) contractConfigurationNotice = operation + ": " + receipt.Status + " / Actual settings pending";
                // Only Accepted or Unknown receipts are recovered. A confirmed recovery
                // sets the notice to null, so ContractConfigurationState shows the view's own
                // status instead of a stale message.
                if (receipt.Status is ReceiptStatus.Accepted or ReceiptStatus.Unknown)
                {
                    bool confirmed = await lane.RecoverAccountConfigurationAsync(plan.Intent.Id, CancellationToken.None);
                    if (TabCanReceive(tab, revision)) contractConfigurationNotice = confirmed ? null : "Actual mode not confirmed; background synchronization continues.";
                }
                // The forced refresh runs after every receipt status, including rejections, but
                // not after failed preparation or an exception.
                await lane.RefreshInBackgroundAsync(target.Instrument, CancellationToken.None, force: true);
            }
            catch (Exception error) { if (TabCanReceive(tab, revision)) contractConfigurationNotice = operation + ": " + error.Message; }
            finally { contractConfigurationSubmitting = false; }
        }

        /// <summary>
        /// With no view, returns the notice or else the default prompt. Otherwise it builds, for
        /// example, "Leverage: &lt;status&gt; / Requested: 10x" for a leverage intent of 10. It
        /// appends an unknown-outcome marker when the receipt says so, and adds the notice on a new
        /// line only while the change is unconfirmed and the notice is non-empty.
        /// </summary>
        internal static string ContractConfigurationState(AccountConfigurationView view, string notice)
        {
            if (view == null) return notice ?? "Apply changes this instrument's exchange setting.";
            string requested = view.Intent.Operation == AccountConfigurationOperation.SetLeverage
                ? view.Intent.RequestedLeverage + "x" : view.Intent.Operation == AccountConfigurationOperation.SetMarginMode
                    ? view.Intent.RequestedMarginMode.ToString() : view.Intent.RequestedPositionMode.ToString();
            string value = view.Intent.Operation + ": " + view.Status + " / Requested: " + requested;
            if (view.Receipt?.Status == ReceiptStatus.Unknown) value += " / Send outcome unknown";
            return !view.Confirmed && !string.IsNullOrEmpty(notice) ? value + "\n" + notice : value;
        }

        /// <summary>
        /// Follows the same prepare, submit, recover and refresh path as SendContractMode and
        /// shares its flag, so a leverage change and a mode change never overlap.
        /// </summary>
        async void SendContractLeverage(ChartTabContext tab, TerminalExecutionLane lane, PositionKey target, decimal leverage)
        {
            if (contractConfigurationSubmitting) return;
            contractConfigurationSubmitting = true;
            long revision = tab.TradingRevision;
            try
            {
                var plan = lane.PrepareLeverage(
                    target.Context,
                    target.Instrument,
                    Guid.NewGuid().ToString("N"),
                    target,
                    leverage,
                    ContractInputLifetime);
                if (!plan.Prepared)
                {
                    if (TabCanReceive(tab, revision))
                        contractConfigurationNotice = "Leverage: " + plan.Error;
                    return;
                }
                // The progress notice is set before the first await, so it appears while
                // submission is pending.
                if (TabCanReceive(tab, revision))
                    contractConfigurationNotice = "Applying leverage...";
                var receipt = await lane.SubmitAccountConfigurationAsync(plan.Intent, CancellationToken.None);
                if (TabCanReceive(tab, revision))
                    contractConfigurationNotice = "Leverage: " + receipt.Status + " / Actual settings pending";
                if (receipt.Status is ReceiptStatus.Accepted or ReceiptStatus.Unknown)
                {
                    bool confirmed = await lane.RecoverAccountConfigurationAsync(plan.Intent.Id, CancellationToken.None);
                    if (TabCanReceive(tab, revision))
                        contractConfigurationNotice = confirmed ? null : "Actual leverage not confirmed; background synchronization continues.";
                }
                await lane.RefreshInBackgroundAsync(target.Instrument, CancellationToken.None, force: true);
            }
            catch (Exception error)
            {
                if (TabCanReceive(tab, revision))
                    contractConfigurationNotice = "Leverage: " + error.Message;
            }
            finally { contractConfigurationSubmitting = false; }
        }

        /// <summary>
        /// Returns false only when contract execution is off, there is no trade object, or the
        /// simulator is in offline training. Every other call returns true, including when input is
        /// blocked or no key was pressed. At most one key is handled per call: the first pressed
        /// key in array order wins, and the loop breaks even if its action maps to nothing.
        /// </summary>
        bool HandleContractHotkeys()
        {
            if (!TerminalExchangeSessions.ContractExecutionEnabled || trade == null || simulator?.IsOfflineTraining == true) return false;
            if (ChartTradingInputBlocked) return true;
            bool altDown = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool shiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool controlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            foreach (KeyCode key in new[]{ KeyCode.C, KeyCode.X, KeyCode.Z, KeyCode.D, KeyCode.A, KeyCode.Alpha1, KeyCode.Alpha3, KeyCode.F1, KeyCode.F3, KeyCode.F5, KeyCode.F8, KeyCode.F10 })
            if (Input.GetKeyDown(key))
            {
                string action = TradingHotkeyAction(key, altDown, controlDown, shiftDown);
                if (action == "cancel") RequestContractCancel();
                else if (action is "close" or "limit" or "half") RequestContractClose(action);
                else if (action is "entry" or "smart-entry" or "chase" or "smart-chase") PlaceContractEntry(action is "chase" or "smart-chase", null, action is "smart-entry" or "smart-chase", null);
                else if (action == "trailing" || action == "decay") RequestContractDynamicExit(action == "trailing");
                break;
            }
            return true;
        }

        /// <summary>
        /// "close" runs the staged full close. "limit" and "half" both use the Limit primitive,
        /// closing fractions 1 and 0.5 respectively. Pending contract input is cancelled only for a
        /// full close. The chart tab is captured once, so later steps act on it even if the
        /// selection changes.
        /// </summary>
        async void RequestContractClose(string action)
        {
            if (licenseClient?.ProfitDaysSelected == true)
            {
                // On the license client's alternate route, close maps to CLOSE, limit maps to
                // CLOSE_LIMIT, and anything else, including half, maps to UNSUPPORTED.
                RequestProfitDaysTrade(action == "close" ? "CLOSE" : action == "limit" ? "CLOSE_LIMIT" : "UNSUPPORTED");
                return;
            }
            if (ChartTradingInputBlocked || simulator?.HasActiveSymbol != true || trade == null || BingxRoot == null) return;
            var original = simulator.GetTabContext(simulator.SelectedSymbolIndex);
            if (action == "close") CancelPendingContractInput(original.Trading, original.Instrument);
            if (!BingxRoot.TryGetContractLane(original, out var lane, out string unavailable))
            {
                ShowBingXHotkeyNotice(unavailable);
                return;
            }
            try
            {
                if (action == "close")
                {
                    await ExecuteOriginalFullCloseAsync(original, lane);
                    return;
                }
                if (!lane.TryGetPositions(original.Instrument, out var facts, out var positions))
                {
                    ShowBingXHotkeyNotice("Fresh position evidence is unavailable.");
                    return;
                }
                var target = SelectContractClosingPosition(lane.Context, original.Instrument, positions, original.SelectedPositionSide);
                // The price is accepted only if the simulator still shows the original instrument,
                // the last tradable price is positive, and that price is at most 3 seconds old.
                if (!original.Instrument.Equals(simulator.CurrentInstrument) || simulator.LastTradablePrice <= 0f || simulator.LastTradablePriceAgeSeconds > 3f)
                {
                    ShowBingXHotkeyNotice("A fresh price for the original chart is required.");
                    return;
                }
                bool limit = action != "close";
                var primitive = limit ? ExecutionPrimitive.Limit : ExecutionPrimitive.Market;
                var capabilities = lane.GetCapabilities(original.Instrument);
                var positionMode = facts.PositionMode;
                if (!capabilities.SupportsClose(primitive, positionMode))
                {
                    ShowBingXHotkeyNotice("Closing in this account's position mode is not supported by the execution adapter.");
                    return;
                }
                // The close runs on the opposite side. When closing a Long, closeSide is Short, so
                // the limit price rounds up: a reference of 100.37 with tick 0.5 becomes 100.5.
                var closeSide = target.Side == PositionSide.Long ? PositionSide.Short : PositionSide.Long;
                decimal reference = (decimal)simulator.LastTradablePrice;
                if (limit) reference = NormalizeContractLimitPrice(reference, capabilities.PriceTick, closeSide);
                var closePlan = lane.PrepareClose(
                    lane.Context,
                    original.Instrument,
                    Guid.NewGuid().ToString("N"),
                    target,
                    primitive,
                    action == "half" ? .5m : 1m,
                    reference,
                    ContractInputLifetime);
                if (!closePlan.Prepared) { ShowBingXHotkeyNotice("CLOSE: " + closePlan.Error + " · " + closePlan.Reason); return; }
                var receipt = await lane.SubmitAsync(closePlan.Command, CancellationToken.None);
                // The Market primitive only occurs for "close", which has already returned. So
                // reaching here means a limit close, and any non-submitted receipt is reported
                // with its status, error and reason.
                if (receipt.Status == ReceiptStatus.Accepted && limit) trade.NotifyLimitAccepted();
                else ShowBingXHotkeyNotice("CLOSE: " + receipt.Status + " · " + receipt.Error + " · " + receipt.Reason);
            }
            catch (Exception error) { ShowBingXHotkeyNotice(error is InvalidOperationException or ArgumentException ? error.Message : "Review the original closing outcome before retrying."); }
        }

        /// <summary>
        /// Runs in a fixed order: capture baseline proofs, stop entries, wait for positions,
        /// re-check the chart binding, capture fresh market evidence, then submit one remainder
        /// close per confirmed position. Any failure throws to RequestContractClose, which shows
        /// the message.
        /// </summary>
        async Task ExecuteOriginalFullCloseAsync(ChartTabContext original, TerminalExecutionLane lane)
        {
            var entryBaseline = BingxRoot.CaptureFullCloseBaselineProofs(lane, original.Instrument);
            StrategyMarketEvidence fullCloseMarket;
            var stop = await lane.StopEntriesForFullCloseAsync(original.Instrument, entryBaseline);
            await lane.AwaitFullClosePositionsAsync(
                stop,
                () => BingxRoot.RequireFullClosePositionObservation(lane, stop.Capture.Instrument));
            // Only the original captured chart is acceptable after async work.
            if (!original.Instrument.Equals(stop.Capture.Instrument)
                || original.Trading?.Equals(stop.Capture.Context) != true)
                throw new InvalidOperationException("Original closing chart binding changed.");
            if (!BingxRoot.TryCaptureContractStrategyMarket(original, lane, out fullCloseMarket))
                throw new InvalidOperationException("Fresh market evidence for the original closing instrument is unavailable.");
            decimal price = lane.FullCloseReference(stop, fullCloseMarket);
            var targets = new List<PositionKey>();
            // Only confirmed rows in the captured context and instrument with a positive quantity
            // become targets. An empty list means the position is already flat.
            foreach (var row in stop.ConfirmedPositions)
                if (row.Key.Context.Equals(stop.Capture.Context)
                    && row.Key.Instrument.Equals(stop.Capture.Instrument)
                    && row.Value > 0m)
                    targets.Add(row.Key);
            foreach (var target in targets)
            {
                var plan = lane.PrepareFullCloseRemainder(stop, target, price);
                if (!plan.Prepared) throw new InvalidOperationException("CLOSE: " + plan.Error + " · " + plan.Reason);
                // The command id is registered against this full close before SubmitAsync runs.
                lane.RegisterFullCloseOrder(stop, plan.Command.Id);
                var receipt = await lane.SubmitAsync(plan.Command, CancellationToken.None);
                if (receipt.Status != ReceiptStatus.Accepted)
                    throw new InvalidOperationException("CLOSE: " + receipt.Status + " · " + receipt.Error + "; review the original outcome before retrying.");
            }
            // Reached only after every target submitted. A throw part-way leaves the dispatch
            // uncompleted.
            lane.CompleteFullCloseDispatch(stop);
            ShowBingXHotkeyNotice(targets.Count == 0 ? "Original position is flat; captured entries are settled." : "Original full close submitted; awaiting actual closing outcome.");
        }

        /// <summary>
        /// Exactly one row may match: a positive quantity in this context and instrument, limited
        /// to selectedSide when one is given. For example, a hedge account holding Long 2 and Short
        /// 1 with no side selected throws the ambiguity error, while selecting Short returns the
        /// Short key. No match also throws.
        /// </summary>
        internal static PositionKey SelectContractClosingPosition(TradingContext context, InstrumentKey instrument, IReadOnlyDictionary<PositionKey, decimal> quantities, PositionSide? selectedSide)
        {
            PositionKey? selected = null;
            foreach (var row in quantities)
            {
                if (row.Value <= 0m || !row.Key.Context.Equals(context) || !row.Key.Instrument.Equals(instrument)) continue;
                if (selectedSide != null && row.Key.Side != selectedSide.Value) continue;
                if (selected != null) throw new InvalidOperationException("Select LONG or SHORT before closing an ambiguous position.");
                selected = row.Key;
            }
            return selected ?? throw new InvalidOperationException("No current position on the original account and chart side.");
        }

        /// <summary>
        /// Cancels pending contract input for the whole trading context, not just one instrument.
        /// It still proceeds when the inventory is unsynchronized or has identity issues, showing a
        /// warning in each case.
        /// </summary>
        async void RequestContractCancel()
        {
            if (licenseClient?.ProfitDaysSelected == true)
            {
                RequestProfitDaysTrade("CANCEL");
                return;
            }
            if (simulator?.HasActiveSymbol != true || BingxRoot == null) return;
            var original = simulator.GetTabContext(simulator.SelectedSymbolIndex);
            CancelPendingContractInput(original.Trading);
            if (!BingxRoot.TryGetContractLane(original, out var lane, out string unavailable))
            {
                ShowBingXHotkeyNotice(unavailable);
                return;
            }
            try
            {
                if (!lane.HasCurrentInventory) ShowBingXHotkeyNotice("CANCEL: external account orders are not synchronized; tracked terminal orders will still be processed.");
                if (lane.InventoryIssueCount > 0) ShowBingXHotkeyNotice("CANCEL: some account orders lack verified native identity; review their exchange status.");
                var context = lane.Context;
                var app = lane.Snapshot();
                // The batch is built from one snapshot of orders and strategies at the lane's
                // current generation. Its pending check takes a fresh snapshot for each target.
                var batch = new ContractCancelBatch(
                    context,
                    lane.Generation,
                    app.Orders,
                    lane.SnapshotStrategies());
                await batch.ExecuteAsync(
                    lane.RequestChaseStop,
                    strategy => lane.StopStrategyAsync(strategy, CancellationToken.None),
                    target => ContractCancelBatch.PendingCancel(lane.Snapshot(), target),
                    order =>
                    {
                        // The order role is passed only for observed orders. Tracked orders send a
                        // null role.
                        var cancelPlan = lane.PrepareCancel(
                            context,
                            order.Target.Instrument,
                            Guid.NewGuid().ToString("N"),
                            order,
                            ContractInputLifetime,
                            order.Origin == ExecutionOrderOrigin.ExternalObserved
                                ? order.Role
                                : default(ObservedOrderRole?));
                        // A failed preparation becomes a receipt with the default status plus the
                        // plan's error and reason, so the batch handles it like any other receipt
                        // instead of an exception.
                        if (!cancelPlan.Prepared)
                            return Task.FromResult(new DispatchReceipt(order.Target, default(ReceiptStatus), cancelPlan.Error, cancelPlan.Reason, null, null));
                        return lane.SubmitAsync(cancelPlan.Command, CancellationToken.None);
                    },
                    message => ShowBingXHotkeyNotice(message));
            }
            catch (Exception error) { ShowBingXHotkeyNotice(error is InvalidOperationException or ArgumentException ? error.Message : "Review the original cancellation outcome."); }
        }

        void ShowContractEntryNotice(string message)
        {
            // Records the message in the order command trace before showing it, so entry notices
            // are also kept in the trace.
            OrderCommandTrace.Note("contract_entry_notice", message);
            ShowBingXHotkeyNotice(message);
        }

        /// <summary>
        /// Long prices round down to the tick and Short prices round up. With tick 0.05, 100.37
        /// becomes 100.35 for Long and 100.40 for Short. A price that floors to zero throws: 0.03
        /// with tick 0.05 on Long gives floor(0.6) = 0.
        /// </summary>
        internal static decimal NormalizeContractLimitPrice(decimal price, decimal tick, PositionSide side)
        {
            if (price <= 0m || tick <= 0m) throw new ArgumentException("Invalid price quantum.");
            decimal normalized = (side == PositionSide.Long ? decimal.Floor(price / tick) : decimal.Ceiling(price / tick)) * tick;
            if (normalized <= 0m) throw new ArgumentException("Price is below the instrument quantum.");
            return normalized;
        }

        /// <summary>
        /// Quantity is margin times actual leverage divided by price, for example 50 × 10 / 25000 =
        /// 0.02. No quantity-step rounding happens here. Only Real mode requires the actual
        /// leverage to equal the defaults leverage; other modes ignore defaultsLeverage.
        /// </summary>
        internal static decimal ContractEntryQuantity(
            TradingMode mode, decimal margin, decimal defaultsLeverage, decimal actualLeverage, decimal sizingPrice)
        {
            if (margin <= 0m || actualLeverage <= 0m || sizingPrice <= 0m)
                throw new ArgumentException("Invalid captured entry sizing.");
            if (mode == TradingMode.Real && actualLeverage != defaultsLeverage)
                throw new InvalidOperationException("Apply the configured leverage before placing this order.");
            return margin * actualLeverage / sizingPrice;
        }

        /// <summary>
        /// The stop is offset by stopPercent from the price, then both levels are rounded toward
        /// the price. For a Long, the stop rounds up and the take rounds down. For example, price
        /// 100, 2%, tick 0.5 and take 103.3 give a stop of 98 and a take of 103. A 0.1% stop at the
        /// same tick rounds 99.9 up to 100, which is not below the price, so it throws. Triggers
        /// use the last price.
        /// </summary>
        internal static ProtectionAttachment ContractProtection(
            decimal price, PositionSide side, decimal stopPercent, decimal takePrice, decimal tick)
        {
            if (price <= 0m || tick <= 0m || stopPercent <= 0m || stopPercent >= 100m || takePrice <= 0m)
                throw new ArgumentException("Invalid entry protection.");
            bool isLong = side == PositionSide.Long;
            decimal stopPrice = price * (isLong ? 1m - stopPercent / 100m : 1m + stopPercent / 100m);
            stopPrice = (isLong ? decimal.Ceiling(stopPrice / tick) : decimal.Floor(stopPrice / tick)) * tick;
            decimal takeQuantum = (isLong ? decimal.Floor(takePrice / tick) : decimal.Ceiling(takePrice / tick)) * tick;
            if (stopPrice <= 0m || isLong && (stopPrice >= price || takeQuantum <= price)
                || !isLong && (stopPrice <= price || takeQuantum >= price))
                throw new ArgumentException("Protection distances are below instrument precision.");
            return new ProtectionAttachment(stopPrice, takeQuantum, ProtectionTriggerBasis.Last);
        }

        /// <summary>
        /// The order must be non-null, in the same context, instrument and generation, not
        /// terminal, and a limit order.
        /// </summary>
        internal static bool ContractQuantityOrderEligible(
            ExecutionOrderView order, TradingContext context, InstrumentKey instrument, long generation)
        {
            if (order == null || !order.Target.Context.Equals(context)
                || !order.Target.Instrument.Equals(instrument) || order.Generation != generation
                || order.Terminal || order.OrderKind != ObservedOrderKind.Limit)
                return false;
            // && binds tighter than ||, so this reads as (tracked primary) or (observed with no
            // attached protection). An observed order therefore qualifies whatever its role.
            return order.Role == ObservedOrderRole.Entry
                && order.Origin == ExecutionOrderOrigin.TerminalCommand
                || (order.Origin == ExecutionOrderOrigin.ExternalObserved && order.AttachedProtection == null);
        }

        /// <summary>
        /// Checks each order against the lane's current context and generation and the tab's
        /// instrument, using a fresh snapshot on every call.
        /// </summary>
        ExecutionOrderView[] ContractQuantityOrders(ChartTabContext tab, TerminalExecutionLane lane)
            => lane.Snapshot().Orders.Where(
                order => ContractQuantityOrderEligible(
                    order, lane.Context, tab.Instrument, lane.Generation)).ToArray();
    }
}
