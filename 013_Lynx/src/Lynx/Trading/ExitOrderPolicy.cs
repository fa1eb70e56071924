/*
 * Allows a new reduce-only exit limit only when no conflicting LIMIT order exists on the
 * position's instrument. Otherwise it throws.
 */
using System;
using System.Linq;

namespace Lynx.Trading
{
    /// <summary>
    /// Controls deliberate reduce-only limit placement from live account state.
    /// </summary>
    public static class ExitOrderPolicy
    {
        public static void Validate(TradingAccountSnapshot snapshot, AccountPosition position, TradingPositionMode mode)
        {
            if (snapshot == null || position == null || !position.Key.Context.Equals(snapshot.Context)) throw new ArgumentException("Exit account and position differ.");
            new OperationPositionIdentity(mode, position.Key.Side);
            var existing = snapshot.Orders.Where(o => o.Instrument.Equals(position.Key.Instrument) && o.OrderType == "LIMIT");
            var opposite = position.Key.Side == PositionSide.Long ? PositionScope.Short : PositionScope.Long;
            // In Combined mode any LIMIT whose ReduceOnly is true or null blocks placement. In
            // other modes any LIMIT not scoped to the opposite side blocks it.
            if (existing.Any(o => mode == TradingPositionMode.OneWay ? o.ReduceOnly != false : o.Position.Scope != opposite))
                throw new InvalidOperationException("Cancel the existing same-side or unclassified exit limit before placing another.");
        }
    }
}
