/*
 * Checks field by field whether a native order row is a plain, resting, user-created limit order
 * with every conditional, attached or reduce-only feature explicitly inert. Every check reads the
 * JSON type attribute as well as the text, so "false" as a string and false as a boolean are told
 * apart. Duplicate field names make lookups throw InvalidOperationException, and each public check
 * turns that into a false result. WithProof then rebuilds an adoption from Map with the proof, the
 * chosen policy and the Entry role.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.Trading.Contracts;

namespace Lynx.TradingAdapters.Native
{
    /// <summary>Closed adapter-owned validation for an undocumented-but-observed ordinary resting order.
    /// Every unmentioned behavior field must be declared inert by the venue's documented defaults (#72);
    /// price procedures reject any unclean order before the public contract exists, and the contract then
    /// independently reconstructs the proof.</summary>
    public static class NativeOrdinaryLimitMapping
    {
        /// <summary>
        /// SingleOrDefault throws InvalidOperationException when a name appears twice; the catch
        /// blocks in the public methods depend on this to reject duplicated fields.
        /// </summary>
        private static XElement Field(XElement row, string name) =>
            row?.Elements().SingleOrDefault(candidate => candidate.Name.LocalName == name);
        private static bool TextIs(XElement row, string name, string expected)
        {
            var field = Field(row, name);
            return field?.Attribute("type")?.Value == "string" && field.Value == expected;
        }
        private static bool False(XElement row, string name, bool stringForm = false)
        {
            var field = Field(row, name);
            var expectedType = stringForm ? "string" : "boolean";
            return field?.Attribute("type")?.Value == expectedType && field.Value == "false";
        }
        /// <summary>
        /// Accepts a number-typed field, or a string-typed one unless numberOnly is set, whose
        /// value parses to zero. For example, "0.00" passes. An empty string passes only when empty
        /// is true, and a missing field always fails.
        /// </summary>
        private static bool Zero(XElement row, string name, bool empty = false, bool numberOnly = false)
        {
            var field = Field(row, name);
            var type = field?.Attribute("type")?.Value;
            if (type != "number" && (numberOnly || type != "string")) return false;
            if (empty && field.Value == "") return true;
            return decimal.TryParse(field.Value, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var parsed) && parsed == 0;
        }
        /// <summary>
        /// An absent field passes, but a present one must be zero and may be an empty string by
        /// default.
        /// </summary>
        private static bool OptionalZero(XElement row, string name, bool empty = true) =>
            Field(row, name) == null || Zero(row, name, empty);
        /// <summary>
        /// A time must be a positive integer, typed number or string; a decimal such as "1.5" fails
        /// the integer parse.
        /// </summary>
        private static bool NativeTime(XElement row, string name)
        {
            var field = Field(row, name);
            return (field?.Attribute("type")?.Value == "number" || field?.Attribute("type")?.Value == "string")
                   && long.TryParse(field.Value, NumberStyles.Integer, CultureInfo.InvariantCulture,
                       out var value) && value > 0;
        }
        private static bool PositiveScalar(XElement row, string name)
        {
            var field = Field(row, name);
            return (field?.Attribute("type")?.Value == "number" || field?.Attribute("type")?.Value == "string")
                   && decimal.TryParse(field.Value, NumberStyles.Float, CultureInfo.InvariantCulture,
                       out var value) && value > 0;
        }
        /// <summary>
        /// This method catches duplicates itself because it is public and is also called from
        /// inside the other checks. Zero filled is accepted; only negative or unparsable values
        /// fail.
        /// </summary>
        public static bool CumulativePresent(XElement row, bool bybit)
        {
            try
            {
                var field = Field(row, bybit ? "cumExecQty" : "executedQty");
                return (field?.Attribute("type")?.Value == "string" || field?.Attribute("type")?.Value == "number") &&
                       decimal.TryParse(field.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) &&
                       value >= 0;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
        /// <summary>
        /// The attachment must be an object with empty string type and workingType and number-typed
        /// zero quantity, stopPrice and price. Only a zero triggerPrice and an empty or false
        /// stopGuaranteed may appear beside these; any other child field rejects the row.
        /// </summary>
        private static bool EmptyAttachment(XElement row, string name)
        {
            var field = Field(row, name);
            if (field?.Attribute("type")?.Value != "object" || !TextIs(field, "type", "") ||
                !TextIs(field, "workingType", "") || !Zero(field, "quantity", numberOnly: true) ||
                !Zero(field, "stopPrice", numberOnly: true) || !Zero(field, "price", numberOnly: true)) return false;
            foreach (var child in field.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "type": case "workingType": case "quantity": case "stopPrice": case "price": break;
                    case "triggerPrice": if (!Zero(field, "triggerPrice")) return false; break;
                    case "StopGuaranteed": case "stopGuaranteed":
                        if (!TextIs(field, child.Name.LocalName, "") && !TextIs(field, child.Name.LocalName, "false") &&
                            !False(field, child.Name.LocalName)) return false;
                        break;
                    default: return false;
                }
            }
            return true;
        }
        /// <summary>
        /// The policy is set to Gtc before any check runs, so on a false result the out value
        /// carries no meaning.
        /// </summary>
        public static bool Bybit(XElement row, out LimitExecutionPolicy policy)
        {
            policy = LimitExecutionPolicy.Gtc;
            try
            {
                // positionIdx must be number-typed as well as read as "0", so a string "0" fails.
                // takeProfit, stopLoss and their limit prices may be empty strings, but
                // triggerPrice must parse as zero.
                if (!TextIs(row, "orderType", "Limit") || !TextIs(row, "createType", "CreateByUser") ||
                    (!TextIs(row, "side", "Buy") && !TextIs(row, "side", "Sell")) || !NativeTime(row, "createdTime") ||
                    !NativeTime(row, "updatedTime") || !PositiveScalar(row, "qty") || !PositiveScalar(row, "price") ||
                    !CumulativePresent(row, true) || Field(row, "positionIdx")?.Attribute("type")?.Value != "number" || NativeJson.Text(row, "positionIdx") != "0" ||
                    !False(row, "reduceOnly") || !False(row, "closeOnTrigger") ||
                    (!TextIs(row, "stopOrderType", "") && !TextIs(row, "stopOrderType", "UNKNOWN")) ||
                    !Zero(row, "triggerPrice") || !Zero(row, "takeProfit", empty: true) || !Zero(row, "stopLoss", empty: true) ||
                    !Zero(row, "tpLimitPrice", empty: true) || !Zero(row, "slLimitPrice", empty: true) ||
                    (Field(row, "parentOrderLinkId") != null && !TextIs(row, "parentOrderLinkId", ""))) return false;
                // Only "PostOnly" and "GTC" are accepted; any other time-in-force, or a missing
                // one, fails the whole check after all the other conditions have passed.
                if (TextIs(row, "timeInForce", "PostOnly")) policy = LimitExecutionPolicy.PostOnly;
                else if (!TextIs(row, "timeInForce", "GTC")) return false;
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
        /// <summary>
        /// reduceOnly and closePosition must be the string "false", unlike the bybit path, which
        /// needs boolean false.
        /// </summary>
        public static bool BingX(XElement row)
        {
            try
            {
                if (!TextIs(row, "type", "LIMIT") || !TextIs(row, "positionSide", "BOTH") || !False(row, "reduceOnly", true) ||
                    !False(row, "closePosition", true) || (!TextIs(row, "side", "BUY") && !TextIs(row, "side", "SELL")) ||
                    !NativeTime(row, "time") || !NativeTime(row, "updateTime") || !PositiveScalar(row, "origQty") ||
                    !PositiveScalar(row, "price") || !CumulativePresent(row, false) ||
                    !Zero(row, "stopPrice", empty: true) ||
                    !Zero(row, "triggerOrderId", empty: true) ||
                    !EmptyAttachment(row, "takeProfit") || !EmptyAttachment(row, "stopLoss")) return false;
                // These trailing and entrust fields may be absent; if present they must be zero or
                // empty.
                foreach (var name in new[] { "takeProfitEntrustPrice", "stopLossEntrustPrice", "trailingStopRate",
                    "trailingStopDistance", "priceRate", "actPrice", "activationPrice" })
                    if (!OptionalZero(row, name)) return false;
                // stopGuaranteed may be boolean false or the string "false", whereas isTwap
                // accepts only boolean false.
                if (Field(row, "stopGuaranteed") != null && !False(row, "stopGuaranteed") && !False(row, "stopGuaranteed", stringForm: true)) return false;
                if (Field(row, "isTwap") != null && !False(row, "isTwap")) return false;
                if (!OptionalZero(row, "mainOrderId", empty: true)) return false;
                foreach (var name in new[] { "parentOrderId", "parentOrderLinkId" })
                    if (!OptionalZero(row, name, empty: true)) return false;
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
        /// <summary>The only provider-specific execution policy attribute: present exactly once as JSON true.</summary>
        public static bool BingXPostOnly(XElement row)
        {
            try
            {
                var field = Field(row, "postOnly");
                return field?.Attribute("type")?.Value == "boolean" && field.Value == "true";
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
        /// <summary>
        /// Copies every field of the mapped adoption but forces the role to Entry and replaces the
        /// policy and proof. The proof is therefore attached only after one of the checks above has
        /// passed.
        /// </summary>
        public static ObservedOrderAdoption WithProof(ObservedOrderAdoption value, OrdinaryLimitOrderProof proof,
            LimitExecutionPolicy policy) => new(value.Context, value.Instrument, value.Generation, value.Revision,
            value.Source, value.SourceTime, value.ObservedTime, value.Authority, value.NativeOrderId,
            value.NativeClientOrderId, value.NativeCreationToken, value.NativeIdIsLifetimeUnique,
            value.Kind, ObservedOrderRole.Entry, value.Side, value.Quantity, value.Price, value.Filled,
            value.Lifecycle, value.FinalCumulativeQuantity, policy, proof);
    }
}
