/*
 * Turns BingX replies into the terminal's trade envelopes and execution books. RecentTrades and
 * DepthSnapshot take raw REST text and pass it through BingXProtocol.Data, which checks the reply
 * code before any row is read. StreamTrade and StreamDepth take elements already parsed from a
 * socket message. Every path first checks that the instrument belongs to the BINGX venue, and both
 * book paths share Levels to check the bid and ask arrays. A malformed field throws rather than
 * being skipped, so one bad row rejects the whole reply.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Xml.Linq; using Lynx.ChartData.Contracts; using Lynx.Trading;
namespace TickTerminalBench.BingX {
public static class BingXMarketAdapter {
    /// <summary>
    /// Keeps only trades strictly inside the window, drops repeated fillIds and sorts by event
    /// time. Rows outside the window are still fully checked, so a bad row anywhere fails the call.
    /// Example: with afterMs 100 and beforeMs 200, rows at 100 and 200 are dropped and a row at 150
    /// is kept.
    /// </summary>
    public static MarketTradeEnvelope[] RecentTrades(string json, ChartSessionScope scope, long receiveMs, long afterMs, long beforeMs) {
        if (!scope.IsValid || scope.Instrument.Venue.Exchange != "BINGX" || scope.Instrument.MarketType != "LINEAR") throw new ArgumentException("Invalid BingX history scope.");
        var rows = BingXProtocol.Rows(BingXProtocol.Data(json)).ToArray();
        if (rows.Length > 1000) throw new FormatException("Unexpected history size.");
        var list = new List<MarketTradeEnvelope>(); var ordinal = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows) {
            // An empty symbol is accepted; only a non-empty symbol that differs fails.
            var symbol = BingXProtocol.Text(row, "symbol"); if (symbol.Length>0 && symbol != scope.Instrument.Symbol) throw new FormatException("History symbol mismatch.");
            var fill = BingXProtocol.Text(row, "fillId"); var maker = BingXProtocol.Text(row, "isBuyerMaker");
            decimal feedTime = BingXProtocol.Decimal(row, "time");
            // The time must be a positive whole number that fits in a long before the cast below,
            // so 0 or 1.5 throws.
            if (fill.Length == 0 || (maker != "true" && maker != "false") || feedTime <= 0 || feedTime != decimal.Truncate(feedTime) || feedTime > long.MaxValue) throw new FormatException("Invalid history identity or time.");
            long time = (long)feedTime;
            MarketTradeEnvelope trade; string reason;
            // A buyer-maker trade means the seller took liquidity, so it maps to Sell. The trade
            // id gets a "rest-" prefix and the raw fillId is kept as the source id.
            if (!MarketTradeEnvelope.TryCreate(scope.Instrument, "rest-" + fill, fill, time, receiveMs, (double)BingXProtocol.Decimal(row,"price"), (double)BingXProtocol.Decimal(row,"qty"), maker=="true" ? TradeSide.Sell : TradeSide.Buy, MarketDataOrigin.Snapshot, scope.ChartSessionId, scope.FeedGeneration, 0, out trade, out reason)) throw new FormatException("Invalid history trade.");
            // Because of short-circuiting, the fillId is recorded only for in-window rows, and the
            // first occurrence wins.
            if (time > afterMs && time < beforeMs && ordinal.Add(fill)) list.Add(trade);
        }
        return list.OrderBy(x=>x.EventTimeMs).ToArray();
    }
    public static MarketTradeEnvelope StreamTrade(XElement row, ChartSessionScope scope, long receiveMs, long sequence, string connectionId = "") {
        if (BingXProtocol.Text(row,"s") != scope.Instrument.Symbol || scope.Instrument.Venue.Exchange != "BINGX") throw new FormatException("BingX trade symbol mismatch.");
        var maker = BingXProtocol.Text(row,"m"); if (maker != "true" && maker != "false") throw new FormatException("Invalid maker side.");
        MarketTradeEnvelope trade; string reason;
        // Stream rows carry no fill id here, so the id is built from connection, session and
        // sequence and is unique only while sequence is unique in that session.
        var fill = "ws-" + connectionId + "-" + scope.ChartSessionId + "-" + sequence;
        if (!MarketTradeEnvelope.TryCreate(scope.Instrument, fill, "", (long)BingXProtocol.Decimal(row,"T"), receiveMs, (double)BingXProtocol.Decimal(row,"p"), (double)BingXProtocol.Decimal(row,"q"), maker=="true" ? TradeSide.Sell : TradeSide.Buy, MarketDataOrigin.Live, scope.ChartSessionId, scope.FeedGeneration, sequence, out trade, out reason)) throw new FormatException("Invalid BingX trade.");
        return trade;
    }
    public static ExecutionBook StreamDepth(XElement root, InstrumentKey target, IMarketClock clock, long receiveMs, long sequence) {
        // The channel must be exactly the target symbol plus "@depth20@500ms", and the clock must
        // be on the target's venue.
        if (!target.IsValid || target.Venue.Exchange != "BINGX" || clock == null || BingXProtocol.Text(root,"dataType") != target.Symbol + "@depth20@500ms" || !clock.Venue.Equals(target.Venue)) throw new FormatException("BingX book channel mismatch.");
        var data = root.Element("data") ?? throw new FormatException("Missing BingX book data.");
        // Uses data.T when present; otherwise falls back to ts on the root element.
        var time = (long)BingXProtocol.Decimal(data.Element("T") != null ? data : root, data.Element("T") != null ? "T" : "ts");
        return new ExecutionBook(target.Symbol, time, receiveMs, sequence, sequence, Levels(data.Element("bids")), Levels(data.Element("asks")), clock, target);
    }
    public static ExecutionBook DepthSnapshot(string json, InstrumentKey target, IMarketClock clock, long receiveMs, long localSequence) {
        // Passing the symbol through BingXProtocol.Symbol and comparing it rejects any target
        // symbol that is not already in trimmed upper-case form.
        if (!target.IsValid || target.Venue.Exchange != "BINGX" || target.MarketType != "LINEAR" || BingXProtocol.Symbol(target.Symbol) != target.Symbol || clock == null || !clock.Venue.Equals(target.Venue)) throw new ArgumentException("BingX snapshot target and clock must share a venue and environment.");
        if (localSequence <= 0 || receiveMs <= 0) throw new ArgumentOutOfRangeException();
        var data = BingXProtocol.Data(json); var symbol = BingXProtocol.Text(data,"symbol");
        if (symbol.Length > 0 && symbol != target.Symbol) throw new FormatException("BingX snapshot symbol mismatch.");
        var source = BingXProtocol.Decimal(data,"T");
        if (source <= 0 || source != decimal.Truncate(source) || source > long.MaxValue) throw new FormatException("Invalid BingX snapshot timestamp.");
        return new ExecutionBook(target.Symbol, (long)source, receiveMs, localSequence, localSequence, Levels(data.Element("bids")), Levels(data.Element("asks")), clock, target);
    }
    /// <summary>
    /// The JSON reader marks arrays with type="array" and their entries as item elements. Each
    /// level must be a two-cell array with a positive price and quantity. Take(1001) finds oversize
    /// sides without reading past one extra row. Values are narrowed to float.
    /// </summary>
    private static BookLevel[] Levels(XElement side) {
        if (side?.Attribute("type")?.Value != "array") throw new FormatException("Missing BingX book side.");
        var rows = side.Elements("item").Take(1001).ToArray(); if (rows.Length == 0 || rows.Length > 1000) throw new FormatException("Invalid BingX book size.");
        var levels = new BookLevel[rows.Length];
        for (int i = 0; i < rows.Length; i++) { var cells = rows[i].Elements("item").ToArray(); decimal price, quantity; if (rows[i].Attribute("type")?.Value != "array" || cells.Length != 2 || !decimal.TryParse(cells[0].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out price) || !decimal.TryParse(cells[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out quantity) || price <= 0 || quantity <= 0) throw new FormatException("Invalid BingX book level."); levels[i]=new BookLevel((float)price, (float)quantity); }
        return levels;
    }
}}
