// A stand-in of BingX's perpetual-swap venue, on 127.0.0.1: the REST endpoints and the market and
// private streams that the terminal's BingX session and public feed and the BingX adapter call. It
// checks the HMAC signature over the sorted query pairs and the timestamp window of every private
// request with the key it was given, keeps the account (balance, leverage per side, margin type,
// position mode, one position, orders, fills, income, closed positions) and answers reads from that
// state. It makes its own trade flow (Flow): each print moves the price, fills the resting limit
// orders it crosses and triggers the conditional orders whose stop it reaches. Market orders fill at
// Mark; an entry carrying stopLoss/takeProfit leaves those as conditional close orders once it fills.
// The market stream sends trades and 20-level books, the private stream order updates, both
// gzip-compressed as the venue sends them; "Ping" keepalives are answered "Pong".
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace Lynx.Stubs;

public class BingXExchange : LocalVenue
{
    public const string Key = "bingx-key", Secret = "bingx-secret", Symbol = "BTC-USDT";
    /// <summary>Leverage is the one-way leverage and the long side's in hedge mode; ShortLeverage the short side's.</summary>
    public decimal Available = 1000m, Mark = 100m, Leverage = 10m, ShortLeverage = 10m, Position, EntryPrice, Realized;
    public string MarginType = "CROSSED";
    public bool Hedge;
    public readonly List<JsonObject> Orders = new(), Fills = new(), Incomes = new(), History = new(), Trades = new();
    /// <summary>Native id of the open position; a new one starts whenever the position opens from flat.</summary>
    string positionId = "";
    long opened;
    decimal openedQuantity, fees, realized;
    public readonly HashSet<string> ListenKeys = new();
    readonly Random random = new(7);
    Timer flow;

    /// <summary>Listens on port (TLS) and plainPort (plain); 0 picks free ports.</summary>
    public BingXExchange(int port = 0, int plainPort = 0) : base("/swap-market", port, plainPort) { }

    /// <summary>
    /// The venue as the stand-in program runs it: TLS on port and plain on port + 1 (0 picks free
    /// ports), hedge mode as BingX accounts start, its own trade flow on; prints how to point a run at it.
    /// </summary>
    public static BingXExchange Open(int port)
    {
        var venue = new BingXExchange(port, port == 0 ? 0 : port + 1) { Hedge = true };
        venue.Flow(true);
        Console.WriteLine($"  BingX REST {venue.RestUrl}, streams {venue.StreamUrl} (market, and ?listenKey= private), plain {venue.PlainUrl}; key {Key} secret {Secret};");
        Console.WriteLine($"  point a run at it: LYNX_BINGX_API_URL={venue.RestUrl} LYNX_BINGX_WS_URL={venue.StreamUrl}");
        return venue;
    }

    /// <summary>Starts (or stops) the venue's own trade flow: a print every 250 ms, a book every 500 ms.</summary>
    public void Flow(bool on)
    {
        flow?.Dispose(); flow = null;
        if (!on) return;
        long tick = 0;
        flow = new Timer(_ =>
        {
            lock (Gate)
            {
                decimal step = random.Next(3) - 1;
                Print(Math.Max(1m, Mark + step * 0.1m), Math.Round((decimal)random.NextDouble() * 2m + 0.01m, 4), random.Next(2) == 0);
                if (++tick % 2 == 0) Publish(Symbol + "@depth20@500ms", Book(20), Now());
            }
        }, null, 250, 250);
    }

