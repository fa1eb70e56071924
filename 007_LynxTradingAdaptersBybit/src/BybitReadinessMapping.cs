/*
 * Turns exchange JSON replies into the trading system's readiness inputs. Rules builds
 * ExecutionCapabilities from one instrument's lot and price filters. AvailableMargin reads the
 * unified wallet balance. Facts adds position mode and leverage to the caller's readiness facets
 * to form PreparationFacts. Each method first requires retCode 0 and throws FormatException when
 * the reply is missing, ambiguous or inconsistent. AvailableMargin's result can be passed straight
 * into Facts.
 */
using System;
using System.Linq;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;

namespace Lynx.TradingAdapters.Bybit
{
    public static class BybitReadinessMapping
    {
        /// <summary>
        /// Drops the market maximum, so callers of this overload cannot see whether market orders
        /// are allowed.
        /// </summary>
        public static ExecutionCapabilities Rules(string instrumentsJson,InstrumentKey instrument,out decimal maximumQuantity)
        {
            decimal maximumMarketQuantity;
            return Rules(instrumentsJson,instrument,out maximumQuantity,out maximumMarketQuantity);
        }

        public static ExecutionCapabilities Rules(string instrumentsJson,InstrumentKey instrument,out decimal maximumQuantity,out decimal maximumMarketQuantity)
        {
            var root=NativeJson.Parse(instrumentsJson); if(NativeJson.Integer(root,"retCode")!=0) throw new FormatException("Instrument read rejected");
            // Rows are filtered to the requested symbol, so other instruments on the page are
            // ignored, but a duplicate or absent symbol throws.
            var rows=root.Element("result")?.Element("list")?.Elements("item").Where(r=>NativeJson.Text(r,"symbol")==instrument.Symbol).ToArray();
            if(rows==null||rows.Length!=1) throw new FormatException("Instrument rules missing or ambiguous");
            var lot=rows[0].Element("lotSizeFilter"); var price=rows[0].Element("priceFilter");
            maximumQuantity=NativeJson.Decimal(lot,"maxOrderQty");
            // A blank market maximum becomes zero, which turns off market entry and market
            // protection below; a negative one is rejected.
            maximumMarketQuantity=string.IsNullOrWhiteSpace(NativeJson.Text(lot,"maxMktOrderQty"))?0m:NativeJson.Decimal(lot,"maxMktOrderQty");
            if(maximumMarketQuantity<0m) throw new FormatException("Invalid native market maximum quantity");
            if(maximumQuantity<=0m) throw new FormatException("Native maximum quantity absent");
            // Trading status alone decides tradability; post, patch and client order replay are
            // always advertised as true.
            bool tradable=NativeJson.Text(rows[0],"status")=="Trading"; bool post=true; bool patch=true; decimal step=NativeJson.Decimal(lot,"qtyStep"); decimal tick=NativeJson.Decimal(price,"tickSize");
            // The instruments reply carries no notional ceiling, so none is imposed.
            decimal minimumQuantity=NativeJson.Decimal(lot,"minOrderQty"), minimumCost=NativeJson.Decimal(lot,"minNotionalValue"); decimal maximumNotional=decimal.MaxValue; bool protectionSideRequired=true;
            ProtectionTriggerBasis[] protectionBases=new[]{ProtectionTriggerBasis.Index,ProtectionTriggerBasis.Mark,ProtectionTriggerBasis.Last};
            // Both market flags need Trading status and a positive market maximum, e.g. a
            // maxMktOrderQty of "0" or blank leaves them false even while trading.
            bool entryAsMarket=NativeJson.Text(rows[0],"status")=="Trading"&&maximumMarketQuantity>0m;bool protectionAsMarket=NativeJson.Text(rows[0],"status")=="Trading"&&maximumMarketQuantity>0m;
            // Reduce-only orders follow Trading status; closes are native reduce-only orders.
            bool onlyReduceOrder=NativeJson.Text(rows[0],"status")=="Trading";ReductionGuarantee reductionScope=ReductionGuarantee.NativeReduceOnly; bool clientOrderReplay=true;
            bool entryPairedLimitExitsUnsafe=NativeJson.Text(rows[0],"status")=="Trading";
            return new ExecutionCapabilities(tradable,post,patch,step,tick,minimumQuantity,minimumCost,maximumNotional,protectionSideRequired,protectionBases,entryAsMarket,protectionAsMarket,onlyReduceOrder,reductionScope,clientOrderReplay,null,null,entryPairedLimitExitsUnsafe);
        }
        public static decimal? AvailableMargin(string walletJson)
        {
            var root=NativeJson.Parse(walletJson);if(NativeJson.Integer(root,"retCode")!=0) throw new FormatException("Wallet read rejected");
            var rows=root.Element("result")?.Element("list")?.Elements("item").ToArray();
            if(rows==null||rows.Length!=1||NativeJson.Text(rows[0],"accountType")!="UNIFIED") throw new FormatException("Ambiguous wallet observation");
            // A blank balance yields null rather than zero, so callers can tell unknown margin
            // from none.
            return string.IsNullOrWhiteSpace(NativeJson.Text(rows[0],"totalAvailableBalance"))?(decimal?)null:NativeJson.Decimal(rows[0],"totalAvailableBalance");
        }
        public static PreparationFacts Facts(Lynx.Trading.TradingContext context,InstrumentKey instrument,long generation,long revision,bool connected,bool entitled,bool recoveryReady,ReadinessFacet market,ReadinessFacet orders,ReadinessFacet positions,ReadinessFacet balance,ReadinessFacet configuration,decimal? availableMargin,string positionJson)
        {
            var root=NativeJson.Parse(positionJson); if(NativeJson.Integer(root,"retCode")!=0) throw new FormatException("Position config read rejected"); var rows=root.Element("result")?.Element("list")?.Elements("item").Where(r=>NativeJson.Text(r,"symbol")==instrument.Symbol).ToArray();
            // All rows at index 0 mean one-way mode; all at 1 or 2 mean hedge; any mix throws.
            if(rows==null||rows.Length==0) throw new FormatException("Position mode not observed"); bool oneWay=rows.All(r=>NativeJson.Integer(r,"positionIdx")==0), hedge=rows.All(r=>NativeJson.Integer(r,"positionIdx")==1||NativeJson.Integer(r,"positionIdx")==2);
            // Leverage must collapse to one positive value across rows. Hedge rows with 10 and
            // 10.0 pass as 10, since decimal equality ignores scale, while 10 and 5 throw.
            if(!oneWay&&!hedge) throw new FormatException("Mixed position modes"); decimal[] leverage=rows.Select(r=>NativeJson.Decimal(r,"leverage")).Distinct().ToArray(); if(leverage.Length!=1||leverage[0]<=0m) throw new FormatException("Side-specific leverage needs separate readiness evidence");
            return new PreparationFacts(context,instrument,generation,revision,connected,entitled,recoveryReady,market,orders,positions,balance,configuration,availableMargin,leverage[0],oneWay?TradingPositionMode.OneWay:TradingPositionMode.Hedge);
        }
    }

}
