// The Bybit side of the exchange stand-in: the v5 linear REST endpoints, the public stream
// (/v5/public/linear, /v5/public/spot: publicTrade, orderbook, allLiquidation) and the private stream
// (/v5/private: auth, order, execution, position, wallet) that the adapters and the terminal call,
// plus Binance's futures trade stream (/ws/<symbol>@trade) for the reference price. It keeps one
// account per API key it was given (balance, leverage, position mode, orders, fills, positions,
// closed PnL) and checks every private request's HMAC signature and timestamp window against it.
// With the flow on it walks each market's price in random steps and prints the trades itself; a
// resting limit order fills when a trade reaches its price, a market order fills at the last trade
// price and is printed as a trade, and a position closes when a trade crosses its stop-loss,
// take-profit or liquidation price; a set stop-loss or take-profit is listed as the untriggered
// child order that closes the leg. Every answer and stream event comes from that state.
using System.Globalization;
using System.Text.Json.Nodes;

namespace Lynx.Stubs;

public class BybitExchange : LocalVenue
{
    /// <summary>One account per API key.</summary>
    public sealed class Account
    {
        public string Key, Secret, Uid;
        public decimal Available = 1000m, Leverage = 10m;
        public int Mode;
        public readonly List<JsonObject> Orders = new(), Executions = new(), ClosedPnl = new();
        /// <summary>Open position per symbol and positionIdx ("BTCUSDT:0").</summary>
        public readonly Dictionary<string, JsonObject> Positions = new();
        /// <summary>When each position leg last changed.</summary>
        public readonly Dictionary<string, long> Changed = new();
        /// <summary>The untriggered child order of each set position stop-loss or take-profit ("BTCUSDT:0:stopLoss").</summary>
        public readonly Dictionary<string, JsonObject> Children = new();
    }

    /// <summary>One linear instrument: its rules, its last price and the trades printed, oldest first.</summary>
    public sealed class Market
    {
        public string Symbol;
        public decimal Tick, Step, Last;
        public long Update;
        public readonly List<JsonObject> Trades = new();
    }

    public readonly Dictionary<string, Account> Accounts = new();
    public readonly Dictionary<string, Market> Markets = new();
    readonly Random random = new();
    readonly Timer flow;

    public BybitExchange(int port = 0, int plainPort = 0, bool flow = true) : base("/v5/private", port, plainPort)
    {
        List("BTCUSDT", 60000m, 0.1m, 0.001m); List("ETHUSDT", 3000m, 0.01m, 0.01m); List("SOLUSDT", 150m, 0.001m, 0.1m);
        if (!flow) return;
        // Half an hour of history before the first live trade, so charts and klines have a past.
        lock (Gate) for (long at = Now() - 30 * 60000; at < Now(); at += 1000) foreach (var market in Markets.Values) Walk(market, at);
        this.flow = new Timer(_ => { lock (Gate) foreach (var market in Markets.Values) { Walk(market, Now()); Book(market); } }, null, 250, 250);
    }

    public void List(string symbol, decimal price, decimal tick, decimal step) { lock (Gate) Markets[symbol] = new Market { Symbol = symbol, Last = price, Tick = tick, Step = step }; }

    public Account AddKey(string key, string secret, string uid = null)
    {
        lock (Gate) return Accounts[key] = new Account { Key = key, Secret = secret, Uid = uid ?? (100001 + Accounts.Count).ToString(CultureInfo.InvariantCulture) };
    }

    public override void Dispose() { flow?.Dispose(); base.Dispose(); }

    static string Text(decimal value) => value.ToString(CultureInfo.InvariantCulture);
    static decimal Number(JsonNode node) => decimal.Parse(node.ToString(), CultureInfo.InvariantCulture);
    static int Int(JsonNode node) => node == null ? 0 : int.Parse(node.ToString(), CultureInfo.InvariantCulture);
    static bool Flag(JsonNode node) => node?.ToString() == "true";
    static string Envelope(int code, string message, JsonNode result) =>
        new JsonObject { ["retCode"] = code, ["retMsg"] = message, ["result"] = result ?? new JsonObject(), ["retExtInfo"] = new JsonObject(), ["time"] = Now() }.ToJsonString();
    /// <summary>
    /// Every matching row comes back in one page and nextPageCursor is always empty; the limit and
    /// cursor parameters are never read. Bybit's v5 list endpoints instead cap each page by limit
    /// and return a cursor for the next one.
    /// </summary>
    static JsonObject Page(IEnumerable<JsonObject> rows) => new() { ["category"] = "linear", ["list"] = new JsonArray(rows.Select(r => (JsonNode)r.DeepClone()).ToArray()), ["nextPageCursor"] = "" };
    static bool Open(JsonObject order) => (string)order["orderStatus"] is "New" or "PartiallyFilled" or "Untriggered";
    static string Leg(string symbol, int idx) => symbol + ":" + idx;

