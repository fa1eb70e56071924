// The HTTPS and WebSocket plumbing the exchange stand-in's venues answer through, on 127.0.0.1.
// Each venue has two ports: one over TLS with the certificate made for this run, the same for
// every venue (the adapters' transports accept only https origins; Client() trusts exactly that
// certificate, and WriteCertificate puts it in a PEM file a run trusts with SSL_CERT_FILE, which
// then covers every venue's TLS port), and one plain. Both
// answer REST requests and WebSocket upgrades alike. Every request and stream message is handed to
// the venue under one lock.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Lynx.Stubs;

public sealed record VenueRequest(string Method, string Path, string Query, string Body, Dictionary<string, string> Headers)
{
    public string Param(string name) => Query.Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2 && p[0] == name)
        .Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault();
    public string Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;
}

/// <summary>One open stream: the path it was opened on, its topics and the key it signed in with.</summary>
public sealed class VenueSocket(string path, WebSocket socket)
{
    public readonly string Path = path;
    public readonly WebSocket Socket = socket;
    public readonly HashSet<string> Topics = new();
    public string Key;
}

public abstract class LocalVenue : IDisposable
{
    readonly TcpListener rest, stream;
    static readonly X509Certificate2 certificate = Certificate();
    readonly List<VenueSocket> sockets = new();
    readonly SemaphoreSlim sending = new(1, 1);
    protected readonly object Gate = new();
    /// <summary>When set, each request and stream message received is written here (standalone runs).</summary>
    public TextWriter Log;
    /// <summary>The TLS origin (https; its streams are wss).</summary>
    public string RestUrl { get; }
    /// <summary>The plain port's stream address on the venue's stream path.</summary>
    public string StreamUrl { get; }
    /// <summary>The plain port's origin (http; its streams are ws).</summary>
    public string PlainUrl { get; }

