/*
 * The one-line state of the last market entry that the chart banner and the market-entry profile
 * read: "Sending…" while it is on its way, "Open · 3 @ 101.5 · fee 0.02" once it filled, and the
 * outcome with its reason otherwise. The profile treats a line starting with "Open · " as confirmed.
 */
using System;
using System.Globalization;

namespace TickTerminalBench
{
    public static class MarketEntryFeedback
    {
        /// <summary>
        /// An outcome with a fill becomes "Open · quantity @ price"; without one it is shown with the
        /// exchange's order and execution state, or with the reason given in their place.
        /// </summary>
        public static string Format(string outcome, int? filledQuantity, decimal averagePrice, decimal commission, string orderState, string executionType = null)
        {
            if (filledQuantity.HasValue && filledQuantity.Value > 0 && averagePrice > 0m)
                return "Open · " + filledQuantity.Value.ToString(CultureInfo.InvariantCulture) + " @ " +
                    averagePrice.ToString(CultureInfo.InvariantCulture) +
                    (commission != 0m ? " · fee " + commission.ToString(CultureInfo.InvariantCulture) : string.Empty);
            if (outcome == "Sending") return "Sending…";
            string detail = string.IsNullOrEmpty(executionType) ? orderState : orderState + " / " + executionType;
            return string.IsNullOrEmpty(detail) ? outcome : outcome + " · " + detail;
        }

        /// <summary>The same line for a Bybit order as the order state knows it.</summary>
        public static string Bybit(RealOrderStateManager.RealOrderState order)
        {
            if (order == null) return null;
            switch (order.Status)
            {
                case RealOrderStateManager.RealOrderStatus.SubmitPending:
                    return "Sending…";
                case RealOrderStateManager.RealOrderStatus.Filled:
                    double average = order.ObservedFillQuantity > 0 ? order.ObservedFillValue / order.ObservedFillQuantity : order.Price;
                    double quantity = order.ObservedFillQuantity > 0 ? order.ObservedFillQuantity : order.Qty;
                    return "Open · " + quantity.ToString("0.########", CultureInfo.InvariantCulture) + " @ " +
                        average.ToString("0.########", CultureInfo.InvariantCulture);
                case RealOrderStateManager.RealOrderStatus.Rejected:
                case RealOrderStateManager.RealOrderStatus.Error:
                    return order.Status + (string.IsNullOrEmpty(order.LastMessage) ? string.Empty : " · " + order.LastMessage);
                default:
                    return order.Status.ToString();
            }
        }
    }
}