    protected override (int, string) Answer(VenueRequest request)
    {
        // The category parameter is never read here, and every answer is for linear USDT
        // perpetuals. Bybit requires category on these endpoints and also serves spot, inverse and
        // option instruments through them.
        if (request.Path.StartsWith("/v5/market/")) return (200, Public(request));
        string payload = request.Method == "GET" ? request.Query : request.Body, key = request.Header("X-BAPI-API-KEY") ?? "";
        if (!Accounts.TryGetValue(key, out var account) || request.Header("X-BAPI-SIGN") != Hmac(account.Secret, request.Header("X-BAPI-TIMESTAMP") + key + request.Header("X-BAPI-RECV-WINDOW") + payload))
            return (200, Envelope(10004, "error sign!", null));
        if (Math.Abs(Now() - long.Parse(request.Header("X-BAPI-TIMESTAMP"))) > long.Parse(request.Header("X-BAPI-RECV-WINDOW") ?? "5000"))
            return (200, Envelope(10002, "invalid request, please check your server timestamp or recv_window param", null));
        var body = request.Method == "POST" ? JsonNode.Parse(request.Body).AsObject() : null;
        string symbol = (string)body?["symbol"] ?? request.Param("symbol");
        switch (request.Path)
        {
            case "/v5/user/query-api": return (200, Envelope(0, "OK", new JsonObject { ["id"] = account.Uid, ["apiKey"] = key, ["readOnly"] = 0, ["userID"] = long.Parse(account.Uid), ["unified"] = 1, ["uta"] = 1 }));
            case "/v5/account/info": return (200, Envelope(0, "OK", new JsonObject { ["unifiedMarginStatus"] = 5, ["marginMode"] = "REGULAR_MARGIN" }));
            case "/v5/account/wallet-balance": return (200, Envelope(0, "OK", Page(new[] { Wallet(account) })));
            case "/v5/position/list":
                // With a symbol its legs are listed, empty ones too; otherwise the open positions.
                return (200, Envelope(0, "OK", Page(symbol != null ? PositionRows(account, symbol) : account.Positions.Values.Select(p => Valued(account, p)).ToList())));
            case "/v5/order/realtime": case "/v5/order/history":
                string id = request.Param("orderId"), link = request.Param("orderLinkId");
                // Without an orderFilter every kind is listed; "Order" lists the plain orders, any other the position TP/SL child orders.
                string filter = request.Param("orderFilter");
                var rows = (filter is null or "Order" ? account.Orders : []).Concat(filter != "Order" && request.Path == "/v5/order/realtime" ? ChildOrders(account) : [])
                    .Where(o => (string)o["symbol"] == (symbol ?? (string)o["symbol"]));
                // Without an id the realtime list holds the open orders and the history the rest.
                rows = id == null && link == null ? rows.Where(o => Open(o) == (request.Path == "/v5/order/realtime"))
                    : rows.Where(o => (id == null || (string)o["orderId"] == id) && (link == null || (string)o["orderLinkId"] == link));
                return (200, Envelope(0, "OK", Page(rows.Reverse())));
            // Without startTime and endTime, these two lists return the account's whole history.
            // Bybit returns only the last seven days by default and rejects wider time ranges.
            case "/v5/execution/list": return (200, Envelope(0, "OK", Page(Window(request, account.Executions, "execTime"))));
            case "/v5/position/closed-pnl": return (200, Envelope(0, "OK", Page(Window(request, account.ClosedPnl, "updatedTime"))));
            case "/v5/order/create": return Create(account, body);
            case "/v5/order/amend": case "/v5/order/cancel":
                // The order is found by orderId and orderLinkId alone; the symbol in the body is
                // not checked. A body that names neither id matches the account's first open
                // order. Bybit requires the symbol and one of the two ids, and gives an error
                // otherwise.
                var order = account.Orders.FirstOrDefault(o => Open(o) && ((string)body["orderId"] ?? (string)o["orderId"]) == (string)o["orderId"] && ((string)body["orderLinkId"] ?? (string)o["orderLinkId"]) == (string)o["orderLinkId"]);
                if (order == null) return (200, Envelope(110001, "order not exists or too late to cancel", null));
                account.Available += Reserve(account, order);
                if (request.Path.EndsWith("cancel")) order["orderStatus"] = "Cancelled";
                else
                {
                    if (body["qty"] != null) { order["qty"] = (string)body["qty"]; order["leavesQty"] = (string)body["qty"]; }
                    if (body["price"] != null) order["price"] = (string)body["price"];
                    account.Available -= Reserve(account, order);
                }
                order["updatedTime"] = Now().ToString();
                Push(account, "order", order);
                return (200, Envelope(0, "OK", new JsonObject { ["orderId"] = (string)order["orderId"], ["orderLinkId"] = (string)order["orderLinkId"] }));
            case "/v5/order/cancel-all":
                var cancelled = account.Orders.Where(o => Open(o) && (symbol == null || (string)o["symbol"] == symbol)).ToList();
                foreach (var open in cancelled)
                {
                    account.Available += Reserve(account, open);
                    open["orderStatus"] = "Cancelled"; open["updatedTime"] = Now().ToString();
                    Push(account, "order", open);
                }
                return (200, Envelope(0, "OK", new JsonObject { ["list"] = new JsonArray(cancelled.Select(o => (JsonNode)new JsonObject { ["orderId"] = (string)o["orderId"], ["orderLinkId"] = (string)o["orderLinkId"] }).ToArray()), ["success"] = "1" }));
            case "/v5/position/trading-stop":
                if (!account.Positions.TryGetValue(Leg(symbol, Int(body["positionIdx"])), out var position)) return (200, Envelope(10001, "can not set tp/sl/ts for zero position", null));
                foreach (var slot in new[] { "stopLoss", "takeProfit" }) if (body[slot] != null) position[slot] = (string)body[slot] == "0" ? "" : (string)body[slot];
                Push(account, "position", Valued(account, position));
                ChildOrders(account);
                return (200, Envelope(0, "OK", null));
            case "/v5/position/set-leverage":
                // One leverage is kept for the whole account, taken from buyLeverage only;
                // sellLeverage and the symbol are ignored. Bybit sets the buy and sell leverage of
                // each symbol separately.
                if (Number(body["buyLeverage"]) == account.Leverage) return (200, Envelope(110043, "leverage not modified", null));
                account.Leverage = Number(body["buyLeverage"]); return (200, Envelope(0, "OK", null));
            case "/v5/position/switch-mode":
                // The position mode is switched for the whole account. Bybit switches it per
                // symbol or per settle coin, as the request names.
                if (account.Positions.Count > 0 || account.Orders.Any(Open)) return (200, Envelope(110025, "position or open order exists", null));
                account.Mode = Int(body["mode"]); return (200, Envelope(0, "OK", null));
        }
        return (404, "{}");
    }

