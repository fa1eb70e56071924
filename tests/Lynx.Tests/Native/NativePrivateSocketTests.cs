/*
 * Tests NativePrivateSocket against a local WebSocket server. The client connects, sends the auth
 * frame, and receives the acknowledgement and one order event. It sees its drop callback when the
 * server aborts the first connection. NativeLifecycleRetry holds the replacement until its delay
 * has passed, after which a second socket connects and authenticates. Both sockets write into one
 * unbounded channel, so messages are asserted in arrival order.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Lynx.TradingAdapters.Native;
using Xunit;

namespace Lynx.Tests.Native;

public class NativePrivateSocketTests
{
    /// <summary>
    /// The server compares the first frame to this text exactly, so any change here fails
    /// authentication.
    /// </summary>
    const string Auth = "{\"op\":\"auth\",\"args\":[\"key\",\"signature\"]}";

    /// <summary>
    /// A private endpoint on 127.0.0.1: each connection must authenticate first, then gets the
    /// acknowledgement and one order event. The first connection is then dropped without a close.
    /// </summary>
    static async Task ServeAsync(HttpListener listener, int connections)
    {
        for (int connection = 1; connection <= connections; connection++)
        {
            var context = await listener.GetContextAsync();
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[4096];
            // Only the first frame is read, and it must arrive whole in one receive of up to 4096
            // bytes.
            var first = await socket.ReceiveAsync(buffer, CancellationToken.None);
            bool authenticated = Encoding.UTF8.GetString(buffer, 0, first.Count) == Auth;
            await Send(socket, "{\"op\":\"auth\",\"success\":" + (authenticated ? "true" : "false") + ",\"conn\":" + connection + "}");
            if (authenticated) await Send(socket, "{\"topic\":\"order\",\"conn\":" + connection + "}");
            // Aborting skips the close handshake, so the client sees a drop rather than an orderly
            // close.
            if (connection == 1) { socket.Abort(); context.Response.Abort(); }
        }
    }
    static Task Send(WebSocket socket, string text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    [Fact]
    public async Task ConnectsAuthenticatesDeliversAndReconnectsAfterADrop()
    {
        // Binding port 0 gets a free port, and stopping the probe releases it so HttpListener can
        // take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/private/");
        listener.Start();
        var server = ServeAsync(listener, 2);
        var endpoint = new Uri($"ws://127.0.0.1:{port}/private/");
        var clock = new ManualClock();
        var retry = new NativeLifecycleRetry(clock);
        var messages = Channel.CreateUnbounded<string>();
        var dropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Each socket decodes frames as UTF-8, writes the text into the shared channel, and
        // completes dropped when its connection is lost.
        NativePrivateSocket Open() => new(frame => Encoding.UTF8.GetString(frame), text => messages.Writer.TryWrite(text), () => dropped.TrySetResult());

        var first = Open();
        await first.ConnectAsync(endpoint, CancellationToken.None);
        await first.SendAsync(Auth, CancellationToken.None);
        Assert.Equal("{\"op\":\"auth\",\"success\":true,\"conn\":1}", await Native.Within(messages.Reader.ReadAsync().AsTask()));
        Assert.Equal("{\"topic\":\"order\",\"conn\":1}", await Native.Within(messages.Reader.ReadAsync().AsTask()));
        await Native.Within(dropped.Task.ContinueWith(_ => true));

        // The drop schedules one retry; the replacement may begin once its delay has passed and the old socket drained.
        Assert.True(retry.ScheduleFailure());
        var drained = first.StopAndDrainAsync();
        await drained;
        // The old socket is drained, but no clock time has passed yet, so the replacement is
        // refused. Advancing 1000 ms then lets it begin.
        Assert.False(retry.TryBeginReplacement(drained, true, true));
        clock.Advance(1000);
        Assert.True(retry.TryBeginReplacement(drained, true, true));

        using var second = Open();
        await second.ConnectAsync(endpoint, CancellationToken.None);
        await second.SendAsync(Auth, CancellationToken.None);
        Assert.Equal("{\"op\":\"auth\",\"success\":true,\"conn\":2}", await Native.Within(messages.Reader.ReadAsync().AsTask()));
        Assert.Equal("{\"topic\":\"order\",\"conn\":2}", await Native.Within(messages.Reader.ReadAsync().AsTask()));
        // The server loop ends after serving its second connection.
        await Native.Within(server.ContinueWith(_ => true));
        // Stops and drains the second socket before the using statement disposes it.
        await second.StopAndDrainAsync();
    }
}
