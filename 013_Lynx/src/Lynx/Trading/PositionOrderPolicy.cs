/*
 * Two pure rules for position-targeted commands: whether an order reduces a given position, and
 * which single position a command acts on.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Lynx.Trading
{
    public static class PositionOrderPolicy
    {
        public static bool Reduces(TradingPositionMode mode, PositionSide side, string positionId, PositionAssociation association, string orderSide, bool? reduceOnly)
        {
            var identity = new OperationPositionIdentity(mode, side);
            // A long is reduced only by SELL and a short only by BUY, and the text is compared
            // case-sensitively.
            if (orderSide != (side == PositionSide.Long ? "SELL" : "BUY"))
                return false;
            if (mode == TradingPositionMode.OneWay)
                return association.Scope == PositionScope.Net && reduceOnly == true;
            return association.MatchesHedgePosition(side, positionId);
        }
    }

    /// <summary>Pure target selection shared by every directional workflow.</summary>
    public static class PositionTargetSelection
    {
        public static AccountPosition Select(IReadOnlyList<AccountPosition> positions, PositionSide? selected, bool requireExplicit)
        {
            if (positions == null) throw new ArgumentNullException("positions");
            if (requireExplicit && selected == null) throw new InvalidOperationException("Select LONG or SHORT as the command target first.");
            var matches = selected == null ? positions.ToArray() : positions.Where(position => position.Key.Side == selected.Value).ToArray();
            // With no side chosen every position counts, so zero positions or several positions
            // throw. Two positions on the chosen side also throw.
            if (matches.Length != 1) throw new InvalidOperationException("Select exactly one fresh position on the target side.");
            return matches[0];
        }
    }
}
