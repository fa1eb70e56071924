/*
 * Draws the loyalty-coin member screens, the founding-program tiles, the referral tools and the
 * order-size settings with Unity IMGUI, and rechecks queued chart entries before they are sent.
 * Each Draw method takes a running y or row by ref, lays its cards out from that offset and
 * advances it, so callers can stack sections vertically in one GUI pass. DrawMyLynxMember draws
 * inside a scroll view whose content height is the myLynxHeight measured at the end of the
 * previous pass. The order settings keep typed draft strings apart from the applied trade
 * defaults, which change only when APPLY succeeds. For pending contract entries,
 * TickPendingContractInput passes PendingContractInputInvalid as the validity check and
 * DispatchCapturedContractInput as the sender, and both compare a captured snapshot with the
 * current chart state.
 */
using System;
using System.Globalization;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Draws a summary card and then, unless the snapshot is lifetime, subscription and
        /// referral tiles plus a milestone card, advancing y past everything it drew; the tiles sit
        /// side by side only when width is at least 850.
        /// </summary>
        void DrawLiveMember(LynxBillingSnapshot p, float width, ref float y)
        {
            var m = p.member;
            var subscription = MyLynxBilling.Coins(m.subscriptionCoins);
            var referral = MyLynxBilling.Coins(m.referralCoins);
            var cap = MyLynxBilling.Coins(m.trackCap);
            LcCard(new Rect(0f, y, width, 70f));
            LcText(new Rect(14f, y + 10f, width - 28f, 22f), "Subscription " + Lc(subscription) + " / " + Lc(cap) + " · Referral " + Lc(referral) + " / " + Lc(cap),
                lcHeading, null);
            // Picks the summary note: the plain total when subscription plus referral accounts for
            // all of it, the lifetime note when it doesn't and the account is lifetime, otherwise
            // the surplus as other grants, e.g. total 30 with 10 subscription and 15 referral
            // reports 5.
            var source = p.Total == subscription + referral
                ? "Total: " + Lc(p.Total) + " Lynx Coins"
                : (p.Lifetime ? "Lifetime balance is permanent; source totals reflect valid rewards."
                    : "Total includes other account grants: " + Lc(p.Total - subscription - referral) + " LC");
            LcText(new Rect(14f, y + 38f, width - 28f, 26f), source, lcSmall, null);
            y += 82f;
            // Lifetime members get only the summary card; y has already moved past it by 82.
            if (p.Lifetime) return;
            int columns = width >= 850f ? 2 : 1;
            // The 10-pixel gap is shared between columns, e.g. width 1000 gives (1000 - 10) / 2 =
            // 495 per tile, and a single column gets the full width.
            float tileWidth = (width - (columns - 1) * 10) / columns;
            LcCard(new Rect(0f, y, tileWidth, 166f));
            LcText(new Rect(14f, y + 12f, tileWidth - 28f, 24f), "Subscription Progress", lcHeading, null);
            LcText(new Rect(14f, y + 47f, tileWidth - 28f, 30f), Lc(subscription) + " / " + Lc(cap) + " Lynx Coins", lcTitle, TerminalTheme.Green);
            // A cap of zero draws an empty bar instead of dividing by zero.
            LcBar(14f, y + 88f, tileWidth - 28f, cap > 0m ? (float)(subscription / cap) : 0f, TerminalTheme.Green);
            LcText(new Rect(14f, y + 106f, tileWidth - 28f, 48f), subscription >= cap ? "Subscription path completed" : "Coins accrue after completed paid periods. Your subscription terms determine the amount.",
                lcBody, null);
            float referralX = columns == 2 ? tileWidth + 10f : 0f;
            // In one column the referral tile goes below the subscription tile, 178 down (166 tile
            // plus 12 gap).
            float referralY = columns == 2 ? y : y + 178f;
            LcCard(new Rect(referralX, referralY, tileWidth, 166f));
            LcText(new Rect(referralX + 14f, referralY + 12f, tileWidth - 28f, 24f), "Referral Progress", lcHeading, null);
            LcText(new Rect(referralX + 14f, referralY + 47f, tileWidth - 28f, 30f), Lc(referral) + " / " + Lc(cap) + " Lynx Coins", lcTitle, TerminalTheme.Green);
            LcText(new Rect(referralX + 14f, referralY + 90f, tileWidth - 28f, 24f), m.paid + " Paid Referrals", lcHeading, TerminalTheme.Green);
            LcText(new Rect(referralX + 14f, referralY + 124f, tileWidth - 28f, 24f), m.referred + " referrals · " + m.qualified + " qualified", lcSmall, null);
            // One row of two tiles takes 178; two stacked tiles take 356.
            y += columns == 2 ? 178f : 356f;
            LcCard(new Rect(0f, y, width, 160f));
            LcText(new Rect(14f, y + 12f, width - 28f, 24f), "Next Milestones", lcHeading, null);
            float stepY = y + 46f;
            // Each track still below its cap adds a 38-pixel step, so the remaining-coins line
            // moves up when a track is complete; the card itself stays 160 high.
            if (subscription < cap)
            {
                DrawMemberStep(new Rect(14f, stepY, width - 28f, 32f),
                    m.subscriptionStatus == "SUBSCRIPTION_ACTIVE" ? "Complete your next paid subscription period" : "Resume a paid subscription");
                stepY += 38f;
            }
            if (referral < cap)
            {
                DrawMemberStep(new Rect(14f, stepY, width - 28f, 32f), "Invite a referral who completes their first payment");
                stepY += 38f;
            }
            // Remaining coins are counted against a fixed 100, e.g. a total of 72 shows 28.
            LcText(new Rect(14f, stepY, width - 28f, 22f), Lc(100m - p.Total) + " Coins remaining to Lifetime", lcSmall, null);
            y += 172f;
        }

        /// <summary>
        /// Draws the founding badges, the entry coins, three track tiles and a status card,
        /// advancing y past each part.
        /// </summary>
        void DrawLiveFounding(LynxBillingSnapshot p, float width, ref float y)
        {
            var f = p.founding;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The program counts as active while it isn't lifetime and the current Unix second is
            // before the end, which is extendedEnd when that is positive and otherwise baseEnd.
            bool active = !p.Lifetime && now < (f.extendedEnd > 0 ? f.extendedEnd : f.baseEnd);
            foreach (string badge in f.badges ?? Array.Empty<string>())
            {
                LcText(new Rect(14f, y, width - 28f, 22f), badge, lcSmall, TerminalTheme.Green);
                y += 24f;
            }
            LcText(new Rect(14f, y, width - 28f, 24f), "Founding Entry: " + Lc(MyLynxBilling.Coins(f.trackCoins.FOUNDING)) + " LC", lcHeading, null);
            y += 36f;
            string[] names = { "Testing", "Trading", "Partnership" };
            string[] units = { "Issue Points", "Shared Trades", "Qualified Referrals" };
            var earned = new[] { MyLynxBilling.Coins(f.trackCoins.TESTING), MyLynxBilling.Coins(f.trackCoins.TRADING), MyLynxBilling.Coins(f.trackCoins.PARTNERSHIP) };
            var counts = new[] { f.testingPoints, f.tradingPoints, f.partnershipPoints };
            // caps, milestones and rewards are parallel to names by index (0 Testing, 1 Trading, 2
            // Partnership); each track's rewards add up to its cap, e.g. Trading 2+2+3+3+4+3+3 =
            // 20.
            var caps = new[] { 10m, 20m, 30m };
            var milestones = new[] { new[] { 5, 10, 20, 35, 50 }, new[] { 25, 75, 150, 300, 500, 750, 1000 }, new[] { 3, 7, 15, 30, 50, 75, 100 } };
            var rewards = new[] { new[] { 2, 2, 2, 2, 2 }, new[] { 2, 2, 3, 3, 4, 3, 3 }, new[] { 2, 3, 5, 5, 5, 5, 5 } };
            int columns = width >= 850f ? 3 : 1;
            float tileWidth = (width - (columns - 1) * 10) / columns;
            for (int i = 0; i < 3; i++)
            {
                // With three columns all tiles share one row; with one column i / columns equals
                // i, so tiles stack 166 apart.
                float x = (i % columns) * (tileWidth + 10f), tileY = y + (i / columns) * 166f;
                LcCard(new Rect(x, tileY, tileWidth, 154f));
                LcText(new Rect(x + 14f, tileY + 12f, tileWidth - 28f, 24f), names[i], lcHeading, null);
                LcText(new Rect(x + 14f, tileY + 46f, tileWidth - 28f, 26f), Lc(earned[i]) + " / " + caps[i] + " LC", lcTitle, TerminalTheme.Green);
                LcText(new Rect(x + 14f, tileY + 82f, tileWidth - 28f, 22f), counts[i] + " " + units[i], lcBody, null);
                // Finds the first milestone strictly above the count, so a Trading count of 75 or
                // 80 both point to 150 (+3 LC); a count at or past the last milestone gives -1.
                int next = Array.FindIndex(milestones[i], value => value > counts[i]);
                // An inactive program or a track past its last milestone shows the retention note
                // instead of a next target.
                string progress = active && next >= 0 ? "Next: " + milestones[i][next] + " → +" + rewards[i][next] + " LC" : "Earned Coins are retained.";
                LcText(new Rect(x + 14f, tileY + 115f, tileWidth - 28f, 30f), progress, lcBody, TerminalTheme.Blue);
            }
            // One row of three tiles takes 166; three stacked tiles take 498.
            y += (columns == 3 ? 1 : 3) * 166f;
            LcCard(new Rect(0f, y, width, 112f));
            // Day is whole days since joinedAt plus one, never below 1, e.g. 10 days and 5 seconds
            // after joining is day 11, and a future joinedAt shows day 1.
            int day = (int)Math.Max(1L, ((now - f.joinedAt) / 86400L) + 1);
            // Once now passes baseEnd while still active, the label switches to Extended and
            // counts against 180 days instead of 90, still from the join day.
            string status = p.Lifetime ? "Lifetime Unlocked" : active ? "Founding Program · " + (now >= f.baseEnd ? "Extended" : "Active") + " · Day " + day + " of " + (now >= f.baseEnd ? 180 : 90) : "Founding Program · Completed";
            LcText(new Rect(14f, y + 12f, width - 28f, 26f), status, lcHeading, null);
            // The end date uses the same extended-or-base choice as the active check above.
            LcText(new Rect(14f, y + 48f, width - 28f, 50f), (f.extensionUnlockedAt > 0 ? "Extension unlocked: +90 days · " : "") + "Program ends " + MyLynxBilling.Date(f.extendedEnd > 0 ? f.extendedEnd : f.baseEnd), lcBody, null);
            y += 124f;
        }

        /// <summary>
        /// Shows the live referral counts, code and link, with a copy button for the link.
        /// </summary>
        void DrawLiveInvitation(LynxBillingSnapshot p, float width, ref float y)
        {
            var m = p.member;
            LcCard(new Rect(0f, y, width, 156f));
            LcText(new Rect(14f, y + 10f, width - 28f, 24f), "Referral tools", lcHeading, null);
            LcText(new Rect(14f, y + 40f, width - 28f, 24f), m.referred + " referrals · " + m.qualified + " qualified · " + m.paid + " paid", lcSmall, null);
            LcText(new Rect(14f, y + 68f, width - 28f, 22f), "Code: " + m.referralCode, lcBody, null);
            // A null link is shown as an empty field.
            TerminalTextInput.TextField(new Rect(14f, y + 94f, width - 28f, 24f), m.referralLink ?? "", -1);
            // The prior GUI.enabled is saved so that only the copy button is disabled; it is
            // restored after the button so later controls aren't affected.
            bool enabled = GUI.enabled;
            // The button is enabled only when the link parses as an absolute https URI; a null
            // link fails TryCreate and leaves it disabled.
            GUI.enabled = enabled && Uri.TryCreate(m.referralLink, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps;
            // After the first click the caption becomes the copied notice, and it stays so because
            // liveInviteNotice is not cleared here.
            if (GUI.Button(new Rect(14f, y + 124f, 180f, 26f), liveInviteNotice ?? "Copy Invite Link", tabInactive))
            {
                GUIUtility.systemCopyBuffer = m.referralLink;
                liveInviteNotice = "Invite link copied";
            }
            GUI.enabled = enabled;
            y += 168f;
        }

        /// <summary>
        /// Fills the rect with a dark tint and a 3-pixel blue bar on its left edge, then draws the
        /// text inset 12 sideways and 6 vertically; GUI.color is restored so the caller's tint is
        /// kept.
        /// </summary>
        void DrawMemberStep(Rect rect, string text)
        {
            var previous = GUI.color;
            GUI.color = new Color(0.08f, 0.14f, 0.16f, 1f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = TerminalTheme.Blue;
            GUI.DrawTexture(new Rect(rect.x, rect.y, 3f, rect.height), Texture2D.whiteTexture);
            GUI.color = previous;
            LcText(new Rect(rect.x + 12f, rect.y + 6f, rect.width - 24f, rect.height - 12f), text, lcHeading, TerminalTheme.Blue);
        }

        /// <summary>
        /// Draws the demo profile from myLynx: three header lines at fixed offsets, then every card
        /// inside a scroll view, using coordinates relative to that view.
        /// </summary>
        void DrawMyLynxMember(Rect area)
        {
            var p = myLynx;
            var m = p.Member;
            var now = DateTime.UtcNow;
            // Content is at least 220 wide and leaves 20 pixels of the area for the scroll bar.
            float contentWidth = Mathf.Max(220f, area.width - 20f);
            float y = 0f;
            LcText(new Rect(area.x, area.y, contentWidth, 30f), "MY LYNX", lcTitle, null);
            LcText(new Rect(area.x, area.y + 32f, contentWidth, 32f), "DEMO PROFILE · Illustrative progress, not your account balance.", lcBody, TerminalTheme.Amber);
            LcText(new Rect(area.x, area.y + 68f, contentWidth, 30f), p.ProgramStatus(now), lcHeading, TerminalTheme.Green);
            // The scrollable height is myLynxHeight from the previous pass, since this pass
            // measures it only at the end.
            myLynxScroll = GUI.BeginScrollView(new Rect(area.x, area.y + 108f, area.width, Mathf.Max(80f, area.height - 108f)), myLynxScroll, new Rect(0f, 0f, contentWidth, myLynxHeight));
            LcCard(new Rect(0f, y, contentWidth, 202f));
            LcText(new Rect(16f, y + 12f, contentWidth - 32f, 30f), p.Lifetime ? "Lifetime Member" : "Lynx Member", lcTitle, null);
            LcText(new Rect(16f, y + 48f, contentWidth - 32f, 44f), p.Total + " / 100 Lynx Coins", lcNumber, TerminalTheme.Green);
            LcText(new Rect(16f, y + 94f, contentWidth - 32f, 24f), p.Lifetime ? "Lifetime Unlocked" : p.Remaining + " Coins to Lifetime", lcHeading, null);
            LcBar(16f, y + 128f, contentWidth - 32f, p.Total / 100f, TerminalTheme.Green);
            LcText(new Rect(16f, y + 146f, contentWidth - 32f, 46f), p.Lifetime ? "Plan: Lifetime · Unlocked " + LcDate(p.LifetimeUtc) : "Plan: " + m.Plan + "\n" + (m.SubscriptionActive(now) ? "Subscription active until: " : "Subscription inactive · Last period ended: ") + LcDate(m.SubscriptionUntilUtc), lcBody, null);
            y += 214f;
            LcCard(new Rect(0f, y, contentWidth, 64f));
            string[] labels = { "Subscription", "Referral", "Total" };
            // The two tracks are capped at 50 each, which together make the 100 total.
            string[] values = { m.SubscriptionCoins + " / 50 Coins", m.ReferralCoins + " / 50 Coins", p.Total + " / 100 Lynx Coins" };
            for (int i = 0; i < 3; i++)
            {
                // Splits the inner width into three equal columns, e.g. contentWidth 628 puts
                // labels at x 14, 214 and 414, each 194 wide.
                float x = 14f + i * (contentWidth - 28f) / 3f;
                LcText(new Rect(x, y + 8f, (contentWidth - 28f) / 3f - 6f, 20f), labels[i], lcSmall, null);
                LcText(new Rect(x, y + 30f, (contentWidth - 28f) / 3f - 6f, 30f), values[i], lcBody, TerminalTheme.Green);
            }
            y += 76f;
            // Lifetime profiles draw only the referral tile, so they always use one column, as do
            // narrow views.
            int columns = p.Lifetime || contentWidth < 850f ? 1 : 2;
            float trackWidth = (contentWidth - 10f * (columns - 1)) / columns;
            if (!p.Lifetime)
            {
                LcCard(new Rect(0f, y, trackWidth, 270f));
                LcText(new Rect(14f, y + 12f, trackWidth - 28f, 26f), "Subscription Progress", lcHeading, null);
                LcText(new Rect(14f, y + 47f, trackWidth - 28f, 30f), m.SubscriptionCoins + " / 50 Lynx Coins", lcTitle, TerminalTheme.Green);
                LcBar(14f, y + 87f, trackWidth - 28f, m.SubscriptionCoins / 50f, TerminalTheme.Green);
                LcText(new Rect(14f, y + 107f, trackWidth - 28f, 48f), m.PaidMonths + " paid months\nMaximum: 50 Coins", lcBody, null);
                LcText(new Rect(14f, y + 166f, trackWidth - 28f, 80f), m.NextSubscriptionCoins == 0 ? "Subscription path completed" : m.SubscriptionActive(now) ? "Next completed subscription month → +1 Coin" : "Subscription inactive · Resume your subscription to earn the next +1 Coin after a completed month.", lcBody, TerminalTheme.Blue);
                // In one column the referral tile goes below; in two columns y stays put so it
                // sits to the right.
                if (columns == 1) y += 282f;
            }
            float referralColumnX = columns == 2 ? trackWidth + 10f : 0f;
            LcCard(new Rect(referralColumnX, y, trackWidth, 270f));
            LcText(new Rect(referralColumnX + 14f, y + 12f, trackWidth - 28f, 26f), "Referral Progress", lcHeading, null);
            LcText(new Rect(referralColumnX + 14f, y + 47f, trackWidth - 28f, 30f), m.ReferralCoins + " / 50 Lynx Coins", lcTitle, TerminalTheme.Green);
            LcText(new Rect(referralColumnX + 14f, y + 86f, trackWidth - 28f, 24f), m.PaidReferrals + " Paid Referrals", lcHeading, TerminalTheme.Green);
            LcText(new Rect(referralColumnX + 14f, y + 113f, trackWidth - 28f, 20f), m.Referrals + " referrals · " + m.Qualified + " qualified", lcSmall, null);
            LcText(new Rect(referralColumnX + 14f, y + 139f, trackWidth - 28f, 30f), m.NextReferralCoins == 0 ? "Referral path completed · Invite tools remain available" : "Next paid referral → +" + m.NextReferralCoins + " Lynx Coins", lcBody, TerminalTheme.Blue);
            LcText(new Rect(referralColumnX + 14f, y + 175f, trackWidth - 28f, 22f), "Code: " + p.ReferralCode + " · Demo invite, not active", lcSmall, null);
            TerminalTextInput.TextField(new Rect(referralColumnX + 14f, y + 202f, trackWidth - 28f, 24f), p.ReferralLink);
            if (GUI.Button(new Rect(referralColumnX + 14f, y + 234f, trackWidth - 28f, 26f), myLynxCopyNotice ?? "Copy Invite Link", tabInactive)) { GUIUtility.systemCopyBuffer = p.ReferralLink; myLynxCopyNotice = "Demo link copied"; }
            // This single 282 step covers the shared row in two columns or the referral tile alone
            // in one column.
            y += 282f;
            if (!p.Lifetime)
            {
                string nextMonth = m.SubscriptionActive(now) ? "Next subscription month → +1 Coin" : "Resume subscription and complete a month → +1 Coin";
                // Both step rows take the height of the wrapped subscription text measured at the
                // step's inner width, at least 32.
                float rowHeight = Mathf.Max(32f, lcHeading.CalcHeight(new GUIContent(nextMonth), contentWidth - 56f) + 12f);
                int milestoneRows = (m.NextSubscriptionCoins > 0 ? 1 : 0) + (m.NextReferralCoins > 0 ? 1 : 0);
                // The card grows with the rows, e.g. two rows of 32 give 78 + 2 × 38 = 154.
                float milestoneCardHeight = 78f + milestoneRows * (rowHeight + 6f);
                LcCard(new Rect(0f, y, contentWidth, milestoneCardHeight));
                LcText(new Rect(14f, y + 12f, contentWidth - 28f, 24f), "Next Milestones", lcHeading, null);
                float stepY = y + 44f;
                if (m.NextSubscriptionCoins > 0) { DrawMemberStep(new Rect(14f, stepY, contentWidth - 28f, rowHeight), nextMonth); stepY += rowHeight + 6f; }
                if (m.NextReferralCoins > 0) { DrawMemberStep(new Rect(14f, stepY, contentWidth - 28f, rowHeight), "Next paid referral → +" + m.NextReferralCoins + " Coins"); stepY += rowHeight + 6f; }
                LcText(new Rect(14f, stepY + 2f, contentWidth - 28f, 22f), p.Remaining + " Coins remaining to Lifetime", lcSmall, null);
                y += milestoneCardHeight + 12f;
            }
            LcCard(new Rect(0f, y, contentWidth, 70f));
            LcText(new Rect(14f, y + 10f, contentWidth - 28f, 22f), p.Lifetime ? "Lifetime Unlocked" : "Path to Lifetime", lcSmall, null);
            LcText(new Rect(14f, y + 35f, contentWidth - 28f, 28f), "Subscription " + m.SubscriptionCoins + " + Referral " + m.ReferralCoins + " = " + p.Total + " / 100", lcBody, null);
            y += 82f;
            // Records where the history section starts in scroll coordinates.
            myLynxHistoryY = y;
            LcText(new Rect(0f, y, contentWidth, 28f), "Lynx Coins History", lcTitle, null);
            y += 38f;
            float filterX = 0f;
            // Clamps the stored filter to 0 through 3 before it picks the active tab.
            myLynxFilter = Mathf.Clamp(myLynxFilter, 0, 3);
            for (int i = 0; i < MemberFilters.Length; i++)
            {
                float width = lcBody.CalcSize(new GUIContent(MemberFilters[i])).x + 26f;
                if (filterX + width > contentWidth) { filterX = 0f; y += 34f; }
                if (GUI.Button(new Rect(filterX, y, width, 28f), MemberFilters[i], myLynxFilter == i ? tabActive : tabInactive)) myLynxFilter = i;
                filterX += width + 6f;
            }
            y += 40f;
            foreach (var item in p.History)
            {
                // Only entries that m.Matches accepts for the chosen filter are drawn, each taking
                // 66 pixels.
                if (!m.Matches(item, myLynxFilter)) continue;
                LcCard(new Rect(0f, y, contentWidth, 60f));
                LcText(new Rect(12f, y + 4f, contentWidth - 24f, 18f), LcDate(item.DateUtc) + " · " + item.Track, lcSmall, null);
                LcText(new Rect(12f, y + 25f, contentWidth - 174f, 32f), item.Description, lcBody, null);
                // Uses the singular label only when exactly one coin was earned.
                LcText(new Rect(contentWidth - 150f, y + 25f, 138f, 30f), "+" + item.Coins + (item.Coins == 1 ? " Lynx Coin" : " Lynx Coins"), lcHeading, TerminalTheme.Green);
                y += 66f;
            }
            // Stores the measured content height plus 16 of padding for the next pass's scroll
            // view.
            myLynxHeight = y + 16f;
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws the margin and leverage editor with the license limit, draft and working totals,
        /// and an APPLY button; when the training stack is on, that editor is drawn instead and
        /// nothing below runs.
        /// </summary>
        void DrawOrderApplySettings(ref float row, float width)
        {
            if (trade.TrainingStackEnabled)
            {
                DrawTrainingStackSettings(ref row, width);
                return;
            }
            // Drafts are seeded from the applied defaults only while null, so typed text survives
            // later frames.
            if (orderDraftMargin == null)
                orderDraftMargin = trade.defaultOrderMarginUsd.ToString("0.##", CultureInfo.InvariantCulture);
            if (orderDraftLeverage == null)
                orderDraftLeverage = trade.defaultLeverage.ToString(CultureInfo.InvariantCulture);
            bool verified = licenseClient != null && licenseClient.IsValidated;
            // EMU orders have no cap; REAL orders show Not verified without a validated license,
            // and Unlimited when the license is unlimited or its max is zero or negative.
            string limit = !trade.RealExecutionSelected ? "EMU · no license cap"
                : !verified ? "Not verified"
                : licenseClient.UnlimitedTrading || licenseClient.MaxOrderNotionalUsd <= 0f
                    ? "Unlimited"
                    : licenseClient.MaxOrderNotionalUsd.ToString("0.##", CultureInfo.InvariantCulture) + " USDT";
            DrawTradeSettingsValue(ref row, width, "Order profile", trade.RealExecutionSelected ? "REAL" : "EMU");
            DrawTradeSettingsValue(ref row, width, "License limit · order total", limit);
            string previousMargin = orderDraftMargin, previousLeverage = orderDraftLeverage;
            orderDraftMargin = DrawSignalSettingRow(ref row, width, "Margin, USDT", orderDraftMargin,
                "Order total = margin x leverage. Changes require Apply.", 120f);
            orderDraftLeverage = DrawSignalSettingRow(ref row, width, "Leverage, 1-20x", orderDraftLeverage,
                "Changes require Apply.", 120f);
            // Editing either field clears the last apply result so an old message doesn't describe
            // the new draft.
            if (previousMargin != orderDraftMargin || previousLeverage != orderDraftLeverage) { orderApplyNotice = null; orderApplyFailed = false; }
            // A comma is read as a decimal point, e.g. "12,5" parses as 12.5, and the margin must
            // be finite and at least 0.01.
            bool marginReady = float.TryParse(orderDraftMargin.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedMargin)
                && float.IsFinite(parsedMargin) && parsedMargin >= 0.01f;
            // Leverage must be a whole number from 1 to 20.
            bool leverageReady = int.TryParse(orderDraftLeverage, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedLeverage) && parsedLeverage >= 1 && parsedLeverage <= 20;
            // The draft total is margin times leverage in double, e.g. 12.5 × 8 shows 100.
            DrawTradeSettingsValue(ref row, width, "Draft order total, USDT",
                marginReady && leverageReady ? ((double)parsedMargin * parsedLeverage).ToString("0.##", CultureInfo.InvariantCulture) : "Enter valid values");
            if (GUI.Button(new Rect(width * 0.5f, row, width * 0.5f - 8f, 30f), "APPLY", panel))
            {
                // Invalid drafts fail locally without calling the trade.
                if (!marginReady || !leverageReady) { orderApplyFailed = true; orderApplyNotice = "Enter a valid margin and leverage from 1 to 20."; }
                else
                {
                    // The trade decides with the license and fills the notice; on failure the
                    // upgrade prompt gets the attempted values, and on success the drafts are
                    // copied into orderMarginText and leverageText.
                    orderApplyFailed = !trade.TryApplyOrderDefaults(parsedMargin, parsedLeverage, licenseClient, out orderApplyNotice);
                    if (orderApplyFailed) ShowOrderLicenseUpgrade(parsedMargin, parsedLeverage);
                    if (!orderApplyFailed) { orderMarginText = orderDraftMargin; leverageText = orderDraftLeverage; }
                }
            }
            row += 38f;
            DrawTradeSettingsValue(ref row, width, "Working order total, USDT",
                (trade.defaultOrderMarginUsd * trade.defaultLeverage).ToString("0.##", CultureInfo.InvariantCulture));
            string status = orderApplyNotice ?? "Draft values are not active until Apply. Existing orders are not changed.";
            // Checks the applied total, not the draft, against a limited license on verified REAL
            // trading, with a 0.0001 tolerance for float rounding; this warning replaces any apply
            // notice.
            bool exceedsLicense = trade.RealExecutionSelected && verified && !licenseClient.UnlimitedTrading
                && licenseClient.MaxOrderNotionalUsd > 0f && (double)trade.defaultOrderMarginUsd * trade.defaultLeverage > licenseClient.MaxOrderNotionalUsd + 0.0001;
            if (exceedsLicense) status = "Working order exceeds the current license limit. Apply a smaller size before trading.";
            var noteStyle = new GUIStyle(muted) { wordWrap = true };
            noteStyle.normal.textColor = orderApplyFailed || exceedsLicense ? TerminalTheme.Red : muted.normal.textColor;
            // The note wraps to its text height, at least 32, and row moves past it.
            float noteHeight = Mathf.Max(32f, noteStyle.CalcHeight(new GUIContent(status), width - 16f));
            GUI.Label(new Rect(8f, row, width - 16f, noteHeight), status, noteStyle);
            row += noteHeight + 8f;
        }

        /// <summary>
        /// Milliseconds of real time since startup, the clock that captured deadlines are compared
        /// with.
        /// </summary>
        long ContractInputNow => (long)(Time.realtimeSinceStartupAsDouble * 1000.0);

        /// <summary>
        /// Builds a settings fingerprint from the entry-settings stamp, the smart take-profit flag,
        /// the manual target for the symbol (0 when missing, round-trip formatted) and the selected
        /// side; any change makes it differ from the captured one.
        /// </summary>
        string ContractInputSettings(ChartTabContext tab)
            => EntrySettingsStamp() + "|" + trade.SmartTakeProfitEnabled + "|"
                + (trade.ManualTakeProfitTarget?.Invoke(tab.Instrument.Symbol) ?? 0f)
                    .ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                + "|" + tab.SelectedPositionSide;

        /// <summary>
        /// Returns null while the captured entry is still valid, otherwise the cancel message,
        /// checking global trading state first, then tab identity, then the exchange owner.
        /// </summary>
        string PendingContractInputInvalid(CapturedContractInput captured)
        {
            // Any change to the component, trade object or simulator, training or offline mode, a
            // requested update, REAL selection or chart input blocking cancels the entry.
            if (!isActiveAndEnabled || trade != captured.Trade || simulator == null
                || !simulator.HasActiveSymbol || TrainingSession.Enabled || simulator.IsOfflineTraining
                || TerminalUpdateManager.InstallationRequested
                || licenseClient?.CanUseRealTrading != true
                || !trade.RealExecutionSelected
                || ChartTradingInputBlocked)
                return "Pending entry cancelled: trading or workspace state changed. No order was sent.";
            // The selected tab must still be the captured one, with the same revision, instrument,
            // trading context and settings fingerprint.
            ChartTabContext current = simulator.GetTabContext(simulator.SelectedSymbolIndex);
            if (current == null || current.Id != captured.TabId
                || current.TradingRevision != captured.Revision
                || !current.Instrument.Equals(captured.Instrument)
                || current.Trading == null
                || !current.Trading.Equals(captured.Context)
                || ContractInputSettings(current) != captured.Settings
                || (captured.Stop != null && !captured.Stop.IsCurrent))
                return "Pending entry cancelled: chart, account or entry settings changed. No order was sent.";
            if (BingxRoot == null)
                return "Pending entry cancelled: the original exchange owner changed.";
            // A missing reason falls back to the owner-changed message.
            if (!BingxRoot.CanWaitForContractEntry(current, captured.Generation, out _, out string reason))
                return reason ?? "Pending entry cancelled: the original exchange owner changed.";
            return null;
        }

        /// <summary>
        /// Drives the pending entry with the current time, the validity check, a readiness test
        /// that the tab has a contract lane with facts for the instrument, the dispatcher and the
        /// notice display.
        /// </summary>
        void TickPendingContractInput()
        {
            pendingContractInput.Tick(ContractInputNow, PendingContractInputInvalid,
                captured => BingxRoot.TryGetContractLane(captured.Tab, out TerminalExecutionLane lane, out _)
                    && lane.TryGetFacts(captured.Instrument, out PreparationFacts _),
                DispatchCapturedContractInput,
                message => ShowContractEntryNotice(message));
        }

        void DispatchCapturedContractInput(CapturedContractInput captured)
        {
            // Rechecks at send time: an expired deadline wins over every other reason, then the
            // same validity check as while waiting.
            string invalid = ContractInputNow >= captured.Deadline ? "Entry expired. No order was sent."
                : PendingContractInputInvalid(captured);
            if (invalid != null)
            {
                ShowContractEntryNotice(invalid);
                return;
            }
            // Sends with the captured limit price and smart stop rather than current values.
            PlaceContractEntry(false, captured.LimitPrice, captured.SmartStop, captured);
        }
    }
}