    /// <summary>
    /// One trade at price: it becomes the mark, reaches the market stream, fills the resting limit
    /// orders it crosses and triggers the conditional orders whose stop it reaches.
    /// </summary>
    public void Print(decimal price, decimal quantity, bool buyerMaker)
    {
        Mark = price;
        var trade = new JsonObject { ["fillId"] = (Trades.Count + 1).ToString(), ["time"] = Now(), ["isBuyerMaker"] = buyerMaker, ["price"] = Text(price), ["qty"] = Text(quantity),
            ["quoteQty"] = Text(price * quantity) };
        Trades.Add(trade); if (Trades.Count > 1000) Trades.RemoveAt(0);
        Publish(Symbol + "@trade", new JsonArray(new JsonObject { ["T"] = (long)trade["time"], ["s"] = Symbol, ["m"] = buyerMaker, ["p"] = Text(price), ["q"] = Text(quantity) }), null);
        foreach (var order in Orders.Where(Open).ToArray())
        {
            string type = (string)order["type"]; decimal level = Number(order[type == "LIMIT" ? "price" : "stopPrice"]); bool buy = (string)order["side"] == "BUY";
            bool reached = type == "LIMIT" ? (buy ? price <= level : price >= level)
                : type.StartsWith("STOP") ? (buy ? price >= level : price <= level)
                : type.StartsWith("TAKE_PROFIT") && (buy ? price <= level : price >= level);
            if (!reached) continue;
            if (type == "LIMIT") Available += Reserve(order);
            if ((bool)order["reduceOnly"] && Position == 0m) { order["status"] = "CANCELLED"; order["updateTime"] = Now(); Push(order); continue; }
            Fill(order, type == "LIMIT" ? level : price);
        }
    }

