/*
 * Runs a hotkey reaction drill of CommandCount prompts. Each frame the host calls Tick with the
 * observed trade state, calls Presented once the prompt is drawn, passes key presses to Accept or
 * WrongInput, and calls Succeeded when the terminal confirms the action. Time is counted only
 * while a prompt is visible and the drill is not suspended, and Advance moves the shared clock
 * forward on every timed call. Prompts that the trade state makes impossible are dropped and
 * counted as Interrupted, and the next command is chosen with a bias toward actions done less
 * often and away from the last one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TickTerminalBench {
    /// <summary>
    /// Random hotkey reaction drill. The trading state is observed but never
    /// modified: the terminal continues trading while this timer runs. A wrong
    /// key is counted and changes the feedback; the current command remains active
    /// until the matching key is accepted or an external action makes it
    /// invalid. Invalid prompts are automatically replaced without counting as
    /// failures.
    /// </summary>
    public readonly struct HotkeyTradeState {
        /// <summary>
        /// Any value above zero counts as an open position in Eligible and Preparation.
        /// </summary>
        public readonly int Positions;
        public readonly int Limits;
        /// <summary>
        /// Set while a half-size limit exit is resting; it also counts as an order for HasOrders.
        /// </summary>
        public readonly bool HalfLimit;
        public readonly bool Trailing;
        public readonly bool Decay;

        public HotkeyTradeState(int positions, int limits, bool halfLimit = false, bool trailing = false, bool decay = false) {
            Positions = positions;
            Limits = limits;
            HalfLimit = halfLimit;
            Trailing = trailing;
            Decay = decay;
        }

        /// <summary>
        /// Entry commands need this to be false, and CancelLimits needs it to be true.
        /// </summary>
        public bool HasOrders { get { return Limits > 0 || HalfLimit; } }
    }

    /// <summary>
    /// One finished prompt: Action is the enum name, Seconds the visible time, and Errors the wrong
    /// keys pressed during that prompt only.
    /// </summary>
    [Serializable]
    public sealed class HotkeyReaction {
        public string Action;
        public double Seconds;
        public int Errors;
    }

    public sealed class HotkeyDrill {
        /// <summary>
        /// Finished becomes true once this many reactions are recorded; interrupted prompts add
        /// none.
        /// </summary>
        public const int CommandCount = 30;

        public readonly List<HotkeyReaction> Reactions = new List<HotkeyReaction>();
        public readonly HotkeyMode Mode;
        public readonly HotkeyScenario Scenario;
        public readonly int Seed;
        public string ScenarioLabel { get { return Scenario == HotkeyScenario.Mixed ? "Mixed" : Scenario.ToString(); } }
        public HotkeyAction? Current { get; private set; }
        public bool PromptVisible { get; private set; }
        public bool Suspended { get; private set; }
        public bool Finished { get { return Reactions.Count >= CommandCount; } }
        public int Errors { get; private set; }
        /// <summary>
        /// Counts prompts dropped because the state stopped allowing them; they add no reaction and
        /// no error.
        /// </summary>
        public int Interrupted { get; private set; }
        /// <summary>
        /// Visible seconds on the current prompt, reset to zero whenever a prompt is chosen or
        /// dropped.
        /// </summary>
        public double Elapsed { get; private set; }
        public double TotalSeconds { get { return Reactions.Sum(r => r.Seconds); } }
        /// <summary>
        /// Zero when there are no reactions, which Grade reports as Unrated rather than as a
        /// rating.
        /// </summary>
        public double AverageSeconds { get { return Reactions.Count == 0 ? 0 : TotalSeconds / Reactions.Count; } }
        public string Grade { get { return Reactions.Count == 0 ? "Unrated" : Rate(Mode, AverageSeconds); } }
        public string Feedback { get; private set; } = "Complete the command using the terminal controls.";

        private readonly Random random;
        /// <summary>
        /// Completion counts indexed by (int)action, so every action's value must be below 11.
        /// </summary>
        private readonly int[] completed = new int[11];
        private HotkeyAction? previous;
        /// <summary>
        /// Time of the last Advance; Elapsed grows by the gap between calls.
        /// </summary>
        private double clock;
        /// <summary>
        /// Earliest time a new command may be chosen; success and interruption push it forward.
        /// </summary>
        private double nextPrompt;
        private int promptErrors;

        public HotkeyDrill(HotkeyMode mode, int seed, HotkeyScenario scenario = HotkeyScenario.Mixed) {
            Mode = mode;
            Seed = seed;
            Scenario = scenario;
            random = new Random(seed);
        }

        /// <summary>
        /// CancelLimits is allowed in every scenario. Otherwise Entry takes actions up to
        /// PlaceLimit and Exit takes CloseMarket onward, which depends on the enum's declared
        /// order.
        /// </summary>
        public bool Allows(HotkeyAction action) {
            if (Scenario != HotkeyScenario.Mixed && action != HotkeyAction.CancelLimits)
                return Scenario == HotkeyScenario.Entry ? action <= HotkeyAction.PlaceLimit : action >= HotkeyAction.CloseMarket;
            return true;
        }

        /// <summary>
        /// Tells the host how to set up the terminal before a new prompt: an Entry drill needs a
        /// flat position and an Exit drill needs an open one. Returns None while a prompt is active
        /// or not yet due, and Tick waits while the result is anything else.
        /// </summary>
        public HotkeyPreparation Preparation(HotkeyTradeState state, double now) {
            if (Finished || Current != null || now < nextPrompt) return HotkeyPreparation.None;
            if (Scenario == HotkeyScenario.Entry && state.Positions > 0) return HotkeyPreparation.ClearPosition;
            if (Scenario == HotkeyScenario.Exit && state.Positions == 0) return HotkeyPreparation.OpenPosition;
            return HotkeyPreparation.None;
        }

        public static string Command(HotkeyAction action) {
            switch (action) {
                case HotkeyAction.MarketSmart: return "Open LONG at market with smart SL";
                case HotkeyAction.MarketStandard: return "Open LONG at market with standard SL";
                case HotkeyAction.ChaseSmart: return "Start LONG Chase with smart SL";
                case HotkeyAction.ChaseStandard: return "Start LONG Chase with standard SL";
                case HotkeyAction.PlaceLimit: return "Place a LONG limit below the current price";
                case HotkeyAction.CancelLimits: return "Cancel all limit orders";
                case HotkeyAction.CloseMarket: return "Close the position at market";
                case HotkeyAction.CloseLimit: return "Close the position with a limit order";
                case HotkeyAction.HalfLimit: return "Place a limit exit for 50% of the position";
                case HotkeyAction.Trailing: return "Enable the preset trailing stop";
                default: return "Enable the preset TP decay";
            }
        }

        public static string Shortcut(HotkeyAction action) {
            switch (action) {
                case HotkeyAction.MarketSmart: return "Alt + A";
                case HotkeyAction.MarketStandard: return "Alt + D";
                case HotkeyAction.ChaseSmart: return "Alt + 1";
                case HotkeyAction.ChaseStandard: return "Alt + 3";
                case HotkeyAction.PlaceLimit: return "Double-click the depth area below market";
                case HotkeyAction.CancelLimits: return "Ctrl + C";
                case HotkeyAction.CloseMarket: return "F1  /  Alt + X";
                case HotkeyAction.CloseLimit: return "F3  /  Alt + Z";
                case HotkeyAction.HalfLimit: return "F5";
                case HotkeyAction.Trailing: return "F8";
                default: return "F10";
            }
        }

        /// <summary>
        /// Entry commands need no position and no orders, and the exit features need a position
        /// without that feature already on. CloseMarket, CloseLimit and any other value fall to the
        /// default, which needs only a position.
        /// </summary>
        public static bool Eligible(HotkeyAction action, HotkeyTradeState state) {
            switch (action) {
                case HotkeyAction.MarketSmart:
                case HotkeyAction.MarketStandard:
                case HotkeyAction.ChaseSmart:
                case HotkeyAction.ChaseStandard:
                case HotkeyAction.PlaceLimit:
                    return state.Positions == 0 && !state.HasOrders;
                case HotkeyAction.CancelLimits:
                    return state.HasOrders;
                case HotkeyAction.HalfLimit:
                    return state.Positions > 0 && !state.HalfLimit;
                case HotkeyAction.Trailing:
                    return state.Positions > 0 && !state.Trailing;
                case HotkeyAction.Decay:
                    return state.Positions > 0 && !state.Decay;
                default:
                    return state.Positions > 0;
            }
        }

        /// <summary>
        /// Thresholds are inclusive and looser in Recall mode: 2.5 s is Good in Recall (above
        /// 1.5, at most 3) but Average in other modes (above 2, at most 3.5).
        /// </summary>
        public static string Rate(HotkeyMode mode, double seconds) {
            double excellent = mode == HotkeyMode.Recall ? 1.5 : 1.0;
            double good = mode == HotkeyMode.Recall ? 3 : 2;
            double average = mode == HotkeyMode.Recall ? 5.0 : 3.5;
            if (seconds <= excellent) return "Excellent";
            if (seconds <= good) return "Good";
            if (seconds <= average) return "Average";
            return "Needs practice";
        }

        /// <summary>
        /// Advance runs before Suspended is updated, so the time up to now is counted or not
        /// according to the previous flag.
        /// </summary>
        public void Tick(HotkeyTradeState state, double now, bool suspended) {
            Advance(now);
            Suspended = suspended;
            if (Finished || suspended) return;

            // A prompt that the market has made impossible is dropped without an error, and the
            // next choice waits 0.75 s.
            if (Current.HasValue && !Eligible(Current.Value, state)) {
                ++Interrupted;
                Current = null;
                PromptVisible = false;
                Elapsed = 0;
                nextPrompt = now + 0.75;
                Feedback = "Market changed the position or order. Choosing a valid command...";
            }

            if (Current.HasValue || now < nextPrompt) return;
            // Waits while the host still has to prepare the position.
            if (Preparation(state, now) != HotkeyPreparation.None) return;
            var choices = ((HotkeyAction[])Enum.GetValues(typeof(HotkeyAction))).Where(a => Allows(a) && Eligible(a, state)).ToArray();
            if (choices.Length == 0) return;
            // The lowest score wins: each past completion adds 4, repeating the last action adds
            // 3, and a seeded random fraction below 1 breaks ties. For example, an action never
            // done scores under 1 and beats one done once; of two actions done once, the one just
            // done scores at least 7 against at most 5.
            Current = choices.OrderBy(a => completed[(int)a] * 4 + (a == previous ? 3 : 0) + random.NextDouble()).First();
            // The timer starts only when Presented reports the prompt on screen; until then
            // Elapsed stays 0.
            PromptVisible = false;
            Elapsed = 0;
            promptErrors = 0;
            clock = now;
        }

        public void Presented(double now) {
            if (!Current.HasValue || PromptVisible || Suspended || Finished) return;
            PromptVisible = true;
            clock = now;
        }

        /// <summary>
        /// Rejects NaN, infinite and backward times. Elapsed grows only while the prompt is
        /// visible, the drill is not suspended and it is not finished.
        /// </summary>
        private void Advance(double now) {
            if (double.IsNaN(now) || double.IsInfinity(now) || now < clock) throw new ArgumentOutOfRangeException("now");
            if (PromptVisible && !Suspended && !Finished) Elapsed += now - clock;
            clock = now;
        }

        /// <summary>Returns true only for the exact expected shortcut.</summary>
        public bool Accept(HotkeyAction action, double now) {
            Advance(now);
            if (!PromptVisible || Suspended || Finished) return false;
            // A match only returns true; recording it waits for Succeeded, so the timer keeps
            // running until the terminal confirms the action.
            if (Current == action) return true;
            WrongInput(now);
            return false;
        }

        /// <summary>
        /// Adds to both the drill total and the current prompt's count, which Succeeded stores; it
        /// is ignored until the prompt is shown.
        /// </summary>
        public void WrongInput(double now) {
            Advance(now);
            if (!PromptVisible || Suspended || Finished) return;
            ++Errors;
            ++promptErrors;
            Feedback = "Different command. The timer continues.";
        }

        /// <summary>
        /// Changes only the feedback text; errors, the timer and the current command stay as they
        /// are.
        /// </summary>
        public void Failed(string reason) {
            Feedback = reason + " The timer continues.";
        }

        /// <summary>
        /// The checks come before Advance, so a mismatched call leaves the clock alone. The final
        /// Advance adds the last slice of visible time before Elapsed is recorded.
        /// </summary>
        public void Succeeded(HotkeyAction action, double now) {
            if (Current != action || !PromptVisible || Suspended || Finished) return;
            Advance(now);
            Reactions.Add(new HotkeyReaction { Action = action.ToString(), Seconds = Elapsed, Errors = promptErrors });
            ++completed[(int)action];
            previous = action;
            Feedback = "Correct  |  " + Elapsed.ToString("0.00") + " s";
            Current = null;
            PromptVisible = false;
            // Mixed drills pause 0.85 s before the next prompt and single-scenario drills 1.75 s.
            nextPrompt = now + (Scenario == HotkeyScenario.Mixed ? 0.85 : 1.75);
        }
    }
}
