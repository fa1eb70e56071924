// A stand-in of the exchange's perpetual-swap REST endpoints and private stream that the BingX
// adapter, warm service and session call, on 127.0.0.1. It checks the HMAC signature over the
// sorted query pairs and the timestamp window of every private request, keeps the orders, fills,
// position, balance and settings it is sent, and answers reads from that state. A market order
// fills at Mark; conditional orders rest until cancelled. Listen keys are issued by POST, and
// order updates are pushed gzip-compressed on the private stream, as the venue sends them.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace Lynx.Tests.Adapters;

public sealed class BingXVenue : LocalVenue
{
    public const string Key = "bingx-key", Secret = "bingx-secret", Symbol = "BTC-USDT";
    public decimal Available = 1000m, Mark = 100m, Leverage = 10m, Position, EntryPrice, Realized;
    public string MarginType = "CROSSED";
    public bool Hedge;
    public readonly List<JsonObject> Orders = new(), Fills = new(), Incomes = new(), History = new();
    /// <summary>Native id of the open position; a new one starts whenever the position opens from flat.</summary>
    string positionId = "";
    long opened;
    decimal openedQuantity, fees, realized;
    public readonly HashSet<string> ListenKeys = new();

    public BingXVenue() : base("/swap-market")
    {
        Point("LYNX_BINGX_API_URL", RestUrl);
        Point("LYNX_BINGX_WS_URL", StreamUrl);
    }

