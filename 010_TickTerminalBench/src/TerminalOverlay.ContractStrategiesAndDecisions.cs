/*
 * Drives the contract-position part of the overlay: it works out the take-profit and stop-loss
 * protection that applies to a position, starts, stops or resumes exit automation through a
 * `TerminalExecutionLane`, and scores entry and exit decisions every update. The IMGUI draw
 * methods and hotkey requests all funnel into `StartContractDynamicExit` or
 * `ChangeContractStrategy`, which run protection selection first and report through
 * `ShowBingXHotkeyNotice`. The `contractStrategySubmitting`, `contractProtectionSubmitting` and
 * `contractConfigurationSubmitting` flags are shared state: they grey out buttons and keep async
 * work from overlapping. `UpdateDecisions` takes one of two paths, a scoped BINGX evaluator or a
 * per-trade evaluator fed by cached history, and both record training indicators and throttled
 * JSONL diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Builds the status label for one protection role. A conflict overrides everything else,
        /// and a missing view reads as unconfirmed. A view with a managed intent that is not yet
        /// confirmed shows that intent's own status name; a view that was only observed shows a
        /// fixed observed label.
        /// </summary>
        internal static string ContractProtectionState(CurrentPositionProtectionView current, bool conflict)
        {
            if (conflict) return "Conflicting native protections";
            if (current == null) return "Unconfirmed";
            if (current.ConfirmedProtected) return "Confirmed";
            return current.Managed == null ? "Observed / unconfirmed" : current.Managed.Status.ToString();
        }

        /// <summary>
        /// A null view makes `current?.Removed == false` false, so it yields `Set`. A view
        /// that is not removed yields `Remove` when it came from an observation, or when its
        /// managed intent cannot be set again after a gap. A removed view always yields
        /// `Set`.
        /// </summary>
        internal static PositionProtectionAction ContractProtectionAction(CurrentPositionProtectionView current) => current?.Removed == false && (current.Observation != null || current.Managed?.CanSetAfterGap != true)
            ? PositionProtectionAction.Remove : PositionProtectionAction.Set;

        /// <summary>
        /// Picks the single protection view for one position and role, and sets `conflict` when
        /// more than one independent resource claims it. Managed views are preferred. Observed
        /// views are used only when nothing is managed, or when they cannot be matched to the
        /// managed intent. Any `Conflict` flag on a view that is considered is folded into the
        /// result. An empty list returns null with no conflict.
        /// </summary>
        internal static CurrentPositionProtectionView SelectContractProtectionResource(
            IReadOnlyList<CurrentPositionProtectionView> resources,
            PositionKey target, PositionProtectionRole role, out bool conflict)
        {
            CurrentPositionProtectionView selected = null;
            conflict = false;
            foreach (var view in resources)
            {
                // First pass: managed intents only. With two managed views for the same target and
                // role, the later one is kept but `conflict` is raised.
                if (!view.Target.Equals(target) || view.Role != role || view.Managed == null) continue;
                if (selected != null) conflict = true;
                selected = view;
                conflict |= view.Conflict;
            }
            foreach (var view in resources)
            {
                // Second pass: live observations only. Removed observations are ignored, so
                // leftovers that have been cancelled never count as a conflict.
                if (!view.Target.Equals(target) || view.Role != role || view.Observation == null || view.Removed) continue;
                // An observation is treated as the exchange-side copy of the selected managed
                // intent, and skipped, in three cases. Its identity equals the one the intent
                // observed. Its native order id is non-empty and equals the intent's evidence id.
                // Or it covers the entire position while the intent is routed to the position's
                // slot.
                if (selected?.Managed != null)
                {
                    if (view.Identity?.Equals(selected.Managed.Intent.ObservedProtection?.Identity) == true ||
                        (!string.IsNullOrEmpty(view.Identity?.NativeOrderId) && view.Identity.NativeOrderId == selected.Managed.Evidence?.NativeId) ||
                        (view.Identity?.Coverage == PositionProtectionCoverage.NativeWholePosition &&
                            selected.Managed.Intent.Route == PositionProtectionRoute.NativePositionSlot)) continue;
                }
                // An observation that is not matched either becomes the selection when nothing was
                // chosen yet, or marks a conflict.
                if (selected != null) conflict = true; else selected = view;
                conflict |= view.Conflict;
            }
            return selected;
        }

        /// <summary>
        /// Removes a protection order left on a flat position. This is `async void`, so every
        /// failure has to be caught here. The shared submitting flag makes a second click while a
        /// removal is in flight a no-op.
        /// </summary>
        async void SendContractOrphanRemoval(ChartTabContext tab, TerminalExecutionLane lane,
            NativeProtectionIdentity identity)
        {
            if (contractProtectionSubmitting) return;
            contractProtectionSubmitting = true;
            try
            {
                // Each attempt gets a fresh GUID in "N" format (32 hex digits, no hyphens) as its
                // client id, so a retry is never mistaken for an earlier request.
                var plan = lane.PrepareFlatOrphanRemoval(
                    identity.Target.Context, identity.Target.Instrument,
                    Guid.NewGuid().ToString("N"), identity, ContractInputLifetime);
                if (!plan.Prepared)
                {
                    // The notice is written only while the protection panel still shows the tab
                    // that started the request. A reply that arrives after switching tabs is
                    // dropped silently.
                    if (contractProtectionTabId == tab.Id)
                        contractProtectionNotice = "Remaining protection: " + plan.Error;
                    return;
                }
                var receipt = await lane.SubmitProtectionAsync(plan.Intent);
                if (contractProtectionTabId == tab.Id)
                    contractProtectionNotice = "Remaining protection: " + receipt.Status;
                // Recovery runs only once the exchange outcome is verified either way. Unverified
                // receipts leave the intent for later reconciliation.
                if (receipt.Status == ReceiptStatus.Accepted || receipt.Status == ReceiptStatus.Rejected)
                    await lane.RecoverProtectionAsync(plan.Intent.Id);
            }
            catch (Exception exception)
            {
                if (contractProtectionTabId == tab.Id)
                    contractProtectionNotice = "Remaining protection: " + exception.Message;
            }
            finally { contractProtectionSubmitting = false; }
        }

        /// <summary>
        /// Snapshots the trade panel's float settings into a `StrategySettings`. A null `trailing`
        /// or `decay` falls back to the panel toggle. Seconds become milliseconds through `checked`
        /// casts, for example 2.5 s becomes 2500 ms, so an out-of-range value throws
        /// `OverflowException` instead of wrapping.
        /// </summary>
        StrategySettings CaptureContractStrategySettings(
            StrategyKind kind, bool manualTake, bool? trailing = null, bool? decay = null) =>
            new StrategySettings(
                kind, trailing ?? trade.trailingStopEnabled,
                (decimal)trade.trailingStopActivationPercent, (decimal)trade.trailingStopDistancePercent,
                decay ?? trade.tpDecayEnabled,
                checked((long)(trade.tpDecayAfterSeconds * 1000f)), (decimal)trade.tpDecayToPercent,
                checked((long)(trade.tpDecayDurationSeconds * 1000f)), manualTake,
                trade.chaseSettings.CommonPolicy == CommonChaseOrderPolicy.MakerOnly ? StrategyChaseExecutionPolicy.MakerOnly : StrategyChaseExecutionPolicy.NonCrossingGtc,
                (decimal)trade.chaseSettings.OffsetPercent, (decimal)trade.chaseSettings.MaxRisePercent,
                checked((long)(trade.chaseSettings.TimeoutSeconds * 1000f)), 1000L, 5000L);

        /// <summary>
        /// Hotkey entry point. It returns quietly while input is blocked, while no symbol is
        /// active, while the trade panel is missing or while a strategy submit is running. It then
        /// resolves the lane and the position to close from fresh position data, and reports any
        /// failure as a notice.
        /// </summary>
        void RequestContractDynamicExit(bool trailing)
        {
            if (ChartTradingInputBlocked || simulator?.HasActiveSymbol != true || trade == null ||
                contractStrategySubmitting) return;
            var tab = simulator.GetTabContext(simulator.SelectedSymbolIndex);
            if (!BingxRoot.TryGetContractLane(tab, out var lane, out var error))
            {
                ShowBingXHotkeyNotice(error);
                return;
            }
            try
            {
                if (!lane.TryGetPositions(tab.Instrument, out _, out var positions))
                    throw new InvalidOperationException("Fresh actual position evidence is required.");
                var target = SelectContractClosingPosition(
                    lane.Context, tab.Instrument, positions, tab.SelectedPositionSide);
                StartContractDynamicExit(tab, lane, target, trailing);
            }
            catch (Exception exception) { ShowBingXHotkeyNotice(exception.Message); }
        }

        /// <summary>
        /// Shared by the hotkeys and the panel buttons. Market evidence is captured and fed to the
        /// lane before protection is snapshotted, so the strategy starts from the same market view
        /// that the selection used. Every refusal is an exception that ends up as a notice.
        /// </summary>
        void StartContractDynamicExit(
            ChartTabContext tab, TerminalExecutionLane lane, PositionKey target, bool trailing)
        {
            try
            {
                if (!BingxRoot.TryCaptureContractStrategyMarket(tab, lane, out var evidence))
                    throw new InvalidOperationException("Fresh market evidence is required.");
                lane.ObserveStrategyMarket(evidence);
                var protections = lane.SnapshotCurrentProtection();
                var selectedTake = SelectContractProtectionResource(
                    protections, target, PositionProtectionRole.TakeProfit, out var takeConflict);
                var selectedStop = SelectContractProtectionResource(
                    protections, target, PositionProtectionRole.StopLoss, out var stopConflict);
                // A take-profit or stop-loss conflict blocks both automations, even though each
                // one uses only one of the two identities.
                if (takeConflict || stopConflict)
                    throw new InvalidOperationException("Resolve conflicting protection before starting automation.");
                // Only unfinished strategies on this exact position count as owners. With more
                // than one there is no single owner to attach a preset to.
                StrategyView[] existing = System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Where(lane.SnapshotStrategies(),
                        view => view.Target.Equals(target) &&
                            TerminalExchangeSessions.ContractStrategyUnfinished(view)));
                if (existing.Length > 1)
                    throw new InvalidOperationException(
                        "Resolve conflicting original position strategy owners before enabling a preset.");
                // Trailing cannot create a new strategy, so a position with no owner can only
                // start TP decay.
                if (existing.Length == 0 && trailing)
                    throw new InvalidOperationException(
                        "Pending: original entry take-profit policy is required before starting trailing on this position.");
                // With no owner, a new protection strategy is started with decay forced on and
                // trailing taken from the panel toggle; the stop and take identities are both
                // handed over. With one owner, only the chosen preset is enabled on it: trailing
                // passes the stop-loss identity and decay passes the take-profit identity.
                var result = existing.Length != 1
                    ? lane.StartPositionStrategy(target,
                        CaptureContractStrategySettings(StrategyKind.DynamicExit, false,
                            trailing ? (bool?)true : null, trailing ? null : (bool?)true),
                        selectedStop?.Identity, selectedTake?.Identity)
                    : lane.EnablePositionExitPreset(existing[0],
                        trailing ? StrategyExitPreset.Trailing((decimal)trade.trailingStopActivationPercent,
                            (decimal)trade.trailingStopDistancePercent) :
                            StrategyExitPreset.Decay(checked((long)(trade.tpDecayAfterSeconds * 1000f)),
                            (decimal)trade.tpDecayToPercent,
                            checked((long)(trade.tpDecayDurationSeconds * 1000f))),
                        trailing ? selectedStop?.Identity : selectedTake?.Identity);
                // The notice shows the error text, which may be empty, and the resulting phase,
                // whether or not the call succeeded.
                ShowBingXHotkeyNotice("Strategy: " + result.Error + " / " + result.View?.Phase);
            }
            catch (Exception exception) { ShowBingXHotkeyNotice(exception.Message); }
        }

        /// <summary>
        /// Draws the two start buttons on one 26-pixel row with a 6-pixel gap. They are disabled
        /// while any strategy, protection or configuration submit is in flight. `GUI.enabled` is
        /// restored afterwards so later controls are not greyed out.
        /// </summary>
        void DrawContractStrategyStart(ChartTabContext tab, TerminalExecutionLane lane,
            PositionKey target, ref float y)
        {
            bool oldEnabled = GUI.enabled;
            GUI.enabled = oldEnabled && !contractStrategySubmitting && !contractProtectionSubmitting &&
                !contractConfigurationSubmitting;
            if (GUI.Button(new Rect(0f, y, 204f, 26f), "F8 / Start trailing", panel))
                StartContractDynamicExit(tab, lane, target, trailing: true);
            if (GUI.Button(new Rect(210f, y, 204f, 26f), "F10 / Start TP decay", panel))
                StartContractDynamicExit(tab, lane, target, trailing: false);
            GUI.enabled = oldEnabled;
            y += 32f;
        }

        /// <summary>
        /// Lists every strategy on the tab's instrument, for either side, as a 48-pixel wrapped
        /// label followed by a button row. The list is rebuilt from a fresh snapshot every IMGUI
        /// pass.
        /// </summary>
        void DrawContractStrategyList(ChartTabContext tab, TerminalExecutionLane lane, ref float y)
        {
            foreach (var view in lane.SnapshotStrategies())
            {
                if (!view.Target.Instrument.Equals(tab.Instrument)) continue;
                GUI.Label(new Rect(0f, y, 414f, 48f),
                    view.Record.Registration.Settings.Kind + " / " + view.Target.Side + " / " +
                    view.Phase + "\n" + view.Reason, new GUIStyle(muted) { wordWrap = true });
                y += 48f;
                bool oldEnabled = GUI.enabled;
                // Stop is offered only for unfinished strategies. Resume is offered only in the
                // `Unknown` phase. Both are disabled during any strategy submit.
                GUI.enabled = oldEnabled && !contractStrategySubmitting &&
                    TerminalExchangeSessions.ContractStrategyUnfinished(view);
                if (GUI.Button(new Rect(0f, y, 204f, 26f), "Stop automation", panel))
                    ChangeContractStrategy(tab, lane, view, false);
                GUI.enabled = oldEnabled && !contractStrategySubmitting &&
                    view.Phase == StrategyPhase.Unknown;
                if (GUI.Button(new Rect(210f, y, 204f, 26f), "Review & resume", panel))
                    ChangeContractStrategy(tab, lane, view, true);
                GUI.enabled = oldEnabled;
                y += 32f;
            }
        }

        /// <summary>
        /// Unlike the start path, this waits for an earlier strategy submit to finish, yielding one
        /// frame at a time, instead of dropping the click. The flag is then taken again before any
        /// awaited work.
        /// </summary>
        async void ChangeContractStrategy(ChartTabContext tab, TerminalExecutionLane lane,
            StrategyView view, bool resume)
        {
            while (contractStrategySubmitting) await System.Threading.Tasks.Task.Yield();
            contractStrategySubmitting = true;
            try
            {
                StrategyStepResult result;
                if (!resume) result = await lane.StopStrategyAsync(view);
                else
                {
                    // Resuming first needs fresh market evidence and the strategy's recovery
                    // review, so the resume acts on a recovered view and a possibly live earlier
                    // attempt is never duplicated.
                    if (!BingxRoot.TryCaptureContractStrategyMarket(tab, lane, out var evidence))
                        throw new InvalidOperationException("Fresh market evidence is required.");
                    lane.ObserveStrategyMarket(evidence);
                    await lane.RecoverStrategyAsync(view);
                    result = lane.ResumeStrategy(view);
                }
                ShowBingXHotkeyNotice((resume ? "Resume" : "Stop") + ": " + result.Error + " / " + result.View?.Phase);
            }
            catch (Exception exception)
            {
                ShowBingXHotkeyNotice((resume ? "Resume" : "Stop") + " unavailable: " + exception.Message);
            }
            finally { contractStrategySubmitting = false; }
        }

        /// <summary>
        /// Reads the selected tab's account for exit scoring. It returns false, with every output
        /// zeroed, when there is no tab or root or the read fails. `fresh` is also cleared when the
        /// root's active context differs from the snapshot's context, or when the connection is no
        /// longer in the registry, in which case `generation` stays 0.
        /// </summary>
        bool ReadDecisionAccount(out TabAccountView view, out bool fresh,
            out long generation, out long binding)
        {
            view = null; fresh = false; generation = binding = 0L;
            var tab = simulator.GetTabContext(simulator.SelectedSymbolIndex);
            var root = BingxRoot;
            if (tab == null || root == null || !root.TryReadTabAccount(tab, out view, out fresh)) return false;
            binding = tab.TradingRevision;
            if (!root.BingXContext.HasValue || !root.BingXContext.Value.Equals(view.Snapshot.Context))
                fresh = false;
            if (root.Registry.TryGet(view.Snapshot.Context.Connection, out var session)) generation = session.Generation;
            else fresh = false;
            return true;
        }

        /// <summary>
        /// Draws one labelled numeric field. Raw text is kept per name in `decisionFieldText`, so a
        /// half-typed entry such as "1." survives between frames. The initial text uses "0.#####",
        /// so 0.123456 shows as "0.12346". A comma is read as a decimal point, so "1,5" parses to
        /// 1.5. Unparseable or non-finite input leaves `value` unchanged and sets
        /// `decisionFieldError`.
        /// </summary>
        void DecisionNumber(float width, ref float y, string name, ref double value)
        {
            if (!decisionFieldText.TryGetValue(name, out var text))
                text = value.ToString("0.#####", CultureInfo.InvariantCulture);
            GUI.Label(new Rect(0f, y, width - 118f, 22f), name, label);
            text = TerminalTextInput.TextField(new Rect(width - 108f, y, 100f, 22f), text);
            decisionFieldText[name] = text;
            if (double.TryParse(text.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                && DecisionSettings.Finite(parsed)) value = parsed;
            else decisionFieldError = "Enter a valid number: " + name;
            y += 28f;
        }

        /// <summary>
        /// Draws one field per weight, keyed as "group · name". `names` must be at least as long as
        /// `weights`. The "sum = 1" text is only a label; nothing here normalises the weights.
        /// </summary>
        void DecisionWeights(float width, ref float y, string name, string[] names, double[] weights)
        {
            GUI.Label(new Rect(0f, y, width, 22f), name + " (sum = 1)", header);
            y += 28f;
            for (int i = 0; i < weights.Length; i++) DecisionNumber(width, ref y, name + " · " + names[i], ref weights[i]);
            y += 8f;
        }

        /// <summary>
        /// Runs the decision scorers each update and does nothing while classic indicators are
        /// shown or scoring is disabled. BINGX instruments go through the scoped entry and exit
        /// evaluators and return early. Every other instrument resets the scoped exit state and
        /// scores the panel's active trades against cached history. Both paths record training data
        /// only for current snapshots, and log at most once per second unless the logged state
        /// changes.
        /// </summary>
        void UpdateDecisions(long now, bool truncated)
        {
            var settings = DecisionRuntime.Settings;
            if (ClassicIndicatorsVisible || !settings.Enabled) return;
            if (simulator.CurrentInstrument.Venue.Exchange == "BINGX")
            {
                var key = simulator.CurrentInstrument;
                int session = simulator.GetChartSessionId(key);
                // The cost reserve falls back to 0.15 when the trade panel or its risk settings
                // are missing.
                double active = trade != null && trade.riskSizingSettings != null ? trade.riskSizingSettings.CostReservePercent : 0.15;
                bingxEntryDecision = scopedEntry.Evaluate(key, session, now, dumpV3Snapshot, dumpV3Trades,
                    DecisionRuntime.History, DecisionRuntime.Policy, settings, active, !truncated && dumpV3TradesComplete);
                // The boolean result is ignored. On failure `account` is null and `fresh` is
                // false, and the exit evaluator receives them as they are.
                ReadDecisionAccount(out var account, out var fresh, out var generation, out var binding);
                bingxExitDecision = scopedExit.Evaluate(key, session, now, account, fresh, generation, binding,
                    dumpV3Snapshot, dumpV3Trades, bingxEntryDecision.Snapshot.history, settings, active,
                    !truncated && dumpV3TradesComplete);
                // An open position switches the recorded and logged snapshot from entry to exit,
                // and the mode label to "Real".
                bool realMode = bingxExitDecision.HasPosition;
                var metricSnapshot = realMode ? bingxExitDecision.Snapshot : bingxEntryDecision.Snapshot;
                if (realMode ? bingxExitDecision.IsCurrent(key, session, now, account, fresh, generation, binding)
                    : bingxEntryDecision.IsCurrent(key, session, now))
                    RecordTrainingDecision(key, session, now, metricSnapshot, realMode ? "Real" : "LIVE", bingxExitDecision);
                var log = new ScopedDecisionLog
                {
                    exchange = key.Venue.Exchange, environment = (int)key.Venue.Environment,
                    market = key.MarketType, symbol = key.Symbol, chartSessionId = session,
                    account = account?.Snapshot.Context.Connection.ProfileId, mode = account?.Snapshot.Context.Mode.ToString() ?? "LIVE",
                    positionId = bingxExitDecision.ExchangePositionId, policy = DecisionRuntime.Policy,
                    targetBasis = bingxExitDecision.TargetBasis, extremaBasis = bingxExitDecision.ExtremaBasis,
                    observedAt = now, observedFrom = bingxExitDecision.ObservedFrom, accountRevision = bingxExitDecision.AccountRevision,
                    connectionGeneration = generation, bindingRevision = binding, decision = metricSnapshot
                };
                decisionDebugText = JsonUtility.ToJson(log, true);
                // The state key includes account, connection generation, binding and position.
                // Switching any of these forces a log line immediately instead of waiting for the
                // one-second throttle.
                string logState = key + "|" + session + "|" + log.account + "|" + generation + "|" + binding + "|"
                    + log.positionId + "|" + metricSnapshot.mode + "|" + metricSnapshot.status + "|" + metricSnapshot.confidenceStatus;
                if (Time.unscaledTime >= nextDecisionLog || logState != lastDecisionState)
                {
                    nextDecisionLog = Time.unscaledTime + 1f;
                    lastDecisionState = logState;
                    TelemetrySessionManager.PrepareSession();
                    if (!TelemetryAsyncWriter.TryEnqueue(System.IO.Path.Combine(
                        TelemetrySessionManager.DiagnosticsDirectory,
                        realMode ? "decision_exit_scoped_v2.jsonl" : "decision_entry_scoped_v2.jsonl"),
                        JsonUtility.ToJson(log)))
                        ChartTelemetry.LogThrottled("decision_log_dropped", key.Symbol, "writer-full", 1f);
                }
                return;
            }
            scopedExit.Reset();
            bingxExitDecision = null;

            string symbol = simulator.CurrentSymbol;
            string policy = DecisionRuntime.Policy;
            // History is re-evaluated at most once a second, or at once when the symbol or policy
            // changes, and the result is reused in between.
            if (Time.unscaledTime >= nextDecisionHistory || decisionHistorySymbol != symbol || decisionHistoryPolicy != policy)
            {
                nextDecisionHistory = Time.unscaledTime + 1f;
                decisionHistorySymbol = symbol; decisionHistoryPolicy = policy;
                // The scam metric counts only when it has data and is not a fallback estimate.
                // Otherwise the history gets 50 and a dump count of 0. An invalid dump snapshot
                // passes depth 0 and velocity -1.
                bool metricValid = cachedScamMetric.HasData && !cachedScamMetric.IsFallback;
                decisionHistory = DecisionRuntime.History.Evaluate(
                    DecisionRuntime.LiveScope(LegacyBybitMarket.Instrument(symbol)), now, policy,
                    dumpV3Snapshot.valid ? dumpV3Snapshot.depth : 0.0,
                    dumpV3Snapshot.valid ? dumpV3Snapshot.velocity : -1.0,
                    settings, metricValid ? 100f - cachedScamMetric.ScamProbabilityPercent : 50f, metricValid ? cachedScamMetric.DumpCount : 0);
            }
            double reserve = trade != null && trade.riskSizingSettings != null ? trade.riskSizingSettings.CostReservePercent : .15;
            // A truncated trade feed is replaced by an empty list, so no trade-based score is
            // built from partial data.
            IReadOnlyList<DumpIndicatorsV3.Trade> trades = truncated ? Array.Empty<DumpIndicatorsV3.Trade>() : dumpV3Trades;
            DecisionIndicators.Snapshot best = null;
            string mode = "LIVE";
            if (trade != null)
            {
                foreach (var active in trade.ActiveTrades)
                {
                    long opened = new DateTimeOffset(active.OpenedAt).ToUnixTimeMilliseconds();
                    // The position key combines symbol, trade id, open time in Unix milliseconds
                    // and the real flag, for example "ABCUSDT|7|1700000000000|True".
                    string positionKey = active.Symbol + "|" + active.Id + "|" + opened + "|" + active.IsReal;
                    var position = new DecisionIndicators.Position(positionKey, opened, active.IsLong, active.EntryPrice,
                        active.InitialTakeProfitPrice, active.BestPrice);
                    var result = decisions.Evaluate(symbol, now, dumpV3Snapshot, trades, decisionHistory, settings, reserve, position);
                    // The first result seeds `best`. After that, an invalid result displaces a
                    // valid one, and between results of equal validity the higher exit pressure
                    // wins. The mode follows the chosen trade.
                    if (best == null || (!result.valid && best.valid) || (result.valid == best.valid && result.exitPressure > best.exitPressure))
                    {
                        best = result;
                        mode = active.IsReal ? "Real" : "Emulation";
                    }
                }
            }
            // With no active trades, an entry-only snapshot without a position is scored.
            decisionSnapshot = best ?? decisions.Evaluate(symbol, now, dumpV3Snapshot, trades, decisionHistory, settings, reserve);
            // Training data is recorded only for a snapshot of the current symbol that is not in
            // the future and is under 1600 ms old. Observed at 10000 with now at 11500 is
            // recorded; with now at 11600 it is not.
            if (decisionSnapshot.symbol == symbol && decisionSnapshot.observedAt <= now &&
                now - decisionSnapshot.observedAt < 1600L)
                RecordTrainingDecision(simulator.CurrentInstrument,
                    simulator.GetChartSessionId(simulator.CurrentInstrument), now, decisionSnapshot, mode, null);
            string snapshotState = decisionSnapshot.symbol + "|" + decisionSnapshot.positionKey + "|" + decisionSnapshot.mode + "|" + decisionSnapshot.status + "|" + decisionSnapshot.confidenceStatus;
            if (Time.unscaledTime >= nextDecisionLog || snapshotState != lastDecisionState )
            {
                nextDecisionLog = Time.unscaledTime + 1f;
                lastDecisionState = snapshotState;
                decisionDebugText = JsonUtility.ToJson(decisionSnapshot, true);
                // The diagnostics path is built once and cached, after the telemetry session has
                // been prepared.
                if (decisionLogPath == null)
                {
                    TelemetrySessionManager.PrepareSession();
                    decisionLogPath = System.IO.Path.Combine(TelemetrySessionManager.DiagnosticsDirectory, "decision_indicators_v1.jsonl");
                }
                if (!TelemetryAsyncWriter.TryEnqueue(decisionLogPath, JsonUtility.ToJson(decisionSnapshot)))
                    ChartTelemetry.LogThrottled("decision_log_dropped", symbol, "writer-full", 1f);
                var scopedKey = simulator.CurrentInstrument;
                var scoped = new ScopedDecisionLog
                {
                    exchange = scopedKey.Venue.Exchange, environment = (int)scopedKey.Venue.Environment,
                    market = scopedKey.MarketType, symbol = scopedKey.Symbol,
                    chartSessionId = simulator.GetChartSessionId(scopedKey), source = "bybit-cache-v2",
                    policy = policy, observedAt = now, mode = mode, decision = decisionSnapshot
                };
                string scopedPath = System.IO.Path.Combine(TelemetrySessionManager.DiagnosticsDirectory,
                    "decision_scoped_v2.jsonl");
                // The scoped copy is written under the same freshness rule used for training,
                // while the legacy log line above is always written. A full writer queue drops the
                // line and logs a throttled warning instead of blocking.
                if (decisionSnapshot.symbol == symbol && decisionSnapshot.observedAt <= now &&
                    now - decisionSnapshot.observedAt < 1600L &&
                    !TelemetryAsyncWriter.TryEnqueue(scopedPath, JsonUtility.ToJson(scoped)))
                    ChartTelemetry.LogThrottled("decision_log_dropped", symbol, "writer-full", 1f);
            }
        }

        /// <summary>
        /// Fills a version-2 training record with instrument identity, timing and score. Account
        /// and position fields stay unset and are filled by the caller when they apply.
        /// </summary>
        static TrainingIndicator MakeTrainingIndicator(InstrumentKey key, int session, long now,
            long observed, string kind, float score, string status, string mode, bool partial)
            => new TrainingIndicator
        {
            Version = 2,
            Exchange = key.Venue.Exchange, Environment = (int)key.Venue.Environment,
            Market = key.MarketType, Symbol = key.Symbol, ChartSessionId = session,
            TimeMs = now, ObservedAt = observed, Kind = kind, Score = score, Status = status,
            Mode = mode, Source = "terminal-indicators-v2", Partial = partial
        };

        /// <summary>
        /// Emits two records per snapshot: an ENTRY or EXIT score, chosen by whether the snapshot
        /// mode is "POSITION", and a CONFIDENCE score. Both carry the same partial flag and account
        /// fields.
        /// </summary>
        static void RecordTrainingDecision(InstrumentKey key, int session, long now,
            DecisionIndicators.Snapshot snapshot, string mode,
            ScopedExitIndicators.Result position)
        {
            string kind = snapshot.mode == "POSITION" ? "EXIT" : "ENTRY";
            var entry = MakeTrainingIndicator(key, session, now, snapshot.observedAt, kind,
                (float)(kind == "EXIT" ? snapshot.exitPressure : snapshot.entryScore), snapshot.status,
                mode, !snapshot.valid || (kind == "EXIT" && !snapshot.positionMetricsComplete));
            // Account, position and revision fields are attached only to exits that come with a
            // scoped position result, so the legacy path, which passes null, leaves them empty.
            if (kind == "EXIT" && position != null)
            {
                entry.Account = position.Context?.Connection.ProfileId;
                entry.PositionId = position.ExchangePositionId;
                entry.AccountRevision = position.AccountRevision;
                entry.ConnectionGeneration = position.Generation;
                entry.BindingRevision = position.BindingRevision;
            }
            TrainingRecorder.ObserveIndicator(key, entry);
            var confidence = MakeTrainingIndicator(key, session, now, snapshot.observedAt, "CONFIDENCE",
                (float)snapshot.displayedConfidence, snapshot.confidenceStatus, mode, entry.Partial);
            confidence.Account = entry.Account; confidence.PositionId = entry.PositionId;
            confidence.AccountRevision = entry.AccountRevision; confidence.ConnectionGeneration = entry.ConnectionGeneration;
            confidence.BindingRevision = entry.BindingRevision;
            TrainingRecorder.ObserveIndicator(key, confidence);
        }

        /// <summary>
        /// Maps status words to display colours in bands from strong green to red. Unknown or empty
        /// statuses get a neutral grey.
        /// </summary>
        static Color DecisionColor(string status)
        {
            switch (status)
            {
                case "STRONG":
                case "HOLD STRONG": return new Color(.00f, .90f, .35f);
                case "GOOD":
                case "HIGH":
                case "HOLD": return new Color(.25f, .80f, .40f);
                case "WATCH":
                case "TAKE PROFIT": return new Color(.05f, .70f, 1.00f);
                case "LATE": return new Color(1.00f, .70f, .10f);
                case "LOW":
                case "NO EDGE":
                case "EXIT": return new Color(1.00f, .35f, .05f);
                case "VERY LOW":
                case "RISKY":
                case "REVERSAL": return new Color(1.00f, .20f, .25f);
                default: return new Color(.60f, .67f, .70f);
            }
        }
    }
}
