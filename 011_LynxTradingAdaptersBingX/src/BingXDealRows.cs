/*
 * Turns BingX JSON responses, which NativeJson parses into elements whose type attribute records
 * the JSON kind, into fill, income and closed-position records for one symbol. Rows checks the
 * envelope and returns the item rows. Text, Required, Alias, Number, Optional and Time turn single
 * fields into values and throw FormatException on anything malformed. Fills and Incomes key rows
 * by identity, reject differing repeats and sort by time, then ID. ClosedHistory picks one
 * position, and ExclusiveLifetime tests whether foreign orders traded inside its lifetime; no
 * state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.TradingAdapters.Native;

namespace Lynx.TradingAdapters.BingX;

// Captured actual execution and income projection. Full 1000-row pages are
// reported as incomplete; timestamps and identities are checked per row.
internal static class BingXDealRows
{
    /// <summary>
    /// One execution row. Same compares every field, so a repeated trade ID is accepted only when
    /// all values match; decimals compare by value, so 1.5 equals 1.50.
    /// </summary>
    internal sealed class Fill { internal string Id, OrderId, ClientId, Side, Binding, PositionId, FeeAsset; internal long Time; internal decimal Quantity, Price; internal decimal? SignedFee, ReportedRealized;
        internal bool Same(Fill other)=>Id==other.Id&&OrderId==other.OrderId&&ClientId==other.ClientId&&Side==other.Side&&Binding==other.Binding&&PositionId==other.PositionId&&FeeAsset==other.FeeAsset&&Time==other.Time&&Quantity==other.Quantity&&Price==other.Price&&SignedFee==other.SignedFee&&ReportedRealized==other.ReportedRealized; }
    /// <summary>
    /// One income row, keyed by type and ID in Incomes, where Same decides whether a repeat is
    /// identical.
    /// </summary>
    internal sealed class Income { internal string Id, TradeId, Type, Asset, Binding, PositionId; internal long Time; internal decimal Amount;
        internal bool Same(Income other)=>Id==other.Id&&TradeId==other.TradeId&&Type==other.Type&&Asset==other.Asset&&Binding==other.Binding&&PositionId==other.PositionId&&Time==other.Time&&Amount==other.Amount; }
    /// <summary>
    /// Accepts only at most 160 ASCII digits that are not all zeros. "0", "7a" and "" give null,
    /// while "0042" is returned unchanged.
    /// </summary>
    internal static string Position(string value) => value.Length <= 160 && value.All(c=>c>='0'&&c<='9') && value.Any(c=>c!='0') ? value : null;
    /// <summary>
    /// Full is true only for a JSON boolean true, not the string "true". The nullable amounts stay
    /// null when their field is absent or null.
    /// </summary>
    internal sealed class ClosedPosition { internal string PositionId,Currency; internal long Open,Close,Deadline; internal decimal Quantity,Closed; internal decimal? Net,Realized,Commission,Funding; internal bool Full; }
    // The server selector proves one selected entry; afterwards this focused
    // financial reader independently scopes the row, exact identity, lifetime,
    // legacy closed amount and monetary terms before lifecycle attribution.
    internal static ClosedPosition ClosedHistory(string json,string position,InstrumentKey instrument,out bool complete)
    {
        // A response with 1000 or more rows may be cut off, so complete is false even when the
        // position is found.
        XElement[] rows=Rows(json,false); complete=rows.Length<1000; ClosedPosition selected=null; string canonical=null;
        // Rows of other positions are skipped only after the object check, so a repeated field in
        // any row still fails the read.
        foreach(XElement row in rows) { Object(row); if(Text(row,"positionId")!=position)continue;
            if(Text(row,"symbol")!=instrument.Symbol || Text(row,"positionSide")!="LONG")throw new FormatException("Conflicting BingX closed position scope");
            // Repeats of the selected position are compared as compact serialized XML. An exact
            // copy is skipped; any difference, even field order, throws.
            string next=row.ToString(SaveOptions.DisableFormatting); if(canonical!=null) { if(canonical!=next)throw new FormatException("Conflicting BingX closed position result"); continue; } canonical=next;
            // NumberStyles.None rejects signs and whitespace. The lifetime must start above zero
            // and close no earlier than it opens.
            if(!long.TryParse(Text(row,"openTime"),NumberStyles.None,CultureInfo.InvariantCulture,out long open) || !long.TryParse(Text(row,"updateTime"),NumberStyles.None,CultureInfo.InvariantCulture,out long close) || open<=0 || close<open)throw new FormatException("Malformed BingX position lifetime");
            selected=new ClosedPosition { PositionId=position, Currency=Text(row,"currency"), Open=open, Close=close, Quantity=Number(Text(row,"positionAmt")), Closed=Number(Text(row,"closePositionAmt")), Full=row.Element("closeAllPositions")?.Attribute("type")?.Value=="boolean" && Text(row,"closeAllPositions")=="true", Net=Optional(row,"netProfit"), Realized=Optional(row,"realizedProfit"), Commission=Optional(row,"positionCommission"), Funding=Optional(row,"totalFunding") };
        }
        // Null means the position was not in this response.
        return selected;
    }
    // Empty/malformed symbols and conflicting duplicate selected fields cannot
    // create ambiguity outside this position; structured unrelated fields simply
    // do not prove that another order participated in it.
    internal static bool ExclusiveLifetime(string json,InstrumentKey instrument,string position,ISet<string>orders,long open,long close)
    {
        // A possibly truncated page cannot show that no other order traded, so it counts as not
        // exclusive.
        XElement[]rows=Rows(json,true); if(rows.Length>=1000)return false;
        foreach(XElement row in rows) {
            // A blank symbol might belong to this instrument, so it fails instead of being
            // skipped.
            string symbol=Text(row,"symbol"); if(string.IsNullOrWhiteSpace(symbol))return false;
            if(symbol!=instrument.Symbol)continue;
            if(new[]{"symbol","orderId","positionId","time","closeTime"}.Any(name=>row.Elements(name).Count()>1))return false;
            // A disagreement between time and closeTime throws inside Alias rather than returning
            // false.
            string raw=Alias(row,"time","closeTime");
            if(!long.TryParse(raw,NumberStyles.None,CultureInfo.InvariantCulture,out long at))return false;
            // Rows outside the inclusive lifetime, or from the given orders, are ignored. orderId
            // is demanded, and may throw, only for rows inside the window.
            if(at<open||at>close||orders.Contains(Required(row,"orderId")))continue;
            // A foreign order in the window passes only with a valid positionId different from
            // this one. A missing, invalid or equal ID fails the check.
            string other=Position(Text(row,"positionId")); if(other==null||other==position)return false;
        }
        return true;
    }
    /// <summary>
    /// Needs an object element with no field name repeated; a null element fails too.
    /// </summary>
    internal static void Object(XElement row)
    { if(row?.Attribute("type")?.Value!="object" || row.Elements().GroupBy(f=>f.Name).Any(g=>g.Count()>1))throw new FormatException("Invalid BingX deal object"); }
    /// <summary>
    /// Absent fields and JSON null both read as "", so callers cannot tell them apart. Objects and
    /// arrays throw.
    /// </summary>
    internal static string Text(XElement row,string name)
    { XElement field=row.Element(name); if(field==null||field.Attribute("type")?.Value=="null")return "";
      if(field.HasElements || field.Attribute("type")?.Value=="object" || field.Attribute("type")?.Value=="array")throw new FormatException("Non-scalar deal field"); return field.Value; }
    /// <summary>
    /// Identity fields must be a JSON string or number, non-blank and at most 160 characters.
    /// </summary>
    private static string Required(XElement row,string name)
    { string value=Text(row,name); string type=row.Element(name)?.Attribute("type")?.Value;
      if((type!="string"&&type!="number")||string.IsNullOrWhiteSpace(value)||value.Length>160)throw new FormatException("Missing BingX deal identity: "+name); return value; }
    /// <summary>
    /// An empty side yields the other, so time "" with closeTime "17" gives "17". Two equal values
    /// are allowed.
    /// </summary>
    private static string Alias(XElement row,string first,string second)
    { string a=Text(row,first), b=Text(row,second); if(a.Length>0&&b.Length>0&&a!=b)
        throw new FormatException("Conflicting selected BingX deal aliases"); return a.Length>0?a:b; }
    /// <summary>
    /// NumberStyles.Float admits sign, decimal point and exponent, so "1e-3" gives 0.001. An empty
    /// string throws.
    /// </summary>
    private static decimal Number(string value)
    { if(!decimal.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out decimal result))
        throw new FormatException("Missing BingX deal number"); return result; }
    /// <summary>
    /// Empty means absent or null and gives null; any other text must parse.
    /// </summary>
    private static decimal? Optional(XElement row,string name)
    { string value=Text(row,name); return value.Length==0?default(decimal?):Number(Text(row,name)); }
    /// <summary>
    /// Bounds are inclusive. Signed or non-digit text is reported as outside the window as well.
    /// </summary>
    private static long Time(string raw,long from,long through)
    { if(!long.TryParse(raw,NumberStyles.None,CultureInfo.InvariantCulture,out long time)|| time<from||time>through)
        throw new FormatException("BingX deal outside captured window"); return time; }
    /// <summary>
    /// With fills set, data may be the array itself or an object holding it under fill_orders.
    /// </summary>
    private static XElement[] Rows(string json,bool fills)
    { XElement root=NativeJson.Parse(json); Object(root);
      // Only a numeric code of zero counts as success; a string "0" is rejected.
      if(root.Element("code")?.Attribute("type")?.Value!="number"||NativeJson.Integer(root,"code")!=0)
        throw new FormatException("BingX deal read rejected");
      XElement data=root.Element("data"); if(fills&&data?.Attribute("type")?.Value=="object")
      { Object(data); data=data.Element("fill_orders"); }
      // One child not named item fails the whole read.
      if(data?.Attribute("type")?.Value!="array"||data.Elements().Any(row=>row.Name!="item"))
        throw new FormatException("Selected BingX deal array missing");
      return data.Elements("item").ToArray(); }
    internal static IReadOnlyList<Fill> Fills(string json,InstrumentKey instrument,long from,long through,
        ISet<string>capturedOrders,ISet<string>capturedClients,out bool complete)
    {
        // As in the other readers, 1000 rows marks the result as possibly incomplete.
        XElement[] rows=Rows(json,true); complete=rows.Length<1000;
        var result=new Dictionary<string,Fill>(StringComparer.Ordinal);
        // Trade IDs of captured orders or clients are gathered before any fill is built, so the
        // second pass can spot the same ID under a foreign order.
        var pendingIds=new HashSet<string>(StringComparer.Ordinal);
        // Execution IDs are the captured account fills. A different native
        // order reporting the same ID is a contradiction; unrelated empties
        // remain ignorable once the fail-closed client selector is present.
        foreach(XElement row in rows) {
            if(row?.Attribute("type")?.Value!="object" || new[]{"symbol","orderId","clientOrderId","tradeId"}.Any(name=>row.Elements(name).Count()>1)) throw new FormatException("Invalid actual BingX fill identity fields");
            if(Text(row,"symbol")!=instrument.Symbol) continue;
            // This pass checks only the identity fields, so full object validation waits for rows
            // that are kept.
            if(capturedOrders.Contains(Required(row,"orderId"))
                ||capturedClients.Contains(Text(row,"clientOrderId")))
                pendingIds.Add(Required(row,"tradeId"));
        }
        foreach(XElement row in rows) {
            if(row?.Attribute("type")?.Value!="object" || new[]{"symbol","orderId","clientOrderId"}.Any(name=>row.Elements(name).Count()>1)) throw new FormatException("Invalid actual BingX fill identity fields");
            if(Text(row,"symbol")!=instrument.Symbol) continue;
            string order=Required(row,"orderId"), client=Text(row,"clientOrderId");
            // Here an empty clientOrderId never matches a captured client.
            if(!capturedOrders.Contains(order)
                &&(client.Length==0||!capturedClients.Contains(client)))
            {
                // Example: trade T1 on captured order A and again on foreign order B throws, while
                // a foreign trade with an unseen ID is skipped. A foreign row of this symbol still
                // needs a tradeId, or Required throws.
                if(!pendingIds.Contains(Required(row,"tradeId")))continue;
                throw new FormatException("Conflicting BingX execution identity across native orders");
            }
            Object(row);
            // Time must fall within from..through. qty or quantity and commissionAsset or currency
            // are alias pairs that must agree when both are present.
            var fill=new Fill { Id=Required(row,"tradeId"), OrderId=Required(row,"orderId"), ClientId=Text(row,"clientOrderId"), Side=Required(row,"side"), Binding=Text(row,"positionSide"),
                PositionId=Text(row,"positionId"), Time=Time(Alias(row,"time","closeTime"),from,through), Quantity=Number(Alias(row,"qty","quantity")), Price=Number(Text(row,"price")),
                SignedFee=Optional(row,"fee"), FeeAsset=Alias(row,"commissionAsset","currency"),ReportedRealized=Optional(row,"realizedPnl") };
            if(fill.Quantity<=0||fill.Price<=0||fill.Side!="BUY"&&fill.Side!="SELL") throw new FormatException("Invalid actual BingX fill");
            // Identical repeats collapse into one entry.
            if(result.TryGetValue(fill.Id,out Fill existing) && !existing.Same(fill)) throw new FormatException("Conflicting BingX execution identity");
            result[fill.Id]=fill;
        }
        // Ordinal ID order breaks time ties, so the output does not depend on response order.
        return result.Values.OrderBy(row=>row.Time).ThenBy(row=>row.Id,StringComparer.Ordinal).ToArray();
    }

    internal static IReadOnlyList<Income> Incomes(string json,InstrumentKey instrument,long from,long through,out bool complete)
    {
        // Same 1000-row completeness rule as the other readers.
        XElement[] rows=Rows(json,false); complete=rows.Length<1000;
        var result=new Dictionary<string,Income>(StringComparer.Ordinal);
        foreach(XElement row in rows) { Object(row);
            if(Text(row,"symbol")!=instrument.Symbol)continue;
            var income=new Income { Id=Required(row,"tranId"), TradeId=Text(row,"tradeId"), Type=Required(row,"incomeType"),
                Asset=Required(row,"asset"), Time=Time(Text(row,"time"),from,through), Amount=Number(Text(row,"income")),
                Binding=Text(row,"positionSide"), PositionId=Text(row,"positionId") };
            // The key joins type and ID, so FUNDING:5 and TRADE:5 stay separate, and a repeat
            // under one key must match exactly.
            string key=income.Type+":"+income.Id; if(result.TryGetValue(key,out Income existing)&&!existing.Same(income))
                throw new FormatException("Conflicting BingX income identity"); result[key]=income; }
        return result.Values.OrderBy(row=>row.Time).ThenBy(row=>row.Id,StringComparer.Ordinal).ToArray();
    }
}
