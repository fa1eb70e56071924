/*
 * Drives one hotkey drill against the live training session. Each frame it suspends or resumes the
 * drill, lets the drill ask for the paper position to be reset, and turns keyboard shortcuts and
 * depth double-clicks into drill actions. Every action passes the drill's own gate, then an
 * eligibility check on a state snapshot. It is then sent to the trade simulator and counts only if
 * a second snapshot shows the expected change. HandleKeyboard runs Tick itself, so Suspended is
 * current before input is read; HandleDepth reads whatever Suspended value the latest Tick left.
 */
using System;
using System.Linq;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class HotkeyDrillSession
    {
        public readonly HotkeyDrill Lesson;
        private readonly TrainingSession session;
        /// <summary>
        /// Double-click tracking: a lastClickTime of negative infinity means no first click is
        /// pending, because the time difference is then infinite and never within the window.
        /// </summary>
        private Vector3 lastClickPosition;
        /// <summary>
        /// The prompt the click tracking belongs to; once the drill moves to another prompt, any
        /// pending first click is dropped.
        /// </summary>
        private HotkeyAction? clickPrompt;
        private float lastClickTime = float.NegativeInfinity;

        public HotkeyDrillSession(TrainingSession session, HotkeyMode mode, int seed, HotkeyScenario scenario = HotkeyScenario.Mixed)
        {
            this.session = session;
            Lesson = new HotkeyDrill(mode, seed, scenario);
        }

        public bool Suspended { get; private set; }

        public void Tick(bool modal)
        {
            // Suspended is true whenever a modal is open, the window lacks focus, or the session
            // is starting, paused or finished. The drill still receives Tick with the flag, so it
            // always hears about suspension.
            Suspended = modal || !Application.isFocused || session.Starting || session.Timeline.Paused || session.Timeline.Finished;
            double now = Time.realtimeSinceStartupAsDouble;
            if (!Suspended)
            {
                // The drill may ask for a starting state before its next prompt. Pending limits
                // are always cancelled first; then the position is either closed or a market
                // position is opened with the same arguments the standard market hotkey uses.
                HotkeyPreparation preparation = Lesson.Preparation(Snapshot(), now);
                if (preparation != HotkeyPreparation.None)
                {
                    session.Trade.CancelAllLimits(false);
                    if (preparation == HotkeyPreparation.ClearPosition)
                    {
                        session.Trade.ClosePosition();
                    }
                    else
                    {
                        session.Trade.OpenMarket(true, false, true);
                    }
                }
            }
            // A fresh snapshot is taken here so the drill sees the state after any preparation
            // above, not the one from before it.
            Lesson.Tick(Snapshot(), now, Suspended);
        }

        /// <summary>
        /// Reduces the simulator to the counts of positions and pending limits, plus whether any
        /// position has a half-close quantity, a trailing exit or a decay exit. Execute and the
        /// drill both compare these values.
        /// </summary>
        public HotkeyTradeState Snapshot()
        {
            TradeStateSimulator trade = session.Trade;
            return new HotkeyTradeState(
                trade.ActiveTrades.Count,
                trade.PendingLimits.Count,
                trade.ActiveTrades.Any(p => p.HalfCloseQty > 0f),
                trade.ActiveTrades.Any(p => p.TrailingHotKey),
                trade.ActiveTrades.Any(p => p.DecayHotKey));
        }

        public void HandleKeyboard(bool modal)
        {
            Tick(modal);
            if (Suspended || Lesson.Finished)
            {
                return;
            }
            // Each modifier accepts either side of the keyboard. Combinations are exact, so
            // Alt+Shift+A matches no branch and falls through to the wrong-input check below.
            bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            HotkeyAction? action = null;
            if (alt && !control && !shift)
            {
                if (Input.GetKeyDown(KeyCode.A))
                {
                    action = HotkeyAction.MarketSmart;
                }
                else if (Input.GetKeyDown(KeyCode.D))
                {
                    action = HotkeyAction.MarketStandard;
                }
                else if (Input.GetKeyDown(KeyCode.Alpha1))
                {
                    action = HotkeyAction.ChaseSmart;
                }
                else if (Input.GetKeyDown(KeyCode.Alpha3))
                {
                    action = HotkeyAction.ChaseStandard;
                }
                else if (Input.GetKeyDown(KeyCode.X))
                {
                    action = HotkeyAction.CloseMarket;
                }
                else if (Input.GetKeyDown(KeyCode.Z))
                {
                    action = HotkeyAction.CloseLimit;
                }
            }
            else if (control && !alt && !shift && Input.GetKeyDown(KeyCode.C))
            {
                action = HotkeyAction.CancelLimits;
            }
            else if (!control && !alt && !shift)
            {
                // Close commands have two bindings each: Alt+X and F1 both close at market, and
                // Alt+Z and F3 both close with a limit.
                if (Input.GetKeyDown(KeyCode.F1))
                {
                    action = HotkeyAction.CloseMarket;
                }
                else if (Input.GetKeyDown(KeyCode.F3))
                {
                    action = HotkeyAction.CloseLimit;
                }
                else if (Input.GetKeyDown(KeyCode.F5))
                {
                    action = HotkeyAction.HalfLimit;
                }
                else if (Input.GetKeyDown(KeyCode.F8))
                {
                    action = HotkeyAction.Trailing;
                }
                else if (Input.GetKeyDown(KeyCode.F10))
                {
                    action = HotkeyAction.Decay;
                }
            }
            if (action.HasValue)
            {
                Execute(action.Value);
                return;
            }
            // Space only recenters the chart and is never scored as an answer or a mistake.
            if (Input.GetKeyDown(KeyCode.Space) && !alt && !control && !shift)
            {
                session.Chart.ReturnToLiveEdge();
                return;
            }
            // Any other key press counts as a mistake. Mouse buttons and the modifier keys
            // themselves are excluded, so pressing Alt before A, or clicking the depth view, is
            // not penalized.
            if (Input.anyKeyDown
                && !Input.GetMouseButtonDown(0) && !Input.GetMouseButtonDown(1) && !Input.GetMouseButtonDown(2)
                && !Input.GetKeyDown(KeyCode.LeftAlt) && !Input.GetKeyDown(KeyCode.RightAlt)
                && !Input.GetKeyDown(KeyCode.LeftControl) && !Input.GetKeyDown(KeyCode.RightControl)
                && !Input.GetKeyDown(KeyCode.LeftShift) && !Input.GetKeyDown(KeyCode.RightShift))
            {
                Lesson.WrongInput(Time.realtimeSinceStartupAsDouble);
            }
        }

        public void HandleDepth(TickChartRenderer chart, bool inDepth)
        {
            // A new prompt, a hidden prompt, or a suspended or finished drill discards any pending
            // first click and records the current prompt. As a result, the frame in which a prompt
            // first appears never counts a click.
            if (Suspended || Lesson.Finished || !Lesson.PromptVisible || Lesson.Current != clickPrompt)
            {
                lastClickTime = float.NegativeInfinity;
                clickPrompt = Lesson.Current;
                return;
            }
            if (!Input.GetMouseButtonDown(0))
            {
                return;
            }
            // A click outside the depth view, or with Alt or Shift held, cancels the pending first
            // click; Control is not checked here.
            if (!inDepth || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                lastClickTime = float.NegativeInfinity;
                return;
            }
            // Two clicks count as a double click when they fall within 0.32 s and 18 pixels of
            // each other. A click at 1.00 s followed by one at 1.25 s and 10 px away qualifies;
            // one at 1.40 s instead becomes a new first click.
            bool doubleClick = Time.unscaledTime - lastClickTime <= 0.32f && Vector3.Distance(Input.mousePosition, lastClickPosition) <= 18f;
            lastClickTime = Time.unscaledTime;
            lastClickPosition = Input.mousePosition;
            if (!doubleClick)
            {
                return;
            }
            // Clearing the time makes a third quick click start a new pair rather than fire again.
            lastClickTime = float.NegativeInfinity;
            Execute(HotkeyAction.PlaceLimit, chart.ScreenToPrice(Input.mousePosition));
        }

        /// <summary>
        /// The drill first decides whether it takes this action now. The snapshot then decides
        /// whether the action can apply; an ineligible action is dropped without a failure. Only
        /// then does the simulator run it, and the result is checked afterwards.
        /// </summary>
        private void Execute(HotkeyAction action, float price = 0f)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (!Lesson.Accept(action, now))
            {
                return;
            }
            HotkeyTradeState before = Snapshot();
            if (!HotkeyDrill.Eligible(action, before))
            {
                return;
            }
            TradeStateSimulator trade = session.Trade;
            switch (action)
            {
                case HotkeyAction.MarketSmart:
                    trade.OpenMarket(true, true, true);
                    break;
                case HotkeyAction.MarketStandard:
                    trade.OpenMarket(true, false, true);
                    break;
                case HotkeyAction.ChaseSmart:
                    trade.OpenChase(true);
                    break;
                case HotkeyAction.ChaseStandard:
                    trade.OpenChase(false);
                    break;
                case HotkeyAction.PlaceLimit:
                    // Only prices above zero and below the last traded price are accepted.
                    // Anything else fails the prompt before the simulator is called.
                    if (price <= 0f || price >= session.Market.LastPrice)
                    {
                        Lesson.Failed("Choose a depth price below market.");
                        return;
                    }
                    trade.PlaceLimit(price, true, false, false);
                    break;
                case HotkeyAction.CancelLimits:
                    trade.CancelAllLimits(false);
                    break;
                case HotkeyAction.CloseMarket:
                    trade.ClosePosition();
                    break;
                case HotkeyAction.CloseLimit:
                    trade.ClosePositionLimit();
                    break;
                case HotkeyAction.HalfLimit:
                    trade.CloseHalfPositionLimit();
                    break;
                case HotkeyAction.Trailing:
                    trade.EnablePresetExit(true);
                    break;
                case HotkeyAction.Decay:
                    trade.EnablePresetExit(false);
                    break;
            }
            // Success is judged from the state change, not from the call. Entries must add a
            // position, limit and chase commands must add a pending limit, closes must remove a
            // position, cancel must leave no orders, and exit toggles must show their flag. Decay
            // is handled by the default branch.
            HotkeyTradeState after = Snapshot();
            bool accepted;
            switch (action)
            {
                case HotkeyAction.MarketSmart:
                case HotkeyAction.MarketStandard:
                    accepted = after.Positions > before.Positions;
                    break;
                case HotkeyAction.PlaceLimit:
                case HotkeyAction.ChaseSmart:
                case HotkeyAction.ChaseStandard:
                    accepted = after.Limits > before.Limits;
                    break;
                case HotkeyAction.CloseMarket:
                case HotkeyAction.CloseLimit:
                    accepted = after.Positions < before.Positions;
                    break;
                case HotkeyAction.CancelLimits:
                    accepted = !after.HasOrders;
                    break;
                case HotkeyAction.Trailing:
                    accepted = after.Trailing;
                    break;
                case HotkeyAction.HalfLimit:
                    accepted = after.HalfLimit;
                    break;
                default:
                    accepted = after.Decay;
                    break;
            }
            if (!accepted)
            {
                Lesson.Failed("Trading engine did not accept the action; check order settings.");
                return;
            }
            // Only a verified action advances the drill, returns the chart to the live edge and
            // saves progress.
            Lesson.Succeeded(action, now);
            session.Chart.ReturnToLiveEdge();
            session.SaveHotkeyProgress();
        }
    }
}
