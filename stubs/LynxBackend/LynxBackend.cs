/*
 * Stand-in for the Lynx account server (sign-in, account, trading contracts, Profit Days), which
 * cannot be had here. A plain HttpListener on 127.0.0.1 serving the paths the launcher's
 * AccountService calls. It sends no mail: each sign-in code is written to its log file, where a
 * tester reads it. Sessions, tokens, trading contexts, contracts and Profit Days attempts are kept
 * in memory and change only by the requests it receives. Billing answers unpaid, and nothing
 * reachable over HTTP changes that; the testing programme is enrolled only by a test's own call.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lynx.Stubs;

public sealed class LynxBackend : IDisposable
{
    private sealed class Account
    {
        public required string Email;
        public required JsonObject Personal, ProfitDays;
        public string Context = "UNSELECTED", ContractId = "", AttemptId = "", LastRequest = "";
        public long Revision;
        public JsonObject Testing = new() { ["status"] = "NOT_ENROLLED", ["milestones"] = new JsonArray(), ["allowedActions"] = new JsonArray() };
    }

    private readonly object gate = new();
    private readonly Dictionary<string, (string Code, DateTime Expires)> codes = [];
    private readonly Dictionary<string, string> sessions = [];
    private readonly Dictionary<string, Account> accounts = [];
    private readonly string log;
    private HttpListener? listener;
    public string Url { get; }

    public LynxBackend(int port, string logPath) { Url = $"http://127.0.0.1:{port}"; log = logPath; }

    public static void Main(string[] args)
    {
        int port = args.Length > 1 && args[0] == "--port" ? int.Parse(args[1]) : 5180;
        string logPath = Array.IndexOf(args, "--log") is var i and >= 0 ? args[i + 1] : Path.GetFullPath("lynx-backend.log");
        using var backend = new LynxBackend(port, logPath);
        backend.Start();
        Console.WriteLine($"Lynx backend stand-in on {backend.Url}; sign-in codes go to {logPath}. Ctrl+C ends it.");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens (again) on the same address; the state survives a Stop.</summary>
    public void Start()
    {
        listener = new HttpListener();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Loop(listener);
    }

    public void Stop() { listener?.Close(); listener = null; }
    public void Dispose() => Stop();

    /// <summary>Test call: enrols the account in a testing programme given by the test.</summary>
    public void EnrolTesting(string email, JsonObject programme) { lock (gate) AccountOf(email).Testing = programme; }

    private async Task Loop(HttpListener server)
    {
        while (server.IsListening)
        {
            HttpListenerContext context;
            try { context = await server.GetContextAsync(); } catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        int status; JsonNode? reply;
        try
        {
            JsonObject body = context.Request.HasEntityBody ? JsonNode.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()) as JsonObject ?? [] : [];
            lock (gate) (status, reply) = Route(context.Request.HttpMethod, context.Request.Url!.AbsolutePath, context.Request.Headers, body);
        }
        catch (JsonException) { (status, reply) = (400, Error("bad_json")); }
        var bytes = Encoding.UTF8.GetBytes(reply?.ToJsonString() ?? "{}");
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private static JsonObject Error(string code) => new() { ["code"] = code };
    private static string Id(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private static string S(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue(out string? s) ? s : "";
    private static long L(JsonObject o, string key) => o[key] is JsonValue v && long.TryParse(v.ToJsonString(), out var n) ? n : -1;

    private (int, JsonNode?) Route(string method, string path, System.Collections.Specialized.NameValueCollection headers, JsonObject body)
    {
        if (method == "POST" && path == "/api/auth/email/send-code")
        {
            var email = S(body, "email").Trim().ToLowerInvariant();
            if (!email.Contains('@')) return (400, Error("invalid_email"));
            var code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
            codes[email] = (code, DateTime.UtcNow.AddMinutes(10));
            File.AppendAllText(log, $"{DateTime.UtcNow:O} code {email} {code}{Environment.NewLine}");
            return (200, new JsonObject { ["sent"] = true });
        }
        if (method == "POST" && path == "/api/auth/email/verify")
        {
            var email = S(body, "email").Trim().ToLowerInvariant();
            if (!codes.TryGetValue(email, out var sent) || sent.Code != S(body, "code") || sent.Expires < DateTime.UtcNow || S(body, "deviceId").Length == 0)
                return (401, Error("invalid_code"));
            codes.Remove(email);
            var token = Id("lx_") + Id("");
            sessions[token] = AccountOf(email).Email;
            return (200, new JsonObject { ["token"] = token, ["email"] = email });
        }
        var auth = headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || !sessions.TryGetValue(auth[7..], out var owner) || string.IsNullOrWhiteSpace(headers["X-Device-ID"]))
            return (401, Error("session_expired"));
        var account = accounts[owner];
        string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return (method, path) switch
        {
            ("GET", "/api/auth/session") => (200, new JsonObject { ["email"] = owner }),
            ("GET", "/api/billing/me") => (200, Unpaid(account)),
            ("GET", "/api/billing/testing/me") => (200, account.Testing.DeepClone()),
            ("POST", "/api/billing/testing/me/milestone-submit") => Submit(account, body),
            ("GET", "/api/billing/trading-context") => (200, Selection(account)),
            ("PUT", "/api/billing/trading-context") => Select(account, body),
            ("GET", "/api/billing/trading-contracts/definitions") => (200, new JsonObject { ["definitions"] = new JsonArray(PersonalDefinition(), ProfitDaysDefinition()) }),
            ("GET", "/api/billing/trading-contracts") => (200, new JsonObject { ["contracts"] = new JsonArray(account.Personal.DeepClone(), account.ProfitDays.DeepClone()) }),
            ("POST", _) when parts.Length == 5 && parts[2] == "trading-contracts" && parts[4] is "accept" or "activate" => Enter(account, parts[3], parts[4], body),
            ("POST", _) when parts.Length == 7 && parts[2] == "trading-contracts" && parts[4] == "attempts" && parts[6] == "finish" => Finish(account, parts[3], parts[5], body),
            _ => (404, Error("NOT_FOUND"))
        };
    }

    private Account AccountOf(string email)
    {
        if (accounts.TryGetValue(email, out var known)) return known;
        JsonObject Contract(JsonObject definition, string status, long started, params string[] actions) => new()
        {
            ["contractId"] = Id("tc_"), ["definitionId"] = definition["definitionId"]!.DeepClone(), ["status"] = status, ["startedAt"] = started,
            ["termsVersion"] = definition["termsVersion"]!.DeepClone(), ["acceptedVersion"] = 0, ["allowedActions"] = new JsonArray(actions.Select(a => (JsonNode)a).ToArray()),
            ["allowedOperations"] = new JsonArray(), ["terms"] = definition
        };
        return accounts[email] = new Account { Email = email, Personal = Contract(PersonalDefinition(), "ACTIVE", Now), ProfitDays = Contract(ProfitDaysDefinition(), "AVAILABLE", 0, "ACTIVATE") };
    }

    private static JsonObject Unpaid(Account account) => new()
    {
        ["lynxCoins"] = "0",
        ["member"] = new JsonObject
        {
            ["membershipStatus"] = "LYNX_MEMBER", ["subscriptionStatus"] = "SUBSCRIPTION_NONE", ["licenseStatus"] = "UNPAID", ["lynxCoins"] = "0",
            ["subscriptionCoins"] = "0", ["referralCoins"] = "0", ["trackCap"] = "50", ["referralCode"] = "—", ["referralLink"] = "",
            ["lifetimeAt"] = 0, ["referred"] = 0, ["qualified"] = 0, ["paid"] = 0, ["displayName"] = account.Email
        },
        ["founding"] = null, ["subscription"] = null
    };

    private static (int, JsonNode?) Submit(Account account, JsonObject body)
    {
        var stage = account.Testing["milestones"]!.AsArray().OfType<JsonObject>().FirstOrDefault(m => S(m, "id") == S(body, "objectId"));
        if (S(account.Testing, "status") is not ("ACTIVE" or "EXTENDED") || stage is null || S(stage, "status") is not ("AVAILABLE" or "IN_PROGRESS" or "REJECTED"))
            return (409, Error("ACTION_NOT_AVAILABLE"));
        stage["status"] = "SUBMITTED"; stage["notes"] = S(body, "notes");
        return (200, new JsonObject { ["saved"] = true });
    }

    private static JsonObject PersonalDefinition() => new()
    {
        ["definitionId"] = "personal", ["isAvailable"] = true, ["name"] = "Личная торговля", ["description"] = "Торговля на своих биржевых счетах с инструментами Lynx.",
        ["contractType"] = "PERSONAL", ["executionMode"] = "LIVE", ["termsVersion"] = 1, ["riskPolicy"] = new JsonObject()
    };

    private static JsonObject ProfitDaysDefinition() => new()
    {
        ["definitionId"] = "profit-days", ["isAvailable"] = true, ["name"] = "Profit Days", ["description"] = "Демоторговля на виртуальном балансе.",
        ["contractType"] = "PROFIT_DAYS", ["executionMode"] = "DEMO", ["termsVersion"] = 1,
        ["riskPolicy"] = new JsonObject { ["virtualStartingBalance"] = "1000", ["leverage"] = 5, ["maxPositionNotional"] = "5000", ["maxSimultaneousPositions"] = 1, ["durationSeconds"] = 604800 },
        ["profitDays"] = new JsonObject { ["executionAuthority"] = "SERVER_SIMULATION", ["monetaryEligible"] = false }
    };

    private static JsonObject? Attempt(Account account) => account.ProfitDays["attempt"] as JsonObject;

    private static JsonObject Selection(Account account)
    {
        var attempt = Attempt(account);
        var (availability, reason) = account.Context switch
        {
            "UNSELECTED" => ("UNSELECTED", "EXPLICIT_SELECTION_REQUIRED"),
            "PERSONAL" => ("READY", ""),
            _ when S(account.ProfitDays, "status") != "ACTIVE" => ("BLOCKED", "CONTRACT_NOT_ACTIVE"),
            _ when attempt is null || S(attempt, "status") != "ACTIVE" || S(attempt, "attemptId") != account.AttemptId => ("BLOCKED", "ATTEMPT_NOT_ACTIVE"),
            _ => ("READY", "")
        };
        return new JsonObject
        {
            ["apiVersion"] = 1, ["contextType"] = account.Context, ["contractId"] = account.ContractId, ["attemptId"] = account.AttemptId,
            ["selectionRevision"] = account.Revision, ["availability"] = availability, ["unavailableReason"] = reason
        };
    }

    /// <summary>
    /// Applies an explicit choice made against the current revision. Leaving PERSONAL, or choosing
    /// Profit Days as the first context, needs the terminal's personal check ticket.
    /// </summary>
    private static (int, JsonNode?) Select(Account account, JsonObject body)
    {
        if (S(body, "requestId").Length > 0 && S(body, "requestId") == account.LastRequest) return (200, Selection(account));
        if (L(body, "expectedRevision") != account.Revision) return (409, Error("SELECTION_REVISION_CONFLICT"));
        string type = S(body, "contextType"), contract = S(body, "contractId"), attempt = S(body, "attemptId");
        if (type == "PERSONAL" && (contract != S(account.Personal, "contractId") || attempt.Length != 0)) return (404, Error("contract_not_found"));
        if (type == "PROFIT_DAYS")
        {
            if (contract != S(account.ProfitDays, "contractId")) return (404, Error("contract_not_found"));
            if (Attempt(account) is not { } active || S(active, "status") != "ACTIVE" || S(active, "attemptId") != attempt) return (409, Error("ATTEMPT_NOT_ACTIVE"));
        }
        else if (type != "PERSONAL") return (400, Error("EXPLICIT_SELECTION_REQUIRED"));
        bool needsCheck = type != account.Context && (account.Context == "PERSONAL" || account.Context == "UNSELECTED" && type == "PROFIT_DAYS");
        if (needsCheck && !S(body, "personalCheckTicket").StartsWith("tcp_", StringComparison.Ordinal)) return (409, Error("PERSONAL_STATE_UNKNOWN"));
        (account.Context, account.ContractId, account.AttemptId, account.LastRequest) = (type, contract, attempt, S(body, "requestId"));
        account.Revision++;
        return (200, Selection(account));
    }

    /// <summary>Accepting records the shown terms version; activating that version opens an attempt.</summary>
    private static (int, JsonNode?) Enter(Account account, string contractId, string action, JsonObject body)
    {
        var contract = account.ProfitDays;
        if (S(contract, "contractId") != contractId) return (404, Error("contract_not_found"));
        if (S(contract, "status") != "AVAILABLE") return (409, Error("ATTEMPT_NOT_ACTIVE"));
        long version = L(body, "termsVersion");
        if (version != L(ProfitDaysDefinition(), "termsVersion")) return (409, Error("TERMS_CHANGED"));
        if (action == "accept") { contract["acceptedVersion"] = version; return (200, contract.DeepClone()); }
        if (L(contract, "acceptedVersion") != version) return (409, Error("STATE_OR_TERMS_CHANGED"));
        long started = Now;
        contract["status"] = "ACTIVE"; contract["startedAt"] = started; contract["termsVersion"] = version;
        contract["allowedActions"] = new JsonArray("CONTINUE"); contract["allowedOperations"] = new JsonArray("OPEN_MARKET", "FINISH");
        contract["attempt"] = new JsonObject
        {
            ["attemptId"] = Id("pda_"), ["contractId"] = contractId, ["termsVersion"] = version, ["revision"] = 1, ["status"] = "ACTIVE", ["tradingState"] = "READY",
            ["policy"] = ProfitDaysDefinition()["profitDays"]!.DeepClone(), ["tradingBalance"] = "1000", ["realizedPnl"] = "0", ["fundingStatus"] = "READY",
            ["startedAt"] = started, ["expiresAt"] = started + 604800
        };
        return (200, contract.DeepClone());
    }

    /// <summary>
    /// Ends an active attempt at the revision the client saw. The simulation holds no position, so
    /// the result is final at once; a repeated request id gets the same answer.
    /// </summary>
    private static (int, JsonNode?) Finish(Account account, string contractId, string attemptId, JsonObject body)
    {
        var contract = account.ProfitDays;
        if (S(contract, "contractId") != contractId || Attempt(account) is not { } attempt || S(attempt, "attemptId") != attemptId) return (404, Error("contract_not_found"));
        if (S(attempt, "finishRequestId") == S(body, "requestId") && S(body, "requestId").Length > 0) return (200, contract.DeepClone());
        if (S(attempt, "status") != "ACTIVE" || L(attempt, "revision") != L(body, "revision")) return (409, Error("STATE_OR_TERMS_CHANGED"));
        var result = Id("pdr_");
        attempt["status"] = "COMPLETED"; attempt["revision"] = L(attempt, "revision") + 1; attempt["tradingState"] = "CLOSED";
        attempt["completionReason"] = "USER_FINISH"; attempt["finishRequestId"] = S(body, "requestId");
        attempt["settlement"] = new JsonObject { ["state"] = "FINALIZED" };
        attempt["finalResult"] = new JsonObject
        {
            ["attemptId"] = attemptId, ["resultId"] = result, ["status"] = "COMPLETED", ["reason"] = "USER_FINISH",
            ["tradingBalance"] = attempt["tradingBalance"]!.DeepClone(), ["realizedPnl"] = attempt["realizedPnl"]!.DeepClone(), ["monetaryEligible"] = false
        };
        attempt["rewardReview"] = new JsonObject { ["attemptId"] = attemptId, ["resultId"] = result, ["state"] = "NO_REWARD", ["preview"] = true };
        contract["status"] = "COMPLETED"; contract["allowedActions"] = new JsonArray(); contract["allowedOperations"] = new JsonArray();
        return (200, contract.DeepClone());
    }
}
