/*
 * The other half of BybitContractAdapter: records the settlement currency of an instrument from
 * the same instruments-info reply that ObserveNativeRules reads, so deal evidence can name the
 * currency of closed PnL. The caller holds nativeRulesGate.
 */
using System;
using System.Linq;
using Lynx.Trading;
using Lynx.TradingAdapters.Native;

namespace Lynx.TradingAdapters.Bybit
{
    public sealed partial class BybitContractAdapter
    {
        /// <summary>
        /// A blank settleCoin drops the entry, so DealSettlementCurrency answers null rather than a
        /// stale currency; a missing or repeated symbol row throws.
        /// </summary>
        private void ObserveDealSettlementCurrency(InstrumentKey instrument, string instrumentsJson)
        {
            var rows = NativeJson.Parse(instrumentsJson).Element("result")?.Element("list")?.Elements("item").Where(row => NativeJson.Text(row, "symbol") == instrument.Symbol).ToArray();
            if (rows == null || rows.Length != 1) throw new FormatException("Instrument settlement missing or ambiguous");
            string currency = NativeJson.Text(rows[0], "settleCoin");
            if (string.IsNullOrWhiteSpace(currency)) dealSettlementCurrencies.Remove(instrument);
            else dealSettlementCurrencies[instrument] = currency;
        }
    }
}
