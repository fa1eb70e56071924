using System.Globalization;
using Lynx.Tests.Adapters;
using Lynx.Trading;
using TickTerminalBench.BingX;
using Xunit;

namespace Lynx.Tests.Terminal;

[Collection("Terminal player")]
public class BingXRecoveryTests
{
    public BingXRecoveryTests() => TerminalPlayer.Restart();

    [Fact]
    public async Task ACancelWhoseAnswerIsLostStaysJournaledAndARestartedSessionResolvesItFromTheVenue()
    {
        using var venue = new BingXVenue { Hedge = true };
        // Once the terminal runs in this process, its licence gates every exchange write.
        BingXTradingTests.Licence(true);
        string journals = Path.Combine(Path.GetTempPath(), "lynx-bingx-" + Guid.NewGuid().ToString("N"));
        // A resting LIMIT buy on the account, placed on the venue as the exchange takes it.
        using (var client = venue.Client())
        {
            var order = new Dictionary<string, string> { ["symbol"] = BingXVenue.Symbol, ["side"] = "BUY", ["positionSide"] = "LONG", ["type"] = "LIMIT", ["quantity"] = "1",
                ["price"] = "90", ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture), ["recvWindow"] = "5000" };
            var request = new HttpRequestMessage(HttpMethod.Post, venue.RestUrl + "/openApi/swap/v2/trade/order?" + BingXProtocol.SignedQuery(order, BingXVenue.Secret));
            request.Headers.Add("X-BX-APIKEY", BingXVenue.Key);
            (await client.SendAsync(request)).EnsureSuccessStatusCode();
        }
        string orderId = (string)venue.Orders.Single()["orderId"];

        var route = new VenueRoute(venue);
        using (var session = new BingXSession(BingXVenue.Key, BingXVenue.Secret, true, journals, new HttpClient(route)))
        {
            session.Permission = () => true; session.MaximumNotional = () => 1000m; session.Armed = true;
            // The first account read of a new session, as the terminal's refresh makes it.
            var refreshed = await session.RefreshAccount();
            Assert.NotEqual(TradingCommandOutcome.Rejected, refreshed.Outcome);
            BingXOpenOrder resting = Assert.Single(session.Orders);
            Assert.Equal(orderId, resting.Id);

            // The venue cancels the order, but its answer never arrives: the outcome is unknown.
            route.LoseAnswerOf = "/openApi/swap/v2/trade/order";
            await session.Cancel(resting);
            Assert.Equal("CANCELLED", (string)venue.Orders.Single()["status"]);
            Assert.NotNull(session.Pending);
            Assert.Equal("cancel", session.Pending.Action);
        }

        // After a restart the journal is read back; reconciling finds the order terminal and clears it.
        route.LoseAnswerOf = null;
        using (var restarted = new BingXSession(BingXVenue.Key, BingXVenue.Secret, true, journals, new HttpClient(route)))
        {
            Assert.Equal(orderId, restarted.Pending.OrderId);
            await restarted.ReconcileUnknown();
            Assert.Null(restarted.Pending);
            Assert.False(restarted.Armed);
            Assert.Contains(orderId, Assert.Single(restarted.Resolutions).Evidence);
            Assert.Empty(restarted.Orders);
        }
        Assert.Single(venue.Orders); // nothing was resent
        Directory.Delete(journals, true);
        BingXTradingTests.Licence(false);
    }
}
