/*
 * The market cache stand-in's endpoints: what the terminal asks for, answered from the trades, books,
 * liquidations and reference prices the stand-in keeps (see LynxMarketCache.cs).
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Lynx.Stubs;

public sealed partial class LynxMarketCache
{
    private const int StreamMaxRows = 8192, StreamMaxFrameBytes = 1 << 20;

    private async Task Serve(HttpListenerContext context)
    {
        var query = context.Request.QueryString;
        string path = context.Request.Url!.AbsolutePath, symbol = (query["symbol"] ?? "").Trim().ToUpperInvariant();
        // A stream is logged as it opens, a request once its answer is made.
        string line = DateTime.UtcNow.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + context.Request.HttpMethod + " " + context.Request.Url!.PathAndQuery;
        if (context.Request.IsWebSocketRequest) Log?.WriteLine(line);
        long Arg(string name, long fallback) => long.TryParse(query[name], NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : fallback;
        try
        {
            if (context.Request.IsWebSocketRequest && path == "/ws/trades" && symbol.Length > 0) { await ServeTrades(context, symbol); return; }
            if (context.Request.IsWebSocketRequest && path.EndsWith("/ws/v2/trades", StringComparison.Ordinal)) { await ServeStream(context); return; }
            if (path.StartsWith("/api/v3/", StringComparison.Ordinal)) { await ServeArchive(context, path); return; }
            long now = Now;
            (int status, string json) = path switch
            {
                "/api/health-fast" => (200, Health()),
                "/api/universe" => (200, Universe(now)),
                "/api/top-active-symbol" => (200, TopActive(now, (query["exclude"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))),
                _ when symbol.Length == 0 => (400, "{\"error\":\"symbol_required\"}"),
                "/api/hot-snapshot" => (200, Snapshot(symbol, now - Arg("seconds", 60) * 1000, now, (int)Arg("maxTrades", 8000), true)),
                "/api/open-fast" => (200, Snapshot(symbol, now - Arg("seconds", 60) * 1000, now, (int)Arg("maxTrades", 8000), false)),
                "/api/open-setup" => (200, Snapshot(symbol, now - Arg("rawSeconds", 60) * 1000, now, (int)Arg("maxRawTrades", 8000), false)),
                "/api/history-window" => (200, Snapshot(symbol, Arg("startMs", 0), Arg("endMs", now), (int)Arg("maxTrades", 12000), false)),
                "/api/history-aggregates" => Aggregates(symbol, Arg("startMs", 0), Arg("endMs", 0), Arg("bucketMs", 0)),
                "/api/repair-now" => (200, await RepairNow(symbol)),
                "/api/binance/reference" => (200, ReferenceOf(symbol, now)),
                "/api/orderbook-bin" or "/api/liquidations-bin" => (0, ""),
                _ => (404, "{\"error\":\"not_found\"}")
            };
            if (status != 0) { await Reply(context, status, Encoding.UTF8.GetBytes(json), "application/json", query["gzip"] == "1"); return; }
            byte[]? binary = path == "/api/orderbook-bin" ? OrderBook(symbol, (int)Arg("depth", 50)) : Liquidations(symbol, (ulong)Arg("sinceSeq", 0), (int)Arg("limit", 256));
            await Reply(context, binary == null ? 204 : 200, binary ?? [], "application/octet-stream");
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or HttpRequestException)
        {
            await Reply(context, 400, Encoding.UTF8.GetBytes("{\"error\":\"" + e.GetType().Name + "\"}"), "application/json");
        }
        finally { if (!context.Request.IsWebSocketRequest) Log?.WriteLine(line); }
    }

    private static string Json(string value) => JsonSerializer.Serialize(value);
    private static string N(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    private static string N(long value) => value.ToString(CultureInfo.InvariantCulture);

    private string Health()
    {
        lock (gate)
        {
            long minutes = 0; int withHistory = 0;
            foreach (var market in markets.Values.Where(m => m.ByTime.Count > 0)) { withHistory++; minutes += (market.ByTime[^1].TimeMs - market.ByTime[0].TimeMs) / 60000; }
            bool connected = exchangeSocket?.State == WebSocketState.Open;
            return "{\"status\":\"" + (exchange == null || connected ? "READY" : "DEGRADED") + "\",\"mode\":\"" + (exchange == null ? "generator" : "bybit") +
                "\",\"symbols\":" + markets.Count + ",\"accepted\":" + accepted + ",\"fanoutDrops\":" + fanoutDrops + ",\"validationDrops\":" + validationDrops +
                ",\"timeRegressions\":" + timeRegressions + ",\"uptimeMs\":" + (Now - startedMs) + ",\"memoryBounded\":true,\"historyMinutesTotal\":" + minutes +
                ",\"symbolsWithHistory\":" + withHistory + ",\"bybit\":{\"connected\":" + (connected ? "true" : "false") + ",\"messages\":" + messages +
                ",\"parseErrors\":" + parseErrors + "}}";
        }
    }

    /// <summary>Symbols with trades are the trade universe (TU), the others followed are watched (WU).</summary>
    private string Universe(long now)
    {
        var bySymbol = new List<string>(); var rows = new[] { new List<string>(), new List<string>() };
        lock (gate)
            foreach (var (key, market) in markets.Where(m => m.Key.StartsWith("BYBIT:", StringComparison.Ordinal)).OrderBy(m => m.Key, StringComparer.Ordinal))
            {
                string symbol = key[6..], universe = market.ByTime.Count > 0 ? "TU" : "WU";
                long gap = 0;
                for (int i = 1; i < market.ByTime.Count; i++) gap = Math.Max(gap, market.ByTime[i].TimeMs - market.ByTime[i - 1].TimeMs);
                bySymbol.Add(Json(symbol) + ":\"" + universe + "\"");
                rows[universe == "TU" ? 0 : 1].Add("{\"symbol\":" + Json(symbol) + ",\"universe\":\"" + universe + "\",\"lastTradeAgeMs\":" +
                    (market.ByTime.Count > 0 ? now - market.ByTime[^1].TimeMs : -1) + ",\"internalGapMs\":" + gap + ",\"cachedMinutes\":" +
                    N(market.ByTime.Count > 0 ? (market.ByTime[^1].TimeMs - market.ByTime[0].TimeMs) / 60000.0 : 0) + ",\"cacheStatusSource\":\"memory\"}");
            }
        return "{\"at\":" + Json(DateTimeOffset.UtcNow.ToString("O")) + ",\"bySymbol\":{" + string.Join(",", bySymbol) +
            "},\"trade\":[" + string.Join(",", rows[0]) + "],\"watch\":[" + string.Join(",", rows[1]) + "]}";
    }

    private string TopActive(long now, string[] exclude)
    {
        string best = ""; int count = 0;
        lock (gate)
            foreach (var (key, market) in markets.Where(m => m.Key.StartsWith("BYBIT:", StringComparison.Ordinal)))
            {
                int recent = market.ByTime.Count - Lower(market.ByTime, now - 30000);
                if (recent > count && !exclude.Contains(key[6..], StringComparer.OrdinalIgnoreCase)) (best, count) = (key[6..], recent);
            }
        return "{\"symbol\":" + Json(best) + ",\"tps30s\":" + N(count / 30.0) + "}";
    }

    /// <summary>Index of the first trade at or after timeMs.</summary>
    private static int Lower(List<Trade> trades, long timeMs)
    {
        int lo = 0, hi = trades.Count;
        while (lo < hi) { int mid = (lo + hi) / 2; if (trades[mid].TimeMs < timeMs) lo = mid + 1; else hi = mid; }
        return lo;
    }

    private List<Trade> Range(string symbol, long startMs, long endMs, int maxTrades)
    {
        var market = MarketOf("BYBIT", symbol);
        lock (gate)
        {
            int from = Lower(market.ByTime, startMs), to = Lower(market.ByTime, endMs + 1);
            from = Math.Max(from, to - Math.Max(0, maxTrades));
            return market.ByTime.GetRange(from, Math.Max(0, to - from));
        }
    }

    /// <summary>
    /// The trades of [startMs, endMs], the newest maxTrades: in the Go cache's layout (hot snapshot) or in
    /// the market cache's (open, setup and history windows).
    /// </summary>
    private string Snapshot(string symbol, long startMs, long endMs, int maxTrades, bool goLayout)
    {
        var text = new StringBuilder("{\"symbol\":" + Json(symbol) + ",\"startMs\":" + startMs + ",\"endMs\":" + endMs + ",\"trades\":[");
        var trades = Range(symbol, startMs, endMs, maxTrades);
        for (int i = 0; i < trades.Count; i++)
        {
            var t = trades[i];
            if (i > 0) text.Append(',');
            text.Append(goLayout
                ? "{\"ExchangeTime\":" + t.TimeMs + ",\"ReceiveTime\":" + t.ReceiveMs + ",\"Price\":" + N(t.Price) + ",\"Size\":" + N(t.Size) + ",\"Side\":" + (t.Buy ? 66 : 83) + ",\"ID\":" + Json(t.Id) + "}"
                : "{\"timeMs\":" + t.TimeMs + ",\"price\":" + N(t.Price) + ",\"size\":" + N(t.Size) + ",\"isBuy\":" + (t.Buy ? "true" : "false") + ",\"tradeId\":" + Json(t.Id) + "}");
        }
        return text.Append("]}").ToString();
    }

    /// <summary>Buckets of bucketMs from startMs, only those holding trades, each cut at endMs.</summary>
    private (int, string) Aggregates(string symbol, long startMs, long endMs, long bucketMs)
    {
        if (startMs <= 0 || endMs <= startMs || bucketMs <= 0 || bucketMs > 10000) return (400, "{\"error\":\"bad_range\"}");
        var rows = new List<string>();
        var trades = Range(symbol, startMs, endMs - 1, int.MaxValue);
        for (int i = 0; i < trades.Count;)
        {
            long start = startMs + (trades[i].TimeMs - startMs) / bucketMs * bucketMs, end = Math.Min(endMs, start + bucketMs);
            int j = i; var high = trades[i]; var low = trades[i]; double buy = 0, sell = 0;
            for (; j < trades.Count && trades[j].TimeMs < end; j++)
            {
                var t = trades[j];
                if (t.Price > high.Price) high = t;
                if (t.Price < low.Price) low = t;
                if (t.Buy) buy += t.Size; else sell += t.Size;
            }
            rows.Add("{\"startMs\":" + start + ",\"endMs\":" + end + ",\"firstMs\":" + trades[i].TimeMs + ",\"lastMs\":" + trades[j - 1].TimeMs + ",\"highMs\":" + high.TimeMs +
                ",\"lowMs\":" + low.TimeMs + ",\"count\":" + (j - i) + ",\"open\":" + N(trades[i].Price) + ",\"high\":" + N(high.Price) + ",\"low\":" + N(low.Price) +
                ",\"close\":" + N(trades[j - 1].Price) + ",\"buyVolume\":" + N(buy) + ",\"sellVolume\":" + N(sell) + ",\"partial\":" + (end - start < bucketMs ? "true" : "false") + "}");
            i = j;
        }
        return (200, "{\"schema\":1,\"symbol\":" + Json(symbol) + ",\"coverage\":\"observed-only\",\"aggregates\":[" + string.Join(",", rows) + "]}");
    }

    private async Task<string> RepairNow(string symbol)
    {
        if (exchange == null) return "{\"status\":\"no_exchange\",\"recoveredTrades\":0}";
        MarketOf("BYBIT", symbol);
        return "{\"status\":\"ok\",\"recoveredTrades\":" + await RepairAsync(symbol) + "}";
    }

    private string ReferenceOf(string symbol, long now)
    {
        var market = MarketOf("BYBIT", symbol);
        (double price, long exchangeMs, long receiveMs) reference;
        lock (gate) reference = market.Reference;
        if (reference.price <= 0) return "{\"symbol\":" + Json(symbol) + ",\"hasData\":false,\"ageMs\":0,\"serverTimeMs\":" + now + "}";
        return "{\"symbol\":" + Json(symbol) + ",\"hasData\":true,\"ageMs\":" + Math.Max(0, now - reference.receiveMs) + ",\"serverTimeMs\":" + now +
            ",\"trade\":{\"symbol\":" + Json(symbol) + ",\"price\":" + N(reference.price) + ",\"exchangeTime\":" + reference.exchangeMs + ",\"receiveTime\":" + reference.receiveMs + "}}";
    }

    /// <summary>"LOB2" version 1: symbol length at 6, receive time at 8, exchange time at 16, update id at 24, sequence at 32, bid and ask counts at 40 and 42, then the symbol and (price, size) doubles, best first.</summary>
    private byte[]? OrderBook(string symbol, int depth)
    {
        var market = MarketOf("BYBIT", symbol);
        (double, double)[] bids, asks; long bookMs, exchangeMs, updateId, sequence;
        lock (gate)
        {
            if (market.Bids.Count == 0 || market.Asks.Count == 0) return null;
            bids = market.Bids.Reverse().Take(depth).Select(l => (l.Key, l.Value)).ToArray();
            asks = market.Asks.Take(depth).Select(l => (l.Key, l.Value)).ToArray();
            (bookMs, exchangeMs, updateId, sequence) = (market.BookMs, market.BookExchangeMs, market.BookUpdateId, market.BookSequence);
        }
        byte[] name = Encoding.ASCII.GetBytes(symbol), frame = new byte[44 + name.Length + (bids.Length + asks.Length) * 16];
        "LOB2"u8.CopyTo(frame); frame[4] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(6), (ushort)name.Length);
        BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(8), bookMs);
        BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(16), exchangeMs);
        BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(24), updateId);
        BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(32), sequence);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(40), (ushort)bids.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(42), (ushort)asks.Length);
        name.CopyTo(frame, 44);
        int at = 44 + name.Length;
        foreach (var (price, size) in bids.Concat(asks)) { BinaryPrimitives.WriteDoubleLittleEndian(frame.AsSpan(at), price); BinaryPrimitives.WriteDoubleLittleEndian(frame.AsSpan(at + 8), size); at += 16; }
        return frame;
    }

    /// <summary>"LQD2" version 1: symbol length at 6, event count at 8, then the symbol and 33-byte events (sequence, time, price, size, side B/S).</summary>
    private byte[] Liquidations(string symbol, ulong sinceSeq, int limit)
    {
        var market = MarketOf("BYBIT", symbol);
        (ulong Seq, long TimeMs, double Price, double Size, bool Buy)[] events;
        lock (gate) events = market.Liquidations.Where(e => e.Seq > sinceSeq).Take(Math.Clamp(limit, 0, ushort.MaxValue)).ToArray();
        byte[] name = Encoding.ASCII.GetBytes(symbol), frame = new byte[12 + name.Length + events.Length * 33];
        "LQD2"u8.CopyTo(frame); frame[4] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(6), (ushort)name.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(8), (ushort)events.Length);
        name.CopyTo(frame, 12);
        int at = 12 + name.Length;
        foreach (var e in events)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(frame.AsSpan(at), e.Seq);
            BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(at + 8), e.TimeMs);
            BinaryPrimitives.WriteDoubleLittleEndian(frame.AsSpan(at + 16), e.Price);
            BinaryPrimitives.WriteDoubleLittleEndian(frame.AsSpan(at + 24), e.Size);
            frame[at + 32] = (byte)(e.Buy ? 'B' : 'S');
            at += 33;
        }
        return frame;
    }

    /// <summary>"LCV2" version 1 trade frame (1 delta, 2 snapshot): symbol length at 8, row count at 10, then 43-byte rows and their ids.</summary>
    private static byte[] TradeFrame(byte type, string symbol, IReadOnlyList<Trade> trades)
    {
        using var frame = new MemoryStream();
        byte[] name = Encoding.UTF8.GetBytes(symbol), header = new byte[14];
        "LCV2"u8.CopyTo(header); header[4] = 1; header[5] = type;
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(8), (ushort)name.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(10), (uint)trades.Count);
        frame.Write(header); frame.Write(name);
        var row = new byte[43];
        foreach (var t in trades)
        {
            byte[] id = Encoding.UTF8.GetBytes(t.Id);
            BinaryPrimitives.WriteInt64LittleEndian(row, t.TimeMs);
            BinaryPrimitives.WriteInt64LittleEndian(row.AsSpan(8), t.ReceiveMs);
            BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(16), t.Seq);
            BinaryPrimitives.WriteDoubleLittleEndian(row.AsSpan(24), t.Price);
            BinaryPrimitives.WriteDoubleLittleEndian(row.AsSpan(32), t.Size);
            row[40] = (byte)(t.Buy ? 'B' : 'S');
            BinaryPrimitives.WriteUInt16LittleEndian(row.AsSpan(41), (ushort)id.Length);
            frame.Write(row); frame.Write(id);
        }
        return frame.ToArray();
    }

    /// <summary>/ws/trades: a snapshot of the last minute (at most 8000 trades), then each live batch as a delta.</summary>
    private async Task ServeTrades(HttpListenerContext context, string symbol)
    {
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var output = Channel.CreateUnbounded<byte[]>();
        var market = MarketOf("BYBIT", symbol);
        lock (gate)
        {
            long now = Now;
            int to = market.ByTime.Count, from = Math.Max(Lower(market.ByTime, now - 60000), to - 8000);
            output.Writer.TryWrite(TradeFrame(2, symbol, market.ByTime.GetRange(from, to - from)));
            market.Live.Add(output);
            sockets.Add(socket);
        }
        try { await Pump(socket, output); }
        finally { lock (gate) { market.Live.Remove(output); sockets.Remove(socket); } }
    }

    /// <summary>Sends what the channel holds until the client closes; binary frames, text for control messages.</summary>
    private static async Task Pump(WebSocket socket, Channel<byte[]> output)
    {
        _ = Task.Run(async () =>
        {
            var buffer = new byte[4096];
            try { while ((await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close) { } }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
            output.Writer.TryComplete();
        });
        try
        {
            await foreach (byte[] frame in output.Reader.ReadAllAsync())
                await socket.SendAsync(frame, frame.Length > 0 && frame[0] == '{' ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        socket.Dispose();
    }

    /// <summary>
    /// "LCV2" version 2 stream frame (1 delta, 2 snapshot, 3 resume; flag 2 when a snapshot starts past the
    /// first row, flag 1 after a source gap): the cache instance, the revision, the instrument (exchange,
    /// LINEAR, symbol on mainnet), the sequence range, then 51-byte rows and their ids.
    /// </summary>
    public static byte[] StreamFrame(byte type, byte[] instance, ulong revision, string exchangeName, string symbol, ulong from, IReadOnlyList<Trade> rows, ushort flags)
    {
        byte[][] ids = [Encoding.UTF8.GetBytes(exchangeName), "LINEAR"u8.ToArray(), Encoding.UTF8.GetBytes(symbol)];
        using var frame = new MemoryStream();
        var header = new byte[59];
        "LCV2"u8.CopyTo(header); header[4] = 2; header[5] = type;
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(6), flags);
        instance.CopyTo(header, 8);
        header[24] = 1;
        for (int i = 0; i < 3; i++) BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(25 + 2 * i), (ushort)ids[i].Length);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(31), revision);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(39), from);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(47), from + (ulong)rows.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(55), (uint)rows.Count);
        frame.Write(header);
        foreach (byte[] id in ids) frame.Write(id);
        var row = new byte[51];
        foreach (var t in rows)
        {
            byte[] id = Encoding.UTF8.GetBytes(t.Id);
            BinaryPrimitives.WriteInt64LittleEndian(row, t.TimeMs);
            BinaryPrimitives.WriteInt64LittleEndian(row.AsSpan(8), t.ReceiveMs);
            BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(16), t.Seq);
            BinaryPrimitives.WriteUInt64LittleEndian(row.AsSpan(24), 1);
            BinaryPrimitives.WriteDoubleLittleEndian(row.AsSpan(32), t.Price);
            BinaryPrimitives.WriteDoubleLittleEndian(row.AsSpan(40), t.Size);
            row[48] = (byte)(t.Buy ? 'B' : 'S');
            BinaryPrimitives.WriteUInt16LittleEndian(row.AsSpan(49), (ushort)id.Length);
            frame.Write(row); frame.Write(id);
        }
        return frame.ToArray();
    }

    /// <summary>
    /// /ws/v2/trades (also under /archive, the durable consumer's path): the version 2 hello with the
    /// archive's store id, one subscription, then a snapshot (without a cursor), a resume
    /// from a cursor of this instance and revision, or resync_required; after it every new row as a delta.
    /// </summary>
    private async Task ServeStream(HttpListenerContext context)
    {
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        var output = Channel.CreateUnbounded<byte[]>();
        Market? market = null;
        try
        {
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { type = "hello", version = 2, maxRows = StreamMaxRows, maxFrameBytes = StreamMaxFrameBytes,
                storeId = StoreId, capabilities = new[] { "trades", "snapshot", "resume", "durable_observation_ids" } }), WebSocketMessageType.Text, true, CancellationToken.None);
            byte[] buffer = new byte[4096];
            var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
            var request = JsonDocument.Parse(buffer.AsMemory(0, received.Count)).RootElement;
            var id = request.GetProperty("instrument");
            string exchangeName = id.GetProperty("exchange").GetString()!, symbol = id.GetProperty("symbol").GetString()!;
            int maxRows = request.TryGetProperty("maxRows", out var max) ? Math.Clamp(max.GetInt32(), 1, StreamMaxRows) : StreamMaxRows;
            bool served = id.GetProperty("environment").GetInt32() == 1 && id.GetProperty("market").GetString() == "LINEAR";
            market = served ? MarketOf(exchangeName, symbol) : new Market();
            lock (gate)
            {
                var rows = market.Arrived;
                ulong total = market.Dropped + (ulong)rows.Count;
                if (!request.TryGetProperty("cursor", out var cursor) || cursor.ValueKind == JsonValueKind.Null)
                {
                    ulong from = Math.Max(market.Dropped, total - Math.Min(total, (ulong)maxRows));
                    output.Writer.TryWrite(StreamFrame(2, instance, 1, exchangeName, symbol, from, rows.GetRange((int)(from - market.Dropped), (int)(total - from)), (ushort)(from > 0 ? 2 : 0)));
                }
                else if (cursor.GetProperty("instance").GetString() == Convert.ToHexString(instance).ToLowerInvariant() && cursor.GetProperty("revision").GetString() == "1"
                    && ulong.Parse(cursor.GetProperty("seq").GetString()!, CultureInfo.InvariantCulture) is ulong seq && seq >= market.Dropped && seq <= total && total - seq <= (ulong)maxRows)
                    output.Writer.TryWrite(StreamFrame(3, instance, 1, exchangeName, symbol, seq, rows.GetRange((int)(seq - market.Dropped), (int)(total - seq)), 0));
                else output.Writer.TryWrite(JsonSerializer.SerializeToUtf8Bytes(new { type = "resync_required", version = 2, reason = "unknown_cursor" }));
                if (served) market.Stream.Add((output, exchangeName));
                sockets.Add(socket);
            }
            await Pump(socket, output);
        }
        catch (Exception e) when (e is WebSocketException or JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { socket.Dispose(); }
        finally { lock (gate) { market?.Stream.RemoveAll(s => s.Out == output); sockets.Remove(socket); } }
    }
}
