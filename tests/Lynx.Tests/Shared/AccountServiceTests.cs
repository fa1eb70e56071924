/*
 * Runs AccountService over HTTP against a LynxBackend started on a free local port. The backend
 * writes sign-in codes to its log, and LoggedCode reads them back so the tests can sign in. Each
 * test gets a fresh temp directory with a LocalStore whose ApiUrl points at the backend. Dispose
 * stops the backend and deletes the directory.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Lynx.Shared;
using Lynx.Stubs;
using Xunit;

namespace Lynx.Tests.Shared;

/// <summary>AccountService against the account server stand-in, codes read from its log.</summary>
public sealed class AccountServiceTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each test instance its own directory for the log and the store.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("lynx-account-").FullName;
    private readonly LynxBackend backend;
    private readonly LocalStore store;

    public AccountServiceTests()
    {
        backend = new LynxBackend(ProductServiceTests.FreePort(), Path.Combine(root, "backend.log"));
        backend.Start();
        store = new LocalStore(Path.Combine(root, "store"));
        store.Preferences.ApiUrl = backend.Url;
    }

    public void Dispose() { backend.Dispose(); Directory.Delete(root, true); }

    /// <summary>
    /// This takes the last log line that contains " code &lt;email&gt; ". A resent code therefore
    /// wins, and the spaces keep one address from matching inside a longer one. The code is the
    /// line's last space-separated word.
    /// </summary>
    private string LoggedCode(string email) =>
        File.ReadLines(Path.Combine(root, "backend.log")).Last(line => line.Contains(" code " + email + " ")).Split(' ')[^1];

    /// <summary>
    /// A fresh AccountService over the shared store requests a code and signs in with the logged
    /// one.
    /// </summary>
    private async Task<AccountService> SignedIn(string email = "trader@example.com")
    {
        var account = new AccountService(store);
        await account.SendCodeAsync(email);
        await account.SignInAsync(email, LoggedCode(email));
        return account;
    }

    [Fact]
    public async Task SignIn_restore_and_sign_out()
    {
        var account = new AccountService(store);
        // Before any sign-in the store holds no session, so RestoreAsync reports false.
        Assert.False(await account.RestoreAsync());
        await account.SendCodeAsync("trader@example.com");
        // A wrong code throws AccountSessionException and leaves the service signed out.
        await Assert.ThrowsAsync<AccountSessionException>(() => account.SignInAsync("trader@example.com", "not-the-code"));
        Assert.False(account.Authenticated);
        await account.SignInAsync("trader@example.com", LoggedCode("trader@example.com"));
        Assert.True(account.Authenticated);
        // After sign-in, RestoreAsync succeeds, which shows the session was saved to the store.
        Assert.True(await account.RestoreAsync());

        var profile = await account.GetProfileAsync();
        Assert.Equal("trader@example.com", profile.Email);
        Assert.True(account.Overview.IsMember);
        Assert.False(account.Overview.SubscriptionActive);

        // SignOut clears both the live and the stored session: RestoreAsync fails, and profile
        // calls throw AccountSessionException.
        account.SignOut();
        Assert.False(account.Authenticated);
        Assert.False(await account.RestoreAsync());
        await Assert.ThrowsAsync<AccountSessionException>(() => account.GetProfileAsync());
    }

    [Fact]
    public async Task A_changed_server_address_applies_from_the_next_start()
    {
        using var second = new LynxBackend(ProductServiceTests.FreePort(), Path.Combine(root, "second.log"));
        second.Start();
        var account = await SignedIn();
        // ApiUrl is changed only after the session exists. The existing service keeps talking to
        // the first backend.
        store.Preferences.ApiUrl = second.Url;
        // The session stays with the server it came from, until the next start reaches the second.
        Assert.Equal("trader@example.com", (await account.GetProfileAsync()).Email);
        // A new AccountService reads the changed ApiUrl, so its code request lands in the second
        // backend's log.
        await new AccountService(store).SendCodeAsync("new@example.com");
        Assert.Contains(" code new@example.com ", File.ReadAllText(Path.Combine(root, "second.log")));
    }

    [Fact]
    public async Task Testing_programme_submits_the_current_stage()
    {
        var account = await SignedIn();
        Assert.Equal("NOT_ENROLLED", (await account.GetTestingAsync()).Status);
        // The milestones are enrolled out of order (m2 before m1) to show that Stages orders them
        // by sortOrder.
        backend.EnrolTesting("trader@example.com", new JsonObject
        {
            ["status"] = "ACTIVE", ["earnedTestingLc"] = "3", ["pendingTestingLc"] = "1", ["allowedActions"] = new JsonArray("SUBMIT_MILESTONE"),
            ["milestones"] = new JsonArray(
                new JsonObject { ["id"] = "m2", ["name"] = "Практика", ["status"] = "IN_PROGRESS", ["sortOrder"] = 2 },
                new JsonObject { ["id"] = "m1", ["name"] = "Введение", ["status"] = "APPROVED", ["sortOrder"] = 1 })
        });
        var programme = await account.GetTestingAsync();
        Assert.Equal(["m1", "m2"], programme.Stages.Select(s => s.Id));
        // The stage marked IN_PROGRESS, m2, is the current one, even though m1 sorts first.
        Assert.Equal("m2", programme.Current!.Id);
        await account.SubmitAsync("m2", "notes");
        // After sorting, m2 is at index 1, and its status becomes SUBMITTED.
        Assert.Equal("SUBMITTED", (await account.GetTestingAsync()).Stages[1].Status);
        // Submitting the already approved m1 fails with an HTTP error from the server.
        await Assert.ThrowsAsync<HttpRequestException>(() => account.SubmitAsync("m1", "again"));
    }

    [Fact]
    public async Task Trading_context_is_selected_against_the_server_revision()
    {
        var account = await SignedIn();
        var start = await account.GetTradingContextAsync();
        // A new account starts UNSELECTED at selection revision 0.
        Assert.Equal(("UNSELECTED", 0L), (start.ContextType, start.SelectionRevision));
        var cards = await account.GetTradingContractsAsync();
        Assert.Equal(["personal", "profit-days"], cards.Select(c => c.Id));
        var personal = cards[0];

        // The selection is made against revision 0 and raises the revision to 1.
        var selected = await account.SelectTradingContextAsync("r1", 0, "PERSONAL", personal.ContractId, "", null);
        Assert.True(selected.Ready);
        Assert.Equal(1, selected.SelectionRevision);
        // Repeating the selection with the old revision 0 is refused with
        // SELECTION_REVISION_CONFLICT.
        var stale = await Assert.ThrowsAsync<TradingContractApiException>(() => account.SelectTradingContextAsync("r2", 0, "PERSONAL", personal.ContractId, "", null));
        Assert.Equal("SELECTION_REVISION_CONFLICT", stale.Code);
    }

    [Fact]
    public async Task Profit_days_accept_activate_select_and_finish()
    {
        var account = await SignedIn();
        var offered = (await account.GetProfitDaysAsync())!;
        Assert.True(offered.CanActivate);
        // Activation before the terms version is accepted is refused with 409 Conflict.
        var refused = await Assert.ThrowsAsync<TradingContractApiException>(() => account.ActivateProfitDaysAsync(offered.ContractId, offered.CurrentVersion));
        Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);

        await account.AcceptProfitDaysVersionAsync(offered.ContractId, offered.CurrentVersion);
        await account.ActivateProfitDaysAsync(offered.ContractId, offered.CurrentVersion);
        var active = (await account.GetProfitDaysAsync())!;
        Assert.True(active.CanTrade && active.CanFinish && active.Preview && !active.MonetaryEligible);
        Assert.Equal(active.AttemptId, await account.GetActiveProfitDaysAttemptIdAsync(active.ContractId));

        // Choosing Profit Days as the first context needs the personal check ticket the terminal has the server issue.
        var unchecked_ = await Assert.ThrowsAsync<TradingContractApiException>(() => account.SelectTradingContextAsync("p1", 0, "PROFIT_DAYS", active.ContractId, active.AttemptId, null));
        Assert.Equal("PERSONAL_STATE_UNKNOWN", unchecked_.Code);
        // The ticket request is sent by hand with the session's bearer token and the store's
        // device id. It reports a complete, quiesced personal state with nothing open at revision
        // 0.
        using var check = new HttpRequestMessage(HttpMethod.Post, backend.Url + "/api/billing/trading-context/personal-check")
        { Content = JsonContent.Create(new { selectionRevision = 0, complete = true, quiesced = true, positions = 0, workingOrders = 0, pendingCommands = 0 }) };
        check.Headers.Authorization = new("Bearer", account.SessionToken);
        check.Headers.Add("X-Device-ID", store.Preferences.DeviceId);
        using var http = new HttpClient();
        using var issued = await http.SendAsync(check);
        var ticket = JsonNode.Parse(await issued.Content.ReadAsStringAsync())!["personalCheckId"]!.GetValue<string>();
        var selection = await account.SelectTradingContextAsync("p2", 0, "PROFIT_DAYS", active.ContractId, active.AttemptId, ticket);
        Assert.True(selection.Ready);

        // An answer lost on the way leaves a pending finish, which is reconciled under its own id.
        backend.Stop();
        await Assert.ThrowsAsync<HttpRequestException>(() => account.FinishProfitDaysAsync(active, selection));
        Assert.True(account.HasPendingFinish(active));
        backend.Start();
        var before = (await account.GetProfitDaysAsync())!;
        // Once the backend is back, the pending finish is reconciled and cleared.
        Assert.NotNull(await account.ReconcileFinishAsync(before));
        Assert.False(account.HasPendingFinish(before));

        var finished = (await account.GetProfitDaysAsync())!;
        Assert.True(finished.HasFinalResult && !finished.CanTrade && !finished.CanFinish);
        var after = await account.GetTradingContextAsync();
        // After the finish, the selected context is BLOCKED with CONTRACT_NOT_ACTIVE, yet the
        // finished contract can still be viewed.
        Assert.Equal(("BLOCKED", "CONTRACT_NOT_ACTIVE"), (after.Availability, after.UnavailableReason));
        Assert.True(finished.CanViewSelectedLifecycle(after));
        // Once the contract has finished, asking for an active attempt id throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => account.GetActiveProfitDaysAttemptIdAsync(finished.ContractId));
    }
}