    static string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);
    static string Reply(int code, string message, JsonNode data = null) => new JsonObject { ["code"] = code, ["msg"] = message, ["data"] = data ?? new JsonObject() }.ToJsonString();
    static bool Open(JsonObject order) => (string)order["status"] is "NEW" or "PENDING" or "PARTIALLY_FILLED";
    static JsonArray Rows(IEnumerable<JsonObject> rows) => new(rows.Select(r => (JsonNode)r.DeepClone()).ToArray());
    protected override byte[] Frame(string json)
    {
        var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Fastest, true)) gzip.Write(Encoding.UTF8.GetBytes(json));
        return packed.ToArray();
    }

    protected override (int, string) Answer(VenueRequest request)
    {
        if (request.Path == "/openApi/swap/v2/server/time") return (200, Reply(0, "", new JsonObject { ["serverTime"] = Now() }));
        if (request.Path == "/openApi/swap/v2/quote/contracts")
            return (200, Reply(0, "", new JsonArray(new JsonObject { ["symbol"] = Symbol, ["quantityPrecision"] = 4, ["pricePrecision"] = 1, ["tradeMinQuantity"] = 0.0001,
                ["tradeMinUSDT"] = 2, ["status"] = 1, ["apiStateOpen"] = "true", ["apiStateClose"] = "true", ["currency"] = "USDT" })));
        if (request.Path == "/openApi/swap/v2/quote/bookTicker")
            return (200, Reply(0, "", new JsonObject { ["symbol"] = Symbol, ["bidPrice"] = Text(Mark - 0.1m), ["askPrice"] = Text(Mark + 0.1m) }));
        if (request.Path == "/openApi/user/auth/userDataStream")
        {
            if (request.Header("X-BX-APIKEY") != Key) return (401, Reply(100413, "Incorrect apiKey"));
            if (request.Method == "POST") { var key = Guid.NewGuid().ToString("N"); ListenKeys.Add(key); return (200, new JsonObject { ["listenKey"] = key }.ToJsonString()); }
            return (ListenKeys.Contains(request.Param("listenKey")) ? 200 : 404, "{}");
        }
        var pairs = request.Query.Split('&').Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        string signature = pairs.Remove("signature", out var sent) ? sent : null;
        if (request.Header("X-BX-APIKEY") != Key || signature != Hmac(Secret, string.Join("&", pairs.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value))))
            return (200, Reply(100001, "Signature verification failed"));
        if (Math.Abs(Now() - long.Parse(pairs["timestamp"])) > long.Parse(pairs["recvWindow"])) return (200, Reply(109400, "timestamp is invalid"));
        string Get(string name) => pairs.TryGetValue(name, out var value) ? value : null;
        switch (request.Method + " " + request.Path)
        {
            case "GET /openApi/swap/v3/user/balance":
                return (200, Reply(0, "", new JsonArray(new JsonObject { ["asset"] = "USDT", ["balance"] = Text(Available + Realized), ["equity"] = Text(Available + Realized), ["availableMargin"] = Text(Available) })));
            case "GET /openApi/swap/v2/user/positions":
                return (200, Reply(0, "", new JsonArray(new JsonObject { ["symbol"] = Symbol, ["positionId"] = positionId, ["positionSide"] = "BOTH",
                    ["positionAmt"] = Text(Position), ["avgPrice"] = Text(EntryPrice), ["leverage"] = (int)Leverage, ["unrealizedProfit"] = Text((Mark - EntryPrice) * Position), ["isolated"] = MarginType == "ISOLATED" })));
            case "GET /openApi/swap/v1/positionSide/dual": return (200, Reply(0, "", new JsonObject { ["dualSidePosition"] = Hedge ? "true" : "false" }));
            case "POST /openApi/swap/v1/positionSide/dual":
                if (Position != 0m || Orders.Any(Open)) return (200, Reply(101209, "position or open order exists"));
                Hedge = Get("dualSidePosition") == "true"; return (200, Reply(0, "", new JsonObject { ["dualSidePosition"] = Get("dualSidePosition") }));
            case "GET /openApi/swap/v2/trade/leverage":
                return (200, Reply(0, "", new JsonObject { ["longLeverage"] = (int)Leverage, ["shortLeverage"] = (int)Leverage, ["maxLongLeverage"] = 125, ["maxShortLeverage"] = 100, ["symbol"] = Symbol }));
            case "POST /openApi/swap/v2/trade/leverage":
                Leverage = decimal.Parse(Get("leverage"), CultureInfo.InvariantCulture); return (200, Reply(0, "", new JsonObject { ["leverage"] = (int)Leverage, ["symbol"] = Symbol }));
            case "GET /openApi/swap/v2/trade/marginType": return (200, Reply(0, "", new JsonObject { ["marginType"] = MarginType }));
            case "GET /openApi/swap/v2/trade/openOrders": return (200, Reply(0, "", new JsonObject { ["orders"] = Rows(Orders.Where(o => Open(o) && (Get("symbol") ?? Symbol) == Symbol)) }));
            case "GET /openApi/swap/v1/twap/openOrders": return (200, Reply(0, "", new JsonObject { ["list"] = new JsonArray(), ["total"] = 0 }));
            case "GET /openApi/swap/v2/trade/allFillOrders": return (200, Reply(0, "", new JsonObject { ["fill_orders"] = Rows(Window(Fills, Get("startTs"), Get("endTs"), "time")) }));
            case "GET /openApi/swap/v2/user/income": return (200, Reply(0, "", Rows(Window(Incomes, Get("startTime"), Get("endTime"), "time"))));
            case "GET /openApi/swap/v2/trade/positionHistory":
                return (200, Reply(0, "", Rows(History.Where(h => (string)h["positionId"] == Get("positionId")))));
            case "GET /openApi/swap/v2/trade/order": case "DELETE /openApi/swap/v2/trade/order":
                var order = Orders.FirstOrDefault(o => (Get("orderId") ?? (string)o["orderId"]) == (string)o["orderId"] && (Get("clientOrderId") ?? (string)o["clientOrderId"]) == (string)o["clientOrderId"]);
                if (order == null || request.Method == "DELETE" && !Open(order)) return (200, Reply(109414, "order not exist"));
                if (request.Method == "DELETE") { order["status"] = "CANCELLED"; order["updateTime"] = Now(); Available += Reserve(order); Push(order); }
                return (200, Reply(0, "", new JsonObject { ["order"] = order.DeepClone() }));
            case "POST /openApi/swap/v2/trade/order": return Place(Get);
            case "POST /openApi/swap/v1/trade/cancelReplace":
                // ONLY_NEW cancels only an untouched order; STOP_ON_FAILURE places nothing after a failed cancel.
                var original = Orders.FirstOrDefault(o => (string)o["orderId"] == Get("cancelOrderId") && (string)o["status"] == "NEW");
                JsonNode cancelled = null, placed = null;
                if (original != null)
                {
                    original["status"] = "CANCELLED"; original["updateTime"] = Now(); Available += Reserve(original); Push(original); cancelled = original.DeepClone();
                    int before = Orders.Count; Place(Get);
                    if (Orders.Count > before) placed = Orders.Last().DeepClone();
                }
                return (200, Reply(0, "", new JsonObject { ["cancelResult"] = original != null ? "true" : "false", ["cancelMsg"] = original != null ? "" : "order not exist",
                    ["cancelResponse"] = cancelled, ["replaceResult"] = placed != null ? "true" : "false", ["newOrderResponse"] = placed }));
        }
        return (404, "{}");
    }

    static IEnumerable<JsonObject> Window(IEnumerable<JsonObject> rows, string from, string through, string field) =>
        rows.Where(r => (long)r[field] >= long.Parse(from ?? "0") && (long)r[field] <= long.Parse(through ?? long.MaxValue.ToString()));

    decimal Reserve(JsonObject order) => (string)order["type"] == "LIMIT" && !(bool)order["reduceOnly"] ? decimal.Parse((string)order["origQty"], CultureInfo.InvariantCulture) * decimal.Parse((string)order["price"], CultureInfo.InvariantCulture) / Leverage : 0m;

    (int, string) Place(Func<string, string> get)
    {
        string type = get("type"); decimal quantity = decimal.Parse(get("quantity"), CultureInfo.InvariantCulture);
        var order = new JsonObject { ["symbol"] = get("symbol"), ["orderId"] = (1_900_000_000_000_000_000L + Orders.Count).ToString(), ["clientOrderId"] = get("clientOrderId") ?? "", ["side"] = get("side"),
            ["positionSide"] = get("positionSide"), ["type"] = type, ["origQty"] = get("quantity"), ["price"] = get("price") ?? get("stopPrice") ?? Text(Mark), ["stopPrice"] = get("stopPrice") ?? "",
            ["executedQty"] = "0", ["avgPrice"] = "0", ["status"] = "NEW", ["reduceOnly"] = get("reduceOnly") == "true", ["timeInForce"] = get("timeInForce") ?? "GTC",
            ["workingType"] = get("workingType") ?? "", ["stopLoss"] = get("stopLoss") ?? "", ["takeProfit"] = get("takeProfit") ?? "", ["time"] = Now(), ["updateTime"] = Now() };
        if (Orders.Any(o => (string)o["clientOrderId"] != "" && (string)o["clientOrderId"] == (string)order["clientOrderId"])) return (200, Reply(101400, "clientOrderId duplicated"));
        if (Reserve(order) > Available || type == "MARKET" && !(bool)order["reduceOnly"] && quantity * Mark / Leverage > Available) return (200, Reply(101204, "Insufficient margin"));
        Orders.Add(order);
        if (type == "MARKET")
        {
            decimal signed = get("side") == "BUY" ? quantity : -quantity, fee = -quantity * Mark * 0.0005m, pnl = 0m;
            string trade = (Fills.Count + 1).ToString(); long now = Now();
            if (Position == 0m) { positionId = (1_800_000_000_000_000_000L + Orders.Count).ToString(); opened = now; openedQuantity = fees = realized = 0m; }
            order["positionID"] = positionId;
            if (Position != 0m && Math.Sign(signed) != Math.Sign(Position))
            {
                decimal closed = Math.Min(Math.Abs(Position), quantity); pnl = (Mark - EntryPrice) * closed * Math.Sign(Position);
                Realized += pnl; realized += pnl; Available += pnl + closed * EntryPrice / Leverage; Position += Math.Sign(signed) * closed;
            }
            else { EntryPrice = (Math.Abs(Position) * EntryPrice + quantity * Mark) / (Math.Abs(Position) + quantity); Position += signed; Available -= quantity * Mark / Leverage; openedQuantity += quantity; }
            Available += fee; fees += fee;
            order["status"] = "FILLED"; order["executedQty"] = Text(quantity); order["avgPrice"] = Text(Mark);
            Fills.Add(new JsonObject { ["tradeId"] = trade, ["symbol"] = Symbol, ["orderId"] = (string)order["orderId"], ["clientOrderId"] = (string)order["clientOrderId"], ["side"] = get("side"),
                ["positionSide"] = "BOTH", ["positionId"] = positionId, ["price"] = Text(Mark), ["qty"] = Text(quantity), ["fee"] = Text(fee), ["commissionAsset"] = "USDT", ["realizedPnl"] = Text(pnl), ["time"] = now });
            foreach (var (kind, amount) in new[] { ("TRADING_FEE", fee), ("REALIZED_PNL", pnl) })
                if (amount != 0m) Incomes.Add(new JsonObject { ["tranId"] = kind + trade, ["tradeId"] = trade, ["incomeType"] = kind, ["asset"] = "USDT", ["symbol"] = Symbol,
                    ["income"] = Text(amount), ["positionSide"] = "BOTH", ["positionId"] = positionId, ["time"] = now });
            if (Position == 0m)
                History.Add(new JsonObject { ["positionId"] = positionId, ["symbol"] = Symbol, ["positionSide"] = "LONG", ["currency"] = "USDT", ["openTime"] = opened, ["updateTime"] = now,
                    ["positionAmt"] = Text(openedQuantity), ["closePositionAmt"] = Text(openedQuantity), ["closeAllPositions"] = true, ["realizedProfit"] = Text(realized),
                    ["positionCommission"] = Text(fees), ["totalFunding"] = "0", ["netProfit"] = Text(realized + fees) });
        }
        else Available -= Reserve(order);
        Push(order);
        return (200, Reply(0, "", new JsonObject { ["order"] = order.DeepClone() }));
    }

    void Push(JsonObject order) => Push(new JsonObject { ["e"] = "ORDER_TRADE_UPDATE", ["E"] = Now(), ["T"] = Now(), ["o"] = new JsonObject { ["s"] = (string)order["symbol"],
        ["c"] = (string)order["clientOrderId"], ["i"] = long.Parse((string)order["orderId"]), ["S"] = (string)order["side"], ["o"] = (string)order["type"], ["q"] = (string)order["origQty"],
        ["p"] = (string)order["price"], ["X"] = (string)order["status"], ["z"] = (string)order["executedQty"], ["ps"] = (string)order["positionSide"] } }.ToJsonString());

    /// <summary>What the client sent on the private stream (the session's keepalive answers).</summary>
    public readonly List<string> Heard = new();
    protected override string Receive(string message) { Heard.Add(message); return null; }

    /// <summary>Sends the venue's keepalive; the session must answer it with "Pong".</summary>
    public void Ping() => Push("Ping");
}