    static string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);
    static decimal Number(JsonNode value) => decimal.Parse((string)value, CultureInfo.InvariantCulture);
    static string Reply(int code, string message, JsonNode data = null) => new JsonObject { ["code"] = code, ["msg"] = message, ["data"] = data ?? new JsonObject() }.ToJsonString();
    static bool Open(JsonObject order) => (string)order["status"] is "NEW" or "PENDING" or "PARTIALLY_FILLED";
    static JsonArray Rows(IEnumerable<JsonObject> rows) => new(rows.Select(r => (JsonNode)r.DeepClone()).ToArray());
    protected override byte[] Frame(string json)
    {
        var packed = new MemoryStream();
        using (var gzip = new GZipStream(packed, CompressionLevel.Fastest, true)) gzip.Write(Encoding.UTF8.GetBytes(json));
        return packed.ToArray();
    }

    JsonObject Book(int levels)
    {
        JsonArray Side(int sign) => new(Enumerable.Range(1, levels).Select(i => (JsonNode)new JsonArray(Text(Mark + sign * i * 0.1m), Text(1m + i * 0.5m))).ToArray());
        return new JsonObject { ["bids"] = Side(-1), ["asks"] = Side(1), ["T"] = Now() };
    }

    protected override (int, string) Answer(VenueRequest request)
    {
        switch (request.Path)
        {
            case "/openApi/swap/v2/server/time": return (200, Reply(0, "", new JsonObject { ["serverTime"] = Now() }));
            case "/openApi/swap/v2/quote/contracts":
                return (200, Reply(0, "", new JsonArray(new JsonObject { ["symbol"] = Symbol, ["quantityPrecision"] = 4, ["pricePrecision"] = 1, ["tradeMinQuantity"] = 0.0001,
                    ["tradeMinUSDT"] = 2, ["status"] = 1, ["apiStateOpen"] = "true", ["apiStateClose"] = "true", ["currency"] = "USDT", ["asset"] = "BTC" })));
            case "/openApi/swap/v2/quote/bookTicker":
                return (200, Reply(0, "", new JsonObject { ["book_ticker"] = new JsonObject { ["symbol"] = Symbol, ["bid_price"] = Text(Mark - 0.1m), ["ask_price"] = Text(Mark + 0.1m) },
                    ["symbol"] = Symbol, ["bidPrice"] = Text(Mark - 0.1m), ["askPrice"] = Text(Mark + 0.1m) }));
            case "/openApi/swap/v2/quote/price": return (200, Reply(0, "", new JsonObject { ["symbol"] = Symbol, ["price"] = Text(Mark), ["time"] = Now() }));
            case "/openApi/swap/v2/quote/premiumIndex":
                return (200, Reply(0, "", new JsonObject { ["symbol"] = Symbol, ["markPrice"] = Text(Mark), ["indexPrice"] = Text(Mark), ["lastFundingRate"] = "0.0001",
                    ["nextFundingTime"] = Now() / 28800000 * 28800000 + 28800000, ["time"] = Now() }));
            case "/openApi/swap/v2/quote/trades": return (200, Reply(0, "", Rows(Enumerable.Reverse(Trades).Take(int.Parse(request.Param("limit") ?? "500")).Reverse())));
            case "/openApi/swap/v2/quote/depth": return (200, Reply(0, "", Book(int.Parse(request.Param("limit") ?? "20"))));
            case "/openApi/swap/v2/quote/ticker":
                return (200, Reply(0, "", new JsonArray(new JsonObject { ["symbol"] = Symbol, ["lastPrice"] = Text(Mark), ["quoteVolume"] = Text(Trades.Sum(t => Number(t["quoteQty"]))) })));
            case "/openApi/user/auth/userDataStream":
                if (request.Header("X-BX-APIKEY") != Key) return (401, Reply(100413, "Incorrect apiKey"));
                if (request.Method == "POST") { var key = Guid.NewGuid().ToString("N"); ListenKeys.Add(key); return (200, new JsonObject { ["listenKey"] = key }.ToJsonString()); }
                return (ListenKeys.Contains(request.Param("listenKey")) ? 200 : 404, "{}");
        }
        var pairs = request.Query.Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
        string signature = pairs.Remove("signature", out var sent) ? sent : null;
        if (request.Header("X-BX-APIKEY") != Key || signature != Hmac(Secret, string.Join("&", pairs.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value))))
            return (200, Reply(100001, "Signature verification failed"));
        if (!pairs.ContainsKey("timestamp") || Math.Abs(Now() - long.Parse(pairs["timestamp"])) > long.Parse(pairs.GetValueOrDefault("recvWindow", "5000")))
            return (200, Reply(109400, "timestamp is invalid"));
        string Get(string name) => pairs.TryGetValue(name, out var value) ? value : null;
        JsonObject Find() => Orders.FirstOrDefault(o => (Get("orderId") ?? (string)o["orderId"]) == (string)o["orderId"] && (Get("clientOrderId") ?? (string)o["clientOrderId"]) == (string)o["clientOrderId"]);
        switch (request.Method + " " + request.Path)
        {
            case "GET /openApi/swap/v3/user/balance":
                return (200, Reply(0, "", new JsonArray(new JsonObject { ["asset"] = "USDT", ["balance"] = Text(Available + Realized), ["equity"] = Text(Available + Realized + (Mark - EntryPrice) * Position),
                    ["availableMargin"] = Text(Available), ["unrealizedProfit"] = Text((Mark - EntryPrice) * Position) })));
            case "GET /openApi/swap/v2/user/positions":
                // One-way mode lists the BOTH row, flat or not; hedge mode lists the open leg.
                var row = new JsonObject { ["symbol"] = Symbol, ["positionId"] = positionId, ["positionSide"] = Hedge ? (Position < 0m ? "SHORT" : "LONG") : "BOTH",
                    ["positionAmt"] = Text(Hedge ? Math.Abs(Position) : Position), ["avgPrice"] = Text(EntryPrice), ["leverage"] = (int)(Position < 0m && Hedge ? ShortLeverage : Leverage),
                    ["unrealizedProfit"] = Text((Mark - EntryPrice) * Position), ["isolated"] = MarginType == "ISOLATED", ["markPrice"] = Text(Mark) };
                return (200, Reply(0, "", Hedge && Position == 0m ? new JsonArray() : new JsonArray(row)));
            case "GET /openApi/swap/v1/positionSide/dual": return (200, Reply(0, "", new JsonObject { ["dualSidePosition"] = Hedge ? "true" : "false" }));
            case "POST /openApi/swap/v1/positionSide/dual":
                if (Position != 0m || Orders.Any(Open)) return (200, Reply(101209, "position or open order exists"));
                Hedge = Get("dualSidePosition") == "true"; return (200, Reply(0, "", new JsonObject { ["dualSidePosition"] = Get("dualSidePosition") }));
            case "GET /openApi/swap/v2/trade/leverage":
                return (200, Reply(0, "", new JsonObject { ["longLeverage"] = (int)Leverage, ["shortLeverage"] = (int)(Hedge ? ShortLeverage : Leverage), ["maxLongLeverage"] = 125,
                    ["maxShortLeverage"] = 100, ["availableLongVol"] = Text(Math.Round(Available * Leverage / Mark, 4)), ["availableShortVol"] = Text(Math.Round(Available * ShortLeverage / Mark, 4)), ["symbol"] = Symbol }));
            case "POST /openApi/swap/v2/trade/leverage":
                decimal leverage = decimal.Parse(Get("leverage"), CultureInfo.InvariantCulture);
                if (Get("side") != "SHORT") Leverage = leverage;
                if (Get("side") != "LONG") ShortLeverage = leverage;
                return (200, Reply(0, "", new JsonObject { ["leverage"] = (int)leverage, ["symbol"] = Symbol }));
            case "GET /openApi/swap/v2/trade/marginType": return (200, Reply(0, "", new JsonObject { ["marginType"] = MarginType }));
            case "POST /openApi/swap/v2/trade/marginType":
                if (Position != 0m || Orders.Any(Open)) return (200, Reply(101209, "position or open order exists"));
                MarginType = Get("marginType"); return (200, Reply(0, "", new JsonObject()));
            case "GET /openApi/swap/v2/trade/openOrders": return (200, Reply(0, "", new JsonObject { ["orders"] = Rows(Orders.Where(o => Open(o) && (Get("symbol") ?? Symbol) == Symbol)) }));
            case "GET /openApi/swap/v1/twap/openOrders": return (200, Reply(0, "", new JsonObject { ["list"] = new JsonArray(), ["total"] = 0 }));
            case "GET /openApi/swap/v2/trade/allFillOrders": return (200, Reply(0, "", new JsonObject { ["fill_orders"] = Rows(Window(Fills, Get("startTs"), Get("endTs"), "time")) }));
            case "GET /openApi/swap/v2/trade/fillHistory": return (200, Reply(0, "", new JsonObject { ["fill_history_orders"] = Rows(Window(Fills, Get("startTs"), Get("endTs"), "time")) }));
            case "GET /openApi/swap/v2/user/income": return (200, Reply(0, "", Rows(Window(Incomes, Get("startTime"), Get("endTime"), "time"))));
            case "GET /openApi/swap/v2/trade/positionHistory":
                return (200, Reply(0, "", Rows(History.Where(h => Get("positionId") == null || (string)h["positionId"] == Get("positionId")))));
            case "GET /openApi/swap/v2/trade/order": case "DELETE /openApi/swap/v2/trade/order":
                var order = Find();
                if (order == null || request.Method == "DELETE" && !Open(order)) return (200, Reply(109414, "order not exist"));
                if (request.Method == "DELETE") Cancel(order);
                return (200, Reply(0, "", new JsonObject { ["order"] = order.DeepClone() }));
            case "POST /openApi/swap/v2/trade/allOpenOrders": case "DELETE /openApi/swap/v2/trade/allOpenOrders":
                var cancelled = Orders.Where(o => Open(o) && (Get("symbol") ?? Symbol) == (string)o["symbol"]).ToArray();
                foreach (var open in cancelled) Cancel(open);
                return (200, Reply(0, "", new JsonObject { ["success"] = Rows(cancelled), ["failed"] = new JsonArray() }));
            case "POST /openApi/swap/v2/trade/order": return Place(Get);
            case "POST /openApi/swap/v1/trade/closePosition":
                if (Position == 0m || Get("positionId") != positionId) return (200, Reply(101205, "no position to close"));
                return Place(name => name switch { "symbol" => Symbol, "type" => "MARKET", "side" => Position > 0m ? "SELL" : "BUY", "quantity" => Text(Math.Abs(Position)),
                    "positionSide" => Hedge ? (Position > 0m ? "LONG" : "SHORT") : "BOTH", "reduceOnly" => Hedge ? null : "true", _ => null });
            case "POST /openApi/swap/v2/trade/order/amend":
                var amended = Find();
                if (amended == null || !Open(amended) || (string)amended["type"] != "LIMIT") return (200, Reply(109414, "order not exist"));
                Available += Reserve(amended);
                if (Get("quantity") != null) amended["origQty"] = Get("quantity");
                if (Get("price") != null) amended["price"] = Get("price");
                Available -= Reserve(amended); amended["updateTime"] = Now(); Push(amended);
                return (200, Reply(0, "", new JsonObject { ["order"] = amended.DeepClone() }));
            case "POST /openApi/swap/v1/trade/cancelReplace":
                // ONLY_NEW cancels only an untouched order; STOP_ON_FAILURE places nothing after a failed cancel.
                var original = Orders.FirstOrDefault(o => (string)o["orderId"] == Get("cancelOrderId") && (string)o["status"] == "NEW");
                JsonNode cancelledOne = null, placed = null;
                if (original != null)
                {
                    Cancel(original); cancelledOne = original.DeepClone();
                    int before = Orders.Count; Place(Get);
                    if (Orders.Count > before) placed = Orders.Last().DeepClone();
                }
                return (200, Reply(0, "", new JsonObject { ["cancelResult"] = original != null ? "true" : "false", ["cancelMsg"] = original != null ? "" : "order not exist",
                    ["cancelResponse"] = cancelledOne, ["replaceResult"] = placed != null ? "true" : "false", ["newOrderResponse"] = placed }));
        }
        return (404, "{}");
    }

    void Cancel(JsonObject order)
    {
        Available += Reserve(order); order["status"] = "CANCELLED"; order["updateTime"] = Now(); Push(order);
    }

    static IEnumerable<JsonObject> Window(IEnumerable<JsonObject> rows, string from, string through, string field) =>
        rows.Where(r => (long)r[field] >= long.Parse(from ?? "0") && (long)r[field] <= long.Parse(through ?? long.MaxValue.ToString()));

    decimal Reserve(JsonObject order) => (string)order["type"] == "LIMIT" && !(bool)order["reduceOnly"] && Open(order) ? Number(order["origQty"]) * Number(order["price"]) / Leverage : 0m;

    /// <summary>True when an order in this position mode reduces the open position rather than adding to it.</summary>
    bool Reduces(string side, string positionSide, bool reduceOnly) =>
        reduceOnly || Hedge && (positionSide == "LONG" ? side == "SELL" : side == "BUY") || Position != 0m && (side == "BUY" ? 1 : -1) != Math.Sign(Position);

    (int, string) Place(Func<string, string> get)
    {
        string type = get("type"); decimal quantity = decimal.Parse(get("quantity") ?? "0", CultureInfo.InvariantCulture);
        bool closing = get("closePosition") == "true", reduceOnly = get("reduceOnly") == "true" || closing || (type != "MARKET" && type != "LIMIT");
        if (closing && quantity == 0m) quantity = Math.Abs(Position);
        var order = new JsonObject { ["symbol"] = get("symbol"), ["orderId"] = (1_900_000_000_000_000_000L + Orders.Count).ToString(), ["clientOrderId"] = get("clientOrderId") ?? "", ["side"] = get("side"),
            ["positionSide"] = get("positionSide") ?? "BOTH", ["type"] = type, ["origQty"] = Text(quantity), ["price"] = get("price") ?? get("stopPrice") ?? Text(Mark), ["stopPrice"] = get("stopPrice") ?? "0",
            ["executedQty"] = "0", ["avgPrice"] = "0", ["status"] = "NEW", ["reduceOnly"] = reduceOnly, ["closePosition"] = closing ? "true" : "false", ["timeInForce"] = get("timeInForce") ?? "GTC",
            ["workingType"] = get("workingType") ?? "", ["stopLoss"] = Attached(get("stopLoss")), ["takeProfit"] = Attached(get("takeProfit")), ["time"] = Now(), ["updateTime"] = Now() };
        if (get("symbol") != Symbol) return (200, Reply(109400, "symbol not exist"));
        if (Hedge != ((string)order["positionSide"] != "BOTH")) return (200, Reply(109400, "positionSide does not match the position mode"));
        if (Orders.Any(o => (string)o["clientOrderId"] != "" && (string)o["clientOrderId"] == (string)order["clientOrderId"])) return (200, Reply(101400, "clientOrderId duplicated"));
        if (quantity <= 0m) return (200, Reply(109400, "quantity must be positive"));
        if (Reserve(order) > Available || type == "MARKET" && !Reduces(get("side"), (string)order["positionSide"], reduceOnly) && quantity * Mark / Leverage > Available)
            return (200, Reply(101204, "Insufficient margin"));
        Orders.Add(order);
        // A marketable limit fills at once, as on the venue; others rest until the flow crosses them.
        if (type == "MARKET" || type == "LIMIT" && (get("side") == "BUY" ? Number(order["price"]) >= Mark : Number(order["price"]) <= Mark)) Fill(order, Mark);
        else { Available -= Reserve(order); Push(order); }
        return (200, Reply(0, "", new JsonObject { ["order"] = order.DeepClone() }));
    }

    /// <summary>An attached stop-loss or take-profit, sent as JSON text, as the object the order rows echo (null when none).</summary>
    static JsonNode Attached(string json) => string.IsNullOrEmpty(json) ? null : JsonNode.Parse(json);

    /// <summary>Fills an order whole at price, books the fill and income, and leaves an entry's attached SL/TP as conditional close orders.</summary>
    void Fill(JsonObject order, decimal price)
    {
        string side = (string)order["side"]; decimal quantity = Number(order["origQty"]);
        if ((bool)order["reduceOnly"]) quantity = Math.Min(quantity, Math.Abs(Position));
        decimal signed = side == "BUY" ? quantity : -quantity, fee = -quantity * price * 0.0005m, pnl = 0m;
        string trade = (Fills.Count + 1).ToString(); long now = Now();
        if (Position == 0m) { positionId = (1_800_000_000_000_000_000L + Orders.Count).ToString(); opened = now; openedQuantity = fees = realized = 0m; }
        order["positionID"] = positionId;
        bool entry = !Reduces(side, (string)order["positionSide"], (bool)order["reduceOnly"]);
        if (!entry)
        {
            decimal closed = Math.Min(Math.Abs(Position), quantity); pnl = (price - EntryPrice) * closed * Math.Sign(Position);
            Realized += pnl; realized += pnl; Available += pnl + closed * EntryPrice / Leverage; Position += Math.Sign(signed) * closed;
        }
        else { EntryPrice = (Math.Abs(Position) * EntryPrice + quantity * price) / (Math.Abs(Position) + quantity); Position += signed; Available -= quantity * price / Leverage; openedQuantity += quantity; }
        Available += fee; fees += fee;
        order["status"] = "FILLED"; order["executedQty"] = Text(quantity); order["avgPrice"] = Text(price); order["updateTime"] = now;
        Fills.Add(new JsonObject { ["tradeId"] = trade, ["symbol"] = Symbol, ["orderId"] = (string)order["orderId"], ["clientOrderId"] = (string)order["clientOrderId"], ["side"] = side,
            ["positionSide"] = (string)order["positionSide"], ["positionId"] = positionId, ["price"] = Text(price), ["qty"] = Text(quantity), ["fee"] = Text(fee), ["commissionAsset"] = "USDT",
            ["realizedPnl"] = Text(pnl), ["time"] = now });
        foreach (var (kind, amount) in new[] { ("TRADING_FEE", fee), ("REALIZED_PNL", pnl) })
            if (amount != 0m) Incomes.Add(new JsonObject { ["tranId"] = kind + trade, ["tradeId"] = trade, ["incomeType"] = kind, ["asset"] = "USDT", ["symbol"] = Symbol,
                ["income"] = Text(amount), ["positionSide"] = (string)order["positionSide"], ["positionId"] = positionId, ["time"] = now });
        Push(order);
        if (Position == 0m)
        {
            History.Add(new JsonObject { ["positionId"] = positionId, ["symbol"] = Symbol, ["positionSide"] = "LONG", ["currency"] = "USDT", ["openTime"] = opened, ["updateTime"] = now,
                ["positionAmt"] = Text(openedQuantity), ["closePositionAmt"] = Text(openedQuantity), ["closeAllPositions"] = true, ["realizedProfit"] = Text(realized),
                ["positionCommission"] = Text(fees), ["totalFunding"] = "0", ["netProfit"] = Text(realized + fees) });
            // Close orders end with the position they protected.
            foreach (var protection in Orders.Where(o => Open(o) && (bool)o["reduceOnly"]).ToArray()) Cancel(protection);
        }
        if (!entry) return;
        foreach (var attached in new[] { order["stopLoss"], order["takeProfit"] }.Where(a => a != null))
            Place(name => name switch { "symbol" => Symbol, "side" => side == "BUY" ? "SELL" : "BUY", "positionSide" => (string)order["positionSide"], "type" => (string)attached["type"],
                "stopPrice" => attached["stopPrice"].ToString(), "workingType" => (string)attached["workingType"], "quantity" => (string)order["origQty"], _ => null });
    }

    /// <summary>Market streams subscribe as soon as they open; the private stream (opened with a listen key) never does.</summary>
    static bool Private(VenueSocket client) => client.Topics.Count == 0;

    /// <summary>Sends one market frame to the market streams subscribed to its data type.</summary>
    void Publish(string dataType, JsonNode data, long? time) => Push(new JsonObject { ["code"] = 0, ["dataType"] = dataType, ["ts"] = time ?? Now(), ["data"] = data }.ToJsonString(),
        client => !Private(client) && client.Topics.Contains(dataType));

    void Push(JsonObject order) => Push(new JsonObject { ["e"] = "ORDER_TRADE_UPDATE", ["E"] = Now(), ["T"] = (long)order["updateTime"], ["o"] = new JsonObject { ["s"] = (string)order["symbol"],
        ["c"] = (string)order["clientOrderId"], ["i"] = long.Parse((string)order["orderId"]), ["S"] = (string)order["side"], ["o"] = (string)order["type"], ["q"] = (string)order["origQty"],
        ["p"] = (string)order["price"], ["X"] = (string)order["status"], ["z"] = (string)order["executedQty"], ["ps"] = (string)order["positionSide"] } }.ToJsonString(), Private);

    /// <summary>What the client sent on the private stream (the session's keepalive answers).</summary>
    public readonly List<string> Heard = new();

    /// <summary>
    /// A market stream subscribes ({"id","reqType":"sub","dataType":"BTC-USDT@trade"}) and is answered
    /// with its id and code 0; an unknown symbol or channel gets code 80015. Private streams only
    /// answer the keepalive.
    /// </summary>
    protected override string Receive(VenueSocket client, string message)
    {
        if (message == "Pong") { Heard.Add(message); return null; }
        var request = JsonNode.Parse(message);
        string id = (string)request["id"], dataType = (string)request["dataType"] ?? "";
        bool known = dataType == Symbol + "@trade" || dataType == Symbol + "@depth20@500ms";
        // Any subscription marks a market stream, even one refused; nothing is published on an unknown type.
        if ((string)request["reqType"] == "sub") client.Topics.Add(dataType);
        else if ((string)request["reqType"] == "unsub") client.Topics.Remove(dataType);
        return new JsonObject { ["id"] = id, ["code"] = known ? 0 : 80015, ["msg"] = known ? "" : "dataType not supported", ["dataType"] = "", ["data"] = null }.ToJsonString();
    }

    /// <summary>Sends the venue's keepalive; the session must answer it with "Pong".</summary>
    public void Ping() => Push("Ping", Private);

    public override void Dispose() { Flow(false); base.Dispose(); }
}