    static X509Certificate2 Certificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder(); names.AddIpAddress(IPAddress.Loopback); request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }

    protected LocalVenue(string streamPath, int port = 0, int plainPort = 0)
    {
        rest = new(IPAddress.Loopback, port); stream = new(IPAddress.Loopback, plainPort);
        rest.Start(); stream.Start();
        RestUrl = "https://127.0.0.1:" + ((IPEndPoint)rest.LocalEndpoint).Port;
        PlainUrl = "http://127.0.0.1:" + ((IPEndPoint)stream.LocalEndpoint).Port;
        StreamUrl = "ws://127.0.0.1:" + ((IPEndPoint)stream.LocalEndpoint).Port + streamPath;
        _ = Accept(rest, true); _ = Accept(stream, false);
    }

    readonly List<string> settings = new();
    /// <summary>Points a setting at this venue for the test's lifetime; Dispose clears it again.</summary>
    protected void Point(string name, string value) { settings.Add(name); Environment.SetEnvironmentVariable(name, value); }

    public HttpClient Client() => new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, seen, _, _) => seen?.Thumbprint == certificate.Thumbprint });
    public int StreamClients { get { lock (sockets) return sockets.Count(s => s.Socket.State == WebSocketState.Open); } }

    /// <summary>Writes the TLS certificate as PEM, for a run to trust (SSL_CERT_FILE=path).</summary>
    public void WriteCertificate(string path) => File.WriteAllText(path, certificate.ExportCertificatePem() + "\n");

    /// <summary>Answers one REST request with an HTTP status and a JSON body; status 0 drops the connection unanswered.</summary>
    protected abstract (int Status, string Json) Answer(VenueRequest request);
    /// <summary>Answers one stream message; null sends nothing back.</summary>
    protected virtual string Receive(string message) => null;
    /// <summary>Answers one stream message of a known socket; by default as Receive(message).</summary>
    protected virtual string Receive(VenueSocket socket, string message) => Receive(message);
    protected virtual byte[] Frame(string json) => Encoding.UTF8.GetBytes(json);

    /// <summary>Sends a message to every connected stream.</summary>
    protected void Push(string json) => Push(json, _ => true);

    /// <summary>Sends a message to the connected streams the filter picks.</summary>
    protected void Push(string json, Func<VenueSocket, bool> to)
    {
        VenueSocket[] open; lock (sockets) open = sockets.Where(s => s.Socket.State == WebSocketState.Open && to(s)).ToArray();
        foreach (var socket in open) _ = Send(socket.Socket, json);
    }

    async Task Accept(TcpListener listener, bool tls)
    {
        while (true)
        {
            TcpClient client; try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(async () => { try { await Serve(client, tls); } catch (Exception e) { Log?.WriteLine("connection ended: " + e.Message); client.Dispose(); } });
        }
    }

    static async Task<string[]> ReadHead(Stream source)
    {
        var buffer = new MemoryStream(); var chunk = new byte[1];
        while (!buffer.ToArray().AsSpan().EndsWith("\r\n\r\n"u8))
            if (await source.ReadAsync(chunk) == 0) throw new IOException("closed"); else buffer.WriteByte(chunk[0]);
        return Encoding.ASCII.GetString(buffer.ToArray()).TrimEnd().Split("\r\n");
    }

    static Dictionary<string, string> Headers(string[] head) => head.Skip(1).Select(l => l.Split(':', 2))
        .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);

    async Task Serve(TcpClient client, bool tls)
    {
        Stream network = client.GetStream();
        if (tls) { var secure = new SslStream(network); await secure.AuthenticateAsServerAsync(certificate, false, false); network = secure; }
        var head = await ReadHead(network);
        var headers = Headers(head); var line = head[0].Split(' ');
        var target = line[1].Split('?', 2);
        Log?.WriteLine(DateTime.UtcNow.ToString("HH:mm:ss.fff") + " " + (tls ? "tls " : "plain ") + head[0]);
        if (headers.ContainsKey("Sec-WebSocket-Key")) { await ServeStream(network, headers, target[0]); return; }
        using (client)
        using (network)
        {
            var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
            for (int read = 0; read < body.Length;) read += await network.ReadAsync(body.AsMemory(read));
            (int Status, string Json) answer;
            lock (Gate) answer = Answer(new VenueRequest(line[0], target[0], target.Length > 1 ? target[1] : "", Encoding.UTF8.GetString(body), headers));
            if (answer.Status == 0) return;
            var json = Encoding.UTF8.GetBytes(answer.Json);
            await network.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 " + answer.Status + " X\r\nContent-Type: application/json\r\nContent-Length: " + json.Length + "\r\nConnection: close\r\n\r\n"));
            await network.WriteAsync(json); await network.FlushAsync();
        }
    }

    async Task ServeStream(Stream network, Dictionary<string, string> headers, string path)
    {
        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await network.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
        var open = new VenueSocket(path, WebSocket.CreateFromStream(network, true, null, TimeSpan.FromSeconds(30)));
        lock (sockets) sockets.Add(open);
        Opened(open);
        var buffer = new byte[65536];
        try
        {
            while (open.Socket.State == WebSocketState.Open)
            {
                var result = await open.Socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                Log?.WriteLine(DateTime.UtcNow.ToString("HH:mm:ss.fff") + " " + path + " < " + Encoding.UTF8.GetString(buffer, 0, result.Count));
                string reply; lock (Gate) reply = Receive(open, Encoding.UTF8.GetString(buffer, 0, result.Count));
                if (reply != null) await Send(open.Socket, reply);
            }
        }
        finally { lock (sockets) sockets.Remove(open); }
    }

    /// <summary>Called when a stream opens, before its first message.</summary>
    protected virtual void Opened(VenueSocket socket) { }

    protected async Task Send(WebSocket socket, string json)
    {
        await sending.WaitAsync();
        var frame = Frame(json); bool gzip = frame.Length > 1 && frame[0] == 0x1f && frame[1] == 0x8b;
        try { await socket.SendAsync(frame, gzip ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true, CancellationToken.None); } catch { }
        finally { sending.Release(); }
    }

    protected static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    protected static string Hmac(string secret, string text) => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    public virtual void Dispose()
    {
        foreach (var name in settings) Environment.SetEnvironmentVariable(name, null);
        rest.Stop(); stream.Stop();
        lock (sockets) foreach (var socket in sockets) socket.Socket.Abort();
    }
}
