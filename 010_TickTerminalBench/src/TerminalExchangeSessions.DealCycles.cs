/*
 * Tracks each futures deal cycle for one contract owner. On every tick, while holding the owner's
 * DealGate lock, it groups the filled entry orders from the lane snapshot into ContractDealCycle
 * records, reviving saved history when it exists. Each unfinished cycle that still has exposure
 * pushes the adapter's cached position and entry fills to the TradeStateSimulator. At most once
 * every 3000 ms, and only when no earlier refresh is pending, one cycle is picked in turn and a
 * NativeDealCapture is built, stored and passed to RefreshContractDealAsync. CurrentDealCapture,
 * which is given to the evidence source, takes the same lock and accepts only the capture its
 * unfinished cycle still holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Lynx.Trading.Application;
using Lynx.TradingAdapters.Native;
using UnityEngine;

namespace TickTerminalBench {
    public sealed partial class TerminalExchangeSessions : MonoBehaviour {
        private void TickContractDeals(ContractOwner owner) {
            lock (owner.DealGate) {
                // Nothing is changed until startup has completed, the owner is not revoked, and
                // both a lane and an adapter are present.
                if (owner.Starting == null || !owner.Starting.IsCompleted || owner.Revoked || owner.Lane == null || owner.Adapter == null) {
                    return;
                }
                // The evidence source is created once, and only if the adapter implements the
                // factory. CurrentDealCapture is passed as its validator so the source can check
                // any capture against this owner's current state.
                if (owner.DealSource == null && owner.Adapter is INativeDealEvidenceFactory dealFactory) {
                    owner.DealSource = dealFactory.CreateDealEvidenceSource(
                        owner.Warm,
                        "terminal-all-profiles-" + owner.Context.Connection.Venue.Exchange.ToLowerInvariant(),
                        capture => CurrentDealCapture(owner, capture));
                }
                // If the adapter cannot supply a source, deal tracking is skipped for this owner.
                if (owner.DealSource == null) {
                    return;
                }

                // A single snapshot serves the whole tick, so grouping, fill matching and capture
                // building all see the same set of orders.
                var view = owner.Lane.Snapshot();
                var history = GetComponent<TradeStateSimulator>();
                foreach (var order in view.Orders)
                {
                    // Only submitted entry orders qualify. Each must have fills and a source time,
                    // belong to the current generation, and not already be known as a completed
                    // deal entry.
                    if (order.Origin != ExecutionOrderOrigin.TerminalCommand
                        || order.Role != ObservedOrderRole.Entry
                        || order.Filled <= 0
                        || order.LatestSourceTime == null
                        || order.Generation != owner.Generation
                        || owner.CompletedDealEntries.Contains(order.Target))
                        continue;
                    // The key includes the side, so long and short deals on the same instrument
                    // get separate cycles.
                    var target = new PositionKey(
                        owner.Context,
                        order.Target.Instrument,
                        order.Side);
                    // Follows the amendment chain back to the first order, so replacement orders
                    // share the original client order id.
                    var root = OriginalDealEntry(view, order.Target);
                    var stored = history?.FindContractDealLifetime(
                        target,
                        root.ClientOrderId);
                    if (stored?.Completed == true)
                    {
                        // Remembering the completed entry lets later ticks skip the history lookup
                        // for this order.
                        owner.CompletedDealEntries.Add(order.Target);
                        continue;
                    }
                    // A stored cycle key takes precedence over the root id. If no exact match
                    // exists, any cycle on the same target that is neither finished nor
                    // exposure-ended is reused, so a new entry joins the running deal.
                    var key = stored?.Cycle ?? root.ClientOrderId;
                    var cycleKey = DealCycleKey(target, key);
                    if (!owner.DealCycles.TryGetValue(cycleKey, out var cycle))
                        cycle = owner.DealCycles.Values.FirstOrDefault(item =>
                            item.Target.Equals(target)
                            && !item.Finished
                            && !item.ExposureEnded);
                    if (cycle == null)
                    {
                        // The anchor comes from DealAnchors when the root has one. Otherwise it is
                        // the order's source time minus seven days plus one second, and the cycle
                        // is flagged Reconstructed. The mode comes from the root command's basis,
                        // or the default mode if none is found.
                        cycle = new ContractDealCycle
                        {
                            Target = target,
                            Key = root.ClientOrderId,
                            QueryAnchor = owner.DealAnchors.TryGetValue(
                                root,
                                out var anchor)
                                    ? anchor
                                    : order.LatestSourceTime.Value
                                        .AddDays(-7)
                                        .AddSeconds(1),
                            Reconstructed = !owner.DealAnchors.ContainsKey(root),
                            Mode = view.Commands.FirstOrDefault(item =>
                                item.Command.Id.Equals(root))?.Command.Basis?.PositionMode
                                ?? default(TradingPositionMode)
                        };
                        // Saved values replace the defaults only when the stored QueryAnchor
                        // parses. The query end is restored only for cycles whose exposure had
                        // already ended.
                        if (stored != null
                            && DateTimeOffset.TryParse(
                                stored.QueryAnchor,
                                out var storedAnchor))
                        {
                            cycle.Key = stored.Cycle;
                            cycle.QueryAnchor = storedAnchor;
                            cycle.ExposureEnded = stored.ExposureEnded;
                            if (stored.ExposureEnded
                                && DateTimeOffset.TryParse(
                                    stored.QueryEnd,
                                    out var storedEnd))
                                cycle.QueryEnd = storedEnd;
                            // Stored entries with no logical id are skipped.
                            foreach (var entry in stored.Entries.Where(item =>
                                !string.IsNullOrEmpty(item.Logical)))
                                cycle.EntryIds.Add(new OrderKey(
                                    owner.Context,
                                    target.Instrument,
                                    entry.Logical));
                            // The binding, mode and protection closes are restored only when both
                            // a non-zero mode and a binding were saved. A close with a native id
                            // but no logical id becomes a ProtectionClose if its fill parses in
                            // invariant culture and is not negative.
                            if (stored.Mode != 0
                                && !string.IsNullOrEmpty(stored.Binding))
                            {
                                cycle.Mode = (TradingPositionMode)stored.Mode;
                                cycle.Binding = stored.Binding;
                                foreach (var close in stored.Closes.Where(item =>
                                    string.IsNullOrEmpty(item.Logical)
                                    && !string.IsNullOrEmpty(item.Native)))
                                    if (decimal.TryParse(
                                        close.Filled,
                                        NumberStyles.Number,
                                        CultureInfo.InvariantCulture,
                                        out var filled) && filled >= 0)
                                        cycle.ProtectionCloses[close.Native] =
                                            filled;
                            }
                        }
                        // The cycle is registered under the key built from its own Key.
                        owner.DealCycles[DealCycleKey(target, cycle.Key)] = cycle;
                    }
                    // Every qualifying entry is added to the chosen cycle, whether it is new or
                    // was seen before.
                    cycle.EntryIds.Add(order.Target);
                }

                // The array fixes the set of cycles before later steps change DealCycles.
                var cycles = owner.DealCycles.Values.Where(cycle => !cycle.Finished).ToArray();
                if (cycles.Length == 0) {
                    return;
                }

                // An unbound cycle accepts any cached position. A bound cycle is skipped unless
                // the position's binding and mode match its own.
                foreach (var cycle in cycles.Where(item => !item.ExposureEnded)) {
                    var position = owner.Adapter.GetCachedStrategyPosition(cycle.Target, owner.Generation);
                    if (position == null || (!string.IsNullOrEmpty(cycle.Binding)
                        && (cycle.Binding != position.NativePositionBinding || cycle.Mode != position.PositionMode))) {
                        continue;
                    }
                    var fills = cycle.EntryIds
                        .Select(id => owner.Adapter.GetCachedStrategyEntryFill(id, cycle.Target, owner.Generation))
                        .Where(fill => fill != null)
                        .ToArray();
                    // A cycle is pushed only when at least one cached fill has no view order
                    // matching it on command, generation, native id and cumulative filled. If
                    // every fill already matches the lane, the cycle is skipped.
                    if (fills.Length == 0 || !fills.Any(fill => !view.Orders.Any(order =>
                        order.Target.Equals(fill.CommandId) && order.Generation == fill.Generation
                        && order.NativeOrderId == fill.NativeOrderId
                        && order.Filled == fill.CumulativeFilled))) {
                        continue;
                    }
                    // Leverage is 0 unless exactly one original command matches this cycle.
                    var leverage = OriginalDealLeverage(view, cycle);
                    history?.ApplyContractActivePosition(
                        cycle.Target,
                        cycle.Key,
                        position,
                        fills,
                        contractClock.MonotonicMilliseconds,
                        cycle.Reconstructed,
                        leverage);
                }

                // Throttle: nothing more happens while the previous refresh task is still running
                // or before NextDealRefresh.
                if ((owner.DealRefresh != null && !owner.DealRefresh.IsCompleted)
                    || contractClock.MonotonicMilliseconds < owner.NextDealRefresh) {
                    return;
                }
                owner.NextDealRefresh = contractClock.MonotonicMilliseconds + 3000;
                // Masking the sign bit keeps the index non-negative after DealCursor wraps. For
                // example, with 3 cycles a cursor of 7 gives index 1. The cursor advances even if
                // this tick returns early below.
                var selected = cycles[(owner.DealCursor++ & int.MaxValue) % cycles.Length];
                var selectedPosition = owner.Adapter.GetCachedStrategyPosition(
                    selected.Target,
                    owner.Generation);
                if (selectedPosition == null
                    || (!string.IsNullOrEmpty(selected.Binding)
                        && (selected.Binding != selectedPosition.NativePositionBinding
                            || selected.Mode != selectedPosition.PositionMode)))
                    return;
                // On its first refresh, the cycle binds to the position's native binding and mode.
                selected.Binding = selectedPosition.NativePositionBinding;
                selected.Mode = selectedPosition.PositionMode;
                // Each recorded protection is offered to the selected cycle. It is skipped if
                // another cycle with the same target, mode and binding already lists its native
                // id, or if it is assigned to a different cycle key. The assignment is recorded
                // only when RetainCycleProtection returns true.
                foreach (var pair in owner.DealProtectionHistory) {
                    var elsewhere = owner.DealCycles.Values.Any(item =>
                        item != selected
                        && item.Target.Equals(selected.Target)
                        && item.Mode == selected.Mode
                        && item.Binding == selected.Binding
                        && item.ProtectionCloses.ContainsKey(
                            pair.Value.Identity.NativeOrderId));
                    if (!elsewhere
                        && (!owner.DealProtectionCycles.TryGetValue(
                            pair.Key,
                            out var already)
                        || already == DealCycleKey(
                            selected.Target,
                            selected.Key))
                        && RetainCycleProtection(
                            owner,
                            selected,
                            pair.Value))
                        owner.DealProtectionCycles[pair.Key] = DealCycleKey(
                            selected.Target,
                            selected.Key);
                }
                var entries = view.Orders
                    .Where(order => selected.EntryIds.Contains(order.Target) && order.Filled > 0)
                    .ToArray();
                // Closes are filled reducing orders of the current generation on this target, with
                // a source time inside the window from the anchor to QueryEnd. A null source time
                // fails the lifted >= comparison, so such orders are excluded.
                var closes = view.Orders.Where(order =>
                    order.IsReducing
                    && order.Reduction != null
                    && order.Reduction.Target.Equals(selected.Target)
                    && order.Generation == owner.Generation
                    && order.Filled > 0
                    && order.LatestSourceTime >= selected.QueryAnchor
                    && (!selected.QueryEnd.HasValue
                        || (order.LatestSourceTime != null
                            && order.LatestSourceTime <= selected.QueryEnd.Value)))
                .ToArray();
                // No capture is built when there are no filled entries, or when entries, closes
                // and protection closes together exceed 100 orders.
                if (entries.Length == 0
                    || entries.Length + closes.Length + selected.ProtectionCloses.Count
                        > 100) {
                    return;
                }
                // Open cycles query up to now. Any span longer than seven days is not requested.
                var queryEnd = selected.QueryEnd ?? contractClock.UtcNow;
                if (queryEnd - selected.QueryAnchor > TimeSpan.FromDays(7)) {
                    return;
                }
                // The revision is pre-incremented so each capture outranks the last. The deadline
                // is 10000 ms ahead on the monotonic clock. A protection close whose native id
                // already appears among the closes is not added twice, and added ones carry no
                // command key or client id.
                selected.Capture = new NativeDealCapture(
                    selected.Target,
                    owner.Generation,
                    selected.Key,
                    ++selected.Revision,
                    selectedPosition.PositionMode,
                    selectedPosition.NativePositionBinding,
                    selected.QueryAnchor,
                    queryEnd,
                    contractClock.MonotonicMilliseconds + 10000,
                    entries.Select(DealOrder),
                    closes.Select(DealOrder)
                        .Concat(selected.ProtectionCloses
                            .Where(pair => !closes.Any(order =>
                                order.NativeOrderId == pair.Key))
                            .Select(pair => new NativeDealOrder(
                                null,
                                pair.Key,
                                null,
                                pair.Value))));
                // The capture is stored in history before the refresh starts. The returned task is
                // kept in DealRefresh and gates the next refresh.
                history?.StoreContractDealCapture(
                    selected.Capture);
                owner.DealRefresh = RefreshContractDealAsync(
                    owner,
                    selected,
                    selected.Capture);
            }
        }
        /// <summary>
        /// Converts a view order into evidence form, keeping its command key, both native ids and
        /// its filled amount.
        /// </summary>
        private static NativeDealOrder DealOrder(ExecutionOrderView order) =>
            new NativeDealOrder(
                order.Target,
                order.NativeOrderId,
                order.NativeClientOrderId,
                order.Filled);

        /// <summary>
        /// Matches commands on context, instrument, side and a client order id equal to the cycle
        /// key. If no command or more than one command matches, the result is 0.
        /// </summary>
        private static decimal OriginalDealLeverage(
            ExecutionApplicationView view,
            ContractDealCycle cycle)
        {
            var matches = view.Commands.Where(item =>
                    item.Command.Id.Context.Equals(cycle.Target.Context)
                    && item.Command.Id.Instrument.Equals(cycle.Target.Instrument)
                    && item.Command.Id.ClientOrderId == cycle.Key
                    && item.Command.Side == cycle.Target.Side)
                .ToArray();
            return matches.Length == 1
                ? matches[0].Command.Basis?.Leverage
                    ?? 0m
                : 0m;
        }

        /// <summary>
        /// Builds the shared key format (scope, "|", side, "|", cycle) used by DealCycles,
        /// DealProtectionCycles and CurrentDealCapture.
        /// </summary>
        internal static string DealCycleKey(
            PositionKey target,
            string cycle) =>
            ContractDealIdentity.Scope(
                target.Context,
                target.Instrument)
            + "|" + target.Side + "|" + cycle;

        private static void EndFlatDealExposureBeforeEntry(
            ContractOwner owner,
            ExecutionCommand command)
        {
            var target = new PositionKey(
                command.Id.Context,
                command.Id.Instrument,
                command.Side);
            var position = owner.Adapter.GetCachedStrategyPosition(
                target,
                owner.Generation);
            // Acts only on a cached position that is flat for this exact target and generation,
            // carries a zero proof, and whose deadline has not yet passed.
            if (position == null
                || !position.Target.Equals(target)
                || position.Quantity != 0
                || position.ZeroProof == null
                || position.Generation != owner.Generation
                || position.DeadlineMilliseconds
                    <= contractClock.MonotonicMilliseconds)
                return;
            // Affects only open cycles with the same mode, a matching or empty binding, and an
            // anchor no later than the observation time.
            foreach (var cycle in owner.DealCycles.Values.Where(item =>
                item.Target.Equals(target)
                && !item.ExposureEnded
                && !item.Finished
                && item.Mode == position.PositionMode
                && (string.IsNullOrEmpty(item.Binding)
                    || item.Binding == position.NativePositionBinding)
                && position.ObservedAt >= item.QueryAnchor))
            {
                if (string.IsNullOrEmpty(cycle.Binding))
                    cycle.Binding = position.NativePositionBinding;
                // Ending exposure sets QueryEnd to now. Clearing Capture makes CurrentDealCapture
                // reject any capture still in flight for this cycle.
                cycle.ExposureEnded = true;
                cycle.QueryEnd = contractClock.UtcNow;
                cycle.Capture = null;
            }
        }

        internal static OrderKey OriginalDealEntry(
            ExecutionApplicationView view,
            OrderKey entry)
        {
            var seen = new HashSet<OrderKey>();
            // The seen set stops the loop if the chain revisits a key, for example when A is
            // replaced by B and B by A.
            while (seen.Add(entry))
            {
                var replacement = view.Commands
                    .Where(item => item.Command.Amend != null
                        && item.Command.Amend.ReplacementOrderId.Equals(entry))
                    .ToArray();
                // The walk stops at a key with no replacing command, or with more than one, and
                // returns that key.
                if (replacement.Length != 1)
                    break;
                entry = replacement[0].Command.Amend.OriginalTarget;
            }
            return entry;
        }

        private static bool CurrentDealCapture(
            ContractOwner owner,
            NativeDealCapture capture)
        {
            // Takes DealGate so the check sees the same state as the tick. It returns true only if
            // the owner is current and not revoked, the lane generation and context match the
            // capture, and the unfinished cycle still holds this exact capture. A newer revision
            // or a cleared capture therefore invalidates older ones.
            lock (owner.DealGate) {
                return capture != null
                    && !owner.Revoked
                    && owner.Current()
                    && owner.Lane != null
                    && owner.Lane.Generation == capture.Generation
                    && owner.Context.Equals(capture.Context)
                    && owner.DealCycles.TryGetValue(
                        DealCycleKey(capture.Target, capture.CycleKey),
                        out var cycle)
                    && !cycle.Finished
                    && cycle.Capture == capture;
            }
        }
    }
}
