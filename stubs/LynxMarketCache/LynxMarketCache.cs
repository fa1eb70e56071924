/*
 * Stand-in for the market cache service, which cannot be had here: the local Go cache the terminal
 * starts on 127.0.0.1:4191 (and the pipeline benchmark's cache on 4197 with its load generator on 4196).
 * An HttpListener on 127.0.0.1 that follows the exchange's public feed through the standard Bybit v5
 * protocol (WebSocket publicTrade / orderbook / allLiquidation topics; REST recent-trade to repair what
 * it missed) and Binance's trade stream (/ws/<symbol>@trade) for the reference price. It keeps what it
 * receives in memory (trades, order books, liquidations, reference prices) and answers the terminal's
 * endpoints from that alone, in the JSON and binary layouts the terminal's decoders read: health,
 * universe, snapshots, history windows and aggregates, repair, top-active symbol, order book and
 * liquidation binaries, the /ws/trades binary stream and the version 2 /ws/v2/trades stream.
 * With --generator-port it also serves the benchmark's load generator: /start?rate=&seconds= makes it
 * publish synthetic LOADUSDT trades, kept and streamed like the exchange's.
 *   dotnet run --project stubs/LynxMarketCache -- --port 4191 --exchange http://127.0.0.1:<exchange port>
 *     [--binance <url, default the exchange's>] [--bingx <BingX market stream url>] [--symbols BTCUSDT,ETHUSDT] [--generator-port 4196]
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Lynx.Stubs;

public sealed partial class LynxMarketCache : IDisposable
{
    public sealed class Trade(long timeMs, long receiveMs, double price, double size, bool buy, string id)
    {
        public readonly long TimeMs = timeMs, ReceiveMs = receiveMs;
        public readonly double Price = price, Size = size;
        public readonly bool Buy = buy;
        public readonly string Id = id;
        public ulong Seq;
    }

    private sealed class Market
    {
        public readonly List<Trade> ByTime = [], Arrived = [];
        /// <summary>How many of the earliest arrived trades were let go to keep memory bounded; Arrived[i] has sequence Dropped + i + 1.</summary>
        public ulong Dropped;
        public readonly HashSet<string> Ids = [];
        public readonly SortedDictionary<double, double> Bids = [], Asks = [];
        public long BookMs, BookExchangeMs, BookUpdateId, BookSequence;
        public readonly List<(ulong Seq, long TimeMs, double Price, double Size, bool Buy)> Liquidations = [];
        public readonly List<Channel<byte[]>> Live = [];
        public readonly List<(Channel<byte[]> Out, string Exchange)> Stream = [];
        public (double Price, long ExchangeMs, long ReceiveMs) Reference;
    }

    /// <summary>Trades kept per market; beyond it the earliest arrived tenth is let go.</summary>
    private const int MaxTradesPerMarket = 300000;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private static readonly Comparison<Trade> ByTimeOrder = (a, b) => a.TimeMs != b.TimeMs ? a.TimeMs.CompareTo(b.TimeMs) : string.CompareOrdinal(a.Id, b.Id);
    private readonly object gate = new();
    private readonly Dictionary<string, Market> markets = [];
    private readonly List<WebSocket> sockets = [];
    private readonly HashSet<string> binanceFollowed = [];
    private readonly byte[] instance = Guid.NewGuid().ToByteArray();
    private readonly string? exchange, binance, bingx;
    private readonly int generatorPort;
    private readonly long startedMs = Now;
    private readonly SemaphoreSlim exchangeSend = new(1, 1);
    private HttpListener? listener, generator;
    private CancellationTokenSource? life;
    private ClientWebSocket? exchangeSocket, bingxSocket;
    private long accepted, fanoutDrops, validationDrops, timeRegressions, messages, parseErrors;
    public string Url { get; }
    /// <summary>Where each request is written as it arrives (Main: standard output).</summary>
    public TextWriter? Log { get; set; }

    public LynxMarketCache(int port, string? exchangeUrl, IEnumerable<string>? symbols = null, int generatorPort = 0, string? binanceUrl = null, string? bingxUrl = null)
    {
        bingx = string.IsNullOrWhiteSpace(bingxUrl) ? null : bingxUrl.Trim();
        Url = $"http://127.0.0.1:{port}";
        exchange = string.IsNullOrWhiteSpace(exchangeUrl) ? null : exchangeUrl.Trim().TrimEnd('/');
        binance = string.IsNullOrWhiteSpace(binanceUrl) ? exchange : binanceUrl.Trim().TrimEnd('/');
        this.generatorPort = generatorPort;
        foreach (string symbol in symbols ?? []) MarketOf("BYBIT", symbol);
    }

    /// <summary>
    /// Also takes the arguments the terminal starts the real service with (--bybit --addr 127.0.0.1:PORT
    /// --symbol-list A,B), following then the exchange LYNX_BYBIT_API_URL names.
    /// </summary>
    public static void Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var symbols = (Option("--symbols") ?? Option("--symbol-list") ?? "BTCUSDT,ETHUSDT,SOLUSDT,DOGEUSDT,LINKUSDT").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        int generatorPort = int.Parse(Option("--generator-port") ?? "0", CultureInfo.InvariantCulture);
        string? exchangeUrl = Option("--exchange") ?? Environment.GetEnvironmentVariable("LYNX_BYBIT_API_URL");
        string port = Option("--port") ?? Option("--addr")?.Split(':')[^1] ?? "4191";
        using var cache = new LynxMarketCache(int.Parse(port, CultureInfo.InvariantCulture), exchangeUrl,
            exchangeUrl == null ? [] : symbols, generatorPort, Option("--binance"), Option("--bingx"));
        cache.Log = Console.Out;
        cache.Start();
        Console.WriteLine($"Lynx market cache stand-in on {cache.Url}, following {cache.exchange ?? "no exchange"}" +
            (generatorPort > 0 ? $", load generator on http://127.0.0.1:{generatorPort}/start" : "") + ". Ctrl+C ends it.");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        life = new CancellationTokenSource();
        listener = Listen(Url, Serve);
        if (generatorPort > 0) generator = Listen($"http://127.0.0.1:{generatorPort}", ServeGenerator);
        if (exchange != null) _ = FollowExchange(life.Token);
        if (bingx != null) _ = FollowBingX(life.Token);
        lock (gate) foreach (string key in markets.Keys) FollowBinance(key[(key.IndexOf(':') + 1)..]);
    }

    public void Stop()
    {
        life?.Cancel();
        listener?.Close(); generator?.Close(); listener = generator = null;
        lock (gate)
        {
            foreach (var market in markets.Values) { foreach (var c in market.Live) c.Writer.TryComplete(); foreach (var s in market.Stream) s.Out.Writer.TryComplete(); }
            foreach (var socket in sockets) socket.Abort();
        }
    }

    public void Dispose() => Stop();

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static HttpListener Listen(string url, Func<HttpListenerContext, Task> serve)
    {
        var server = new HttpListener();
        server.Prefixes.Add(url + "/");
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                HttpListenerContext context;
                try { context = await server.GetContextAsync(); } catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
                _ = Task.Run(() => serve(context));
            }
        });
        return server;
    }

    /// <summary>The market of a venue's symbol, created on first use; a new Bybit symbol is followed on the exchange.</summary>
    private Market MarketOf(string venue, string symbol)
    {
        string key = venue + ":" + symbol;
        Market? known;
        lock (gate)
        {
            if (markets.TryGetValue(key, out known)) return known;
            markets[key] = known = new Market();
        }
        if (venue == "BYBIT" && life != null && exchange != null)
        {
            _ = SubscribeAsync(exchangeSocket, symbol);
            _ = RepairAsync(symbol);
            FollowBinance(symbol);
        }
        if (venue == "BINGX") _ = SendExchange(bingxSocket, BingXSubscription(symbol));
        return known;
    }

    /// <summary>
    /// Keeps the trades a venue published (live) or a repair fetched, once each by id, in time order and
    /// in arrival order (the stream sequence); new ones go to the streams' subscribers. Returns how many were new.
    /// </summary>
    public int Record(string venue, string symbol, IEnumerable<Trade> trades, bool live)
    {
        var market = MarketOf(venue, symbol);
        var fresh = new List<Trade>();
        lock (gate)
        {
            foreach (var trade in trades)
            {
                if (trade.TimeMs <= 0 || trade.Price <= 0 || trade.Size <= 0 || string.IsNullOrEmpty(trade.Id)) { validationDrops++; continue; }
                if (!market.Ids.Add(trade.Id)) continue;
                market.Arrived.Add(trade);
                trade.Seq = market.Dropped + (ulong)market.Arrived.Count;
                int at = market.ByTime.Count;
                if (at > 0 && ByTimeOrder(market.ByTime[at - 1], trade) > 0)
                {
                    if (live) timeRegressions++;
                    at = market.ByTime.BinarySearch(trade, Comparer<Trade>.Create(ByTimeOrder));
                    if (at < 0) at = ~at;
                }
                market.ByTime.Insert(at, trade);
                fresh.Add(trade);
            }
            accepted += fresh.Count;
            if (fresh.Count == 0) return 0;
            if (market.Arrived.Count > MaxTradesPerMarket)
            {
                var gone = new HashSet<Trade>(market.Arrived.GetRange(0, MaxTradesPerMarket / 10));
                market.Arrived.RemoveRange(0, gone.Count);
                market.Dropped += (ulong)gone.Count;
                market.ByTime.RemoveAll(gone.Contains);
                foreach (var trade in gone) market.Ids.Remove(trade.Id);
            }
            if (live) foreach (var subscriber in market.Live) Deliver(subscriber, TradeFrame(1, symbol, fresh));
            foreach (var (output, exchangeName) in market.Stream)
                foreach (var trade in fresh) Deliver(output, StreamFrame(1, instance, 1, exchangeName, symbol, trade.Seq - 1, [trade], 0));
        }
        return fresh.Count;
    }

    private void Deliver(Channel<byte[]> output, byte[] frame) { if (!output.Writer.TryWrite(frame)) fanoutDrops++; }

    /// <summary>An order book message: a snapshot replaces both sides; in a delta a size of 0 removes the level. The exchange time, update id and sequence of the last one are kept.</summary>
    public void Book(string symbol, bool snapshot, IEnumerable<(double Price, double Size)> bids, IEnumerable<(double Price, double Size)> asks, long exchangeMs, long updateId, long sequence)
    {
        var market = MarketOf("BYBIT", symbol);
        lock (gate)
        {
            if (snapshot) { market.Bids.Clear(); market.Asks.Clear(); }
            foreach (var (side, levels) in new[] { (market.Bids, bids), (market.Asks, asks) })
                foreach (var (price, size) in levels) { if (size > 0) side[price] = size; else side.Remove(price); }
            market.BookMs = Now;
            (market.BookExchangeMs, market.BookUpdateId, market.BookSequence) = (exchangeMs, updateId, sequence);
        }
    }

    public void Liquidation(string symbol, long timeMs, double price, double size, bool buy)
    {
        var market = MarketOf("BYBIT", symbol);
        lock (gate) market.Liquidations.Add(((ulong)market.Liquidations.Count + 1, timeMs, price, size, buy));
    }

    public void Reference(string symbol, double price, long exchangeMs)
    {
        var market = MarketOf("BYBIT", symbol);
        lock (gate) market.Reference = (price, exchangeMs, Now);
    }

    // ---- the exchange side: Bybit v5 public protocol and Binance's trade stream ----

    private static string SocketOrigin(string origin) => origin.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" + origin[8..]
        : origin.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? "ws://" + origin[7..] : origin;

    private async Task FollowExchange(CancellationToken token)
    {
        var uri = new Uri(SocketOrigin(exchange!) + "/v5/public/linear");
        while (!token.IsCancellationRequested)
        {
            using var socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(uri, token);
                exchangeSocket = socket;
                string[] symbols;
                lock (gate) symbols = markets.Keys.Where(k => k.StartsWith("BYBIT:", StringComparison.Ordinal)).Select(k => k[6..]).ToArray();
                foreach (string symbol in symbols) { await SubscribeAsync(socket, symbol); _ = RepairAsync(symbol); }
                _ = PingAsync(socket, token);
                await ReadMessages(socket, OnExchangeMessage, token);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
            exchangeSocket = null;
            try { await Task.Delay(1000, token); } catch (OperationCanceledException) { }
        }
    }

    private async Task ReadMessages(WebSocket socket, Action<byte[]> handle, CancellationToken token)
    {
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, token);
            if (result.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            Interlocked.Increment(ref messages);
            try { handle(message.ToArray()); }
            catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { Interlocked.Increment(ref parseErrors); }
            message.SetLength(0);
        }
    }

    private Task SendExchange(ClientWebSocket? socket, string text) => socket == null || socket.State != WebSocketState.Open ? Task.CompletedTask : SendLocked(socket, text);

    private async Task SendLocked(ClientWebSocket socket, string text)
    {
        await exchangeSend.WaitAsync();
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        finally { exchangeSend.Release(); }
    }

    private async Task SubscribeAsync(ClientWebSocket? socket, string symbol)
    {
        foreach (string topic in new[] { "publicTrade.", "orderbook.50.", "allLiquidation." })
            await SendExchange(socket, "{\"op\":\"subscribe\",\"args\":[\"" + topic + symbol + "\"]}");
    }

    private async Task PingAsync(ClientWebSocket socket, CancellationToken token)
    {
        try { while (socket.State == WebSocketState.Open) { await Task.Delay(20000, token); await SendExchange(socket, "{\"op\":\"ping\"}"); } }
        catch (OperationCanceledException) { }
    }

    private static string Text(JsonElement item, string key) => item.TryGetProperty(key, out var value) ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText() : "";
    private static double Number(JsonElement item, string key) => double.TryParse(Text(item, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
    private static long Millis(JsonElement item, string key) => long.TryParse(Text(item, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

    private void OnExchangeMessage(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        string topic = Text(root, "topic");
        if (topic.Length == 0) return;
        string symbol = topic[(topic.LastIndexOf('.') + 1)..];
        var data = root.GetProperty("data");
        long now = Now;
        if (topic.StartsWith("publicTrade.", StringComparison.Ordinal))
            Record("BYBIT", symbol, data.EnumerateArray().Select(t => new Trade(Millis(t, "T"), now, Number(t, "p"), Number(t, "v"), Text(t, "S") == "Buy", Text(t, "i"))).ToList(), true);
        else if (topic.StartsWith("orderbook.", StringComparison.Ordinal))
        {
            IEnumerable<(double, double)> Levels(string side) => data.GetProperty(side).EnumerateArray()
                .Select(l => (double.Parse(l[0].GetString()!, CultureInfo.InvariantCulture), double.Parse(l[1].GetString()!, CultureInfo.InvariantCulture))).ToList();
            Book(symbol, Text(root, "type") == "snapshot", Levels("b"), Levels("a"), Millis(root, "cts") > 0 ? Millis(root, "cts") : Millis(root, "ts"), Millis(data, "u"), Millis(data, "seq"));
        }
        else if (topic.StartsWith("allLiquidation.", StringComparison.Ordinal) || topic.StartsWith("liquidation.", StringComparison.Ordinal))
            foreach (var item in data.ValueKind == JsonValueKind.Array ? data.EnumerateArray().ToList() : [data])
                Liquidation(symbol, Millis(item, "T") > 0 ? Millis(item, "T") : Millis(item, "updatedTime"), Number(item, "p") > 0 ? Number(item, "p") : Number(item, "price"),
                    Number(item, "v") > 0 ? Number(item, "v") : Number(item, "size"), (Text(item, "S") is var s && s.Length > 0 ? s : Text(item, "side")) == "Buy");
    }

    /// <summary>Fetches the exchange's recent trades of a symbol and keeps those it missed; returns how many.</summary>
    public async Task<int> RepairAsync(string symbol)
    {
        if (exchange == null) return 0;
        string json = await Http.GetStringAsync(exchange + "/v5/market/recent-trade?category=linear&symbol=" + Uri.EscapeDataString(symbol) + "&limit=1000");
        using var document = JsonDocument.Parse(json);
        long now = Now;
        var trades = document.RootElement.GetProperty("result").GetProperty("list").EnumerateArray()
            .Select(t => new Trade(Millis(t, "time"), now, Number(t, "price"), Number(t, "size"), Text(t, "side") == "Buy", Text(t, "execId"))).ToList();
        return Record("BYBIT", symbol, trades, false);
    }

    private void FollowBinance(string symbol)
    {
        if (binance == null || life == null) return;
        lock (gate) if (!binanceFollowed.Add(symbol)) return;
        var token = life.Token;
        _ = Task.Run(async () =>
        {
            var uri = new Uri(SocketOrigin(binance) + "/ws/" + symbol.ToLowerInvariant() + "@trade");
            while (!token.IsCancellationRequested)
            {
                using var socket = new ClientWebSocket();
                try
                {
                    await socket.ConnectAsync(uri, token);
                    await ReadMessages(socket, bytes =>
                    {
                        using var document = JsonDocument.Parse(bytes);
                        var trade = document.RootElement;
                        if (Text(trade, "e") == "trade") Reference(Text(trade, "s").ToUpperInvariant(), Number(trade, "p"), Millis(trade, "T"));
                    }, token);
                }
                catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
                try { await Task.Delay(1000, token); } catch (OperationCanceledException) { }
            }
        });
    }

    private static string BingXSubscription(string symbol) => "{\"id\":\"" + Guid.NewGuid().ToString("N") + "\",\"reqType\":\"sub\",\"dataType\":\"" + symbol + "@trade\"}";

    /// <summary>
    /// The BingX public market stream (gzip or plain text frames, "Ping" answered "Pong"): the trades of
    /// every BingX instrument the archive holds. Stream rows carry no trade id, so each gets one from its
    /// time and the order it arrived in.
    /// </summary>
    private async Task FollowBingX(CancellationToken token)
    {
        long received = 0;
        while (!token.IsCancellationRequested)
        {
            using var socket = new ClientWebSocket();
            try
            {
                await socket.ConnectAsync(new Uri(bingx!), token);
                bingxSocket = socket;
                string[] symbols;
                lock (gate) symbols = markets.Keys.Where(k => k.StartsWith("BINGX:", StringComparison.Ordinal)).Select(k => k[6..]).ToArray();
                foreach (string symbol in symbols) await SendExchange(socket, BingXSubscription(symbol));
                await ReadMessages(socket, bytes =>
                {
                    if (bytes.Length > 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
                        using (var unpacked = new MemoryStream()) { using (var zip = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress)) zip.CopyTo(unpacked); bytes = unpacked.ToArray(); }
                    if (Encoding.UTF8.GetString(bytes) == "Ping") { _ = SendExchange(socket, "Pong"); return; }
                    using var document = JsonDocument.Parse(bytes);
                    string channel = Text(document.RootElement, "dataType");
                    if (!channel.EndsWith("@trade", StringComparison.Ordinal)) return;
                    string symbol = channel[..^6];
                    long now = Now;
                    Record("BINGX", symbol, document.RootElement.GetProperty("data").EnumerateArray().Select(t => new Trade(Millis(t, "T"), now, Number(t, "p"), Number(t, "q"),
                        Text(t, "m") == "false", "ws-" + Millis(t, "T").ToString(CultureInfo.InvariantCulture) + "-" + Interlocked.Increment(ref received).ToString(CultureInfo.InvariantCulture))).ToList(), true);
                }, token);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException) { }
            bingxSocket = null;
            try { await Task.Delay(1000, token); } catch (OperationCanceledException) { }
        }
    }

    // ---- the benchmark's load generator ----

    private async Task ServeGenerator(HttpListenerContext context)
    {
        var query = context.Request.QueryString;
        if (context.Request.Url!.AbsolutePath != "/start" || !int.TryParse(query["rate"], out int rate) || !int.TryParse(query["seconds"], out int seconds) || rate <= 0 || seconds <= 0)
        {
            await Reply(context, 404, Encoding.UTF8.GetBytes("{\"error\":\"not_found\"}"), "application/json");
            return;
        }
        _ = Task.Run(async () =>
        {
            var random = new Random();
            double price = 100, due = 0;
            long id = 0, until = Now + seconds * 1000L;
            for (long start = Now; Now < until && life?.IsCancellationRequested == false; await Task.Delay(10))
            {
                long now = Now;
                due = rate * (now - start) / 1000.0 - id;
                var batch = new List<Trade>();
                for (; batch.Count < (int)due; id++)
                {
                    price = Math.Max(1, price * (1 + (random.NextDouble() - 0.5) * 0.0004));
                    batch.Add(new Trade(now, now, Math.Round(price, 4), Math.Round(0.01 + random.NextDouble() * 2, 3), random.Next(2) == 0, "gen-" + id.ToString(CultureInfo.InvariantCulture)));
                }
                if (batch.Count > 0) Record("BYBIT", "LOADUSDT", batch, true);
            }
        });
        await Reply(context, 200, Encoding.UTF8.GetBytes("{\"started\":true,\"symbol\":\"LOADUSDT\"}"), "application/json");
    }

    private static async Task Reply(HttpListenerContext context, int status, byte[] body, string type, bool gzip = false)
    {
        try
        {
            if (gzip)
            {
                using var packed = new MemoryStream();
                using (var zip = new GZipStream(packed, CompressionLevel.Fastest, true)) zip.Write(body);
                body = packed.ToArray();
                context.Response.AddHeader("Content-Encoding", "gzip");
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or IOException) { }
    }
}
