/*
 * Draws several panels of the trading overlay with IMGUI: a read-only breakdown of the V3 dump
 * model scores, the BingX connection card, per-position dynamic-exit buttons, the exchange picker
 * and roadmap vote buttons, exchange badges on chart tabs, and hotkey guide cards. The BingX
 * pieces all go through the lazily resolved BingxRoot session manager. ConnectBingX and
 * ChangeBingXEnvironment are async void and share the bingxConnectInFlight flag, which keeps a
 * second attach or environment switch from starting while one is awaiting. Entry and exit presets
 * read the shared trade settings on every access, and the toggles persist them straight away. Draw
 * methods that change GUI.enabled or GUI.color put the old value back so later controls in the
 * same GUI pass are unaffected.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Lynx.Trading;
using Lynx.Trading.Application;
using Lynx.Trading.Persistence;
using TickTerminalBench;

namespace TickTerminalBench {
public sealed partial class TerminalOverlay : MonoBehaviour
{
    /// <summary>
    /// Lays out a fixed 164 px column. Five score rows sit 23 px apart from y+24 to y+116, and
    /// status lines follow at 20 px steps from y+140 to y+220. When the snapshot is not valid, only
    /// its reason is drawn and nothing else is read from it.
    /// </summary>
    private void DrawDumpV3Panel(float x, float y)
    {
        // All labels read through this one local, so every row shows the same snapshot.
        var v3 = dumpV3Snapshot;
        GUI.Label(new Rect(x, y, 164, 20), "DUMP MODEL · V3", header);
        if (!v3.valid) {
            GUI.Label(new Rect(x, y + 28, 164, 40), v3.reason, muted);
            return;
        }
        // Each row's tooltip lists the sub-scores behind its headline value. Sub-scores are
        // rounded to whole numbers, while speed and distance keep two decimals.
        DrawDumpV3Row(x, y + 24, "DUMP", v3.dumpQuality, "Event strength; excludes rebound progress. Speed " + v3.velocity.ToString("0.00") + "%/s; VolumeShock " + v3.volumeShock.ToString("0") + "; Sell " + v3.sellImbalance.ToString("0") + "; Void proxy " + v3.voidProxy.ToString("0"));
        DrawDumpV3Row(x, y + 47, "EXHAUST", v3.exhaustion, "LowHolding " + v3.lowHolding.ToString("0") + "; Deceleration " + v3.deceleration.ToString("0") + "; FlowReversal " + v3.flowReversal.ToString("0") + "; SellDecay " + v3.sellDecay.ToString("0") + "; BidSupport " + v3.bidSupport.ToString("0"));
        DrawDumpV3Row(x, y + 70, "CONFIRM", v3.confirmation, "RecoveryEvidence " + v3.recoveryEvidence.ToString("0") + "; BuyFlow " + v3.buyFlow.ToString("0") + "; HigherLow " + v3.higherLow.ToString("0") + "; BookRecovery proxy " + v3.bookRecovery.ToString("0"));
        DrawDumpV3Row(x, y + 93, "RISK", v3.risk, "NewLowPressure " + v3.newLowPressure.ToString("0") + "; SellPersistence " + v3.sellPersistence.ToString("0") + "; NegativeAcceleration " + v3.negativeAcceleration.ToString("0") + "; History Risk " + v3.historyRisk.ToString("0") + " (" + v3.historySource + ", n=" + v3.historySamples + "). Not a probability.");
        DrawDumpV3Row(x, y + 116, "ENTRY", v3.entry, "Timing " + v3.timing.ToString("0") + "; distance to start " + v3.remainingUpside.ToString("0.00") + "%. Heuristic score; excludes fees, slippage and position-specific risk/reward.");
        GUI.Label(new Rect(x, y + 140, 164, 18), "Entry: " + v3.entryState, header);
        GUI.Label(new Rect(x, y + 160, 164, 18), "Progress " + v3.progress.ToString("0", CultureInfo.InvariantCulture) + "%", label);
        GUI.Label(new Rect(x, y + 180, 164, 18), v3.state, header);
        GUI.Label(new Rect(x, y + 200, 164, 18), "Drop " + v3.depth.ToString("0.00", CultureInfo.InvariantCulture) + "% · " + v3.duration.ToString("0.0", CultureInfo.InvariantCulture) + "s", muted);
        // The hover text tells which inputs were missing and how they were treated, and puts the
        // cached legacy rebound and quality percentages beside the V3 figures.
        GUI.Label(new Rect(x, y + 220, 164, 18), new GUIContent("Scores 0–100 · details", "Model " + v3.model + "; " + v3.boundaryKind + " boundary. Book " + (v3.bookAvailable ? "available" : "unknown (neutral)") + "; volume baseline " + (v3.baselineAvailable ? "available" : "missing (weight excluded)") + "; History Risk " + (v3.historyAvailable ? v3.historyRisk.ToString("0") : "unknown (50)") + ". Legacy Rebound " + cachedReboundMetric.ScorePercent.ToString("0") + "; Legacy Quality " + cachedDumpQualityV2Metric.ScorePercent.ToString("0")), muted);
    }

    /// <summary>
    /// The name cell (113 px) and value cell (48 px, starting at x+116) together fill the 164 px
    /// panel width. The value is rounded with invariant culture, so 72.6 shows as "73" whatever the
    /// user's locale.
    /// </summary>
    private void DrawDumpV3Row(float x, float y, string name, double value, string tooltip)
    {
        GUI.Label(new Rect(x, y, 113, 20), new GUIContent(name, tooltip), muted);
        GUI.Label(new Rect(x + 116, y, 48, 20), value.ToString("0", CultureInfo.InvariantCulture), header);
    }

    /// <summary>
    /// Reads as false when there are no trade settings. Every assignment is saved at once through
    /// SaveCommonSettings, and an assignment does nothing when trade is null. The decay toggle
    /// below follows the same pattern.
    /// </summary>
    private bool BingXEntryTrailing { get => trade?.trailingStopEnabled == true; set { if (trade != null) { trade.trailingStopEnabled = value; trade.SaveCommonSettings(); } } }
    private bool BingXEntryDecay { get => trade?.tpDecayEnabled == true; set { if (trade != null) { trade.tpDecayEnabled = value; trade.SaveCommonSettings(); } } }
    /// <summary>
    /// Rebuilt from the current trade settings on each access. It dereferences trade directly, so
    /// callers must ensure trade is not null.
    /// </summary>
    private DynamicExitSettings BingXEntryPreset => new DynamicExitSettings(
        BingXEntryTrailing,
        trade.trailingStopActivationPercent, trade.trailingStopDistancePercent,
        BingXEntryDecay, trade.tpDecayAfterSeconds, trade.tpDecayToPercent, trade.tpDecayDurationSeconds);
    /// <summary>
    /// Joins both flags ("True"/"False") and the five numbers, formatted with invariant culture,
    /// using "|". The text changes whenever any preset input changes, which makes it usable for
    /// equality checks.
    /// </summary>
    private string BingXEntryPresetStamp => string.Join("|", BingXEntryTrailing, BingXEntryDecay,
        trade.trailingStopActivationPercent.ToString(CultureInfo.InvariantCulture),
        trade.trailingStopDistancePercent.ToString(CultureInfo.InvariantCulture),
        trade.tpDecayAfterSeconds.ToString(CultureInfo.InvariantCulture),
        trade.tpDecayToPercent.ToString(CultureInfo.InvariantCulture),
        trade.tpDecayDurationSeconds.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// Both enable flags are false here. Which exit runs is passed separately as the trailing
    /// argument of EnableTabDynamicExit, while activation, distance and decay timings still come
    /// from trade.
    /// </summary>
    private DynamicExitSettings BingXDynamicExitPreset => new DynamicExitSettings(
        false, trade.trailingStopActivationPercent, trade.trailingStopDistancePercent,
        false, trade.tpDecayAfterSeconds, trade.tpDecayToPercent, trade.tpDecayDurationSeconds);

    /// <summary>
    /// Returns silently when trade settings or the session manager are missing. On success the
    /// manager's notice goes to both the tab text and the hotkey notice. restart is true only from
    /// the "Review &amp; restart" button.
    /// </summary>
    private void EnableBingXDynamicExit(ChartTabContext tab, AccountPosition position, bool trailing, bool restart = false)
    {
        try {
            if (trade == null || BingxRoot == null) return;
            BingxRoot.EnableTabDynamicExit(tab, position, BingXDynamicExitPreset, trailing, restart);
            tabEntryCheckText = BingxRoot.BingXDynamicExitNotice;
            ShowBingXHotkeyNotice(tabEntryCheckText);
        } catch (Exception e) { tabEntryCheckText = e is InvalidOperationException || e is ArgumentException || e is IOException ? e.Message : "Strategy start stopped; review original account."; ShowBingXHotkeyNotice(tabEntryCheckText); }
    }

    /// <summary>
    /// Unlike starting, stopping only updates tabEntryCheckText and raises no hotkey notice.
    /// Argument exceptions fall under the fixed message here.
    /// </summary>
    private void StopBingXDynamicExit(ChartTabContext tab, PositionKey key)
    {
        try { BingxRoot.StopTabDynamicExit(tab, key); tabEntryCheckText = BingxRoot.BingXDynamicExitNotice; }
        catch (Exception e) { tabEntryCheckText = e is InvalidOperationException || e is IOException ? e.Message : "Reconcile the original account before stopping automation."; }
    }

    private void DrawBingXDynamicExit(ChartTabContext tab, AccountPosition position, float y, bool canStart, bool canStop)
    {
        // SingleOrDefault throws if two strategies share a position key, so the manager must hold
        // at most one per position.
        var strategy = BingxRoot.BingXDynamicExits.SingleOrDefault(s => s.Position.Equals(position.Key));
        // An Unknown or Stopped strategy counts as free, so both start buttons become available
        // again.
        bool none = strategy == null || strategy.Phase == DynamicExitPhase.Unknown || strategy.Phase == DynamicExitPhase.Stopped;
        var old = GUI.enabled;
        // The saved enabled state is ANDed in so that an outer disabled scope stays disabled. It
        // is restored after the last button.
        GUI.enabled = old && canStart && trade != null && none;
        if (GUI.Button(new Rect(0, y, 190, 26), "F8 / Enable trailing", panel)) EnableBingXDynamicExit(tab, position, true);
        if (GUI.Button(new Rect(198, y, 190, 26), "F10 / Enable TP decay", panel)) EnableBingXDynamicExit(tab, position, false);
        // Enabled only for the ReviewRequired phase, which also means strategy is non-null. Because
        // a disabled IMGUI button never reports a click, the strategy.Settings access on the next
        // line cannot see null.
        GUI.enabled = old && canStart && trade != null && strategy?.Phase == DynamicExitPhase.ReviewRequired;
        // A restart reuses the strategy's own trailing flag rather than choosing a new mode.
        if (GUI.Button(new Rect(0, y + 32, 190, 26), "Review & restart presets", panel)) EnableBingXDynamicExit(tab, position, strategy.Settings.Trailing, true);
        // Stop remains available in every phase except Stopped, including Unknown.
        GUI.enabled = old && canStop && strategy != null && strategy.Phase != DynamicExitPhase.Stopped;
        if (GUI.Button(new Rect(198, y + 32, 190, 26), "Stop automation", panel)) StopBingXDynamicExit(tab, position.Key);
        GUI.enabled = old;
        // With a strategy present, the text reads like "TRAIL ReviewRequired · reason": active mode
        // flags first, then phase and reason.
        GUI.Label(new Rect(0, y + 64, 388, 70), strategy == null
            ? "Uses Trade Settings. Start requires observed SL/TP. Stop retains exchange protection."
            : (strategy.Settings.Trailing ? "TRAIL " : "") + (strategy.Settings.Decay ? "DECAY " : "") + strategy.Phase + " · " + strategy.Reason,
            new GUIStyle(muted) { wordWrap = true });
    }

    /// <summary>
    /// Cached in bingxRoot after the first lookup. It prefers the component on bybitPrivate and
    /// otherwise searches the scene. Unity's overloaded null check makes a destroyed component read
    /// as null, which triggers a new lookup, and a failed lookup is retried on every access.
    /// </summary>
    private TerminalExchangeSessions BingxRoot => bingxRoot != null ? bingxRoot :
        (bingxRoot = bybitPrivate != null ? bybitPrivate.GetComponent<TerminalExchangeSessions>() : FindObjectOfType<TerminalExchangeSessions>());

    /// <summary>
    /// Shares the in-flight flag with ConnectBingX, so the card's buttons stay disabled until the
    /// await ends. The finally block clears the flag even when the switch throws. The returned
    /// string replaces the "Checking..." status.
    /// </summary>
    private async void ChangeBingXEnvironment(bool vst)
    {
        if (bingxConnectInFlight || BingxRoot == null) return;
        bingxConnectInFlight = true;
        bingxUiStatus = "Checking " + (vst ? "VST" : "Mainnet") + " with read-only requests...";
        try { bingxUiStatus = await BingxRoot.ChangeBingXEnvironmentAsync(vst, new TickTerminalBench.BingX.BingXCredentialVault(null), Path.Combine(UnityEngine.Application.persistentDataPath, "TickTerminalBench", "bingx", "accounts"), null); }
        catch (Exception e) { bingxUiStatus = "BingX environment switch failed: " + e.GetType().Name; }
        finally { bingxConnectInFlight = false; }
    }

    /// <summary>
    /// Attaches a new session only when none is attached. It then stores and verifies the keys,
    /// clears the key fields, and finally refreshes. With a session already attached, it only
    /// refreshes.
    /// </summary>
    private async void ConnectBingX()
    {
        if (bingxConnectInFlight) return;
        bingxConnectInFlight = true;
        try {
            var root = BingxRoot;
            if (root == null) { bingxUiStatus = "Exchange session manager is unavailable."; return; }
            if (!root.BingXAttached) {
                var directory = Path.Combine(UnityEngine.Application.persistentDataPath, "TickTerminalBench", "bingx", "accounts");
                var session = new TickTerminalBench.BingX.BingXSession(bingxApiKeyText, bingxSecretText, bingxUseVst, directory, null);
                string attachError;
                // If the manager rejects the session, this method still owns it and disposes it
                // before reporting the attach error.
                if (!root.TryAttachBingX(session, out attachError)) { session.Dispose(); bingxUiStatus = attachError; return; }
                // A failure while saving does not undo the attach. The live session keeps working
                // and only a warning is shown.
                try {
                    var vault = new TickTerminalBench.BingX.BingXCredentialVault(null);
                    vault.Save(bingxApiKeyText, bingxSecretText, bingxUseVst);
                    // A verification mismatch is raised as an IOException so it goes through the
                    // same "not saved" warning as a write failure.
                    if (!root.VerifyBingXProfile(vault))
                        throw new IOException("Saved profile does not match the active session.");
                    Debug.Log("BingX profile saved and verified at " + vault.StoragePath);
                    bingxProfileWarning = string.Empty;
                } catch (Exception saveError) {
                    // Only the exception type name is shown, which keeps exception text out of the
                    // UI.
                    bingxProfileWarning = "Profile NOT saved: " + saveError.GetType().Name + ". Re-enter keys after restart.";
                }
                // The entered keys are cleared whether or not saving succeeded. Dropping focus
                // stops a focused IMGUI text field from keeping its own edit buffer.
                bingxApiKeyText = string.Empty;
                bingxSecretText = string.Empty;
                GUI.FocusControl(null);
            }
            // Runs for both new and existing sessions. A successful refresh clears the status
            // line.
            await root.RefreshBingXAsync();
            bingxUiStatus = string.Empty;
        } catch (Exception e) { bingxUiStatus = "BingX connection failed: " + e.GetType().Name; }
        finally { bingxConnectInFlight = false; }
    }

    private void DrawBingxConnectionCard(Rect body)
    {
        ConnectionCard(body);
        var root = BingxRoot;
        bool attached = root != null && root.BingXAttached;
        // While attached, the VST checkbox is overwritten each draw from the session's
        // environment, so it always shows the connected venue.
        if (attached) bingxUseVst = root.BingXContext.Value.Connection.Venue.Environment == Lynx.Trading.ExchangeEnvironment.Testnet;
        DrawConnectionIcon(new Rect(body.x + 4, body.y + 1, 50, 50), "settings", TerminalTheme.Blue);
        GUI.Label(new Rect(body.x + 54, body.y + 12, 90, 24), "BingX", connectionHeading);
        ConnectionText(new Rect(body.x + 144, body.y + 14, body.width - 300, 24),
            root != null ? root.BingXStatus : "Not connected", label, attached && root.BingXConnected ? TerminalTheme.Green : TerminalTheme.Amber);
        GUI.Label(new Rect(body.x + 16, body.y + 42, body.width - 32, 22), "USDT perpetuals · account state", connectionCopy);

        float apiX = body.x + 116, fieldW = body.width - 132;
        if (!attached) {
            GUI.Label(new Rect(body.x + 16, body.y + 84, 92, 24), "API Key", muted);
            GUI.Label(new Rect(body.x + 16, body.y + 126, 92, 24), "API Secret", muted);
            // Key fields lock while a connect is in flight.
            GUI.enabled = !attached && !bingxConnectInFlight;
            // The key field is capped at 128 characters and the secret field at 160.
            bingxApiKeyText = DrawPasswordField(new Rect(apiX, body.y + 76, fieldW, 32), bingxApiKeyText, 128);
            bingxSecretText = DrawPasswordField(new Rect(apiX, body.y + 118, fieldW, 32), bingxSecretText, 160);
        } else {
            string summary = "No account snapshot received.";
            TradingAccountSnapshot snapshot;
            bool fresh;
            if (root.TryReadBingXAccount(out snapshot, out fresh)) {
                // Only the first balance entry is summarised.
                var balance = snapshot.Balances.Count > 0 ? snapshot.Balances[0] : null;
                string balanceText = balance == null ? "Balance unavailable"
                    : "Balance " + TickTerminalBench.BingX.BingXProtocol.Number(balance.Wallet) + " " + balance.Asset + " | Available "
                    + (balance.Available.HasValue ? TickTerminalBench.BingX.BingXProtocol.Number(balance.Available.Value) : "unavailable");
                // Age is current monotonic time minus ObservedAt, clamped at zero. For example,
                // observed at 100.0 s and read at 112.4 s shows "12s ago". A snapshot that is not
                // fresh gets a "STALE — " prefix.
                summary = (fresh ? "" : "STALE — ") + balanceText + "\nPositions " + snapshot.Positions.Count + " | Open orders " + snapshot.Orders.Count
                    + " | Observed " + Math.Max(0d, TradingAccountSnapshot.MonotonicSeconds - snapshot.ObservedAt).ToString("0", CultureInfo.InvariantCulture) + "s ago";
            }
            GUI.Label(new Rect(body.x + 16, body.y + 74, body.width - 32, 42), summary, connectionCopy);
            GUI.Label(new Rect(body.x + 16, body.y + 116, body.width - 32, 42), root.BingXNotice, connectionCopy);
            // Jumps to the home workspace tab and opens account details at section 1.
            if (GUI.Button(new Rect(body.xMax - 214, body.y + 162, 198, 28), "Review startup recovery", panel)) {
                workspaceTab = WorkspaceHomeTab;
                showBingxAccountDetails = true;
                bingxAccountSection = 1;
            }
        }
        // The environment checkbox is editable only before attaching. After that, switching goes
        // through the button below.
        GUI.enabled = !attached && !bingxConnectInFlight;
        GUI.Label(new Rect(body.x + 16, body.y + 165, 92, 24), "VST", muted);
        DrawCheckbox(new Rect(apiX, body.y + 164, 18, 18), ref bingxUseVst);
        GUI.Label(new Rect(apiX + 30, body.y + 162, fieldW - 30, 30), "BingX virtual funds environment", connectionCopy);
        // Requests the environment opposite to the one currently attached, and only when no
        // refresh or connect is running.
        GUI.enabled = attached && !bingxConnectInFlight && !root.BingXRefreshing;
        if (GUI.Button(new Rect(body.x + 16, body.y + 206, 210, 32), bingxUseVst ? "Use Mainnet / read only" : "Use VST / read only", panel))
            ChangeBingXEnvironment(!bingxUseVst);
        // The same button connects when detached and refreshes when attached. A missing manager
        // still allows a click, so ConnectBingX can report that it is unavailable.
        GUI.enabled = !bingxConnectInFlight && (root == null || !root.BingXRefreshing);
        if (GUI.Button(new Rect(body.xMax - 326, body.y + 206, 142, 32), attached ? "Refresh" : "Connect / Test", panel))
            ConnectBingX();
        GUI.enabled = attached && !bingxConnectInFlight;
        // The saved profile is deleted only after detaching succeeds. A deletion failure is
        // reported, but the connection stays closed.
        if (GUI.Button(new Rect(body.xMax - 172, body.y + 206, 156, 32), "Remove", panel)) {
            string detachError;
            if (root.TryDetachBingX(out detachError)) {
                try {
                    new TickTerminalBench.BingX.BingXCredentialVault(null).Delete();
                    bingxApiKeyText = string.Empty;
                    bingxUiStatus = "BingX profile removed.";
                } catch (Exception e) {
                    bingxUiStatus = "Connection closed, but saved profile removal failed: " + e.GetType().Name;
                }
            } else {
                bingxUiStatus = detachError;
            }
        }
        GUI.enabled = true;

        // Priority order: the profile warning first. When attached, the last action is shown
        // unless it just repeats the notice drawn above, otherwise the profile status. When
        // detached, the status or the default hint is shown.
        GUI.Label(new Rect(body.x + 16, body.y + 239, body.width - 32, 20), !string.IsNullOrEmpty(bingxProfileWarning) ? bingxProfileWarning : attached
            ? (!string.IsNullOrEmpty(bingxUiStatus) && bingxUiStatus != root.BingXNotice ? "Last action: " + bingxUiStatus : root.BingXProfileStatus)
            : (string.IsNullOrEmpty(bingxUiStatus) ? "Profile protected for this Windows account." : bingxUiStatus), connectionCopy);
    }

    /// <summary>
    /// Toggles the picker. It returns true while the picker is drawn so the caller can skip its
    /// normal connection content.
    /// </summary>
    private bool DrawExchangeConnectionPicker(float x, float y, float w)
    {
        if (GUI.Button(new Rect(x+w-178, y-4, 164, 28), exchangeConnectionPicker ? "BACK" : "+ ADD EXCHANGE", panel)) {
            exchangeConnectionPicker=!exchangeConnectionPicker; GUI.FocusControl(null);
        }
        if (!exchangeConnectionPicker) return false;
        GUI.Label(new Rect(x+14,y,w-208,24), "CONNECT EXCHANGE", header);
        GUI.Label(new Rect(x+14,y+38,w-28,22), "Choose an exchange to configure your API connection.", muted);
        GUI.Box(new Rect(x+14,y+74,w-28,94), GUIContent.none, darkPanelStatic);
        DrawConnectionIcon(new Rect(x+22,y+80,38,38), "bybit", Color.white);
        GUI.Label(new Rect(x+68,y+86,160,24), "BYBIT", header);
        GUI.Label(new Rect(x+28,y+120,w-210,32), "API key + secret | Mainnet / Testnet", muted);
        // Bybit configuration hides the BingX card and prepares the Bybit key fields.
        if (GUI.Button(new Rect(x+w-180,y+104,150,32), "CONFIGURE", panel)) { exchangeConnectionPicker=false; showBingxConnection=false; InitializeBybitApiFields(); GUI.FocusControl(null); }
        GUI.Box(new Rect(x+14,y+180,w-28,102), GUIContent.none, darkPanelStatic);
        GUI.Label(new Rect(x+28,y+190,160,24), "BINGX", header);
        GUI.Label(new Rect(x+28,y+223,w-56,44), "Connect and inspect your BingX USDT perpetual account.\nVST and Mainnet remain separate profiles.", muted);
        if (GUI.Button(new Rect(x+w-180,y+235,150,32), "CONFIGURE", panel)) { exchangeConnectionPicker = false; showBingxConnection = true; GUI.FocusControl(null); }
        GUI.Label(new Rect(x+14,y+296,w-28,44), "Bybit and BingX account states are isolated.\nUnified live trading controls are still being integrated.", muted);
        return true;
    }

    /// <summary>
    /// Without a signed-in email the device id is used, which is null if there is no license
    /// client. Otherwise the email is trimmed and lower-cased before hashing, so addresses that
    /// differ only in case or surrounding spaces get the same "usr_" id.
    /// </summary>
    private string RoadmapUser => string.IsNullOrWhiteSpace(licenseClient?.AuthEmail) ? licenseClient?.DeviceId
        : "usr_" + TradeStatsClient.Hash("lynx-user:" + licenseClient.AuthEmail.Trim().ToLowerInvariant());
    private void DrawExchangeBrand(Rect r, ExchangeRoadmapEntry entry)
    {
        if (entry == null) return;
        // The loaded result is cached even when it is null, so a missing icon resource is not
        // reloaded every frame. The icon name doubles as the Resources path.
        if (!roadmapIcons.TryGetValue(entry.icon, out Texture2D icon)) { icon = Resources.Load<Texture2D>(entry.icon); roadmapIcons[entry.icon] = icon; }
        if (icon != null) GUI.DrawTexture(r, icon, ScaleMode.ScaleToFit);
    }

    private void DrawExchangeAvailability(Rect r, ExchangeRoadmapEntry entry)
    {
        var status = entry.DevelopmentStatus;
        // Available and Beta share green, InDevelopment is cyan, UpNext is blue, and every other
        // status is muted.
        var color = status == ExchangeDevelopmentStatus.Available || status == ExchangeDevelopmentStatus.Beta ? connectionsGreen
            : status == ExchangeDevelopmentStatus.InDevelopment ? connectionsCyan
            : status == ExchangeDevelopmentStatus.UpNext ? new Color(0.36f, 0.57f, 0.86f) : TerminalTheme.Muted;
        DrawSolidRect(r, new Color(0.08f, 0.13f, 0.16f, 1f));
        ConnectionText(new Rect(r.x + 4, r.y + 2, r.width - 8, r.height - 2), ExchangeDevelopment.Label(status), connectionsTextStyle, color);
    }

    private void DrawExchangeVote(Rect r, ExchangeRoadmapEntry entry)
    {
        if (!entry.Requestable) { GUI.Label(r, "—", connectionsMutedStyle); return; }
        // Created on first use. Votes are read from and written atomically to user settings, and
        // each vote event is logged to telemetry as JSON.
        if (roadmapVotes == null) roadmapVotes = new ExchangeRoadmapVotes(k => UserDataStore.Instance.GetSetting(k, ""),
            (k, v) => UserDataStore.Instance.WriteSettingAtomic(k, v),
            e => ChartTelemetry.Log("exchange_requested", e.exchange, JsonUtility.ToJson(e)));
        var user = RoadmapUser; var old = GUI.enabled; bool voted = roadmapVotes.Voted(user, entry);
        // Disabled after voting or when no user id could be formed.
        GUI.enabled = old && !voted && !string.IsNullOrEmpty(user);
        // A successful vote clears the notice. Any failure leaves the entry unvoted and asks the
        // user to retry.
        if (GUI.Button(r, voted ? "Voted ✓" : "Need it ↑", panel)) { try { roadmapVotes.Vote(user, entry); roadmapNotice = null; } catch (Exception) { roadmapNotice = "Vote could not be saved. Please try again."; } }
        GUI.enabled = old;
    }

    /// <summary>
    /// Id 1 shows the BingX card and Id 0 hides it. Higher ids leave that flag unchanged. The API
    /// scroll position resets for every selection.
    /// </summary>
    private void SelectConnectionDetails(ConnectionDisplay row)
    {
        connectionDetailExchange = row.Id;
        if (row.Id < 2)
            showBingxConnection = row.Id == 1;
        connectionApiScroll = Vector2.zero;
    }

    /// <summary>
    /// Draws a 12 px clickable strip under the tab that shows its exchange caption, and returns
    /// true when it is clicked. The style is built once and reused.
    /// </summary>
    private bool DrawTabExchangeBadge(Rect tabRect, ChartTabContext tab, bool active)
    {
        if (tab == null) return false;
        if (exchangeBadgeStyle == null) {
            exchangeBadgeStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 9,
                padding = new RectOffset(1, 1, 0, 0), clipping = TextClipping.Clip };
        }
        var badge = new Rect(tabRect.x, tabRect.yMax + 1, tabRect.width, 12);
        Color oldColor = GUI.color;
        // GUI.color tints the white texture for the background, then sets the caption colour for
        // the button. The original colour is restored afterwards.
        GUI.color = active ? new Color(0.08f, 0.27f, 0.31f, 1f) : new Color(0.07f, 0.10f, 0.11f, 1f);
        GUI.DrawTexture(badge, Texture2D.whiteTexture);
        GUI.color = active ? new Color(0.43f, 0.84f, 0.91f, 1f) : new Color(0.48f, 0.56f, 0.59f, 1f);
        bool selected = GUI.Button(badge, tab.ExchangeCaption, exchangeBadgeStyle);
        GUI.color = oldColor;
        return selected;
    }

    private void DrawHotkeyArtwork(Rect r, int index)
    {
        // The flag is set before loading, so a missing sheet is attempted only once.
        if (!hotkeysArtworkLoaded) { hotkeysArtworkLoaded = true;
            hotkeysArtwork = Resources.Load<Texture2D>("HotkeysIcons/artwork-sheet"); }
        if (hotkeysArtwork == null) return;
        // index must be a valid position in HotkeyArtworkRegions. The regions are pixel rectangles
        // on the sheet.
        Rect source = HotkeyArtworkRegions[index];
        // Scales to fit while keeping the aspect ratio. For example, an 80×40 region in a 40×40
        // rect gets scale 0.5 and draws at 40×20, centred.
        float scale = Mathf.Min(r.width / source.width, r.height / source.height);
        float w = source.width * scale, h = source.height * scale;
        Color old = GUI.color; GUI.color = Color.white;
        // UVs are normalised, and v is flipped from a top-down pixel rect. On a 512 px tall sheet,
        // a region at y 0 with height 64 maps to v 0.875 with height 0.125, which is the top
        // strip.
        GUI.DrawTextureWithTexCoords(new Rect(r.center.x - w / 2f, r.center.y - h / 2f, w, h), hotkeysArtwork,
            new Rect(source.x / hotkeysArtwork.width, 1f - source.yMax / hotkeysArtwork.height,
                source.width / hotkeysArtwork.width, source.height / hotkeysArtwork.height));
        GUI.color = old;
    }

    /// <summary>
    /// Fills the outer rect, then an inset rect 1 px smaller on each side, leaving a 1 px border.
    /// </summary>
    private void HotkeyCard(Rect r)
    {
        DrawSolidRect(r, new Color(0.075f, 0.23f, 0.3f));
        DrawSolidRect(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), new Color(0.024f, 0.06f, 0.081f));
    }

    /// <summary>
    /// The icon is 40 px at the left, and the title and subtitle sit to its right. The divider at
    /// r.y+67 separates the heading from whatever the caller draws below.
    /// </summary>
    private void HotkeyHeading(Rect r, int icon, string title, string subtitle)
    {
        HotkeyCard(r);
        DrawHotkeyArtwork(new Rect(r.x+12,r.y+11,40,40), icon);
        ConnectionText(new Rect(r.x+64,r.y+12,r.width-78,24), title, header, HotkeyCyan);
        GUI.Label(new Rect(r.x+64,r.y+37,r.width-78,28), subtitle, connectionCopy);
        DrawSolidRect(new Rect(r.x+14,r.y+67,r.width-28,1), new Color(0.075f,0.23f,0.3f,1)); // theme divider
    }

    /// <summary>
    /// Only records the row; nothing is redrawn or loaded here.
    /// </summary>
    private void SelectHotkeyGuide(HotkeyGuideRow row) { selectedHotkey=row; }
}
}
