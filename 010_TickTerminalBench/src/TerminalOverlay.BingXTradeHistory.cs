/*
 * Draws parts of the trading overlay with Unity's immediate-mode GUI, so every method here runs on
 * each GUI event and rebuilds its layout from fields that persist between frames. A modal confirms
 * archiving the trade history, and a cached setting masks account balances. Balance text comes
 * from one of three sources: the BingX paper or contract portfolio, a sum of real connection
 * balances, or the emulator's own balance. Two fire-and-forget async helpers check or stop a chase
 * entry for a chart tab and report back through tabEntryCheckText. The BingX history page switches
 * between a read-only startup recovery review and a filtered closed-trade table with statistics
 * and per-trade fills.
 */
namespace TickTerminalBench
{
    using UnityEngine;

    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Draws a centred modal over a dimmed full-screen backdrop; closing, Cancel, Escape and
        /// confirming all clear ArchiveConfirmBlocksInput.
        /// </summary>
        void DrawArchiveConfirm(float width, float height)
        {
            // Caps the panel at 520 px but keeps 12 px margins on each side of a narrow window.
            var panelWidth = Mathf.Min(520f, width - 24f);
            var panelHeight = 240f;
            var rect = new Rect((width - panelWidth) * 0.5f, (height - panelHeight) * 0.5f, panelWidth, panelHeight);
            DrawSolidRect(new Rect(0, 0, width, height), new Color(0, 0, 0, 0.76f));
            GUI.Box(rect, GUIContent.none, panelStatic);
            DrawSolidRect(new Rect(rect.x, rect.y, panelWidth, 3f), TerminalTheme.Amber);
            GUI.Label(new Rect(rect.x + 22f, rect.y + 18f, panelWidth - 72f, 28f), "ARCHIVE TRADE HISTORY?", header);
            if (GUI.Button(new Rect(rect.xMax - 42f, rect.y + 12f, 28f, 28f), "X", panel)) { ArchiveConfirmBlocksInput = false; }
            var messageStyle = new GUIStyle(label) { wordWrap = true };
            // The count comes from StatsHistorySource, and it is read only when trade is set, so a
            // missing simulator shows 0.
            var count = trade != null ? StatsHistorySource.Count : 0;
            GUI.Label(new Rect(rect.x + 22f, rect.y + 62f, panelWidth - 44f, 110f),
                "Archive all " + count + " trades in the current history and clear the table?\n\nThis includes trades hidden by filters, in both Real and Emulator modes. Saved trades will remain available in ARCHIVES.",
                messageStyle);
            const float gap = 10f;
            // Splits the inner width (panel minus 22 px padding on each side) into two equal
            // buttons with a 10 px gap; at 520 px each button is 233 px.
            var buttonWidth = (panelWidth - 44f - gap) * 0.5f;
            if (GUI.Button(new Rect(rect.x + 22f, rect.yMax - 54f, buttonWidth, 32f), "CANCEL", panel))
            { ArchiveConfirmBlocksInput = false; }
            if (GUI.Button(new Rect(rect.x + 22f + buttonWidth + gap, rect.yMax - 54f, buttonWidth, 32f), "ARCHIVE+CLEAR", tabActive))
            {
                ArchiveConfirmBlocksInput = false;
                // An installed override replaces the built-in archive-and-clear, so only one of
                // them runs per confirmation.
                if (ArchiveConfirmedOverride != null) ArchiveConfirmedOverride();
                else ArchiveAndClearTradeHistory();
            }
            // Escape is consumed so it does not also reach controls drawn after the modal.
            if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
            { ArchiveConfirmBlocksInput = false; Event.current.Use(); }
            // Runs after the buttons have handled the event, then swallows remaining mouse and
            // scroll events so nothing behind the modal reacts.
            if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.MouseUp || Event.current.type == EventType.ScrollWheel)
                Event.current.Use();
        }

        bool BalanceHidden
        {
            // Reads the stored setting once and caches it in the nullable field; only the stored
            // string "1" means hidden, and any other value, including the default "0", shows
            // balances.
            get { return balanceHidden ?? (balanceHidden = UserDataStore.Instance.GetSetting("balance_hidden", "0") == "1").Value; }
        }
        void ToggleBalanceVisibility()
        {
            // Reading BalanceHidden first loads the stored value before it is negated, so the
            // first toggle flips the saved state rather than a null.
            balanceHidden = !BalanceHidden;
            UserDataStore.Instance.SetSetting("balance_hidden", balanceHidden.Value ? "1" : "0");
        }

        /// <summary>Aggregate connected non-test account USDT assets.</summary>
        internal string RealPortfolioBalanceText(bool equity = false, bool compact = false)
        {
            // With contract execution on outside a training session, the BingX contract portfolio
            // is the only source, and the connection sums below are skipped.
            if (TerminalExchangeSessions.ContractExecutionEnabled && !TrainingSession.Enabled)
                return BingxRoot != null ? BingxRoot.ContractPortfolioBalanceText(equity, compact) : "Unavailable";
            // configured counts eligible connections and available counts those that reported a
            // value, which lets the text flag a partial total.
            var total = 0m; var available = 0; var configured = 0;
            foreach (var display in ConnectionDisplays())
            {
                // Test and unconfigured connections are left out of both counts.
                if (display.Test || !display.Configured) continue;
                configured++;
                var value = equity ? display.MainnetEquity : display.MainnetUsdt;
                if (!value.HasValue) continue;
                total += value.Value; available++;
            }
            // Example: three configured connections, two reporting 100 and 50.25, give "150.25
            // USDT · PARTIAL"; if none report, the result is "Unavailable" rather than zero.
            if (available == 0) return "Unavailable";
            // Compact output passes the decimal sum through float, so very large totals lose
            // precision only in the compact form.
            return (compact ? FormatCompact((float)total) : total.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + " USDT")
                + (available < configured ? " · PARTIAL" : "");
        }

        /// <summary>Resolves the account binding of the selected chart tab.</summary>
        void ResolveSelectedChartAccount()
        {
            // In contract execution with emulation on outside training, the tab is not bound to a
            // real account, so nothing is resolved.
            if (TerminalExchangeSessions.ContractExecutionEnabled && trade?.EmulationEnabled == true && !TrainingSession.Enabled) return;
            var selected = simulator?.GetTabContext(simulator.SelectedSymbolIndex);
            // Only tabs whose instrument venue is BINGX are resolved, and the resolved account is
            // discarded here.
            if (selected?.Instrument.Venue.Exchange == "BINGX") BingxRoot?.TryResolveTabAccount(selected, out _);
        }

        /// <summary>
        /// The checks run in order of priority, so a hidden balance is masked before any source is
        /// queried.
        /// </summary>
        string AccountBalanceText(bool equity = false, bool compact = false)
        {
            if (BalanceHidden) return "••••";
            if (trade == null) return "—";
            if (TerminalExchangeSessions.ContractExecutionEnabled && trade.EmulationEnabled && !TrainingSession.Enabled)
                return BingxRoot != null ? BingxRoot.PaperPortfolioBalanceText(equity, compact) : "Unavailable";
            if (SelectedTradingModeEnabled) return RealPortfolioBalanceText(equity, compact);
            // Falls back to the emulator's own equity or balance when neither the paper portfolio
            // nor real trading mode applies.
            var v = equity ? trade.EquityUsd : trade.balanceUsd;
            return compact ? FormatCompact(v) : v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + " USDT";
        }

        /// <summary>
        /// Builds a chase entry preview without sending an order; async void means nothing awaits
        /// it, so every outcome is written into tabEntryCheckText.
        /// </summary>
        async void CheckTabChase(Lynx.Trading.ChartTabContext tab, bool smart)
        {
            // The busy flag stops overlapping checks; missing trade or BingX root returns without
            // changing the status text.
            if (tabEntryCheckBusy || trade == null || BingxRoot == null) return;
            tabEntryCheckBusy = true; tabEntryPreview = null;
            // The settings stamp and tab revision are captured before the await so the result can
            // be rejected if either changes while the preview is prepared.
            var stamp = EntrySettingsStamp(); var revision = tab.TradingRevision;
            try
            {
                // A smart stop plan is captured only in smart mode, and a tab without a selected
                // side is treated as Long.
                var plan = smart ? CaptureTabSmartStop(tab, (tab.SelectedPositionSide ?? Lynx.Trading.PositionSide.Long) == Lynx.Trading.PositionSide.Long) : null;
                var preview = await BingxRoot.PrepareTabChaseAsync(tab, (decimal)trade.defaultOrderMarginUsd, trade.defaultLeverage, (decimal)trade.limitStopLossPercent, (decimal)trade.defaultTakeProfitPercent, trade.chaseSettings, plan, BingXEntryPreset);
                // A preview that finishes after the user switched the account panel to another
                // tab, or after the binding or entry settings changed, is discarded rather than
                // shown.
                if (accountPanelTabId != tab.Id || tab.TradingRevision != revision || stamp != EntrySettingsStamp())
                { tabEntryCheckText = "Chase settings/binding changed; check again."; return; }
                // Keeps the stamp with the preview so the stored preview stays tied to the
                // settings it was built from.
                tabEntryPreview = preview; tabEntrySettings = stamp; tabEntryChase = true;
                tabEntryCheckText = "Managed Chase " + preview.Command.Side + " · " + AccountNumber(preview.Command.Quantity) + " @ " + AccountNumber(preview.Command.Price) +
                    " · " + preview.StopSource + ". First fill stops remainder. Check only; no order sent.";
            }
            catch (System.Exception error) { tabEntryCheckText = error is System.InvalidOperationException || error is System.ArgumentException ? error.Message : "Chase preparation failed; refresh original account."; }
            finally { tabEntryCheckBusy = false; }
        }
        /// <summary>
        /// Fire-and-forget stop request; the outcome notice or an error message replaces the status
        /// text.
        /// </summary>
        async void StopTabChase(Lynx.Trading.ChartTabContext tab)
        {
            // Only InvalidOperationException and IOException messages are shown verbatim; any
            // other failure gets a fixed instruction to inspect the order before retrying.
            try { await BingxRoot.StopTabChaseAsync(tab); tabEntryCheckText = BingxRoot.BingXChaseNotice; }
            catch (System.Exception error) { tabEntryCheckText = error is System.InvalidOperationException || error is System.IO.IOException ? error.Message : "Chase stop interrupted; inspect original child before retrying."; }
        }
        /// <summary>
        /// The format has positive, negative and zero sections with up to four decimals, so 1.23456
        /// shows "+1.2346", -0.5 shows "-0.5", 0 shows "0" and null shows "—".
        /// </summary>
        static string HistoryNumber(decimal? value) => value.HasValue
            ? value.Value.ToString("+0.####;-0.####;0", System.Globalization.CultureInfo.InvariantCulture) : "—";
        /// <summary>
        /// Only values marked Utc are converted; Local and Unspecified times are returned
        /// unchanged.
        /// </summary>
        internal static System.DateTime HistoryLocalTime(System.DateTime value) => value.Kind == System.DateTimeKind.Utc ? value.ToLocalTime() : value;
        internal static string HistoryExchange(TradeStateSimulator.TradeRecord record)
        {
            // The record's contract exchange wins; when it is blank, the venue is decoded from the
            // symbol.
            var exchange = record.ContractExchange;
            if (string.IsNullOrWhiteSpace(exchange))
            {
                // A symbol that fails to decode with ArgumentException yields "—" instead of
                // throwing out of the draw call.
                try { exchange = Lynx.Trading.PaperInstrumentIdentity.Decode(record.Symbol).Venue.Exchange; }
                catch (System.ArgumentException) { return "—"; }
            }
            // Known exchange ids get display casing; any other id is shown as stored.
            return exchange switch { "BINGX" => "BingX", "BYBIT" => "Bybit", _ => exchange };
        }
        void DrawBingXTradeHistory(Rect area)
        {
            // Section 0 shows trades and statistics, section 1 the startup recovery review; the
            // choice persists in bingxAccountSection.
            bingxAccountSection = GUI.Toolbar(new Rect(area.x, area.y, 380, 26), bingxAccountSection, new[]{"Trades / statistics","Startup recovery"}, tabInactive);
            // Content starts 34 px below the toolbar and keeps at least 80 px of height.
            area = new Rect(area.x, area.y + 34, area.width, Mathf.Max(80, area.height - 34));
            if (bingxAccountSection == 1) { DrawBingXRecovery(area); return; }
            // Keep the historical label area stable even when a resizable window is narrower.
            bingxHistoryPageScroll = GUI.BeginScrollView(area, bingxHistoryPageScroll,
                new Rect(0, 0, Mathf.Max(1120f, area.width-18f), Mathf.Max(480f, area.height-18f)));
            // The same minimum 1120 by 480 size is used for the scroll content and the drawn page,
            // in scroll-view coordinates starting at 0,0, so a smaller window scrolls instead of
            // squeezing labels.
            DrawBingXTradeHistoryContent(new Rect(0, 0, Mathf.Max(1120f, area.width-18f), Mathf.Max(480f, area.height-18f)));
            GUI.EndScrollView();
        }
        void DrawBingXRecovery(Rect area)
        {
            EnsureConnectionStyles();
            // Recovery state is read from the BingX root; without a root or a connected context,
            // only a connect hint is drawn.
            var connection = BingxRoot; var recovery = connection?.BingXRecovery;
            GUI.Label(new Rect(area.x, area.y, area.width, 26), "BINGX · STARTUP RECOVERY / READ ONLY", header);
            if (recovery == null || !connection.BingXContext.HasValue)
            { GUI.Label(new Rect(area.x, area.y + 34, area.width, 40), "Connect BingX in Connections first.", connectionCopy); return; }
            GUI.Label(new Rect(area.x, area.y + 34, area.width, 45), recovery.Summary, connectionCopy);
            // The snapshot counts as current only when the cached account reads back valid and its
            // revision equals the recovery revision; otherwise the review button stays disabled.
            var currentCached = connection.TryReadBingXAccount(out var latestAccount, out var latestValid) && latestValid && latestAccount.Revision == recovery.Revision;
            GUI.Label(new Rect(area.x, area.y + 82, area.width, 24),
                (currentCached ? "CURRENT" : "STALE / incomplete — refresh required") + " | "
                + recovery.Context.Connection.Venue + " | revision " + recovery.Revision, muted);
            GUI.Label(new Rect(area.x, area.y + 110, area.width, 48),
                "Review positions, resting orders and SL/TP below. Review does not send orders or enable trading. Missing protection is set explicitly; journal records are never replayed.",
                connectionCopy);
            // The caller's GUI.enabled is saved and restored after each group, so an already
            // disabled overlay stays disabled.
            var enabled = GUI.enabled;
            GUI.enabled = enabled && !connection.BingXRefreshing && !connection.BingXCommandInFlight;
            if (GUI.Button(new Rect(area.x, area.y + 164, 140, 28), "Refresh account", tabInactive)) connection.RefreshBingXAsync();
            // Confirming the review needs a current snapshot that is not blocked, still requires
            // review, and has no refresh, command or execution read running.
            GUI.enabled = enabled && currentCached && !recovery.Blocked && recovery.ReviewRequired
                          && !connection.BingXRefreshing && !connection.BingXCommandInFlight
                          && !connection.BingXExecutionsRefreshing;
            if (GUI.Button(new Rect(area.x + 154, area.y + 164, 250, 28), "I reviewed the restored account", tabInactive))
                connection.TryReviewBingXRecovery(recovery.Context, recovery.Revision);
            GUI.enabled = enabled;
            GUI.Label(new Rect(area.x, area.y + 202, area.width, 24), connection.BingXPendingSummary, muted);
            GUI.enabled = enabled && !connection.BingXRefreshing && !connection.BingXCommandInFlight
                                  && !connection.BingXExecutionsRefreshing;
            if (GUI.Button(new Rect(area.x, area.y + 230, 170, 26), "Reconcile Unknown", tabInactive))
                connection.ReconcileBingXUnknownAsync(connection.BingXContext.Value, null);
            // A protection order ID field appears only when the connection asks for one; the plain
            // reconcile call passes null instead of an ID.
            if (connection.BingXNeedsProtectionId)
            {
                bingxUnknownProtectionId = DrawTextField(new Rect(area.x + 182, area.y + 230, 170, 26), bingxUnknownProtectionId, 128);
                if (GUI.Button(new Rect(area.x + 364, area.y + 230, 220, 26), "Verify my protection order ID", tabInactive))
                    connection.ReconcileBingXUnknownAsync(connection.BingXContext.Value, bingxUnknownProtectionId);
            }
            GUI.enabled = enabled;
            GUI.Label(new Rect(area.x, area.y + 264, area.width, 40), connection.BingXUnknownNotice, connectionCopy);
            // Takes the last entry of the resolution list, which the table below shows as its
            // first resolution row.
            var lastResolution = System.Linq.Enumerable.LastOrDefault(connection.BingXResolutions);
            GUI.Label(new Rect(area.x, area.y + 304, area.width, 44), lastResolution == null ? "No recorded resolution yet."
                      : "Last resolution: " + lastResolution.Action + " " + lastResolution.Symbol + " | " + lastResolution.Evidence, connectionCopy);
            var scroll = new Rect(area.x, area.y + 356, area.width, Mathf.Max(40, area.height - 356));
            // Rows are 28 px tall, recovery items first and then resolutions, and the content is
            // at least 1150 px wide.
            bingxRecoveryScroll = GUI.BeginScrollView(scroll, bingxRecoveryScroll, new Rect(0, 0, Mathf.Max(1150f, area.width-18f), Mathf.Max(scroll.height - 18f, (recovery.Items.Count + connection.BingXResolutions.Count) * 28)));
            var total = recovery.Items.Count + connection.BingXResolutions.Count;
            // Only visible rows are drawn: starting one row above the scroll offset plus three
            // spare rows; at offset 300 with a 280 px view, rows 9 to 21 are drawn.
            var firstRow = Mathf.Max(0, (int)(bingxRecoveryScroll.y / 28) - 1);
            var lastRow = Mathf.Min(total, firstRow + Mathf.CeilToInt(scroll.height / 28f) + 3);
            if (recovery.Items.Count == 0) GUI.Label(new Rect(0, 0, 1000, 30), currentCached ? "No open positions or orders. Trading stays disabled until explicitly enabled." : "No complete recovery snapshot yet.", muted);
            for (var index = firstRow; index < lastRow; index++)
            {
                string value;
                if (index < recovery.Items.Count) value = recovery.Items[index];
                else
                {
                    // Resolutions are indexed from the end of their list, so they appear in
                    // reverse list order after the items.
                    var resolution = connection.BingXResolutions[connection.BingXResolutions.Count - 1 - (index - recovery.Items.Count)];
                    // Resolution times are Unix milliseconds shown in UTC.
                    value = "RESOLUTION " + System.DateTimeOffset.FromUnixTimeMilliseconds(resolution.Time).UtcDateTime.ToString("MM-dd HH:mm:ss") + " UTC | "
                            + resolution.Action + " " + resolution.Symbol + " | order " + resolution.OrderId + " | " + resolution.Evidence;
                }
                // The full text is also the tooltip for lines cut off at 1150 px; lines starting
                // with BLOCKED or REVIEW use the muted style.
                GUI.Label(new Rect(0, index * 28, 1150, 26), new GUIContent(value, value), value.StartsWith("BLOCKED") || value.StartsWith("REVIEW") ? muted : label);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Lays out filters, statistics, a virtualized closed-trade table and the selected trade's
        /// fills from top to bottom, each section placed by a running y offset.
        /// </summary>
        void DrawBingXTradeHistoryContent(Rect area)
        {
            EnsureConnectionStyles();
            var connections = BingxRoot;
            GUI.Label(new Rect(area.x, area.y, area.width, 24), "BINGX · CLOSED TRADES / ACCOUNT STATISTICS", header);
            if (connections == null || !connections.BingXContext.HasValue)
            {
                GUI.Label(new Rect(area.x, area.y + 34, area.width, 50), "Connect BingX in Connections to view account history. No Bybit or emulated trades are included.", connectionCopy);
                return;
            }
            var context = connections.BingXContext.Value;
            GUI.Label(new Rect(area.x, area.y + 28, area.width - 120, 24), context.Connection.Venue.Environment + " | account " + context.Connection.ProfileId + " | close time UTC", muted);
            var enabled = GUI.enabled;
            // Refresh is disabled while executions are being read, and its caption shows the
            // reading state.
            GUI.enabled = enabled && !connections.BingXExecutionsRefreshing;
            if (GUI.Button(new Rect(area.xMax - 114, area.y + 26, 110, 26), connections.BingXExecutionsRefreshing ? "Reading…" : "Refresh", tabInactive))
                connections.RefreshBingXExecutionsAsync();
            GUI.enabled = enabled;
            GUI.Label(new Rect(area.x, area.y + 58, area.width, 42), connections.BingXExecutionNotice, connectionCopy);

            var y = area.y + 106;
            // Presets are all history, 24 hours, 7 days and 30 days.
            bingxHistoryPeriod = GUI.Toolbar(new Rect(area.x, y, 260, 24), bingxHistoryPeriod, new[] { "All observed", "24h", "7d", "30d" }, tabInactive);
            GUI.Label(new Rect(area.x + 272, y + 3, 56, 22), "Symbol", muted);
            bingxHistorySymbol = DrawTextField(new Rect(area.x + 330, y, 130, 24), bingxHistorySymbol, 32);
            DrawCheckbox(new Rect(area.x + 476, y + 3, 18, 18), ref bingxHistoryConfirmedOnly);
            GUI.Label(new Rect(area.x + 500, y + 3, 180, 22), "Confirmed only", muted);
            y += 32;
            GUI.Label(new Rect(area.x, y + 3, 94, 22), "From UTC", muted);
            bingxHistoryFrom = DrawTextField(new Rect(area.x + 94, y, 112, 24), bingxHistoryFrom, 10);
            GUI.Label(new Rect(area.x + 222, y + 3, 68, 22), "To UTC", muted);
            bingxHistoryTo = DrawTextField(new Rect(area.x + 292, y, 112, 24), bingxHistoryTo, 10);
            GUI.Label(new Rect(area.x + 420, y + 3, area.width - 420, 24), "yyyy-MM-dd · dates override preset · range uses close time", muted);
            var now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Example: the 7d preset gives from = now minus 604,800,000 ms; "All observed" starts
            // at epoch 0.
            var requestedFrom = bingxHistoryPeriod == 0 ? 0
                : now - (bingxHistoryPeriod == 1 ? 86400000L : bingxHistoryPeriod == 2 ? 7L * 86400000L : 30L * 86400000L);
            var requestedTo = now;
            // Typed From and To dates override the preset bounds; a parse failure or a reversed
            // range stops drawing before the cached view is touched.
            if (!HistoryDate(bingxHistoryFrom, false, ref requestedFrom) || !HistoryDate(bingxHistoryTo, true, ref requestedTo) || requestedTo < requestedFrom)
            {
                GUI.Label(new Rect(area.x, y + 32, area.width, 28), "Invalid UTC date range. Use yyyy-MM-dd; From must precede To.", muted);
                return;
            }

            // Rebuilding this read model per IMGUI event repeats quoting,
            // dictionary construction and statistics. Retain one exact+filter
            // result until the profile read result or selected filters change.
            var key = context.Connection.Venue + "|" + context.Connection.ProfileId + "|" + context.Mode
                + "|" + (requestedFrom / 60000) + "|" + (requestedTo / 60000) + "|" + bingxHistorySymbol
                + "|" + bingxHistoryConfirmedOnly;
            // The read model is rebuilt only when the connection returns a different
            // closed-position list object or the key changes.
            var source = connections.BingXClosedPositions;
            // Because the key holds the bounds in whole minutes, a moving "now" rebuilds the view
            // at most about once a minute rather than on every GUI event.
            if (!ReferenceEquals(source, bingxHistorySource) || key != bingxHistoryCacheKey)
            {
                bingxHistoryView = Lynx.Trading.ClosedTradeHistory.Create(context, source,
                    requestedFrom, requestedTo, bingxHistorySymbol, bingxHistoryConfirmedOnly);
                bingxHistorySource = source;
                bingxHistoryCacheKey = key;
            }
            var history = bingxHistoryView;
            y += 36;
            // Shown counts every filtered row, while the totals use confirmed trades only.
            GUI.Label(new Rect(area.x, y, area.width, 24), "Shown " + history.Rows.Count + " | Confirmed " + history.Confirmed + " | Unverified " + history.Unverified + " · totals below use confirmed trades only", header);
            y += 28;
            // With no confirmed trades every total shows "—" rather than zero.
            GUI.Label(new Rect(area.x, y, area.width, 26), "Net " + (history.Confirmed > 0 ? HistoryNumber(history.Net) : "—")
                + " | Gross " + (history.Confirmed > 0 ? HistoryNumber(history.Gross) : "—")
                + " | Fees " + (history.Confirmed > 0 ? HistoryNumber(history.Fees) : "—")
                + " | Funding " + (history.Confirmed > 0 ? HistoryNumber(history.Funding) : "—"), label);
            y += 26;
            // A null win rate shows "—"; the infinite profit factor flag is checked before the
            // numeric value is formatted.
            GUI.Label(new Rect(area.x, y, area.width, 26), "WR " + (history.WinRate.HasValue ? history.WinRate.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%" : "—")
                + " | PF " + (history.InfiniteProfitFactor ? "INF" : HistoryNumber(history.ProfitFactor))
                + " | Max realized DD " + (history.Confirmed > 0 ? HistoryNumber(history.MaxDrawdown) : "—")
                + " | Avg duration " + (history.Confirmed > 0 ? history.AverageDurationSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "s" : "—"), muted);
            y += 26;
            GUI.Label(new Rect(area.x, y, area.width, 26), "Amounts are in the account settlement asset. Observed history only; missing data is not zero. No margin-return estimate.", muted);
            y += 30;
            var tableWidth = Mathf.Max(1220, area.width - 20);
            // The table leaves 180 px below it for the details and fills, and is never shorter
            // than 60 px.
            var tableHeight = Mathf.Max(60, area.yMax - y - 180);
            var tableArea = new Rect(area.x, y, area.width, tableHeight);
            bingxHistoryScroll = GUI.BeginScrollView(tableArea, bingxHistoryScroll, new Rect(0, 0, tableWidth, Mathf.Max(tableHeight - 18f, 28 + history.Rows.Count * 26)));
            var headings = new[] { "Closed UTC", "Symbol / side", "Gross", "Fees", "Funding", "Net", "Status / details", "Exchange" };
            // Nine boundaries give eight columns, each as wide as the gap to the next boundary.
            var columns = new[] { 0f, 160f, 310f, 410f, 510f, 610f, 730f, 1120f, 1220f };
            for (var column = 0; column < headings.Length; column++) GUI.Label(new Rect(columns[column], 0, columns[column + 1] - columns[column], 24), headings[column], header);
            // The 28 px header is removed from the scroll offset before dividing by the 26 px row
            // height; an offset of 548 starts drawing at row 19.
            var firstRow = Mathf.Max(0, (int)((bingxHistoryScroll.y - 28) / 26) - 1);
            var lastRow = Mathf.Min(history.Rows.Count, firstRow + Mathf.CeilToInt(tableHeight / 26f) + 3);
            if (history.Rows.Count == 0) GUI.Label(new Rect(0, 30, tableWidth, 30), "No observed closed trades match the filter. Use Refresh or widen the date/symbol filter.", muted);
            for (var index = firstRow; index < lastRow; index++)
            {
                var position = history.Rows[index];
                var row = 28 + index * 26;
                // Only the first six columns are plain labels; status and exchange are drawn
                // separately as a button and a label.
                var values = new[]
                {
                    System.DateTimeOffset.FromUnixTimeMilliseconds(position.Closed).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                    position.Instrument.Symbol + " " + (position.IsLong ? "LONG" : "SHORT"),
                    HistoryNumber(position.Gross), HistoryNumber(position.FeeCost), HistoryNumber(position.Funding),
                    HistoryNumber(position.Net) + (position.Verified ? "" : " *")
                };
                for (var column = 0; column < values.Length; column++) GUI.Label(new Rect(columns[column], row, columns[column + 1] - columns[column], 24), values[column], position.Verified ? label : muted);
                // The selection key joins symbol and id, so positions with the same id on
                // different symbols stay distinct.
                var id = position.Instrument.Symbol + "|" + position.Id;
                // The button tooltip shows the position's reason text.
                if (GUI.Button(new Rect(columns[6], row, 360, 24), new GUIContent(position.Verified ? "CONFIRMED · details" : "UNVERIFIED · estimated net * · details", position.Reason), tabInactive)) bingxHistorySelected = id;
                GUI.Label(new Rect(columns[7], row, 100, 24), position.Instrument.Venue.Exchange == "BINGX" ? "BingX" : position.Instrument.Venue.Exchange, label);
            }
            GUI.EndScrollView();
            y += tableHeight + 8;
            // The selection persists across filter changes; when the selected row is filtered out,
            // the details give way to a prompt.
            var selected = System.Linq.Enumerable.FirstOrDefault(history.Rows, p => p.Instrument.Symbol + "|" + p.Id == bingxHistorySelected);
            if (selected == null)
            { GUI.Label(new Rect(area.x, y, area.width, 40), "Select details to inspect executions. * Estimated net is excluded from statistics and Kelly.", muted); return; }
            GUI.Label(new Rect(area.x, y, area.width, 38), selected.Instrument.Symbol + " | "
                + System.DateTimeOffset.FromUnixTimeMilliseconds(selected.Opened).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss") + " → "
                + System.DateTimeOffset.FromUnixTimeMilliseconds(selected.Closed).UtcDateTime.ToString("HH:mm:ss") + " UTC | " + selected.Reason, connectionCopy);
            y += 42;
            // Fills are recomputed on every event: executions with the same context and instrument
            // whose time lies within the open and close times, inclusive, sorted by time.
            var fills = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(connections.BingXExecutions, e => e.Context.Equals(context) && e.Instrument.Equals(selected.Instrument)
                    && e.Time >= selected.Opened && e.Time <= selected.Closed), e => e.Time));
            var fillArea = new Rect(area.x, y, area.width, Mathf.Max(40, area.yMax - y));
            bingxFillScroll = GUI.BeginScrollView(fillArea, bingxFillScroll, new Rect(0, 0, 1120, Mathf.Max(40, fills.Length * 24)));
            // Fill rows are 24 px and use the same visible-range drawing as the tables above.
            var firstFill = Mathf.Max(0, (int)(bingxFillScroll.y / 24) - 1);
            var lastFill = Mathf.Min(fills.Length, firstFill + Mathf.CeilToInt(fillArea.height / 24f) + 3);
            for (var index = firstFill; index < lastFill; index++)
            {
                var f = fills[index];
                GUI.Label(new Rect(0, index * 24, 1120, 24), System.DateTimeOffset.FromUnixTimeMilliseconds(f.Time).UtcDateTime.ToString("HH:mm:ss.fff") + " | " + f.Side + " | qty " + f.Quantity + " @ " + f.Price + " | fee " + HistoryNumber(f.FeeCost) + " " + f.FeeAsset + " | trade " + f.Id + " | order " + f.OrderId, label);
            }
            GUI.EndScrollView();
        }
    }
}
