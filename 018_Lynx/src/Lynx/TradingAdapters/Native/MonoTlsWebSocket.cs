/*
 * Opens a TCP connection to a wss endpoint on port 443, wraps it in TLS 1.2 with certificate
 * revocation checking, and performs the WebSocket upgrade by hand. The encrypted stream is then
 * handed to WebSocket.CreateFromStream as a client socket. The reply must be a 101 status with one
 * Upgrade and one Connection header, the expected accept proof, and no extension or subprotocol.
 * Cancellation closes the TCP client, and any failure disposes both streams before the exception
 * is rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Lynx.TradingAdapters.Native;

internal static class MonoTlsWebSocket
{
    internal static async Task<WebSocket> ConnectAsync(Uri uri, CancellationToken token)
    {
        if (uri.Scheme != "wss" || uri.Port != 443) throw new ArgumentException("TLS WebSocket required.");
        var tcp = new TcpClient();
        SslStream? tls = null;
        // Closing the client on cancellation makes a pending connect, TLS or read call fail,
        // because the TCP ConnectAsync call here takes no token.
        using var abort = token.Register(tcp.Close);
        try
        {
            await tcp.ConnectAsync(uri.Host, uri.Port).ConfigureAwait(false);
            tls = new SslStream(tcp.GetStream(), false);
            await tls.AuthenticateAsClientAsync(uri.Host, null, System.Security.Authentication.SslProtocols.Tls12, true).ConfigureAwait(false);
            var key = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(key);
            string key64 = Convert.ToBase64String(key);
            var request = System.Text.Encoding.ASCII.GetBytes("GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Host + "\r\nConnection: Upgrade\r\nUpgrade: websocket\r\nSec-WebSocket-Version: 13\r\nSec-WebSocket-Key: " + key64 + "\r\n\r\n");
            await tls.WriteAsync(request, 0, request.Length, token).ConfigureAwait(false);
            var header = new MemoryStream(); byte[] one = new byte[1]; string text = "";
            // Reading one byte at a time stops exactly at the blank line that ends the headers, so
            // any frames sent right after it stay in the stream for the WebSocket. If 16,384 bytes
            // arrive with no blank line, the loop ends and the checks below reject the reply.
            while (header.Length < 16_384)
            {
                if (await tls.ReadAsync(one, 0, 1, token).ConfigureAwait(false) == 0) throw new IOException("WebSocket upgrade closed.");
                header.WriteByte(one[0]);
                if (header.Length >= 4) { text = System.Text.Encoding.ASCII.GetString(header.ToArray()); if (text.EndsWith("\r\n\r\n", StringComparison.Ordinal)) break; }
            }
            var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
            if (!lines[0].StartsWith("HTTP/1.1 101 ", StringComparison.Ordinal)) throw new IOException("WebSocket upgrade rejected.");
            // SingleOrDefault throws when a header appears twice, and the catch turns that into a
            // failed connect.
            string ValueExact(string name) => lines.Skip(1).Where(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)).Select(l => l.Substring(name.Length + 1).Trim()).SingleOrDefault();
            string expected;
            using (var sha1 = SHA1.Create()) expected = Convert.ToBase64String(sha1.ComputeHash(System.Text.Encoding.ASCII.GetBytes(key64 + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            if (!string.Equals(ValueExact("Upgrade"), "websocket", StringComparison.OrdinalIgnoreCase) || !(ValueExact("Connection") ?? "").Split(',').Any(t => string.Equals(t.Trim(), "upgrade", StringComparison.OrdinalIgnoreCase)) || ValueExact("Sec-WebSocket-Accept") != expected || ValueExact("Sec-WebSocket-Extensions") != null || ValueExact("Sec-WebSocket-Protocol") != null || !text.EndsWith("\r\n\r\n", StringComparison.Ordinal)) throw new IOException("Invalid WebSocket upgrade proof.");
            // Checked again after the handshake, because a cancellation that only closed the
            // client may not have interrupted any call.
            token.ThrowIfCancellationRequested();
            return WebSocket.CreateFromStream(tls, false, null, TimeSpan.FromSeconds(30));
        }
        catch { tls?.Dispose(); tcp.Dispose(); throw; }
    }
}
