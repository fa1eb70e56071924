/*
 * Tests TerminalAccountLaunch, which sends a launcher session to the terminal over a named pipe as
 * JSON lines and judges the terminal's replies. Peer takes the terminal's place: it connects to
 * the launch's pipe, reads a given number of lines and answers each with a reply built from that
 * line. This lets a test check both what was sent and how each reply is handled.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using Lynx.AccountTransfer;
using Lynx.Shared;
using Xunit;

namespace Lynx.Tests.Shared;

/// <summary>The launcher's side of the terminal account pipe, with a test peer in the terminal's place.</summary>
public sealed class HandoffTests
{
    /// <summary>
    /// The handoff expires 90 seconds after the real current time. An empty context stands for a
    /// plain launch with no contract or attempt.
    /// </summary>
    private static LauncherAccountHandoff Handoff(string context = "", string contractId = null, string attemptId = null) => new()
    {
        schema = 1, product = "Terminal", origin = "http://127.0.0.1:5180", email = "trader@example.com", token = "lx_token", deviceId = "device",
        installation = "/opt/lynx", expiresAt = DateTimeOffset.UtcNow.AddSeconds(90).ToString("O"), welcomeHandled = true,
        tradingContext = context, contractId = contractId, attemptId = attemptId
    };

    /// <summary>Connects as the terminal, hands each received line to answer and writes its replies.</summary>
    private static async Task<List<JsonElement>> Peer(string pipeName, Func<JsonElement, string> answer, int exchanges)
    {
        // ConnectAsync waits up to 10 seconds for the launch to open its pipe.
        using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await client.ConnectAsync(10000);
        // The reader and writer leave the pipe open, and only the client's using disposes it.
        // UTF8Encoding(false) writes no byte-order mark ahead of the first reply.
        using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, true);
        using var writer = new StreamWriter(client, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
        var received = new List<JsonElement>();
        for (int i = 0; i < exchanges; i++)
        {
            // Clone copies the element out of its JsonDocument so it stays usable after the loop.
            var line = JsonDocument.Parse(await LauncherAccountHandoff.ReadLineAsync(reader)).RootElement.Clone();
            received.Add(line);
            await writer.WriteLineAsync(answer(line));
        }
        return received;
    }

    [Fact]
    public async Task Transfer_hands_the_session_to_the_terminal_and_needs_its_acknowledgement()
    {
        using (var launch = new TerminalAccountLaunch())
        {
            // For a launch without a contract, a bare "authenticated" reply is enough for
            // TransferAsync to succeed.
            var peer = Peer(launch.PipeName, _ => "authenticated", 1);
            await launch.TransferAsync(Handoff());
            var sent = (await peer)[0];
            Assert.Equal(("lx_token", "device", "Terminal"), (sent.GetProperty("token").GetString(), sent.GetProperty("deviceId").GetString(), sent.GetProperty("product").GetString()));
        }
        using (var launch = new TerminalAccountLaunch())
        {
            // A Profit Days launch needs the terminal to confirm the same contract and attempt.
            var peer = Peer(launch.PipeName, _ => "{\"status\":\"authenticated\",\"tradingContext\":\"PROFIT_DAYS\",\"contractId\":\"tc_1\",\"attemptId\":\"other\"}", 1);
            await Assert.ThrowsAsync<InvalidOperationException>(() => launch.TransferAsync(Handoff("PROFIT_DAYS", "tc_1", "a1")));
            await peer;
        }
        using (var launch = new TerminalAccountLaunch())
        {
            // Any reply that is not an acknowledgement, such as "denied", makes the transfer
            // throw.
            var peer = Peer(launch.PipeName, _ => "denied", 1);
            await Assert.ThrowsAsync<InvalidOperationException>(() => launch.TransferAsync(Handoff()));
            await peer;
        }
    }

    [Fact]
    public async Task Personal_check_selects_with_the_terminal_ticket()
    {
        using var launch = new TerminalAccountLaunch();
        // The first line (the handoff, with no status) is answered with a ticket at revision 4.
        // The second line (with a status) is answered with the terminal's confirmation at revision
        // 5.
        var peer = Peer(launch.PipeName, line => !line.TryGetProperty("status", out _)
            ? "{\"status\":\"personal_check_ready\",\"selectionRevision\":4,\"personalCheckId\":\"tcp_9\"}"
            : "{\"status\":\"authenticated\",\"tradingContext\":\"PROFIT_DAYS\",\"contractId\":\"tc_1\",\"attemptId\":\"a1\",\"selectionRevision\":5}", 2);
        string ticket = null;
        // The callback receives the terminal's ticket and returns the selection the server would
        // give for it. The test captures the ticket to check it.
        var selected = await launch.CheckPersonalAndSelectAsync(Handoff(), 4, t =>
        {
            ticket = t;
            return Task.FromResult(new TradingContextSelection("PROFIT_DAYS", "tc_1", "a1", 5, "READY", "", 1));
        });
        var lines = await peer;
        Assert.Equal("tcp_9", ticket);
        Assert.Equal(5, selected.SelectionRevision);
        // The first line sent carries the PERSONAL_CHECK purpose and the revision 4 passed to
        // CheckPersonalAndSelectAsync.
        Assert.Equal(("PERSONAL_CHECK", 4L), (lines[0].GetProperty("handoffPurpose").GetString(), lines[0].GetProperty("selectionRevision").GetInt64()));
        // After the callback's selection, the launch sends selection_confirmed as its second line.
        Assert.Equal("selection_confirmed", lines[1].GetProperty("status").GetString());
    }
}
