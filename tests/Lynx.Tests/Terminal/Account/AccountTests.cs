/*
 * Drives the terminal's LicenseClient in a shared player against its account backend, signing in
 * with the emailed code that LoggedCode reads. The tests cover the launcher hand-off over a named
 * pipe, a billing preview run in a child process, the testing programme screen and the entitlement
 * gates. The constructor restarts the player for every test. Work on player objects goes through
 * TerminalPlayer.Run, and tasks the terminal starts are finished by Pumped, which advances frames.
 * Tests that sign in clear the auth token and close the licence in finally, so the next test
 * starts signed out.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lynx.AccountTransfer;
using Lynx.Shared;
using Lynx.Stubs;
using TickTerminalBench;
using UnityEngine;
using Xunit;
using static Lynx.Tests.Terminal.SignInTests;
using static Lynx.Tests.Terminal.TerminalPlayer;

namespace Lynx.Tests.Terminal;

/// <summary>The terminal's account jobs against the account stand-in: launcher hand-off, My Lynx billing, testing programme, entitlement gates.</summary>
[Collection("Terminal player")]
public sealed class AccountTests
{
    public AccountTests() => TerminalPlayer.Restart();

    /// <summary>
    /// Eight random hex characters give each test a fresh account on the shared backend.
    /// </summary>
    private static string NewEmail() => "a" + Guid.NewGuid().ToString("N")[..8] + "@example.com";

    /// <summary>Runs frames until the task ends: the terminal's awaits continue on the player's frames.</summary>
    private static Task Pumped(Task task)
    {
        // Up to 1500 rounds of a 10 ms sleep plus one frame, about 15 seconds and more. The task
        // is returned whether or not it finished, so the caller's await or IsCompletedSuccessfully
        // decides the outcome.
        for (int i = 0; i < 1500 && !task.IsCompleted; i++) { Thread.Sleep(10); TerminalPlayer.Frames(1); }
        return task;
    }

    /// <summary>Signs the player's licence client in to a new account, as the login screen's Continue buttons do.</summary>
    private static LicenseClient SignIn(string email)
    {
        var client = TerminalPlayer.Find<LicenseClient>();
        string url = TerminalPlayer.Backend.Url;
        Assert.True(Pumped(TerminalPlayer.Run(() => client.StartEmailLoginAsync(url, email))).IsCompletedSuccessfully);
        // Pumped returns a plain Task, so it is cast back to read the confirmation's boolean
        // result.
        Assert.True(((Task<bool>)Pumped(TerminalPlayer.Run(() => client.ConfirmEmailCodeAsync(url, email, LoggedCode(email), "")))).Result);
        return client;
    }

    /// <summary>
    /// Each call gets its own temporary store. The code delegate runs after SendCodeAsync, so it
    /// reads the code that request has just issued.
    /// </summary>
    private static async Task<(AccountService Account, LocalStore Store)> LauncherSignIn(string url, string email, Func<string> code)
    {
        var store = new LocalStore(Directory.CreateTempSubdirectory("lynx-launcher-").FullName);
        store.Preferences.ApiUrl = url;
        var account = new AccountService(store);
        await account.SendCodeAsync(email);
        await account.SignInAsync(email, code());
        return (account, store);
    }

    [Fact]
    public async Task Launcher_hands_its_session_over_the_pipe_and_the_terminal_answers()
    {
        var player = TerminalPlayer.Find<LicenseClient>();
        string email = NewEmail(), install = Directory.CreateTempSubdirectory("lynx-install-").FullName;
        var (account, store) = await LauncherSignIn(TerminalPlayer.Backend.Url, email, () => LoggedCode(email));
        // A grant for the given installation, valid for 90 seconds, with the welcome already
        // handled.
        LauncherAccountHandoff Grant(string installation) => new()
        {
            schema = 1, product = "Terminal", origin = store.Preferences.ApiUrl, email = email, token = account.SessionToken, deviceId = store.Preferences.DeviceId,
            installation = installation, expiresAt = DateTimeOffset.UtcNow.AddSeconds(90).ToString("O"), welcomeHandled = true, tradingContext = ""
        };
        var started = new List<GameObject>();
        // The pipe variable is set only around AddComponent and cleared afterwards, so later
        // clients are created without it.
        LicenseClient Terminal(TerminalAccountLaunch launch) => TerminalPlayer.Run(() =>
        {
            Environment.SetEnvironmentVariable("LYNX_ACCOUNT_PIPE", launch.PipeName);
            started.Add(new GameObject("Launched terminal"));
            var client = started[^1].AddComponent<LicenseClient>();
            Environment.SetEnvironmentVariable("LYNX_ACCOUNT_PIPE", null);
            return client;
        });
        // The grant's installation is checked against this root: the first block matches it, the
        // second uses a different path and is expected to be denied.
        Environment.SetEnvironmentVariable("LYNX_INSTALL_ROOT", install);
        try
        {
            using (var launch = new TerminalAccountLaunch())
            {
                var terminal = Terminal(launch);
                await Pumped(launch.TransferAsync(Grant(install)));
                // The session is expected to be taken over while the workspace stays closed,
                // because the new account's licence is refused.
                Assert.Equal((email, account.SessionToken, true, false), TerminalPlayer.Run(() => (terminal.AuthEmail, terminal.AuthToken, terminal.AccountAuthenticated, terminal.CanOpenWorkspace)));
            }
            using (var launch = new TerminalAccountLaunch())
            {
                // A grant for another installation is denied.
                var terminal = Terminal(launch);
                var denied = await Assert.ThrowsAsync<InvalidOperationException>(() => Pumped(launch.TransferAsync(Grant(install + "-other"))));
                Assert.Contains("denied", denied.Message);
                Assert.False(TerminalPlayer.Run(() => terminal.HasAuthSession));
            }
            using (var launch = new TerminalAccountLaunch())
            {
                // The personal check needs terminal access, which the refused licence withholds.
                Terminal(launch);
                // The selection callback throws its own message, so reaching it would fail the
                // message check below.
                var blocked = await Assert.ThrowsAsync<InvalidOperationException>(() => Pumped(launch.CheckPersonalAndSelectAsync(Grant(install), 0,
                    _ => throw new InvalidOperationException("no selection without a check"))));
                Assert.Equal("Personal Check недоступен: " + TradingContextSelection.Explain("TERMINAL_ACCESS_DENIED"), blocked.Message);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("LYNX_INSTALL_ROOT", null);
            TerminalPlayer.Run(() =>
            {
                foreach (var o in started) UnityEngine.Object.DestroyImmediate(o);
                // LicenseClient.Current is reset through reflection to the player's client
                // captured at the start, since the property is set here as a static.
                typeof(LicenseClient).GetProperty(nameof(LicenseClient.Current))!.SetValue(null, player);
            });
        }
    }

    [Fact]
    public async Task My_Lynx_live_billing_preview_shows_the_unpaid_account()
    {
        string root = Directory.CreateTempSubdirectory("lynx-billing-").FullName, log = Path.Combine(root, "backend.log");
        using var backend = new LynxBackend(TerminalPlayer.FreePort(), log);
        backend.Start();
        var (account, _) = await LauncherSignIn(backend.Url, "member@example.com", () => File.ReadLines(log).Last().Split(' ')[^1]);
        // The terminal's saved session, where its sign-in keeps it.
        string home = Path.Combine(root, "home"), output = Path.Combine(root, "preview");
        // The saved token goes under the Unity settings path inside the scratch HOME that the
        // child process is given.
        string settings = Directory.CreateDirectory(Path.Combine(home, ".config", "unity3d", "DefaultCompany", "Lynx", "TickTerminalBench", "user_data", "settings")).FullName;
        File.WriteAllText(Path.Combine(settings, "auth_token.txt"), account.SessionToken);

        // Standard output and error are read concurrently, so neither pipe fills and blocks the
        // child; both become the failure message if the exit code is not 0.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll"), "--my-lynx-preview", "--billing-live-preview", "--output", output, "--screen", Path.Combine(root, "screen.txt") })
            start.ArgumentList.Add(arg);
        start.Environment["HOME"] = home;
        start.Environment["LYNX_ACCOUNT_URL"] = backend.Url;
        using var player = Process.Start(start)!;
        var logs = Task.WhenAll(player.StandardOutput.ReadToEndAsync(), player.StandardError.ReadToEndAsync());
        // After three minutes the token cancels the wait, which throws and fails the test.
        await player.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(3)).Token);
        Assert.True(player.ExitCode == 0, string.Join("\n", await logs));

        var check = JsonDocument.Parse(File.ReadAllText(Path.Combine(output, "live-check.json"))).RootElement;
        // An unpaid member is expected: zero coins, a validated licence without terminal access,
        // and no history.
        Assert.Equal(("LYNX_MEMBER", "0", true, false, 0), (check.GetProperty("membership").GetString(), check.GetProperty("coins").GetString(),
            check.GetProperty("licenseValidated").GetBoolean(), check.GetProperty("terminalAccess").GetBoolean(), check.GetProperty("historyCount").GetInt32()));
        Assert.Contains(File.ReadAllLines(Path.Combine(root, "screen.txt")), l => l.EndsWith(") 100 Coins remaining to Lifetime"));
        // The scratch root is deleted only when the assertions pass.
        Directory.Delete(root, true);
    }

    [Fact]
    public void Testing_programme_shows_its_status_and_submits_a_stage_for_review()
    {
        string email = NewEmail();
        TerminalPlayer.Find<LicenseClient>();
        // The milestones are listed out of sort order. One of the two is approved, which gives "1
        // / 2 stages completed", and 3 LC earned of a 10 LC maximum gives "3 / 10 LC".
        TerminalPlayer.Backend.EnrolTesting(email, new JsonObject
        {
            ["id"] = "tp_" + email[..9], ["status"] = "ACTIVE", ["earnedTestingLc"] = "3", ["pendingTestingLc"] = "0", ["availableLc"] = "3", ["maxTestingLc"] = "10",
            ["allowedActions"] = new JsonArray("SUBMIT_MILESTONE"),
            ["milestones"] = new JsonArray(
                new JsonObject { ["id"] = "m2", ["name"] = "Practice", ["status"] = "AVAILABLE", ["rewardLc"] = "2", ["sortOrder"] = 2 },
                new JsonObject { ["id"] = "m1", ["name"] = "Introduction", ["status"] = "APPROVED", ["rewardLc"] = "3", ["sortOrder"] = 1 })
        });
        var client = SignIn(email);
        try
        {
            Until("Testing in Progress");
            Assert.True(Shows("1 / 2 stages completed"));
            Assert.True(Shows("3 / 10 LC"));
            Click("Continue Testing");
            Click("Submit for review");
            Assert.True(Shows("Submit stage for review?"));
            Click("Submit");
            Until("Pending review");
        }
        finally { TerminalPlayer.Run(() => client.AuthToken = ""); TerminalPlayer.CloseLicence(); TerminalPlayer.Frames(2); }
    }

    [Fact]
    public void Every_entitlement_gate_refuses_while_the_licence_is_refused()
    {
        var client = SignIn(NewEmail());
        try
        {
            // A new account is expected to be UNPAID.
            Assert.Equal("UNPAID", TerminalPlayer.Run(() => client.Status));
            // InteractionBlocked is negated and the cap is compared with zero, so every entry
            // reads false when the licence is refused.
            Assert.All(TerminalPlayer.Run(() => new[]
            {
                client.CanOpenWorkspace, client.CanAccessTerminal, client.CanUseMarketData, client.CanUseRealTrading, client.CanUsePaperTrading,
                client.UnlimitedTrading, client.NewTradingCommandsAllowed, client.PersonalCommandsAllowed, !LicenseClient.InteractionBlocked, client.MaxOrderNotionalUsd != 0f
            }), Assert.False);
            Assert.False(client.AllowsOrderNotional(1f, out string reason));
            Assert.Equal("License does not allow real trading", reason);
        }
        finally { TerminalPlayer.Run(() => client.AuthToken = ""); TerminalPlayer.CloseLicence(); TerminalPlayer.Frames(2); }
    }

    [Fact]
    public async Task New_trading_commands_wait_until_the_launcher_selects_Personal()
    {
        string email = NewEmail();
        var client = SignIn(email);
        TerminalPlayer.OpenLicenceForTest();
        try
        {
            // The terminal is expected to show UNSELECTED until a trading context is chosen.
            Until("UNSELECTED");
            Assert.False(TerminalPlayer.Run(() => client.NewTradingCommandsAllowed));
            var (account, _) = await LauncherSignIn(TerminalPlayer.Backend.Url, email, () => LoggedCode(email));
            // The launcher selects PERSONAL with the account's first contract, and the terminal
            // should pick this up without any action of its own.
            await account.SelectTradingContextAsync("r1", 0, "PERSONAL", (await account.GetTradingContractsAsync())[0].ContractId, "", null);
            Assert.True(TerminalPlayer.Until(() => TerminalPlayer.Run(() => client.NewTradingCommandsAllowed)));
            Assert.False(Shows("UNSELECTED"));
        }
        finally { TerminalPlayer.Run(() => client.AuthToken = ""); TerminalPlayer.CloseLicence(); TerminalPlayer.Frames(2); }
    }

    [Fact]
    public void Order_cap_applies_a_small_order_and_refuses_a_larger_one_with_the_upgrade_offer()
    {
        var trade = TerminalPlayer.Find<TradeStateSimulator>();
        var client = TerminalPlayer.Find<LicenseClient>();
        TerminalPlayer.Run(() => client.AuthToken = "");
        // The order cap is 100 USDT; the token is cleared first, so the cap comes only from this
        // test licence.
        TerminalPlayer.OpenLicenceForTest(100m);
        TerminalPlayer.Run(() => trade.SelectExecutionMode(true));
        try
        {
            TerminalPlayer.Frames(3);
            Click("TRADE SETTINGS");
            Assert.True(Shows("100 USDT"));
            Type("Margin, USDT", "5", false);
            Type("Leverage, 1-20x", "10", false);
            Click("APPLY");
            // Margin 5 at leverage 10 gives an order of 50 USDT, within the 100 USDT cap.
            Assert.True(Shows("APPLIED | Order 50 USDT"));
            // Margin 50 at leverage 10 is 500 USDT, above the cap, so the upgrade offer appears.
            Type("Margin, USDT", "50", false);
            Click("APPLY");
            Assert.True(Shows("ORDER LIMIT REACHED"));
            Assert.Contains(TerminalPlayer.Drawn, l => Text(l).StartsWith("Your current license allows orders up to 100 USDT.\n\nRequested: 500 USDT"));
            Click("BACK TO SETTINGS");
            // The maximum margin is the cap divided by the leverage: 100 / 10 = 10 USDT.
            Assert.True(Shows("Maximum order: 100 USDT. At x10, maximum margin: 10 USDT."));
            // The refused order is expected to leave the last applied defaults of 5 USDT and x10
            // in place.
            Assert.Equal((5f, 10), TerminalPlayer.Run(() => (trade.defaultOrderMarginUsd, trade.defaultLeverage)));
        }
        finally { TerminalPlayer.Run(() => trade.SelectExecutionMode(false)); TerminalPlayer.CloseLicence(); TerminalPlayer.Frames(2); }
    }
}
