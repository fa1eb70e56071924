/*
 * Turns BingX swap replies into readiness inputs. Rules builds ExecutionCapabilities from the one
 * quote/contracts row of the instrument: steps from the price and quantity precisions, minimums
 * from tradeMinQuantity and tradeMinUSDT, and trading flags from status and the API open/close
 * states. AvailableMargin reads the settlement asset's availableMargin from v3/user/balance (VST
 * on the demo venue when present, USDT otherwise). Both require code 0 and throw FormatException
 * when the reply is missing, ambiguous or inconsistent.
 */
using System;
using System.Linq;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;

namespace Lynx.TradingAdapters.BingX
{
    public static class BingXReadinessMapping
    {
        public static ExecutionCapabilities Rules(string contractsJson, InstrumentKey instrument)
        {
            var root = NativeJson.Parse(contractsJson); if (NativeJson.Integer(root, "code") != 0) throw new FormatException("Contract read rejected");
            var rows = root.Element("data")?.Elements("item").Where(r => NativeJson.Text(r, "symbol") == instrument.Symbol).ToArray();
            if (rows == null || rows.Length != 1) throw new FormatException("Contract rules missing or ambiguous");
            long quantityPrecision = NativeJson.Integer(rows[0], "quantityPrecision"), pricePrecision = NativeJson.Integer(rows[0], "pricePrecision");
            decimal minimumQuantity = NativeJson.Decimal(rows[0], "tradeMinQuantity"), minimumNotional = NativeJson.Decimal(rows[0], "tradeMinUSDT");
            if (quantityPrecision < 0 || quantityPrecision > 12 || pricePrecision < 0 || pricePrecision > 12 || minimumQuantity <= 0m || minimumNotional < 0m) throw new FormatException("Unsupported contract rules");
            // Opening needs status 1 and an open API state; closing needs the close API state.
            bool open = NativeJson.Text(rows[0], "status") == "1" && NativeJson.Text(rows[0], "apiStateOpen") == "true", close = NativeJson.Text(rows[0], "apiStateClose") == "true";
            // The contract rows carry no notional ceiling; reduceOnly is the venue's no-flip
            // guarantee, and cancelReplace is the native entry replacement.
            return new ExecutionCapabilities(open, true, true, Step(quantityPrecision), Step(pricePrecision), minimumQuantity, minimumNotional, decimal.MaxValue, true,
                new[] { ProtectionTriggerBasis.Mark, ProtectionTriggerBasis.Last, ProtectionTriggerBasis.Index }, open, close, close, ReductionGuarantee.NativeReduceOnly,
                postOnlyLimit: open, nativeEntryReplace: open);
        }
        private static decimal Step(long precision) { decimal step = 1m; for (long i = 0; i < precision; i++) step /= 10m; return step; }
        public static decimal? AvailableMargin(string balanceJson, bool demo)
        {
            var root = NativeJson.Parse(balanceJson); if (NativeJson.Integer(root, "code") != 0) throw new FormatException("Balance read rejected");
            var rows = root.Element("data")?.Elements("item").ToArray();
            if (rows == null) throw new FormatException("Balance array missing");
            string asset = demo && rows.Any(r => NativeJson.Text(r, "asset") == "VST") ? "VST" : "USDT";
            var matches = rows.Where(r => NativeJson.Text(r, "asset") == asset).ToArray();
            if (matches.Length != 1) throw new FormatException("Ambiguous settlement balance");
            // A blank amount yields null, so unknown margin stays distinct from none.
            return string.IsNullOrWhiteSpace(NativeJson.Text(matches[0], "availableMargin")) ? (decimal?)null : NativeJson.Decimal(matches[0], "availableMargin");
        }
    }
}
