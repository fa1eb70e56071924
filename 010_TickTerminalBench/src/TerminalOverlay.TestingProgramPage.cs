/*
 * Draws the trading chart's account overlays and the tester programme page, both with
 * immediate-mode GUI calls that repeat on every GUI pass. Position tags turn a position's entry,
 * quantity and stop or target level into a profit and percentage label beside the liquidity
 * column. The tester page reads the latest snapshot from the testing client, which
 * TickTestingProgram polls. From that snapshot it lays out summary, progress, reward, next-step
 * and milestone cards in a scroll view. Decision buttons and milestone details go through
 * OpenTestingAction, which stores everything the confirmation dialog needs in shared fields and
 * then raises TestingModal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lynx.Trading;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// True when some position in the view already carries this order as its stop loss or take
        /// profit. To match, the order type must pick the level (STOP_MARKET for the stop,
        /// TAKE_PROFIT_MARKET for the target) and its trigger price must equal that level. Its side
        /// must close the position (SELL for a long, BUY for a short), and it must be reduce-only
        /// or match the hedge position.
        /// </summary>
        internal static bool IsDisplayedPositionProtection(TabAccountView view, AccountOrder order)
        {
            foreach (AccountPosition position in view.Positions)
            {
                // Any other order type gives a null level, and the next check skips it.
                decimal? level = order.OrderType == "STOP_MARKET" ? position.StopLoss
                    : order.OrderType == "TAKE_PROFIT_MARKET" ? position.TakeProfit
                    : null;
                // The lifted comparison is false for null, so unset, zero and negative levels are
                // skipped, as are orders whose trigger price is null or differs from the level.
                if (!(level > 0m) || level != order.TriggerPrice) continue;
                string closingSide = position.Key.Side == PositionSide.Long ? "SELL" : "BUY";
                if (order.Side != closingSide) continue;
                if (order.ReduceOnly == true || order.MatchesHedgePosition(view.Snapshot.Context, position))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gives each position a short numeric label that stays the same across frames. The key
        /// joins connection, instrument and exchange id, so a position that is reopened under a new
        /// exchange id gets a new number.
        /// </summary>
        string AccountPositionDisplayId(AccountPosition position)
        {
            string key = position.Key.Context.Connection + "|" + position.Key.Instrument + "|" + position.ExchangeId;
            if (!accountPositionDisplayIds.TryGetValue(key, out int id))
                accountPositionDisplayIds[key] = id = ++nextAccountPositionDisplayId;
            return id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Draws the profit tag for one stop or target level. Target tags show the notional and the
        /// profit if the level is hit. Stop tags show the live unrealized PnL and the move from
        /// entry to the last price.
        /// </summary>
        void DrawAccountTradeTag(AccountPosition position, decimal? price, Color color, bool target, bool fresh, float scale)
        {
            // Nothing is drawn when the level is missing or not positive, when entry is unknown,
            // or when the level is off the visible price range.
            if (!(price > 0m)) return;
            if (!(position.EntryPrice > 0m) || !chart.IsPriceInView((float)price.Value)) return;
            float entry = (float)position.EntryPrice.Value;
            float level = (float)price.Value;
            bool isLong = position.Key.Side == PositionSide.Long;
            // The percentage uses the level itself for targets but the simulator's last price for
            // stops, so a stop tag shows the current move, not the move at the stop.
            float percent = TradeStateSimulator.CalculateNominalPriceMovePercent(isLong, entry, target ? level : simulator.LastPrice);
            // Example target on a short: entry 100, level 90, quantity 2 gives (90-100)*2*-1 = 20.
            // Stop tags take UnrealizedPnl, or 0 when it is null.
            float pnl = target
                ? (level - entry) * (float)position.Quantity * (isLong ? 1 : -1)
                : (float)position.UnrealizedPnl.GetValueOrDefault();
            string id = AccountPositionDisplayId(position);
            string text = TradeLevelText(entry * (float)position.Quantity, pnl, percent, id, target);
            if (!target)
            {
                // Every active dynamic exit on the same position key and exchange id adds its
                // TRAIL and/or DECAY prefix. Several matching exits stack several prefixes.
                foreach (DynamicExitStrategy exit in BingxRoot.BingXDynamicExits)
                {
                    if (!exit.Position.Equals(position.Key) || exit.ExchangeId != position.ExchangeId || exit.Phase != DynamicExitPhase.Active) continue;
                    string modes = (exit.Settings.Trailing ? "TRAIL " : "") + (exit.Settings.Decay ? "DECAY " : "");
                    if (!string.IsNullOrEmpty(modes)) text = modes + text;
                }
            }
            // Stale data replaces the whole label with a marker that keeps only the id, and the
            // colour turns amber, so no old PnL figure is shown.
            if (!fresh)
            {
                text = "PNL STALE [" + id + "]";
                color = TerminalTheme.Amber;
            }
            // The tag is anchored at the liquidity column's left edge at the level's height. The
            // 170 px box ends 6 px left of that point and sits 27 px above it.
            Vector2 anchor = WorldToGui(new Vector3(depth.LiquidityLeftX, chart.PriceToY(level), 0f), scale);
            DrawTag(new Rect(anchor.x - 176f, anchor.y - 27f, 170f, 22f), text, color);
        }

        /// <summary>
        /// The sign-forcing formats print zero as positive. For example, a stop with pnl 12.34,
        /// percent 2.5 and id 3 reads "+12.34$  +2.5% [3]". Targets show FormatCompact of the
        /// notional instead of the PnL.
        /// </summary>
        internal static string TradeLevelText(float notional, float pnl, float percent, string id, bool target) =>
            (target ? FormatCompact(notional) : pnl.ToString("+0.00;-0.00")) + "$  " + percent.ToString("+0.##;-0.##") + "% [" + id + "]";

        /// <summary>
        /// Generic level tag with a 200 px box left of the liquidity column. A stale tag keeps its
        /// text but gets a prefix and turns amber.
        /// </summary>
        void AccountLevelTag(decimal? price, string text, Color color, bool fresh, float scale)
        {
            if (!price.HasValue || price.Value <= 0m || !chart.IsPriceInView((float)price.Value)) return;
            Vector2 anchor = WorldToGui(new Vector3(depth.LiquidityLeftX, chart.PriceToY((float)price.Value), 0f), scale);
            DrawTag(new Rect(anchor.x - 206f, anchor.y - 24f, 200f, 22f), (fresh ? "" : "STALE · ") + text, fresh ? color : TerminalTheme.Amber);
        }

        /// <summary>
        /// Read from user settings on first use, with "ru" passed as the fallback, then cached in
        /// testingContentLanguage for later calls.
        /// </summary>
        string TestingLanguage => testingContentLanguage ??
            (testingContentLanguage = UserDataStore.Instance.GetSetting("testing_content_language", "ru"));
        /// <summary>
        /// Creates the testing client on first use and passes it the current auth details, with the
        /// configured account server when there is no license client. force asks for a fetch now instead of
        /// waiting.
        /// </summary>
        void TickTestingProgram(bool force = false)
        {
            if (testingProgram == null) testingProgram = new MyLynxTesting(null);
            testingProgram.Tick(licenseClient?.AuthServiceUrl ?? LicenseClient.ConfiguredAuthServiceUrl,
                licenseClient?.AuthToken, licenseClient?.DeviceId, force);
            var snap = testingProgram.Snapshot;
            // The welcome state is written only when it belongs to the signed-in account. It is
            // saved only when the mapped status changes, so repeated ticks don't write the same
            // value.
            if (snap != null && welcomeState != null && licenseClient != null &&
                welcomeAccountKey == LynxWelcomeState.AccountKey(licenseClient.AuthServiceUrl, licenseClient.AuthEmail))
            {
                string programState = LynxWelcomeState.ProgramState(snap.status);
                if (welcomeState.testingProgramStatus != programState) { welcomeState.testingProgramStatus = programState; welcomeState.Save(welcomeAccountKey); }
            }
            // testingConvertedLicense holds the snapshot id already handled, so conversion starts
            // one license revalidation and one billing reset per programme, not one per frame. The
            // billing object is disposed and cleared so no stale state from before the conversion
            // is kept.
            if (snap?.status == "CONVERTED" && testingConvertedLicense != snap.id && licenseClient != null)
            {
                testingConvertedLicense = snap.id;
                licenseClient.ValidateAsync();
                myLynxBilling?.Dispose();
                myLynxBilling = null;
            }
        }
        /// <summary>
        /// Parses a coin amount string and formats it for display using the billing helpers.
        /// </summary>
        static string TestingLc(string value) => MyLynxBilling.Format(MyLynxBilling.Coins(value));
        static void TestingEvent(string name) => ChartTelemetry.Log(name, string.Empty, "source=my_lynx_testing");

        /// <summary>
        /// Returns false only when a snapshot exists and the user is not enrolled, so the caller
        /// can draw something else. Before the first snapshot arrives, the loading page is shown.
        /// </summary>
        bool DrawTestingRoute(Rect area)
        {
            // Draws happen every GUI pass, so a gap of over 2 seconds means the page was hidden.
            // Coming back forces a fresh fetch, while continuous display polls without forcing.
            bool refresh = Time.realtimeSinceStartup - testingLastDraw > 2f;
            testingLastDraw = Time.realtimeSinceStartup;
            TickTestingProgram(refresh);
            var snap = testingProgram.Snapshot;
            if (snap == null) { DrawTestingProgram(area); return true; }
            if (!snap.Enrolled) return false;
            // After conversion, Go to My Lynx sets testingHistoryAccount. The live account view
            // then replaces the page, and this button above it clears the flag to return.
            if (snap.status == "CONVERTED" && testingHistoryAccount)
            {
                if (GUI.Button(new Rect(area.x, area.y, 220, 28), "Testing Program · History", tabInactive))
                    testingHistoryAccount = false;
                DrawMyLynxLive(new Rect(area.x, area.y + 38, area.width, area.height - 38));
                return true;
            }
            DrawTestingProgram(area);
            return true;
        }
        /// <summary>
        /// Draws the grid colour over the full rect, then the card inset by 1 px, which leaves a 1
        /// px border.
        /// </summary>
        void TestingCard(Rect rect) { DrawSolidRect(rect, TerminalTheme.Grid); LcCard(new Rect(rect.x + 1, rect.y + 1, rect.width - 2, rect.height - 2)); }
        void DrawTestingProgram(Rect area)
        {
            EnsureMyLynxStyles(); LcCard(area);
            float width = Mathf.Max(260, area.width - 20);
            LcText(new Rect(area.x, area.y, width - 110, 30), "MY LYNX / TESTING PROGRAM", lcTitle);
            // Refresh is disabled while a request is in flight. The previous GUI.enabled value is
            // restored so controls drawn later are not affected.
            bool prev = GUI.enabled; GUI.enabled = prev && !testingProgram.Busy;
            if (GUI.Button(new Rect(area.x + width - 104, area.y, 104, 28), "Refresh", tabInactive)) TickTestingProgram(true);
            GUI.enabled = prev;
            // An error message takes priority over the loading text and the last-update time, and
            // turns the line amber.
            LcText(new Rect(area.x, area.y + 34, width, 42), testingProgram.Error ?? (testingProgram.Busy ? "Loading program status..." : "Account data · Updated " + testingProgram.UpdatedUtc.ToLocalTime().ToString("HH:mm:ss")), lcSmall, testingProgram.Error != null ? TerminalTheme.Amber : TerminalTheme.Muted);
            var snap = testingProgram.Snapshot;
            if (snap == null)
            {
                // With no snapshot yet, four empty placeholder cards with grey bars stand in for
                // the content.
                for (int i = 0; i < 4; i++) { var card = new Rect(area.x, area.y + 82 + i * 96, width, 84); TestingCard(card); LcBar(card.x + 16, card.y + 20, width * 0.35f, 1, TerminalTheme.Grid); LcBar(card.x + 16, card.y + 48, width * 0.65f, 1, TerminalTheme.Grid); }
                return;
            }
            if (!snap.Enrolled) { LcText(new Rect(area.x, area.y + 90, width, 40), "No active Testing Program", lcHeading); return; }
            // A new programme id resets the scroll, leaves the history view and logs one page-open
            // event. The status and offer checks below likewise log only when the value changes
            // from what was last seen.
            if (testingViewedId != snap.id) { testingViewedId = snap.id; testingScroll = Vector2.zero; testingHistoryAccount = false; TestingEvent("tester_page_opened"); }
            if (snap.status == "EXPIRED" && testingViewedStatus != snap.status) TestingEvent("tester_expired_viewed");
            testingViewedStatus = snap.status;
            if (snap.communityOffer != null && testingViewedOffer != snap.communityOffer.id) { testingViewedOffer = snap.communityOffer.id; TestingEvent("community_offer_viewed"); }
            // The content height comes from testingHeight, which the end of the previous pass
            // sets. On the first pass, or after the layout grows, the scroll range lags by one
            // pass.
            testingScroll = GUI.BeginScrollView(new Rect(area.x, area.y + 80, area.width, Mathf.Max(80, area.height - 80)), testingScroll, new Rect(0, 0, width, testingHeight));
            float y = 0;
            // Below 740 px the summary cards stack (otherwise status, days and
            // payout crowd onto one row that is clipped in narrow windows).
            bool compactSummary = width < 740;
            float summaryHeight = compactSummary ? 158 : 96;
            TestingCard(new Rect(0, y, width, summaryHeight));
            LcText(new Rect(16, y + 12, width - 32, 30), snap.status == "CONVERTED" ? "Welcome to Lynx" : "LYNX TESTER", lcTitle);
            LcText(new Rect(16, y + 48, width - 32, 26), "Early Access Testing Program", lcHeading);
            float sx = compactSummary ? 16 : width * 0.62f;
            float sy = compactSummary ? y + 86 : y + 16;
            LcText(new Rect(sx, sy, width - sx - 16, 32), TestingSnapshot.StatusLabel(snap.status), lcHeading, snap.status == "ACTIVE" ? TerminalTheme.Green : snap.status == "EXPIRED" ? TerminalTheme.Amber : TerminalTheme.Blue);
            string timeText = snap.expiresAt > 0 ? "Ends " + MyLynxBilling.Date(snap.expiresAt) : "Program dates pending";
            if (snap.status == "ACTIVE" && snap.expiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                // Rounds partial days up, so 90000 seconds left gives 90000/86400 = 1.04, shown as
                // 2 days.
                int daysLeft = (int)Math.Ceiling((snap.expiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds()) / 86400.0);
                timeText = daysLeft + " days remaining · " + MyLynxBilling.Date(snap.expiresAt);
            }
            LcText(new Rect(sx, sy + 36, width - sx - 16, 36), timeText, lcSmall);
            y += summaryHeight + 10;
            // These statuses show the decision block with cash-out and offer choices. In all other
            // statuses, the read-only After Completion preview at the bottom is drawn instead.
            bool decisionVisible = snap.status == "QUALIFIED" || snap.status == "COMMUNITY_OFFERED" || snap.status == "COMMUNITY_ACCEPTED" || snap.status == "CASHOUT_REQUESTED" || snap.status == "CASHED_OUT" || snap.status == "CONVERTED";
            if (decisionVisible) DrawTestingDecision(snap, width, ref y);
            // Progression
            TestingCard(new Rect(0, y, width, 78));
            LcText(new Rect(16, y + 10, width - 32, 24), "Testing Progress", lcHeading);
            LcText(new Rect(16, y + 37, width - 32, 22), snap.Completed + " / " + snap.milestones.Length + " stages completed", lcSmall);
            // Guarded against an empty milestone list, which would otherwise divide by zero.
            LcBar(16, y + 62, width - 32, snap.milestones.Length > 0 ? (float)snap.Completed / snap.milestones.Length : 0, TerminalTheme.Green);
            y += 88;
            // Reward and Next Step sit side by side on wide layouts and stack at full width on
            // compact ones, where Next Step moves 152 px down.
            float cardWidth = compactSummary ? width : (width - 10) / 2;
            TestingCard(new Rect(0, y, cardWidth, 142));
            LcText(new Rect(16, y + 10, cardWidth - 32, 23), "Testing Reward", lcHeading);
            LcText(new Rect(16, y + 39, cardWidth - 32, 36), TestingLc(snap.earnedTestingLc) + " / " + TestingLc(snap.maxTestingLc) + " LC", lcTitle, TerminalTheme.Green);
            LcText(new Rect(16, y + 79, cardWidth - 32, 70), "Pending Testing LC: " + TestingLc(snap.pendingTestingLc) + "\nAvailable Lynx Coins: " + TestingLc(snap.availableLc) + "\nTesting LC are separate from your available balance.", lcSmall);
            float nextStepX = compactSummary ? 0 : cardWidth + 10, nextStepY = compactSummary ? y + 152 : y;
            TestingCard(new Rect(nextStepX, nextStepY, cardWidth, 142));
            LcText(new Rect(nextStepX + 16, nextStepY + 10, cardWidth - 32, 24), "Next Step", lcHeading);
            // Accepts the label in either camelCase or snake_case form. When both are empty, a
            // fixed message chosen by status is used.
            string nextActionLabel = snap.nextActionLabel ?? snap.next_action_label;
            if (string.IsNullOrEmpty(nextActionLabel))
            {
                nextActionLabel = snap.status switch
                {
                    "ACTIVE" => snap.Allows("SUBMIT_MILESTONE") ? "Select a testing milestone" : "Waiting for Lynx Team",
                    "COMPLETED" => "Waiting for Final Review",
                    "QUALIFIED" or "COMMUNITY_OFFERED" => "Choose what you want to do next",
                    "CASHOUT_REQUESTED" => "Your request is being reviewed.",
                    "CONVERTED" => "Your Testing Program has been converted into Lynx Member access.",
                    "CASHED_OUT" => "Thank you for helping us improve Lynx.",
                    "EXPIRED" => "Your Testing Program has expired.",
                    "CANCELLED" or "REJECTED" => "The current Testing Program has been closed.", _ => "Waiting for Lynx Team"
                };
            }
            LcText(new Rect(nextStepX + 16, nextStepY + 43, cardWidth - 32, 56), nextActionLabel, lcHeading, TerminalTheme.Blue);
            // The first milestone still open to work on, including rejected ones that can be
            // resubmitted. The button shows only when the snapshot also allows submission.
            TestingMilestone nextStage = Array.Find(snap.milestones, m => m.status == "PENDING" || m.status == "AVAILABLE" || m.status == "REJECTED");
            if (snap.Allows("SUBMIT_MILESTONE") && nextStage != null)
            {
                if (GUI.Button(new Rect(nextStepX + 16, nextStepY + 104, cardWidth - 32, 30), "Continue Testing", tabActive))
                { TestingEvent("testing_continue_clicked"); OpenTestingMilestone(snap, nextStage); }
            }
            else LcText(new Rect(nextStepX + 16, nextStepY + 104, cardWidth - 32, 38), "Status and available actions are provided by Lynx.", lcSmall);
            // Milestones
            y += compactSummary ? 304 : 152;
            LcText(new Rect(12, y, width - 24, 28), "Testing Milestones", lcHeading);
            y += 34;
            foreach (var m in snap.milestones)
            {
                TestingStageDefinition content = TestingStageContent.Find(m);
                string goalText = content?.Text(TestingLanguage)?.goal ?? m.description;
                // Each card grows with its wrapped goal text, to at least 136 px compact or 54 px
                // wide. Compact cards reserve 90 px for the title and the reward row placed below
                // the text.
                float milestoneHeight = compactSummary
                    ? Mathf.Max(136, lcSmall.CalcHeight(new GUIContent(goalText ?? ""), width - 32) + 90)
                    : Mathf.Max(54, lcSmall.CalcHeight(new GUIContent(goalText ?? ""), width - 390) + 36);
                TestingCard(new Rect(0, y, width, milestoneHeight));
                float milestoneTextWidth = compactSummary ? width - 32 : width - 370;
                LcText(new Rect(16, y + 8, milestoneTextWidth, 24), content?.title ?? m.name, lcHeading);
                LcText(new Rect(16, y + 34, milestoneTextWidth, compactSummary ? milestoneHeight - 90 : milestoneHeight - 36), goalText, lcSmall);
                // Wide layouts put reward, status and Details in a right-hand column 340 px from
                // the edge. Compact layouts move them to the bottom of the card.
                float rightX = compactSummary ? 16 : width - 340;
                float rightY = compactSummary ? y + milestoneHeight - 48 : y + 18;
                LcText(new Rect(rightX, rightY, 100, 26), "+" + TestingLc(m.rewardLc) + " LC", lcHeading, m.Completed ? TerminalTheme.Green : TerminalTheme.Muted);
                string stageStatus = TestingStageContent.Status(m);
                LcText(new Rect(rightX + 104, rightY, 112, 30), stageStatus, lcSmall, m.Completed ? TerminalTheme.Green : m.status == "REJECTED" ? TerminalTheme.Amber : TerminalTheme.Muted);
                if (GUI.Button(new Rect(compactSummary ? width - 102 : width - 108, rightY, 92, 28), "Details", tabInactive)) OpenTestingMilestone(snap, m);
                y += milestoneHeight + 6;
            }
            if (snap.milestones.Length == 0) { LcText(new Rect(16, y, width - 32, 36), "No milestones assigned yet.", lcSmall); y += 46; }
            // This preview is only information and has no buttons. The real choices appear in
            // DrawTestingDecision once the status allows them.
            if (!decisionVisible)
            {
                y += 8;
                LcText(new Rect(12, y, width - 24, 26), "After Completion", lcHeading); y += 30;
                float optionWidth = compactSummary ? width : (width - 10) / 2;
                TestingCard(new Rect(0, y, optionWidth, 82)); StatsIcon(new Rect(14, y + 15, 48, 48), 2);
                LcText(new Rect(76, y + 12, optionWidth - 92, 24), "Cash Out", lcHeading); LcText(new Rect(76, y + 40, optionWidth - 92, 34), "Receive your earned reward after final review.", lcSmall);
                float secondX = compactSummary ? 0 : optionWidth + 10, secondY = compactSummary ? y + 92 : y;
                TestingCard(new Rect(secondX, secondY, optionWidth, 82)); DrawConnectionIcon(new Rect(secondX + 14, secondY + 15, 48, 48), "sliders-horizontal", TerminalTheme.Blue);
                LcText(new Rect(secondX + 76, secondY + 12, optionWidth - 92, 24), "Continue as Lynx Trader", lcHeading); LcText(new Rect(secondX + 76, secondY + 40, optionWidth - 92, 34), "Join the trading community if offered.", lcSmall);
                y += compactSummary ? 184 : 92;
            }
            // The final y becomes next pass's scroll content height, plus 16 px of bottom padding.
            testingHeight = y + 16; GUI.EndScrollView();
        }
        /// <summary>
        /// Draws the post-programme choices and moves y past them through the ref parameter, so the
        /// caller keeps stacking cards below.
        /// </summary>
        void DrawTestingDecision(TestingSnapshot p, float width, ref float y)
        {
            // A converted programme shows only the balance and a button that switches
            // DrawTestingRoute to the account history view.
            if (p.status == "CONVERTED")
            {
                TestingCard(new Rect(0, y, width, 118));
                LcText(new Rect(16, y + 12, width - 32, 30), TestingLc(p.availableLc) + " LC available", lcTitle, TerminalTheme.Green);
                // The button opens My Lynx > History.
                if (GUI.Button(new Rect(16, y + 65, 200, 32), "Go to My Lynx", tabActive)) testingHistoryAccount = true;
                y += 128; return;
            }
            LcText(new Rect(12, y, width - 24, 28), p.status == "CASHED_OUT" ? "Reward paid" : p.status == "CASHOUT_REQUESTED" ? "Cash-out Requested" : "Choose your next step", lcTitle); y += 38;
            // Narrow screens (< 740 px): the options stack in the same column as
            // the summary cards above (x = 0, full width).
            bool narrow = width < 740;
            // Below 740 px the two option cards stack at full width. That needs 220 px more
            // height, so the block advances 440 instead of 220.
            float half = narrow ? width : (width - 10) / 2;
            TestingCard(new Rect(0, y, half, 210)); LcText(new Rect(16, y + 12, half - 32, 28), "Cash Out", lcHeading);
            // Once a cash-out record exists, its LC and USD amounts are shown. Before that, the
            // pending testing LC is shown.
            string cashoutText = p.cashout != null ? (TestingLc(p.cashout.amountLc) + " LC → $" + TestingLc(p.cashout.amountUsd)) : (TestingLc(p.pendingTestingLc) + " Testing LC");
            LcText(new Rect(16, y + 48, half - 32, 36), cashoutText, lcTitle, TerminalTheme.Green);
            LcText(new Rect(16, y + 91, half - 32, 56), p.status == "CASHED_OUT" ? "Thank you for helping us improve Lynx." : p.status == "CASHOUT_REQUESTED" ? "Your request is being reviewed." : "Receive your earned testing reward. Payout details are confirmed by Lynx.", lcBody);
            // The button is created only when the snapshot allows the action, because && skips
            // GUI.Button otherwise. Clicking it only opens a confirmation dialog. The warning
            // about cancelling the offer is added only while an offer is pending.
            if (p.Allows("REQUEST_CASHOUT") && GUI.Button(new Rect(16, y + 158, half - 32, 34), "Request Cash-out", tabActive)) { TestingEvent("cashout_clicked"); OpenTestingAction(p, "REQUEST_CASHOUT", null, "Request Cash-out?", "You are requesting cash-out of " + TestingLc(p.pendingTestingLc) + " Testing LC.\nAfter the reward is paid, your Lynx Tester access will end." + (p.communityOffer?.status == "PENDING" ? "\nThe active Lynx Trader offer will be cancelled after cash-out is completed." : "")); }
            float secondOptX = narrow ? 0 : half + 10, secondOptY = narrow ? y + 220 : y;
            TestingCard(new Rect(secondOptX, secondOptY, half, 210)); var offer = p.communityOffer;
            LcText(new Rect(secondOptX + 16, secondOptY + 12, half - 32, 28), offer != null ? "Lynx Trader Offer" : "Continue as Lynx Trader", lcHeading);
            if (offer == null)
            {
                string message = p.status == "CASHED_OUT"
                    ? "Your Testing Program is complete. This page is available for your records."
                    : p.status == "CASHOUT_REQUESTED"
                        ? "You have requested cash-out. Follow the request status here."
                        : "If there is mutual interest, Lynx may offer you a place in the trading community.\nWaiting for offer";
                LcText(new Rect(secondOptX + 16, secondOptY + 50, half - 32, 100), message, lcBody);
            }
            else
            {
                LcText(new Rect(secondOptX + 16, secondOptY + 46, half - 32, 32), TestingLc(offer.baseTestingLc) + " LC → " + TestingLc(offer.offeredTotalLc) + " LC", lcTitle, TerminalTheme.Blue);
                LcText(new Rect(secondOptX + 16, secondOptY + 84, half - 32, 62), "Convert your Testing Reward into Lynx Coins.\n" + offer.targetLicenseType + " · " + offer.status + "\nOffer ends " + MyLynxBilling.Date(offer.expiresAt), lcSmall);
                // Accept and decline carry the offer id as the dialog's object, and both appear
                // only when the snapshot permits them.
                if (p.Allows("ACCEPT_COMMUNITY_OFFER") && GUI.Button(new Rect(secondOptX + 16, secondOptY + 151, half - 32, 26), "Accept Offer", tabActive)) OpenTestingAction(p, "ACCEPT_COMMUNITY_OFFER", offer.id, "Become a Lynx Trader?", "Your " + TestingLc(offer.baseTestingLc) + " Testing LC will be converted into " + TestingLc(offer.offeredTotalLc) + " Lynx Coins.\nAfter conversion, cash-out of the Testing Reward will no longer be available.");
                if (p.Allows("DECLINE_COMMUNITY_OFFER") && GUI.Button(new Rect(secondOptX + 16, secondOptY + 179, half - 32, 24), "Decline Offer", tabInactive)) OpenTestingAction(p, "DECLINE_COMMUNITY_OFFER", offer.id, "Decline Lynx Trader Offer?", "This declines the current offer. Cash-out is a separate request, available only when permitted by Lynx.");
            }
            y += narrow ? 440 : 220;
        }
        void OpenTestingMilestone(TestingSnapshot p, TestingMilestone m)
        {
            TestingEvent("testing_milestone_opened");
            // When the milestone can't be submitted, the action is null, so the dialog opens
            // without a submit action.
            string action = TestingStageContent.CanSubmit(p, m) ? "SUBMIT_MILESTONE" : null;
            OpenTestingAction(p, action, m.id, TestingStageContent.Find(m)?.title ?? m.name, "");
            // Must come after OpenTestingAction, which clears testingMilestone. Assigning it
            // earlier would leave the dialog without its milestone.
            testingMilestone = m;
            // Also stores any error from building the feedback URL in testingFeedbackError for the
            // dialog.
            testingFeedbackUrl = TestingStageContent.FeedbackUrl(m, TestingLanguage, out testingFeedbackError);
        }
        /// <summary>
        /// Loads the shared dialog fields and opens the modal. The current revision and a JSON copy
        /// of the snapshot are kept, and testingDialogStateChanged starts false, so the dialog can
        /// check whether the programme changed while it was open.
        /// </summary>
        void OpenTestingAction(TestingSnapshot p, string action, string objectId, string title, string text)
        {
            testingAction = action; testingObject = objectId; testingProgramId = p.id;
            testingDialogTitle = title; testingDialogText = text;
            testingDialogRevision = testingProgram.Revision;
            testingDialogSnapshot = JsonUtility.ToJson(p);
            testingDialogStateChanged = false;
            testingMilestone = null; testingConfirmStage = false; testingDialogScroll = Vector2.zero; TestingModal = true;
            // Clears keyboard focus so no control behind the modal keeps receiving input.
            GUI.FocusControl(null);
        }
    }
}
