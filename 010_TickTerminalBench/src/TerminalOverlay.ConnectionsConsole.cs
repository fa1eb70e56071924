/*
 * Draws the connection and account screens with immediate-mode GUI, and adds a contract panel for
 * leverage or paper-account figures. DrawConnectionsDashboard is the per-frame entry point. It
 * builds the styles, loads the diagnostics preference once and, when recording is on, logs status
 * changes into connectionEvents before the console layout draws the cards. connectionEvents is a
 * newest-first list capped at six rows, shared by the journal card and the Logs tab.
 * qualityPreference is shared by the diagnostics and security cards, and each writes changes
 * straight to UserDataStore. Credential controls set GUI.enabled and reset it afterwards, and
 * icons come from a lazily loaded sprite sheet or from cached per-name textures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using UnityEngine;
using ContractModel = Lynx.Trading.Contracts;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// connectionDetailTab is 1-based: 1 is Permissions, 2 is API, and any other value shows
        /// Logs. With r.width 324, each tab is (324 - 24) / 3 = 100 px apart and 97 px wide.
        /// </summary>
        private void DrawConnectionDetails(Rect r, ConnectionDisplay row)
        {
            ConnectionCard(r);
            ConnectionIconHeading(new Rect(r.x + 12, r.y + 12, r.width - 24, 24), "sliders-horizontal", "EXCHANGE DETAILS");
            GUI.Label(new Rect(r.x + 20, r.y + 54, r.width - 40, 30), row.Exchange, connectionsValueStyle);
            GUI.Label(new Rect(r.x + 20, r.y + 88, r.width - 40, 22), row.Account + " · USDT perpetuals", connectionsCopyStyle);
            string[] detailTabs = { "Permissions", "API", "Logs" };
            float tabWidth = (r.width - 24) / 3f;
            for (int i = 0; i < 3; i++)
            {
                // Stores i + 1 so that the highlight test on this same line matches the 1-based
                // tab values.
                if (GUI.Button(new Rect(r.x + 12 + i * tabWidth, r.y + 120, tabWidth - 3, 28), detailTabs[i], connectionDetailTab == i + 1 ? tabActive : panel)) connectionDetailTab = i + 1;
            }

            float body = r.y + 164;
            // Rows for exchanges that are not integrated return here, so the tab body and
            // connectionActionNotice are never drawn for them.
            if (!row.Integrated)
            {
                DrawExchangeBrand(new Rect(r.x + 20, body, 32, 32), row.Roadmap);
                DrawExchangeAvailability(new Rect(r.x + 64, body + 4, 150, 24), row.Roadmap);
                GUI.Label(new Rect(r.x + 20, body + 48, r.width - 40, 100), "Exchange integration is not available yet. API configuration and trading will become available after integration. Request this exchange using Need it in the list.", connectionsCopyStyle);
                return;
            }
            if (connectionDetailTab == 1)
            {
                GUI.Label(new Rect(r.x + 16, body, r.width - 32, 155), "Local trading: " + (row.Trading ? "enabled" : "disabled") + "\nConnection: " + (row.Configured ? "saved profile" : "not configured") + "\nExchange key permissions are not reported here. Entry remains subject to account, license and recovery checks.", connectionsCopyStyle);
            }
            else if (connectionDetailTab == 2)
            {
                // Keeps 100 px free at the bottom for the notice drawn at r.yMax - 86, and never
                // goes below 80 px. For example, body 400 and r.yMax 600 give max(80, 100) = 100.
                DrawConnectionApi(new Rect(r.x + 16, body, r.width - 32, Mathf.Max(80, r.yMax - 100 - body)), row);
            }
            else
            {
                int visible = 0;
                foreach (ConnectionStatusRow usageEvent in connectionEvents)
                {
                    // Uses continue rather than break, so the whole list is still walked after
                    // five matches. Only events whose Source equals this row's exchange name are
                    // shown.
                    if (usageEvent.Source != row.Exchange || visible >= 5) continue;
                    GUI.Label(new Rect(r.x + 16, body + visible * 31, r.width - 32, 30), usageEvent.Time + " · " + usageEvent.Text, connectionsCopyStyle);
                    visible++;
                }
                // visible stays 0 when nothing matched, including when the list is empty, so the
                // placeholder takes the first row slot.
                if (visible == 0) GUI.Label(new Rect(r.x + 16, body, r.width - 32, 30), "No observed connection events.", connectionsCopyStyle);
            }
            if (!string.IsNullOrEmpty(connectionActionNotice)) GUI.Label(new Rect(r.x + 16, r.yMax - 86, r.width - 32, 70), connectionActionNotice, connectionsCopyStyle);
        }
        private void DrawConnectionWarnings(Rect r)
        {
            ConnectionCard(r);
            ConnectionIconHeading(new Rect(r.x + 12, r.y + 10, r.width - 24, 24), "shield-check", "SECURITY WARNINGS");
            GUI.Label(new Rect(r.x + 16, r.y + 52, r.width - 32, 50), "Keep API credentials private. Enable only the exchange permissions required for trading.", connectionsCopyStyle);
            GUI.Label(new Rect(r.x + 16, r.y + 108, r.width - 32, 50), "Mainnet and test environments are isolated. Disabling trading does not close existing positions or orders.", connectionsCopyStyle);
        }
        /// <summary>
        /// Takes a snapshot of the preference before drawing the checkbox; a difference afterwards
        /// means the user clicked this frame.
        /// </summary>
        private void DrawConnectionDiagnostics(Rect r, int connected, int configured)
        {
            ConnectionCard(r);
            ConnectionIconHeading(new Rect(r.x + 12, r.y + 10, r.width - 24, 24), "activity", "SYSTEM & DIAGNOSTICS");
            GUI.Label(new Rect(r.x + 16, r.y + 50, r.width - 32, 22), "API accounts     " + connected + " / " + configured + " connected", connectionsTextStyle);
            GUI.Label(new Rect(r.x + 16, r.y + 78, r.width - 32, 22), "License     " + (licenseClient?.Status ?? "Not verified") + " · " + ConnectionLicenseLimit, connectionsCopyStyle);
            bool previous = qualityPreference;
            DrawCheckbox(new Rect(r.x + 16, r.y + 112, 18, 18), ref qualityPreference);
            GUI.Label(new Rect(r.x + 44, r.y + 110, r.width - 60, 32), "Remote diagnostics · applies after restart", connectionsCopyStyle);
            // Saves the setting as "1" or "0" only on a change, so a frame with no click never
            // writes to the store.
            if (previous != qualityPreference) UserDataStore.Instance.SetSetting("quality_telemetry_enabled", qualityPreference ? "1" : "0");
        }
        /// <summary>
        /// Only connectionTitle is checked, so all four styles must be built together in this
        /// method or the rest could stay null.
        /// </summary>
        private void EnsureConnectionStyles()
        {
            if (connectionTitle != null) return;
            connectionTitle = new GUIStyle(header) { fontSize = 25 };
            connectionValue = new GUIStyle(header) { fontSize = 21 }; connectionHeading = new GUIStyle(header) { fontSize = 16 };
            connectionCopy = new GUIStyle(muted) { fontSize = 12, wordWrap = true };
        }
        private void ConnectionCard(Rect r)
        {
            // Draws a lighter rectangle and then a darker one 1 px inside it, which leaves a 1 px
            // border.
            DrawSolidRect(r, new Color(0.10f, 0.15f, 0.17f)); DrawSolidRect(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), new Color(0.035f, 0.052f, 0.06f));
        }
        /// <summary>
        /// Puts GUI.color back afterwards so the tint does not spread to later widgets.
        /// </summary>
        private void ConnectionText(Rect r, string text, GUIStyle style, Color color) { Color old = GUI.color; GUI.color = color; GUI.Label(r, text, style); GUI.color = old; }
        private bool ConnectionAccentButton(Rect r, string text)
        {
            DrawSolidRect(r, TerminalTheme.Blue);
            return GUI.Button(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), text, panel);
        }
        /// <summary>
        /// Shows "Not verified" until the license is validated; then either unlimited trading or
        /// the cap with up to two decimals. For example, 1500.5 gives "Max order $1500.5" and 2000
        /// gives "Max order $2000".
        /// </summary>
        private string ConnectionLicenseLimit => licenseClient != null && licenseClient.IsValidated ? licenseClient.UnlimitedTrading ? "Unlimited trading" : "Max order $" + licenseClient.MaxOrderNotionalUsd.ToString("0.##", CultureInfo.InvariantCulture) : "Not verified";
        /// <summary>
        /// The billing period is added in upper case unless it is blank or "-". For example, Plan
        /// "Pro" with "monthly" gives "Pro / MONTHLY".
        /// </summary>
        private string ConnectionPlan => licenseClient == null ? "No license loaded" : licenseClient.Plan + (string.IsNullOrWhiteSpace(licenseClient.BillingPeriod) || licenseClient.BillingPeriod == "-" ? "" : " / " + licenseClient.BillingPeriod.ToUpperInvariant());
        /// <summary>
        /// previous is passed by ref so that each source keeps its own last-seen field, and only a
        /// real change is logged.
        /// </summary>
        private void ObserveConnectionStatus(string value, string source, ref string previous)
        {
            if (previous == value) return;
            previous = value;
            // Inserting at index 0 keeps the newest event first, which is the order the journal
            // and the Logs tab read it in.
            connectionEvents.Insert(0, new ConnectionStatusRow { Time = DateTime.Now.ToString("HH:mm:ss"), Text = value, Source = source });
            // Removes the oldest row, so the list never holds more than six events.
            if (connectionEvents.Count > 6) connectionEvents.RemoveAt(connectionEvents.Count - 1);
        }

        private void DrawConnectionsDashboard(Rect area)
        {
            EnsureConnectionStyles();
            InitializeBybitApiFields();
            // Any stored value other than "0" turns diagnostics on, including the empty default
            // when the setting was never saved.
            if (!qualityPreferenceLoaded) { qualityPreference = UserDataStore.Instance.GetSetting("quality_telemetry_enabled", "") != "0"; qualityPreferenceLoaded = true; }
            // Connected here means trading is enabled on the private client, not just that a link
            // exists. This value picks the Mode event text.
            bool bybitConnected = bybitPrivate != null && bybitPrivate.TradingEnabled;
            bool bingxConnected = BingxRoot != null && BingxRoot.BingXConnected;
            string bybitStatus = bybitPrivate != null ? bybitPrivate.Status : "Not connected";
            string licenseStatus = licenseClient != null ? licenseClient.Status : "Not verified";
            // While recording is off the last-seen fields stay frozen, so a status that changed
            // meanwhile is logged once recording is turned back on.
            if (connectionAutoRefresh)
            {
                ObserveConnectionStatus(bybitStatus, "Bybit", ref lastConnectionStatus);
                // BingX notices are followed only while that client reports itself attached.
                if (BingxRoot != null && BingxRoot.BingXAttached) ObserveConnectionStatus(BingxRoot.BingXNotice, "BingX", ref lastBingxConnectionStatus);
                ObserveConnectionStatus(licenseStatus, "License", ref lastConnectionLicense);
                ObserveConnectionStatus(bybitConnected ? "Real Mode enabled" : "Emulation Mode enabled", "Mode", ref lastConnectionMode);
            }
            DrawConnectionsConsole(area);
        }
        /// <summary>
        /// The CONNECTIONS rows: Bybit (Id 0) and BingX (Id 1), which trade in this terminal, then
        /// each roadmap exchange not integrated yet. Mainnet balances are filled only from a fresh
        /// account reading of a live account.
        /// </summary>
        private List<ConnectionDisplay> ConnectionDisplays()
        {
            var rows = new List<ConnectionDisplay>();
            var bybit = new ConnectionDisplay
            {
                Id = 0, Exchange = "Bybit", Account = bybitPrivate?.HasCredentials == true ? "Saved API key" : "Not configured",
                Configured = bybitPrivate?.HasCredentials == true, Connected = bybitPrivate?.IsConnected == true,
                Trading = bybitPrivate?.TradingEnabled == true, Test = bybitPrivate?.UseTestnet == true,
                Status = bybitPrivate?.Status ?? "Not connected"
            };
            bybit.Environment = bybit.Test ? "Testnet" : "Mainnet";
            if (bybit.Connected && bybitPrivate.Wallet.Ready(Time.realtimeSinceStartupAsDouble))
            {
                bybit.Fresh = true; bybit.Sync = "Live";
                bybit.Balance = bybitPrivate.Wallet.Balance.ToString("0.00", CultureInfo.InvariantCulture) + " USDT";
                if (!bybit.Test) { bybit.MainnetUsdt = (decimal)bybitPrivate.Wallet.Balance; bybit.MainnetEquity = (decimal)bybitPrivate.Wallet.Equity; }
            }
            rows.Add(bybit);
            var root = BingxRoot;
            var context = root?.BingXContext;
            var bingx = new ConnectionDisplay
            {
                Id = 1, Exchange = "BingX", Account = context.HasValue ? "Saved profile" : "Not configured", Configured = context.HasValue,
                Connected = root?.BingXConnected == true, Trading = root?.BingXTradingEnabled == true,
                Test = context.HasValue && context.Value.Connection.Venue.Environment == ExchangeEnvironment.Testnet,
                Status = root?.BingXStatus ?? "Not connected"
            };
            bingx.Environment = bingx.Test ? "VST" : "Mainnet";
            if (context.HasValue && root.Accounts.TryRead(context.Value, 20d, out TradingAccountSnapshot snapshot, out bool fresh))
            {
                bingx.Fresh = fresh; bingx.Sync = fresh ? "Live" : "Stale";
                bingx.Positions = snapshot.Positions.Count.ToString(CultureInfo.InvariantCulture);
                bingx.Orders = snapshot.Orders.Count.ToString(CultureInfo.InvariantCulture);
                foreach (var balance in snapshot.Balances)
                {
                    if (balance.Asset != "USDT") continue;
                    bingx.Balance = balance.Wallet.ToString("0.00", CultureInfo.InvariantCulture) + " USDT";
                    if (!bingx.Test && fresh) { bingx.MainnetUsdt = balance.Wallet; bingx.MainnetEquity = balance.Equity ?? balance.Wallet; }
                }
            }
            rows.Add(bingx);
            foreach (var entry in ExchangeRoadmap.Entries)
            {
                if (entry == null || string.Equals(entry.exchange, "bybit", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entry.exchange, "bingx", StringComparison.OrdinalIgnoreCase)) continue;
                rows.Add(new ConnectionDisplay
                {
                    Id = rows.Count, Exchange = entry.exchange, Account = "-", Environment = "-",
                    Status = ExchangeDevelopment.Label(entry.DevelopmentStatus)
                });
            }
            return rows;
        }

        /// <summary>
        /// The CONNECTIONS console: a filterable table of the exchange rows with a check box for the
        /// two trading venues, bulk enable/disable of real trading for the checked ones, and beside
        /// it the selected row's details, the license, diagnostics, warnings and the event journal.
        /// </summary>
        private void DrawConnectionsConsole(Rect area)
        {
            EnsureConnectionsConsoleStyles();
            var rows = ConnectionDisplays();
            if (!connectionConsoleInitialized) { connectionConsoleInitialized = true; connectionDetailExchange = 0; }
            float sideWidth = Mathf.Min(360f, area.width * 0.32f);
            Rect table = new Rect(area.x, area.y, area.width - sideWidth - 12f, area.height * 0.58f);
            ConnectionCard(table);
            GUI.Label(new Rect(table.x + 16, table.y + 12, 260, 30), "Exchange Connections", connectionsTitleStyle);
            connectionExchangeFilter = GUI.Toolbar(new Rect(table.x + 16, table.y + 50, 210, 26), connectionExchangeFilter, new[] { "All", "Trading", "Roadmap" }, tabInactive);
            connectionStateFilter = GUI.Toolbar(new Rect(table.x + 234, table.y + 50, 230, 26), connectionStateFilter, new[] { "Any", "Connected", "Not connected" }, tabInactive);
            connectionEnvironmentFilter = GUI.Toolbar(new Rect(table.x + 472, table.y + 50, 210, 26), connectionEnvironmentFilter, new[] { "Any", "Mainnet", "Test" }, tabInactive);
            int connected = 0, configured = 0;
            var shown = new List<ConnectionDisplay>();
            foreach (var row in rows)
            {
                if (row.Integrated && row.Configured) configured++;
                if (row.Integrated && row.Connected) connected++;
                if (connectionExchangeFilter == 1 && !row.Integrated || connectionExchangeFilter == 2 && row.Integrated) continue;
                if (connectionStateFilter == 1 && !row.Connected || connectionStateFilter == 2 && row.Connected) continue;
                if (connectionEnvironmentFilter == 1 && (!row.Integrated || row.Test) || connectionEnvironmentFilter == 2 && !row.Test) continue;
                shown.Add(row);
            }
            Rect view = new Rect(table.x + 12, table.y + 90, table.width - 24, table.height - 140);
            connectionTableScroll = GUI.BeginScrollView(view, connectionTableScroll, new Rect(0, 0, view.width - 18, Mathf.Max(view.height, shown.Count * 34f)));
            for (int i = 0; i < shown.Count; i++)
            {
                var row = shown[i]; float y = i * 34f;
                if (row.Integrated) DrawCheckbox(new Rect(4, y + 8, 18, 18), ref connectionSelection[row.Id]);
                if (GUI.Button(new Rect(30, y, view.width - 52, 30), GUIContent.none, connectionDetailExchange == row.Id ? tabActive : panel)) connectionDetailExchange = row.Id;
                GUI.Label(new Rect(40, y + 4, 120, 22), row.Exchange, connectionsTextStyle);
                GUI.Label(new Rect(164, y + 4, 90, 22), row.Environment, connectionsMutedStyle);
                ConnectionText(new Rect(258, y + 4, 150, 22), row.Integrated ? (row.Connected ? "Connected" : row.Configured ? "Not connected" : "Not configured") : row.Status, connectionsTextStyle,
                    row.Connected ? TerminalTheme.Green : row.Integrated ? TerminalTheme.Amber : TerminalTheme.Muted);
                GUI.Label(new Rect(412, y + 4, 110, 22), row.Integrated ? (row.Trading ? "Trading ON" : "Trading OFF") : "-", connectionsMutedStyle);
                GUI.Label(new Rect(526, y + 4, Mathf.Max(60, view.width - 600), 22), row.Balance + " · " + row.Sync, connectionsMutedStyle);
            }
            GUI.EndScrollView();
            bool anySelected = connectionSelection[0] || connectionSelection[1];
            bool enabled = GUI.enabled;
            GUI.enabled = enabled && anySelected && !connectionBulkBusy && !tradingEnableOperation.Busy;
            if (GUI.Button(new Rect(table.x + 16, table.yMax - 42, 200, 30), "Enable trading", panel))
                for (int id = 0; id < 2; id++) if (connectionSelection[id]) SetConnectionTrading(id, true);
            if (GUI.Button(new Rect(table.x + 224, table.yMax - 42, 200, 30), "Disable trading", panel))
                for (int id = 0; id < 2; id++) if (connectionSelection[id]) SetConnectionTrading(id, false);
            GUI.enabled = enabled;
            if (!string.IsNullOrEmpty(connectionActionNotice)) GUI.Label(new Rect(table.x + 440, table.yMax - 44, table.width - 456, 36), connectionActionNotice, connectionsCopyStyle);

            ConnectionDisplay selected = rows.Find(row => row.Id == connectionDetailExchange) ?? rows[0];
            float lowerY = table.yMax + 12f, lowerHeight = area.yMax - lowerY;
            DrawConnectionDetails(new Rect(area.xMax - sideWidth, area.y, sideWidth, area.height * 0.58f), selected);
            float third = (table.width - 24f) / 3f;
            DrawConnectionDiagnostics(new Rect(area.x, lowerY, third, lowerHeight), connected, configured);
            DrawConnectionWarnings(new Rect(area.x + third + 12f, lowerY, third, lowerHeight));
            DrawConnectionJournal(new Rect(area.x + 2 * (third + 12f), lowerY, third, lowerHeight));
            DrawConnectionLicense(new Rect(area.xMax - sideWidth, lowerY, sideWidth, lowerHeight));
        }

        private void DrawConnectionLicense(Rect r)
        {
            ConnectionCard(r);
            ConnectionIconHeading(new Rect(r.x + 18, r.y + 14, r.width - 36, 24), "key", "License");
            GUI.Label(new Rect(r.x + 18, r.y + 42, r.width - 36, 30), "Manage your Lynx license and account access.", connectionCopy);
            // Shows the signed-in email, or a sign-in prompt when there is no client or no email.
            GUI.Label(new Rect(r.x + 18, r.y + 96, r.width - 36, 55), licenseClient?.AuthEmail ?? "Sign in to your Lynx Account", connectionCopy);
            if (GUI.Button(new Rect(r.x + 18, r.y + 166, r.width - 36, 40), "Getting Started", panel)) OpenGettingStarted();
            DrawHomeMetric(r.x + 18, r.y + 244, r.width - 36, "PLAN", ConnectionPlan, TerminalTheme.Blue);
            DrawHomeMetric(r.x + 18, r.y + 290, r.width - 36, "ORDER LIMIT", ConnectionLicenseLimit, TerminalTheme.Green);
            GUI.Label(new Rect(r.x + 18, r.y + 352, r.width - 36, 65), "Access and trading permissions are managed by Lynx.", connectionCopy);
        }
        /// <summary>
        /// Swaps between a plain text field and a password field with the same limit. The ref flag
        /// lets the caller's visibility state persist across frames. The edited text is returned,
        /// so the caller must assign it back.
        /// </summary>
        private string ConnectionSecret(Rect r, string value, int max, ref bool visible)
        {
            Rect field = new Rect(r.x, r.y, r.width - 38, r.height);
            value = visible ? DrawTextField(field, value, max) : DrawPasswordField(field, value, max);
            Rect button = new Rect(r.xMax - 34, r.y, 34, r.height);
            // The button has no caption, only a tooltip; its eye icon is drawn over it on the next
            // line.
            if (GUI.Button(button, new GUIContent("", visible ? "Hide value" : "Show value"), panel)) visible = !visible;
            DrawConnectionIcon(new Rect(button.center.x - 9, button.center.y - 9, 18, 18), "eye", visible ? TerminalTheme.Blue : TerminalTheme.Text);
            return value;
        }
        private void DrawConnectionExchange(Rect r)
        {
            ConnectionCard(r);
            // The exchange picker takes over the whole card and returns before anything else is
            // drawn.
            if (exchangeConnectionPicker) { DrawExchangeConnectionPicker(r.x, r.y + 14, r.width); return; }
            ConnectionIconHeading(new Rect(r.x + 18, r.y + 14, r.width - 208, 24), "sliders-horizontal", "Exchange Connections");
            GUI.Label(new Rect(r.x + 18, r.y + 42, r.width - 36, 24), "Configure and manage exchange API connections.", connectionCopy);
            if (ConnectionIconButton(new Rect(r.xMax - 170, r.y + 14, 152, 32), "plus", "Add Exchange", true)) exchangeConnectionPicker = true;
            Rect card = new Rect(r.x + 16, r.y + 80, r.width - 32, 254);
            ConnectionCard(card);
            // When the BingX card is shown, it replaces the Bybit credential form inside the same
            // inner card.
            if (showBingxConnection) { DrawBingxConnectionCard(card); return; }
            DrawConnectionIcon(new Rect(card.x + 4, card.y + 1, 50, 50), "bybit", Color.white);
            GUI.Label(new Rect(card.x + 54, card.y + 12, 80, 24), "Bybit", connectionHeading);
            ConnectionText(new Rect(card.x + 140, card.y + 14, card.width - 400, 24), bybitPrivate != null && bybitPrivate.IsConnected ? "Connected" : "Not connected", label, bybitPrivate != null && bybitPrivate.IsConnected ? TerminalTheme.Green : TerminalTheme.Amber);
            GUI.Label(new Rect(card.x + 16, card.y + 42, 200, 22), "Linear futures", connectionCopy);
            DrawTradingModeToggle(new Rect(card.xMax - 242, card.y + 12, 226, 30));
            float apiX = card.x + 116, fieldW = card.width - 132; GUI.Label(new Rect(card.x + 16, card.y + 84, 92, 24), "API Key", muted); GUI.Label(new Rect(card.x + 16, card.y + 126, 92, 24), "API Secret", muted);
            bool canEdit = bybitPrivate == null || !bybitPrivate.TradingEnabled;
            GUI.enabled = canEdit && !bybitApiTestInFlight;
            bybitApiKeyText = DrawPasswordField(new Rect(apiX, card.y + 76, fieldW, 32), bybitApiKeyText, 128);
            bybitApiSecretText = ConnectionSecret(new Rect(apiX, card.y + 118, fieldW, 32), bybitApiSecretText, 160, ref showConnectionSecret);
            GUI.Label(new Rect(card.x + 16, card.y + 165, 92, 24), "Testnet", muted); DrawCheckbox(new Rect(apiX, card.y + 164, 18, 18), ref bybitUseTestnet); GUI.Label(new Rect(apiX + 30, card.y + 162, fieldW - 30, 30), "Use Bybit test environment", connectionCopy);
            // Save and Test also need a client instance. Saving passes false as the last Configure
            // argument and clears bybitEnableLive.
            GUI.enabled = canEdit && !bybitApiTestInFlight && bybitPrivate != null;
            if (GUI.Button(new Rect(card.xMax - 326, card.y + 206, 142, 32), "Save Changes", panel)) { bybitPrivate?.Configure(bybitApiKeyText, bybitApiSecretText, bybitUseTestnet, false); bybitEnableLive = false; }
            GUI.enabled = canEdit && !bybitApiTestInFlight && bybitPrivate != null;
            if (ConnectionIconButton(new Rect(card.xMax - 172, card.y + 206, 156, 32), "signal", bybitApiTestInFlight ? "TESTING..." : "Test Connection", true)) TestBybitApiConnection();
            // Resets GUI.enabled to true rather than to the value it had on entry.
            GUI.enabled = true;
        }
        private void DrawConnectionJournal(Rect r)
        {
            ConnectionCard(r); ConnectionIconHeading(new Rect(r.x + 14, r.y + 12, r.width - 28, 24), "list", "CONNECTION EVENTS");
            GUI.Label(new Rect(r.x + 14, r.y + 40, r.width - 120, 24), "Observed status changes", connectionCopy);
            DrawCheckbox(new Rect(r.xMax - 30, r.y + 42, 16, 16), ref connectionAutoRefresh); GUI.Label(new Rect(r.xMax - 117, r.y + 40, 84, 20), "Record events", muted);
            // Rows are 27 px apart from offset 76 and 22 px tall, and the loop stops when the next
            // row would overflow. With r.height 200, rows end at 98, 125, 152 and 179; a fifth
            // would end at 206, so four rows are drawn.
            for (int i = 0; i < connectionEvents.Count && 76 + i * 27 + 22 <= r.height; i++)
            {
                ConnectionStatusRow e = connectionEvents[i]; float y = r.y + 76 + i * 27;
                DrawSolidRect(new Rect(r.x + 14, y - 4, r.width - 28, 1), new Color(0.10f, 0.15f, 0.17f));
                GUI.Label(new Rect(r.x + 14, y, 62, 22), e.Time, muted);
                // The tooltip adds the event source, which the row text itself does not show.
                GUI.Label(new Rect(r.x + 80, y, r.width - 94, 22), new GUIContent(e.Text, e.Source + ": " + e.Text), muted);
            }
        }
        private void ConnectionSecurityTip(Rect r, float offset, string icon, string title, string detail)
        {
            DrawConnectionIcon(new Rect(r.x + 16, r.y + offset + 3, 20, 20), icon, TerminalTheme.Blue);
            GUI.Label(new Rect(r.x + 48, r.y + offset, r.width - 62, 18), title, label);
            GUI.Label(new Rect(r.x + 48, r.y + offset + 18, r.width - 62, 20), detail, muted);
        }
        private void DrawConnectionSecurity(Rect r)
        {
            ConnectionCard(r); ConnectionIconHeading(new Rect(r.x + 14, r.y + 12, r.width - 28, 24), "shield-check", "Security Tips");
            ConnectionSecurityTip(r, 44, "lock", "Use trading permissions only.", "Do not enable withdrawals.");
            ConnectionSecurityTip(r, 84, "shield-check", "Keep API keys secure.", "Never share keys or license details.");
            ConnectionSecurityTip(r, 124, "file-text", "Use Testnet for testing.", "Experiment without real funds.");
            ConnectionSecurityTip(r, 164, "settings", "Check your connection status.", "Review API access and diagnostics.");
            // Toggles the same preference and setting as the diagnostics card, so the two
            // checkboxes always agree.
            bool previous = qualityPreference; DrawCheckbox(new Rect(r.x + 14, r.y + 224, 18, 18), ref qualityPreference);
            GUI.Label(new Rect(r.x + 42, r.y + 223, r.width - 56, 42), "Remote diagnostics\nChanges apply after restart", connectionCopy);
            if (previous != qualityPreference) UserDataStore.Instance.SetSetting("quality_telemetry_enabled", qualityPreference ? "1" : "0");
        }
        private void DrawConnectionIcon(Rect rect, string name, Color color)
        {
            // The loaded flag is set even if the sheet is missing, so a failed load is not tried
            // again every frame.
            if (!connectionsArtworkLoaded) { connectionsArtwork = Resources.Load<Texture2D>("ConnectionsIcons/artwork-sheet"); connectionsArtworkLoaded = true; }
            if (connectionsArtwork != null && ConnectionsArtworkRegions.TryGetValue(name, out Rect source))
            {
                // Fits the region inside rect while keeping its aspect ratio. A 64x32 region in a
                // 26x26 rect gets scale min(0.406, 0.8125) = 0.406 and is drawn 26x13, centred.
                float scale = Mathf.Min(rect.width / source.width, rect.height / source.height);
                Rect target = new Rect(rect.center.x - source.width * scale * .5f, rect.center.y - source.height * scale * .5f, source.width * scale, source.height * scale);
                Color previous = GUI.color;
                // Sheet icons ignore the color argument: they are drawn white, or at 40% alpha
                // while the GUI is disabled.
                GUI.color = GUI.enabled ? Color.white : new Color(1, 1, 1, .4f);
                // Region coordinates count y from the top, while texture coordinates count from
                // the bottom, hence v = 1 - (y + h) / H. A region at y 0, h 64 on a 512-high sheet
                // maps to v 0.875 and height 0.125.
                GUI.DrawTextureWithTexCoords(target, connectionsArtwork, new Rect(source.x / connectionsArtwork.width, 1f - (source.y + source.height) / connectionsArtwork.height, source.width / connectionsArtwork.width, source.height / connectionsArtwork.height));
                GUI.color = previous; return;
            }
            // Caches the load result even when it is null, so a missing icon is looked up only
            // once.
            if (!connectionIcons.TryGetValue(name, out Texture2D icon)) { icon = Resources.Load<Texture2D>("ConnectionsIcons/" + name); connectionIcons[name] = icon; }
            if (icon == null) return;
            // The "bybit" icon is always drawn white, whatever colour the caller passes.
            if (name == "bybit") color = Color.white;
            Color old = GUI.color; GUI.color = GUI.enabled ? color : new Color(color.r, color.g, color.b, color.a * .4f); GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit, true); GUI.color = old;
        }
        private void ConnectionIconHeading(Rect rect, string icon, string title)
        {
            // A heading titled exactly "Security Tips" always uses the "security-tips" icon
            // instead of the one passed in.
            DrawConnectionIcon(new Rect(rect.x, rect.y - 3, 30, 30), title == "Security Tips" ? "security-tips" : icon, TerminalTheme.Blue);
            GUI.Label(new Rect(rect.x + 42, rect.y, rect.width - 42, rect.height), title, connectionHeading);
        }
        private bool ConnectionIconButton(Rect rect, string icon, string text, bool accent = false)
        {
            if (accent) DrawSolidRect(rect, TerminalTheme.Blue);
            // The leading spaces leave room for the icon, which is drawn over the button
            // afterwards; the tooltip repeats the plain text.
            bool result = GUI.Button(accent ? new Rect(rect.x + 1, rect.y + 1, rect.width - 2, rect.height - 2) : rect, new GUIContent("      " + text, text), panel);
            DrawConnectionIcon(new Rect(rect.x + 8, rect.center.y - 13, 26, 26), icon, accent ? TerminalTheme.Blue : TerminalTheme.Text);
            return result;
        }
        private void DrawContractConfigurationDetails(float x, ChartTabContext tab, TerminalExecutionLane lane)
        {
            // Paper mode returns early and never touches contractConfigurationTabId, the notice or
            // the modes panel.
            if (lane.Context.Mode == TradingMode.Emulation)
            {
                PaperAccountSnapshot localPaper = BingxRoot.GetPaperAccount(tab);
                ContractAccountView localView = BingxRoot.GetPaperAccountView(tab);
                GUI.Label(new Rect(x + 12, 136, 436, 24), "Simulation leverage: " + BingxRoot.PaperSessionLeverage + "x", label);
                GUI.Label(new Rect(x + 12, 163, 436, 24), "Order notional ceiling: " + BingxRoot.PaperSessionRiskCeiling + " USDT", muted);
                // While a recovery is pending, only the re-enable button is drawn and the balance
                // line is skipped.
                if (BingxRoot.PaperRecoveryPending)
                {
                    if (GUI.Button(new Rect(x + 12, 194, 428, 28), "Enable restored execution after market synchronization", panel)) BingxRoot.EnableRecoveredPaperSession();
                    return;
                }
                // A missing AvailableMargin shows as a dash. The paper snapshot only switches the
                // line from the synchronizing message to figures.
                GUI.Label(new Rect(x + 12, 190, 436, 44), localPaper == null ? "Synchronizing public market evidence" : "Available: " + (localView?.AvailableMargin == null ? "—" : localView.AvailableMargin.Value.ToString("N2", CultureInfo.InvariantCulture)) + " USDT / Fees: " + localPaper.FeesPaid.ToString("0.####", CultureInfo.InvariantCulture), new GUIStyle(muted) { wordWrap = true });
                return;
            }
            // Switching to another chart tab clears the previous tab's notice and closes the
            // account-modes panel.
            if (contractConfigurationTabId != tab.Id)
            {
                contractConfigurationTabId = tab.Id;
                contractConfigurationNotice = null;
                contractAccountModesOpen = false;
            }
            // Uses Long when the tab has no selected position side.
            PositionKey key = new PositionKey(lane.Context, tab.Instrument, tab.SelectedPositionSide ?? PositionSide.Long);
            AccountConfigurationCapabilities modeCapabilities = null;
            // Capabilities are read only when position facts are available; otherwise they stay
            // null, which shows "Native limits unavailable" and disables Apply.
            if (lane.TryGetPositions(tab.Instrument, out PreparationFacts currentModeFacts, out _)) modeCapabilities = lane.GetAccountConfigurationCapabilities(key, currentModeFacts.PositionMode);
            string actual = lane.TryGetFacts(tab.Instrument, out PreparationFacts facts) ? facts.Leverage.ToString(CultureInfo.InvariantCulture) + "x" : "Synchronizing";
            GUI.Label(new Rect(x + 12, 136, 436, 24), "Actual leverage: " + actual + " / Default: " + (trade == null ? "-" : trade.defaultLeverage + "x"), label);
            string scope = modeCapabilities == null ? "Native limits unavailable" : modeCapabilities.Scope == AccountConfigurationScope.PositionLeg ? key.Side.ToString() : "Both sides";
            GUI.Label(new Rect(x + 12, 163, 286, 24), modeCapabilities == null ? scope : scope + " / " + modeCapabilities.MinimumLeverage + "-" + modeCapabilities.MaximumLeverage + "x", muted);
            bool enabled = GUI.enabled; GUI.enabled = enabled && !contractConfigurationSubmitting && !contractProtectionSubmitting && trade != null && modeCapabilities != null && modeCapabilities.Supports(AccountConfigurationOperation.SetLeverage) && modeCapabilities.AllowsLeverage(trade.defaultLeverage) && lane.HasCurrentSessionPermission;
            if (GUI.Button(new Rect(x + 306, 162, 142, 26), "Apply leverage", panel)) SendContractLeverage(tab, lane, key, trade.defaultLeverage);
            GUI.enabled = enabled;
            ContractModel.AccountConfigurationView current = null;
            // If several current views match the instrument, the last one in the snapshot wins.
            foreach (ContractModel.AccountConfigurationView view in lane.SnapshotAccountConfiguration()) if (view.IsCurrent && view.Intent.Target.Instrument.Equals(tab.Instrument)) current = view;
            GUI.Label(new Rect(x + 12, 190, 286, 44), ContractConfigurationState(current, contractConfigurationNotice), new GUIStyle(muted) { wordWrap = true });
            // The button caption reflects the current state, and each click toggles
            // contractAccountModesOpen.
            if (GUI.Button(new Rect(x + 306, 190, 142, 26), contractAccountModesOpen ? "Back to protection" : "Account modes", panel)) contractAccountModesOpen = !contractAccountModesOpen;
        }
    }
}