    /// <summary>The public market endpoints, answered from the markets' state.</summary>
    string Public(VenueRequest request)
    {
        string symbol = request.Param("symbol");
        var markets = Markets.Values.Where(m => (symbol == null || m.Symbol == symbol) && (request.Param("baseCoin") == null || m.Symbol == request.Param("baseCoin") + "USDT")).ToList();
        int limit = int.Parse(request.Param("limit") ?? "200", CultureInfo.InvariantCulture);
        switch (request.Path)
        {
            case "/v5/market/time": long now = Now(); return Envelope(0, "OK", new JsonObject { ["timeSecond"] = (now / 1000).ToString(), ["timeNano"] = (now * 1000000).ToString() });
            case "/v5/market/instruments-info":
                return Envelope(0, "OK", Page(markets.Select(m => new JsonObject { ["symbol"] = m.Symbol, ["status"] = "Trading", ["contractType"] = "LinearPerpetual", ["baseCoin"] = m.Symbol[..^4], ["quoteCoin"] = "USDT", ["settleCoin"] = "USDT",
                    ["lotSizeFilter"] = new JsonObject { ["qtyStep"] = Text(m.Step), ["minOrderQty"] = Text(m.Step), ["maxOrderQty"] = Text(m.Step * 100000), ["maxMktOrderQty"] = Text(m.Step * 50000), ["minNotionalValue"] = "5" },
                    ["priceFilter"] = new JsonObject { ["tickSize"] = Text(m.Tick), ["minPrice"] = Text(m.Tick), ["maxPrice"] = Text(m.Tick * 100000000) },
                    ["leverageFilter"] = new JsonObject { ["minLeverage"] = "1", ["maxLeverage"] = "100", ["leverageStep"] = "0.01" } })));
            case "/v5/market/recent-trade":
                return Envelope(0, "OK", Page(markets.SelectMany(m => Enumerable.Reverse(m.Trades).Take(Math.Min(limit, 1000)))));
            case "/v5/market/orderbook":
                return markets.Count == 0 ? Envelope(10001, "params error: symbol invalid", null) : Envelope(0, "OK", Levels(markets[0], Math.Min(limit, 500)));
            case "/v5/market/tickers": return Envelope(0, "OK", Page(markets.Select(Ticker)));
            case "/v5/market/kline":
                if (markets.Count == 0) return Envelope(10001, "params error: symbol invalid", null);
                string interval = request.Param("interval") ?? "1";
                long span = interval switch { "D" => 86400000L, "W" => 7 * 86400000L, _ => long.Parse(interval, CultureInfo.InvariantCulture) * 60000 };
                long end = long.Parse(request.Param("end") ?? Now().ToString(), CultureInfo.InvariantCulture), start = long.Parse(request.Param("start") ?? (end - span * limit).ToString(), CultureInfo.InvariantCulture);
                var candles = markets[0].Trades.Where(t => Time(t) >= start / span * span && Time(t) <= end).GroupBy(t => Time(t) / span * span).OrderByDescending(g => g.Key).Take(limit)
                    .Select(g => (JsonNode)new JsonArray(g.Key.ToString(), (string)g.First()["price"], Text(g.Max(t => Number(t["price"]))), Text(g.Min(t => Number(t["price"]))), (string)g.Last()["price"],
                        Text(g.Sum(t => Number(t["size"]))), Text(g.Sum(t => Number(t["size"]) * Number(t["price"]))))).ToArray();
                return Envelope(0, "OK", new JsonObject { ["category"] = "linear", ["symbol"] = markets[0].Symbol, ["list"] = new JsonArray(candles) });
        }
        return Envelope(10001, "unknown path", null);
    }

