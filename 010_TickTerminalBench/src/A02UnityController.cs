/*
 * Prepares a linked Bybit account for one-click long limit entries from a depth chart and reports
 * why it is or is not ready. Connect builds the executor, its sources, store, transport and
 * execution authority for one account scope. RefreshRules keeps instrument rules and account facts
 * current for the selected chart. AuthorizeSession and SetControlledLive gate live mode.
 * DepthPointerClick turns a qualifying plain double-click into CapturePrice, which queues a
 * request on the executor. Update pumps the executor each frame, logs changes and revokes the
 * executor when the profile stops matching; the IMGUI methods draw the panel, readiness text and
 * order lines.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using Lynx.TradingV2;

namespace TickTerminalBench
{
    /// <summary>
    /// Product A02 control surface and depth-click controller. No Bybit order,
    /// State write, preparation, or command executes from layout or bootstrap.
    /// </summary>
    public sealed class A02UnityController : MonoBehaviour
    {
        /// <summary>
        /// Invariant culture keeps decimal parsing and price text independent of the user's locale,
        /// so "0.5" always uses a dot.
        /// </summary>
        private static readonly CultureInfo culture = CultureInfo.InvariantCulture;
        public TickChartRenderer Chart;
        public TerminalOverlay PresentationHost;
        /// <summary>
        /// Null until Connect succeeds; almost every gate below treats a null executor as "not
        /// prepared".
        /// </summary>
        private A02Executor owner;
        private A02BybitSources sources;
        private A02CreateTransport transport;
        private A02ExecutionAuthority authority;
        private A02Scope selected;
        /// <summary>
        /// Account scope pinned at preparation; selected is compared against it so a chart from
        /// another environment is never read or traded under this account.
        /// </summary>
        private A02Scope connected;
        private A02Rules displayRules;
        private A02Facts preflightFacts;
        /// <summary>
        /// Set once when the profile stops matching; nothing here clears it, so the revoke in
        /// Update runs at most once per component.
        /// </summary>
        private bool profileInvalidated;
        private A02Basis tpBasis, slBasis;
        private decimal? hoverPrice;
        /// <summary>
        /// Starts at -1 so the first projection revision the executor reports always differs and
        /// gets logged.
        /// </summary>
        private long loggedRevision = -1;
        private string loggedOwnerNotice = "";
        private string budget = "", tp = "", sl = "";
        private string fee = "0.001";
        private string feePolicy = "a02-controlled-live-user-v1";
        private string factsProblem = "Prepare selected account to read instrument/account prerequisites";
        private string notice = "A02: controlled live OFF • financial_create=HARD_DISABLED";
        private readonly A02DepthGesture gesture = new A02DepthGesture();
        /// <summary>
        /// Chart session from BindChart; it is part of the gesture key, so clicks from an earlier
        /// chart session never pair with new ones.
        /// </summary>
        private long chartSession;
        /// <summary>
        /// Bumped by each Connect attempt and by OnDestroy; async work compares its captured value
        /// after awaiting and drops its result if it changed.
        /// </summary>
        private long connectionGeneration;
        private bool panel, connecting, refreshing;
        private Vector2 settingsScroll;
        /// <summary>
        /// Counts edits to entry settings; CapturePrice embeds it in its labels, so a changed
        /// setting gives a new label.
        /// </summary>
        private long settingsRevision = 1;
        private string lastReadiness = "";
        private bool uiLogged;
        private readonly System.Diagnostics.Stopwatch monotonic = System.Diagnostics.Stopwatch.StartNew();
        private string inputDiagnostic = "A02 depth input ready";
        /// <summary>
        /// Monotonic seconds since this component was created, unaffected by wall-clock changes;
        /// used for freshness checks, refresh scheduling and gesture timing.
        /// </summary>
        private double Now() => monotonic.Elapsed.TotalSeconds;
        private double nextRefresh;
        public bool OwnsDepthInput => owner != null;
        /// <summary>
        /// Prefers a client on this GameObject and otherwise takes any client in the scene.
        /// </summary>
        private BybitPrivateClient Profile =>
            GetComponent<BybitPrivateClient>() is BybitPrivateClient own && own != null ? own :
            UnityEngine.Object.FindAnyObjectByType<BybitPrivateClient>();
        private LicenseClient License => GetComponent<LicenseClient>()
            ?? LicenseClient.Current;
        public bool AccountConnected => Profile != null && Profile.IsConnected &&
            !string.IsNullOrEmpty(Profile.A02AuthenticatedUid);
        /// <summary>
        /// True only while the connected UID and the profile's key, secret and environment still
        /// match what was pinned when sources were built; a later re-login to another account makes
        /// it false.
        /// </summary>
        private bool OriginalProfileCurrent => AccountConnected && connected != null &&
            Profile.A02AuthenticatedUid == connected.AccountUid && sources != null &&
            sources.MatchesProfile(Profile.ApiKey, Profile.ApiSecret,
                Profile.UseTestnet ? "testnet" : "mainnet");
        /// <summary>
        /// Returns the first blocking reason in a fixed order, or null when everything needed for
        /// live authority holds. License gates come first, then connection, chart, preparation and
        /// profile identity. For example, with no account connected the settings hint is returned
        /// before any chart check.
        /// </summary>
        private string AuthorityProblem()
        {
            if (License != null && !License.PersonalCommandsAllowed)
                return License.TradingContextNotice;
            if (License?.ProfitDaysSelected == true)
                return "Profit Days uses server execution; Bybit A02 live is unavailable.";
            if (!AccountConnected) return "Connect Bybit account: Account settings > SAVE > TEST";
            if (selected == null) return "Open a Bybit LINEAR depth chart before preparing A02";
            if (selected.Environment != (Profile.UseTestnet ? "testnet" : "mainnet"))
                return "Select matching Bybit account/chart environment; this chart is " + selected.Environment;
            if (owner == null) return "Open A02 SETUP > Prepare selected Bybit account";
            if (!OriginalProfileCurrent)
                return "Account changed: revoke and restart Lynx for the selected profile; original intent cannot be retargeted";
            if (License?.CanUseRealTrading != true) return "Sign in / enable real-trading entitlement in Lynx License";
            if (!A02HostExecutionAuthority.LegacyExcluded(connected))
                return "Disable legacy trading in Account settings; wait for its requests to drain";
            if (authority?.Current != true) return "Authorize A02 session; another Lynx writer must be closed";
            return null;
        }
        /// <summary>
        /// Validates entry settings against current facts and returns a user action, or null when a
        /// request would pass preparation. All three numbers must be positive and both trigger
        /// bases chosen before facts are consulted.
        /// </summary>
        private string EntryProblem()
        {
            if (!Decimal(budget, out var n) || n <= 0 || !Decimal(tp, out var taking) || taking <= 0 ||
                !Decimal(sl, out var stop) || stop <= 0 || tpBasis == A02Basis.Unspecified || slBasis == A02Basis.Unspecified)
                return "Set positive NOTIONAL_USDT, absolute TP + SL and both trigger bases";
            if (displayRules == null || preflightFacts == null) return factsProblem;
            if (selected == null || connected == null || selected.Environment != connected.Environment)
                return "Select a Bybit LINEAR chart in the connected account environment";
            var refusal = preflightFacts.Refusal(selected);
            if (refusal != null) return FactsAction(refusal);
            // Account facts older than 5 seconds of Now() are refused; RefreshRules schedules
            // reads 2 seconds apart, so this only trips when refreshing stops.
            if (Now() - preflightFacts.SampleAt > 5) return "Refresh preflight; account facts are stale";
            // Uses the last clicked row, else the simulator's last tradable price, else 0, so
            // settings can be checked before any click.
            var row = hoverPrice ?? (decimal)(GetComponent<MarketSimulator>()?.LastTradablePrice ?? 0);
            // Snaps the price to the instrument tick: 100.237 with tick 0.05 is 2004.74 ticks,
            // rounded away from zero to 2005, giving 100.25.
            row = decimal.Round(row / displayRules.Tick, 0, MidpointRounding.AwayFromZero) * displayRules.Tick;
            if (row <= 0) return "Open a live Bybit LINEAR chart and wait for depth prices";
            try
            {
                // Runs the real term preparation with "ui-preview" identifiers only to surface its
                // exception; nothing is captured or sent here.
                PreparedTerms.Prepare(new CapturedRequest("ui-preview", selected, row, n, taking, stop,
                    tpBasis, slBasis, Now(), "ui-preview", "ui-preview"), preflightFacts);
                return null;
            }
            catch (Exception e) { return e.Message + "; settings checked at price " + row.ToString(culture); }
        }
        /// <summary>
        /// Maps three exact refusal strings to the action the user must take in Bybit; any other
        /// reason passes through unchanged.
        /// </summary>
        private static string FactsAction(string reason)
        {
            if (reason == "Unsupported account/profile/mode")
                return "Select UTA 2.0 cross or isolated USDT perpetual, one-way or complete hedge mode";
            if (reason == "Original instrument is not flat on both legs")
                return "In Bybit close existing positions on both legs of this symbol";
            if (reason == "Unassociated native order/activity")
                return "In Bybit resolve existing orders for this symbol";
            return reason;
        }
        /// <summary>
        /// Builds four lines: account, authority and legacy status, armed state and entry state,
        /// then the most relevant message. When both authority and entry are blocked, the entry
        /// reason is appended as a fifth line.
        /// </summary>
        public string ReadinessText
        {
            get
            {
                var profile = Profile; var auth = AuthorityProblem(); var entry = EntryProblem();
                bool legacy = connected != null && A02HostExecutionAuthority.LegacyExcluded(connected);
                return "Account: " + (AccountConnected ? "CONNECTED" : "NOT CONNECTED") +
                    " • " + (profile?.UseTestnet == true ? "testnet" : "mainnet") + " UID " +
                    (profile?.A02AuthenticatedUid ?? "unverified") + "\nA02 authority: " +
                    (auth == null ? "READY" : "BLOCKED") + " • Legacy exclusion: " +
                    (legacy ? "READY" : "BLOCKED") + "\nControlled live: " +
                    (authority?.ControlledLive == true ? "ARMED" : "OFF") + " • Entry settings: " +
                    (entry == null ? "READY" : "INVALID") + "\n" +
                    (auth != null ? auth : (authority?.ControlledLive == true
                        ? entry ?? "A02 READY • next plain double-click sends one real LONG LIMIT"
                        : "Enable A02 live for the displayed account")) +
                    (auth != null && entry != null ? "\n" + entry : "");
            }
        }
        /// <summary>
        /// Called when the chart changes. When the scope or session differs, the gesture, hover
        /// price, rules and facts are cleared so no old data applies to the new chart; fresh facts
        /// are then requested once sources exist.
        /// </summary>
        public void BindChart(string symbol, string environment, TickChartRenderer chart, long session = 0)
        {
            Chart = chart;
            // Before preparation the scope's account is "unconnected"; an empty symbol or null
            // environment gives a null scope, which blocks every entry path.
            A02Scope next = string.IsNullOrEmpty(symbol) || environment == null ? null
                : new A02Scope(connected?.AccountUid ?? "unconnected", environment, symbol);
            if (selected == null || !selected.Equals(next) || chartSession != session)
            {
                selected = next; chartSession = session; gesture.Reset(); hoverPrice = null;
                displayRules = null; preflightFacts = null;
                if (sources != null) RefreshRules();
            }
        }
        /// <summary>
        /// async void with the refreshing flag as the only guard against overlapping reads;
        /// exceptions are caught here because nothing awaits this method.
        /// </summary>
        private async void RefreshRules()
        {
            if (refreshing || sources == null || selected == null || connected == null ||
                selected.Environment != connected.Environment) return;
            refreshing = true;
            // Captures scope and generation so the result can be checked after the await.
            var original = selected; var generation = connectionGeneration;
            try
            {
                var facts = await sources.ReadAsync(original, System.Threading.CancellationToken.None);
                // Drops the result if preparation restarted, the component was destroyed or the
                // user switched charts during the read.
                if (generation != connectionGeneration || selected == null || !selected.Equals(original)) return;
                displayRules = facts.Rules;
                preflightFacts = facts;
                factsProblem = FactsAction(facts.Refusal(original) ?? "Account prerequisites read");
            }
            catch (Exception e)
            {
                preflightFacts = null;
                factsProblem = "Check Bybit API Order permission / USDT funds / account profile: " + e.Message;
                notice = factsProblem;
            }
            finally { refreshing = false; nextRefresh = Now() + 2; }
        }
        /// <summary>
        /// Prepares the selected account once. Preconditions are checked synchronously and each
        /// failure only sets notice. The executor graph is then built after one UID read. A later
        /// call on a prepared component only refreshes facts.
        /// </summary>
        private async void Connect()
        {
            if (connecting || selected == null) return;
            if (owner != null)
            {
                // Preserve the original scope and event-captured intent; refresh
                // only read sources so the original controlled-live session remains safe.
                RefreshRules();
                notice = "Original read preparation resumed; live mode unchanged";
                return;
            }
            var profile = Profile;
            if (profile == null || !profile.HasCredentials)
            {
                notice = "Connect Bybit account: Account settings > SAVE > TEST";
                return;
            }
            if (!profile.IsConnected || string.IsNullOrEmpty(profile.A02AuthenticatedUid))
            {
                notice = "Test selected Bybit account in Account settings first"; return;
            }
            var requestedEnvironment = profile.UseTestnet ? "testnet" : "mainnet";
            if (selected.Environment != requestedEnvironment)
            { notice = "Chart is " + selected.Environment + "; selected Bybit account is " +
                requestedEnvironment + ". Select matching chart/account environment before preparation"; return; }
            if (!Decimal(fee, out var feeRate) || feeRate <= 0 || string.IsNullOrWhiteSpace(feePolicy))
            { notice = "Enter the approved conservative fee bound and policy version"; return; }
            // The incremented generation lets the await below detect a newer attempt or OnDestroy.
            connecting = true; var generation = ++connectionGeneration;
            A02BybitSources next = null; A02Store store = null;
            try
            {
                // Copies symbol, environment and credentials before awaiting, so the scope is
                // built from values as they were when preparation started.
                var originalSymbol = selected.Symbol; var environment = selected.Environment;
                var apiKey = profile.ApiKey; var apiSecret = profile.ApiSecret;
                var expectedUid = profile.A02AuthenticatedUid;
                next = new A02BybitSources(apiKey, apiSecret, environment,
                    feeRate, feePolicy, Now);
                var uid = await next.AccountUidAsync(System.Threading.CancellationToken.None);
                // Unity's overloaded bool check on this catches a destroyed component; the new
                // sources are disposed rather than attached.
                if (!this || generation != connectionGeneration)
                { next.Dispose(); return; }
                // Rechecks that the Bybit UID equals the one the profile verified and the profile
                // was not changed while awaiting; a mismatch aborts through the catch block.
                if (uid != expectedUid || !profile.IsConnected || !next.MatchesProfile(profile.ApiKey,
                    profile.ApiSecret, profile.UseTestnet ? "testnet" : "mainnet"))
                { throw new InvalidOperationException("Selected account changed during preparation; TEST and prepare again"); }
                connected = new A02Scope(uid, environment, originalSymbol);
                store = new A02Store(Path.Combine(Application.persistentDataPath, "TradingV2", "A02"), connected);
                // The lambda reads component, profile, license and legacy state at the time it is
                // called, not at construction.
                authority = new A02ExecutionAuthority(connected, A02HostExecutionAuthority.DirectoryPath,
                    () => isActiveAndEnabled && OriginalProfileCurrent &&
                        (License?.CanUseRealTrading ?? false) &&
                        A02HostExecutionAuthority.LegacyExcluded(connected),
                    A02HostExecutionAuthority.Gate);
                transport = new A02CreateTransport(authority);
                owner = new A02Executor(connected, store, next, transport, Now, authority);
                // Sources are assigned only after the executor exists, so RefreshRules never runs
                // against a half-built graph.
                sources = next;
                owner.Evidence += evidence => Debug.Log("A02 " + connected.Environment + " UID=" +
                    connected.AccountUid + " " + evidence);
                notice = "Selected Bybit UID " + uid + " prepared; Authorize A02 session, then Enable A02 live";
                // Rebinds the chart scope to the real UID; before this it carried "unconnected" as
                // its account.
                if (selected?.Environment == environment)
                    selected = new A02Scope(uid, environment, selected.Symbol);
                RefreshRules();
            }
            catch (Exception e)
            {
                // Disposes whatever was built before the failure and clears connected, so
                // AuthorityProblem and EntryProblem block again.
                authority?.Dispose(); authority = null;
                store?.Dispose(); transport?.Dispose(); transport = null; next?.Dispose();
                // An IOException is reported as storage or writer ownership failure, such as
                // another instance holding the store.
                notice = e is IOException
                    ? "Account writer ownership denied / storage unavailable: close other Lynx instance"
                    : "A02 preparation failed: " + e.Message;
                connected = null;
            }
            finally { connecting = false; }
        }
        public string InputDiagnostic { get { return inputDiagnostic; } }
        /// <summary>
        /// Settings height follows the screen and is clamped: 800 px gives 396, 500 px gives 180,
        /// 1000 px gives 448.
        /// </summary>
        private float SettingsHeight => Math.Max(180, Math.Min(448, Screen.height - 404));
        /// <summary>
        /// Input y counts up from the bottom, GUI y down from the top, so y is flipped before
        /// testing against the same rect the panel background uses.
        /// </summary>
        public bool PointerOverPanel(Vector2 position) =>
            new Rect(12, 48, 398, panel ? 194 + SettingsHeight : 190)
                .Contains(new Vector2(position.x, Screen.height - position.y));
        /// <summary>
        /// Handles a depth-chart click. Every click snaps to a tick row and feeds the gesture
        /// tracker. A click that is neither a gesture row click nor a raw double-click returns
        /// silently; anything else passes ordered refusals before the price is captured.
        /// </summary>
        public void DepthPointerClick(Vector2 position, int clickCount, string blockedReason)
        {
            if (License?.ProfitDaysSelected == true)
            {
                InputRefused("Profit Days preview: Limit is not supported; no Bybit order sent.");
                return;
            }
            Debug.Log("A02 input handler entered pointer=" + position + " clickCount=" + clickCount);
            var raw = Chart == null ? 0m : (decimal)Chart.ScreenToPrice(position);
            var row = displayRules == null ? raw
                : decimal.Round(raw / displayRules.Tick, 0, MidpointRounding.AwayFromZero) * displayRules.Tick;
            hoverPrice = row;
            Debug.Log("A02 input depth row hit price=" + row.ToString(culture));
            var chartKey = (selected?.AccountNamespace ?? "unconnected") + "/" +
                (selected?.Symbol ?? "unsupported") + "/" + chartSession.ToString();
            bool rowClick = gesture.Click(chartKey, row, position.x, position.y, Now(), row > 0);
            // A raw double-click that failed the row guards still continues, so the user gets an
            // explicit refusal instead of nothing.
            if (!rowClick && clickCount < 2) return;
            Debug.Log("A02 input raw double-click detected; captured price=" + row.ToString(culture));

            if (blockedReason != null) { InputRefused(blockedReason); return; }
            // Any held Ctrl, Alt or Shift refuses the gesture, so only a plain double-click can
            // capture.
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ||
                Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ||
                Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            { InputRefused("Modifier key: plain double-click required"); return; }
            if (selected == null) { InputRefused("Original Bybit LINEAR chart/environment required"); return; }
            // When the executor is missing, the profile changed or live is not armed, the settings
            // panel opens so the reason and controls are visible.
            if (owner == null)
            {
                panel = true;
                InputRefused(AuthorityProblem());
                return;
            }
            if (!OriginalProfileCurrent)
            {
                panel = true;
                InputRefused(AuthorityProblem());
                return;
            }
            if (authority?.ControlledLive != true)
            {
                panel = true;
                InputRefused(AuthorityProblem() ?? "Enable A02 live in the A02 panel for the displayed account");
                return;
            }
            if (displayRules == null) { InputRefused("Exact instrument rules unavailable"); return; }
            if (!rowClick) { InputRefused("Depth row changed / gesture outside exact row guards; no capture"); return; }
            // Capture happens only after every gate above; the chart then returns to its live
            // edge.
            CapturePrice(row);
            Chart.ReturnToLiveEdge();
        }
        /// <summary>
        /// Resetting the gesture means a refused click can never pair with the next click to form a
        /// double-click.
        /// </summary>
        private void InputRefused(string reason)
        {
            gesture.Reset();
            inputDiagnostic = notice = "A02 REFUSED: " + reason;
            Debug.Log("A02 input refused reason=" + reason);
        }
        /// <summary>
        /// Public entry that captures an exact row price. It re-parses settings and refuses without
        /// an executor; the armed state is checked by its caller, and the executor's own checks run
        /// later.
        /// </summary>
        public void CapturePrice(decimal exactRow)
        {
            if (License?.ProfitDaysSelected == true)
            {
                InputRefused("Profit Days preview: Limit is not supported; no Bybit order sent.");
                return;
            }
            if (owner == null || selected == null || !Decimal(budget, out var n) || !Decimal(tp, out var taking) || !Decimal(sl, out var stop))
            { InputRefused("Set NOTIONAL_USDT, absolute TP/SL and trigger bases"); return; }
            try
            {
                // Clearing the logged values makes Update log the next executor notice and
                // projection even if they equal the previous ones.
                loggedRevision = -1; loggedOwnerNotice = "";
                // Each capture gets a fresh 32-hex-digit GUID intent id; the labels carry
                // settingsRevision, so captures after any edit are distinguishable.
                owner.Capture(new CapturedRequest(Guid.NewGuid().ToString("N"),
                    selected, exactRow, n, taking, stop, tpBasis, slBasis, Now(),
                    "unity-absolute-" + settingsRevision,
                    "unity-notional-" + settingsRevision));
                inputDiagnostic = notice = "A02 captured price=" + exactRow + "; pending executor checks";
                Debug.Log("A02 input captured price=" + exactRow + "; executor queued; " + owner.Notice);
            }
            catch (Exception e) { InputRefused(e.Message); }
        }
        /// <summary>
        /// Pumps the executor each frame, logs notice and projection changes, revokes once when the
        /// original profile no longer matches and schedules background fact refreshes.
        /// </summary>
        private void Update()
        {
            owner?.Pump();
            if (owner != null && owner.Notice != loggedOwnerNotice)
            {
                loggedOwnerNotice = owner.Notice;
                if (!string.IsNullOrEmpty(loggedOwnerNotice))
                {
                    inputDiagnostic = "A02 executor: " + loggedOwnerNotice;
                    Debug.Log("A02 input executor outcome " + loggedOwnerNotice);
                }
            }
            var projection = owner?.Projection;
            if (projection != null && projection.Revision != loggedRevision)
            {
                loggedRevision = projection.Revision;
                Debug.Log("A02 projection revision=" + projection.Revision +
                    " committed=" + projection.Committed + " scope=" + projection.Capture.Scope.Environment + "/" +
                    projection.Capture.Scope.AccountUid + "/" + projection.Capture.Scope.Symbol +
                    " intent=" + projection.Capture.ScenarioIntentId + " price=" + projection.Capture.Price +
                    " " + projection.QuantityText + " state=" + projection.State + " receipt=" +
                    projection.Receipt + " position=" + projection.PositionQuantity + " nativeAvg=" + projection.PositionAveragePrice +
                    " fillAvg=" + projection.AveragePrice + " TP=" +
                    projection.TpCovered + " SL=" + projection.SlCovered + " stale=" + projection.Stale +
                    " message=" + projection.Message);
            }
            // A profile change revokes live mode and invalidates sources; the executor is kept, so
            // querying its state still works.
            if (owner != null && !OriginalProfileCurrent && !profileInvalidated)
            {
                profileInvalidated = true;
                owner.Revoke();
                owner.InvalidateSources("Selected profile changed/disconnected; original A02 remains query-only");
            }
            string readiness = ReadinessText;
            if (readiness != lastReadiness)
            {
                lastReadiness = readiness;
                Debug.Log("A02 preflight " + readiness.Replace('\n', ';'));
            }
            // Keep public/account rules warm for immediate supported-account clicks.
            // Refresh also refuses to read an account against a different chart.
            if (sources != null && OriginalProfileCurrent && !refreshing && Now() >= nextRefresh &&
                (panel || authority?.ControlledLive == true)) RefreshRules();
        }
        /// <summary>
        /// On suspend the monotonic clock and source continuity can no longer be trusted, so live
        /// mode is revoked and sources invalidated; resuming does not re-arm.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            if (paused)
            {
                owner?.Revoke();
                owner?.InvalidateSources("Unity suspended: clock/source continuity invalidated");
            }
        }
        private void OnDisable() => owner?.Revoke();
        /// <summary>
        /// Bumping the generation makes an in-flight Connect discard its sources after its await
        /// instead of attaching them to a destroyed component.
        /// </summary>
        private void OnDestroy() { connectionGeneration++; owner?.Dispose(); authority?.Dispose(); sources?.Dispose(); transport?.Dispose(); }
        /// <summary>
        /// Only a decimal point is allowed: no sign, thousands separator or whitespace, so "-5",
        /// "1,000" and " 5" fail while "0.001" parses.
        /// </summary>
        private static bool Decimal(string value, out decimal n) =>
            decimal.TryParse(value, NumberStyles.AllowDecimalPoint, culture, out n);
        private void OnGUI()
        {
            // An active presentation host draws the GUI itself by calling DrawProductGui; this
            // avoids drawing it twice.
            if (PresentationHost == null || !PresentationHost.isActiveAndEnabled) DrawProductGui();
        }
        /// <summary>
        /// Draws the panel in screen space over other GUI. Matrix, depth, enabled state and color
        /// are saved first and restored in finally, so an exception here cannot leave other GUI
        /// code scaled or disabled.
        /// </summary>
        public void DrawProductGui()
        {
            if (Chart == null) return;
            var oldMatrix = GUI.matrix; int oldDepth = GUI.depth;
            bool oldEnabled = GUI.enabled; Color oldColor = GUI.color;
            GUI.matrix = Matrix4x4.identity; GUI.depth = -100; GUI.enabled = true;
            try
            {
                const float x = 12;
                GUI.color = new Color(0.025f, 0.035f, 0.045f, 1);
                GUI.DrawTexture(new Rect(x, 48, 398, panel ? 194 + SettingsHeight : 190), Texture2D.whiteTexture);
                GUI.color = Color.white;
                if (GUI.Button(new Rect(x, 48, 398, 26), authority?.ControlledLive == true
                    ? "A02 SETUP / HIDE • ARMED • " + connected.Environment + " UID " + connected.AccountUid
                    : "A02 SETUP • controlled live OFF")) panel = !panel;
                var p = owner?.Projection;
                GUI.Box(new Rect(12, Screen.height - 148, 740, 28), inputDiagnostic);
                var textStyle = new GUIStyle(GUI.skin.box){wordWrap=true,fontSize=12,alignment=TextAnchor.UpperLeft};
                GUI.Box(new Rect(x, 77, 398, 132), ReadinessText, textStyle);
                if (GUI.Button(new Rect(x + 8, 213, 186, 25), "Bybit account settings"))
                {
                    panel = false;
                    var overlay = GetComponent<TerminalOverlay>();
                    if (overlay == null) overlay = UnityEngine.Object.FindAnyObjectByType<TerminalOverlay>();
                    overlay?.OpenA02BybitAccountSettings();
                }
                if (GUI.Button(new Rect(x + 204, 213, 182, 25), "Lynx License / Sign in"))
                {
                    panel = false;
                    var overlay = GetComponent<TerminalOverlay>();
                    if (overlay == null) overlay = UnityEngine.Object.FindAnyObjectByType<TerminalOverlay>();
                    overlay?.OpenA02LicenseSettings();
                }
                if (panel) DrawSettings(x);
                // Logs once, on the first Repaint event, since OnGUI runs several times per frame
                // for different event types.
                if (!uiLogged && Event.current.type == EventType.Repaint)
                {
                    uiLogged = true;
                    Debug.Log("A02 product UI rendered: A02 SETUP, Bybit account settings, Lynx License / Sign in; depth=-100; financial create requires explicit session authorization + ARM");
                }
                // Mouse y is flipped into GUI space; the box follows the pointer 12 px right and
                // 24 px above.
                if (hoverPrice.HasValue) GUI.Box(new Rect(Input.mousePosition.x + 12, Screen.height - Input.mousePosition.y - 24, 240, 22),
                    "A02 last clicked row " + hoverPrice.Value.ToString(culture));
                // The projection is drawn only when it belongs to the currently selected scope.
                if (p != null && selected != null && p.Matches(selected)) DrawProjection(p);
            }
            finally { GUI.matrix = oldMatrix; GUI.depth = oldDepth; GUI.enabled = oldEnabled; GUI.color = oldColor; }
        }
        /// <summary>
        /// Asks the authority for explicit session authorization. Any pending intent is invalidated
        /// even when authorization did not change.
        /// </summary>
        public bool AuthorizeSession()
        {
            if (License?.ProfitDaysSelected == true)
            {
                notice = AuthorityProblem();
                return false;
            }
            if (authority == null) { notice = "Prepare selected Bybit account first"; return false; }
            bool changed = authority.AuthorizeExplicit();
            owner?.InvalidateSources("Explicit session authorization changed; previous pending intent invalidated");
            notice = changed ? "A02 authority READY; controlled live OFF. Enable A02 live deliberately"
                : AuthorityProblem();
            Debug.Log("A02 session authorization: " + notice);
            return changed;
        }
        /// <summary>
        /// Arms or disarms live mode through the authority. A true result means the state changed,
        /// and every attempt invalidates pending intents. When ProfitDaysSelected is true, it
        /// revokes instead and always returns false.
        /// </summary>
        public bool SetControlledLive(bool enabled)
        {
            if (License?.ProfitDaysSelected == true)
            {
                authority?.Revoke();
                notice = AuthorityProblem();
                return false;
            }
            bool changed = authority != null && authority.SetControlledLiveExplicit(enabled);
            owner?.InvalidateSources("Controlled live changed; previous pending intent invalidated");
            notice = !changed ? AuthorityProblem() ?? "Authorize A02 session first" : enabled
                ? "A02 live ARMED for " + connected.Environment + " UID " + connected.AccountUid + "; next double-click sends ONE real LONG LIMIT"
                : "A02 live OFF";
            Debug.Log("A02 " + notice);
            return changed;
        }
        /// <summary>
        /// Draws the scrollable settings: prepare/refresh and query, authorize and revoke, arm,
        /// then entry fields and rule text. Fixed 370x410 content scrolls inside the clamped
        /// height.
        /// </summary>
        private void DrawSettings(float x)
        {
            float h = SettingsHeight;
            GUI.Box(new Rect(x, 242, 398, h), "A02 • prepare, authorize, arm, entry settings");
            settingsScroll = GUI.BeginScrollView(new Rect(x + 4, 265, 390, h - 27), settingsScroll, new Rect(0,0,370,410));
            var label = 8f; var width = 350f; var y = 0f;
            // Preparation is disabled while a Connect is running and when no chart scope is bound.
            GUI.enabled = !connecting && selected != null;
            if (GUI.Button(new Rect(4,y,230,25), connecting ? "Preparing..." : (owner == null ? "Prepare selected Bybit account" : "Refresh preflight / exact original account"))) Connect();
            GUI.enabled = true;
            if (GUI.Button(new Rect(240,y,124,25), "Query / no resend")) owner?.Query();
            y += 29;
            GUI.enabled = authority != null;
            if (GUI.Button(new Rect(4,y,230,25), "Authorize A02 session")) AuthorizeSession();
            if (GUI.Button(new Rect(240,y,124,25), "Revoke / live OFF")) { owner?.Revoke(); notice = "A02 revoked; query-only reconciliation remains available"; }
            GUI.enabled = true;
            y += 29;
            GUI.enabled = authority?.Current == true;
            bool armed = authority?.ControlledLive == true;
            // Keyboard focus is cleared before toggling, so no text field keeps focus when live
            // mode changes.
            if (GUI.Button(new Rect(4,y,360,29), armed ? "DISARM • A02 controlled live OFF" : "ARM • Enable real A02 orders for displayed UID"))
            { GUI.FocusControl(null); GUIUtility.keyboardControl = 0; SetControlledLive(!armed); }
            GUI.enabled = true;
            y += 34;
            Field("NOTIONAL_USDT", ref budget, label, ref y);
            Field("TP absolute price", ref tp, label, ref y);
            Field("SL absolute price", ref sl, label, ref y);
            tpBasis = Basis("TP trigger", tpBasis, label, ref y);
            slBasis = Basis("SL trigger", slBasis, label, ref y);
            // Fee bound and policy are passed to the sources at preparation, so they can be edited
            // only before an executor exists.
            GUI.enabled = owner == null;
            Field("Fee bound (rate)", ref fee, label, ref y);
            Field("Fee policy version", ref feePolicy, label, ref y);
            GUI.enabled = true;
            var small = new GUIStyle(GUI.skin.label){wordWrap=true,fontSize=11};
            GUI.Label(new Rect(8,y,width,72), displayRules == null ? factsProblem :
                "min qty " + displayRules.MinQty + " • step " + displayRules.Step +
                " • min USDT " + displayRules.MinNotional + " • tick " + displayRules.Tick +
                "\nFee bound/version are pinned during preparation. Exact clicked row is rechecked before create.", small);
            GUI.Label(new Rect(8,y+72,width,68), notice, small);
            GUI.EndScrollView();
        }
        /// <summary>
        /// Draws a label and text input at row y, bumps settingsRevision only when the text
        /// actually changes and advances y by one 25-px row.
        /// </summary>
        private void Field(string label, ref string text, float x, ref float y)
        { GUI.Label(new Rect(x, y, 145, 23), label);
            var next = TerminalTextInput.TextField(new Rect(x+146, y, 208, 23), text, 80, null);
            if(next!=text){ text=next; settingsRevision++; } y+=25; }
        /// <summary>
        /// Each click advances the basis by one integer step and wraps from 3 back to 0, so it
        /// cycles through four values.
        /// </summary>
        private A02Basis Basis(string label, A02Basis current, float x, ref float y)
        { GUI.Label(new Rect(x, y, 145, 23), label);
            if(GUI.Button(new Rect(x+146,y,208,23), current==A02Basis.Unspecified?"Choose explicit basis":current.ToString()))
            { current = (A02Basis)(((int)current + 1) % 4); settingsRevision++; }
            y+=25; return current; }
        /// <summary>
        /// Chart lines are drawn only while the executor reports the projection current; position,
        /// TP and SL lines also require non-stale data. The status box is drawn whenever terms
        /// exist.
        /// </summary>
        private void DrawProjection(A02Projection p)
        {
            if (p.Terms == null) return;
            if (owner.ProjectionCurrent && p.ShowWorkingLine) Line(p.Capture.Price,
                "A02 actual " + p.State + " " + p.QuantityText, Color.cyan);
            if (owner.ProjectionCurrent && !p.Stale && p.PositionQuantity > 0 && p.PositionAveragePrice > 0)
                Line(p.PositionAveragePrice, "A02 native position qty " + p.PositionQuantity, Color.yellow);
            if (owner.ProjectionCurrent && !p.Stale && p.TpCovered > 0) Line(p.Capture.TakeProfit, "A02 native TP covered " + p.TpCovered, Color.green);
            if (owner.ProjectionCurrent && !p.Stale && p.SlCovered > 0) Line(p.Capture.StopLoss, "A02 native SL covered " + p.SlCovered, Color.red);
            const float x0=12; float y0=Screen.height-114;
            GUI.Box(new Rect(x0,y0,740,102), "A02 captured price " + p.Capture.Price + " • revision " + p.Revision + " • " + p.Capture.ScenarioIntentId + "\n" +
                p.QuantityText + " • position qty " + p.PositionQuantity + " / native avg " + p.PositionAveragePrice + " / order fill avg " + p.AveragePrice +
                "\nrequested TP " + p.Capture.TakeProfit + " " + p.Capture.TpBasis + " / SL " + p.Capture.StopLoss + " " + p.Capture.SlBasis +
                "\nNative coverage TP " + p.TpCovered + " / SL " + p.SlCovered + (p.Stale ? " • STALE / UNVERIFIED" : " • qualified native bundle " + p.BundleId));
        }
        /// <summary>
        /// Projects the price onto the chart edges with the main camera, flips y for GUI and draws
        /// a line at least 1 px wide; prices out of view or a missing camera draw nothing.
        /// </summary>
        private void Line(decimal price,string label,Color color){
            if(!Chart.IsPriceInView((float)price)||Camera.main==null)return; var a=Camera.main.WorldToScreenPoint(new Vector3(Chart.chartRect.xMin,Chart.PriceToY((float)price),0));var b=Camera.main.WorldToScreenPoint(new Vector3(Chart.chartRect.xMax,Chart.PriceToY((float)price),0));var old=GUI.color;GUI.color=color;GUI.DrawTexture(new Rect(a.x,Screen.height-a.y,Math.Max(1,b.x-a.x),2),Texture2D.whiteTexture);GUI.Label(new Rect(a.x+4,Screen.height-a.y-23,400,23),label);GUI.color=old;
        }
    }
}
