/*
 * Captures one context, instrument and generation at construction: the live reducing entry orders,
 * the usable amendments against them and the idle full-close chase strategies. Later snapshots are
 * then judged against that capture. EntrySettled and TryEntryFillDelta both rely on SettledOrder
 * and compare each order's current fill with the fill recorded at capture, so fills may only grow.
 * HasAdmittedBaselineProof accepts deal evidence only when every captured entry on the position's
 * side is accounted for in it. The step runner awaits recovery, checks that the owner is still
 * current and re-reads the strategy from a fresh snapshot before stepping it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lynx.TradingAdapters.Native;
using Lynx.Trading;
using Lynx.Trading.Application;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using TradingAmendStatus = Lynx.Trading.Contracts.AmendStatus;

namespace TickTerminalBench
{
    internal sealed class ContractFullCloseBarrier
    {
        /// <summary>
        /// Entries and Chases are snapshots taken once in the constructor and never refreshed.
        /// </summary>
        internal readonly TradingContext Context;
        internal readonly InstrumentKey Instrument;
        internal readonly long Generation;
        internal readonly ExecutionOrderView[] Entries;
        internal readonly StrategyView[] Chases;
        /// <summary>
        /// Command ids of amendments that target a captured entry and whose status at capture was
        /// not Unavailable, Missing or Conflicted.
        /// </summary>
        readonly OrderKey[] amendments;
        /// <summary>
        /// Maps each replacement order id to its filled quantity at capture, or 0 when the order
        /// was not yet in the view. Replacements that are themselves captured entries are left out,
        /// so their fills are not counted twice.
        /// </summary>
        readonly Dictionary<OrderKey, decimal> replacementInitialFills;
        internal ContractFullCloseBarrier(TradingContext context,InstrumentKey instrument,long generation,ExecutionApplicationView view,IEnumerable<StrategyView> strategies)
        {
            // Rejects a generation of zero or less and a context that does not accept the
            // instrument, so every later comparison has a valid scope.
            if(!context.Accepts(instrument) || generation<=0) throw new ArgumentException("Invalid original full-close scope.");
            Context=context;Instrument=instrument;Generation=generation;
            // Only non-terminal ReduceEntry orders are captured; an order already terminal has
            // nothing left to settle.
            Entries=view.Orders.Where(order=>order.Target.Context.Equals(context) && order.Target.Instrument.Equals(instrument) && order.Generation==generation && order.Role==ObservedOrderRole.Entry && !order.Terminal).ToArray();
            // Chases that are blocked, completed or already holding an active position are left
            // out.
            Chases=strategies.Where(strategy=>strategy.IsCurrent && strategy.Target.Context.Equals(context) && strategy.Target.Instrument.Equals(instrument) && strategy.Record.Registration.Settings.Kind==StrategyKind.Chase && strategy.Record.ActivePosition==null && strategy.Phase!=StrategyPhase.ReviewRequired && strategy.Phase!=StrategyPhase.Completed).ToArray();
            // Reads Entries, so it must run after Entries is assigned.
            amendments=view.Commands.Where(operation=>operation.Command.Amend!=null && Entries.Any(order=>order.Target.Equals(operation.Command.Amend.OriginalTarget)) && operation.AmendStatus!=TradingAmendStatus.None && operation.AmendStatus!=TradingAmendStatus.NotSent && operation.AmendStatus!=TradingAmendStatus.Rejected).Select(operation=>operation.Command.Id).ToArray();
            // Only the two cancel-replace routes produce a replacement order, and Distinct
            // collapses several amendments that name the same replacement.
            replacementInitialFills=view.Commands.Where(operation=>amendments.Contains(operation.Command.Id) && (operation.Command.Amend.Route==AmendRoute.CancelReplace || operation.Command.Amend.Route==AmendRoute.NativeEntryReplace))
                .Select(operation=>operation.Command.Amend.ReplacementOrderId).Distinct().Where(id=>!Entries.Any(entry=>entry.Target.Equals(id)))
                .ToDictionary(id=>id,id=>view.Orders.FirstOrDefault(order=>order.Target.Equals(id))?.Filled??0m);
        }
        internal bool EntrySettled(ExecutionApplicationView view,System.Collections.Generic.IReadOnlyList<StrategyView> strategies)
        {
            var context=view.Context;
            // A different context, a new generation or a view that is not Ready keeps the barrier
            // closed.
            if(!context.Equals(Context) || view.Generation!=Generation || view.Lifecycle!=ExecutionApplicationLifecycle.Active) return false;
            foreach(var id in amendments)
            {
                var operation=view.Commands.FirstOrDefault(item=>item.Command.Id.Equals(id));
                // Each amendment must have reached Settled, Missing or Conflicted; a command
                // absent from the view counts as unsettled.
                if(operation==null || (operation.AmendStatus!=TradingAmendStatus.Accepted && operation.AmendStatus!=TradingAmendStatus.NotSent && operation.AmendStatus!=TradingAmendStatus.Rejected))return false;
                // A settled cancel-replace also requires its replacement order to be settled.
                if(operation.AmendStatus==TradingAmendStatus.Accepted && (operation.Command.Amend.Route==AmendRoute.CancelReplace || operation.Command.Amend.Route==AmendRoute.NativeEntryReplace)
                    && !SettledOrder(view.Orders.FirstOrDefault(order=>order.Target.Equals(operation.Command.Amend.ReplacementOrderId))))return false;
            }
            foreach(var captured in Entries)
            {
                var actual=view.Orders.FirstOrDefault(order=>order.Target.Equals(captured.Target));
                // The fill may not have shrunk since capture, and a native id known at capture
                // must be unchanged.
                if(!SettledOrder(actual) || actual.Filled<captured.Filled || captured.NativeOrderId!=null && captured.NativeOrderId!=actual.NativeOrderId)return false;
            }
            foreach(var captured in Chases)
            {
                var actual=strategies.FirstOrDefault(strategy=>strategy.StrategyId==captured.StrategyId && strategy.Target.Equals(captured.Target));
                // A chase passes once it holds an active position, or ends Blocked or Completed,
                // with no pending command. A failed, deliberating or non-current chase blocks.
                if(actual==null || !actual.IsCurrent || actual.Phase==StrategyPhase.Stopped || actual.Phase==StrategyPhase.AwaitingPrimitiveEvidence
                    || actual.Record.PendingCommandId!=null || actual.Record.ActivePosition==null && actual.Phase!=StrategyPhase.ReviewRequired && actual.Phase!=StrategyPhase.Completed)return false;
            }
            return true;
        }
        bool SettledOrder(ExecutionOrderView actual)
        {
            // The order must be in this generation, need no recovery and be terminal. A filled
            // order needs a final cumulative quantity; a canceled one needs a known quantity equal
            // to its fill, so known 4 with filled 4 passes and filled 3 fails.
            return actual!=null && actual.Generation==Generation && !actual.RecoveryRequired && actual.Terminal && (actual.Lifecycle!=OrderLifecycle.Filled || actual.FinalCumulativeQuantity) && (actual.Lifecycle!=OrderLifecycle.Cancelled || actual.KnownQuantity.HasValue && actual.Filled==actual.KnownQuantity.Value);
        }
        internal ContractCancelBatch CapturedCancellation()
        {
            // Only entries of kind Entry are handed over for cancellation, together with every
            // captured chase.
            return new ContractCancelBatch(Context,Generation,Entries.Where(order=>order.OrderKind==ObservedOrderKind.Limit),Chases);
        }
        internal bool TryEntryFillDelta(ExecutionApplicationView view,PositionSide side,out decimal delta)
        {
            // Example: a captured buy entry filled 1 and now filled 3, plus a buy replacement
            // recorded at 0 and now filled 2, gives a delta of 4. Any unsettled order makes the
            // result false.
            delta=0;
            foreach(var captured in Entries.Where(order=>order.Side==side))
            {
                var actual=view.Orders.FirstOrDefault(order=>order.Target.Equals(captured.Target));
                if(!SettledOrder(actual)||actual.Filled<captured.Filled)return false;
                delta+=actual.Filled-captured.Filled;
            }
            foreach(var pair in replacementInitialFills)
            {
                var actual=view.Orders.FirstOrDefault(order=>order.Target.Equals(pair.Key));
                if(actual==null)
                {
                    // A missing replacement is skipped unless an amendment naming it has settled,
                    // in which case the result is false.
                    if(view.Commands.Any(operation=>amendments.Contains(operation.Command.Id) && operation.Command.Amend.ReplacementOrderId.Equals(pair.Key) && operation.AmendStatus==TradingAmendStatus.Accepted)) return false;
                    continue;
                }
                // Every replacement must be settled whatever its side, but only replacements on
                // the requested side add to the delta.
                if(!SettledOrder(actual)||actual.Filled<pair.Value)return false;
                if(actual.Side==side)delta+=actual.Filled-pair.Value;
            }
            return true;
        }
        internal bool HasAdmittedBaselineProof(PositionKey target,TradingPositionMode mode,string binding,decimal baseline,ExecutionApplicationView current,IEnumerable<NativeDealEvidence> proofs,long now)
        {
            // An empty binding, a target outside this scope, or a current view of another
            // generation or not Ready admits no proof.
            if(string.IsNullOrEmpty(binding) || !target.Context.Equals(Context) || !target.Instrument.Equals(Instrument) || !current.Context.Equals(Context) || current.Generation!=Generation || current.Lifecycle!=ExecutionApplicationLifecycle.Active)return false;
            foreach(var proof in proofs??Array.Empty<NativeDealEvidence>())
            {
                var capture=proof.Capture;
                // A proof must match target, generation, mode, binding and baseline quantity, and
                // have complete coverage. It must also be accepted by ContractDealProjection and
                // have an entry order whose original deal entry client order id equals the cycle
                // key. Otherwise the next proof is tried.
                if(!capture.Target.Equals(target) || capture.Generation!=Generation || capture.PositionMode!=mode || capture.NativePositionBinding!=binding || proof.Position?.Quantity!=baseline || !proof.CoverageComplete || !ContractDealProjection.Accept(capture,proof,now) || !capture.EntryOrders.Any(order=>order.LogicalId!=null && TerminalExchangeSessions.OriginalDealEntry(current,order.LogicalId.Value).ClientOrderId==capture.CycleKey))continue;
                // Stays true only if every entry and close order in the capture is fully explained
                // by its own executions and current rows.
                bool isolated=true;
                foreach(var order in capture.EntryOrders.Concat(capture.CloseOrders))
                {
                    bool entry=capture.EntryOrders.Contains(order);
                    // Executions are summed by native id, direction and, where the order has one,
                    // logical id. Entries sum Quantity and closes sum ClosedQuantity, with null
                    // counting as 0. The total must equal the expected executed quantity exactly.
                    if(string.IsNullOrEmpty(order.NativeOrderId)
                        || proof.Executions.Where(fill=>fill.IsEntry==entry && fill.NativeOrderId==order.NativeOrderId && (order.LogicalId==null?true:fill.LogicalId!=null && fill.LogicalId.Value.Equals(order.LogicalId.Value))).Sum(fill=>entry?fill.Quantity:(fill.ClosedQuantity??0m))!=order.ExpectedExecutedQuantity)
                    {isolated=false;break;}
                    if(order.LogicalId!=null)
                    {
                        var row=current.Orders.FirstOrDefault(candidate=>candidate.Target.Equals(order.LogicalId.Value));
                        // The row must match generation, native id, scope and fill, and be
                        // verified and confirmed without recovery. An entry must also be a
                        // ReduceEntry on the target side; a close must be a reducing order tied to
                        // this generation, target and mode.
                        if(row==null || row.Generation!=Generation || row.NativeOrderId!=order.NativeOrderId || !row.Target.Context.Equals(Context) || !row.Target.Instrument.Equals(Instrument) || row.Filled!=order.ExpectedExecutedQuantity || row.RecoveryRequired || !row.IdentityVerified || !row.TermsConfirmed
                            || (entry?row.Role!=ObservedOrderRole.Entry || row.Side!=target.Side:!row.IsReducing || row.Reduction==null || row.Reduction.Generation!=Generation || !row.Reduction.Target.Equals(target) || row.Reduction.PositionMode!=mode))
                        {isolated=false;break;}
                    }
                }
                // Each captured entry on the target side must appear among the capture's entry
                // orders with the same logical id, native id and filled quantity. With no such
                // entries this holds trivially.
                if(isolated && Entries.Where(entry=>entry.Side==target.Side).All(entry=>capture.EntryOrders.Any(order=>order.LogicalId!=null && order.LogicalId.Value.Equals(entry.Target) && order.NativeOrderId==entry.NativeOrderId && order.ExpectedExecutedQuantity==entry.Filled)))return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Runs a strategy step only after recovery has been awaited, using the
    /// strategy as found in the current snapshot rather than the captured one.
    /// </summary>
    internal static class ContractStrategyStepRunner
    {
        /// <summary>
        /// Completed, failed and blocked strategies are never stepped.
        /// A strategy in <i>Deliberation</i> is stepped only when it is a
        /// full-close chase without an active position whose action is
        /// <i>ShouldEnter</i>.
        /// </summary>
        internal static bool CanStep(StrategyView view)
        {
            // A missing or non-current strategy is never stepped.
            if (view==null || !view.IsCurrent || view.Phase==StrategyPhase.Completed
                || view.Phase==StrategyPhase.Stopped || view.Phase==StrategyPhase.ReviewRequired) return false;
            return view.Phase!=StrategyPhase.AwaitingPrimitiveEvidence
                || (view.Record.Registration.Settings.Kind==StrategyKind.Chase
                    && view.Record.ActivePosition==null
                    && view.Record.Action==StrategyAction.Entry);
        }
        internal static async System.Threading.Tasks.Task RunAsync(
            StrategyView captured,
            Func<System.Threading.Tasks.Task> recover,
            Func<IReadOnlyList<StrategyView>> snapshot,
            Func<bool> ownerCurrent,
            Func<StrategyView,System.Threading.Tasks.Task<StrategyStepResult>> step)
        {
            // The snapshot is read only after recovery finishes.
            await recover();
            // If the owner stopped being current during the wait, nothing is stepped.
            if(!ownerCurrent())return;
            // A strategy absent from the snapshot yields null, which CanStep rejects.
            var view=snapshot().FirstOrDefault(v=>v.StrategyId==captured.StrategyId && v.Target.Equals(captured.Target));
            if(CanStep(view))await step(view);
        }
    }
}