    JsonObject Ticker(Market m)
    {
        var day = m.Trades.Where(t => Time(t) >= Now() - 86400000).ToList();
        decimal previous = day.Count > 0 ? Number(day[0]["price"]) : m.Last;
        // markPrice and indexPrice are both the last trade price, and the best bid and ask always
        // sit one tick either side of it. fundingRate is fixed at zero and no funding is ever
        // charged. On Bybit, mark and index prices move on their own, the top of the book follows
        // real orders, and funding is settled periodically.
        return new JsonObject { ["symbol"] = m.Symbol, ["lastPrice"] = Text(m.Last), ["markPrice"] = Text(m.Last), ["indexPrice"] = Text(m.Last), ["prevPrice24h"] = Text(previous),
            ["price24hPcnt"] = Text(Math.Round((m.Last - previous) / previous, 6)), ["highPrice24h"] = Text(day.Count > 0 ? day.Max(t => Number(t["price"])) : m.Last),
            ["lowPrice24h"] = Text(day.Count > 0 ? day.Min(t => Number(t["price"])) : m.Last), ["volume24h"] = Text(day.Sum(t => Number(t["size"]))),
            ["turnover24h"] = Text(day.Sum(t => Number(t["size"]) * Number(t["price"]))), ["bid1Price"] = Text(m.Last - m.Tick), ["ask1Price"] = Text(m.Last + m.Tick),
            ["openInterest"] = Text(Accounts.Values.SelectMany(a => a.Positions.Values).Where(p => (string)p["symbol"] == m.Symbol).Sum(p => Number(p["size"]))), ["fundingRate"] = "0" };
    }

    /// <summary>
    /// The book around the last price: a level each tick away on both sides holding the flow's
    /// standing liquidity (more further out), with the accounts' resting limit orders added.
    /// </summary>
    JsonObject Levels(Market m, int depth)
    {
        var resting = Accounts.Values.SelectMany(a => a.Orders).Where(o => Open(o) && (string)o["symbol"] == m.Symbol && (string)o["orderType"] == "Limit").ToList();
        JsonArray Side(int sign, string side) => new(Enumerable.Range(1, depth).Select(k => m.Last + sign * k * m.Tick).Where(p => p > 0).Select(p => (JsonNode)new JsonArray(Text(p),
            Text(m.Step * (10 + 2 * (int)Math.Abs((p - m.Last) / m.Tick)) + resting.Where(o => (string)o["side"] == side && Number(o["price"]) == p).Sum(o => Number(o["leavesQty"]))))).ToArray());
        return new JsonObject { ["s"] = m.Symbol, ["b"] = Side(-1, "Buy"), ["a"] = Side(1, "Sell"), ["ts"] = Now(), ["u"] = ++m.Update, ["seq"] = m.Update, ["cts"] = Now() };
    }

    /// <summary>Sends the 50-level book to the streams subscribed to it.</summary>
    void Book(Market m)
    {
        string topic = "orderbook.50." + m.Symbol;
        Push(new JsonObject { ["topic"] = topic, ["type"] = "snapshot", ["ts"] = Now(), ["data"] = Levels(m, 50), ["cts"] = Now() }.ToJsonString(), s => s.Topics.Contains(topic));
    }

    /// <summary>One step of the flow: the price moves a few ticks and up to three trades print.</summary>
    void Walk(Market m, long at)
    {
        for (int n = random.Next(4); n > 0; n--)
        {
            int ticks = random.Next(-2, 3);
            decimal price = Math.Max(m.Tick, m.Last + ticks * m.Tick);
            Print(m, price, m.Step * random.Next(1, 200), ticks > 0 || ticks == 0 && random.Next(2) == 0 ? "Buy" : "Sell", at);
        }
    }

