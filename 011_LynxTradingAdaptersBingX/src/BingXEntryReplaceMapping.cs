/*
 * Reads the exchange's replies into trading results. The replies are held as XML elements whose
 * type attribute marks each value as an object, array, string, number or null. Receipt judges a
 * paired cancel-and-replace reply and turns it into a DispatchReceipt that is accepted, a partial
 * failure or indeterminate. TryActualTerms checks an order row against the one entry shape it
 * supports and pulls out the row's status and any stop-loss and take-profit triggers. Both rely on
 * shared helpers that throw FormatException on duplicate or non-scalar fields, and both turn those
 * throws into a cautious outcome instead of letting them escape.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;

namespace Lynx.TradingAdapters.BingX
{
    public static class BingXEntryReplaceMapping
    {
        /// <summary>
        /// Returns the single child with this name, or null when the row is null or lacks it; a
        /// repeated name throws so an ambiguous reply is never read by its first copy.
        /// </summary>
        private static XElement Field(XElement row, string name)
        {
            var values = row?.Elements(name).ToArray();
            if (values != null && values.Length > 1) throw new FormatException("Duplicate BingX field: " + name);
            return values == null || values.Length == 0 ? null : values[0];
        }

        /// <summary>
        /// Gives "" for a missing field, so a comparison against a required value treats absence as
        /// a mismatch; a field with children or typed object or array throws instead of yielding
        /// concatenated text.
        /// </summary>
        private static string Text(XElement row, string name)
        {
            var value = Field(row, name);
            if (value == null) return "";
            if (value.HasElements || value.Attribute("type")?.Value == "object" || value.Attribute("type")?.Value == "array")
                throw new FormatException("Non-scalar BingX field");
            return value.Value;
        }

        /// <summary>
        /// Accepts only 1 to 64 ASCII digits that are not all zeros and returns them unchanged, so
        /// "0042" stays "0042" while "000", "" or "12a" give null.
        /// </summary>
        private static string Id(XElement row)
        {
            var raw = Text(row, "orderId");
            if (raw.Length == 0 || raw.Length > 64 || !raw.All(c => c >= '0' && c <= '9') || !raw.Any(c => c != '0')) return null;
            return raw;
        }

        /// <summary>
        /// Walks the whole tree and throws when any object-typed element has two children with the
        /// same name; array-typed elements may repeat names, and a null row passes.
        /// </summary>
        private static void UniqueFields(XElement row)
        {
            if (row == null) return;
            if (row.Attribute("type")?.Value == "object" && row.Elements().GroupBy(e => e.Name).Any(g => g.Count() > 1))
                throw new FormatException("Duplicate BingX object fields");
            foreach (var child in row.Elements()) UniqueFields(child);
        }

        /// <summary>
        /// Only a string-typed "true" or "false" counts; a missing field, any other type or any
        /// other text reads as Unknown.
        /// </summary>
        private static EntryReplaceLegStatus Leg(XElement data, string field)
        {
            var value = Field(data, field);
            if (value?.Attribute("type")?.Value != "string") return EntryReplaceLegStatus.Unknown;
            return value.Value == "true" ? EntryReplaceLegStatus.Succeeded
                : value.Value == "false" ? EntryReplaceLegStatus.Rejected
                : EntryReplaceLegStatus.Unknown;
        }

        public static DispatchReceipt Receipt(ExecutionCommand parent, string reservedReplacementClientId, XElement root)
        {
            var request = new EntryReplaceRequest(parent);
            var cancel = EntryReplaceLegStatus.Unknown;
            var submit = EntryReplaceLegStatus.Unknown;
            string cancelId = null;
            string replacementId = null;
            // Set once the cancel leg is settled, so the catch block can keep a confirmed cancel
            // when the later replacement checks throw.
            var cancelAccepted = false;

            EntryReplaceResult result;
            try
            {
                // Anything but a numeric code of 0 lands in the catch with both legs Unknown, which
                // yields an indeterminate receipt with a TransportAmbiguous error.
                if (Field(root, "code")?.Attribute("type")?.Value != "number" || NativeJson.Integer(root, "code") != 0L)
                    throw new FormatException("No conclusive paired envelope");
                var data = Field(root, "data");
                // Envelopes carrying newOrderResult or newOrderId are refused, so only the
                // cancelResponse and newOrderResponse shape is read.
                if (data?.Attribute("type")?.Value != "object" || Field(data, "newOrderResult") != null || Field(data, "newOrderId") != null)
                    throw new FormatException("Unsupported paired envelope");
                var cancelResponse = Field(data, "cancelResponse");
                var submitResponse = Field(data, "newOrderResponse");
                if (cancelResponse == null || submitResponse == null
                    || (cancelResponse.Attribute("type")?.Value != "object" && cancelResponse.Attribute("type")?.Value != "null")
                    || (submitResponse.Attribute("type")?.Value != "object" && submitResponse.Attribute("type")?.Value != "null"))
                    throw new FormatException("Missing paired response legs");
                // A null-typed leg has no orderId child, so its id comes back null.
                cancelId = Id(cancelResponse);
                replacementId = Id(submitResponse);
                cancel = Leg(data, "cancelResult");
                submit = Leg(data, "replaceResult");
                UniqueFields(cancelResponse);
                // An accepted cancel stands only when its response is an object whose orderId
                // matches the amended order's native id.
                if (cancel == EntryReplaceLegStatus.Succeeded
                    && (cancelResponse?.Attribute("type")?.Value != "object"
                        || cancelId != request.Parent.Amend.NativeOrderId)) cancel = EntryReplaceLegStatus.Unknown;
                // A mismatching orderId or cancelOrderId also clears a rejected cancel, since the
                // reply may concern another order.
                if ((cancelId != null && cancelId != parent.Amend.NativeOrderId)
                    || Field(cancelResponse, "cancelOrderId") != null
                       && Text(cancelResponse, "cancelOrderId") != parent.Amend.NativeOrderId) cancel = EntryReplaceLegStatus.Unknown;
                cancelAccepted = cancel == EntryReplaceLegStatus.Succeeded;
                UniqueFields(submitResponse);
                // A nonzero executedQty on the cancelled order makes the replacement leg
                // inconclusive.
                if (cancel == EntryReplaceLegStatus.Succeeded && Field(cancelResponse, "executedQty") != null
                    && NativeJson.Decimal(cancelResponse, "executedQty") != 0m) submit = EntryReplaceLegStatus.Unknown;
                // An accepted replacement needs all of the following: an accepted cancel, an
                // object response, and a new order id that differs from the cancelled one. It also
                // needs the reserved client id and the instrument symbol echoed exactly, so a
                // blank reserved id always fails.
                if (submit == EntryReplaceLegStatus.Succeeded
                    && (cancel != EntryReplaceLegStatus.Succeeded || submitResponse?.Attribute("type")?.Value != "object"
                        || replacementId == null || replacementId == cancelId
                        || string.IsNullOrWhiteSpace(reservedReplacementClientId)
                        || Text(submitResponse, "clientOrderId") != reservedReplacementClientId
                        || Text(submitResponse, "symbol") != parent.Target.Instrument.Symbol)) submit = EntryReplaceLegStatus.Unknown;
                // A rejected replacement that still reports an order id is contradictory, so it
                // falls back to Unknown.
                if (submit == EntryReplaceLegStatus.Rejected && replacementId != null) submit = EntryReplaceLegStatus.Unknown;
                // When both legs are rejected and there is no new id, the replacement becomes
                // NotAttempted so the pair maps to Rejected rather than an indeterminate result.
                if (cancel == EntryReplaceLegStatus.Rejected && submit == EntryReplaceLegStatus.Rejected && replacementId == null) submit = EntryReplaceLegStatus.NotAttempted;
                if (cancel != EntryReplaceLegStatus.Succeeded && submit == EntryReplaceLegStatus.Succeeded) submit = EntryReplaceLegStatus.Unknown;
                // No replacement id is reported for a rejected or unknown replacement.
                if (submit == EntryReplaceLegStatus.Rejected || submit == EntryReplaceLegStatus.NotAttempted) replacementId = null;
            }
            catch (Exception error) when (error is FormatException || error is InvalidOperationException)
            {
                // Other exception types propagate to the caller. A cancel confirmed before the
                // throw is kept, but the replacement leg is never trusted after a throw.
                if (!cancelAccepted) cancel = EntryReplaceLegStatus.Unknown;
                submit = EntryReplaceLegStatus.Unknown;
            }

            result = new EntryReplaceResult(cancel, submit, cancelId, replacementId);
            // Both legs Succeeded gives Accepted with no error. A Rejected cancel with a NotAttempted
            // replacement, or a Succeeded cancel with a Rejected replacement, gives Rejected
            // with NativeRejected. Every other pair, such as Succeeded with Unknown, gives
            // Unknown with TransportAmbiguous.
            var accepted = cancel == EntryReplaceLegStatus.Succeeded && submit == EntryReplaceLegStatus.Succeeded;
            var partial = (cancel == EntryReplaceLegStatus.Rejected && submit == EntryReplaceLegStatus.NotAttempted)
                          || (cancel == EntryReplaceLegStatus.Succeeded && submit == EntryReplaceLegStatus.Rejected);
            return new DispatchReceipt(parent.Id, accepted ? ReceiptStatus.Accepted : partial ? ReceiptStatus.Rejected : ReceiptStatus.Unknown,
                accepted ? ExecutionError.None : partial ? ExecutionError.NativeRejected : ExecutionError.TransportAmbiguous,
                "BingX cancelReplace paired response", null, result);
        }

        /// <summary>
        /// Reads one attached trigger; a missing or null-typed field gives null and leaves basis
        /// untouched. Otherwise the field must be an object with the expected type and a MARK_PRICE
        /// or CONTRACT_PRICE workingType. That basis must agree with any basis an earlier call set
        /// through the ref parameter, and stopPrice must be positive.
        /// </summary>
        private static decimal? Attachment(XElement row, string field, string expectedType, ref ProtectionTriggerBasis? basis)
        {
            var value = Field(row, field);
            if (value == null || value.Attribute("type")?.Value == "null") return null;
            if (value.Attribute("type")?.Value != "object" || Text(value, "type") != expectedType)
                throw new FormatException("Unsupported actual attachment echo");
            var raw = Text(value, "workingType");
            var currentBasis = raw == "MARK_PRICE" ? ProtectionTriggerBasis.Mark
                : raw == "CONTRACT_PRICE" ? ProtectionTriggerBasis.Last
                : throw new FormatException("Unsupported actual protection basis");
            if (basis.HasValue && basis.Value != currentBasis) throw new FormatException("Conflicting actual attachment bases");
            var trigger = NativeJson.Decimal(value, "stopPrice");
            if (trigger <= 0m) throw new FormatException("Invalid actual attachment trigger");
            basis = currentBasis;
            return trigger;
        }

        /// <summary>
        /// Returns true only for a buy limit order with positionSide BOTH, reduceOnly exactly
        /// "false", no close-position flag, a zero or absent stopPrice and no parent order. On
        /// success it sets rawStatus, sets mode to OneWay (the mode of a BOTH row), and sets
        /// protection only when at least one attachment is present.
        /// </summary>
        public static bool TryActualTerms(XElement row, out string rawStatus, out ProtectionAttachment protection, out TradingPositionMode mode)
        {
            rawStatus = null;
            protection = null;
            mode = TradingPositionMode.OneWay;
            try
            {
                UniqueFields(row);
                if (row?.Attribute("type")?.Value != "object"
                    || Text(row, "type") != "LIMIT" || Text(row, "side") != "BUY"
                    || Text(row, "positionSide") != "BOTH" || Text(row, "reduceOnly") != "false"
                    || Field(row, "closePosition") != null && Text(row, "closePosition") != "false"
                    || Field(row, "stopPrice") != null && NativeJson.Decimal(row, "stopPrice") != 0m
                    || Field(row, "parentOrderId") != null && Text(row, "parentOrderId") != "" && Text(row, "parentOrderId") != "0")
                    return false;
                // Time in force must be GTC or PostOnly, both timestamps, the quantity and the
                // price must be positive, and the filled quantity must lie between 0 and origQty.
                if ((Text(row, "timeInForce") != "GTC" && Text(row, "timeInForce") != "PostOnly")
                    || NativeJson.Integer(row, "time") <= 0L || NativeJson.Integer(row, "updateTime") <= 0L
                    || NativeJson.Decimal(row, "origQty") <= 0m || NativeJson.Decimal(row, "price") <= 0m
                    || NativeJson.Decimal(row, "executedQty") < 0m || NativeJson.Decimal(row, "executedQty") > NativeJson.Decimal(row, "origQty")) return false;
                var status = Text(row, "status");
                var executedQuantity = NativeJson.Decimal(row, "executedQty");
                var originalQuantity = NativeJson.Decimal(row, "origQty");
                // Status must agree with the fill. With origQty 10, PARTIALLY_FILLED needs
                // executedQty strictly between 0 and 10, FILLED needs exactly 10, and both cancel
                // spellings and EXPIRED accept any fill in range.
                if (status == "NEW" || status == "PENDING" || status == "REJECTED")
                {
                    if (executedQuantity != 0m) return false;
                }
                else if (status == "PARTIALLY_FILLED")
                {
                    if (executedQuantity <= 0m || executedQuantity >= originalQuantity) return false;
                }
                else if (status == "FILLED")
                {
                    if (executedQuantity != originalQuantity) return false;
                }
                else if (status != "CANCELED" && status != "CANCELLED" && status != "EXPIRED") return false;
                // Shared through ref so a stop-loss and a take-profit on different bases throw and
                // the row fails.
                ProtectionTriggerBasis? basis = null;
                var stop = Attachment(row, "stopLoss", "STOP_MARKET", ref basis);
                var target = Attachment(row, "takeProfit", "TAKE_PROFIT_MARKET", ref basis);
                if (basis.HasValue) protection = new ProtectionAttachment(stop, target, basis.Value);
                rawStatus = status;
                mode = TradingPositionMode.OneWay;
                return true;
            }
            catch (Exception error) when (error is FormatException || error is InvalidOperationException || error is ArgumentException)
            {
                // Unlike Receipt, ArgumentException is also caught here; resetting the outputs
                // makes a failed parse look the same as a plain false.
                rawStatus = null;
                protection = null;
                mode = TradingPositionMode.OneWay;
                return false;
            }
        }
    }
}
