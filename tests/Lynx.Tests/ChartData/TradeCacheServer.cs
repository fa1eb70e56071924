/*
 * Test stand-in for the trade-cache service (the real one is an outside server): a WebSocket on
 * 127.0.0.1 that sends the version 2 hello, reads one subscription and answers it from the trades
 * it holds for that symbol: a snapshot without a cursor, a resume frame from a cursor of its own
 * instance and revision, resync_required otherwise. CacheFrames writes the binary frame layout
 * that CacheStreamDecoder reads.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Lynx.Cache.Streaming;
using Lynx.Trading;

namespace Lynx.Tests.ChartData;

internal record CacheRow(long ExchangeTimeMs, double Price, double Size, char Side, string Id);

internal static class CacheFrames
{
    public static readonly byte[] Instance = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();

    public static byte[] Encode(CacheFrameType type, InstrumentKey key, ulong revision, ulong from, IReadOnlyList<CacheRow> rows, ushort flags = 0)
    {
        byte[][] ids = { Encoding.UTF8.GetBytes(key.Venue.Exchange), Encoding.UTF8.GetBytes(key.MarketType), Encoding.UTF8.GetBytes(key.Symbol) };
        using MemoryStream s = new();
        Span<byte> header = stackalloc byte[59];
        "LCV2"u8.CopyTo(header);
        header[4] = 2; header[5] = (byte)type;
        BinaryPrimitives.WriteUInt16LittleEndian(header[6..], flags);
        Instance.CopyTo(header[8..]);
        header[24] = (byte)key.Venue.Environment;
        for (int i = 0; i < 3; i++) BinaryPrimitives.WriteUInt16LittleEndian(header[(25 + 2 * i)..], (ushort)ids[i].Length);
        BinaryPrimitives.WriteUInt64LittleEndian(header[31..], revision);
        BinaryPrimitives.WriteUInt64LittleEndian(header[39..], from);
        BinaryPrimitives.WriteUInt64LittleEndian(header[47..], from + (ulong)rows.Count);
        BinaryPrimitives.WriteUInt32LittleEndian(header[55..], (uint)rows.Count);
        s.Write(header);
        foreach (byte[] id in ids) s.Write(id);
        Span<byte> row = stackalloc byte[51];
        for (int i = 0; i < rows.Count; i++)
        {
            byte[] id = Encoding.UTF8.GetBytes(rows[i].Id);
            BinaryPrimitives.WriteInt64LittleEndian(row, rows[i].ExchangeTimeMs);
            BinaryPrimitives.WriteInt64LittleEndian(row[8..], rows[i].ExchangeTimeMs + 3);
            BinaryPrimitives.WriteUInt64LittleEndian(row[16..], from + (ulong)i + 1);
            BinaryPrimitives.WriteUInt64LittleEndian(row[24..], 1);
            BinaryPrimitives.WriteDoubleLittleEndian(row[32..], rows[i].Price);
            BinaryPrimitives.WriteDoubleLittleEndian(row[40..], rows[i].Size);
            row[48] = (byte)rows[i].Side;
            BinaryPrimitives.WriteUInt16LittleEndian(row[49..], (ushort)id.Length);
            s.Write(row);
            s.Write(id);
        }
        return s.ToArray();
    }
}

internal sealed class TradeCacheServer : IDisposable
{
    const ulong Revision = 1;
    readonly HttpListener listener = new();
    readonly Dictionary<string, List<CacheRow>> trades = new();
    readonly Task loop;

    public Uri BaseUri { get; }
    public int Subscriptions;

    public TradeCacheServer()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(BaseUri.ToString());
        listener.Start();
        loop = Task.Run(AcceptLoop);
    }

    public void Add(string symbol, CacheRow row)
    {
        lock (trades)
        {
            if (!trades.TryGetValue(symbol, out List<CacheRow>? rows)) trades[symbol] = rows = new();
            rows.Add(row);
        }
    }

    async Task AcceptLoop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
            if (context.Request.Url!.AbsolutePath != "/ws/v2/trades" || !context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                continue;
            }
            _ = Task.Run(() => Serve(context));
        }
    }

    async Task Serve(HttpListenerContext context)
    {
        using WebSocket ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
        try
        {
            await SendText(ws, new { type = "hello", version = 2, maxRows = CacheStreamDecoder.MaxRows, maxFrameBytes = CacheStreamDecoder.MaxFrameBytes,
                capabilities = new[] { "trades", "snapshot", "resume" } });
            byte[] buffer = new byte[4096];
            WebSocketReceiveResult received = await ws.ReceiveAsync(buffer, CancellationToken.None);
            JsonElement request = JsonDocument.Parse(buffer.AsMemory(0, received.Count)).RootElement;
            JsonElement id = request.GetProperty("instrument");
            InstrumentKey key = new(new VenueKey(id.GetProperty("exchange").GetString()!, (ExchangeEnvironment)id.GetProperty("environment").GetInt32()),
                id.GetProperty("market").GetString()!, id.GetProperty("symbol").GetString()!);
            Interlocked.Increment(ref Subscriptions);
            CacheRow[] rows;
            lock (trades) rows = trades.TryGetValue(key.Symbol, out List<CacheRow>? held) ? held.ToArray() : Array.Empty<CacheRow>();
            if (!request.TryGetProperty("cursor", out JsonElement cursor))
                await SendFrame(ws, CacheFrames.Encode(CacheFrameType.Snapshot, key, Revision, 0, rows));
            else if (cursor.GetProperty("instance").GetString() == Convert.ToHexString(CacheFrames.Instance).ToLowerInvariant()
                && ulong.Parse(cursor.GetProperty("revision").GetString()!) == Revision
                && ulong.Parse(cursor.GetProperty("seq").GetString()!) is ulong seq && seq <= (ulong)rows.Length)
                await SendFrame(ws, CacheFrames.Encode(CacheFrameType.Resume, key, Revision, seq, rows[(int)seq..]));
            else
                await SendText(ws, new { type = "resync_required", version = 2, reason = "unknown_cursor" });
            while ((await ws.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close) { }
        }
        catch (WebSocketException) { }
    }

    static Task SendText(WebSocket ws, object message)
        => ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    static Task SendFrame(WebSocket ws, byte[] frame)
        => ws.SendAsync(frame, WebSocketMessageType.Binary, true, CancellationToken.None);

    public void Dispose()
    {
        listener.Stop();
        listener.Close();
        loop.Wait(TimeSpan.FromSeconds(5));
    }
}
