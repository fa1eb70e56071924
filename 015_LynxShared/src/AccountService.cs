/*
 * The launcher's client of the Lynx account server at Preferences.ApiUrl. Sign-in is by a code
 * sent to the email; the session token is kept through LocalStore and checked with the server on
 * restore. Every request carries the terminal's headers, a Bearer token plus X-Device-ID, and the
 * account, testing, trading-context, trading-contract and Profit Days calls use the billing paths
 * under /api/billing. A 401 or 403 becomes AccountSessionException; any other refusal of a
 * trading call becomes TradingContractApiException with the server's code.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Lynx.Shared;

public sealed class AccountService(LocalStore store) : IAuthService, IProfileService, ITestingProgramService
{
    private const string PendingFinishFile = "profit-days-finish.json";
    private static readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
    private LocalStore store = store;
    public bool Authenticated => SessionToken.Length > 0;
    public string Email { get; private set; } = "";
    public string SessionToken { get; private set; } = "";
    public AccountOverview Overview { get; private set; } = new();

    /// <summary>
    /// Strings as they are, numbers as their JSON text; anything else or a missing key gives the
    /// fallback.
    /// </summary>
    public static string Text(JsonElement value, string key, string fallback = "") =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : fallback
            : fallback;

    /// <summary>Only an explicit JSON true counts.</summary>
    public static bool Flag(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// The same rule the terminal applies to a hand-off origin: https, or http to a loopback
    /// address, with no user info, path, query or fragment.
    /// </summary>
    public static void ValidateOrigin(string origin)
    {
        if (!Uri.TryCreate(origin?.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback))
            || uri.UserInfo.Length != 0 || uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0)
            throw new InvalidOperationException("Адрес сервера должен быть HTTPS (или HTTP на этом компьютере) без пути, параметров и данных входа.");
    }

    /// <summary>The server address as the launcher started; a changed setting applies from the next start.</summary>
    public string Origin { get; } = store.Preferences.ApiUrl.Trim().TrimEnd('/');

    public async Task SendCodeAsync(string email)
    {
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) throw new InvalidOperationException("Введите email.");
        await SendAsync(HttpMethod.Post, "/api/auth/email/send-code", new { email }, false);
    }

    public async Task SignInAsync(string email, string code)
    {
        if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("Введите код из письма.");
        using var reply = await SendAsync(HttpMethod.Post, "/api/auth/email/verify", new { email, code, deviceId = store.Preferences.DeviceId }, false);
        var token = Text(reply.RootElement, "token");
        if (token.Length == 0) throw new InvalidOperationException("Сервер не выдал сессию. Повторите вход.");
        Start(token, Text(reply.RootElement, "email", email));
        // DPAPI exists on Windows only; elsewhere the session lives for this run alone. It is saved
        // under the address setting, so only while that still names this session's server.
        try { if (Origin == store.Preferences.ApiUrl.Trim().TrimEnd('/')) store.SaveSession(SessionToken, Email); } catch (PlatformNotSupportedException) { }
    }

    /// <summary>
    /// Takes the saved session (or the one of this run) and asks the server whether it still
    /// stands. A refused session is forgotten; a network failure propagates and keeps it.
    /// </summary>
    public async Task<bool> RestoreAsync()
    {
        if (store.LoadSession() is { } saved) Start(saved.Token, saved.Email);
        if (!Authenticated) return false;
        try { using var reply = await SendAsync(HttpMethod.Get, "/api/auth/session", null, false); }
        catch (AccountSessionException) { SignOut(); return false; }
        return true;
    }

    public void SignOut()
    {
        SessionToken = ""; Email = ""; Overview = new();
        store.ForgetSession();
    }

    private void Start(string token, string email) { SessionToken = token; Email = email; Overview = new(); }

    public async Task<Profile> GetProfileAsync()
    {
        using var reply = await SendAsync(HttpMethod.Get, "/api/billing/me", null, false);
        var data = reply.RootElement;
        var member = Child(data, "member");
        var subscription = Child(data, "subscription");
        Overview = AccountOverview.Parse(data, Child(data, "validatedLicense"));
        var plan = Text(subscription, "planCode");
        var end = long.TryParse(Text(subscription, "currentPeriodEnd"), out var seconds) && seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds(seconds) : (DateTimeOffset?)null;
        var lifetime = Overview.LifetimeAt > 0;
        return new Profile(Text(member, "displayName", Email), Email, Overview.Loaded ? Overview.Membership : "Аккаунт Lynx",
            new SubscriptionInfo(plan, lifetime ? "Lifetime" : Overview.SubscriptionActive ? Text(subscription, "displayName", plan) : "Подписка не активна",
                decimal.TryParse(Text(subscription, "tradingLimit"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var limit) ? limit : null,
                lifetime, Overview.SubscriptionActive ? end : null),
            Overview.Coins, Text(member, "devices", "—"));
    }

    public async Task<TestingProgram> GetTestingAsync()
    {
        using var reply = await SendAsync(HttpMethod.Get, "/api/billing/testing/me", null, false);
        var data = reply.RootElement;
        var stages = Array(data, "milestones").OrderBy(m => long.TryParse(Text(m, "sortOrder"), out var order) ? order : 0)
            .Select(m => new Stage(Text(m, "id"), Text(m, "name"), Text(m, "description"), Text(m, "status"), Text(m, "notes"))).ToArray();
        return new TestingProgram(Text(data, "status", "NOT_ENROLLED"), Text(data, "earnedTestingLc", "—"), Text(data, "pendingTestingLc", "—"), stages,
            Array(data, "allowedActions").Select(a => a.GetString() ?? "").ToArray());
    }

    public async Task SubmitAsync(string id, string notes)
    {
        using var reply = await SendAsync(HttpMethod.Post, "/api/billing/testing/me/milestone-submit", new { objectId = id, notes }, false);
        if (!Flag(reply.RootElement, "saved")) throw new InvalidOperationException("Сервер не подтвердил отправку отчёта. Обновите программу.");
    }

    public async Task<TradingContextSelection> GetTradingContextAsync()
    {
        using var reply = await SendAsync(HttpMethod.Get, "/api/billing/trading-context", null, true);
        return TradingContextSelection.Parse(reply.RootElement);
    }

    /// <summary>
    /// The change is written with the revision it was based on, then read back: only the server's
    /// own state counts as confirmed.
    /// </summary>
    public async Task<TradingContextSelection> SelectTradingContextAsync(string requestId, long revision, string contextType, string contractId, string attemptId, string? personalCheckTicket)
    {
        using (await SendAsync(HttpMethod.Put, "/api/billing/trading-context",
                   new { requestId, expectedRevision = revision, contextType, contractId, attemptId, personalCheckTicket }, true)) { }
        return await GetTradingContextAsync();
    }

    public async Task<IReadOnlyList<TradingModeCard>> GetTradingContractsAsync()
    {
        using var definitions = await SendAsync(HttpMethod.Get, "/api/billing/trading-contracts/definitions", null, true);
        using var contracts = await SendAsync(HttpMethod.Get, "/api/billing/trading-contracts", null, true);
        return TradingContractPresentation.Cards(definitions.RootElement, contracts.RootElement);
    }

    /// <summary>Null when the account holds no Profit Days contract.</summary>
    public async Task<ProfitDaysSnapshot?> GetProfitDaysAsync()
    {
        using var definitions = await SendAsync(HttpMethod.Get, "/api/billing/trading-contracts/definitions", null, true);
        using var contracts = await SendAsync(HttpMethod.Get, "/api/billing/trading-contracts", null, true);
        var contract = Array(contracts.RootElement, "contracts").FirstOrDefault(c => Text(c, "definitionId") == "profit-days");
        var definition = Array(definitions.RootElement, "definitions").FirstOrDefault(d => Text(d, "definitionId") == "profit-days");
        if (contract.ValueKind != JsonValueKind.Object || definition.ValueKind != JsonValueKind.Object) return null;
        return new ProfitDaysSnapshot(contract, definition, Child(contract, "attempt"));
    }

    public async Task<string> GetActiveProfitDaysAttemptIdAsync(string contractId)
    {
        var snapshot = await GetProfitDaysAsync();
        if (snapshot is null || snapshot.ContractId != contractId || !snapshot.HasAttempt || snapshot.Status != "ACTIVE")
            throw new InvalidOperationException("Сервер не подтвердил активную попытку Profit Days.");
        return snapshot.AttemptId;
    }

    public async Task AcceptProfitDaysVersionAsync(string contractId, long version)
    { using (await SendAsync(HttpMethod.Post, "/api/billing/trading-contracts/" + Uri.EscapeDataString(contractId) + "/accept", new { termsVersion = version }, true)) { } }

    public async Task ActivateProfitDaysAsync(string contractId, long version)
    { using (await SendAsync(HttpMethod.Post, "/api/billing/trading-contracts/" + Uri.EscapeDataString(contractId) + "/activate", new { termsVersion = version }, true)) { } }

    /// <summary>
    /// The request is recorded before it is sent, so an answer lost on the way can be reconciled
    /// with the same request id. A definite answer (success or a refusal) clears the record.
    /// </summary>
    public async Task FinishProfitDaysAsync(ProfitDaysSnapshot snapshot, TradingContextSelection? selection)
    {
        var pending = new PendingProfitDaysFinish(Origin, Email, store.Preferences.DeviceId, snapshot.ContractId, snapshot.AttemptId, Guid.NewGuid().ToString("N"));
        store.Write(PendingFinishFile, pending);
        await SendFinishAsync(pending, snapshot.Revision, selection?.SelectionRevision);
    }

    private async Task SendFinishAsync(PendingProfitDaysFinish pending, long revision, long? selectionRevision)
    {
        try
        {
            using (await SendAsync(HttpMethod.Post, "/api/billing/trading-contracts/" + Uri.EscapeDataString(pending.ContractId) + "/attempts/" + Uri.EscapeDataString(pending.AttemptId) + "/finish",
                       new { requestId = pending.RequestId, revision, selectionRevision }, true)) { }
        }
        catch (HttpRequestException refused) when ((int?)refused.StatusCode is >= 400 and < 500) { store.Write<PendingProfitDaysFinish?>(PendingFinishFile, null); throw; }
        store.Write<PendingProfitDaysFinish?>(PendingFinishFile, null);
    }

    public bool HasPendingFinish(ProfitDaysSnapshot? snapshot) => snapshot is not null && PendingFor(snapshot) is not null;

    private PendingProfitDaysFinish? PendingFor(ProfitDaysSnapshot snapshot) =>
        store.Read<PendingProfitDaysFinish>(PendingFinishFile) is { } p && p.Origin == Origin && p.Email == Email && p.DeviceId == store.Preferences.DeviceId
        && p.ContractId == snapshot.ContractId && p.AttemptId == snapshot.AttemptId ? p : null;

    /// <summary>
    /// While the attempt can still be finished, the recorded request is sent again under its own
    /// id; once the server shows the attempt past that point, the record is dropped.
    /// </summary>
    public async Task<string?> ReconcileFinishAsync(ProfitDaysSnapshot snapshot)
    {
        if (PendingFor(snapshot) is not { } pending) return null;
        if (!snapshot.CanFinish)
        {
            store.Write<PendingProfitDaysFinish?>(PendingFinishFile, null);
            return "Сервер обработал запрос завершения попытки. " + snapshot.UserStatus;
        }
        await SendFinishAsync(pending, snapshot.Revision, null);
        return "Запрос завершения повторно отправлен и принят сервером. Обновите состояние.";
    }

    private static JsonElement Child(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;

    private static IEnumerable<JsonElement> Array(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];

    /// <summary>
    /// Sends one JSON request. 401/403 end the session for the caller; other failures carry the
    /// HTTP status, and for trading calls the server's refusal code.
    /// </summary>
    private async Task<JsonDocument> SendAsync(HttpMethod method, string path, object? body, bool trading)
    {
        ValidateOrigin(Origin);
        using var request = new HttpRequestMessage(method, Origin + path);
        if (Authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SessionToken);
        request.Headers.Add("X-Device-ID", store.Preferences.DeviceId);
        if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new AccountSessionException(response.StatusCode);
        if (!response.IsSuccessStatusCode)
        {
            var failure = new HttpRequestException("HTTP " + (int)response.StatusCode, null, response.StatusCode);
            if (!trading) throw failure;
            string? code = null;
            try { using var error = JsonDocument.Parse(text); code = Text(error.RootElement, "code", null!); } catch (JsonException) { }
            throw new TradingContractApiException(code, failure);
        }
        return JsonDocument.Parse(text.Length == 0 ? "{}" : text);
    }
}
