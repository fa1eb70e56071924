/*
 * The terminal's client of the Lynx account server: sign-in by an emailed code, the session the
 * launcher hands over (LYNX_ACCOUNT_PIPE), the licence and its limits read from the billing account,
 * the server's trading context, and the Profit Days contract, whose orders and protection go to the
 * server instead of an exchange. It decides what the overlay opens: without a validated, active
 * licence the workspace stays closed and no trading command passes. The server is the auth address
 * of the session (the hand-off origin, Configure, or the LYNX_ACCOUNT_URL setting); every request
 * carries the session as a Bearer token plus X-Device-ID. The session token and device id are kept
 * in the terminal's settings folder (auth_token.txt, device_id.txt) and the session is restored on start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lynx.AccountTransfer;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// Holds the account session as a Unity component and derives every permission from one test:
    /// session confirmed, licence read, and its status ACTIVE. Awake registers the instance as
    /// Current, then starts either the launcher pipe hand-off or a restore of the saved token; both
    /// go on to ValidateAsync, which reads the session, then billing, then the trading context, and
    /// for a PROFIT_DAYS context also the contract list. Update repeats validation and the context
    /// read on timers. Each request goes through SendAsync, which turns 401 and 403 into
    /// UnauthorizedAccessException; validation and context refresh answer that with SignOut, which
    /// clears the token file and all cached state.
    /// </summary>
    public sealed class LicenseClient : MonoBehaviour
    {
        /// <summary>The address the code names for the account server; LYNX_ACCOUNT_URL points it elsewhere.</summary>
        private const string DefaultAuthServiceUrl = "http://203.0.113.10:4182";
        /// <summary>The account server before any session names one: LYNX_ACCOUNT_URL, else the address the code names.</summary>
        internal static string ConfiguredAuthServiceUrl => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("LYNX_ACCOUNT_URL"))
            ? DefaultAuthServiceUrl : Environment.GetEnvironmentVariable("LYNX_ACCOUNT_URL").Trim().TrimEnd('/');
        /// <summary>
        /// One client is shared by every instance and request. Redirects are not followed, so a 3xx
        /// reply is not a success and SendAsync reports it as a refusal. A request longer than 20
        /// seconds throws, and callers treat that as the server being unavailable.
        /// </summary>
        private static readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at the destroyed
        /// instance, so the most recent Awake wins.
        /// </summary>
        public static LicenseClient Current { get; private set; }
        /// <summary>True while no client has opened the workspace, so chart input must not place orders.</summary>
        public static bool InteractionBlocked => Current == null || !Current.CanOpenWorkspace;

        /// <summary>
        /// Returned by StartEmailLoginAsync. Ok is true only when the server accepted the send-code
        /// request; otherwise Reason explains why. DevCode is whatever code the server echoed back,
        /// or empty.
        /// </summary>
        public sealed class EmailStartResult
        {
            public bool Ok;
            public string Email, Delivery, Reason, DevCode;
        }

        /// <summary>
        /// JsonUtility maps public fields by name, so these field names must match the server's
        /// JSON keys exactly. A key the reply lacks is left null.
        /// </summary>
        [Serializable] private sealed class EmailRequest { public string email; }
        [Serializable] private sealed class VerifyRequest { public string email, code, deviceId, licenseKey; }
        [Serializable] private sealed class SessionReply { public string token, email, delivery, devCode; }
        [Serializable] private sealed class BillingMember { public string licenseStatus, subscriptionStatus, displayName; }
        [Serializable] private sealed class BillingSubscription { public string planCode, tradingLimit, billingPeriod; }
        [Serializable] private sealed class BillingReply { public BillingMember member; public BillingSubscription subscription; }
        [Serializable] private sealed class ContractsReply { public ProfitDaysContractGrant[] contracts; }
        /// <summary>
        /// A refusal body may carry its code either nested under error or at the top level;
        /// SendAsync prefers the nested one.
        /// </summary>
        [Serializable] private sealed class ServerErrorReply { public string code; public ProfitDaysError error; }

        /// <summary>
        /// Replaced by the launcher hand-off origin or by Configure; every request path is appended
        /// to it.
        /// </summary>
        public string AuthServiceUrl { get; set; }
        /// <summary>
        /// An empty token means signed out: Update skips polling, and SendAsync sends no
        /// Authorization header.
        /// </summary>
        public string AuthToken { get; set; } = string.Empty;
        public string DeviceId { get; set; }
        public string Plan { get; set; } = string.Empty;
        public string AuthEmail { get; private set; } = string.Empty;
        public string BillingPeriod { get; private set; } = string.Empty;
        public string LicenseKey { get; private set; } = string.Empty;
        /// <summary>
        /// Shows SIGNED OUT, the server's licence status as sent, or NO LICENSE when billing
        /// returned none.
        /// </summary>
        public string Status { get; private set; } = "SIGNED OUT";
        public string LastReason { get; private set; } = string.Empty;

        public bool HasAuthSession => !string.IsNullOrEmpty(AuthToken);
        public bool AccountAuthenticated { get; private set; }
        public bool IsValidated { get; private set; }
        /// <summary>
        /// True while an email send-code or verify request runs; Update polls nothing meanwhile.
        /// </summary>
        public bool IsAuthInFlight { get; private set; }
        public bool IsRecoveringSession { get; private set; }
        /// <summary>
        /// True from the start of a pipe hand-off until its validation has finished or the hand-off
        /// ends in any way.
        /// </summary>
        public bool HoldInitialAccountFrame { get; private set; }
        public bool LauncherOwnsWelcome { get; private set; }

        private string licenseStatus = string.Empty;
        /// <summary>
        /// Null means no limit. It is null when billing sent no tradingLimit or one that does not
        /// parse. For example "2500" gives 2500, and a missing or empty value gives null, which
        /// makes UnlimitedTrading true.
        /// </summary>
        private decimal? tradingLimit;
        /// <summary>Only a licence the server reports ACTIVE opens the terminal.</summary>
        private bool LicenseActive => AccountAuthenticated && IsValidated && licenseStatus == "ACTIVE";
        public bool CanOpenWorkspace => LicenseActive;
        public bool CanAccessTerminal => LicenseActive;
        public bool CanUseMarketData => LicenseActive;
        public bool CanUseRealTrading => LicenseActive;
        public bool CanUsePaperTrading => LicenseActive;
        public bool UnlimitedTrading => LicenseActive && !tradingLimit.HasValue;
        /// <summary>
        /// A value of 0 means either an inactive licence or no limit; UnlimitedTrading tells the
        /// two apart.
        /// </summary>
        public float MaxOrderNotionalUsd => LicenseActive && tradingLimit.HasValue ? (float)tradingLimit.Value : 0f;

        public ServerTradingContext SelectedTradingContext { get; private set; }
        public bool TradingContextReady => SelectedTradingContext != null && SelectedTradingContext.availability == "READY";
        /// <summary>
        /// Frozen only while a contract command request is in flight.
        /// </summary>
        public bool TradingContextFrozen => ProfitDaysBusy;
        public string TradingContextNotice { get; private set; } = string.Empty;
        /// <summary>
        /// With no context read yet this is true. TradingContextReady is then false, so both
        /// command gates below stay closed until the server names a context.
        /// </summary>
        private bool Enforced => SelectedTradingContext == null || SelectedTradingContext.enforcementEnabled;
        /// <summary>
        /// Worked case: active licence, not busy, enforced context, READY, type PERSONAL: allowed.
        /// A context with enforcementEnabled false passes whatever its type or availability. An
        /// enforced context that is not READY blocks.
        /// </summary>
        public bool NewTradingCommandsAllowed => LicenseActive && !TradingContextFrozen && (!Enforced || TradingContextReady &&
            (SelectedTradingContext.contextType == "PERSONAL" || SelectedTradingContext.contextType == "PROFIT_DAYS"));
        /// <summary>Exchange writes pass only in the Personal context (or where the server does not enforce one).</summary>
        public bool PersonalCommandsAllowed => LicenseActive && (!Enforced || TradingContextReady && SelectedTradingContext.contextType == "PERSONAL");

        public bool ProfitDaysSelected => SelectedTradingContext != null && SelectedTradingContext.contextType == "PROFIT_DAYS";
        public ProfitDaysAttempt ProfitDaysState { get; private set; }
        /// <summary>
        /// Contract commands also need the attempt itself to be ACTIVE, beyond a READY PROFIT_DAYS
        /// context.
        /// </summary>
        public bool ProfitDaysReady => ProfitDaysSelected && TradingContextReady && ProfitDaysState != null && ProfitDaysState.status == "ACTIVE";
        public bool ProfitDaysBusy { get; private set; }
        /// <summary>
        /// Stays true after a send whose outcome is unknown. Only a refresh that shows the attempt
        /// revision moved past the command, or a sign-out, clears it.
        /// </summary>
        public bool ProfitDaysNeedsOutcomeReview => pending != null;
        public bool ProfitDaysHasPosition => ProfitDaysState?.position != null && ProfitDaysState.position.IsOpen;
        public string ProfitDaysNotice { get; private set; } = string.Empty;
        public string ProfitDaysProtectionIssue { get; private set; } = string.Empty;
        public string ProfitDaysCommandIssue { get; private set; } = string.Empty;
        /// <summary>
        /// Shown as "—" until the contracts list has supplied a grant with a risk policy.
        /// </summary>
        public string ProfitDaysOrderNotional => grant?.terms?.riskPolicy?.maxPositionNotional ?? "—";
        public float ProfitDaysLeverage => grant?.terms?.riskPolicy != null ? grant.terms.riskPolicy.leverage : 0f;
        public long ProfitDaysEntryTimeMs { get; private set; }
        /// <summary>Closed Profit Days trades as the statistics table lists them.</summary>
        public IEnumerable<TradeStateSimulator.TradeRecord> ProfitDaysTradeHistory => profitDaysTrades;

        private readonly List<TradeStateSimulator.TradeRecord> profitDaysTrades = new List<TradeStateSimulator.TradeRecord>();
        private ProfitDaysContractGrant grant;
        private ProfitDaysPending pending;
        /// <summary>
        /// Both start at 0, so the first Update after a session exists validates at once.
        /// </summary>
        private float nextContextPoll, nextAccountPoll;

        private void Awake()
        {
            // Registered before the async work starts, so InteractionBlocked sees this instance
            // (still blocked) while sign-in runs.
            Current = this;
            if (string.IsNullOrWhiteSpace(AuthServiceUrl)) AuthServiceUrl = ConfiguredAuthServiceUrl;
            if (string.IsNullOrEmpty(DeviceId)) DeviceId = LoadDeviceId();
            string pipe = Environment.GetEnvironmentVariable(LauncherAccountHandoff.EnvironmentKey);
            // A valid launcher pipe takes precedence, and the saved token is then not read. Both
            // paths are started without awaiting; each handles its own failures.
            if (LauncherAccountHandoff.ValidPipeName(pipe)) { HoldInitialAccountFrame = true; _ = ReadLauncherHandoffAsync(pipe); }
            else if (File.Exists(TokenPath)) _ = RestoreSavedSessionAsync();
        }

        /// <summary>The terminal's settings folder, where the trainer's updater also reads the sign-in.</summary>
        private static string SettingsDirectory => Path.Combine(Application.persistentDataPath, "TickTerminalBench", "user_data", "settings");
        private static string TokenPath => Path.Combine(SettingsDirectory, "auth_token.txt");

        /// <summary>A random id made once per installation and kept beside the session.</summary>
        private static string LoadDeviceId()
        {
            // Kept beside the session token in the settings folder.
            string path = Path.Combine(SettingsDirectory, "device_id.txt");
            try
            {
                if (File.Exists(path))
                {
                    string saved = File.ReadAllText(path).Trim();
                    // An empty or whitespace-only file is treated as absent, and a new id replaces
                    // it.
                    if (saved.Length > 0) return saved;
                }
                Directory.CreateDirectory(SettingsDirectory);
                string created = Guid.NewGuid().ToString("N");
                File.WriteAllText(path, created);
                // Written before it is returned, so later starts reuse the same id.
                return created;
            }
            catch (IOException) { return Guid.NewGuid().ToString("N"); }
        }

        /// <summary>
        /// Marks recovery for the UI. ValidateAsync reports its own failures, so only a failed file
        /// read lands in the catch below, which drops the token.
        /// </summary>
        private async Task RestoreSavedSessionAsync()
        {
            IsRecoveringSession = true;
            try
            {
                AuthToken = File.ReadAllText(TokenPath).Trim();
                await ValidateAsync();
            }
            catch (IOException) { AuthToken = string.Empty; }
            finally { IsRecoveringSession = false; }
        }

        /// <summary>
        /// Called only after a verified sign-in. A failed write is reported in LastReason, but the
        /// in-memory session stays usable for this run.
        /// </summary>
        private void SaveSession()
        {
            try { Directory.CreateDirectory(SettingsDirectory); File.WriteAllText(TokenPath, AuthToken); }
            catch (IOException ex) { LastReason = "Session not saved: " + ex.GetType().Name; }
        }

        /// <summary>
        /// Compares before clearing, so destroying an older instance does not unset a newer
        /// Current.
        /// </summary>
        private void OnDestroy()
        {
            if (Current == this) Current = null;
        }

        /// <summary>The session is rechecked each minute and the trading context every five seconds.</summary>
        private void Update()
        {
            // No token means nothing to poll. An in-flight sign-in is left alone so a poll cannot
            // race it.
            if (!HasAuthSession || IsAuthInFlight) return;
            // Validation takes the frame when due, and the else keeps the context poll out of that
            // frame; validation refreshes the context itself. The context is polled only once the
            // session has been confirmed.
            if (Time.unscaledTime >= nextAccountPoll) { nextAccountPoll = Time.unscaledTime + 60f; _ = ValidateAsync(); }
            else if (AccountAuthenticated && Time.unscaledTime >= nextContextPoll) { nextContextPoll = Time.unscaledTime + 5f; _ = RefreshTradingContextAsync(); }
        }

        /// <summary>
        /// The launcher writes one JSON line into the named pipe and waits for the answer: a grant
        /// for another install, an expired one or one with a foreign origin is denied and the
        /// sign-in screen stays; otherwise the session is validated and acknowledged as
        /// LauncherContextAcknowledgement describes, or, for a personal check, answered with the
        /// server's check ticket and then the confirmed context.
        /// </summary>
        private async Task ReadLauncherHandoffAsync(string pipe)
        {
            // Marks recovery; the finally block clears both flags however the hand-off ends.
            IsRecoveringSession = true;
            try
            {
                using (var stream = new NamedPipeClientStream(".", pipe, PipeDirection.InOut))
                {
                    // Connect blocks, so it runs on the thread pool with a 5-second limit; a
                    // timeout throws into the catch below and sets LastReason.
                    await Task.Run(() => stream.Connect(5000));
                    var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true);
                    // leaveOpen is true for both reader and writer, so disposing either leaves the
                    // pipe to its own using block. The encoding writes no byte-order mark, and
                    // AutoFlush sends each line at once.
                    var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                    string line = await LauncherAccountHandoff.ReadLineAsync(reader);
                    // The same JSON line is parsed twice, once as the grant and once for the
                    // optional context hints.
                    var handoff = JsonUtility.FromJson<LauncherAccountHandoff>(line);
                    var hints = JsonUtility.FromJson<TradingContextHandoffHints>(line);
                    string installRoot = Environment.GetEnvironmentVariable("LYNX_INSTALL_ROOT");
                    // With no install root in the environment, the parent folder of the
                    // application's data folder is used.
                    if (string.IsNullOrEmpty(installRoot)) installRoot = Path.GetDirectoryName(Application.dataPath);
                    // A missing or invalid grant is answered with "denied". The method returns
                    // without changing the session, so the sign-in screen remains.
                    if (handoff == null || !handoff.ValidFor(installRoot, DateTimeOffset.UtcNow))
                    {
                        LastReason = "Launcher sign-in was refused.";
                        await writer.WriteLineAsync("denied");
                        return;
                    }
                    // From here on, every request goes to the origin named in the grant.
                    AuthServiceUrl = handoff.origin.TrimEnd('/');
                    AuthEmail = handoff.email;
                    AuthToken = handoff.token;
                    DeviceId = handoff.deviceId;
                    LauncherOwnsWelcome = handoff.welcomeHandled;
                    // Validation runs before any answer, so the acknowledgement reflects what the
                    // server just confirmed.
                    await ValidateAsync();
                    HoldInitialAccountFrame = false;
                    // A personal check keeps the pipe open for a second exchange, handled there.
                    if (hints.handoffPurpose == "PERSONAL_CHECK") { await AnswerPersonalCheckAsync(reader, writer, hints.selectionRevision); return; }
                    // JsonUtility yields 0 for a missing long, so the raw text is searched to tell
                    // an absent selectionRevision from a real 0.
                    bool requested = line.Contains("\"selectionRevision\"");
                    // With a revision, the server's own selection is checked against the grant.
                    // Without one, the legacy acknowledgement is sent, and it says ready only when
                    // the grant names the contract and attempt of the active PROFIT_DAYS attempt.
                    await writer.WriteLineAsync(requested ? ContextAcknowledgement(handoff.tradingContext, handoff.contractId, handoff.attemptId, hints.selectionRevision)
                        : LauncherContextAcknowledgement.Create(handoff, AccountAuthenticated, ProfitDaysReady && SelectedTradingContext.contractId == handoff.contractId && SelectedTradingContext.attemptId == handoff.attemptId));
                }
            }
            catch (Exception ex) { LastReason = "Launcher sign-in unavailable: " + ex.GetType().Name; }
            finally { IsRecoveringSession = false; HoldInitialAccountFrame = false; }
        }

        /// <summary>The server's selected context, acknowledged only when it is the one the launcher names at that revision.</summary>
        private string ContextAcknowledgement(string context, string contractId, string attemptId, long revision)
        {
            var selected = SelectedTradingContext;
            // A null and an empty attempt id count as equal, because personal contexts may carry
            // either.
            if (!AccountAuthenticated || selected == null || selected.contextType != context || selected.contractId != contractId ||
                (selected.attemptId ?? string.Empty) != (attemptId ?? string.Empty) || selected.selectionRevision != revision)
                return "denied";
            return JsonUtility.ToJson(new LauncherServerContextAcknowledgement
            {
                status = "authenticated", tradingContext = selected.contextType, contractId = selected.contractId,
                attemptId = selected.attemptId ?? string.Empty, selectionRevision = selected.selectionRevision
            });
        }

        /// <summary>
        /// Proves the personal accounts flat (TerminalExchangeSessions.CapturePersonalFlatAsync),
        /// has the server issue a check ticket for that report and hands it to the launcher; once
        /// the launcher confirms its selection, the server's context is read again and acknowledged.
        /// Without a session or terminal access the check is blocked with the reason.
        /// </summary>
        private async Task AnswerPersonalCheckAsync(StreamReader reader, StreamWriter writer, long revision)
        {
            // Starts as blocked with the current account and access flags, so every early exit
            // below still sends a complete reply.
            var reply = new PersonalCheckPipeReply { status = "personal_check_blocked", selectionRevision = revision, accountAuthenticated = AccountAuthenticated, terminalAccessAllowed = CanAccessTerminal };
            try
            {
                // The personal exchange accounts come from the scene; without that component the
                // check cannot run.
                var sessions = FindAnyObjectByType<TerminalExchangeSessions>();
                if (!AccountAuthenticated) reply.reason = "ACCOUNT_NOT_AUTHENTICATED";
                else if (!CanAccessTerminal) reply.reason = "TERMINAL_ACCESS_DENIED";
                else if (sessions == null) reply.reason = "PERSONAL_ACCOUNT_SCOPE_UNAVAILABLE";
                else
                {
                    // stage records how far the check got (flat proof, then ticket) and is sent
                    // even when a later step fails.
                    reply.stage = "flat";
                    PersonalFlatReport report = await sessions.CapturePersonalFlatAsync(revision);
                    reply.stage = "ticket";
                    var check = JsonUtility.FromJson<PersonalCheckReply>(await SendAsync(HttpMethod.Post, "/api/billing/trading-context/personal-check", report));
                    reply.personalCheckId = check?.personalCheckId;
                    // A reply without validForMs yields 0.
                    reply.validForMs = check?.validForMs ?? 0;
                    reply.status = "personal_check_ready";
                }
            }
            catch (Exception ex) { reply.reason = ex is InvalidOperationException || ex is ServerRefusedException ? ex.Message : "PERSONAL_STATE_UNKNOWN"; }
            await writer.WriteLineAsync(JsonUtility.ToJson(reply));
            // Only a ready check waits for the launcher's confirmation; a blocked one ends the
            // exchange here.
            if (reply.status != "personal_check_ready") return;
            var confirmed = JsonUtility.FromJson<TradingContextHandoffHints>(await LauncherAccountHandoff.ReadLineAsync(reader));
            // Any reply other than selection_confirmed ends the exchange without an
            // acknowledgement.
            if (confirmed?.status != "selection_confirmed") return;
            // The context is read again after the launcher's confirmation, so it is checked
            // against the selection the server now holds.
            await RefreshTradingContextAsync();
            await writer.WriteLineAsync(ContextAcknowledgement(confirmed.tradingContext, confirmed.contractId, confirmed.attemptId, confirmed.selectionRevision));
        }

        public void Configure(string url, string licenseKey)
        {
            // A blank url keeps the current server; a given one is trimmed and its trailing
            // slashes dropped.
            if (!string.IsNullOrWhiteSpace(url)) AuthServiceUrl = url.Trim().TrimEnd('/');
            LicenseKey = licenseKey ?? string.Empty;
        }

        /// <summary>
        /// Confirms the session with the server and reads the licence. A refused session signs out;
        /// a network failure keeps the last known state and reports it in LastReason.
        /// </summary>
        public async Task ValidateAsync()
        {
            // Without a token, the state is reset to signed out without calling the server.
            if (!HasAuthSession) { IsValidated = false; AccountAuthenticated = false; Status = "SIGNED OUT"; return; }
            try
            {
                var session = JsonUtility.FromJson<SessionReply>(await SendAsync(HttpMethod.Get, "/api/auth/session", null));
                // Set as soon as the session call succeeds. If the billing call then fails,
                // IsValidated and the licence keep their last values.
                AccountAuthenticated = true;
                if (!string.IsNullOrEmpty(session?.email)) AuthEmail = session.email;
                var billing = JsonUtility.FromJson<BillingReply>(await SendAsync(HttpMethod.Get, "/api/billing/me", null));
                licenseStatus = billing?.member?.licenseStatus ?? string.Empty;
                Plan = billing?.subscription?.planCode ?? string.Empty;
                BillingPeriod = billing?.subscription?.billingPeriod ?? string.Empty;
                // Parsed with the invariant culture and NumberStyles.Number, so "1,000.50" reads
                // as 1000.50 on any machine locale.
                tradingLimit = decimal.TryParse(billing?.subscription?.tradingLimit, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal limit) ? limit : (decimal?)null;
                IsValidated = true;
                Status = licenseStatus.Length == 0 ? "NO LICENSE" : licenseStatus;
                LastReason = LicenseActive ? string.Empty : "License is not active (" + Status + ").";
                // The context refresh reports its own failures and does not undo the licence state
                // just read.
                await RefreshTradingContextAsync();
            }
            catch (UnauthorizedAccessException) { SignOut("Session expired. Sign in again."); }
            catch (Exception ex) { LastReason = "Account server unavailable: " + ex.GetType().Name; }
        }

        public async Task<EmailStartResult> StartEmailLoginAsync(string url, string email)
        {
            // The server address may change here while the stored licence key is kept.
            Configure(url, LicenseKey);
            var result = new EmailStartResult { Email = (email ?? string.Empty).Trim() };
            // The only local check is the presence of "@"; the server judges the rest.
            if (!result.Email.Contains("@")) { result.Reason = "Enter an email."; return result; }
            IsAuthInFlight = true;
            try
            {
                var reply = JsonUtility.FromJson<SessionReply>(await SendAsync(HttpMethod.Post, "/api/auth/email/send-code", new EmailRequest { email = result.Email }));
                result.Ok = true;
                // A reply without a delivery method is shown as email.
                result.Delivery = string.IsNullOrEmpty(reply?.delivery) ? "email" : reply.delivery;
                result.DevCode = reply?.devCode ?? string.Empty;
            }
            catch (Exception ex) { result.Reason = ex is ServerRefusedException ? ex.Message : "Account server unavailable"; }
            finally { IsAuthInFlight = false; }
            return result;
        }

        public async Task<bool> ConfirmEmailCodeAsync(string url, string email, string code, string licenseKey)
        {
            Configure(url, licenseKey);
            if (string.IsNullOrWhiteSpace(code)) { LastReason = "Enter the code from the email."; return false; }
            IsAuthInFlight = true;
            try
            {
                var reply = JsonUtility.FromJson<SessionReply>(await SendAsync(HttpMethod.Post, "/api/auth/email/verify",
                    new VerifyRequest { email = (email ?? string.Empty).Trim(), code = code.Trim(), deviceId = DeviceId, licenseKey = LicenseKey }));
                // A successful reply with no token is treated as a failed sign-in, and nothing is
                // saved.
                if (string.IsNullOrEmpty(reply?.token)) { LastReason = "The server issued no session."; return false; }
                AuthToken = reply.token;
                AuthEmail = string.IsNullOrEmpty(reply.email) ? email.Trim() : reply.email;
                // The token is saved before validation, so a restart restores it even if
                // validation fails now.
                SaveSession();
            }
            catch (Exception ex) { LastReason = ex is ServerRefusedException ? ex.Message : ex is UnauthorizedAccessException ? "The code was not accepted." : "Account server unavailable"; return false; }
            finally { IsAuthInFlight = false; }
            // Runs after the finally block, so IsAuthInFlight is already false. The result is
            // whether the session was confirmed, not whether the licence is active.
            await ValidateAsync();
            return AccountAuthenticated;
        }

        /// <summary>Real orders above the licence's trading limit are refused.</summary>
        public bool AllowsOrderNotional(float usd, out string reason)
        {
            reason = null;
            if (!LicenseActive) { reason = IsValidated ? "License does not allow real trading" : "License is not verified"; return false; }
            // The limit is inclusive. With a limit of 500, an order of 500 passes and 500.01 is
            // refused with "Maximum order: 500 USDT".
            if (tradingLimit.HasValue && (decimal)usd > tradingLimit.Value)
            {
                reason = "Maximum order: " + tradingLimit.Value.ToString("0.##", CultureInfo.InvariantCulture) + " USDT";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The checks run in priority order: pending funding, then an unfinished settlement, then
        /// an open position with neither stop-loss nor take-profit, then the trading state, falling
        /// back to the attempt status.
        /// </summary>
        public static string ProfitDaysDisplayState(ProfitDaysAttempt attempt)
        {
            if (attempt == null) return "—";
            if (attempt.fundingStatus == "PENDING") return "PENDING_FUNDING";
            if (attempt.settlement != null && !string.IsNullOrEmpty(attempt.settlement.state) && attempt.settlement.state != "SETTLED") return "SETTLING";
            if (attempt.position != null && attempt.position.IsOpen &&
                (attempt.protection == null || string.IsNullOrEmpty(attempt.protection.stopLossPrice) && string.IsNullOrEmpty(attempt.protection.takeProfitPrice)))
                return "UNPROTECTED";
            return string.IsNullOrEmpty(attempt.tradingState) ? attempt.status : attempt.tradingState;
        }

        public void RefreshProfitDaysStats()
        {
            // Skipped while a command is in flight, so a refresh cannot overwrite the attempt that
            // the command's reply is about to set.
            if (ProfitDaysSelected && AccountAuthenticated && !ProfitDaysBusy) _ = RefreshProfitDaysAsync();
        }

        public async void SubmitProfitDaysOrderAsync(string side, string type, string symbol, decimal? limit, string requestId, long startedTicks)
        {
            // With an open position the command is a CLOSE of that position; otherwise it is an
            // OPEN. The attempt's current revision goes with it as expectedRevision.
            var command = new ProfitDaysCommand
            {
                requestId = requestId, attemptId = ProfitDaysState?.attemptId, intent = ProfitDaysHasPosition ? "CLOSE" : "OPEN", side = side, type = type,
                symbol = symbol, positionId = ProfitDaysState?.position?.positionId,
                limitPrice = limit?.ToString(CultureInfo.InvariantCulture), expectedRevision = ProfitDaysState?.revision ?? 0
            };
            ProfitDaysCommandIssue = await SubmitProfitDaysAsync("orders", command, null);
            // The entry time is stamped on the first accepted command that leaves a position open,
            // and kept while the position stays open.
            if (ProfitDaysCommandIssue.Length == 0 && ProfitDaysHasPosition && ProfitDaysEntryTimeMs == 0)
                ProfitDaysEntryTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // It is cleared whenever no position is open, whatever the command's result.
            if (!ProfitDaysHasPosition) ProfitDaysEntryTimeMs = 0;
        }

        public async void SubmitProfitDaysProtectionAsync(string symbol, string positionId, string takeProfit, string stopLoss, string requestId, long startedTicks)
        {
            var command = new ProfitDaysProtectionCommand
            {
                requestId = requestId, attemptId = ProfitDaysState?.attemptId, positionId = positionId,
                takeProfitPrice = takeProfit, stopLossPrice = stopLoss, expectedRevision = ProfitDaysState?.revision ?? 0
            };
            ProfitDaysProtectionIssue = await SubmitProfitDaysAsync("protection", null, command);
        }

        /// <summary>
        /// Sends one command to the selected contract attempt. A reply updates the attempt; a send
        /// whose outcome is unknown keeps the command pending for review, and no new one is sent.
        /// </summary>
        private async Task<string> SubmitProfitDaysAsync(string route, ProfitDaysCommand order, ProfitDaysProtectionCommand protection)
        {
            // Blocks when the attempt is not ACTIVE, a command is in flight, or an earlier outcome
            // is still unresolved. The notice is also returned, so the caller's issue field shows
            // it.
            if (!ProfitDaysReady || ProfitDaysBusy || pending != null) return ProfitDaysNotice = "Profit Days is not ready for a new command.";
            var context = SelectedTradingContext;
            ProfitDaysBusy = true;
            // The pending record is made before sending. It keeps the server, account, contract,
            // attempt and selection revision, so an unresolved command can be matched to its
            // attempt later.
            pending = new ProfitDaysPending { origin = AuthServiceUrl, email = AuthEmail, contractId = context.contractId, attemptId = context.attemptId, command = order, protection = protection, selectionRevision = context.selectionRevision };
            try
            {
                string path = "/api/billing/trading-contracts/" + Uri.EscapeDataString(context.contractId) + "/attempts/" + Uri.EscapeDataString(context.attemptId) + "/" + route;
                // The callers pass exactly one of the two commands, and the non-null one is sent
                // as the body.
                var result = JsonUtility.FromJson<ProfitDaysResult>(await SendAsync(HttpMethod.Post, path, (object)order ?? protection));
                pending = null;
                // A reply without an attempt leaves the previous state in place until the next
                // refresh.
                if (result?.attempt != null) ProfitDaysState = result.attempt;
                ProfitDaysNotice = "Profit Days " + route + " accepted.";
                return string.Empty;
            }
            catch (ServerRefusedException ex) { pending = null; return ProfitDaysNotice = "Profit Days refused: " + ex.Message; }
            catch (Exception ex) { return ProfitDaysNotice = "Profit Days outcome unknown (" + ex.GetType().Name + "); review before sending again."; }
            finally { ProfitDaysBusy = false; }
        }

        private async Task RefreshTradingContextAsync()
        {
            try
            {
                // A null reply leaves no context selected; with enforcement, that blocks commands
                // as described at Enforced.
                SelectedTradingContext = JsonUtility.FromJson<ServerTradingContext>(await SendAsync(HttpMethod.Get, "/api/billing/trading-context", null));
                TradingContextNotice = SelectedTradingContext == null ? string.Empty
                    : SelectedTradingContext.availability == "READY" ? string.Empty : SelectedTradingContext.unavailableReason ?? SelectedTradingContext.availability;
                if (ProfitDaysSelected) await RefreshProfitDaysAsync();
            }
            catch (UnauthorizedAccessException) { SignOut("Session expired. Sign in again."); }
            catch (Exception ex) { TradingContextNotice = "Trading context unavailable: " + ex.GetType().Name; }
        }

        /// <summary>Reads the selected contract and its attempt; a pending command is settled once the attempt moved past it.</summary>
        private async Task RefreshProfitDaysAsync()
        {
            try
            {
                // The grant is rebuilt from scratch on each read. If several contracts match, the
                // last wins; if none matches, the attempt state becomes null.
                var reply = JsonUtility.FromJson<ContractsReply>(await SendAsync(HttpMethod.Get, "/api/billing/trading-contracts", null));
                grant = null;
                foreach (var contract in reply?.contracts ?? Array.Empty<ProfitDaysContractGrant>())
                    if (contract != null && contract.contractId == SelectedTradingContext?.contractId) grant = contract;
                ProfitDaysState = grant?.attempt;
                long sent = pending?.command?.expectedRevision ?? pending?.protection?.expectedRevision ?? 0;
                // The pending command is taken as applied once the revision passes the one it
                // expected. For example, a command sent at revision 7 is cleared when the attempt
                // reads 8, and stays pending at 7 or when no attempt is found.
                if (pending != null && ProfitDaysState != null && ProfitDaysState.revision > sent) pending = null;
            }
            catch (Exception ex) { ProfitDaysNotice = "Profit Days state unavailable: " + ex.GetType().Name; }
        }

        private void SignOut(string reason)
        {
            // Clearing the token stops Update's polling and removes the Authorization header from
            // later requests.
            AuthToken = string.Empty; AccountAuthenticated = false; IsValidated = false; licenseStatus = string.Empty;
            // A failed delete of the token file is ignored.
            try { File.Delete(TokenPath); } catch (IOException) { }
            // Context, contract state and any pending command are dropped together, so nothing
            // carries over to another account.
            SelectedTradingContext = null; ProfitDaysState = null; grant = null; pending = null;
            Status = "SIGNED OUT"; LastReason = reason;
        }

        private sealed class ServerRefusedException : Exception
        {
            /// <summary>
            /// The message is the server's error code or "HTTP" and the status number, and callers
            /// show it as the reason.
            /// </summary>
            public ServerRefusedException(string code) : base(code) { }
        }

        /// <summary>401/403 becomes UnauthorizedAccessException, any other refusal ServerRefusedException with the server's code.</summary>
        private async Task<string> SendAsync(HttpMethod method, string path, object body)
        {
            // The base address is read on each request, so a change made by the hand-off or by
            // Configure applies at once.
            using (var request = new HttpRequestMessage(method, AuthServiceUrl.TrimEnd('/') + path))
            {
                if (HasAuthSession) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthToken);
                request.Headers.Add("X-Device-ID", DeviceId ?? string.Empty);
                // Bodies are serialised with JsonUtility, so only public fields of the request
                // types are sent.
                if (body != null) request.Content = new StringContent(JsonUtility.ToJson(body), Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(request, CancellationToken.None))
                {
                    // The body is read before the status is checked, so a refusal's error code can
                    // be taken from it.
                    string text = await response.Content.ReadAsStringAsync();
                    if ((int)response.StatusCode == 401 || (int)response.StatusCode == 403) throw new UnauthorizedAccessException();
                    if (!response.IsSuccessStatusCode)
                    {
                        ServerErrorReply error = null;
                        // A body that is not valid JSON is ignored, and the status code becomes
                        // the reason.
                        try { error = JsonUtility.FromJson<ServerErrorReply>(text); } catch (ArgumentException) { }
                        // Precedence, for example: {"error":{"code":"X"}} gives X, {"code":"Y"}
                        // gives Y, and anything else gives "HTTP 409" for a 409.
                        throw new ServerRefusedException(error?.error?.code ?? error?.code ?? ("HTTP " + (int)response.StatusCode));
                    }
                    // An empty success body becomes "{}", so callers parse an object with default
                    // fields.
                    return string.IsNullOrEmpty(text) ? "{}" : text;
                }
            }
        }
    }
}
