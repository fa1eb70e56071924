/*
 * Stand-in for the exchanges (Bybit, Binance's trade stream; BingX joins in Start), which cannot be
 * had here. Each venue listens on 127.0.0.1 over HTTPS/WSS under a certificate made at start (the
 * adapters accept only https origins), plus a plain http/ws port beside it, and does the exchange's
 * work from its own state: accounts per API key, order books, positions and a generated trade flow
 * (see BybitExchange). The certificate, one for every venue, is written as PEM; a run trusts it
 * with SSL_CERT_FILE.
 *   dotnet run --project stubs/LynxExchange -- --port 5190 [--key K --secret S]... [--cert lynx-exchange.pem]
 * As a library (tests): new LynxExchange(0), Start(), Url, Bybit.AddKey(key, secret), Stop().
 */
namespace Lynx.Stubs;

public sealed class LynxExchange : IDisposable
{
    private readonly int port;
    public BybitExchange Bybit { get; private set; }
    /// <summary>Every venue the stand-in runs.</summary>
    public readonly List<LocalVenue> Venues = [];
    /// <summary>Bybit's REST origin (https); its streams are wss on the same port.</summary>
    public string Url => Bybit?.RestUrl;

    /// <summary>Bybit listens on port (TLS) and port + 1 (plain); 0 picks free ports.</summary>
    public LynxExchange(int port) { this.port = port; }

    public void Start()
    {
        Venues.Add(Bybit = new BybitExchange(port, port == 0 ? 0 : port + 1));
        Venues.Add(BingXExchange.Open(port == 0 ? 0 : port + 2));
    }

    public void Stop() { foreach (var venue in Venues) venue.Dispose(); Venues.Clear(); Bybit = null; }
    public void Dispose() => Stop();

    public static void Main(string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        using var exchange = new LynxExchange(int.Parse(Option("--port") ?? "5190"));
        exchange.Start();
        foreach (var venue in exchange.Venues) venue.Log = Console.Out;
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--key" && Array.IndexOf(args, "--secret", i) is var s and > 0 && s + 1 < args.Length) exchange.Bybit.AddKey(args[i + 1], args[s + 1]);
        string pem = Path.GetFullPath(Option("--cert") ?? "lynx-exchange.pem");
        exchange.Bybit.WriteCertificate(pem);
        string socket = "wss://" + exchange.Url[8..];
        Console.WriteLine($"Lynx exchange stand-in: Bybit REST {exchange.Url}, public {socket}/v5/public/linear, private {socket}/v5/private, Binance {socket}/ws/<symbol>@trade;");
        Console.WriteLine($"  plain {exchange.Bybit.PlainUrl} (ws too); markets {string.Join(",", exchange.Bybit.Markets.Keys)}; keys {string.Join(",", exchange.Bybit.Accounts.Keys)}; certificate {pem}.");
        Console.WriteLine($"  Point a run at it: SSL_CERT_FILE={pem} LYNX_BYBIT_API_URL={exchange.Url} LYNX_BYBIT_WS_URL={socket}/v5/private LYNX_BINANCE_WS_URL={socket}");
        Console.WriteLine("Ctrl+C ends it.");
        Thread.Sleep(Timeout.Infinite);
    }
}
