using Lynx.Tests.Adapters;
using Xunit;

namespace Lynx.Tests.Terminal;

/// <summary>
/// The transport the test hands the session (whose REST origin the venue's LYNX_BINGX_API_URL sets):
/// requests reach the BingX venue stand-in, the answer of a request on LoseAnswerOf is lost on the way back, and
/// AfterAnswerOf lets the venue change once it has answered.
/// </summary>
sealed class VenueRoute(BingXVenue venue) : HttpMessageHandler
{
    readonly HttpClient client = venue.Client();
    /// <summary>Requests on this path reach the venue, but their answer is lost on the way back.</summary>
    public string LoseAnswerOf;
    /// <summary>Runs once the venue has answered a request on this path, before the answer returns.</summary>
    public (string Path, Action Then) AfterAnswerOf;
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        Assert.StartsWith(venue.RestUrl, request.RequestUri!.ToString());
        var copy = new HttpRequestMessage(request.Method, request.RequestUri);
        foreach (var header in request.Headers) copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
        var response = await client.SendAsync(copy, cancellation);
        if (request.RequestUri.AbsolutePath == LoseAnswerOf) throw new HttpRequestException("connection reset");
        if (request.RequestUri.AbsolutePath == AfterAnswerOf.Path) AfterAnswerOf.Then();
        return response;
    }
}