    /// <summary>Prints a trade on the public and Binance streams, then lets it reach the accounts' orders and positions.</summary>
    protected void Print(Market m, decimal price, decimal size, string side, long at)
    {
        string id = Guid.NewGuid().ToString(), direction = price > m.Last ? "PlusTick" : price < m.Last ? "MinusTick" : "ZeroPlusTick";
        m.Last = price;
        m.Trades.Add(new JsonObject { ["execId"] = id, ["symbol"] = m.Symbol, ["price"] = Text(price), ["size"] = Text(size), ["side"] = side, ["time"] = at.ToString(), ["isBlockTrade"] = false });
        if (m.Trades.Count > 100000) m.Trades.RemoveRange(0, 10000);
        string topic = "publicTrade." + m.Symbol, binance = "/ws/" + m.Symbol.ToLowerInvariant() + "@trade";
        Push(new JsonObject { ["topic"] = topic, ["type"] = "snapshot", ["ts"] = Now(), ["data"] = new JsonArray(new JsonObject { ["T"] = at, ["s"] = m.Symbol, ["S"] = side,
            ["v"] = Text(size), ["p"] = Text(price), ["L"] = direction, ["i"] = id, ["BT"] = false }) }.ToJsonString(), s => s.Topics.Contains(topic) && s.Path.StartsWith("/v5/public/"));
        Push(new JsonObject { ["e"] = "trade", ["E"] = Now(), ["T"] = at, ["s"] = m.Symbol, ["t"] = m.Trades.Count, ["p"] = Text(price), ["q"] = Text(size), ["m"] = side == "Sell" }.ToJsonString(), s => s.Path == binance);
        foreach (var account in Accounts.Values)
        {
            foreach (var order in account.Orders.Where(o => Open(o) && (string)o["symbol"] == m.Symbol && (string)o["orderType"] == "Limit"
                && ((string)o["side"] == "Buy" ? price <= Number(o["price"]) : price >= Number(o["price"]))).ToList())
            {
                account.Available += Reserve(account, order);
                Fill(account, order, Number(order["price"]), false);
            }
            foreach (var position in account.Positions.Values.Where(p => (string)p["symbol"] == m.Symbol).ToList())
            {
                bool isLong = (string)position["side"] == "Buy";
                decimal stop = Price(position["stopLoss"]), take = Price(position["takeProfit"]), average = Number(position["avgPrice"]);
                // The liquidation price here comes from the entry price and the leverage alone,
                // and it is tested against each printed trade price. Bybit also takes maintenance
                // margin into account and triggers liquidation by the mark price.
                decimal liquidation = average * (isLong ? 1 - 1 / account.Leverage : 1 + 1 / account.Leverage);
                string reason = isLong ? (price <= liquidation ? "Liquidation" : stop > 0 && price <= stop ? "StopLoss" : take > 0 && price >= take ? "TakeProfit" : null)
                    : (price >= liquidation ? "Liquidation" : stop > 0 && price >= stop ? "StopLoss" : take > 0 && price <= take ? "TakeProfit" : null);
                if (reason == null) continue;
                var close = Order(m, new JsonObject { ["orderLinkId"] = "", ["symbol"] = m.Symbol, ["side"] = isLong ? "Sell" : "Buy", ["orderType"] = "Market", ["qty"] = (string)position["size"],
                    ["timeInForce"] = "IOC", ["positionIdx"] = (int)position["positionIdx"], ["reduceOnly"] = true });
                close["stopOrderType"] = reason == "Liquidation" ? "" : reason;
                account.Orders.Add(close);
                Fill(account, close, price, false);
                if (reason == "Liquidation")
                    Push(new JsonObject { ["topic"] = "allLiquidation." + m.Symbol, ["type"] = "snapshot", ["ts"] = Now(), ["data"] = new JsonArray(new JsonObject { ["T"] = Now(), ["s"] = m.Symbol,
                        ["S"] = isLong ? "Buy" : "Sell", ["v"] = (string)close["qty"], ["p"] = Text(price) }) }.ToJsonString(), s => s.Topics.Contains("allLiquidation." + m.Symbol));
            }
        }
    }

    static long Time(JsonObject trade) => long.Parse((string)trade["time"], CultureInfo.InvariantCulture);
    static decimal Price(JsonNode node) => string.IsNullOrEmpty(node?.ToString()) ? 0m : Number(node);

    /// <summary>Rows of the symbol whose time field lies in the request's startTime..endTime.</summary>
    static IEnumerable<JsonObject> Window(VenueRequest request, IEnumerable<JsonObject> rows, string field) => rows.Where(r => (request.Param("symbol") == null || (string)r["symbol"] == request.Param("symbol"))
        && long.Parse(r[field].ToString()) >= long.Parse(request.Param("startTime") ?? "0") && long.Parse(r[field].ToString()) <= long.Parse(request.Param("endTime") ?? long.MaxValue.ToString())).Reverse();

