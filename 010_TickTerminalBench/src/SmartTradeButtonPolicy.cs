/*
 * Decides the trade button's behaviour as pure functions of order, position and signal state.
 */
using Lynx.Trading;

namespace TickTerminalBench
{
    internal static class SmartTradeButtonPolicy
    {
        /// <summary>
        /// An order is in flight while submitting or unconfirmed. It is also in flight as an
        /// accepted "Market" order with no execution that is neither close-on-trigger nor a stop.
        /// An empty or UNKNOWN stop type counts as no stop, and a null order is never pending.
        /// </summary>
        internal static bool CommandPending(RealOrderStateManager.RealOrderState order)
        {
            if (order == null) return false;
            if (order.Status == RealOrderStateManager.RealOrderStatus.SubmitPending ||
                order.ConfirmationUnknown) return true;
            bool closeOrStop = order.CloseOnTrigger || (
                !string.IsNullOrEmpty(order.StopOrderType) &&
                !string.Equals(order.StopOrderType, "UNKNOWN", System.StringComparison.OrdinalIgnoreCase));
            // The order type match is case-sensitive.
            return order.OrderType == "Market" &&
                order.Status == RealOrderStateManager.RealOrderStatus.Accepted &&
                !order.HasExecution && !closeOrStop;
        }

        internal static SmartTradeAction Action(bool hasPosition, bool limit)
        {
            if (!hasPosition) return limit ? SmartTradeAction.OpenLimit
                : SmartTradeAction.OpenMarket;
            return limit ? SmartTradeAction.CloseLimit : SmartTradeAction.CloseMarket;
        }

        /// <summary>
        /// Highlights only with data, finite values and a score strictly above the threshold. The
        /// status, ignoring case, must be TAKE PROFIT with a position or ABSORBING without one.
        /// </summary>
        internal static bool Highlight(bool hasPosition, bool hasData, string status, float score, float threshold)
        {
            return hasData && float.IsFinite(score) && float.IsFinite(threshold) && score > threshold &&
                System.String.Equals(status, hasPosition ? "TAKE PROFIT" : "ABSORBING", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Inclusive 0 to 100; NaN and infinities fail.
        /// </summary>
        internal static bool ValidThreshold(float value) { return float.IsFinite(value) && value >= 0f && value <= 100f; }
    }
}
