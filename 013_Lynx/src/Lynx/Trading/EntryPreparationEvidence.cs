/*
 * Holds one prepared entry command and lets it be used once, within 5 time units of creation. The
 * same account revision is required and every command field must match. IsCurrent only checks, and
 * TryConsume checks and then spends the evidence, so a second use fails.
 */
using System;

namespace Lynx.Trading
{
    /// <summary>
    /// One-use evidence that the exact entry command completed settings preparation.
    /// </summary>
    public sealed class EntryPreparationEvidence
    {
        readonly TradingCommand command;
        readonly double created;
        bool consumed;

        public EntryPreparationEvidence(TradingCommand command, double created)
        {
            // Only entry commands with a known revision, leverage and position mode qualify. The
            // creation time must be finite and non-negative.
            if ((command.Kind != TradingCommandKind.MarketEntry && command.Kind != TradingCommandKind.LimitEntry)
                || command.ExpectedAccountRevision <= 0 || command.ExpectedLeverage <= 0 || command.ExpectedPositionMode == TradingPositionMode.Unknown
                || double.IsNaN(created) || double.IsInfinity(created) || created < 0)
                throw new ArgumentException("Invalid entry preparation evidence.");
            this.command = command;
            this.created = created;
        }

        public bool IsCurrent(TradingCommand candidate, long accountRevision, double now)
        {
            // Example: created 10.0 accepts now in [10.0, 15.0]. 15.1 or 9.9 fails.
            return !consumed && !double.IsNaN(now) && !double.IsInfinity(now) && now - created >= 0 && now - created <= 5
                && accountRevision == command.ExpectedAccountRevision && Same(command, candidate);
        }

        public bool TryConsume(TradingCommand candidate, long accountRevision, double now)
        {
            if (!IsCurrent(candidate, accountRevision, now)) return false;
            consumed = true;
            return true;
        }

        /// <summary>
        /// Compares every command field, so any change after preparation invalidates the evidence.
        /// </summary>
        static bool Same(TradingCommand a, TradingCommand b)
        {
            return a.Intent.Equals(b.Intent) && a.Kind == b.Kind && a.Side == b.Side && a.Quantity == b.Quantity
                && a.Price == b.Price && a.StopLoss == b.StopLoss && a.TakeProfit == b.TakeProfit
                && a.ExpectedLeverage == b.ExpectedLeverage && a.ExpectedAccountRevision == b.ExpectedAccountRevision
                && a.ExpectedPositionMode == b.ExpectedPositionMode && a.ExchangeObjectId == b.ExchangeObjectId
                && a.ProtectionOrderId == b.ProtectionOrderId && a.ProtectionTriggerBy == b.ProtectionTriggerBy;
        }
    }
}