    IEnumerable<JsonObject> PositionRows(Account account, string symbol) => (account.Mode == 0 ? new[] { 0 } : new[] { 1, 2 }).Select(idx => account.Positions.TryGetValue(Leg(symbol, idx), out var open) ? Valued(account, open)
        : new JsonObject { ["symbol"] = symbol, ["positionIdx"] = idx, ["side"] = "", ["size"] = "0", ["avgPrice"] = "0", ["leverage"] = Text(account.Leverage), ["stopLoss"] = "", ["takeProfit"] = "",
            ["unrealisedPnl"] = "0", ["positionValue"] = "0", ["markPrice"] = Markets.TryGetValue(symbol, out var m) ? Text(m.Last) : "0", ["liqPrice"] = "",
            ["updatedTime"] = account.Changed.GetValueOrDefault(Leg(symbol, idx), Now()).ToString() });

    /// <summary>
    /// The untriggered StopLoss/TakeProfit child orders of the positions' set slots, each closing the
    /// whole leg at its trigger; a child keeps its id and creation time while its slot stays set. A
    /// new child is pushed on the order stream; one whose slot was cleared or whose position closed
    /// ends Deactivated, is pushed, and stays among the account's orders.
    /// </summary>
    List<JsonObject> ChildOrders(Account account)
    {
        var live = new Dictionary<string, JsonObject>();
        foreach (var (leg, position) in account.Positions)
            foreach (var (slot, type) in new[] { ("stopLoss", "StopLoss"), ("takeProfit", "TakeProfit") })
            {
                if ((string)position[slot] is not { Length: > 0 } trigger) continue;
                bool known = account.Children.TryGetValue(leg + ":" + slot, out var child);
                live[leg + ":" + slot] = child ??= new JsonObject { ["orderId"] = Guid.NewGuid().ToString(), ["orderLinkId"] = "",
                    ["symbol"] = (string)position["symbol"], ["side"] = (string)position["side"] == "Buy" ? "Sell" : "Buy", ["orderType"] = "Market", ["price"] = "0", ["cumExecQty"] = "0", ["avgPrice"] = "0",
                    ["timeInForce"] = "IOC", ["positionIdx"] = (int)position["positionIdx"], ["reduceOnly"] = true, ["closeOnTrigger"] = true, ["orderStatus"] = "Untriggered", ["stopOrderType"] = type,
                    ["createdTime"] = Now().ToString() };
                child["qty"] = (string)position["size"]; child["leavesQty"] = (string)position["size"]; child["triggerPrice"] = trigger; child["updatedTime"] = Now().ToString();
                if (!known) Push(account, "order", child);
            }
        foreach (var ended in account.Children.Where(c => !live.ContainsKey(c.Key)).Select(c => c.Value))
        {
            ended["orderStatus"] = "Deactivated"; ended["leavesQty"] = "0"; ended["updatedTime"] = Now().ToString();
            account.Orders.Add(ended); Push(account, "order", ended);
        }
        account.Children.Clear();
        foreach (var pair in live) account.Children.Add(pair.Key, pair.Value);
        return live.Values.ToList();
    }

    /// <summary>The position with its mark, value and unrealised PnL at the last price.</summary>
    JsonObject Valued(Account account, JsonObject position)
    {
        if (!Markets.TryGetValue((string)position["symbol"], out var m)) return position;
        decimal size = Number(position["size"]), average = Number(position["avgPrice"]), sign = (string)position["side"] == "Buy" ? 1 : -1;
        position["markPrice"] = Text(m.Last); position["positionValue"] = Text(size * average);
        position["unrealisedPnl"] = Text((m.Last - average) * size * sign);
        position["liqPrice"] = Text(Math.Round(average * (1 - sign / account.Leverage), 8));
        return position;
    }

    JsonObject Wallet(Account account)
    {
        decimal margin = account.Positions.Values.Sum(p => Number(p["size"]) * Number(p["avgPrice"])) / account.Leverage, ordered = account.Orders.Where(Open).Sum(o => Reserve(account, o));
        decimal unrealised = account.Positions.Values.Sum(p => Number(Valued(account, p)["unrealisedPnl"])), wallet = account.Available + margin + ordered;
        return new JsonObject { ["accountType"] = "UNIFIED", ["totalAvailableBalance"] = Text(account.Available), ["totalWalletBalance"] = Text(wallet), ["totalEquity"] = Text(wallet + unrealised),
            ["totalMarginBalance"] = Text(wallet + unrealised), ["totalInitialMargin"] = Text(margin + ordered),
            ["coin"] = new JsonArray(new JsonObject { ["coin"] = "USDT", ["walletBalance"] = Text(wallet), ["equity"] = Text(wallet + unrealised), ["availableToWithdraw"] = Text(account.Available),
                ["unrealisedPnl"] = Text(unrealised), ["totalPositionIM"] = Text(margin), ["totalOrderIM"] = Text(ordered), ["locked"] = "0", ["usdValue"] = Text(wallet + unrealised) }) };
    }

    static decimal Reserve(Account account, JsonObject order) => Flag(order["reduceOnly"]) ? 0m : Number(order["leavesQty"]) * Number(order["price"]) / account.Leverage;

