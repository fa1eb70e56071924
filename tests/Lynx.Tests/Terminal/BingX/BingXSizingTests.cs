using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Lynx.Tests.Adapters;
using Lynx.Trading;
using TickTerminalBench;
using TickTerminalBench.BingX;
using Xunit;

namespace Lynx.Tests.Terminal;

/// <summary>
/// The session's REST origin is fixed to the exchange's hosts, so the test hands it the transport it
/// accepts: requests for the VST host go to the BingX venue stand-in, and the last-price read, which
/// the stand-in does not serve, is answered from the stand-in's mark.
/// </summary>
sealed class VenueRoute(BingXVenue venue) : HttpMessageHandler
{
    readonly HttpClient client = venue.Client();
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        Assert.Equal("open-api-vst.bingx.com", request.RequestUri!.Host);
        if (request.RequestUri.AbsolutePath == "/openApi/swap/v2/quote/price")
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"code\":0,\"msg\":\"\",\"data\":{\"symbol\":\"" + BingXVenue.Symbol + "\",\"price\":\""
                + venue.Mark.ToString(CultureInfo.InvariantCulture) + "\",\"time\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "}}", Encoding.UTF8, "application/json") };
        var copy = new HttpRequestMessage(request.Method, venue.RestUrl + request.RequestUri.PathAndQuery);
        foreach (var header in request.Headers) copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
        var response = await client.SendAsync(copy, cancellation);
        string path = request.RequestUri.AbsolutePath;
        if (path != "/openApi/swap/v2/user/positions" && path != "/openApi/swap/v2/trade/leverage") return response;
        var body = JsonNode.Parse(await response.Content.ReadAsStringAsync(cancellation))!;
        if (body["data"] is JsonObject leverage && request.Method == HttpMethod.Get)
            foreach (var side in new[] { "availableLongVol", "availableShortVol" }) leverage[side] = Math.Round(venue.Available * venue.Leverage / venue.Mark, 4).ToString(CultureInfo.InvariantCulture);
        if (body["data"] is JsonArray rows)
            foreach (var row in rows.Where(r => decimal.Parse((string)r!["positionAmt"]!, CultureInfo.InvariantCulture) == 0m).ToArray()) rows.Remove(row);
        response.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return response;
    }
}

[Collection("Venue")]
public class BingXSizingTests
{
    [Fact]
    public async Task SizesAnEntryFromRiskAndStopAndRefusesOneOverTheLimits()
    {
        using var venue = new BingXVenue();
        string journals = Path.Combine(Path.GetTempPath(), "lynx-bingx-" + Guid.NewGuid().ToString("N"));
        using var session = new BingXSession(BingXVenue.Key, BingXVenue.Secret, true, journals, new HttpClient(new VenueRoute(venue)));
        decimal permitted = 1000m;
        session.MaximumNotional = () => permitted;
        var instrument = new InstrumentKey(session.Connection.Venue, "LINEAR", BingXVenue.Symbol);
        var settings = new RiskSizingSettings { RiskCapPercent = 1f, CostReservePercent = .15f, MarginBudgetPercent = 20f, MaxLeverage = 5 };

        // Equity 1000 and a 1% risk cap; the 1.8% stop plus two ticks (0.2%) and the 0.15% reserve
        // give a notional of 10 / 2.15% = 465.12, carried by the 200 USDT margin budget at 3x.
        BingXSizingPreview preview = await session.CalculateSizing(instrument, settings, 1.8);
        Assert.True(preview.Result.Valid, preview.Result.Message);
        Assert.Equal(1000d, preview.Result.Equity);
        Assert.Equal(2.0, preview.Result.StopPercent, 9);
        Assert.Equal(465.116, preview.Result.Notional, 3);
        Assert.Equal(3, preview.Result.Leverage);
        Assert.Equal(155.039, preview.Result.Margin, 3);
        Assert.Equal(100m, preview.Price);
        Assert.Equal(4.6511m, preview.Quantity);
        Assert.Equal(PositionSide.Long, preview.Side);
        Assert.Empty(venue.Orders); // sizing reads only

        // The same plan above the permitted notional (465.12 with 2% headroom > 400) is refused.
        permitted = 400m;
        preview = await session.CalculateSizing(instrument, settings, 1.8);
        Assert.False(preview.Result.Valid);
        Assert.StartsWith("Exchange sizing limit:", preview.Result.Message);

        // Settings beyond the allowed leverage are refused before anything is read.
        settings.MaxLeverage = 21;
        var refused = await Assert.ThrowsAsync<ArgumentException>(() => session.CalculateSizing(instrument, settings, 1.8));
        Assert.Equal("Maximum leverage must be 1–20.", refused.Message);
        Directory.Delete(journals, true);
    }
}
