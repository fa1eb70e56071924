// A local stand-in of the exchange's v5 REST endpoints the A02 path calls, on 127.0.0.1, for the
// tests in this folder. It checks every private request's HMAC signature, keeps the orders it is
// sent and answers reads from them; LYNX_BYBIT_API_URL points Lynx.TradingV2 at it.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lynx.Tests.TradingV2;

public sealed class BybitVenue : IDisposable
{
    public const string Key = "venue-key", Secret = "venue-secret", Uid = "12345";
    readonly HttpListener listener = new HttpListener();
    readonly ConcurrentQueue<Dictionary<string, object>> orders = new();
    public int Creates, OrderReads;
    /// <summary>When set, a create is kept but its connection is dropped before any answer.</summary>
    public volatile bool DropCreateAnswers;
    public string Url { get; }

    public BybitVenue()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        Url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(Url); listener.Start();
        Environment.SetEnvironmentVariable("LYNX_BYBIT_API_URL", Url);
        Task.Run(Serve);
    }

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context; try { context = await listener.GetContextAsync(); } catch { return; }
            try { Answer(context); } catch { context.Response.Abort(); }
        }
    }

    void Answer(HttpListenerContext context)
    {
        var request = context.Request; string path = request.Url.AbsolutePath, query = request.Url.Query.TrimStart('?');
        string body = new StreamReader(request.InputStream).ReadToEnd();
        object result;
        if (path == "/v5/market/time") result = new { timeSecond = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() };
        else if (path == "/v5/market/instruments-info")
            result = new { list = new[] { new { symbol = Param(query, "symbol"), status = "Trading", settleCoin = "USDT", contractType = "LinearPerpetual",
                priceFilter = new { tickSize = "0.1", minPrice = "0.1", maxPrice = "1000000" },
                lotSizeFilter = new { qtyStep = "0.001", minOrderQty = "0.001", maxOrderQty = "100", minNotionalValue = "5" } } } };
        else if (!Signed(request, request.HttpMethod == "POST" ? body : query)) { Write(context, new { retCode = 10004, retMsg = "error sign!", result = new { }, time = Now() }); return; }
        else if (path == "/v5/user/query-api") result = new { userID = long.Parse(Uid) };
        else if (path == "/v5/account/info") result = new { unifiedMarginStatus = 5, marginMode = "REGULAR_MARGIN" };
        else if (path == "/v5/account/wallet-balance") result = new { list = new[] { new { totalAvailableBalance = "1000", coin = new[] { new { walletBalance = "1000", totalPositionIM = "0", totalOrderIM = "0", locked = "0" } } } } };
        else if (path == "/v5/position/list") result = new { list = new[] { new { positionIdx = 0, size = "0", avgPrice = "0" } } };
        else if (path == "/v5/order/realtime" || path == "/v5/order/history")
        {
            string link = Param(query, "orderLinkId"); if (link != null) Interlocked.Increment(ref OrderReads);
            result = new { list = Param(query, "orderFilter") != null ? new List<Dictionary<string, object>>() : orders.Where(o => (string)o["symbol"] == Param(query, "symbol") && (link == null || (string)o["orderLinkId"] == link)).ToList() };
        }
        else if (path == "/v5/order/create")
        {
            Interlocked.Increment(ref Creates);
            var sent = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(body);
            var order = new Dictionary<string, object> { ["orderId"] = Guid.NewGuid().ToString(), ["symbol"] = sent["symbol"].GetString(), ["orderLinkId"] = sent["orderLinkId"].GetString(), ["orderStatus"] = "New",
                ["side"] = sent["side"].GetString(), ["price"] = sent["price"].GetString(), ["qty"] = sent["qty"].GetString(), ["cumExecQty"] = "0", ["avgPrice"] = "0", ["positionIdx"] = sent["positionIdx"].GetInt32() };
            if (orders.Any(o => (string)o["orderLinkId"] == (string)order["orderLinkId"])) { Write(context, new { retCode = 110072, retMsg = "OrderLinkedID is duplicate", result = new { }, time = Now() }); return; }
            orders.Enqueue(order);
            if (DropCreateAnswers) { context.Response.Abort(); return; }
            result = new { orderId = order["orderId"], orderLinkId = order["orderLinkId"] };
        }
        else { context.Response.StatusCode = 404; context.Response.Close(); return; }
        Write(context, new { retCode = 0, retMsg = "OK", result, time = Now() });
    }

    public string OrderId(string orderLinkId) => (string)orders.First(o => (string)o["orderLinkId"] == orderLinkId)["orderId"];

    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    static string Param(string query, string name) => query.Split('&').Select(p => p.Split('=', 2)).Where(p => p[0] == name).Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault();

    static bool Signed(HttpListenerRequest request, string payload)
    {
        string text = request.Headers["X-BAPI-TIMESTAMP"] + Key + request.Headers["X-BAPI-RECV-WINDOW"] + payload;
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(Secret));
        return request.Headers["X-BAPI-API-KEY"] == Key && request.Headers["X-BAPI-SIGN"] == Convert.ToHexString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    }

    static void Write(HttpListenerContext context, object reply)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
        context.Response.ContentType = "application/json"; context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes); context.Response.Close();
    }

    public void Dispose() { Environment.SetEnvironmentVariable("LYNX_BYBIT_API_URL", null); listener.Close(); }
}
