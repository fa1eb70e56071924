/*
 * Decides whether exchange-reported deal evidence agrees with the captured expectation for one
 * deal. All three checks need evidence for the same capture that arrives before both deadlines. It
 * must also name a source and source time and report the captured position binding from within the
 * capture window. ActualFlat accepts a flat position alone. Accept reconciles every execution
 * against the expected entry and close orders, and Finish adds the closed-result conditions on top
 * of Accept.
 */
using System;
using System.Linq;
using Lynx.Trading;
using Lynx.TradingAdapters.Native;

namespace TickTerminalBench
{
    internal static class ContractDealProjection
    {
        internal static bool ActualFlat(NativeDealCapture? current,
            NativeDealEvidence? value,
            long now) => current is not null && value is not null &&
                         current.Equals(value.Capture) &&
                         now < current.DeadlineMilliseconds &&
                         now < value.DeadlineMilliseconds &&
                         value.SourceTime is not null &&
                         !string.IsNullOrWhiteSpace(value.Source) &&
                         value.Position is not null &&
                         value.Position.NativePositionBinding ==
                             current.NativePositionBinding &&
                         value.Position.SourceTime >= current.WindowStart &&
                         value.Position.Quantity == 0m &&
                         value.Position.FlatWitness;

        /// <summary>
        /// Beyond the shared conditions, the evidence needs a positive opened quantity, a positive
        /// entry VWAP and at least one execution before any execution is examined.
        /// </summary>
        internal static bool Accept(
            NativeDealCapture? current,
            NativeDealEvidence? value,
            long now)
        {
            if (current is null || value is null ||
                !current.Equals(value.Capture) ||
                now >= current.DeadlineMilliseconds ||
                now >= value.DeadlineMilliseconds ||
                value.SourceTime is null ||
                string.IsNullOrWhiteSpace(value.Source) ||
                value.Position is null ||
                value.Position.NativePositionBinding !=
                    current.NativePositionBinding ||
                value.Position.SourceTime < current.WindowStart ||
                value.OpenedQuantity <= 0m ||
                value.EntryVwap is not > 0m ||
                value.Executions.Count == 0)
                return false;
            // Any repeated execution id rejects the evidence, so a duplicated fill cannot be
            // counted twice.
            if (value.Executions.GroupBy(e => e.ExecutionId)
                .Any(group => group.Count() != 1)) return false;
            decimal entryQty = 0m, exitQty = 0m;
            decimal entryTotal = 0m, exitTotal = 0m;
            foreach (var execution in value.Executions)
            {
                // Every execution must fall inside the capture window, with both bounds inclusive.
                if (execution.SourceTime < current.WindowStart ||
                    execution.SourceTime > current.WindowEnd)
                    return false;
                // Null fields on an expected order act as wildcards; a set logical id, native
                // order id or native client order id must equal the execution's, and a set logical
                // id rejects an execution that has none.
                var expected =
                    (execution.IsEntry ? current.EntryOrders :
                     current.CloseOrders)
                    .Where(order =>
                        (order.LogicalId is not { } expectedOrder ||
                         (execution.LogicalId is { } observedOrder &&
                          expectedOrder.Equals(observedOrder))) &&
                        (order.NativeOrderId is null ||
                         order.NativeOrderId == execution.NativeOrderId) &&
                        (order.NativeClientOrderId is null ||
                         order.NativeClientOrderId ==
                             execution.NativeClientOrderId))
                    .ToArray();
                // The execution must match exactly one expected order. Its side must equal the
                // target side for an entry and be the opposite side for a close, so the close of a
                // long is a short.
                if (expected.Length != 1 ||
                    execution.Side != (execution.IsEntry == true
                        ? current.Target.Side
                        : current.Target.Side == PositionSide.Long
                            ? PositionSide.Short
                            : PositionSide.Long))
                    return false;
                if (execution.IsEntry == true)
                {
                    entryQty += execution.Quantity;
                    entryTotal += execution.Quantity * execution.Price;
                }
                else
                {
                    // A close must report its whole quantity as closed; a null closed quantity
                    // fails this comparison.
                    if (execution.ClosedQuantity != execution.Quantity)
                        return false;
                    exitQty += execution.ClosedQuantity.Value;
                    exitTotal += execution.ClosedQuantity.Value * execution.Price;
                }
            }
            // Totals must equal the reported figures exactly: entries of 2 at 100 and 1 at 103
            // give quantity 3, total 303 and entry VWAP 101. Division is safe because entryQty
            // equals the opened quantity, already checked positive, and exit VWAP is checked only
            // once something closed.
            if (entryQty != value.OpenedQuantity ||
                exitQty != value.ClosedQuantity ||
                exitQty > entryQty ||
                value.EntryVwap != entryTotal / entryQty ||
                (exitQty != 0m && value.ExitVwap != exitTotal / exitQty))
                return false;
            // The reported position must equal opened minus closed, so with 1 of those 3 closed it
            // must be 2; a zero position also needs the flat witness.
            return value.Position.Quantity == entryQty - exitQty &&
                   (value.Position.Quantity != 0m || value.Position.FlatWitness);
        }

        /// <summary>
        /// Also requires evidence marked ready, a positive exit VWAP, a native net result, no
        /// pending reason and a non-blank currency.
        /// </summary>
        internal static bool Finish(NativeDealCapture? current,
            NativeDealEvidence? value,
            long now) => Accept(current, value, now) &&
                         value!.ReadyToFinish &&
                         value.ExitVwap is > 0m &&
                         value.ClosedResult.NativeNet.HasValue &&
                         value.ClosedResult.PendingReason ==
                             NativeDealPendingReason.None &&
                         !string.IsNullOrWhiteSpace(value.ClosedResult.Currency);
    }
}
