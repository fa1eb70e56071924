// The HTTPS and WebSocket plumbing the venue stand-ins in this folder answer through, on
// 127.0.0.1. REST runs over TLS with a certificate made for this run, because the adapters'
// transports accept only https origins; Client() trusts exactly that certificate. The private
// stream is plain ws. Every request and stream message is handed to the venue under one lock.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace Lynx.Tests.Adapters;

public sealed record VenueRequest(string Method, string Path, string Query, string Body, Dictionary<string, string> Headers)
{
    public string Param(string name) => Query.Split('&').Select(p => p.Split('=', 2)).Where(p => p.Length == 2 && p[0] == name)
        .Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault();
    public string Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;
}

[CollectionDefinition("Venue", DisableParallelization = true)]
public sealed class VenueCollection { }

public abstract class LocalVenue : IDisposable
{
    readonly TcpListener rest = new(IPAddress.Loopback, 0), stream = new(IPAddress.Loopback, 0);
    readonly X509Certificate2 certificate;
    readonly List<WebSocket> sockets = new();
    readonly SemaphoreSlim sending = new(1, 1);
    protected readonly object Gate = new();
    public string RestUrl { get; }
    public string StreamUrl { get; }

    protected LocalVenue(string streamPath)
    {
        using (var key = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder(); names.AddIpAddress(IPAddress.Loopback); request.CertificateExtensions.Add(names.Build());
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        }
        rest.Start(); stream.Start();
        RestUrl = "https://127.0.0.1:" + ((IPEndPoint)rest.LocalEndpoint).Port;
        StreamUrl = "ws://127.0.0.1:" + ((IPEndPoint)stream.LocalEndpoint).Port + streamPath;
        _ = Accept(rest, ServeRest); _ = Accept(stream, ServeStream);
    }

    readonly List<string> settings = new();
    /// <summary>Points a setting at this venue for the test's lifetime; Dispose clears it again.</summary>
    protected void Point(string name, string value) { settings.Add(name); Environment.SetEnvironmentVariable(name, value); }

    public HttpClient Client() => new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, seen, _, _) => seen?.Thumbprint == certificate.Thumbprint });
    public int StreamClients { get { lock (sockets) return sockets.Count(s => s.State == WebSocketState.Open); } }

    /// <summary>Answers one REST request with an HTTP status and a JSON body.</summary>
    protected abstract (int Status, string Json) Answer(VenueRequest request);
    /// <summary>Answers one stream message; null sends nothing back.</summary>
    protected abstract string Receive(string message);
    protected virtual byte[] Frame(string json) => Encoding.UTF8.GetBytes(json);

    /// <summary>Sends a private event to every connected stream.</summary>
    protected void Push(string json)
    {
        WebSocket[] open; lock (sockets) open = sockets.Where(s => s.State == WebSocketState.Open).ToArray();
        foreach (var socket in open) _ = Send(socket, json);
    }

    static async Task Accept(TcpListener listener, Func<TcpClient, Task> serve)
    {
        while (true)
        {
            TcpClient client; try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
            _ = Task.Run(async () => { try { await serve(client); } catch { client.Dispose(); } });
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

    async Task ServeRest(TcpClient client)
    {
        using (client)
        using (var tls = new SslStream(client.GetStream()))
        {
            await tls.AuthenticateAsServerAsync(certificate, false, false);
            var head = await ReadHead(tls);
            var headers = Headers(head); var line = head[0].Split(' ');
            var body = new byte[headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
            for (int read = 0; read < body.Length;) read += await tls.ReadAsync(body.AsMemory(read));
            var target = line[1].Split('?', 2);
            (int Status, string Json) answer;
            lock (Gate) answer = Answer(new VenueRequest(line[0], target[0], target.Length > 1 ? target[1] : "", Encoding.UTF8.GetString(body), headers));
            var json = Encoding.UTF8.GetBytes(answer.Json);
            await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 " + answer.Status + " X\r\nContent-Type: application/json\r\nContent-Length: " + json.Length + "\r\nConnection: close\r\n\r\n"));
            await tls.WriteAsync(json); await tls.FlushAsync();
        }
    }

    async Task ServeStream(TcpClient client)
    {
        var network = client.GetStream();
        var headers = Headers(await ReadHead(network));
        string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await network.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
        var socket = WebSocket.CreateFromStream(network, true, null, TimeSpan.FromSeconds(30));
        lock (sockets) sockets.Add(socket);
        var buffer = new byte[65536];
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) break;
            string reply; lock (Gate) reply = Receive(Encoding.UTF8.GetString(buffer, 0, result.Count));
            if (reply != null) await Send(socket, reply);
        }
    }

    async Task Send(WebSocket socket, string json)
    {
        await sending.WaitAsync();
        var frame = Frame(json); bool gzip = frame.Length > 1 && frame[0] == 0x1f && frame[1] == 0x8b;
        try { await socket.SendAsync(frame, gzip ? WebSocketMessageType.Binary : WebSocketMessageType.Text, true, CancellationToken.None); } catch { }
        finally { sending.Release(); }
    }

    protected static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    protected static string Hmac(string secret, string text) => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    public void Dispose()
    {
        foreach (var name in settings) Environment.SetEnvironmentVariable(name, null);
        rest.Stop(); stream.Stop();
        lock (sockets) foreach (var socket in sockets) socket.Abort();
    }
}
