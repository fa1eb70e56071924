/*
 * Settles stop requests on chasing entry strategies against the shared operations, orders,
 * strategies and strategyCommands maps and the kernel's current generation.
 * RefreshChaseStopPrimitive reads the stopped strategy's pending command and its receipt, works
 * out which order the entry now rests on, and saves the strategy as Stopped with that target, or
 * as StopUnresolved while the receipt is unknown. RefreshReconciledChaseStops runs that check over
 * idle stop-requested strategies. The two predicates classify an incoming command: whether it
 * touches a stopped chase's entry, and whether it amends a live chase without matching that
 * strategy's registered decision.
 */
using System;
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Execution;

public sealed partial class ExecutionKernel : IDisposable
{
  #region Chase Stops

  void RefreshChaseStopPrimitive(StrategyState s)
  {
    var record=s.Record;
    // With no pending operation, no receipt yet, or a superseded receipt, nothing is decided and
    // the strategy keeps its phase until a later refresh.
    if (!record.PendingCommandId.HasValue
      || !operations.TryGetValue(record.PendingCommandId.Value, out var pending)
      || pending.Receipt is null
      || pending.Receipt.Error==ExecutionError.Conflict)
      return;

    if (pending.Receipt.Status==ReceiptStatus.Unknown)
    {
      // An unknown receipt means the original primitive may still be live, so the stop cannot
      // settle; the phase check keeps this from being saved again on every refresh.
      if (record.Phase!=StrategyPhase.Unknown)
        SaveStrategy(s, StrategyPhase.Unknown, "Stopped entry retains unknown original primitive.", null, pending.Command.Id, null, null, null, null, null, null, null, null, null, false);
      return;
    }

    // The current entry target is the default result; each branch below either replaces it with
    // proven evidence or returns without saving.
    if (!record.CurrentEntryTarget.HasValue) return;
    var target=record.CurrentEntryTarget.Value;
    var command=pending.Command;

    if (command.Primitive==ExecutionPrimitive.Cancel)
    {
      // A cancel settles only once the cancelled order belongs to this generation, needs no
      // recovery, is terminal and has its final cumulative quantity.
      if (!orders.TryGetValue(command.Target, out var cancelled) || cancelled.RecoveryRequired || cancelled.Generation!=generation || !cancelled.Terminal || !cancelled.FinalCumulativeQuantity)
        return;
      target=command.Target;
    }
    else if (command.Primitive==ExecutionPrimitive.AmendLimit)
    {
      var amend=command.Amend;
      if (amend is null) return;
      // An amend starts from its original target and moves to the replacement only when the
      // replacement is proven.
      target=amend.OriginalTarget;
      if (amend.Route==AmendRoute.NativeEntryReplace)
      {
        // A Replace amend must first prove completion; with replacement evidence, the replacement
        // order must be a clean order of this generation.
        if (!EntryReplaceCompletionProven(pending)) return;
        if (amendConfirmations.TryGetValue(command.Id, out var confirmation) && confirmation.ReplacementEvidence is not null)
        {
          if (!orders.TryGetValue(amend.ReplacementOrderId, out var replacement) || replacement.Generation!=generation || replacement.RecoveryRequired || replacement.ProtocolFault || replacement.AmendUncertain)
            return;
          target=amend.ReplacementOrderId;
        }
      }
      else if (amend.Route==AmendRoute.CancelReplace)
      {
        if (operations.TryGetValue(amend.ReplacementOrderId, out var placement))
        {
          // If a placement for the replacement exists, its receipt must be definitive; an accepted
          // placement also needs a matching native id on the replacement order.
          if (placement.Receipt is null || placement.Receipt.Status==ReceiptStatus.Unknown || placement.Receipt.Error==ExecutionError.Conflict)
            return;
          if (placement.Receipt.Status==ReceiptStatus.Accepted)
          {
            if (!orders.TryGetValue(amend.ReplacementOrderId, out var replacement) || replacement.Generation!=generation || replacement.RecoveryRequired || replacement.ProtocolFault || replacement.NativeId==null || replacement.NativeId!=placement.Receipt.NativeOrderId)
              return;
            target=amend.ReplacementOrderId;
          }
        }
        else if (pending.Receipt.Status==ReceiptStatus.Accepted && pending.Receipt.NativeOrderId!=amend.NativeOrderId)
          return;

        // When the target stays on the original and the amend was not rejected, the cancel leg
        // must be accepted and the original order terminal and clean, with the expected native id.
        if (!target.Equals(amend.ReplacementOrderId) && pending.Receipt.Status!=ReceiptStatus.Rejected)
        {
          if (!operations.TryGetValue(amend.CancelCommandId, out var cancel)
            || cancel.Receipt?.Status!=ReceiptStatus.Accepted
            || !orders.TryGetValue(amend.OriginalTarget, out var original)
            || original.Generation!=generation || original.RecoveryRequired || original.ProtocolFault
            || !original.Terminal || !original.FinalCumulativeQuantity || original.NativeId!=amend.NativeOrderId)
            return;
        }
      }
      else if (pending.Receipt.Status==ReceiptStatus.Accepted && GetAmendStatus(command.Id)!=AmendStatus.Accepted)
        return;
    }
    else if (command.IsEntry)
    {
      // For a plain entry, an accepted receipt requires a clean order of this generation that
      // already has a native id.
      target=command.Target;
      if (pending.Receipt.Status==ReceiptStatus.Accepted && (!orders.TryGetValue(target, out var entry) || entry.Generation!=generation || entry.RecoveryRequired || entry.ProtocolFault || entry.NativeId==null))
        return;
    }
    else
      return;

    // The strategy's generation is stamped only when the save reports success.
    if (SaveStrategy(s, StrategyPhase.Stopped, "Original stopped-entry primitive settled; actual target retained.", null, null, target, null, null, null, null, null, null, null, null, true))
      s.Generation=generation;
  }

