/*
 * Draws the per-tab account panel with IMGUI and overlays the bound account's price levels on the
 * chart. DrawTabAccount runs every GUI pass: it resets per-tab inputs when the selected tab
 * changes, and shows a bind prompt while the tab has no trading context. Otherwise it reads a
 * snapshot of positions and orders and lays out fixed-height control blocks inside a scroll view.
 * Every action button is enabled only under its own condition, and the panel restores GUI.enabled
 * after each block so that one block's gate never leaks into the next. Entry sends are two-step: a
 * check stores a preview, and any settings change afterwards discards it.
 */
using System;
using System.Globalization;
using System.Linq;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench
{
public sealed partial class TerminalOverlay : MonoBehaviour
{
    private void DrawTabAccount(Rect bounds)
    {
        var tab = simulator.GetTabContext(simulator.SelectedSymbolIndex);
        var exchangeRoot = BingxRoot;
        if (tab == null || exchangeRoot == null)
        {
            return;
        }
        // Per-tab inputs and the checked preview are cleared when another tab is selected. Without
        // this, prices typed or checked for one symbol would carry over to a different
        // instrument's account.
        if (accountPanelTabId != tab.Id)
        {
            accountPanelTabId = tab.Id;
            tabAccountScroll = Vector2.zero;
            tabAccountNotice = null;
            tabEntryCheckText = null;
            tabEntryPreview = null;
            tabEntryLimit = false;
            tabEntryLimitPrice = "";
            tabExitQuantity = "0";
            tabExitPrice = "";
            tabProtectionPrice = "";
            tabMovePrice = "";
        }
        // tabEntrySettings holds the settings stamp taken when the preview was made. If the trade
        // settings have changed since then, the preview is dropped, so an entry is never sent on
        // outdated margin, leverage or SL/TP.
        if (tabEntryPreview != null && tabEntrySettings != EntrySettingsStamp())
        {
            tabEntryPreview = null;
            tabEntryCheckText = "Settings changed; check again.";
        }
        // Trading counts as on only when the tab's bound context equals the root's currently
        // connected context and that connection has trading enabled. A tab bound to any other
        // context is shown read only.
        bool boundAccountTradingEnabled = tab.Trading.HasValue
            && exchangeRoot.BingXContext.HasValue
            && tab.Trading.Value.Equals(exchangeRoot.BingXContext.Value)
            && exchangeRoot.BingXTradingEnabled;
        GUI.Label(new Rect(bounds.x, bounds.y, bounds.width, 22f), "ACCOUNT / " + tab.Instrument.Symbol + (boundAccountTradingEnabled ? " · TRADING ON" : " · READ ONLY"), header);
        // Unbound branch: a notice from the last bind attempt takes priority over the computed
        // status. For example, if an account is connected but Accepts rejects this instrument, the
        // button stays disabled and the VST message appears.
        if (!tab.Trading.HasValue)
        {
            bool accountReady = exchangeRoot.BingXContext.HasValue;
            bool compatible = accountReady
                && exchangeRoot.BingXContext.Value.Accepts(tab.Instrument);
            string status = !accountReady
                ? "Connect an account in Connections."
                : !compatible ? "Connected VST account cannot bind to this Mainnet chart."
                : "Bind the connected Mainnet account to show its positions and orders.";
            GUI.Label(new Rect(bounds.x, bounds.y + 26f, bounds.width, 48f), tabAccountNotice ?? status, new GUIStyle(muted) { wordWrap = true });
            // The caller's GUI.enabled is saved and restored so that disabling the bind button
            // does not disable controls drawn after this method.
            bool previous = GUI.enabled;
            GUI.enabled = previous && compatible;
            if (GUI.Button(new Rect(bounds.x, bounds.y + 80f, bounds.width, 26f), "Bind account / read only", panel))
            {
                exchangeRoot.TryBindTabAccount(tab, exchangeRoot.BingXContext.Value, out tabAccountNotice);
            }
            GUI.enabled = previous;
            return;
        }
        var context = tab.Trading.Value;
        string profile = context.Connection.ProfileId;
        // Only the first eight characters of the profile id are shown; Math.Min keeps Substring
        // from throwing on shorter ids.
        GUI.Label(new Rect(bounds.x, bounds.y + 24f, bounds.width - 80f, 22f),
            context.Connection.Venue.Exchange + " · " + context.Connection.Venue.Environment + " · " + profile.Substring(0, Math.Min(8, profile.Length)),
            muted);
        if (GUI.Button(new Rect(bounds.xMax - 74f, bounds.y + 24f, 74f, 22f), "Unbind", panel))
        {
            // Unbinding also drops the preview, so an entry checked against this account cannot be
            // sent later. The method returns at once because the rest of the panel needs a bound
            // context.
            tab.ClearTrading();
            tabEntryCheckText = null;
            tabEntryPreview = null;
            return;
        }
        TabAccountView view;
        // A view that can be read but is not fresh is still shown, labelled STALE. Almost every
        // action below requires fresh, so stale data is view-only.
        if (!exchangeRoot.TryReadTabAccount(tab, out view, out bool fresh))
        {
            GUI.Label(new Rect(bounds.x, bounds.y + 52f, bounds.width, 40f), "Account unavailable. Reconnect the original account.", muted);
            return;
        }
        GUI.Label(new Rect(bounds.x, bounds.y + 50f, bounds.width, 22f),
            (fresh ? "" : "STALE · ") + "Positions " + view.Positions.Count + " · Orders " + view.Orders.Count,
            fresh ? label : muted);
        Rect rowArea = new Rect(bounds.x, bounds.y + 78f, bounds.width, bounds.height - 78f);
        var notice = new GUIStyle(muted) { wordWrap = true };
        // A check result or status message replaces the default guidance, and live status lines
        // from the root are appended after it.
        string adapterNotice = tabEntryCheckText ?? "Uses margin, leverage and SL/TP from Trade settings, including Smart SL"
            + " when enabled. Checks do not change exchange leverage. GTC limit orders can fill immediately;"
            + " they are not post-only.";
        var lastCommand = exchangeRoot.LastBingXCommandResult;
        adapterNotice += "\nSL/TP maintenance: " + exchangeRoot.BingXProtectionSizingStatus;
        adapterNotice += "\n" + exchangeRoot.ProtectionDragNotice;
        adapterNotice += "\nStrategies: " + exchangeRoot.BingXDynamicExitNotice
            + "\nChase: " + exchangeRoot.BingXChaseNotice;
        adapterNotice += "\nExecutions: " + exchangeRoot.BingXExecutionNotice;
        // The last command result is shown only when its intent targets this tab's context and
        // instrument, so outcomes from another chart do not appear here.
        if (lastCommand.HasValue
            && lastCommand.Value.Intent.Context.Equals(context) && lastCommand.Value.Intent.Instrument.Equals(tab.Instrument))
        {
            adapterNotice += "\nLast command: " + lastCommand.Value.Outcome + " · " + lastCommand.Value.Message;
        }
        // The notice height is measured at the scroll content width (bounds.width - 20) and never
        // drops below 82. Everything from the batch buttons down is offset by this value.
        float noticeHeight = Math.Max(82f, notice.CalcHeight(new GUIContent(adapterNotice), bounds.width - 20f));
        // The last batch control ends at batchY + 340, which is 546 + noticeHeight, so the rows
        // start 42 below it. With noticeHeight 82, batchY is 288 and rowsTop is 670.
        float rowsTop = 588f + noticeHeight;
        // Uses the same filter as the saved-automation loop further down, and the same per-row
        // heights that loop and the order loop add to y (74 and 156). These must stay in step, or
        // the scroll area will clip rows.
        float ownedHeight = exchangeRoot.BingXDynamicExits.Count(strategy =>
            strategy.Position.Context.Equals(context)
            && strategy.Position.Instrument.Equals(tab.Instrument)
            && strategy.Phase != DynamicExitPhase.Active
            && !view.Positions.Any(position => position.Key.Equals(strategy.Position))) * 74
            + view.Orders.Count * 156;
        // Worked example: noticeHeight 82, two positions, three orders and one orphan strategy
        // give 670 + 24 + 856 + 74 + 468 = 2092. The extra 24 leaves room for the footer label.
        float contentHeight = Math.Max(rowArea.height, rowsTop + 24f + (view.Positions.Count * 428f) + ownedHeight);
        tabAccountScroll = GUI.BeginScrollView(rowArea, tabAccountScroll, new Rect(0, 0, bounds.width - 20f, contentHeight));
        bool wasEnabled = GUI.enabled;
        // When trading is on, the disable button is always available. Turning trading on
        // additionally requires that no enable operation, command or entry check is running.
        GUI.enabled = wasEnabled && (boundAccountTradingEnabled
            || (!tradingEnableOperation.Busy && !exchangeRoot.BingXCommandInFlight
                && !tabEntryCheckBusy));
        if (GUI.Button(new Rect(0f, 0f, 388f, 26f),
            boundAccountTradingEnabled ? "Disable account trading"
            : context.Connection.Venue.Environment == ExchangeEnvironment.Testnet
                ? "Enable VST account trading" : "Enable MAINNET trading / real funds", panel))
        {
            SetConnectionTrading(1, !boundAccountTradingEnabled);
            // The connection action's notice is shown in the check text area. When trading is
            // being turned off, the preview is discarded and a specific message replaces that
            // notice.
            tabEntryCheckText = connectionActionNotice;
            if (boundAccountTradingEnabled)
            {
                tabEntryPreview = null;
                tabEntryCheckText = "Account trading disabled. Check again before the next entry.";
            }
        }
        // Entry inputs and checks require fresh data and no check, refresh or command already in
        // progress.
        GUI.enabled = wasEnabled && fresh && !tabEntryCheckBusy && !exchangeRoot.BingXRefreshing
            && !exchangeRoot.BingXCommandInFlight;
        // The stamp is taken before the toggle and price field and compared after them. An edit
        // made in this frame that changes the stamp therefore invalidates the preview straight
        // away.
        string entrySettings = EntrySettingsStamp();
        tabEntryLimit = GUI.Toggle(new Rect(0f, 32f, 110f, 26f), tabEntryLimit, "LIMIT / GTC");
        if (tabEntryLimit)
        {
            tabEntryLimitPrice = TerminalTextInput.TextField(new Rect(118f, 32f, 270f, 26f), tabEntryLimitPrice);
        }
        else
        {
            GUI.Label(new Rect(118f, 32f, 270f, 26f), "Market entry", muted);
        }
        if (entrySettings != EntrySettingsStamp())
        {
            tabEntryPreview = null;
            tabEntryCheckText = "Entry changed; check again.";
        }
        if (GUI.Button(new Rect(0f, 64f, 190f, 26f), "Check LONG / no order", panel))
        {
            CheckTabEntry(tab, true);
        }
        if (GUI.Button(new Rect(198f, 64f, 190f, 26f), "Check SHORT / no order", panel))
        {
            CheckTabEntry(tab, false);
        }
        // Sending depends only on the root accepting the stored preview, not on the gate above.
        // The label reflects chase, limit or market mode.
        GUI.enabled = wasEnabled && exchangeRoot.CanSubmitTabEntry(tab, tabEntryPreview);
        if (GUI.Button(new Rect(0f, 96f, 388f, 26f), tabEntryChase ? "Send checked managed CHASE"
            : tabEntryLimit ? "Send checked LIMIT entry"
            : "Send checked MARKET entry", panel))
        {
            SendTabEntry(tab);
        }
        GUI.enabled = wasEnabled && fresh && !tabEntryCheckBusy && !exchangeRoot.BingXRefreshing
            && !exchangeRoot.BingXCommandInFlight;
        if (GUI.Button(new Rect(0f, 128f, 190f, 26f),
            (tab.SelectedPositionSide == PositionSide.Long ? "✓ " : "") + "Target LONG / hotkeys", panel))
        {
            SelectBingXTarget(tab, PositionSide.Long);
        }
        if (GUI.Button(new Rect(198f, 128f, 190f, 26f),
            (tab.SelectedPositionSide == PositionSide.Short ? "✓ " : "") + "Target SHORT / hotkeys", panel))
        {
            SelectBingXTarget(tab, PositionSide.Short);
        }
        // Setting leverage needs trade settings and enabled trading. In hedge mode it also needs a
        // selected side; otherwise the label reads BOTH. With no trade settings, the label shows
        // 0x and the button stays disabled.
        GUI.enabled = wasEnabled && trade != null && boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
            && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight
            && (!exchangeRoot.BingXHedgeMode || tab.SelectedPositionSide != null);
        if (GUI.Button(new Rect(0f, 160f, 388f, 26f), "Set " + (exchangeRoot.BingXHedgeMode ? tab.SelectedPositionSide.ToString() : "BOTH")
            + " leverage " + (trade != null ? trade.defaultLeverage : 0) + "x / no order", panel))
        {
            SetTabLeverage(tab);
        }
        GUI.enabled = wasEnabled;
        GUI.Label(new Rect(0f, 192f, bounds.width - 20f, noticeHeight), adapterNotice, notice);
        // Counts batch entry orders in scope. In hedge mode with a side selected, only orders
        // whose scope matches that side are counted. For example, Short selected with two
        // HedgeLong and one HedgeShort entry order gives 1. A count of 0 disables the cancel
        // button.
        int localOwnedOrders = 0;
        foreach (var localOrder in view.Orders)
        {
            if (TerminalExchangeSessions.IsBatchEntryOrder(localOrder)
                && (!exchangeRoot.BingXHedgeMode || tab.SelectedPositionSide == null
                    || localOrder.Position.Scope == (tab.SelectedPositionSide == PositionSide.Long
                        ? PositionScope.Long : PositionScope.Short)))
            {
                localOwnedOrders++;
            }
        }
        // The batch block starts 14 below the notice label, which begins at 192.
        float batchY = 206f + noticeHeight;
        GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
            && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight
            && localOwnedOrders > 0;
        if (GUI.Button(new Rect(0f, batchY, 388f, 26f),
            "Cancel entry limits / " + (exchangeRoot.BingXHedgeMode && tab.SelectedPositionSide != null
                ? tab.SelectedPositionSide.ToString() : "ALL sides") + " (" + localOwnedOrders + ")", panel))
        {
            RunTabBatch(tab, false);
        }
        // The cancel-and-close batch needs at least one open position, while the cancel-only batch
        // above needs at least one in-scope entry order.
        GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
            && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight
            && view.Positions.Count > 0;
        if (GUI.Button(new Rect(0f, batchY + 30f, 388f, 26f),
            "Cancel entries + close / " + (exchangeRoot.BingXHedgeMode && tab.SelectedPositionSide != null
                ? tab.SelectedPositionSide.ToString() : "ALL sides") + " / market", panel))
        {
            RunTabBatch(tab, true);
        }
        GUI.enabled = wasEnabled;
        GUI.Label(new Rect(0f, batchY + 60f, bounds.width - 20f, 28f), "Tracked orphan SL/TP clean up after close; other orders stay.", muted);
        GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
            && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight
            && view.Orders.Count > 0;
        if (GUI.Button(new Rect(0f, batchY + 90f, 388f, 26f),
            "Cancel ALL orders / " + tab.Instrument.Symbol + " (" + view.Orders.Count + ")", panel))
        {
            RunTabAllOrders(tab, false);
        }
        // Cancel ALL + close is enabled when there is either an order to cancel or a position to
        // close.
        GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
            && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight
            && (view.Orders.Count > 0 || view.Positions.Count > 0);
        if (GUI.Button(new Rect(0f, batchY + 120f, 388f, 26f),
            "Cancel ALL + close / " + tab.Instrument.Symbol, panel))
        {
            RunTabAllOrders(tab, true);
        }
        GUI.enabled = wasEnabled;
        GUI.Label(new Rect(0f, batchY + 150f, bounds.width - 20f, 28f),
            "ALL includes exit orders and SL/TP. Original account only.", muted);
        GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
            && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight;
        if (GUI.Button(new Rect(0f, batchY + 180f, 388f, 26f),
            "Check account cancel scope / Ctrl+C", panel))
        {
            CheckAccountCancel(tab);
        }
        // Account-wide cancel is a two-step operation: the check stores tabAccountCancelPreview,
        // and sending is allowed only while the root accepts that preview.
        GUI.enabled = wasEnabled && exchangeRoot.CanSubmitAccountCancel(tab, tabAccountCancelPreview);
        if (GUI.Button(new Rect(0f, batchY + 210f, 388f, 26f),
            "Cancel ALL on checked symbols / repeat Ctrl+C", panel))
        {
            SendAccountCancel(tab);
        }
        GUI.enabled = wasEnabled;
        GUI.Label(new Rect(0f, batchY + 240f, bounds.width - 20f, 40f),
            tabAccountCancelPreview == null
                ? "Scope: active LIMIT symbols; fallback current symbol."
                : "Checked: " + tabAccountCancelPreview.Label,
            muted);
        // Chase checks are disabled while a chase is unresolved, and the stop button below is
        // enabled only then, so the two can never be active together.
        GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && trade != null
            && !tabEntryCheckBusy && !exchangeRoot.BingXCommandInFlight
            && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXChaseUnresolved;
        if (GUI.Button(new Rect(0f, batchY + 282f, 190f, 26f),
            "Check Chase / limit SL", panel))
        {
            CheckTabChase(tab, false);
        }
        if (GUI.Button(new Rect(198f, batchY + 282f, 190f, 26f),
            "Check Chase / Smart SL", panel))
        {
            CheckTabChase(tab, true);
        }
        GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && exchangeRoot.BingXChaseUnresolved
            && !tabEntryCheckBusy && !exchangeRoot.BingXCommandInFlight
            && !exchangeRoot.BingXRefreshing;
        if (GUI.Button(new Rect(0f, batchY + 314f, 388f, 26f),
            "Stop original Chase / verify remainder", panel))
        {
            StopTabChase(tab);
        }
        GUI.enabled = wasEnabled;
        float y = rowsTop;
        // Each position takes a 428-high block. The exit quantity, exit price and protection price
        // fields are single values shared by every position row.
        foreach (var position in view.Positions)
        {
            GUI.Label(new Rect(0f, y, bounds.width - 20f, 62f),
                position.Key.Side + " " + AccountNumber(position.Quantity) + " @ " + AccountNumber(position.EntryPrice)
                + "\nPnL " + AccountNumber(position.UnrealizedPnl)
                + " · SL " + AccountNumber(position.StopLoss) + " · TP " + AccountNumber(position.TakeProfit), muted);
            GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
                && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight;
            if (GUI.Button(new Rect(0f, y + 64f, 388f, 26f),
                "Close this " + position.Key.Side + " position / market", panel))
            {
                CloseTabPosition(tab, position);
            }
            GUI.Label(new Rect(0f, y + 94f, 95f, 22f), "Qty (0 = all)", muted);
            tabExitQuantity = TerminalTextInput.TextField(new Rect(96f, y + 94f, 94f, 22f), tabExitQuantity);
            GUI.Label(new Rect(198f, y + 94f, 50f, 22f), "Price", muted);
            tabExitPrice = TerminalTextInput.TextField(new Rect(250f, y + 94f, 138f, 22f), tabExitPrice);
            // Relies on the gate set just above for the close button. The two trailing flags
            // select limit versus market and half versus the typed quantity.
            if (GUI.Button(new Rect(0f, y + 120f, 190f, 26f), "Exit qty / MARKET", panel))
            {
                SendTabExit(tab, position, false, false);
            }
            GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
                && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight;
            if (GUI.Button(new Rect(198f, y + 120f, 190f, 26f), "Exit qty / LIMIT", panel))
            {
                SendTabExit(tab, position, true, false);
            }
            GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
                && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight;
            if (GUI.Button(new Rect(0f, y + 150f, 190f, 26f), "Exit half / MARKET", panel))
            {
                SendTabExit(tab, position, false, true);
            }
            GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
                && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight;
            if (GUI.Button(new Rect(198f, y + 150f, 190f, 26f), "Exit half / LIMIT", panel))
            {
                SendTabExit(tab, position, true, true);
            }
            GUI.Label(new Rect(0f, y + 180f, 388f, 22f),
                "Rounded down; protection syncs after account refresh.", muted);
            GUI.enabled = wasEnabled;
            GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
                && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight;
            GUI.Label(new Rect(0f, y + 204f, 190f, 22f), "SL/TP trigger / last price", muted);
            tabProtectionPrice = TerminalTextInput.TextField(new Rect(198f, y + 204f, 190f, 22f), tabProtectionPrice);
            if (GUI.Button(new Rect(0f, y + 232f, 190f, 26f), "Set / move SL", panel))
            {
                SendTabProtection(tab, position, true);
            }
            GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
                && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight;
            if (GUI.Button(new Rect(198f, y + 232f, 190f, 26f), "Set / move TP", panel))
            {
                SendTabProtection(tab, position, false);
            }
            GUI.enabled = wasEnabled;
            // The first flag gates trading actions. The second omits the trading-enabled
            // requirement and needs only fresh data and idle state.
            DrawBingXDynamicExit(tab, position, y + 270f,
                boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
                    && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight,
                fresh && !tabEntryCheckBusy && !exchangeRoot.BingXRefreshing
                    && !exchangeRoot.BingXCommandInFlight);
            y += 428f;
        }
        // Lists saved strategies for this account and instrument that are not active and whose
        // position is no longer in the view. Their stop button does not require trading to be
        // enabled.
        foreach (DynamicExitStrategy strategy in exchangeRoot.BingXDynamicExits)
        {
            if (!strategy.Position.Context.Equals(context)
                || !strategy.Position.Instrument.Equals(tab.Instrument)
                || strategy.Phase == DynamicExitPhase.Active
                || view.Positions.Any(position => position.Key.Equals(strategy.Position)))
            {
                continue;
            }
            GUI.Label(new Rect(0f, y, 388f, 40f),
                "Saved automation: " + strategy.Phase + " · " + strategy.Reason,
                new GUIStyle(muted) { wordWrap = true });
            GUI.enabled = wasEnabled && fresh && !exchangeRoot.BingXRefreshing
                && !exchangeRoot.BingXCommandInFlight;
            if (GUI.Button(new Rect(0f, y + 42f, 388f, 26f),
                "Stop saved automation / retain exchange orders", panel))
            {
                StopBingXDynamicExit(tab, strategy.Position);
            }
            GUI.enabled = wasEnabled;
            y += 74f;
        }
        foreach (var order in view.Orders)
        {
            GUI.Label(new Rect(0f, y, bounds.width - 20f, 62f),
                order.Side + " " + order.OrderType + " " + AccountNumber(order.Quantity) + " @ " + AccountNumber(order.Price)
                + " · filled " + AccountNumber(order.FilledQuantity)
                + "\nTrigger " + AccountNumber(order.TriggerPrice) + " " + order.TriggerBy
                + "\n" + order.NativeStatus + " · " + order.ExchangeId, muted);
            GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && !tabEntryCheckBusy
                && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight;
            if (GUI.Button(new Rect(0f, y + 64f, 388f, 26f), "Cancel this " + order.OrderType + " / may remove protection", panel))
            {
                CancelTabOrder(tab, order);
            }
            GUI.enabled = wasEnabled;
            // Only LIMIT orders can be moved, and the price field is shared by all order rows.
            GUI.enabled = wasEnabled && boundAccountTradingEnabled && fresh && order.OrderType == "LIMIT"
                && !tabEntryCheckBusy && !exchangeRoot.BingXRefreshing && !exchangeRoot.BingXCommandInFlight;
            tabMovePrice = TerminalTextInput.TextField(new Rect(0f, y + 96f, 190f, 26f), tabMovePrice);
            if (GUI.Button(new Rect(198f, y + 96f, 190f, 26f), "Move LIMIT / GTC", panel))
            {
                MoveTabLimit(tab, order);
            }
            GUI.enabled = wasEnabled;
            GUI.Label(new Rect(0f, y + 126f, 388f, 24f),
                "Remaining qty + original fixed SL/TP; may fill now.", muted);
            y += 156f;
        }
        GUI.Label(new Rect(0f, y, bounds.width - 20f, 22f), "SL/TP shown only when coverage is observed; stale is not verified.", muted);
        GUI.EndScrollView();
    }

    /// <summary>
    /// Prints up to eight decimals with invariant culture and drops trailing zeros. For example,
    /// 0.12500000 becomes "0.125" and 42 becomes "42"; null becomes an em dash.
    /// </summary>
    private static string AccountNumber(decimal? value)
        => value.HasValue ? value.Value.ToString("0.########", CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// Places tags for each position's entry, stop loss and take profit, then for orders not
    /// already shown as position protection. The freshness flag is passed through so stale tags can
    /// be drawn differently.
    /// </summary>
    private void DrawAccountLevelLabels(float scale)
    {
        // Needs the chart, depth, main camera and exchange root all present before projecting any
        // level.
        if (chart == null || depth == null || Camera.main == null || BingxRoot == null)
        {
            return;
        }
        var tab = simulator.GetTabContext(simulator.SelectedSymbolIndex);
        TabAccountView view;
        if (!BingxRoot.TryReadTabAccount(tab, out view, out bool fresh))
        {
            return;
        }
        foreach (var position in view.Positions)
        {
            // The fourth argument is false for the entry tag and true for the stop-loss and
            // take-profit tags.
            DrawAccountTradeTag(position, position.EntryPrice, TerminalTheme.Rgb(170, 78, 112, 1f), false, fresh, scale);
            DrawAccountTradeTag(position, position.StopLoss, TerminalTheme.Red, true, fresh, scale);
            DrawAccountTradeTag(position, position.TakeProfit, TerminalTheme.Green, true, fresh, scale);
        }
        foreach (var order in view.Orders)
        {
            if (IsDisplayedPositionProtection(view, order))
            {
                continue;
            }
            // LIMIT orders without a positive trigger price are skipped; only trigger orders and
            // other order types get an amber tag.
            if (order.OrderType == "LIMIT" && (!order.TriggerPrice.HasValue || order.TriggerPrice.Value <= 0m))
            {
                continue;
            }
            AccountLevelTag(TabAccountView.OrderLevelPrice(order),
                order.OrderType + " " + order.Side + " " + AccountNumber(order.Quantity),
                TerminalTheme.Amber, fresh, scale);
        }
    }
}
}
