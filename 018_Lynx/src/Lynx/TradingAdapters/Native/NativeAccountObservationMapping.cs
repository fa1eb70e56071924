/*
 * Validates a parsed wallet-balance reply from Bybit or BingX and turns it into an immutable
 * account snapshot holding wallet, equity and available margin for one settlement coin. Each
 * mapper first checks that the context belongs to its own exchange. It then walks the document
 * through Object and Array, which reject wrong node types and repeated fields, before picking
 * exactly one account and coin row. Amount reads each money field and returns null when it is
 * absent or blank. The snapshot constructor rejects invalid or non-demo contexts and inconsistent
 * counters or time bounds.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Lynx.Trading;

namespace Lynx.TradingAdapters.Native;

public sealed class NativeAccountObservation
{
    public TradingContext Context { get; }
    public long Generation { get; }
    public long Revision { get; }
    public DateTimeOffset ObservedAt { get; }
    public long ObservedMilliseconds { get; }
    public long DeadlineMilliseconds { get; }
    public string Source { get; }
    public string Asset { get; }
    public string AvailableMarginAsset { get; }
    public decimal? Wallet { get; }
    public decimal? Equity { get; }
    public decimal? AvailableMargin { get; }
    /// <summary>
    /// Requires a valid demo-mode context, positive generation and revision, and a deadline
    /// strictly after a non-negative start. For example, start 0 with deadline 0 throws.
    /// </summary>
    internal NativeAccountObservation(TradingContext context, long generation, long revision, DateTimeOffset observed, long start, long deadline, string source, string asset, string availableAsset, decimal? wallet, decimal? equity, decimal? available) { if (!context.IsValid || context.Mode != TradingMode.Real || generation <= 0 || revision <= 0 || start < 0 || deadline <= start) throw new ArgumentException("Invalid native account metadata"); Context = context; Generation = generation; Revision = revision; ObservedAt = observed; ObservedMilliseconds = start; DeadlineMilliseconds = deadline; Source = source; Asset = asset; AvailableMarginAsset = availableAsset; Wallet = wallet; Equity = equity; AvailableMargin = available; }
}

public static class NativeAccountObservationMapping
{
    private static void Object(XElement? row) { if (row?.Attribute("type")?.Value != "object" || row.Elements().GroupBy(f => f.Name).Any(group => group.Count() > 1)) throw new FormatException("Invalid/duplicate account object schema"); }
    /// <summary>
    /// An absent or whitespace field yields null rather than zero, so a missing amount stays
    /// distinct from a zero balance. A nested or repeated field throws.
    /// </summary>
    private static decimal? Amount(XElement row, string field) { var values = row.Elements(field).ToArray(); if (values.Length > 1) throw new FormatException("Duplicate monetary field"); if (values.Length == 0) return null; if (values[0].HasElements || values[0].Attribute("type")?.Value is "object" or "array") throw new FormatException("Invalid monetary schema"); return string.IsNullOrWhiteSpace(values[0].Value) ? null : NativeJson.Decimal(row, field); }
    private static XElement[] Array(XElement? row)
    {
        if (row?.Attribute("type")?.Value != "array" || row.Elements().Any(value => value.Name != "item")) throw new FormatException("Invalid native account array");
        return row.Elements("item").ToArray();
    }
    public static NativeAccountObservation Bybit(string json, TradingContext context, long generation, long revision, DateTimeOffset observed, long start, long deadline)
    {
        if (context.Connection.Venue.Exchange != "BYBIT") throw new ArgumentException("Foreign native wallet context");
        var document = NativeJson.Parse(json);
        // A missing result node also fails here, because Object treats null as a wrong schema.
        Object(document); Object(document.Element("result"));
        if (NativeJson.Integer(document, "retCode") != 0) throw new FormatException("Native wallet rejected");
        var rows = Array(document.Element("result")?.Element("list"));
        foreach (var row in rows) Object(row);
        if (rows.Length != 1 || NativeJson.Text(rows[0], "accountType") != "UNIFIED") throw new FormatException("Ambiguous unified account");
        var coins = Array(rows[0].Element("coin"));
        foreach (var row in coins) Object(row);
        // Any passes on an empty coin list, so the length test is what rejects zero coins.
        if (coins.Any(row => NativeJson.Text(row, "coin") != "USDT") || coins.Length != 1) throw new FormatException("Missing/foreign/duplicate scoped USDT coin");
        // Wallet and equity come from the USDT coin row, while available margin is read from the
        // account row and tagged USD.
        return new NativeAccountObservation(context, generation, revision, observed, start, deadline, "bybit.rest.wallet-balance.UNIFIED.USDT", "USDT", "USD", Amount(coins[0], "walletBalance"), Amount(coins[0], "equity"), Amount(rows[0], "totalAvailableBalance"));
    }
    public static NativeAccountObservation BingX(string json, TradingContext context, long generation, long revision, DateTimeOffset observed, long start, long deadline)
    {
        if (context.Connection.Venue.Exchange != "BINGX") throw new ArgumentException("Foreign native balance context");
        var document = NativeJson.Parse(json); Object(document);
        if (NativeJson.Integer(document, "code") != 0) throw new FormatException("Native balance rejected");
        var array = Array(document.Element("data"));
        foreach (var row in array) Object(row);
        if (array.Any(row => NativeJson.Text(row, "asset") != "USDT" && NativeJson.Text(row, "asset") != "VST") || array.GroupBy(row => NativeJson.Text(row, "asset")).Any(group => group.Count() > 1)) throw new FormatException("Foreign/duplicate settlement balance");
        // The venue environment is checked separately from the context's trading mode, so a
        // demo-mode context may point at a live venue, and there VST is refused.
        bool demo = context.Connection.Venue.Environment == ExchangeEnvironment.Testnet;
        if (!demo && array.Any(row => NativeJson.Text(row, "asset") == "VST")) throw new FormatException("Demo asset in live account");
        // In a demo venue VST wins when present. Data holding both USDT and VST rows yields the
        // VST row, and data holding only USDT uses the USDT row.
        string asset = demo && array.Any(row => NativeJson.Text(row, "asset") == "VST") ? "VST" : "USDT";
        var rows = array.Where(row => NativeJson.Text(row, "asset") == asset).ToArray();
        // An empty data array passes the checks above and fails here, since no row matches.
        if (rows.Length != 1) throw new FormatException("Missing settlement balance");
        return new NativeAccountObservation(context, generation, revision, observed, start, deadline, "bingx.rest.v3.balance." + asset, asset, asset, Amount(rows[0], "balance"), Amount(rows[0], "equity"), Amount(rows[0], "availableMargin"));
    }
}
