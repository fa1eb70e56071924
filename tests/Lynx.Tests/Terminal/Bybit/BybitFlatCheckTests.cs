using System.Security.Cryptography;
using System.Text;
using Lynx.Tests.Adapters;
using TickTerminalBench;
using UnityEngine;
using Xunit;

namespace Lynx.Tests.Terminal;

/// <summary>
/// The real-account check that sizing runs before it trusts the exchange balance
/// (TradeStateSimulator → BybitPrivateClient.IsFlatForUpdateAsync): signed position and open-order
/// reads from the Bybit venue stand-in, which the terminal's REST origin follows.
/// </summary>
[Collection("Venue")]
public sealed class BybitFlatCheckTests : IDisposable
{
    readonly BybitVenue venue = new();
    readonly HttpClient trader;
    readonly GameObject core = new("Bybit private");
    readonly string credentials = Path.Combine(UserDataStore.Instance.DatabasePath, "settings", "bybit_private_json.txt");
    readonly byte[] saved;

    public BybitFlatCheckTests()
    {
        trader = venue.Client();
        saved = File.Exists(credentials) ? File.ReadAllBytes(credentials) : null;
    }

    public void Dispose()
    {
        UnityEngine.Object.DestroyImmediate(core);
        if (saved != null) File.WriteAllBytes(credentials, saved); else File.Delete(credentials);
        trader.Dispose();
        venue.Dispose();
    }

    /// <summary>An order sent to the venue by another client of the same account.</summary>
    async Task Post(string path, string body)
    {
        string stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
        var request = new HttpRequestMessage(HttpMethod.Post, venue.RestUrl + path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add("X-BAPI-API-KEY", BybitVenue.Key);
        request.Headers.Add("X-BAPI-TIMESTAMP", stamp);
        request.Headers.Add("X-BAPI-RECV-WINDOW", "5000");
        request.Headers.Add("X-BAPI-SIGN", Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(BybitVenue.Secret),
            Encoding.UTF8.GetBytes(stamp + BybitVenue.Key + "5000" + body))).ToLowerInvariant());
        Assert.Contains("\"retCode\":0", await (await trader.SendAsync(request)).Content.ReadAsStringAsync());
    }

    static string Market(string side, string link) =>
        "{\"category\":\"linear\",\"symbol\":\"BTCUSDT\",\"side\":\"" + side + "\",\"orderType\":\"Market\",\"qty\":\"0.1\",\"positionIdx\":0,\"orderLinkId\":\"" + link + "\"}";

    [Fact]
    public async Task RestingOrdersAndOpenPositionsAtTheVenueFailTheFlatCheckUntilGoneAndARefusedReadFailsClosed()
    {
        var client = core.AddComponent<BybitPrivateClient>();
        client.TransportOverride = venue.Client();
        client.Configure(BybitVenue.Key, BybitVenue.Secret, false, false);
        Assert.True(await client.IsFlatForUpdateAsync()); // the empty one-way position row counts as flat

        await Post("/v5/order/create", "{\"category\":\"linear\",\"symbol\":\"BTCUSDT\",\"side\":\"Buy\",\"orderType\":\"Limit\",\"qty\":\"0.5\",\"price\":\"90\",\"timeInForce\":\"GTC\",\"positionIdx\":0,\"orderLinkId\":\"other-1\"}");
        Assert.False(await client.IsFlatForUpdateAsync());
        await Post("/v5/order/cancel", "{\"category\":\"linear\",\"symbol\":\"BTCUSDT\",\"orderLinkId\":\"other-1\"}");
        Assert.True(await client.IsFlatForUpdateAsync());
        // A filled market buy leaves an open position; closing it leaves the account flat again.
        await Post("/v5/order/create", Market("Buy", "other-2"));
        Assert.False(await client.IsFlatForUpdateAsync());
        await Post("/v5/order/create", Market("Sell", "other-3"));
        Assert.True(await client.IsFlatForUpdateAsync());

        // A signature the venue refuses is not read as flat.
        client.Configure(BybitVenue.Key, "wrong-secret", false, false);
        Assert.False(await client.IsFlatForUpdateAsync());
    }
}
