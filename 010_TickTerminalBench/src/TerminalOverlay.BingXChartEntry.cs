/*
 * Submits an entry placed on a chart and follows it through to a result. HandleSubmitPressed sets
 * up feedback for the trader, then starts the entry through ExecuteBingXTradeAsync. It races that
 * work against a limit-acceptance signal, and always releases the placement, the progress
 * subscription and the in-flight flag. ExecuteBingXTradeAsync checks that real execution is
 * selected and that the chart's account matches the connected context. It then binds the account,
 * picks a position side and an optional smart stop, prepares a chase or plain entry, enables
 * trading if needed and submits it, recording trace stages and latency as it goes.
 */
using System;
using System.Threading.Tasks;
using Lynx.Trading;
using TickTerminalBench.BingX;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Being async void, this method turns every exception it catches into a notice or a
        /// market-entry state rather than rethrowing it.
        /// </summary>
        private async void HandleSubmitPressed(
            ChartTabContext tab,
            bool chase,
            decimal? limitPrice,
            bool smartStop,
            A02LatencyTelemetry latency)
        {
            var root = this.BingxRoot;
            // A limit presentation is only opened for a non-chase limit whose live context accepts
            // the instrument; in every other case it stays null, and that null is what
            // EndLimitPlacement receives in the finally block.
            LimitOrderPresentation acceptance = !chase && limitPrice.HasValue
                    && root?.BingXContext is { } livePrivateContext && livePrivateContext.Accepts(tab.Instrument)
                ? root.BeginLimitPlacement(livePrivateContext, tab.Instrument, limitPrice.Value, LimitDisplayState.Sending)
                : null;
            var originalSession = root?.MarketSession;
            // Used both as the session's progress subscriber and, later, to report a failed market
            // result; a null fill gives a null quantity and zero price and commission.
            void OnProgress(string outcome, BingXMarketFill fill)
            {
                marketEntrySymbol = tab.Instrument.Symbol;
                marketEntryState = MarketEntryFeedback.Format(
                    outcome, fill == null ? null : (int?)fill.FilledQuantity, fill?.AverageFillPrice ?? 0,
                    fill?.Commission ?? 0, fill?.RawOrderState, fill?.RawExecutionType);
            }
            // Only plain market entries subscribe. The session is captured once, so the finally
            // block unsubscribes from the same session even if the root's session changes
            // meanwhile.
            if (!limitPrice.HasValue && !chase && originalSession != null)
                originalSession.MarketProgress += OnProgress;
            if (!limitPrice.HasValue && !chase) { marketEntrySymbol = tab.Instrument.Symbol;
                marketEntryState = MarketEntryFeedback.Format("Sending", null, 0, 0, null); }
            ShowBingXHotkeyNotice($"BingX {tab.Instrument.Symbol}: {(limitPrice.HasValue || chase ? "checking entry..." : "Sending…")}");
            try
            {
                // TrySetResult lets the acceptance callback fire more than once without throwing.
                var onAcceptance = new TaskCompletionSource<LimitOrderPresentation>();
                var running = ExecuteBingXTradeAsync(
                    tab,
                    limitPrice,
                    smartStop,
                    chase,
                    accepted => onAcceptance.TrySetResult(accepted),
                    latency);
                // If acceptance wins the race, the method returns early and hands the
                // still-running entry to ObserveChartEntryCompletion. The finally block still runs
                // at once, clearing chartEntryInFlight while the entry goes on.
                var first = await Task.WhenAny(running, onAcceptance.Task);
                if (first == onAcceptance.Task)
                {
                    ShowBingXHotkeyNotice($"BingX {tab.Instrument.Symbol}: limit accepted by exchange.");
                    ObserveChartEntryCompletion(running, tab.Instrument.Symbol);
                    return;
                }
                // Awaiting here rethrows any failure from the entry into the catch below.
                var result = await running;
                // A successful market entry adds nothing here, so marketEntryState keeps whatever
                // the progress events wrote. A failed one maps Rejected to "Rejected" and any
                // other outcome to "Unknown".
                if (limitPrice.HasValue || chase)
                    ShowBingXHotkeyNotice(
                        $"BingX {tab.Instrument.Symbol}: {result.Outcome} · {result.Message}");
                else if (result.Outcome != TradingCommandOutcome.Confirmed)
                    OnProgress(
                        result.Outcome == TradingCommandOutcome.Rejected ? "Rejected" : "Unknown",
                        null);
            }
            catch (Exception exception)
            {
                // InvalidOperationException and ArgumentException are shown with their own
                // message. For a market entry they read as NotSent when the session has no Pending
                // order, otherwise as Unknown; any other exception is always Unknown.
                if (!limitPrice.HasValue && !chase)
                {
                    marketEntrySymbol = tab.Instrument.Symbol;
                    marketEntryState = MarketEntryFeedback.Format(
                        exception is InvalidOperationException || exception is ArgumentException
                            ? (originalSession?.Pending == null ? "NotSent" : "Unknown")
                            : "Unknown",
                        null, 0, 0,
                        exception is InvalidOperationException || exception is ArgumentException
                            ? exception.Message : "Review the original account; do not resend.");
                    ShowBingXHotkeyNotice(marketEntryState);
                }
                else
                    ShowBingXHotkeyNotice(exception is InvalidOperationException
                        || exception is ArgumentException
                            ? exception.Message
                            : "Entry outcome requires review of the original account.");
            }
            finally
            {
                // Cleanup runs on every path, including the early return on acceptance.
                if (originalSession != null)
                    originalSession.MarketProgress -= OnProgress;
                latency?.InputReturned();
                root?.EndLimitPlacement(acceptance);
                chartEntryInFlight = false;
            }
        }
        private async Task<TradingCommandResult> ExecuteBingXTradeAsync(
            ChartTabContext tab,
            decimal? limitPrice,
            bool smartStop,
            bool chase,
            Action<LimitOrderPresentation> onAccepted,
            A02LatencyTelemetry latency)
        {
            // The trace name is picked in priority order: chase, then limit, then smart market,
            // then plain market. The using statement closes the trace on every exit.
            using var commandTrace = new OrderCommandTrace(
                chase ? "A03_chase_input" : (limitPrice.HasValue ? "A02_limit_input" : (smartStop ? "A01_market_smart_input" : "A01_market_input")),
                tab?.Instrument.Symbol ?? "");
            OrderCommandTrace.Note("route", "venue=BINGX");
            // These guards throw before any account binding or submission takes place.
            if (this.trade == null || !this.trade.RealExecutionSelected)
                throw new InvalidOperationException("Real execution is not selected.");
            var bingx = this.BingxRoot;
            if (bingx == null || !bingx.BingXContext.HasValue
                || tab == null || !bingx.BingXContext.Value.Accepts(tab.Instrument))
                throw new InvalidOperationException(
                    "Connect the BingX account matching this chart's environment.");
            if (tab.Trading.HasValue && !tab.Trading.Value.Equals(bingx.BingXContext.Value))
                throw new InvalidOperationException(
                    "Chart is bound to another account. Review the binding.");
            // Market entries capture input and bind the cached tab without waiting, while limit
            // and chase entries await account resolution.
            if (!limitPrice.HasValue && !chase)
                bingx.CaptureMarketInput();
            OrderCommandTrace.StagePoint("S01", "original_tab_captured");
            using (OrderCommandTrace.MeasureStage("S02"))
            {
                if (limitPrice.HasValue || chase)
                    await bingx.ResolveTabAccountAsync(tab);
                else
                    bingx.BindCachedMarketTab(tab);
            }
            OrderCommandTrace.Note("account_bound", "venue=BINGX");
            OrderCommandTrace.StageBegin("S03");
            // In hedge mode with no side chosen, Long is used and written back to the tab. In
            // one-way mode the side is always Long.
            var side = bingx.BingXHedgeMode
                ? (tab.SelectedPositionSide ?? PositionSide.Long)
                : PositionSide.Long;
            if (bingx.BingXHedgeMode && !tab.SelectedPositionSide.HasValue)
                tab.SelectPositionSide(side);
            var smart = smartStop ? CaptureTabSmartStop(tab, side == PositionSide.Long) : null;
            // A requested smart stop that cannot be captured aborts the entry rather than sending
            // it without a stop.
            if (smartStop && smart == null)
                throw new InvalidOperationException("Smart SL is unavailable for this chart. Inspect its data or use Alt+D for a standard stop.");
            // Chase turns trading on before preparation; other entries turn it on only after
            // preparation, further down.
            if (chase && !bingx.BingXTradingEnabled
                && !bingx.TrySetBingXTrading(tab.Trading.Value, true, out var tradingMessage))
                throw new InvalidOperationException(tradingMessage);
            OrderCommandTrace.StageEnd("S03", "entry_settings_captured");
            // Stop-loss percent: chase always uses limitStopLossPercent. A plain entry uses it
            // only when a limit price is given, for example a limit at 100 uses the limit percent
            // and a market entry uses defaultStopLossPercent.
            var prepared = chase
                ? await bingx.PrepareTabChaseAsync(
                    tab,
                    (decimal)trade.defaultOrderMarginUsd,
                    trade.defaultLeverage,
                    (decimal)trade.limitStopLossPercent,
                    (decimal)trade.defaultTakeProfitPercent,
                    trade.chaseSettings,
                    smart,
                    BingXEntryPreset)
                : await bingx.PrepareTabExecutionEntryAsync(
                    tab,
                    side == PositionSide.Long,
                    (decimal)trade.defaultOrderMarginUsd,
                    trade.defaultLeverage,
                    (decimal)(limitPrice.HasValue
                        ? trade.limitStopLossPercent
                        : trade.defaultStopLossPercent),
                    (decimal)trade.defaultTakeProfitPercent,
                    limitPrice, smart, BingXEntryPreset);
            // Preparation awaits, so the execution mode is checked again before anything is sent.
            if (!trade.RealExecutionSelected)
                throw new InvalidOperationException("Execution mode changed during entry preparation.");
            OrderCommandTrace.Note("entry_prepared", "venue=BINGX type=" + (limitPrice.HasValue ? "LIMIT" : "MARKET"));
            if (!bingx.BingXTradingEnabled
                && !bingx.TrySetBingXTrading(tab.Trading.Value, true, out var message))
                throw new InvalidOperationException(message);
            // Latency is keyed by the client id taken from the prepared intent, and is registered
            // before the hand-off mark.
            latency?.Registered("BingX:" + BingXExecutionAdapter.ClientId(prepared.Command.Intent));
            latency?.HandOff();
            try
            {
                var result = await bingx.SubmitTabEntryAsync(
                    tab, prepared, accepted => onAccepted?.Invoke(accepted));
                latency?.RequestReturned(result.Outcome == TradingCommandOutcome.Confirmed);
                OrderCommandTrace.Note("entry_result", "venue=BINGX outcome=" + result.Outcome);
                return result;
            }
            catch
            {
                // Marks the request as returned unsuccessfully, then rethrows so the caller still
                // sees the failure.
                latency?.RequestReturned(false);
                throw;
            }
        }
    }
}