    static JsonObject Order(Market m, JsonObject body)
    {
        decimal quantity = Number(body["qty"]); bool market = (string)body["orderType"] == "Market";
        return new JsonObject { ["orderId"] = Guid.NewGuid().ToString(), ["orderLinkId"] = (string)body["orderLinkId"] ?? "", ["symbol"] = m.Symbol, ["side"] = (string)body["side"],
            ["orderType"] = (string)body["orderType"], ["price"] = market ? Text(m.Last) : (string)body["price"], ["qty"] = Text(quantity), ["leavesQty"] = Text(quantity), ["cumExecQty"] = "0", ["avgPrice"] = "0",
            ["timeInForce"] = (string)body["timeInForce"] ?? (market ? "IOC" : "GTC"), ["positionIdx"] = Int(body["positionIdx"]), ["reduceOnly"] = Flag(body["reduceOnly"]), ["closeOnTrigger"] = Flag(body["closeOnTrigger"]), ["orderStatus"] = "New",
            ["stopLoss"] = (string)body["stopLoss"] ?? "", ["takeProfit"] = (string)body["takeProfit"] ?? "", ["stopOrderType"] = "", ["createdTime"] = Now().ToString(), ["updatedTime"] = Now().ToString() };
    }

    (int, string) Create(Account account, JsonObject body)
    {
        // An order's qty and price are not checked against qtyStep, minOrderQty, maxMktOrderQty,
        // tickSize or minNotionalValue from the instruments listing. Bybit rejects orders that
        // break these filters.
        if (!Markets.TryGetValue((string)body["symbol"] ?? "", out var m)) return (200, Envelope(10001, "params error: symbol invalid", null));
        var order = Order(m, body);
        bool market = (string)order["orderType"] == "Market";
        if ((string)order["orderLinkId"] != "" && account.Orders.Any(o => (string)o["orderLinkId"] == (string)order["orderLinkId"])) return (200, Envelope(110072, "OrderLinkedID is duplicate", null));
        // A reduce-only market order of qty 0 closes the whole position leg.
        if (market && Flag(order["reduceOnly"]) && Number(order["qty"]) == 0 && account.Positions.TryGetValue(Leg(m.Symbol, (int)order["positionIdx"]), out var open)) { order["qty"] = (string)open["size"]; order["leavesQty"] = (string)open["size"]; }
        if (Reserve(account, order) > account.Available) return (200, Envelope(110007, "ab not enough for new order", null));
        account.Orders.Add(order);
        if (market) { Fill(account, order, m.Last, true); Print(m, m.Last, Number(order["qty"]), (string)order["side"], Now()); }
        else { account.Available -= Reserve(account, order); Push(account, "order", order); }
        return (200, Envelope(0, "OK", new JsonObject { ["orderId"] = (string)order["orderId"], ["orderLinkId"] = (string)order["orderLinkId"] }));
    }

