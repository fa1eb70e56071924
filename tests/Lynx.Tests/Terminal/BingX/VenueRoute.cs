using Lynx.Tests.Adapters;
using Xunit;

namespace Lynx.Tests.Terminal;

/// <summary>
/// The transport the test hands the session (whose REST origin the venue's LYNX_BINGX_API_URL sets):
/// requests reach the BingX venue stand-in, and the answer of a request on LoseAnswerOf is lost on the way back.
/// </summary>
sealed class VenueRoute(BingXVenue venue) : HttpMessageHandler
{
    readonly HttpClient client = venue.Client();
    /// <summary>Requests on this path reach the venue, but their answer is lost on the way back.</summary>
    public string LoseAnswerOf;
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        Assert.StartsWith(venue.RestUrl, request.RequestUri!.ToString());
        var copy = new HttpRequestMessage(request.Method, request.RequestUri);
        foreach (var header in request.Headers) copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
        var response = await client.SendAsync(copy, cancellation);
        if (request.RequestUri.AbsolutePath == LoseAnswerOf) throw new HttpRequestException("connection reset");
        return response;
    }
}
