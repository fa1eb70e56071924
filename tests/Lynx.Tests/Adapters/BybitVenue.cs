// The exchange stand-in's Bybit venue (stubs/LynxExchange) with the tests' one account and its flow
// off, so the price moves only as a test sets Mark; the adapters' settings point at it.
using System.Text.Json.Nodes;
using Lynx.Stubs;

namespace Lynx.Tests.Adapters;

public sealed class BybitVenue : BybitExchange
{
    public const string Key = "bybit-key", Secret = "bybit-secret", Symbol = "BTCUSDT";
    readonly Account account;
    public decimal Available => account.Available;
    public decimal Leverage => account.Leverage;
    public int Mode => account.Mode;
    public decimal Mark { get => Markets[Symbol].Last; set => Markets[Symbol].Last = value; }
    /// <summary>One trade at price, as the venue's flow prints it: resting limits it reaches fill.</summary>
    public void Trade(decimal price) { lock (Gate) Print(Markets[Symbol], price, 1m, "Sell", Now()); }
    public List<JsonObject> Orders => account.Orders;
    public List<JsonObject> Executions => account.Executions;
    public List<JsonObject> ClosedPnl => account.ClosedPnl;
    /// <summary>Open position of the symbol per positionIdx.</summary>
    public Dictionary<int, JsonObject> Positions => account.Positions.Values.Where(p => (string)p["symbol"] == Symbol).ToDictionary(p => (int)p["positionIdx"]);

    public BybitVenue() : base(flow: false)
    {
        account = AddKey(Key, Secret);
        Mark = 100m;
        Point("LYNX_BYBIT_API_URL", RestUrl);
        Point("LYNX_BYBIT_WS_URL", StreamUrl);
    }
}
