// A stand-in of the exchange's v5 linear REST endpoints and private stream that the Bybit adapter,
// warm service and session call, on 127.0.0.1. It checks every private request's HMAC signature
// and timestamp window, keeps the orders, fills, positions, balance and settings it is sent, and
// answers reads from that state. A market order fills at Mark; fills move the position and the
// balance, a close books a closed-PnL row, and each change is pushed on the private stream.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Lynx.Tests.Adapters;

public sealed class BybitVenue : LocalVenue
{
    public const string Key = "bybit-key", Secret = "bybit-secret", Symbol = "BTCUSDT";
    public decimal Available = 1000m, Mark = 100m, Leverage = 10m;
    public int Mode;
    public readonly List<JsonObject> Orders = new(), Executions = new(), ClosedPnl = new();
    /// <summary>Open position per positionIdx: size, side, average price and the stop/take slots.</summary>
    public readonly Dictionary<int, JsonObject> Positions = new();

    public BybitVenue() : base("/v5/private")
    {
        Point("LYNX_BYBIT_API_URL", RestUrl);
        Point("LYNX_BYBIT_WS_URL", StreamUrl);
    }

    static string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);
    static decimal Number(JsonNode node) => decimal.Parse(node.ToString(), CultureInfo.InvariantCulture);
    static string Envelope(int code, string message, JsonNode result) =>
        new JsonObject { ["retCode"] = code, ["retMsg"] = message, ["result"] = result ?? new JsonObject(), ["retExtInfo"] = new JsonObject(), ["time"] = Now() }.ToJsonString();
    static JsonObject Page(IEnumerable<JsonObject> rows) => new() { ["category"] = "linear", ["list"] = new JsonArray(rows.Select(r => (JsonNode)r.DeepClone()).ToArray()), ["nextPageCursor"] = "" };
    static bool Open(JsonObject order) => (string)order["orderStatus"] is "New" or "PartiallyFilled";

    protected override (int, string) Answer(VenueRequest request)
    {
        if (request.Path == "/v5/market/time") return (200, Envelope(0, "OK", new JsonObject { ["timeSecond"] = (Now() / 1000).ToString(), ["timeNano"] = (Now() * 1000000).ToString() }));
        if (request.Path == "/v5/market/instruments-info")
            return (200, Envelope(0, "OK", Page(new[] { new JsonObject { ["symbol"] = Symbol, ["status"] = "Trading", ["contractType"] = "LinearPerpetual", ["quoteCoin"] = "USDT", ["settleCoin"] = "USDT",
                ["lotSizeFilter"] = new JsonObject { ["qtyStep"] = "0.001", ["minOrderQty"] = "0.001", ["maxOrderQty"] = "100", ["maxMktOrderQty"] = "50", ["minNotionalValue"] = "5" },
                ["priceFilter"] = new JsonObject { ["tickSize"] = "0.1" }, ["leverageFilter"] = new JsonObject { ["minLeverage"] = "1", ["maxLeverage"] = "100", ["leverageStep"] = "0.01" } } })));
        string payload = request.Method == "GET" ? request.Query : request.Body;
        if (request.Header("X-BAPI-API-KEY") != Key || request.Header("X-BAPI-SIGN") != Hmac(Secret, request.Header("X-BAPI-TIMESTAMP") + Key + request.Header("X-BAPI-RECV-WINDOW") + payload))
            return (200, Envelope(10004, "error sign!", null));
        if (Math.Abs(Now() - long.Parse(request.Header("X-BAPI-TIMESTAMP"))) > long.Parse(request.Header("X-BAPI-RECV-WINDOW")))
            return (200, Envelope(10002, "invalid request, please check your server timestamp or recv_window param", null));
        var body = request.Method == "POST" ? JsonNode.Parse(request.Body).AsObject() : null;
        switch (request.Path)
        {
            case "/v5/account/info": return (200, Envelope(0, "OK", new JsonObject { ["unifiedMarginStatus"] = 5, ["marginMode"] = "REGULAR_MARGIN" }));
            case "/v5/account/wallet-balance":
                return (200, Envelope(0, "OK", Page(new[] { new JsonObject { ["accountType"] = "UNIFIED", ["totalAvailableBalance"] = Text(Available),
                    ["coin"] = new JsonArray(new JsonObject { ["coin"] = "USDT", ["walletBalance"] = Text(Available), ["equity"] = Text(Available) }) } })));
            case "/v5/position/list": return (200, Envelope(0, "OK", Page(PositionRows())));
            case "/v5/order/realtime": case "/v5/order/history":
                string id = request.Param("orderId"), link = request.Param("orderLinkId");
                var rows = Orders.Where(o => (string)o["symbol"] == (request.Param("symbol") ?? (string)o["symbol"]));
                // Without an id the realtime list holds the open orders and the history the rest.
                rows = id == null && link == null ? rows.Where(o => Open(o) == (request.Path == "/v5/order/realtime"))
                    : rows.Where(o => (id == null || (string)o["orderId"] == id) && (link == null || (string)o["orderLinkId"] == link));
                return (200, Envelope(0, "OK", Page(rows)));
            case "/v5/execution/list": return (200, Envelope(0, "OK", Page(Window(request, Executions, "execTime"))));
            case "/v5/position/closed-pnl": return (200, Envelope(0, "OK", Page(Window(request, ClosedPnl, "updatedTime"))));
            case "/v5/order/create": return Create(body);
            case "/v5/order/amend": case "/v5/order/cancel":
                var order = Orders.FirstOrDefault(o => Open(o) && ((string)body["orderId"] ?? (string)o["orderId"]) == (string)o["orderId"] && ((string)body["orderLinkId"] ?? (string)o["orderLinkId"]) == (string)o["orderLinkId"]);
                if (order == null) return (200, Envelope(110001, "order not exists or too late to cancel", null));
                Available += Reserve(order);
                if (request.Path.EndsWith("cancel")) order["orderStatus"] = "Cancelled";
                else { order["qty"] = (string)body["qty"]; order["price"] = (string)body["price"]; order["leavesQty"] = (string)body["qty"]; Available -= Reserve(order); }
                order["updatedTime"] = Now().ToString();
                Push("order", order);
                return (200, Envelope(0, "OK", new JsonObject { ["orderId"] = (string)order["orderId"], ["orderLinkId"] = (string)order["orderLinkId"] }));
            case "/v5/position/trading-stop":
                if (!Positions.TryGetValue((int)body["positionIdx"], out var position)) return (200, Envelope(10001, "can not set tp/sl/ts for zero position", null));
                foreach (var slot in new[] { "stopLoss", "takeProfit" }) if (body[slot] != null) position[slot] = (string)body[slot] == "0" ? "" : (string)body[slot];
                Push("position", position);
                return (200, Envelope(0, "OK", null));
            case "/v5/position/set-leverage":
                if (Number(body["buyLeverage"]) == Leverage) return (200, Envelope(110043, "leverage not modified", null));
                Leverage = Number(body["buyLeverage"]); return (200, Envelope(0, "OK", null));
            case "/v5/position/switch-mode":
                if (Positions.Count > 0 || Orders.Any(Open)) return (200, Envelope(110025, "position or open order exists", null));
                Mode = (int)body["mode"]; return (200, Envelope(0, "OK", null));
        }
        return (404, "{}");
    }

    /// <summary>Rows of the symbol whose time field lies in the request's startTime..endTime.</summary>
    static IEnumerable<JsonObject> Window(VenueRequest request, IEnumerable<JsonObject> rows, string field) => rows.Where(r => (string)r["symbol"] == request.Param("symbol")
        && long.Parse(r[field].ToString()) >= long.Parse(request.Param("startTime") ?? "0") && long.Parse(r[field].ToString()) <= long.Parse(request.Param("endTime") ?? long.MaxValue.ToString()));

    /// <summary>When each position leg last changed.</summary>
    readonly Dictionary<int, long> changed = new();

    IEnumerable<JsonObject> PositionRows() => (Mode == 0 ? new[] { 0 } : new[] { 1, 2 }).Select(idx => Positions.TryGetValue(idx, out var open) ? open
        : new JsonObject { ["symbol"] = Symbol, ["positionIdx"] = idx, ["side"] = "", ["size"] = "0", ["avgPrice"] = "0", ["leverage"] = Text(Leverage), ["stopLoss"] = "", ["takeProfit"] = "", ["unrealisedPnl"] = "0", ["updatedTime"] = changed.GetValueOrDefault(idx, Now()).ToString() });

    decimal Reserve(JsonObject order) => order["reduceOnly"] is JsonValue reduce && (bool)reduce ? 0m : Number(order["leavesQty"]) * Number(order["price"]) / Leverage;

    (int, string) Create(JsonObject body)
    {
        decimal quantity = Number(body["qty"]);
        bool market = (string)body["orderType"] == "Market", reducing = body["reduceOnly"] is JsonValue flag && (bool)flag;
        var order = new JsonObject { ["orderId"] = Guid.NewGuid().ToString(), ["orderLinkId"] = (string)body["orderLinkId"], ["symbol"] = (string)body["symbol"], ["side"] = (string)body["side"],
            ["orderType"] = (string)body["orderType"], ["price"] = market ? Text(Mark) : (string)body["price"], ["qty"] = Text(quantity), ["leavesQty"] = Text(quantity), ["cumExecQty"] = "0",
            ["timeInForce"] = (string)body["timeInForce"] ?? "IOC", ["positionIdx"] = (int)body["positionIdx"], ["reduceOnly"] = reducing, ["orderStatus"] = "New",
            ["createdTime"] = Now().ToString(), ["updatedTime"] = Now().ToString() };
        if (Orders.Any(o => (string)o["orderLinkId"] == (string)order["orderLinkId"])) return (200, Envelope(110072, "OrderLinkedID is duplicate", null));
        if (Reserve(order) > Available) return (200, Envelope(110007, "ab not enough for new order", null));
        Orders.Add(order);
        if (market) Fill(order); else Available -= Reserve(order);
        Push("order", order);
        return (200, Envelope(0, "OK", new JsonObject { ["orderId"] = (string)order["orderId"], ["orderLinkId"] = (string)order["orderLinkId"] }));
    }

    /// <summary>Fills the whole order at Mark: opens or grows the position, or closes it and books the PnL.</summary>
    void Fill(JsonObject order)
    {
        decimal quantity = Number(order["qty"]); int idx = (int)order["positionIdx"];
        Positions.TryGetValue(idx, out var position);
        decimal size = position == null ? 0m : Number(position["size"]), closed = 0m, pnl = 0m;
        bool closing = position != null && (string)position["side"] != (string)order["side"];
        if (closing)
        {
            closed = Math.Min(size, quantity);
            pnl = (Mark - Number(position["avgPrice"])) * closed * ((string)position["side"] == "Buy" ? 1 : -1);
            Available += pnl + closed * Number(position["avgPrice"]) / Leverage;
            ClosedPnl.Add(new JsonObject { ["symbol"] = Symbol, ["orderId"] = (string)order["orderId"], ["side"] = (string)order["side"], ["qty"] = Text(closed), ["closedSize"] = Text(closed),
                ["avgEntryPrice"] = position["avgPrice"].ToString(), ["avgExitPrice"] = Text(Mark), ["closedPnl"] = Text(pnl), ["orderType"] = (string)order["orderType"], ["execType"] = "Trade",
                ["cumEntryValue"] = Text(closed * Number(position["avgPrice"])), ["cumExitValue"] = Text(closed * Mark), ["openFee"] = "0", ["closeFee"] = "0",
                ["createdTime"] = (string)order["createdTime"], ["updatedTime"] = Now().ToString(), ["leverage"] = Text(Leverage) });
            if (size == closed) Positions.Remove(idx); else position["size"] = Text(size - closed);
        }
        else
        {
            Available -= quantity * Mark / Leverage;
            Positions[idx] = position = new JsonObject { ["symbol"] = Symbol, ["positionIdx"] = idx, ["side"] = (string)order["side"], ["size"] = Text(size + quantity),
                ["avgPrice"] = Text(position == null ? Mark : (size * Number(position["avgPrice"]) + quantity * Mark) / (size + quantity)), ["leverage"] = Text(Leverage),
                ["stopLoss"] = position?["stopLoss"]?.ToString() ?? "", ["takeProfit"] = position?["takeProfit"]?.ToString() ?? "", ["unrealisedPnl"] = "0" };
        }
        changed[idx] = Now();
        if (Positions.TryGetValue(idx, out var moved)) moved["updatedTime"] = changed[idx].ToString();
        order["orderStatus"] = "Filled"; order["cumExecQty"] = Text(quantity); order["leavesQty"] = "0"; order["avgPrice"] = Text(Mark);
        var execution = new JsonObject { ["execId"] = Guid.NewGuid().ToString(), ["orderId"] = (string)order["orderId"], ["orderLinkId"] = (string)order["orderLinkId"], ["symbol"] = Symbol,
            ["side"] = (string)order["side"], ["orderType"] = (string)order["orderType"], ["execType"] = "Trade", ["execQty"] = Text(quantity), ["execPrice"] = Text(Mark), ["orderQty"] = Text(quantity),
            ["leavesQty"] = "0", ["closedSize"] = Text(closed), ["execFee"] = "0", ["feeCurrency"] = "USDT", ["execTime"] = Now().ToString(), ["seq"] = Executions.Count + 1, ["isMaker"] = false };
        Executions.Add(execution);
        Push("execution", execution);
        Push("position", Positions.TryGetValue(idx, out var now) ? now : PositionRows().First(r => (int)r["positionIdx"] == idx));
    }

    void Push(string topic, JsonObject row) =>
        Push(new JsonObject { ["topic"] = topic, ["id"] = Guid.NewGuid().ToString(), ["creationTime"] = Now(), ["data"] = new JsonArray(row.DeepClone()) }.ToJsonString());

    protected override string Receive(string message)
    {
        var request = JsonNode.Parse(message).AsObject(); string op = (string)request["op"];
        if (op == "auth")
        {
            var args = request["args"].AsArray();
            bool valid = (string)args[0] == Key && (long)args[1] > Now() && (string)args[2] == Hmac(Secret, "GET/realtime" + (long)args[1]);
            return new JsonObject { ["op"] = "auth", ["success"] = valid, ["ret_msg"] = valid ? "" : "Invalid sign" }.ToJsonString();
        }
        return new JsonObject { ["op"] = op == "ping" ? "pong" : op, ["success"] = true }.ToJsonString();
    }
}