    /// <summary>Fills the whole order at a price: opens or grows the position, or closes it and books the PnL.</summary>
    void Fill(Account account, JsonObject order, decimal price, bool taker)
    {
        // The whole order fills in one execution, and execFee, openFee and closeFee are always
        // zero. When an opposite-side order is larger than the position, only the position's size
        // is closed; the remainder opens nothing, even though the order is marked Filled for its
        // full qty. Bybit can fill an order in parts, charges trading fees, and in one-way mode
        // turns such an excess into a position on the other side.
        decimal quantity = Number(order["qty"]); int idx = (int)order["positionIdx"]; string symbol = (string)order["symbol"], leg = Leg(symbol, idx);
        account.Positions.TryGetValue(leg, out var position);
        decimal size = position == null ? 0m : Number(position["size"]), closed = 0m, pnl = 0m;
        bool closing = position != null && (string)position["side"] != (string)order["side"];
        if (closing)
        {
            closed = Math.Min(size, quantity);
            pnl = (price - Number(position["avgPrice"])) * closed * ((string)position["side"] == "Buy" ? 1 : -1);
            account.Available += pnl + closed * Number(position["avgPrice"]) / account.Leverage;
            account.ClosedPnl.Add(new JsonObject { ["symbol"] = symbol, ["orderId"] = (string)order["orderId"], ["side"] = (string)order["side"], ["qty"] = Text(closed), ["closedSize"] = Text(closed),
                ["avgEntryPrice"] = position["avgPrice"].ToString(), ["avgExitPrice"] = Text(price), ["closedPnl"] = Text(pnl), ["orderType"] = (string)order["orderType"], ["execType"] = "Trade",
                ["cumEntryValue"] = Text(closed * Number(position["avgPrice"])), ["cumExitValue"] = Text(closed * price), ["openFee"] = "0", ["closeFee"] = "0",
                ["createdTime"] = (string)order["createdTime"], ["updatedTime"] = Now().ToString(), ["leverage"] = Text(account.Leverage) });
            if (size == closed) account.Positions.Remove(leg); else position["size"] = Text(size - closed);
        }
        else if (!Flag(order["reduceOnly"]))
        {
            account.Available -= quantity * price / account.Leverage;
            account.Positions[leg] = position = new JsonObject { ["symbol"] = symbol, ["positionIdx"] = idx, ["side"] = (string)order["side"], ["size"] = Text(size + quantity),
                ["avgPrice"] = Text(position == null ? price : (size * Number(position["avgPrice"]) + quantity * price) / (size + quantity)), ["leverage"] = Text(account.Leverage),
                ["stopLoss"] = (string)order["stopLoss"] is { Length: > 0 } stop ? stop : position?["stopLoss"]?.ToString() ?? "",
                ["takeProfit"] = (string)order["takeProfit"] is { Length: > 0 } take ? take : position?["takeProfit"]?.ToString() ?? "", ["unrealisedPnl"] = "0" };
        }
        account.Changed[leg] = Now();
        if (account.Positions.TryGetValue(leg, out var moved)) moved["updatedTime"] = Now().ToString();
        order["orderStatus"] = "Filled"; order["cumExecQty"] = Text(quantity); order["leavesQty"] = "0"; order["avgPrice"] = Text(price); order["updatedTime"] = Now().ToString();
        var execution = new JsonObject { ["execId"] = Guid.NewGuid().ToString(), ["orderId"] = (string)order["orderId"], ["orderLinkId"] = (string)order["orderLinkId"], ["symbol"] = symbol,
            ["side"] = (string)order["side"], ["orderType"] = (string)order["orderType"], ["execType"] = "Trade", ["execQty"] = Text(quantity), ["execPrice"] = Text(price), ["orderQty"] = Text(quantity),
            ["leavesQty"] = "0", ["closedSize"] = Text(closed), ["execFee"] = "0", ["feeCurrency"] = "USDT", ["execTime"] = Now().ToString(), ["seq"] = account.Executions.Count + 1, ["isMaker"] = !taker };
        account.Executions.Add(execution);
        Push(account, "order", order);
        Push(account, "execution", execution);
        Push(account, "position", account.Positions.TryGetValue(leg, out var now) ? Valued(account, now) : PositionRows(account, symbol).First(r => (int)r["positionIdx"] == idx));
        Push(account, "wallet", Wallet(account));
        ChildOrders(account);
    }

    /// <summary>
    /// A private event, to the account's signed-in streams subscribed to its topic. Order, execution
    /// and position rows carry their category, and a position row its average entry under entryPrice
    /// (the REST position list names it avgPrice).
    /// </summary>
    void Push(Account account, string topic, JsonObject row)
    {
        var data = row.DeepClone().AsObject();
        if (topic != "wallet") data["category"] = "linear";
        if (topic == "position") { data["entryPrice"] = data["avgPrice"]?.DeepClone(); data.Remove("avgPrice"); }
        Push(new JsonObject { ["topic"] = topic, ["id"] = Guid.NewGuid().ToString(), ["creationTime"] = Now(), ["data"] = new JsonArray(data) }.ToJsonString(),
            s => s.Key == account.Key && s.Topics.Contains(topic));
    }

    protected override string Receive(VenueSocket socket, string message)
    {
        var request = JsonNode.Parse(message).AsObject(); string op = (string)request["op"];
        var args = request["args"] as JsonArray ?? new JsonArray();
        if (op == "auth")
        {
            bool valid = Accounts.TryGetValue((string)args[0] ?? "", out var account) && (long)args[1] > Now() && (string)args[2] == Hmac(account.Secret, "GET/realtime" + (long)args[1]);
            if (valid) socket.Key = account.Key;
            return new JsonObject { ["op"] = "auth", ["success"] = valid, ["ret_msg"] = valid ? "" : "Invalid sign", ["req_id"] = (string)request["req_id"] }.ToJsonString();
        }
        if (op == "subscribe" && socket.Path.StartsWith("/v5/private") && socket.Key == null)
            return new JsonObject { ["op"] = op, ["success"] = false, ["ret_msg"] = "Request not authorized", ["req_id"] = (string)request["req_id"] }.ToJsonString();
        foreach (string topic in args.Select(a => (string)a))
            if (op == "subscribe") socket.Topics.Add(topic); else if (op == "unsubscribe") socket.Topics.Remove(topic);
        if (op == "subscribe")
            foreach (var market in Markets.Values.Where(m => args.Any(a => (string)a == "orderbook.50." + m.Symbol))) Book(market);
        return new JsonObject { ["op"] = op == "ping" ? "pong" : op, ["success"] = true, ["ret_msg"] = op == "ping" ? "pong" : "", ["req_id"] = (string)request["req_id"] }.ToJsonString();
    }
}
