/*
 * Decides before an entry is prepared whether existing positions or orders on the same instrument
 * allow it, and throws a specific exception when they do not. Combined mode allows no existing
 * exposure on the instrument. Other modes block a same-side position or any order not scoped to
 * the opposite side.
 */
using System;
using System.Linq;

namespace Lynx.Trading
{
    /// <summary>
    /// Controls whether a new entry may be prepared from the latest complete account view.
    /// </summary>
    public static class EntryExposurePolicy
    {
        public static void Validate(TradingAccountSnapshot snapshot, InstrumentKey instrument, TradingPositionMode mode, PositionSide side, string replacingOrderId = null)
        {
            if (snapshot == null || !snapshot.Context.Accepts(instrument)) throw new ArgumentException("Entry account and instrument differ.");
            if (side != PositionSide.Long && side != PositionSide.Short) throw new ArgumentException("Entry requires an explicit direction.");
            // The instance is discarded, so this line has effect only through its constructor.
            new OperationPositionIdentity(mode, side);
            var sameInstrumentPositions = snapshot.Positions.Where(p => p.Key.Instrument.Equals(instrument));
            // The order being replaced, if any, is left out so a replacement does not block
            // itself.
            var sameInstrumentOrders = snapshot.Orders.Where(o => o.Instrument.Equals(instrument) && (replacingOrderId == null || o.ExchangeId != replacingOrderId));
            if (mode == TradingPositionMode.OneWay)
            {
                if (sameInstrumentPositions.Any() || sameInstrumentOrders.Any())
                    throw new InvalidOperationException("Manage existing instrument exposure first.");
                return;
            }
            if (sameInstrumentPositions.Any(p => p.Key.Side == side))
                throw new InvalidOperationException("Manage existing position on this side first.");
            var opposite = side == PositionSide.Long ? PositionScope.Short : PositionScope.Long;
            // Example: a long entry may coexist with short-scoped orders, but an order with any
            // other scope blocks it.
            if (sameInstrumentOrders.Any(o => o.Position.Scope != opposite))
                throw new InvalidOperationException("Existing same-side or unclassified order blocks entry.");
        }
    }
}
