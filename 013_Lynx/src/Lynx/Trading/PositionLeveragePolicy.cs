/*
 * Checks that observed leverage matches a requested value from 1 to 1000. In one-way mode both
 * sides must equal it. In hedge mode the chosen side must equal it, and the other side must keep
 * its original value when one is given.
 */
using System;

namespace Lynx.Trading
{
    /// <summary>Exact Binance leverage postcondition rules.</summary>
    public static class PositionLeveragePolicy
    {
        public static bool Matches(TradingPositionMode mode, PositionSide side, int expected, decimal longLeverage, decimal shortLeverage, decimal? originalOther = null)
        {
            var identity = new OperationPositionIdentity(mode, side);
            if (expected < 1 || expected > 1000) throw new ArgumentOutOfRangeException("expected");
            if (mode == TradingPositionMode.OneWay) return longLeverage == expected && shortLeverage == expected;
            if ((side == PositionSide.Long ? longLeverage : shortLeverage) != expected) return false;
            return originalOther == null || (side == PositionSide.Long ? shortLeverage : longLeverage) == originalOther.Value;
        }
    }
}
