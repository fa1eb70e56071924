/*
 * Moves a resting BingX limit order to a new price with a single cancel-and-replace request,
 * guarded by checks repeated just before the write. MoveLimit takes a first snapshot of the order
 * from the cached list and refreshes the clock, contract rules, account and quote. It then
 * re-reads the order, from the private-stream cache when that is ready or by REST otherwise, and
 * requires every captured field to be unchanged. Exit orders are checked against the open
 * position, while entry orders recover stop-loss, take-profit and budget from a stored limit plan
 * and may get a recomputed quantity. The pending change is saved before the request and reconciled
 * after it, and an unresolved outcome disarms and disconnects the session. The small classes below
 * hold predicate state, queue private-stream frames under a bounded counter, and gate cleanup
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.TradingAdapters.BingX;

namespace TickTerminalBench.BingX
{
    public sealed partial class BingXSession : IDisposable
    {
        private sealed partial class MoveLimitScope
        {
            public BingXSession session;
            public TradingCommand command;
            public string clientId;
            public CancellationToken cancellation;
            /// <summary>
            /// Every throw before SavePending leaves nothing recorded. After that point, the
            /// finally block decides whether the session stays armed, based only on whether
            /// reconciliation cleared Pending.
            /// </summary>
            internal async Task MoveLimit()
            {
                // Per-call state shared with ValidateBeforeWrite, which is handed to Request, so
                // both checks see the same captured order, price, quantity and mode.
                MoveLimitState state = new MoveLimitState { owner = this };
                cancellation.ThrowIfCancellationRequested();
                // The command must carry the exact account revision that was reviewed. A revision
                // of zero or below, another pending command, or a null Permission delegate (null
                // is not true) rejects the move before any network call.
                if (!session.Armed || session.Permission?.Invoke() != true || session.Pending != null || command.ExpectedAccountRevision <= 0 || session.AccountSnapshot?.Revision != command.ExpectedAccountRevision)
                    throw new InvalidOperationException("Enable trading and review the fresh original order.");
                state.symbol = command.Intent.Instrument.Symbol;
                // First snapshot, matched by the command's exchange id and the instrument symbol.
                // Later reads are compared field by field against this copy.
                state.original = session.Orders.FirstOrDefault(o => o.Id == command.ExchangeObjectId && o.Symbol == state.symbol);
                state.capturedMode = session.ObservedPositionMode;
                // && binds tighter than ||, so an Unknown expected mode skips the equality test.
                // In hedge mode, however, the command must explicitly expect Hedge; for example,
                // Unknown while hedged is rejected.
                if (command.ExpectedPositionMode != TradingPositionMode.Unknown && command.ExpectedPositionMode != state.capturedMode ||
                    session.Hedge && command.ExpectedPositionMode != TradingPositionMode.Hedge) throw new InvalidOperationException("Capture the original LIMIT mode.");
                if (state.original == null) throw new InvalidOperationException("Original order is unavailable.");
                // These awaits finish before any session.Contract value is read below for rounding and
                // limits.
                OrderCommandTrace.StageBegin("S05"); await session.EntryClock();
                await session.EntryRules(state.symbol);
                if (!session.AccountFresh) await session.Account(true, false, false);
                // Queued stream frames are applied first. The cache is used only when the private
                // state is ready and the account is fresh; otherwise the order is fetched by id
                // over REST. SingleOrDefault throws if the cache holds two matches.
                session.DrainPrivateState(); if (session.PrivateStateReady && session.AccountFresh) state.order = session.Orders.SingleOrDefault(o => o.Id == state.original.Id && o.Symbol == state.symbol);
                else { XElement o = await session.Request(HttpMethod.Get, "/openApi/swap/v2/trade/order", new Dictionary<string, string>
                { ["symbol"] = state.symbol, ["orderId"] = state.original.Id }, true, null, false, false); state.order = ParseOpenOrder(o.Element("order") ?? o); }
                if (state.order == null) throw new InvalidOperationException("Original order is unavailable.");
                // A REST reply for another id or symbol is treated the same as a missing order.
                if (state.order.Id != state.original.Id || state.order.Symbol != state.symbol) throw new InvalidOperationException("Original order is unavailable.");
                if (!session.QuoteFresh || session.quoteSymbol != state.symbol) await session.Quote(state.symbol, 15000);
                // An order that an unresolved managed Chase owns, as its current or previous
                // order, is refused unless that Chase is in its Executing phase.
                if (session.ChaseUnresolved && (session.managedChase.OrderId == state.original.Id || session.managedChase.PreviousOrder == state.original.Id) && session.managedChase.Phase != "Executing")
                    throw new InvalidOperationException("Stop managed Chase before dragging its child.");
                // The re-read order must equal the first snapshot in quantity, fill, price, side,
                // reduce-only flag, client id, position side and position id, and must still have
                // a working status. In hedge mode the command side must also equal the observed
                // direction.
                if (state.capturedMode != session.ObservedPositionMode || state.order == null || !session.CanDragLimit(state.order) ||
                    session.Hedge && command.Side != ObservedOrderDirection(state.order) ||
                    state.order.PositionSide != state.original.PositionSide || state.order.PositionId != state.original.PositionId ||
                    !state.order.Filled.HasValue || state.order.Quantity != state.original.Quantity || state.order.Filled != state.original.Filled ||
                    state.order.Price != state.original.Price || state.order.Side != state.original.Side || state.order.ReduceOnly != state.original.ReduceOnly ||
                    state.order.ClientId != state.original.ClientId || (state.order.Side != "BUY" && state.order.Side != "SELL") ||
                    !BingXProtocol.IsWorkingOrderStatus(state.order.Status)) throw new InvalidOperationException("Order changed or its parameters are incomplete. Review it again.");
                // Only the unfilled remainder is replaced; for example, quantity 10 with 3 filled
                // moves 7.
                state.quantity = state.order.Quantity - state.order.Filled.Value;
                // The requested price is rounded to the contract's price precision; for example,
                // 101.237 at precision 2 becomes 101.24.
                state.price = decimal.Round(command.Price, session.Contract.PricePrecision);
                decimal stop = 0, take = 0, configuredBudget = 0, quantityCeiling = state.quantity;
                // Outside hedge mode, side and reduce-only decide the direction: a reduce-only
                // SELL means Long, and a plain BUY means Long. In hedge mode the observed order
                // direction is used instead.
                PositionSide direction = !session.Hedge ? (state.order.ReduceOnly == true ? (state.order.Side == "SELL" ? PositionSide.Long : PositionSide.Short)
                    : (state.order.Side == "BUY" ? PositionSide.Long : PositionSide.Short))
                    : ObservedOrderDirection(state.order);
                // In hedge mode, a SELL against Long or a BUY against Short is a close. Otherwise
                // ReduceOnly.Value decides, and it throws if the flag is absent.
                bool closeOrder = session.Hedge ? state.order.Side == (direction == PositionSide.Long?"SELL":"BUY") : state.order.ReduceOnly.Value;
                if (session.Hedge) await session.VerifyEntryMarginMode(state.symbol, true);
                // Contract limits apply to the remainder at the new price; for example,
                // MinNotional 5 at price 0.5 needs at least 10 remaining.
                if (state.price <= 0 || state.price != decimal.Round(state.price, session.Contract.PricePrecision) ||
                    state.quantity < session.Contract.MinQuantity || state.quantity != decimal.Round(state.quantity, session.Contract.QuantityPrecision) ||
                    state.quantity * state.price < session.Contract.MinNotional) throw new ArgumentException("Replacement price or remaining quantity violates contract rules.");
                // An exit must fit inside the matching position: same symbol, the direction
                // tied to the order side, and the order's position id when it has one.
                if (closeOrder) { BingXPosition current = session.Positions.FirstOrDefault(p => p.Symbol == state.symbol &&
                    p.Direction == (state.order.Side == "SELL" ? PositionSide.Long : PositionSide.Short) && (string.IsNullOrEmpty(state.order.PositionId) || p.Id == state.order.PositionId));
                    // A false Contract.Close also rejects the exit.
                    if (!session.Contract.Close || current == null || state.quantity > current.Quantity)
                        throw new InvalidOperationException("Exit order exceeds the current position."); }
                else { EntryExposurePolicy.Validate(session.AccountSnapshot, command.Intent.Instrument, state.capturedMode, direction, state.order.Id);
                    if (!state.order.Filled.HasValue || state.order.Filled != 0 || state.order.Status != "NEW" && state.order.Status != "PENDING") throw new InvalidOperationException("Partially filled entry requires separate management; automatic replacement is disabled.");
                    // The stored plan is the only source of the original attached SL/TP. It is
                    // matched by client id, symbol and side.
                    LimitPlan plan = session.ReadLimitPlans().Items.SingleOrDefault(p => p.ClientId == state.order.ClientId && p.Symbol == state.symbol && p.Side == state.order.Side);
                    // In hedge mode the plan must be version 2 with the same mode and direction. A
                    // version 2 plan must match the captured mode in either mode, while other
                    // versions pass in one-way mode.
                    if (plan == null || session.Hedge && (plan.Version != 2 || plan.Mode != state.capturedMode || plan.Direction != direction) ||
                        plan.Version == 2 && plan.Mode != state.capturedMode)
                        throw new InvalidOperationException("Original attached SL/TP are unknown. Cancel and prepare a new entry explicitly.");
                    // Stop and take are parsed strictly. Budget and ceiling use TryParse, so an
                    // empty or unparsable value becomes 0 and falls back.
                    stop = decimal.Parse(plan.Stop, CultureInfo.InvariantCulture); take = decimal.Parse(plan.Take, CultureInfo.InvariantCulture);
                    decimal.TryParse(plan.Budget, NumberStyles.Float, CultureInfo.InvariantCulture, out configuredBudget);
                    // Without a positive budget, the original notional is used (10 at 100 gives
                    // 1000), and a positive MaximumNotional then caps it.
                    if (configuredBudget <= 0) configuredBudget = state.order.Quantity * state.order.Price;
                    decimal maximumNotional = session.MaximumNotional?.Invoke() ?? 0m;
                    if (maximumNotional > 0) configuredBudget = Math.Min(configuredBudget, maximumNotional);
                    decimal.TryParse(plan.QuantityCeiling, NumberStyles.Float, CultureInfo.InvariantCulture, out quantityCeiling);
                    // A positive ceiling limits the remainder; for example, remainder 7 with
                    // ceiling 5 gives 5, while a zero or unparsable ceiling keeps 7.
                    quantityCeiling = quantityCeiling > 0 ? Math.Min(state.quantity, quantityCeiling) : state.quantity;
                    // The entry size is recomputed at the new price from budget, ceiling-limited
                    // quantity and precision. It is then passed with stop and take to
                    // Contract.Validate.
                    state.quantity = BudgetedMoveQuantity(configuredBudget, state.price, quantityCeiling, session.Contract.QuantityPrecision);
                    session.Contract.Validate(state.quantity, state.price, stop, take, state.order.Side == "BUY", session.MaximumNotional?.Invoke() ?? 0m); }
                // Arming, permission and freshness are checked again because the awaits above may
                // have changed them.
                if (!session.Armed || session.Permission?.Invoke() != true || !session.AccountFresh || !session.QuoteFresh) throw new InvalidOperationException("Trading permission or account state changed.");
                // STOP_ON_FAILURE, plus a restriction derived from the re-read status, ties the
                // cancel to the order's current state: PENDING maps to ONLY_PENDING, NEW to
                // ONLY_NEW, and any other working status to ONLY_PARTIALLY_FILLED.
                var body = new Dictionary<string,string>{["symbol"]=state.symbol,["cancelOrderId"]=state.order.Id,["cancelReplaceMode"]="STOP_ON_FAILURE",
                    ["cancelRestrictions"]=state.order.Status=="PENDING"?"ONLY_PENDING":state.order.Status=="NEW"?"ONLY_NEW":"ONLY_PARTIALLY_FILLED",
                    ["clientOrderId"]=clientId,["side"]=state.order.Side,["positionSide"]=BingXPositionModePolicy.FromHedge(session.Hedge).NativePositionSide(direction),["type"]="LIMIT",["timeInForce"]="GTC",
                    ["price"]=BingXProtocol.Number(state.price),["quantity"]=BingXProtocol.Number(state.quantity)};
                // reduceOnly is sent only outside hedge mode.
                if (!session.Hedge) body["reduceOnly"]=closeOrder?"true":"false";
                // Entries always carry the plan's stop-loss and carry take-profit only when
                // positive, both triggered on mark price.
                if (!closeOrder) { body["stopLoss"]=BingXOrderDraft.Protection("STOP_MARKET",stop,"MARK_PRICE"); if (take > 0) body["takeProfit"] = BingXOrderDraft.Protection("TAKE_PROFIT_MARKET", take, "MARK_PRICE"); }
                // Receives the same kind, client id, price and quantity that ValidateChaseWrite
                // later checks inside ValidateBeforeWrite.
                await session.PrepareChaseWrite("move", state.symbol, clientId, state.price, state.quantity);
                // This is the last cancellation point. After it, intent, protection plan, preset
                // transfer and pending record are all written before the request.
                cancellation.ThrowIfCancellationRequested(); session.RememberIntent(clientId);
                if (!closeOrder) { session.RecordLimitProtection(clientId, state.symbol, state.order.Side, stop, take, state.capturedMode, direction, configuredBudget, state.quantity);
                    session.TransferEntryPreset(state.order.ClientId, clientId); }
                BingXPending pending = session.NewPending("moveLimit", state.symbol, direction, clientId, null, null, 0);
                // The pending record keeps the old id, side, price, quantity and reduce flag as
                // formatted strings for reconciliation.
                pending.PositionId = state.order.PositionId; pending.OldOrderId = state.order.Id; pending.MoveSide = state.order.Side;
                pending.MovePrice = BingXProtocol.Number(state.price); pending.MoveQuantity = BingXProtocol.Number(state.quantity);
                pending.MoveReduce = closeOrder?"true":"false"; session.SavePending(pending); OrderCommandTrace.StageEnd("S05", "original_limit_and_budget_prepared"); OrderCommandTrace.Note("move_prepared", "venue=BINGX remaining=" + BingXProtocol.Number(state.quantity) + " price=" + BingXProtocol.Number(state.price));
                // The finally block runs on success and on any exception. If Pending is still set,
                // a waiting preset for the new client id is sent to review and the session is
                // disconnected and disarmed, so no automatic write follows.
                try
                {
                    XElement response = await session.Request(HttpMethod.Post, "/openApi/swap/v1/trade/cancelReplace", body, true, state.ValidateBeforeWrite, false, false);
                    // The replacement id is stored on the pending record and saved before
                    // ReconcileLimitMove runs.
                    session.Pending.OrderId = ReplacementOrderId(response, state.order.Id, state.symbol); session.SavePending(session.Pending); OrderCommandTrace.Note("move_ack", "native_id_recorded=true");
                    // Reconciliation clears Pending when it confirms the move; a non-null Pending
                    // afterwards means the outcome is unknown.
                    await session.ReconcileLimitMove(); OrderCommandTrace.Note("move_result", "outcome=" + (session.Pending == null ? "Confirmed" : "Unknown")); session.Notice = session.Pending == null ? "Limit replacement reconciled. Remaining quantity preserved; review fills and attached protection." : "Replacement unconfirmed. No automatic retry.";
                }
                finally { if (session.Pending != null) { EntryPreset p = session.entryPresets.SingleOrDefault(item => item.ClientId == clientId && item.Phase == "Waiting"); if (p != null) session.ReviewEntryPreset(p, "Replacement unconfirmed; reconcile and start presets manually."); session.Connected = false; session.Armed = false; } }
            }
        }

        /// <summary>
        /// Values captured by MoveLimit, plus predicates over them. symbol, original and order must
        /// be set before the Matches methods are used.
        /// </summary>
        private sealed class MoveLimitState
        {
            public string symbol;
            public BingXOpenOrder original, order;
            public decimal price, quantity;
            public TradingPositionMode capturedMode;
            public MoveLimitScope owner;

            internal bool MatchesCommandOrder(BingXOpenOrder o)
            {
                return o.Id == owner.command.ExchangeObjectId && o.Symbol == symbol;
            }

            internal bool MatchesOriginal(BingXOpenOrder o)
            {
                return o.Id == original.Id && o.Symbol == symbol;
            }

            /// <summary>
            /// Same test as the exit check in MoveLimit: symbol, direction from the order
            /// side, and the position id when the order has one.
            /// </summary>
            internal bool MatchesPosition(BingXPosition p)
            {
                if (p.Symbol != symbol || p.Direction != (order.Side == "SELL" ? PositionSide.Long : PositionSide.Short))
                    return false;
                return string.IsNullOrEmpty(order.PositionId) || p.Id == order.PositionId;
            }

            internal bool MatchesPlan(LimitPlan p)
            {
                return p.ClientId == order.ClientId && p.Symbol == symbol && p.Side == order.Side;
            }

            /// <summary>
            /// Final gate before the write: the chase write check runs first, then cancellation,
            /// then mode, arming, permission and freshness again.
            /// </summary>
            internal void ValidateBeforeWrite()
            {
                owner.session.ValidateChaseWrite("move", owner.clientId, order.Id, price, quantity);
                owner.cancellation.ThrowIfCancellationRequested();
                if (capturedMode != owner.session.ObservedPositionMode || !owner.session.Armed ||
                    owner.session.Permission?.Invoke() != true || !owner.session.AccountFresh || !owner.session.QuoteFresh)
                    throw new InvalidOperationException("Limit controls changed before write.");
            }
        }

        /// <summary>
        /// Receives raw frames from one native stream. Frames from a replaced stream or arriving
        /// after disposal are dropped.
        /// </summary>
        private sealed class PrivateStreamHandler
        {
            public BingXNativeSession stream;
            public BingXSession session;
            internal void OnMessage(string json)
            {
                // The sequence is taken before the overflow check, so a dropped frame still
                // consumes a number.
                if (!ReferenceEquals(stream, session.privateStream) || session.disposed) return; long sequence = Interlocked.Increment(ref session.privateSequence);
                // The event-name callback is informational. Any exception from parsing or the
                // handler is swallowed so queueing still proceeds.
                try { session.PrivateEventReceived?.Invoke(BingXProtocol.Text(BingXProtocol.Parse(json), "e"), session.clock.ElapsedMilliseconds); } catch { }
                // The slot is reserved first. At 4096 queued frames, the 4097th increment is
                // undone, the frame is dropped and privateGap is raised.
                if (Interlocked.Increment(ref session.privateQueued) > 4096) { Interlocked.Decrement(ref session.privateQueued); Interlocked.Exchange(ref session.privateGap, 1); return; }
                session.privateFrames.Enqueue(new PrivateFrame { Json = json, Sequence = sequence, Received = session.clock.ElapsedMilliseconds });
            }
            internal void OnGap()
            {
                // Gap reports from a superseded stream are ignored.
                if (ReferenceEquals(stream, session.privateStream)) Interlocked.Exchange(ref session.privateGap, 1);
            }
        }

        /// <summary>
        /// Matches positions by exact symbol and side strings.
        /// </summary>
        private sealed class PositionSideMatch
        {
            public string symbol, side;
            internal bool Matches(BingXPosition p)
            {
                return p.Symbol == symbol && p.Side == side;
            }
        }

        /// <summary>
        /// Matches a known balance to the asset code held in the element's "a" field.
        /// </summary>
        private sealed class BalanceAssetMatch
        {
            public XElement element;
            internal bool Matches(AccountBalance known)
            {
                return known.Asset == BingXProtocol.Text(element, "a");
            }
        }

        private sealed class BalanceProjection
        {
            public BingXSession session;
            public TradingContext context;

            internal AccountBalance Project(AccountBalance b)
            {
                // Only the balance figure is replaced, with the session's Balance; asset, equity
                // and available are copied from the source.
                return new AccountBalance(b.Asset, session.Balance, b.Equity, b.Available);
            }
        }

        /// <summary>
        /// Matches an open order to a protection binding by both order id and symbol.
        /// </summary>
        private sealed class ProtectionOrderMatch
        {
            public ProtectionBinding binding;
            internal bool Matches(BingXOpenOrder o)
            {
                return o.Id == binding.OrderId && o.Symbol == binding.Symbol;
            }
        }

        private sealed partial class OrphanCleanupScope
        {
            public CancellationToken cancellation;
            public BingXSession session;
            public TradingCommand command;
            public string intentId;
            public Action callback;

            /// <summary>
            /// Cleanup writes need cancellation not requested, the session armed, permission
            /// granted and the account fresh. Unlike the move checks, quote freshness is not
            /// required.
            /// </summary>
            internal void EnsureCleanupAllowed()
            {
                cancellation.ThrowIfCancellationRequested();
                if (!session.Armed || session.Permission?.Invoke() != true || !session.AccountFresh) throw new InvalidOperationException("Account controls changed before cleanup write.");
            }
        }
    }
}
