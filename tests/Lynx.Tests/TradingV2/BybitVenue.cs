// The exchange stand-in's Bybit venue (stubs/LynxExchange) for the A02 tests, with one account and
// the flow off: LYNX_BYBIT_API_URL points Lynx.TradingV2 at its plain port. It counts the creates
// and order reads it receives, and can drop a create's answer after keeping the order.
using Lynx.Stubs;

namespace Lynx.Tests.TradingV2;

public sealed class BybitVenue : BybitExchange
{
    public const string Key = "venue-key", Secret = "venue-secret", Uid = "12345";
    public int Creates, OrderReads;
    /// <summary>When set, a create is kept but its connection is dropped before any answer.</summary>
    public volatile bool DropCreateAnswers;
    public string Url => PlainUrl + "/";

    public BybitVenue() : base(flow: false)
    {
        AddKey(Key, Secret, Uid);
        foreach (string symbol in new[] { "BTCUSDT", "ETHUSDT", "SOLUSDT", "XRPUSDT" }) List(symbol, 25000m, 0.1m, 0.001m);
        Point("LYNX_BYBIT_API_URL", Url);
    }

    protected override (int, string) Answer(VenueRequest request)
    {
        var answer = base.Answer(request);
        if (answer.Item2.Contains("\"retCode\":10004")) return answer;
        if (request.Path == "/v5/order/create") { Creates++; if (DropCreateAnswers) return (0, null); }
        if (request.Path is "/v5/order/realtime" or "/v5/order/history" && request.Param("orderLinkId") != null) OrderReads++;
        return answer;
    }

    public string OrderId(string orderLinkId) { lock (Gate) return (string)Accounts[Key].Orders.First(o => (string)o["orderLinkId"] == orderLinkId)["orderId"]; }
}
