/*
 * Stand-in for the Lynx account server (sign-in, account, trading contracts, Profit Days), which
 * cannot be had here. A plain HttpListener on 127.0.0.1 serving the paths the launcher's
 * AccountService calls. It sends no mail: each sign-in code is written to its log file, where a
 * tester reads it. Sessions, tokens, trading contexts, contracts and Profit Days attempts are kept
 * in memory and change only by the requests it receives. Billing answers unpaid, and nothing
 * reachable over HTTP changes that (a training-stack order is never paid; the licence stays UNPAID);
 * the testing programme is enrolled only by a test's own call. As an enforcing account server, it
 * answers the trading context with enforcementEnabled. Telemetry uploads (quality windows, trade
 * statistics) are stored as files under --telemetry DIR, and market activity is counted from the
 * closed trades of the stored batches. With --updates DIR it also serves that folder's files (the update
 * manifest and packages) over HTTPS on --updates-port under a certificate made at start, whose PEM
 * it writes to DIR/../lynx-backend-updates.pem (trust it with SSL_CERT_FILE); package paths
 * (/lynx/preview/...) need a signed-in session as the terminal's download sends it.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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
        public readonly Dictionary<string, (long Revision, DateTime Expires)> Checks = [];
        public readonly JsonArray CoinHistory = [];
        public decimal TrainingBalance = 100m;
        public readonly HashSet<string> Settled = [];
        public readonly Dictionary<string, JsonObject> Orders = [];
        public JsonObject Testing = new() { ["status"] = "NOT_ENROLLED", ["milestones"] = new JsonArray(), ["allowedActions"] = new JsonArray() };
    }

    private readonly object gate = new();
    private readonly Dictionary<string, (string Code, DateTime Expires)> codes = [];
    private readonly Dictionary<string, string> sessions = [];
    private readonly Dictionary<string, Account> accounts = [];
    private readonly string log;
    private readonly DateTime started = DateTime.UtcNow;
    private readonly List<(DateTimeOffset Closed, string Symbol)> closedTrades = [];
    private HttpListener? listener;
    private TcpListener? updates;
    public string Url { get; }
    /// <summary>Folder the telemetry uploads are stored in (one subfolder per endpoint).</summary>
    public string TelemetryDirectory { get; set; }

    public LynxBackend(int port, string logPath) { Url = $"http://127.0.0.1:{port}"; log = logPath; TelemetryDirectory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(logPath))!, "telemetry"); }

    public static void Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        int port = int.Parse(Option("--port") ?? "5180");
        string logPath = Path.GetFullPath(Option("--log") ?? "lynx-backend.log");
        using var backend = new LynxBackend(port, logPath);
        if (Option("--telemetry") is { } telemetry) backend.TelemetryDirectory = Path.GetFullPath(telemetry);
        backend.Start();
        Console.WriteLine($"Lynx backend stand-in on {backend.Url}; sign-in codes go to {logPath}; telemetry is stored in {backend.TelemetryDirectory}.");
        if (Option("--updates") is { } folder)
        {
            string pem = backend.ServeUpdates(Path.GetFullPath(folder), int.Parse(Option("--updates-port") ?? "5443"));
            Console.WriteLine($"Update files of {Path.GetFullPath(folder)} on https://127.0.0.1:{Option("--updates-port") ?? "5443"}/ (certificate: {pem}).");
        }
        Console.WriteLine("Ctrl+C ends it.");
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

    public void Stop() { listener?.Close(); listener = null; updates?.Stop(); updates = null; }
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
            lock (gate) (status, reply) = Route(context.Request.HttpMethod, context.Request.Url!, context.Request.Headers, body);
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

    private (int, JsonNode?) Route(string method, Uri url, System.Collections.Specialized.NameValueCollection headers, JsonObject body)
    {
        string path = url.AbsolutePath;
        var query = System.Web.HttpUtility.ParseQueryString(url.Query);
        if (method == "GET" && path == "/api/market-activity/live") return (200, Live());
        if (method == "GET" && path == "/api/market-activity/heatmap") return (200, Heatmap(int.TryParse(query["weeks"], out int weeks) ? Math.Clamp(weeks, 1, 52) : 8, query["timezone"] ?? "UTC"));
        if (method == "POST" && path == "/api/auth/email/send-code")
        {
            var email = S(body, "email").Trim().ToLowerInvariant();
            if (!email.Contains('@')) return (400, Error("invalid_email"));
            // A resend while the last code is still valid sends that same code again.
            var code = codes.TryGetValue(email, out var live) && live.Expires > DateTime.UtcNow ? live.Code : RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");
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
            ("GET", "/api/billing/member/history") or ("GET", "/api/billing/founding/history") => (200, Page(account.CoinHistory, query)),
            ("POST", "/api/billing/testing/me/milestone-submit") => Submit(account, body),
            ("POST", "/api/billing/testing/me/cashout") => Cashout(account),
            ("POST", "/api/billing/testing/me/community-offer/accept") => Offer(account, body, true),
            ("POST", "/api/billing/testing/me/community-offer/decline") => Offer(account, body, false),
            ("GET", "/api/billing/training") => (200, Training(account)),
            ("POST", "/api/billing/training/settle") => Settle(account, body),
            ("POST", "/api/billing/training/checkout") => Checkout(account, headers["Idempotency-Key"] ?? ""),
            ("GET", "/api/billing/training/order") => account.Orders.TryGetValue(query["id"] ?? "", out var order) ? (200, order.DeepClone()) : (404, Error("order_not_found")),
            ("POST", "/api/billing/training/claim") => Claim(account, body),
            ("POST", "/api/quality/v1/windows") => Store("quality", body, 1),
            ("POST", "/api/trade-stats/v1/batches") => Store("trade-stats", body, Trades(body).Count, () => closedTrades.AddRange(Trades(body))),
            ("GET", "/api/billing/trading-context") => (200, Selection(account)),
            ("POST", "/api/billing/trading-context/personal-check") => Check(account, body),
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

    private static bool Allowed(Account account, string action) => account.Testing["allowedActions"] is JsonArray allowed && allowed.Any(a => a?.GetValue<string>() == action);

    /// <summary>Testing programme actions apply only when the programme allows them; each answers {"saved":true}.</summary>
    private static (int, JsonNode?) Submit(Account account, JsonObject body)
    {
        var stage = account.Testing["milestones"]!.AsArray().OfType<JsonObject>().FirstOrDefault(m => S(m, "id") == S(body, "objectId"));
        if (S(account.Testing, "status") is not ("ACTIVE" or "EXTENDED") || !Allowed(account, "SUBMIT_MILESTONE") || stage is null || S(stage, "status") is not ("AVAILABLE" or "PENDING" or "IN_PROGRESS" or "REJECTED"))
            return (409, Error("ACTION_NOT_AVAILABLE"));
        stage["status"] = "SUBMITTED"; stage["notes"] = S(body, "notes");
        return (200, new JsonObject { ["saved"] = true });
    }

    /// <summary>A cash-out request for the available coins; it stays REQUESTED, as nothing here pays it.</summary>
    private static (int, JsonNode?) Cashout(Account account)
    {
        if (!Allowed(account, "REQUEST_CASHOUT") || account.Testing["cashout"] is JsonObject) return (409, Error("ACTION_NOT_AVAILABLE"));
        account.Testing["cashout"] = new JsonObject { ["id"] = Id("co_"), ["amountLc"] = S(account.Testing, "availableLc") is { Length: > 0 } lc ? lc : "0", ["amountUsd"] = "0", ["status"] = "REQUESTED", ["requestedAt"] = Now };
        account.Testing["status"] = "CASHOUT_REQUESTED"; account.Testing["allowedActions"] = new JsonArray();
        return (200, new JsonObject { ["saved"] = true });
    }

    /// <summary>Answers the community offer it names; accepting records the answer and leaves the licence unpaid.</summary>
    private static (int, JsonNode?) Offer(Account account, JsonObject body, bool accept)
    {
        if (!Allowed(account, accept ? "ACCEPT_COMMUNITY_OFFER" : "DECLINE_COMMUNITY_OFFER") || account.Testing["communityOffer"] is not JsonObject offer || S(offer, "id") != S(body, "objectId"))
            return (409, Error("ACTION_NOT_AVAILABLE"));
        offer["status"] = accept ? "ACCEPTED" : "DECLINED";
        account.Testing["status"] = accept ? "COMMUNITY_ACCEPTED" : "COMPLETED"; account.Testing["allowedActions"] = new JsonArray();
        return (200, new JsonObject { ["saved"] = true });
    }

    private static JsonArray Page(JsonArray items, System.Collections.Specialized.NameValueCollection query)
    {
        int offset = Math.Max(0, int.TryParse(query["offset"], out int o) ? o : 0), limit = Math.Clamp(int.TryParse(query["limit"], out int l) ? l : 100, 1, 100);
        return new JsonArray(items.Skip(offset).Take(limit).Select(e => e!.DeepClone()).ToArray());
    }

    /// <summary>The server-held practice balance: the free 100 at first, then it changes only by settled results (never below 0) and paid orders, of which there are none.</summary>
    private static JsonObject Training(Account account) => new()
    {
        ["eligible"] = true, ["paymentAvailable"] = true, ["accountId"] = "ts_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account.Email)))[..16].ToLowerInvariant(),
        ["balance"] = account.TrainingBalance.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture)
    };

    private static (int, JsonNode?) Settle(Account account, JsonObject body)
    {
        if (S(body, "eventId").Length == 0 || !decimal.TryParse(S(body, "delta"), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal delta)) return (400, Error("invalid_settlement"));
        if (account.Settled.Add(S(body, "eventId"))) account.TrainingBalance = Math.Max(0m, account.TrainingBalance + delta);
        return (200, Training(account));
    }

    /// <summary>One order per idempotency key, payable for 15 minutes by the QR of its payment link (a PNG data URL).</summary>
    private static (int, JsonNode?) Checkout(Account account, string key)
    {
        if (key.Length == 0) return (400, Error("idempotency_key_required"));
        if (!account.Orders.TryGetValue(key, out var order))
        {
            string id = Id("tso_");
            var qr = QRCoder.PngByteQRCodeHelper.GetQRCode("lynx-training:" + id + "?amount=4&currency=USDT", QRCoder.QRCodeGenerator.ECCLevel.M, 8);
            order = new JsonObject { ["id"] = id, ["status"] = "PENDING", ["qr"] = "data:image/png;base64," + Convert.ToBase64String(qr), ["expiresAt"] = Now + 900 };
            account.Orders[key] = account.Orders[id] = order;
        }
        return (200, order.DeepClone());
    }

    /// <summary>A claimed payment waits for review; nothing here confirms it.</summary>
    private static (int, JsonNode?) Claim(Account account, JsonObject body)
    {
        if (!account.Orders.TryGetValue(S(body, "ID"), out var order) || S(body, "ReceiptID").Length == 0 || S(body, "PayerUID").Length == 0) return (400, Error("invalid_claim"));
        order["status"] = "REVIEW"; order["receiptId"] = S(body, "ReceiptID"); order["payerUid"] = S(body, "PayerUID");
        return (200, order.DeepClone());
    }

    /// <summary>A personal check ticket for a report of flat personal accounts at the current selection revision.</summary>
    private static (int, JsonNode?) Check(Account account, JsonObject body)
    {
        if (L(body, "selectionRevision") != account.Revision) return (409, Error("SELECTION_REVISION_CONFLICT"));
        if (body["complete"]?.GetValue<bool>() != true || body["quiesced"]?.GetValue<bool>() != true || L(body, "positions") != 0 || L(body, "workingOrders") != 0 || L(body, "pendingCommands") != 0)
            return (409, Error("PERSONAL_NOT_QUIESCED"));
        string id = Id("tcp_");
        account.Checks[id] = (account.Revision, DateTime.UtcNow.AddMinutes(2));
        return (200, new JsonObject { ["apiVersion"] = 1, ["personalCheckId"] = id, ["assurance"] = "TERMINAL_REPORTED_FLAT", ["validForMs"] = 120000 });
    }

    /// <summary>Stores one upload as a file under TelemetryDirectory/kind, then runs stored, and acknowledges its records.</summary>
    private (int, JsonNode?) Store(string kind, JsonObject body, int records, Action? stored = null)
    {
        if (records <= 0 || S(body, "ownerSubject").Length == 0) return (400, Error("invalid_upload"));
        string folder = Directory.CreateDirectory(Path.Combine(TelemetryDirectory, kind)).FullName;
        File.WriteAllText(Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMddTHHmmssfff}-{Id("")}.json"), body.ToJsonString());
        stored?.Invoke();
        return (200, new JsonObject { ["status"] = "accepted", ["acknowledged"] = records });
    }

    /// <summary>The closed trades of a trade-stats batch, by time and symbol; market activity keeps those of stored batches.</summary>
    private static List<(DateTimeOffset Closed, string Symbol)> Trades(JsonObject body) => (body["trades"] as JsonArray ?? []).OfType<JsonObject>()
        .Select(trade => (DateTimeOffset.TryParse(S(trade, "closedAt"), out var closed) ? closed : DateTimeOffset.UtcNow, S(trade, "symbol"))).ToList();

    private const string Profile = "lynx-base-v3-drop1-100s-ma20-low15m-available-vol0.5";

    /// <summary>Closed trades received in the last hour as the hourly rate, scaled against the busiest hour seen.</summary>
    private JsonObject Live()
    {
        var now = DateTimeOffset.UtcNow;
        int observed = (int)Math.Min(3600, (now - started).TotalSeconds);
        var hour = closedTrades.Where(t => t.Closed > now.AddHours(-1)).ToList();
        int busiest = closedTrades.GroupBy(t => t.Closed.ToUnixTimeSeconds() / 3600).Select(g => g.Count()).DefaultIfEmpty(0).Max();
        return new JsonObject
        {
            ["updated"] = now.ToUnixTimeSeconds(), ["perHour"] = hour.Count, ["coverage"] = observed / 3600f, ["scaleMaximum"] = Math.Max(1, busiest),
            ["currentSignals"] = closedTrades.Count(t => t.Closed > now.AddMinutes(-5)), ["tracked"] = hour.Select(t => t.Symbol).Distinct().Count(),
            ["observedSeconds"] = observed, ["profile"] = Profile, ["profileName"] = "Lynx Base v3", ["status"] = observed < 3600 ? "Warming" : "Live"
        };
    }

    /// <summary>Closed trades of the last weeks by weekday and hour in the given time zone (UTC if unknown).</summary>
    private JsonObject Heatmap(int weeks, string timezone)
    {
        TimeZoneInfo zone;
        try { zone = TimeZoneInfo.FindSystemTimeZoneById(timezone); } catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { zone = TimeZoneInfo.Utc; }
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, zone);
        var recent = closedTrades.Where(t => t.Closed > DateTimeOffset.UtcNow.AddDays(-7 * weeks)).Select(t => (Local: TimeZoneInfo.ConvertTime(t.Closed, zone), t.Symbol)).ToList();
        var weekly = new JsonArray();
        for (int row = 0; row < 7; row++)
            for (int hour = 0; hour < 24; hour++)
            {
                var cell = recent.Where(t => ((int)t.Local.DayOfWeek + 6) % 7 == row && t.Local.Hour == hour).ToList();
                var perWeek = Enumerable.Range(0, weeks).Select(w => (float)cell.Count(t => (now - t.Local).TotalDays >= 7 * w && (now - t.Local).TotalDays < 7 * (w + 1))).OrderBy(v => v).ToArray();
                weekly.Add(new JsonObject
                {
                    ["row"] = row, ["hour"] = hour, ["samples"] = weeks, ["activeSamples"] = perWeek.Count(v => v > 0), ["events"] = cell.Count,
                    ["uniqueSymbols"] = cell.Select(t => t.Symbol).Distinct().Count(), ["mean"] = (float)cell.Count / weeks, ["median"] = perWeek[weeks / 2],
                    ["q25"] = perWeek[weeks / 4], ["q75"] = perWeek[3 * weeks / 4], ["coverage"] = 1f, ["available"] = cell.Count > 0, ["partial"] = false,
                    ["current"] = ((int)now.DayOfWeek + 6) % 7 == row && now.Hour == hour, ["values"] = new JsonArray(perWeek.Select(v => (JsonNode)v).ToArray())
                });
            }
        return new JsonObject { ["generated"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["weeks"] = weeks, ["profile"] = Profile, ["timezone"] = zone.Id, ["weekly"] = weekly, ["history"] = new JsonArray() };
    }

    /// <summary>
    /// Serves the files of folder over HTTPS (GET only) under a self-signed certificate for
    /// 127.0.0.1, and returns the PEM file it wrote beside the folder. A package path needs the
    /// Bearer session and X-Device-ID the terminal's authenticated download sends.
    /// </summary>
    public string ServeUpdates(string folder, int port)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder(); names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var issued = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var certificate = X509CertificateLoader.LoadPkcs12(issued.Export(X509ContentType.Pfx), null);
        string pem = Path.Combine(Path.GetDirectoryName(folder.TrimEnd('/'))!, "lynx-backend-updates.pem");
        File.WriteAllText(pem, issued.ExportCertificatePem() + "\n");
        var server = updates = new TcpListener(IPAddress.Loopback, port);
        server.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await server.AcceptTcpClientAsync(); } catch (Exception e) when (e is SocketException or ObjectDisposedException) { return; }
                _ = Task.Run(async () =>
                {
                    using var connection = client;
                    try
                    {
                        using var tls = new SslStream(client.GetStream());
                        await tls.AuthenticateAsServerAsync(certificate);
                        var reader = new StreamReader(tls);
                        var head = new List<string>();
                        while (await reader.ReadLineAsync() is { Length: > 0 } line) head.Add(line);
                        var (status, body) = UpdateFile(folder, head);
                        await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n").Concat(body).ToArray());
                    }
                    catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException) { }
                });
            }
        });
        return pem;
    }

    private (int, byte[]) UpdateFile(string folder, List<string> head)
    {
        string[] start = head.Count > 0 ? head[0].Split(' ') : [];
        if (start.Length < 2 || start[0] != "GET") return (405, []);
        string path = Uri.UnescapeDataString(start[1].Split('?')[0]);
        string full = Path.GetFullPath(Path.Combine(folder, path.TrimStart('/')));
        if (!full.StartsWith(folder.TrimEnd('/') + "/", StringComparison.Ordinal) || !File.Exists(full)) return (404, []);
        if (path.StartsWith("/lynx/preview/", StringComparison.Ordinal))
        {
            string Header(string name) => head.Skip(1).Select(h => h.Split(':', 2)).Where(p => p.Length == 2 && p[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase)).Select(p => p[1].Trim()).FirstOrDefault() ?? "";
            string auth = Header("Authorization");
            lock (gate)
                if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || !sessions.ContainsKey(auth[7..]) || Header("X-Device-ID").Length == 0) return (401, []);
        }
        return (200, File.ReadAllBytes(full));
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
            ["selectionRevision"] = account.Revision, ["availability"] = availability, ["unavailableReason"] = reason, ["enforcementEnabled"] = true
        };
    }

    /// <summary>
    /// Applies an explicit choice made against the current revision. Leaving PERSONAL, or choosing
    /// Profit Days as the first context, needs a personal check ticket issued here to the account.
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
        // A ticket counts once, for the account and revision it was issued at, until it expires.
        if (needsCheck && !(account.Checks.Remove(S(body, "personalCheckTicket"), out var check) && check.Revision == account.Revision && check.Expires > DateTime.UtcNow))
            return (409, Error("PERSONAL_STATE_UNKNOWN"));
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
