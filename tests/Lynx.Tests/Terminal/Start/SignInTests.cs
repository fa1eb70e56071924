using System.Net;
using System.Net.Sockets;
using Lynx.Stubs;
using TickTerminalBench;
using UnityEngine;
using Xunit;

namespace Lynx.Tests.Terminal;

[CollectionDefinition("Terminal account", DisableParallelization = true)]
public sealed class TerminalAccount { }

/// <summary>The terminal's sign-in by emailed code against the account server stand-in, codes read from its log.</summary>
[Collection("Terminal account")]
public sealed class SignInTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("lynx-terminal-signin-").FullName;
    private readonly string url = Environment.GetEnvironmentVariable("LYNX_ACCOUNT_URL");
    private readonly string token = Path.Combine(Application.persistentDataPath, "TickTerminalBench", "user_data", "settings", "auth_token.txt");
    private readonly string savedToken;
    private readonly LynxBackend backend;
    private readonly List<GameObject> objects = [];

    public SignInTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        backend = new LynxBackend(port, Path.Combine(root, "backend.log"));
        backend.Start();
        Environment.SetEnvironmentVariable("LYNX_ACCOUNT_URL", backend.Url);
        savedToken = File.Exists(token) ? File.ReadAllText(token) : null;
        File.Delete(token);
    }

    public void Dispose()
    {
        foreach (var o in objects) UnityEngine.Object.DestroyImmediate(o);
        backend.Dispose();
        Environment.SetEnvironmentVariable("LYNX_ACCOUNT_URL", url);
        if (savedToken != null) File.WriteAllText(token, savedToken); else File.Delete(token);
        Directory.Delete(root, true);
    }

    private LicenseClient Start()
    {
        var core = new GameObject("Terminal core");
        objects.Add(core);
        return core.AddComponent<LicenseClient>();
    }

    [Fact]
    public async Task Emailed_code_signs_in_and_the_unpaid_licence_keeps_the_workspace_closed()
    {
        var client = Start();
        Assert.Same(client, LicenseClient.Current);
        var sent = await client.StartEmailLoginAsync(backend.Url, " trader@example.com ");
        Assert.True(sent.Ok);
        Assert.Equal("email", sent.Delivery);
        Assert.False(await client.ConfirmEmailCodeAsync(backend.Url, "trader@example.com", "000000", ""));
        Assert.False(client.HasAuthSession);

        string code = File.ReadLines(Path.Combine(root, "backend.log")).Last(l => l.Contains(" code trader@example.com ")).Split(' ')[^1];
        Assert.True(await client.ConfirmEmailCodeAsync(backend.Url, "trader@example.com", code, ""));
        Assert.True(client.AccountAuthenticated && client.IsValidated);
        Assert.Equal("trader@example.com", client.AuthEmail);
        Assert.Equal("UNPAID", client.Status);
        Assert.Equal("UNSELECTED", client.SelectedTradingContext.contextType);
        Assert.False(client.CanOpenWorkspace);
        Assert.False(client.CanUseRealTrading || client.CanUsePaperTrading || client.NewTradingCommandsAllowed);
        Assert.True(LicenseClient.InteractionBlocked);
        Assert.False(client.AllowsOrderNotional(10f, out string reason));
        Assert.Equal("License does not allow real trading", reason);

        // The next start restores the saved session, and the workspace stays closed.
        var restarted = Start();
        for (int i = 0; i < 200 && !restarted.IsValidated; i++) await Task.Delay(50);
        Assert.Equal(client.AuthToken, restarted.AuthToken);
        Assert.True(restarted.AccountAuthenticated);
        Assert.False(restarted.CanOpenWorkspace);
    }
}
