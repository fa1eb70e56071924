using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Lynx.Tests.Adapters;
using Xunit;

namespace Lynx.Tests.Terminal;

/// <summary>
/// The transport the test hands the session (whose REST origin the venue's LYNX_BINGX_API_URL sets):
/// requests reach the BingX venue stand-in, and the last-price read, which the stand-in does not serve,
/// is answered from the stand-in's mark. The stand-in lists a flat account as
/// one empty BOTH row while the exchange lists open positions only, so empty rows are left out; the leverage
/// read gains the volume the free margin carries on each side, as the exchange reports it.
/// </summary>
sealed class VenueRoute(BingXVenue venue) : HttpMessageHandler
{
    readonly HttpClient client = venue.Client();
    /// <summary>Requests on this path reach the venue, but their answer is lost on the way back.</summary>
    public string LoseAnswerOf;
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        Assert.StartsWith(venue.RestUrl, request.RequestUri!.ToString());
        if (request.RequestUri.AbsolutePath == "/openApi/swap/v2/quote/price")
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"code\":0,\"msg\":\"\",\"data\":{\"symbol\":\"" + BingXVenue.Symbol + "\",\"price\":\""
                + venue.Mark.ToString(CultureInfo.InvariantCulture) + "\",\"time\":" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + "}}", Encoding.UTF8, "application/json") };
        string path = request.RequestUri.AbsolutePath;
        var copy = new HttpRequestMessage(request.Method, venue.RestUrl + request.RequestUri.PathAndQuery);
        foreach (var header in request.Headers) copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
        var response = await client.SendAsync(copy, cancellation);
        if (path == LoseAnswerOf) throw new HttpRequestException("connection reset");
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
