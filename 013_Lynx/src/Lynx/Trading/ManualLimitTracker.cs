/*
 * Holds the display state of one accepted manual limit order and the pure pricing rules for a
 * managed chase order. LimitOrderPresentation checks its key, price and state once. It then
 * answers which chart shows it and which observed account order is the same order.
 * ManagedChasePolicy.Decide runs the chase checks in a fixed order and calls Price only when the
 * order may still move.
 */
using System;

namespace Lynx.Trading
{
    /// <summary>Exact UI state for one accepted manual GTC limit order.</summary>
    public sealed class LimitOrderPresentation
    {
        public OrderKey Key { get; }
        public string ExchangeClientId { get; }
        public string ExchangeOrderId { get; }
        public decimal Price { get; }
        public LimitDisplayState State { get; }
        public bool Fresh { get; }
        public bool AwaitingExchange => State == LimitDisplayState.Checking || State == LimitDisplayState.Sending;
        public bool RequiresReview => State == LimitDisplayState.Unknown;

        public LimitOrderPresentation(OrderKey key, decimal price, LimitDisplayState state, bool fresh = true, string exchangeClientId = null, string exchangeOrderId = null)
        {
            // Price must be positive and state a defined enum value. The exchange client id falls
            // back to the key's own client order id.
            if (!key.IsValid || price <= 0m || !Enum.IsDefined(typeof(LimitDisplayState), state)) throw new ArgumentException("Invalid limit presentation.");
            Key = key; ExchangeClientId = exchangeClientId ?? key.ClientOrderId; ExchangeOrderId = exchangeOrderId;
            Price = price; State = state; Fresh = fresh;
        }

        public bool IsVisibleFor(TradingContext context, InstrumentKey instrument)
        {
            return Key.Context.Equals(context) && Key.Instrument.Equals(instrument);
        }

        public bool Matches(AccountOrder order)
        {
            if (order == null || !order.Instrument.Equals(Key.Instrument)) return false;
            // An observed order without a client id can match only by exchange order id, and never
            // when this presentation has none. With a client id, only the client id is compared.
            if (string.IsNullOrEmpty(order.ClientId)) return !string.IsNullOrEmpty(ExchangeOrderId) && order.ExchangeId == ExchangeOrderId;
            return order.ClientId == ExchangeClientId;
        }
    }
    /// <summary>Pure fail-closed rules for managed chase limit pricing.</summary>
    public static class ManagedChasePolicy
    {
        public static decimal Price(decimal bid, decimal offsetPercent, decimal ceiling, int precision, PositionSide side = PositionSide.Long)
        {
            if ((side != PositionSide.Long && side != PositionSide.Short) || bid <= 0m || ceiling <= 0m ||
                offsetPercent < 0m || offsetPercent > 1m || precision < 0 || precision > 12)
                throw new ArgumentException("Invalid Chase quote/settings.");
            // The offset is a percent up to 1. For example, bid 100, offset 0.5 and precision 2
            // give 99.50 for a long (rounded down, capped at the ceiling) and 100.50 for a short
            // (rounded up, never below the ceiling).
            decimal scale = 1m; for (int index = 0; index < precision; index++) scale *= 10m;
            return side == PositionSide.Long ? decimal.Floor(Math.Min(ceiling, bid * (1m - offsetPercent / 100m)) * scale) / scale
                                             : decimal.Ceiling(Math.Max(ceiling, bid * (1m + offsetPercent / 100m)) * scale) / scale;
        }
        public static ManagedChaseAction Decide(bool terminal, decimal filled, decimal bid, decimal ceiling, decimal currentPrice, decimal offsetPercent, int precision, bool expired, bool stopRequested, PositionSide side = PositionSide.Long)
        {
            if ((side != PositionSide.Long && side != PositionSide.Short) || filled < 0m) throw new ArgumentException("Invalid executed quantity.");
            // A terminal order wins over everything. Next, any stop, expiry or partial fill ends
            // chasing. A missing bid, or one past the ceiling, holds the order where it is.
            if (terminal) return ManagedChaseAction.Complete;
            if (stopRequested || expired || filled > 0m) return ManagedChaseAction.Stop;
            if (bid <= 0m || (side == PositionSide.Long ? bid > ceiling : bid < ceiling)) return ManagedChaseAction.Hold;
            return Price(bid, offsetPercent, ceiling, precision, side) == currentPrice ? ManagedChaseAction.Hold : ManagedChaseAction.Move;
        }
    }
}
