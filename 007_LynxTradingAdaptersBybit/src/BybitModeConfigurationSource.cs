/*
 * Checks exchange replies, already parsed into XML by NativeJson, before a mode change or trading.
 * ValidateProvenance vets the account and the instrument. Position and order reads go through
 * CompleteRows, which requires a success code, one complete page and, for those reads, the linear
 * category. String overloads only parse and delegate. Malformed or foreign replies throw
 * FormatException, and accounts or instruments outside the supported route throw
 * NotSupportedException, so a bool comes back only when the whole reply is accounted for.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Lynx.TradingAdapters.Native;

namespace Lynx.TradingAdapters.Bybit
{
    public static class BybitModeConfigurationSource
    {
        public static void ValidateProvenance(string accountJson, string rulesJson, string symbol)
        { ValidateProvenance(NativeJson.Parse(accountJson), NativeJson.Parse(rulesJson), symbol); }
        public static void ValidateProvenance(XElement account, XElement rules, string symbol)
        {
            if (NativeJson.Integer(account, "retCode") != 0 || NativeJson.Integer(rules, "retCode") != 0) throw new FormatException("Rejected mode provenance");
            var observedAccount = account.Element("result");
            long marginStatus = NativeJson.Integer(observedAccount, "unifiedMarginStatus");
            // Only statuses 5 and 6 pass; every other value is refused.
            if (marginStatus != 5 && marginStatus != 6) throw new NotSupportedException("Mode route requires observed UTA2 account");
            string accountMode = NativeJson.Text(observedAccount, "marginMode");
            if (accountMode != "REGULAR_MARGIN" && accountMode != "ISOLATED_MARGIN") throw new NotSupportedException("Mode route excludes portfolio or unknown margin");
            // Rules are read without the category check, yet must form one complete page that
            // holds exactly the requested symbol.
            var rows = CompleteRows(rules, false);
            if (rows.Length != 1 || NativeJson.Text(rows[0], "symbol") != symbol) throw new FormatException("Missing or foreign mode instrument provenance");
            if (NativeJson.Text(rows[0], "contractType") != "LinearPerpetual" || NativeJson.Text(rows[0], "quoteCoin") != "USDT" ||
                NativeJson.Text(rows[0], "settleCoin") != "USDT" || NativeJson.Text(rows[0], "status") != "Trading")
                throw new NotSupportedException("Mode route requires trading USDT linear perpetual");
        }

        static XElement[] CompleteRows(XElement root, bool requireCategory)
        {
            if (NativeJson.Integer(root, "retCode") != 0) throw new FormatException("Rejected mode observation");
            XElement result = root.Element("result");
            if (requireCategory && NativeJson.Text(result, "category") != "linear") throw new FormatException("Unproven mode category");
            XElement list = result?.Element("list");
            // A non-empty nextPageCursor means further pages exist, so a partial page is never
            // taken as the whole set.
            if (list?.Attribute("type")?.Value != "array" || NativeJson.Text(result, "nextPageCursor").Length != 0)
                throw new FormatException("Incomplete mode observation");
            return list.Elements("item").ToArray();
        }

        public static bool FlatPositions(string json, string symbol) { return FlatPositions(NativeJson.Parse(json), symbol); }
        public static bool FlatPositions(XElement root, string symbol)
        {
            var rows = CompleteRows(root, true);
            // Rows are capped at two and must all belong to the requested symbol.
            if (rows.Length > 2 || rows.Any(row => NativeJson.Text(row, "symbol") != symbol)) throw new FormatException("Foreign or oversized mode positions");
            var indices = rows.Select(row => NativeJson.Integer(row, "positionIdx")).ToArray();
            // Each positionIdx must be 0, 1 or 2, none may repeat, and 0 must stand alone: {0},
            // {1}, {2} and {1,2} pass, while {0,1} or {1,1} throw.
            if (indices.Any(index => index < 0 || index > 2) || indices.Distinct().Count() != indices.Length || (indices.Contains(0) && indices.Length != 1)) throw new FormatException("Ambiguous mode position binding");
            bool flat = true;
            foreach (var row in rows)
            {
                decimal quantity = NativeJson.Decimal(row, "size");
                if (quantity < 0) throw new FormatException("Invalid mode exposure quantity");
                string side = NativeJson.Text(row, "side");
                if (side != "" && side != "Buy" && side != "Sell") throw new FormatException("Unknown mode position side");
                // The result is flat only if every row has size zero; an empty list also yields
                // true.
                flat &= quantity == 0m;
            }
            return flat;
        }
        public static bool NoOpenOrders(string json, string symbol) { return NoOpenOrders(NativeJson.Parse(json), symbol); }
        /// <summary>
        /// Any row means an open order, so only an empty complete list returns true; a row for
        /// another symbol throws rather than counting.
        /// </summary>
        public static bool NoOpenOrders(XElement root, string symbol)
        { var rows = CompleteRows(root, true); if (rows.Any(row => NativeJson.Text(row, "symbol") != symbol)) throw new FormatException("Foreign mode order observation"); return rows.Length == 0; }
    }

}
