/*
 * Turns one native order row, held as typed XML, into an ObservedOrderAdoption for either venue.
 * Both public entry points call the shared Map method; the bybit flag picks which field names and
 * literal values are read. Map works out the order kind, role, side and lifecycle from the wire
 * text and passes numbers and times through strict helpers. A negative number or an unrecognised
 * status stops the whole mapping with a FormatException.
 */
using System;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.Trading.Contracts;

namespace Lynx.TradingAdapters.Native
{
    /// <summary>Adapter-owned conversion from exact native order XML to the public observed-order contract.
    /// Classification here describes wire evidence only; no raw value becomes admission authority.</summary>
    public static class NativeObservedOrderMapping
    {
        /// <summary>
        /// Returns null when the field text is missing or empty, and also when it parses to zero,
        /// so a quantity of "0" counts as absent rather than zero. A value below zero throws
        /// instead of being clamped.
        /// </summary>
        private static decimal? Positive(XElement row, string field)
        {
            if (string.IsNullOrEmpty(NativeJson.Text(row, field))) return null;
            var value = NativeJson.Decimal(row, field);
            if (value < 0) throw new FormatException("Negative native order value");
            return value == 0 ? null : value;
        }
        /// <summary>
        /// Reads integer Unix milliseconds. Missing, empty, zero or negative values all give null,
        /// so 0 is never turned into the 1970 epoch.
        /// </summary>
        private static DateTimeOffset? Time(XElement row, string field)
        {
            if (string.IsNullOrEmpty(NativeJson.Text(row, field))) return null;
            var milliseconds = NativeJson.Integer(row, field);
            return milliseconds <= 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
        }
        private static ObservedOrderAdoption Map(TradingContext context, long generation, long revision, string source,
            DateTimeOffset observed, XElement row, string market, bool bybit, OrderEvidenceAuthority authority)
        {
            var symbol = NativeJson.Text(row, "symbol");
            var typeName = NativeJson.Text(row, bybit ? "orderType" : "type");
            var stopOrderType = bybit ? NativeJson.Text(row, "stopOrderType") : "";
            if (string.IsNullOrWhiteSpace(symbol)) throw new FormatException("Missing native order instrument");
            // If the venue-specific id field is empty, "orderId" is read as a fallback; on the
            // BingX path this accepts either "orderID" or "orderId".
            var orderId = NativeJson.Text(row, bybit ? "orderId" : "orderID");
            if (string.IsNullOrEmpty(orderId)) orderId = NativeJson.Text(row, "orderId");
            var clientOrderId = NativeJson.Text(row, bybit ? "orderLinkId" : "clientOrderId");
            var creationField = bybit ? "createdTime" : "time";
            var creation = Time(row, creationField);
            // The raw creation text is kept as the token only when it parsed to a positive time,
            // so a "0" timestamp gives a null token.
            var creationText = creation is null ? null : NativeJson.Text(row, creationField);
            // An order counts as conditional when bybit reports any stopOrderType other than empty
            // or "UNKNOWN", or when BingX reports a type other than plain "LIMIT" or "MARKET".
            var stopBranch = bybit
                ? stopOrderType.Length > 0 && stopOrderType != "UNKNOWN"
                : typeName != "LIMIT" && typeName != "MARKET";
            // Example: bybit "Limit" with stopOrderType "TakeProfit" gives StopLimit, while BingX
            // "TAKE_PROFIT" also gives StopLimit. BingX "TRAILING_TP_SL" is conditional but
            // matches no listed type, so its kind is Unknown.
            var kind = bybit
                ? typeName == "Limit" ? (stopBranch ? ObservedOrderKind.ConditionalLimit : ObservedOrderKind.Limit)
                  : typeName == "Market" ? (stopBranch ? ObservedOrderKind.ConditionalMarket : ObservedOrderKind.Market)
                  : ObservedOrderKind.Other
                : typeName == "LIMIT" ? ObservedOrderKind.Limit
                  : typeName == "MARKET" ? ObservedOrderKind.Market
                  : typeName is "STOP" or "TAKE_PROFIT" or "TRIGGER_LIMIT" ? ObservedOrderKind.ConditionalLimit
                  : typeName is "STOP_MARKET" or "TAKE_PROFIT_MARKET" or "TRIGGER_MARKET" or "TRAILING_STOP_MARKET"
                    ? ObservedOrderKind.ConditionalMarket : ObservedOrderKind.Other;
            // The first matching branch wins, so reduceOnly is reported only for orders with no
            // conditional role. For example, a reduce-only stop loss is reported as StopLoss.
            var role = ObservedOrderRole.Unknown;
            if (bybit)
            {
                if (stopOrderType is "StopLoss" or "PartialStopLoss") role = ObservedOrderRole.StopLoss;
                else if (stopOrderType is "TakeProfit" or "PartialTakeProfit") role = ObservedOrderRole.TakeProfit;
                else if (stopOrderType == "TrailingStop") role = ObservedOrderRole.OtherProtection;
                else if (stopBranch) role = ObservedOrderRole.Conditional;
                else if (NativeJson.Text(row, "reduceOnly") == "true") role = ObservedOrderRole.ReduceOnlyClose;
            }
            else if (typeName is "STOP" or "STOP_MARKET") role = ObservedOrderRole.StopLoss;
            else if (typeName is "TAKE_PROFIT" or "TAKE_PROFIT_MARKET") role = ObservedOrderRole.TakeProfit;
            else if (typeName is "TRAILING_STOP_MARKET" or "TRAILING_TP_SL") role = ObservedOrderRole.OtherProtection;
            else if (typeName is "TRIGGER_LIMIT" or "TRIGGER_MARKET") role = ObservedOrderRole.Conditional;
            else if (NativeJson.Text(row, "reduceOnly") == "true") role = ObservedOrderRole.ReduceOnlyClose;
            var side = Side(row);
            // A plain limit or market order left without a role opens or adds to its position,
            // unless it sells a hedge long leg or buys a hedge short leg.
            var leg = NativeJson.Text(row, bybit ? "positionIdx" : "positionSide");
            if (role == ObservedOrderRole.Unknown && kind is ObservedOrderKind.Limit or ObservedOrderKind.Market &&
                (side == PositionSide.Long ? leg is not ("2" or "SHORT") : side == PositionSide.Short && leg is not ("1" or "LONG")))
                role = ObservedOrderRole.Entry;
            // Statuses from both venues share one switch. Any spelling not listed throws, so a new
            // status stops the mapping instead of being guessed.
            var statusText = NativeJson.Text(row, bybit ? "orderStatus" : "status");
            var lifecycle = statusText switch
            {
                "New" or "NEW" or "Triggered" => OrderLifecycle.Accepted,
                "Untriggered" or "PENDING" => OrderLifecycle.Pending,
                "PartiallyFilled" or "PARTIALLY_FILLED" => OrderLifecycle.Partial,
                "Filled" or "FILLED" => OrderLifecycle.Filled,
                "Cancelled" or "PartiallyFilledCanceled" or "Deactivated" or "CANCELED" or "CANCELLED" or "EXPIRED"
                    => OrderLifecycle.Cancelled,
                "Rejected" or "REJECTED" => OrderLifecycle.Rejected,
                _ => throw new FormatException("Unknown native inventory lifecycle")
            };
            // A policy is set only for Limit kind with "PostOnly" or "GTC"; any other
            // time-in-force leaves it null.
            LimitExecutionPolicy? policy = null;
            if (kind == ObservedOrderKind.Limit)
            {
                var timeInForce = NativeJson.Text(row, "timeInForce");
                if (timeInForce == "PostOnly") policy = LimitExecutionPolicy.PostOnly;
                else if (timeInForce == "GTC") policy = LimitExecutionPolicy.Gtc;
            }
            // The source time prefers "updatedTime" and falls back to "updateTime". Quantity and
            // price use the non-negative helper, but the filled amount is read directly with no
            // zero-to-null rule. No ordinary-limit proof is attached at this stage.
            return new ObservedOrderAdoption(
                context, new InstrumentKey(context.Connection.Venue, market, symbol), generation, revision, source,
                Time(row, "updatedTime") ?? Time(row, "updateTime"), observed, authority, orderId,
                clientOrderId, creationText, false, kind, role, side,
                Positive(row, bybit ? "qty" : "origQty"), Positive(row, "price"),
                NativeJson.Decimal(row, bybit ? "cumExecQty" : "executedQty"), lifecycle, false, policy, null);
        }
        /// <summary>The row's own side as either venue spells it; anything else is Unknown.</summary>
        internal static PositionSide Side(XElement row)
        {
            var sideText = NativeJson.Text(row, "side");
            return sideText is "Buy" or "BUY" ? PositionSide.Long :
                   sideText is "Sell" or "SELL" ? PositionSide.Short : PositionSide.Unknown;
        }
        public static ObservedOrderAdoption Bybit(TradingContext context, long generation, long revision,
            string source, DateTimeOffset observed, XElement row, string market,
            OrderEvidenceAuthority authority = OrderEvidenceAuthority.AuthoritativeQuery) =>
            Map(context, generation, revision, source, observed, row, market, true, authority);
        /// <summary>
        /// BingX rows always map to the "LINEAR" market and query authority, and the caller
        /// cannot override either.
        /// </summary>
        public static ObservedOrderAdoption BingX(TradingContext context, long generation, long revision,
            string source, DateTimeOffset observed, XElement row) =>
            Map(context, generation, revision, source, observed, row, "LINEAR", false,
                OrderEvidenceAuthority.AuthoritativeQuery);
    }
}
