/*
 * Turns a trading intent into an ExecutionCommand and rechecks that command before it is sent.
 * PrepareLimit and PrepareMarket both run PrepareEntry, which checks readiness evidence, rounds
 * quantity and price to the instrument grid, and enforces quantity, notional and margin limits.
 * PrepareClose builds a reducing order from position evidence and does no margin sizing. Every
 * prepared command carries an expiry and deadline no later than the evidence it was built from.
 * Validate checks a command against fresh facts, capabilities and optional session permission, and
 * for entries runs PrepareEntry again to confirm that nothing has changed.
 */
using System;
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Execution
{
    public static class ExecutionPreparation
    {
        /// <summary>Prepares a venue-native reducing order from authoritative full-position evidence without sizing.</summary>
        public static ExecutionCommand PrepareClose(
            OrderKey intent, long generation, ExecutionPositionObservation position, ExecutionPrimitive primitive,
            decimal fraction, decimal priceOrReference, DateTimeOffset expiresAt, long monotonicNow,
            long deadlineMilliseconds, ExecutionCapabilities capabilities, IExecutionObserver observer = null)
        {
            // The evidence must match the intent's generation, context and instrument. Both the
            // position deadline and the caller deadline must be strictly later than monotonicNow,
            // so a deadline equal to now counts as stale.
            if (position == null || !intent.IsValid || position.Generation != generation ||
                !position.Target.Context.Equals(intent.Context) || !position.Target.Instrument.Equals(intent.Instrument) ||
                position.DeadlineMilliseconds <= monotonicNow || deadlineMilliseconds <= monotonicNow)
                throw new InvalidOperationException("Close position evidence is unavailable/stale.");
            if (capabilities == null || !capabilities.SupportsClose(primitive, position.PositionMode))
                throw new NotSupportedException("Native reducing guarantee is not supported.");
            if (position.Quantity <= 0m || fraction <= 0m || fraction > 1m || priceOrReference <= 0m)
                throw new ArgumentException("Invalid close fraction/quantity/reference.");

            // Rounds down to the quantity step, so the order never closes more than the fraction
            // asked for. Example: position 0.57, fraction 0.5, step 0.01 gives 0.285 / 0.01 =
            // 28.5, floored to 28, so 0.28.
            decimal quantity = decimal.Floor(position.Quantity * fraction / capabilities.QuantityStep) * capabilities.QuantityStep;
            // For a full close, a position of 0.575 with step 0.01 would floor to 0.57 and leave
            // 0.005 open, so this throws instead of quietly leaving that remainder.
            if (fraction == 1m && quantity != position.Quantity)
                throw new ArgumentException("Full close quantity is not representable; dust must not be hidden.");

            // The order side is the opposite of the position side, and any side other than Long
            // maps to Long.
            PositionSide reducing = position.Target.Side == PositionSide.Long ? PositionSide.Short : PositionSide.Long;
            // A market close uses the reference unchanged. For a limit close, a reducing buy
            // floors to the tick and a reducing sell ceils. Example with tick 0.5 and reference
            // 100.3: a buy prices at 100.0 and a sell at 100.5.
            decimal price = primitive == ExecutionPrimitive.CloseMarket ? priceOrReference :
                (reducing == PositionSide.Long ? decimal.Floor(priceOrReference / capabilities.PriceTick) : decimal.Ceiling(priceOrReference / capabilities.PriceTick)) * capabilities.PriceTick;
            // Closes use their own minimum quantity and notional limits rather than the entry
            // minimums, but they share the maximum notional limit.
            if (quantity <= 0m || quantity < capabilities.MinimumCloseQuantity || price <= 0m || quantity * price < capabilities.MinimumCloseNotional || quantity * price > capabilities.MaximumNotional)
                throw new ArgumentException("Close quantity/notional violates reducing rules.");

            // Records the full position quantity, revision, mode, fraction and rounding grid, so
            // the command carries the evidence it was sized from.
            var reduction = new PositionReduction(position.Target, generation, position.Quantity,
                position.Revision, position.DeadlineMilliseconds, position.PositionMode, fraction,
                capabilities.QuantityStep, capabilities.PriceTick);
            // The deadline is the earlier of the caller deadline and the position deadline.
            // Protection and preparation basis are left null for closes.
            var command = new ExecutionCommand(intent, intent, generation, primitive, reducing, quantity, price, expiresAt,
                position.Revision, Math.Min(deadlineMilliseconds, position.DeadlineMilliseconds), null, null, reduction);
            // Observer failures are swallowed, so tracing can never prevent a prepared command
            // from being returned.
            try { observer?.Record(intent, generation, ExecutionTraceStage.Plan); } catch { }
            return command;
        }

        /// <summary>Builds a post-only limit command without constructing protection-flow metadata.</summary>
        public static ExecutionCommand PrepareLimit(OrderKey intent, long generation, PositionSide side, decimal requestedQuantity,
            decimal requestedPrice, DateTimeOffset expiresAt, PreparationFacts facts, ExecutionCapabilities capabilities, DateTimeOffset now, TradingPositionMode expectedMode,
            decimal marginHeadroom = 1.05m, long monotonicNow = 0, long deadlineMilliseconds = 0,
            ProtectionAttachment protection = null, IExecutionObserver observer = null, LimitExecutionPolicy limitExecutionPolicy = LimitExecutionPolicy.Gtc)
        {
            // The limit execution policy is passed through here. PrepareMarket does not pass one,
            // so market commands always carry the default policy Gtc.
            return PrepareEntry(ExecutionPrimitive.Limit, intent, generation, side, requestedQuantity, requestedPrice,
                expiresAt, facts, capabilities, now, expectedMode, marginHeadroom, monotonicNow, deadlineMilliseconds,
                protection, observer, limitExecutionPolicy);
        }
        /// <summary>Builds a full-account market command without constructing protection-flow metadata.</summary>
        public static ExecutionCommand PrepareMarket(OrderKey intent, long generation, PositionSide side, decimal requestedQuantity,
            decimal referencePrice, DateTimeOffset expiresAt, PreparationFacts facts, ExecutionCapabilities capabilities, DateTimeOffset now, TradingPositionMode expectedMode,
            decimal marginHeadroom = 1.05m, long monotonicNow = 0, long deadlineMilliseconds = 0,
            ProtectionAttachment protection = null, IExecutionObserver observer = null)
        {
            return PrepareEntry(ExecutionPrimitive.Market, intent, generation, side, requestedQuantity, referencePrice, expiresAt, facts, capabilities,
                now, expectedMode, marginHeadroom, monotonicNow, deadlineMilliseconds, protection, observer);
        }

        /// <summary>
        /// Shared sizing path for market and post-only limit entries. All failures throw
        /// InvalidOperationException or NotSupportedException, and Validate relies on that
        /// exception type.
        /// </summary>
        private static ExecutionCommand PrepareEntry(ExecutionPrimitive primitive, OrderKey intent, long generation, PositionSide side,
            decimal requestedQuantity, decimal requestedPrice, DateTimeOffset expiresAt, PreparationFacts facts, ExecutionCapabilities capabilities,
            DateTimeOffset now, TradingPositionMode expectedMode, decimal marginHeadroom, long monotonicNow, long deadlineMilliseconds,
            ProtectionAttachment protection, IExecutionObserver observer = null, LimitExecutionPolicy limitExecutionPolicy = LimitExecutionPolicy.Gtc)
        {
            if (facts == null || capabilities == null || !intent.IsValid || !facts.Context.Equals(intent.Context) ||
                !facts.Instrument.Equals(intent.Instrument) || facts.Generation != generation)
                throw new InvalidOperationException("Preparation target changed.");
            // A missing fact set counts as not fresh, because the null-conditional call yields
            // null and null is not equal to true. Available margin must have a value.
            if (!(primitive == ExecutionPrimitive.Market ? capabilities.Market : capabilities.Limit) || !facts.TransportReady || !facts.Entitled || !facts.RecoveryReady || facts.Market?.Fresh(monotonicNow) != true ||
                facts.Positions?.Fresh(monotonicNow) != true || facts.Balance?.Fresh(monotonicNow) != true || facts.Configuration?.Fresh(monotonicNow) != true || !facts.AvailableMargin.HasValue)
                throw new InvalidOperationException("Entry readiness is incomplete.");
            // Unknown mode is rejected even when the facts also report Unknown. With the default
            // deadline of 0 and monotonicNow of 0 this check always fails, so callers must pass a
            // real deadline.
            if (expectedMode == TradingPositionMode.Unknown || expectedMode != facts.PositionMode || marginHeadroom < 1m ||
                requestedQuantity <= 0m || requestedPrice <= 0m || deadlineMilliseconds <= monotonicNow || expiresAt <= now ||
                !capabilities.SupportsProtection(protection))
                throw new InvalidOperationException("Invalid sizing, expiry or position mode.");
            // Only the PostOnly policy adds this check. It requires both the post-only primitive
            // and the native post-only capability.
            if (limitExecutionPolicy == LimitExecutionPolicy.PostOnly)
            {
                if (primitive != ExecutionPrimitive.Limit || !capabilities.PostOnlyLimit)
                    throw new NotSupportedException("Native post-only guarantee unavailable.");
            }

            // Floors to the quantity step, for example 1.237 with step 0.01 becomes 1.23. A small
            // positive request can floor to zero, and the check below rejects that.
            decimal quantity = decimal.Floor(requestedQuantity / capabilities.QuantityStep) * capabilities.QuantityStep;
            // Long limit entries floor to the tick and Short entries ceil, so the rounded price is
            // never worse than the requested one. Market entries keep the reference price.
            decimal price = primitive == ExecutionPrimitive.Market
                ? requestedPrice
                : (side == PositionSide.Long ? decimal.Floor(requestedPrice / capabilities.PriceTick) :
                    decimal.Ceiling(requestedPrice / capabilities.PriceTick)) * capabilities.PriceTick;
            decimal notional = quantity * price;
            // Only market entries scale the notional by the headroom before the maximum-notional
            // check. Example: 2 at 100 is a notional of 200, reserved as 210 with headroom 1.05.
            decimal reserved = primitive == ExecutionPrimitive.Market ? notional * marginHeadroom : notional;
            if (protection != null)
            {
                // Stop-loss and take-profit prices must already sit exactly on the tick. With tick
                // 0.5, a stop of 99.75 leaves a remainder of 0.25 and throws.
                if ((protection.StopLoss.HasValue && protection.StopLoss.Value % capabilities.PriceTick != 0m) ||
                    (protection.TakeProfit.HasValue && protection.TakeProfit.Value % capabilities.PriceTick != 0m))
                    throw new InvalidOperationException("Protection price violates instrument precision; never round protection silently.");
            }
            // The margin test needs notional / leverage * headroom to stay within available
            // margin. Example: notional 200, leverage 10 and headroom 1.05 require at least 21.
            if (quantity < capabilities.MinimumQuantity || quantity <= 0m || price <= 0m || notional < capabilities.MinimumNotional ||
                reserved > capabilities.MaximumNotional || notional / facts.Leverage * marginHeadroom > facts.AvailableMargin.Value)
                throw new InvalidOperationException("Limit exceeds local quantity/notional/margin rules.");

            // Narrows the expiry and the deadline to the earliest of the four evidence sets, so
            // the command cannot outlive any evidence it relied on.
            DateTimeOffset expiry = expiresAt;
            foreach (var f in new[] { facts.Market, facts.Positions, facts.Balance, facts.Configuration })
            {
                if (f.ExpiresAt < expiry) expiry = f.ExpiresAt;
                deadlineMilliseconds = Math.Min(deadlineMilliseconds, f.DeadlineMilliseconds);
            }
            // The basis stores leverage, mode, step, tick and headroom so that Validate can detect
            // later changes.
            var command = new ExecutionCommand(intent, intent, generation, primitive, side, quantity, price, expiry, facts.Revision, deadlineMilliseconds, protection,
                new PreparationBasis(facts.Leverage, facts.PositionMode, capabilities.QuantityStep, capabilities.PriceTick, marginHeadroom), null,
                limitExecutionPolicy: limitExecutionPolicy);
            try { observer?.Record(intent, generation, ExecutionTraceStage.Plan); } catch { }
            return command;
        }

        /// <summary>
        /// Returns the first failing check as an error code, or None once the command is still
        /// sendable. The order of the checks decides which error is reported.
        /// </summary>
        internal static ExecutionError Validate(ExecutionCommand command, PreparationFacts facts, ExecutionCapabilities capabilities, DateTimeOffset now, long monotonicNow, ExecutionSessionPermission permission = null, bool explicitPermissionRequired = false)
        {
            // The deadline is checked before anything else, so an expired command always reports
            // Expired.
            if (command.DeadlineMilliseconds <= monotonicNow) return ExecutionError.Expired;
            // When a permission is given, a Cancel that passes these checks returns None here
            // without looking at the facts at all.
            if (permission != null)
            {
                if (!permission.Context.Equals(command.Id.Context) || permission.Generation != command.Generation) return ExecutionError.SessionChanged;
                if (!permission.AllowsWrite(monotonicNow)) return ExecutionError.NotReady;
                if (command.LimitExecutionPolicy == LimitExecutionPolicy.PostOnly && capabilities?.PostOnlyLimit != true) return ExecutionError.Unsupported;
                if (command.Primitive == ExecutionPrimitive.Cancel)
                {
                    if (!capabilities.Cancel) return ExecutionError.Unsupported;
                    return ExecutionError.None;
                }
            }
            else if (explicitPermissionRequired) return ExecutionError.NotReady;
            // Without a permission, or for any command other than Cancel, facts are required.
            if (facts == null) return ExecutionError.NotReady;
            if (!facts.Context.Equals(command.Id.Context) || !facts.Instrument.Equals(command.Id.Instrument) || facts.Generation != command.Generation) return ExecutionError.SessionChanged;
            if (!facts.TransportReady || !facts.Entitled) return ExecutionError.NotReady;
            if (command.LimitExecutionPolicy == LimitExecutionPolicy.PostOnly && capabilities?.PostOnlyLimit != true) return ExecutionError.Unsupported;
            // A Cancel sent without a permission still needs matching facts, transport and
            // entitlement, but no sizing.
            if (command.Primitive == ExecutionPrimitive.Cancel)
            {
                if (!capabilities.Cancel) return ExecutionError.Unsupported;
                return ExecutionError.None;
            }
            if (!(command.Primitive == ExecutionPrimitive.Market ? capabilities.Market : capabilities.Limit)) return ExecutionError.Unsupported;
            // Only a command built on a newer revision than the current facts counts as expired.
            // Older revisions go on to the basis and re-preparation checks.
            if (command.EvidenceRevision > facts.Revision) return ExecutionError.Expired;
            if (command.Basis == null || command.Basis.Leverage != facts.Leverage || command.Basis.PositionMode != facts.PositionMode ||
                command.Basis.QuantityStep != capabilities.QuantityStep || command.Basis.PriceTick != capabilities.PriceTick)
                return ExecutionError.InvalidPlan;
            try
            {
                // Runs PrepareEntry again with the command's own quantity and price. These are
                // already on the grid, so rounding leaves them unchanged, while readiness, limits
                // and margin are checked against the fresh facts. The policy is not passed,
                // because post-only was checked above.
                ExecutionCommand reprepared = PrepareEntry(command.Primitive, command.Id, command.Generation, command.Side, command.Quantity, command.Price,
                    command.ExpiresAt, facts, capabilities, now, command.Basis.PositionMode, command.Basis.MarginHeadroom, monotonicNow, command.DeadlineMilliseconds, command.Protection);
                // Any difference in rounded quantity or price means the step or tick no longer
                // reproduces the command.
                return command.Quantity == reprepared.Quantity && command.Price == reprepared.Price ? ExecutionError.None : ExecutionError.InvalidPlan;
            }
            catch (InvalidOperationException) { return ExecutionError.NotReady; }
            catch (OverflowException) { return ExecutionError.InvalidPlan; }
        }
    }
}
