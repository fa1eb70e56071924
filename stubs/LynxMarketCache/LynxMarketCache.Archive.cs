/*
 * The market cache stand-in's durable archive (version 3: /api/v3/history/*, /api/v3/market/*), which the
 * terminal's BingX chart reads: the instruments it holds, their status, pages of trades in archive
 * sequence, collection demand, and the active and signal universes, all from the trades it keeps.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Lynx.Stubs;

public sealed partial class LynxMarketCache
{
    private const int ArchivePageRows = 1000;
    private string StoreId => "lynx-cache-" + Convert.ToHexString(instance, 0, 4).ToLowerInvariant();

    private static JsonObject Identity(string exchangeName, string symbol) => new() { ["exchange"] = exchangeName, ["market"] = "LINEAR", ["symbol"] = symbol, ["environment"] = 1 };

    private static JsonObject Coverage(long lastReceiveMs) => new() { ["exchangeCompleteness"] = "unverified", ["basis"] = "collector_receive_utc", ["writerFailed"] = false,
        ["gapsCoalesced"] = false, ["gaps"] = new JsonArray(), ["lastDurableReceiveMs"] = lastReceiveMs.ToString(CultureInfo.InvariantCulture) };

    private async Task ServeArchive(HttpListenerContext context, string path)
    {
        JsonObject body = context.Request.HasEntityBody ? JsonNode.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync()) as JsonObject ?? [] : [];
        string method = context.Request.HttpMethod, now = Now.ToString(CultureInfo.InvariantCulture);
        JsonObject reply = new() { ["version"] = 3, ["storeId"] = StoreId };
        List<(string Exchange, string Symbol, Market Market)> held;
        lock (gate) held = markets.Select(m => (m.Key[..m.Key.IndexOf(':')], m.Key[(m.Key.IndexOf(':') + 1)..], m.Value)).OrderBy(m => m.Item1 + ":" + m.Item2, StringComparer.Ordinal).ToList();
        int status = 200;
        switch (method, path)
        {
            case ("GET", "/api/v3/history/instruments"):
                reply["instruments"] = new JsonArray(held.Select(h => (JsonNode)Identity(h.Exchange, h.Symbol)).ToArray());
                break;
            case ("GET", "/api/v3/history/status"):
                reply["instance"] = Convert.ToHexString(instance).ToLowerInvariant();
                reply["writerFailed"] = false;
                lock (gate) reply["partitions"] = new JsonArray(held.Select(h => (JsonNode)new JsonObject { ["instrument"] = Identity(h.Exchange, h.Symbol),
                    ["coverage"] = Coverage(h.Market.Arrived.Count > 0 ? h.Market.Arrived[^1].ReceiveMs : 0) }).ToArray());
                break;
            case ("POST", "/api/v3/history/trades"):
                status = Page(body, reply);
                break;
            case ("POST" or "DELETE", "/api/v3/history/demand"):
                var instrument = body["instrument"] as JsonObject ?? [];
                string exchangeName = (string?)instrument["exchange"] ?? "", symbol = (string?)instrument["symbol"] ?? "";
                if (exchangeName.Length == 0 || symbol.Length == 0) { status = 400; reply["error"] = "invalid_instrument"; break; }
                if (method == "POST") MarketOf(exchangeName, symbol);
                reply["consumerId"] = (string?)body["consumerId"] ?? "";
                reply["state"] = method == "POST" ? "ready" : "released";
                reply["ready"] = method == "POST";
                reply["leaseExpiresMs"] = (Now + 60000).ToString(CultureInfo.InvariantCulture);
                reply["instrument"] = Identity(exchangeName, symbol);
                break;
            case ("GET", "/api/v3/market/instruments"):
                reply["updatedMs"] = now; reply["stale"] = false;
                reply["instruments"] = new JsonArray(held.Select(h => (JsonNode)new JsonObject { ["instrument"] = Identity(h.Exchange, h.Symbol), ["background"] = true,
                    ["desired"] = true, ["archive"] = true, ["state"] = "ready" }).ToArray());
                break;
            case ("GET", "/api/v3/market/active"):
            case ("GET", "/api/v3/market/universe"):
                long since = Now - 30000;
                var rates = new List<(string Exchange, string Symbol, double Tps)>();
                lock (gate) foreach (var h in held) rates.Add((h.Exchange, h.Symbol, (h.Market.ByTime.Count - Lower(h.Market.ByTime, since)) / 30.0));
                bool Excluded(string symbol) => symbol.Replace("-", "") is "BTCUSDT" or "ETHUSDT";
                reply["updatedMs"] = now; reply["stale"] = false;
                if (path.EndsWith("active", StringComparison.Ordinal))
                    reply["instruments"] = new JsonArray(rates.Where(r => r.Tps > 1.0 && !Excluded(r.Symbol)).OrderByDescending(r => r.Tps).Take(512)
                        .Select(r => (JsonNode)new JsonObject { ["instrument"] = Identity(r.Exchange, r.Symbol), ["tps30s"] = r.Tps }).ToArray());
                else
                {
                    // The busiest thirty trade, the next hundred watch, the rest (and the excluded pairs) stay out of the signal universe.
                    var ranked = rates.OrderByDescending(r => r.Tps).ThenBy(r => r.Symbol, StringComparer.Ordinal).ToList();
                    int trading = 0, watched = 0;
                    reply["policy"] = "bybit-go-5m-v1";
                    reply["instruments"] = new JsonArray(ranked.Select(r => (JsonNode)new JsonObject { ["instrument"] = Identity(r.Exchange, r.Symbol),
                        ["universe"] = Excluded(r.Symbol) || r.Tps <= 0 ? "DU" : trading++ < 30 ? "TU" : watched++ < 100 ? "WU" : "DU" }).ToArray());
                }
                break;
            default:
                status = 404; reply = new JsonObject { ["error"] = "not_found" };
                break;
        }
        await Reply(context, status, Encoding.UTF8.GetBytes(reply.ToJsonString()), "application/json");
    }

    /// <summary>
    /// One page of an instrument's trades in [startMs, endMs) in archive (arrival) sequence, at most
    /// 1000 rows after the continuation, below the anchor fixed by the first page (the newest sequence then);
    /// a continuation from before the trades still kept answers 410, so the walk restarts.
    /// </summary>
    private int Page(JsonObject request, JsonObject reply)
    {
        var instrument = request["instrument"] as JsonObject ?? [];
        string exchangeName = (string?)instrument["exchange"] ?? "", symbol = (string?)instrument["symbol"] ?? "", continuation = (string?)request["continuation"] ?? "";
        if (!long.TryParse((string?)request["startMs"], out long startMs) || !long.TryParse((string?)request["endMs"], out long endMs) || exchangeName.Length == 0 || symbol.Length == 0)
        { reply["error"] = "invalid_request"; return 400; }
        var market = MarketOf(exchangeName, symbol);
        ulong after = 0, anchor = 0;
        var next = continuation.Split(':');
        if (continuation.Length > 0 && (next.Length != 2 || !ulong.TryParse(next[0], out after) || !ulong.TryParse(next[1], out _))) { reply["error"] = "invalid_continuation"; return 400; }
        var rows = new JsonArray();
        ulong last = after;
        bool done = true;
        lock (gate)
        {
            ulong total = market.Dropped + (ulong)market.Arrived.Count;
            anchor = continuation.Length > 0 ? ulong.Parse(next[1], CultureInfo.InvariantCulture) : total;
            if (anchor > total) { reply["error"] = "archive_changed"; return 409; }
            if (continuation.Length > 0 && after < market.Dropped) { reply["error"] = "retention_truncated"; return 410; }
            for (ulong seq = Math.Max(after, market.Dropped) + 1; seq <= anchor; seq++)
            {
                var t = market.Arrived[(int)(seq - market.Dropped) - 1];
                if (t.TimeMs < startMs || t.TimeMs >= endMs) continue;
                if (rows.Count == ArchivePageRows) { done = false; break; }
                rows.Add(new JsonObject { ["id"] = t.Id, ["sourceId"] = t.Id, ["sequence"] = t.Seq.ToString(CultureInfo.InvariantCulture),
                    ["exchangeMs"] = t.TimeMs.ToString(CultureInfo.InvariantCulture), ["receiveMs"] = t.ReceiveMs.ToString(CultureInfo.InvariantCulture),
                    ["side"] = t.Buy ? "B" : "S", ["price"] = t.Price, ["size"] = t.Size });
                last = t.Seq;
            }
            reply["instance"] = Convert.ToHexString(instance).ToLowerInvariant();
            reply["coverage"] = Coverage(market.Arrived.Count > 0 ? market.Arrived[^1].ReceiveMs : 0);
            reply["retentionTruncated"] = market.Dropped > 0 && startMs < market.Arrived[0].TimeMs;
        }
        reply["startMs"] = startMs.ToString(CultureInfo.InvariantCulture); reply["endMs"] = endMs.ToString(CultureInfo.InvariantCulture);
        reply["order"] = "archive_sequence_ascending";
        reply["next"] = done ? null : last.ToString(CultureInfo.InvariantCulture) + ":" + anchor.ToString(CultureInfo.InvariantCulture);
        reply["instrument"] = Identity(exchangeName, symbol);
        reply["anchor"] = new JsonObject { ["archiveSequence"] = anchor.ToString(CultureInfo.InvariantCulture) };
        reply["rows"] = rows; reply["done"] = done;
        return 200;
    }
}
