/*
 * Holds an optional stop-loss price and an optional take-profit price, with the basis that
 * triggers them.
 */
using System;

namespace Lynx.Trading.Contracts;

public sealed class ProtectionAttachment
{
    public decimal? StopLoss { get; }
    public decimal? TakeProfit { get; }
    public ProtectionTriggerBasis TriggerBasis { get; }

    public ProtectionAttachment(
        decimal? stopLoss,
        decimal? takeProfit,
        ProtectionTriggerBasis triggerBasis)
    {
        // A comparison with null is false, so either price, or both, may be absent. A present
        // price must be positive.
        if (stopLoss <= 0m || takeProfit <= 0m ||
            !Enum.IsDefined(typeof(ProtectionTriggerBasis), triggerBasis))
        {
            throw new ArgumentException("Invalid protection.");
        }
        StopLoss = stopLoss;
        TakeProfit = takeProfit;
        TriggerBasis = triggerBasis;
    }
}
