/*
 * Holds the shared wire helpers: parsing JSON replies into XML trees under size and depth limits,
 * unwrapping the code and data envelope, reading typed fields, and signing queries with
 * HMAC-SHA256. BingXContract holds one symbol's trading rules and checks an order against them.
 * BingXOrderDraft turns a checked order into request parameters, taking its side fields from
 * BingXPositionModePolicy and embedding stop-loss and take-profit as JSON text. REST readers go
 * through Data, so a non-zero code becomes BingXRejectedException before any field is read.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Runtime.Serialization.Json; using System.Security.Cryptography; using System.Text; using System.Text.RegularExpressions; using System.Xml; using System.Xml.Linq; using Lynx.Trading;
namespace TickTerminalBench.BingX {
public static class BingXProtocol {
    // LYNX_BINGX_API_URL points both at another origin, as it does the session's and the adapter's.
    public static string LiveUrl => Lynx.TradingAdapters.BingX.BingXNativeHttp.VenueOrigin(false).ToString().TrimEnd('/');
    public static string DemoUrl => Lynx.TradingAdapters.BingX.BingXNativeHttp.VenueOrigin(true).ToString().TrimEnd('/');
    /// <summary>
    /// Prints up to 28 decimals with no exponent, no trailing zeros and an invariant culture:
    /// 1.2500m gives "1.25" and 100m gives "100".
    /// </summary>
    public static string Number(decimal value) { return value.ToString("0.############################", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Trims and upper-cases before matching, so " btc-usdt " becomes "BTC-USDT".
    /// </summary>
    public static string Symbol(string value) { var s = (value ?? "").Trim().ToUpperInvariant(); if (!Regex.IsMatch(s,"^[A-Z0-9]{1,24}-USDT$")) throw new ArgumentException("Use a BingX USDT perpetual symbol, for example BTC-USDT."); return s; }
    /// <summary>
    /// Keys are sorted ordinally. The signature covers the unescaped "k=v&amp;k=v" text, while the
    /// returned query escapes each key and value and appends the lowercase hex signature last.
    /// Example: {b=2, a=1} is signed as "a=1&amp;b=2".
    /// </summary>
    public static string SignedQuery(IDictionary<string,string> parameters, string secret) {
        var sorted = new SortedDictionary<string,string>(parameters, StringComparer.Ordinal); if (sorted.ContainsKey("signature")) throw new ArgumentException("Already signed request.");
        var unsigned = string.Join("&", sorted.Select(p => p.Key + "=" + p.Value));
        using (var h = new HMACSHA256(Encoding.UTF8.GetBytes(secret))) { var sig = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(unsigned))).Replace("-","").ToLowerInvariant(); return string.Join("&", sorted.Select(p=>Uri.EscapeDataString(p.Key)+"="+Uri.EscapeDataString(p.Value)))+"&signature="+sig; }
    }
    /// <summary>
    /// The JSON reader maps objects to child elements and arrays to item elements. Replies that are
    /// empty, longer than 4,000,000 characters or deeper than 32 levels are refused.
    /// </summary>
    public static XElement Parse(string json) { if (string.IsNullOrEmpty(json) || json.Length>4000000) throw new FormatException("Invalid BingX response."); var bytes=Encoding.UTF8.GetBytes(json); var quotas=new XmlDictionaryReaderQuotas { MaxDepth=32, MaxStringContentLength=4000000, MaxArrayLength=200000 }; using (var reader=JsonReaderWriterFactory.CreateJsonReader(bytes, quotas)) return XElement.Load(reader); }
    public static string Text(XElement node,string field) { return node?.Element(field)?.Value ?? ""; }
    /// <summary>
    /// Text yields an empty string for a missing field, so a missing field fails the parse and
    /// throws here as well.
    /// </summary>
    public static decimal Decimal(XElement node,string field) { decimal d; if(!decimal.TryParse(Text(node,field),NumberStyles.Float,CultureInfo.InvariantCulture,out d)) throw new FormatException("Missing or invalid BingX field: "+field); return d; }
    /// <summary>
    /// Returns null for an absent field or a JSON null; a present but non-numeric value still
    /// throws.
    /// </summary>
    public static decimal? OptionalDecimal(XElement node,string field) { if (node?.Element(field)==null || node.Element(field).Attribute("type")?.Value=="null") return null; return Decimal(node,field); }
    /// <summary>
    /// A blank or whitespace stopPrice counts as no trigger.
    /// </summary>
    internal static decimal? OptionalOrderTrigger(XElement row) { return string.IsNullOrWhiteSpace(BingXProtocol.Text(row,"stopPrice")) ? null : BingXProtocol.OptionalDecimal(row,"stopPrice"); }
    internal static bool IsWorkingOrderStatus(string status) { return status=="NEW" || status=="PENDING" || status=="PARTIALLY_FILLED"; }
    internal static bool IsTerminalOrderStatus(string status) { return status=="FILLED" || status=="CANCELED" || status=="CANCELLED" || status=="EXPIRED" || status=="REJECTED"; }
    /// <summary>
    /// A missing timeInForce is treated as GTC.
    /// </summary>
    internal static bool MatchesReportedGtc(XElement row) { var timeInForce = BingXProtocol.Text(row,"timeInForce"); return timeInForce.Length==0 || timeInForce=="GTC"; }
    /// <summary>
    /// The code must parse as an integer and its text must be exactly "0"; "00" parses but is still
    /// raised as a rejection. An unparsable code throws a message asking for a refresh.
    /// </summary>
    public static XElement Data(string json) { var root=Parse(json); var codeText=Text(root,"code"); long code; if(!long.TryParse(codeText,NumberStyles.Integer,CultureInfo.InvariantCulture,out code)) throw new FormatException("Missing or invalid BingX response code. Refresh to verify the operation."); if(codeText!="0") throw new BingXRejectedException(codeText); return root.Element("data") ?? throw new FormatException("Missing BingX data."); }
    public static IEnumerable<XElement> Rows(XElement data) { return data?.Elements("item") ?? Enumerable.Empty<XElement>(); }
    /// <summary>
    /// In demo mode VST is chosen if any row has it, otherwise USDT. Exactly one row for the chosen
    /// asset must exist, so duplicates fail as well as absence.
    /// </summary>
    public static XElement SettlementBalance(XElement data, bool demo) {
        if (data?.Attribute("type")?.Value!="array") throw new FormatException("BingX balance response is not an array.");
        var rows=Rows(data).ToArray(); string asset=demo && rows.Any(x=>Text(x,"asset")=="VST") ? "VST" : "USDT"; var matches=rows.Where(x=>Text(x,"asset")==asset).ToArray();
        if (matches.Length!=1) throw new FormatException(demo ? "BingX VST / USDT balance is missing or ambiguous." : "BingX USDT balance is missing or ambiguous.");
        return matches[0];
    }
    /// <summary>
    /// Returns a lowercase hex SHA-256 of the key, prefixed by environment, so the same key gives
    /// different values for demo and live.
    /// </summary>
    public static string Fingerprint(string key,bool demo) { using(var sha=SHA256.Create()) return (demo?"vst-":"live-")+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key??""))).Replace("-","").ToLowerInvariant(); }
}
/// <summary>
/// Keeps the raw code for callers and builds the message from known codes, with a generic label
/// otherwise.
/// </summary>
public sealed class BingXRejectedException : Exception { public readonly string Code; public BingXRejectedException(string code):base(Describe(code)){Code=code;}
 private static string Describe(string code){string label; switch(code){case"100413":label="API key is not recognized. Check the key and selected VST / Mainnet environment.";break;case"100001":label="Signature verification failed. Check the API secret.";break;case"100004":label="API key permission is missing for this request.";break;case"100419":label="This IP address is not in the API key whitelist.";break;case"100410":label="API rate limit reached. Wait before refreshing.";break;default:label="Request rejected. Check API permissions and request parameters.";break;} return "BingX ("+code+"): "+label;} }
public sealed class BingXContract {
    public string Symbol; public int QuantityPrecision, PricePrecision; public decimal MinQuantity, MinNotional; public bool Open, Close;
    /// <summary>
    /// Precisions are read as decimals and cast to int, so fractions are truncated, and each must
    /// lie in 0..12. Open needs status "1" and apiStateOpen true.
    /// </summary>
    public static BingXContract Parse(XElement row) { var c=new BingXContract{ Symbol=BingXProtocol.Symbol(BingXProtocol.Text(row,"symbol")), QuantityPrecision=(int)BingXProtocol.Decimal(row,"quantityPrecision"), PricePrecision=(int)BingXProtocol.Decimal(row,"pricePrecision"), MinQuantity=BingXProtocol.Decimal(row,"tradeMinQuantity"), MinNotional=BingXProtocol.Decimal(row,"tradeMinUSDT"), Open=BingXProtocol.Text(row,"status")=="1" && BingXProtocol.Text(row,"apiStateOpen")=="true", Close=BingXProtocol.Text(row,"apiStateClose")=="true" }; if(c.QuantityPrecision<0||c.QuantityPrecision>12||c.PricePrecision<0||c.PricePrecision>12||c.MinQuantity<=0||c.MinNotional<0) throw new FormatException("Unsupported BingX contract rules."); return c; }
    /// <summary>
    /// Checks run in order and the first failure throws. Quantity must already be rounded: with
    /// precision 3, 0.0015 fails. For a long at price 100, a stop of 95 passes and a stop of 100
    /// fails. A take of 0 means none, 110 passes and 90 fails.
    /// </summary>
    public void Validate(decimal quantity,decimal price,decimal stop,decimal take,bool isLong,decimal maxNotional) {
        if(!Open) throw new InvalidOperationException("BingX has disabled new positions for this contract."); if(quantity<MinQuantity||quantity!=decimal.Round(quantity,QuantityPrecision)) throw new ArgumentException("Quantity must follow contract precision and minimum: "+BingXProtocol.Number(MinQuantity)); if(price<=0||quantity*price<MinNotional) throw new ArgumentException("Order is below the minimum notional."); if(maxNotional<=0||quantity*price>maxNotional) throw new ArgumentException("Order position value " + BingXProtocol.Number(quantity*price) + " USDT exceeds the permitted notional limit of " + BingXProtocol.Number(maxNotional) + " USDT. Position value includes leverage; reduce entry margin or leverage in Trade Settings. No order sent."); if(stop<=0||stop!=decimal.Round(stop,PricePrecision)||(isLong?stop>=price:stop<=price)) throw new ArgumentException("A valid protective stop price is required."); if(take<0||take!=decimal.Round(take,PricePrecision)||(take>0&&(isLong?take<=price:take>=price))) throw new ArgumentException("Invalid take-profit price.");
    }
    /// <summary>
    /// Rounds down to the quantity precision: notional 100 at price 30 with precision 3 gives
    /// 3333.33 scaled, floored to 3.333. The result is not checked against MinQuantity here.
    /// </summary>
    public decimal QuantityForNotional(decimal notional,decimal price) { if(notional<=0||price<=0||QuantityPrecision<0||QuantityPrecision>12) throw new ArgumentException("Invalid entry sizing inputs."); decimal scale=1m; for(int i=0;i<QuantityPrecision;i++) scale*=10m; return Math.Floor((notional/price)*scale)/scale; }
}
public sealed class BingXOrderDraft { public string Symbol, ClientId; public bool Long, Limit, Hedge; public decimal Quantity, Price, Stop, Take; public int ExpectedLeverage; public TradingPositionMode ExpectedPositionMode; internal TradingCommand? PreparedCommand;
 /// <summary>
 /// Builds a new draft with every field copied, PreparedCommand included.
 /// </summary>
 public BingXOrderDraft Snapshot(){return new BingXOrderDraft{Symbol=Symbol,ClientId=ClientId,Long=Long,Limit=Limit,Hedge=Hedge,Quantity=Quantity,Price=Price,Stop=Stop,Take=Take,ExpectedLeverage=ExpectedLeverage,ExpectedPositionMode=ExpectedPositionMode,PreparedCommand=PreparedCommand};}
 public Dictionary<string,string> Parameters(){
  // Drafts always open a position, so closing is false and Long picks the side.
  var p=BingXPositionModePolicy.FromHedge(Hedge).OrderFields(Long ? PositionSide.Long : PositionSide.Short, false);
  // Protections on limit orders trigger on mark price and those on market orders trigger on
  // contract price.
  string basis=Limit ? "MARK_PRICE" : "CONTRACT_PRICE";
  p.Add("symbol",BingXProtocol.Symbol(Symbol));p.Add("clientOrderId",ClientId);p.Add("type",Limit?"LIMIT":"MARKET");p.Add("quantity",BingXProtocol.Number(Quantity));p.Add("stopLoss",Protection("STOP_MARKET",Stop,basis));
  // Price and GTC are sent only for limit orders, and takeProfit only when Take is above zero.
  if(Limit){p.Add("price",BingXProtocol.Number(Price));p.Add("timeInForce","GTC");}if(Take>0)p.Add("takeProfit",Protection("TAKE_PROFIT_MARKET",Take,basis));return p;
 }
 /// <summary>
 /// Builds the JSON by hand, with Number keeping the price free of exponents and culture
 /// separators: ("STOP_MARKET", 95.5m) gives
 /// {"type":"STOP_MARKET","stopPrice":95.5,"workingType":"MARK_PRICE"}.
 /// </summary>
 internal static string Protection(string type,decimal price,string basis="MARK_PRICE"){ return "{\"type\":\""+type+"\",\"stopPrice\":"+BingXProtocol.Number(price)+",\"workingType\":\""+basis+"\"}";}
}
}