  void RefreshReconciledChaseStops()
  {
    // Busy strategies are skipped, so a refresh never runs during another step on the same
    // strategy.
    foreach (var s in strategies.Values)
      if (ChaseEntryStopRequested(s) && !s.Busy && s.Record.PendingCommandId.HasValue)
        RefreshChaseStopPrimitive(s);
  }

  bool StopsChaseExposure(ExecutionCommand command)
  {
    // Only entries and limit amends can change a chase's exposure.
    if (!command.IsEntry && command.Primitive!=ExecutionPrimitive.AmendLimit) return false;
    foreach (var s in strategies.Values)
    {
      if (!ChaseEntryStopRequested(s)) continue;
      var record=s.Record;
      // Any one link to a stop-requested strategy is enough: entry id, current target, pending
      // amend id, amend original, or a recorded decision.
      if (record.Registration.EntryCommandId is { } entryId && command.Id.Equals(entryId)) return true;
      if (record.CurrentEntryTarget is { } current && command.Target.Equals(current)) return true;
      if (command.Amend is not null)
      {
        if (record.PendingCommandId is { } pendingId && command.Amend.Id.Equals(pendingId)) return true;
        if (record.CurrentEntryTarget is { } target && command.Amend.OriginalTarget.Equals(target)) return true;
      }
      if (strategyCommands.TryGetValue(command.Id, out var decision) && decision.View.StrategyId==record.Registration.StrategyId) return true;
    }
    return false;
  }

  bool UnregisteredChaseAmend(ExecutionCommand command)
  {
    // Only limit amends and entries that carry an amend, such as a replacement placement, are
    // checked.
    if (command.Primitive!=ExecutionPrimitive.AmendLimit && (!command.IsEntry || command.Amend is null)) return false;
    var original=command.Amend?.OriginalTarget ?? command.Target;
    foreach (var s in strategies.Values)
    {
      var record=s.Record;
      // Only live chases count: no active position, not faulted, not completed.
      if (record.Registration.Settings.Kind!=StrategyKind.Chase || record.ActivePosition is not null || record.Phase==StrategyPhase.ReviewRequired || record.Phase==StrategyPhase.Completed)
        continue;

      Operation pending=null;
      if (record.PendingCommandId.HasValue)
        operations.TryGetValue(record.PendingCommandId.Value, out pending);
      var pendingAmend=pending?.Command.Amend;

      var related=record.CurrentEntryTarget is { } current && (current.Equals(command.Target) || current.Equals(original))
        || pendingAmend is not null && (pendingAmend.OriginalTarget.Equals(command.Target) || pendingAmend.OriginalTarget.Equals(original)
          || pendingAmend.ReplacementOrderId.Equals(command.Target) || pendingAmend.ReplacementOrderId.Equals(original));

      // Fallback: the original target is a placed replacement entry whose composed amend targets
      // the current entry with the same generation and capture, and whose placement is
      // write-authorized or accepted/unknown.
      if (!related && record.CurrentEntryTarget.HasValue && orders.TryGetValue(original, out var order) && order.NativeId!=null
        && order.Command?.IsEntry==true && order.Command.Amend is not null
        && order.Command.Amend.OriginalTarget.Equals(record.CurrentEntryTarget.Value)
        && operations.TryGetValue(order.Command.Amend.Id, out var amendOperation)
        && amendOperation.Command.Primitive==ExecutionPrimitive.AmendLimit
        && amendOperation.Command.Amend?.Route is AmendRoute.CancelReplace or AmendRoute.NativeEntryReplace
        && amendOperation.Command.Target.Equals(record.CurrentEntryTarget.Value)
        && amendOperation.Command.Amend.ReplacementOrderId.Equals(order.Target)
        && order.Command.Generation==amendOperation.Command.Generation
        && SameComposedAmendCapture(amendOperation.Command.Amend, order.Command.Amend)
        && operations.TryGetValue(order.Target, out var placement)
        && (placement.WriteAuthorized || placement.Receipt?.Status is ReceiptStatus.Accepted or ReceiptStatus.Unknown))
        related=true;

      if (!related) continue;

      // The strategy's own registered amend decision is excused when the pending command is that
      // amend and the command is the amend itself or its replacement entry.
      if (strategyCommands.TryGetValue(command.Id, out var decision) && decision.Action==StrategyAction.Reprice
        && decision.View.StrategyId==record.Registration.StrategyId && decision.Entry!=null
        && record.CurrentEntryTarget.HasValue && decision.Entry.Target.Equals(record.CurrentEntryTarget.Value)
        && pendingAmend is not null && command.Amend is not null
        && record.PendingCommandId.Value.Equals(command.Amend.Id) && SameComposedAmendCapture(pendingAmend, command.Amend)
        && (command.Id.Equals(pendingAmend.Id) || command.IsEntry && command.Id.Equals(pendingAmend.ReplacementOrderId)))
        continue;

      // Any other related command counts as an unregistered amend.
      return true;
    }
    return false;
  }

  #endregion
}
