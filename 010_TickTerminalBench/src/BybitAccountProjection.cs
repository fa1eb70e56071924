/*
 * Projects the private stream's local account mirror (RealOrderStateManager plus the polled
 * wallet) into an Observed account snapshot for the session's account store, until a signed REST
 * reconciliation replaces it. Only open positions and working orders are copied; a position's
 * lifecycle start is left unknown, because the stream does not carry the exchange's creation
 * time.
 */
using System;
using System.Collections.Generic;
using Lynx.Trading;

namespace TickTerminalBench
{
    internal static class BybitAccountProjection
    {
        /// <summary>
        /// Builds no partial snapshot: a missing order state or wallet, or a wallet not ready at
        /// now, throws InvalidOperationException instead.
        /// </summary>
        public static TradingAccountSnapshot Capture(RealOrderStateManager state, TradingContext context,
            AccountWalletState wallet, double now, long revision, double observedAt)
        {
            if (state == null || wallet == null || !wallet.Ready(now))
                throw new InvalidOperationException("Account stream state is not ready.");
            // One USDT balance only, with wallet balance and equity cast from float to decimal.
            var balances = new[] { new AccountBalance("USDT", (decimal)wallet.Balance, (decimal)wallet.Equity) };
            var positions = new List<AccountPosition>();
            foreach (RealOrderStateManager.RealPositionState position in state.Positions)
            {
                // Flat positions (size zero or below) and rows whose side is neither Buy nor Sell
                // are skipped, so only open long or short positions are projected.
                if (position.Size <= 0f || (position.Side != "Buy" && position.Side != "Sell")) continue;
                var instrument = new InstrumentKey(context.Connection.Venue, "LINEAR", position.Symbol);
                // The id is the symbol with index 0, the same symbol:positionIdx form the REST
                // reader builds; an entry price of 0 becomes unknown, PnL is unknown unless
                // flagged, and a negative stop or take-profit is clamped to 0 (none set).
                positions.Add(new AccountPosition(
                    new PositionKey(context, instrument, position.Side == "Buy" ? PositionSide.Long : PositionSide.Short),
                    position.Symbol + ":0", (decimal)position.Size, position.EntryPrice > 0f ? (decimal)position.EntryPrice : (decimal?)null,
                    position.HasUnrealizedPnl ? (decimal)position.UnrealizedPnl : (decimal?)null,
                    (decimal)Math.Max(0f, position.StopLossPrice), (decimal)Math.Max(0f, position.TakeProfitPrice)));
            }
            var orders = new List<AccountOrder>();
            foreach (RealOrderStateManager.RealOrderState order in state.Orders)
            {
                // Keeps only working orders with a positive quantity and at least one of the
                // exchange id or the link id.
                if (!TradeStateSimulator.IsWorkingOrder(order) || order.Qty <= 0f ||
                    (string.IsNullOrEmpty(order.ExchangeOrderId) && string.IsNullOrEmpty(order.OrderLinkId))) continue;
                decimal quantity = (decimal)order.Qty;
                // The observed fill is clamped into 0..quantity: quantity 5 with an observed fill
                // of 7 reports 5, and a negative fill reports 0.
                decimal filled = Math.Min(quantity, (decimal)Math.Max(0d, order.ObservedFillQuantity));
                // Status collapses to PartiallyFilled or New because only working orders reach
                // here; a zero price reads as absent.
                orders.Add(new AccountOrder(new InstrumentKey(context.Connection.Venue, "LINEAR", order.Symbol),
                    order.ExchangeOrderId, order.OrderLinkId,
                    order.Status == RealOrderStateManager.RealOrderStatus.PartiallyFilled ? "PartiallyFilled" : "New",
                    order.Side, quantity, filled, order.Price > 0f ? (decimal)order.Price : (decimal?)null, order.OrderType,
                    order.ReduceOnly, stopOrderType: order.StopOrderType));
            }
            // Observed coverage marks this stream-built snapshot apart from the RestAccount
            // snapshots that BybitAccountReader produces.
            return new TradingAccountSnapshot(context, revision, observedAt, AccountSnapshotCoverage.Observed, balances, positions, orders);
        }
    }
}
