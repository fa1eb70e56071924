/*
 * Keeps the session's private-stream view of orders, positions and balance in step, and uses it to
 * gate and resolve journaled trade operations. EnablePrivateStateAsync installs a stream whose
 * callback queues numbered frames under a size cap, then takes a snapshot baseline.
 * DrainPrivateState applies queued frames through ApplyPrivateOrder and ApplyPrivateAccount and
 * republishes the account projection; any event it cannot fully account for raises the shared
 * privateGap flag, which keeps PrivateStateReady false until a new baseline. Around a write,
 * PrivateWriteStarted records a sequence fence, and WaitPrivateProof with PrivateOrderProof then
 * accepts only order observations newer than that fence as proof of a cancel, limit submit or
 * limit move. The journal methods move a version-2 record from Prepared to Executing or Unknown,
 * or close it as a local rejection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using UnityEngine;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.BingX;

namespace TickTerminalBench.BingX
{
    public sealed partial class BingXSession : IDisposable
    {
        /// <summary>
        /// A hedge protection identity needs a position id. A cleanup also needs an order id. A
        /// protection needs a STOP_MARKET or TAKE_PROFIT_MARKET type, a side opposite the
        /// direction, a positive quantity and trigger parsed with the invariant culture, and a
        /// MARK_PRICE or CONTRACT_PRICE basis. Example: Buy, SELL, "0.5", "61000", MARK_PRICE
        /// passes; a quantity of "0" or a BUY side fails.
        /// </summary>
        static bool IsHedgeProtectionIdentity(BingXPending pending) =>
            !string.IsNullOrWhiteSpace(pending.PositionId) &&
            ((pending.Action == "protectionCleanup" && !string.IsNullOrWhiteSpace(pending.OrderId)) ||
             (pending.Action == "protection" &&
              (pending.ProtectionType == "STOP_MARKET" ||
               pending.ProtectionType == "TAKE_PROFIT_MARKET") &&
              pending.ProtectionSide == (pending.Direction == PositionSide.Long ? "SELL" : "BUY") &&
              decimal.TryParse(pending.ProtectionQuantity, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out var protectionQty) && protectionQty > 0m &&
              decimal.TryParse(pending.ProtectionPrice, NumberStyles.Float,
                                CultureInfo.InvariantCulture, out var protectionTrigger) && protectionTrigger > 0m &&
              (pending.ProtectionBasis == "MARK_PRICE" || pending.ProtectionBasis == "CONTRACT_PRICE")));

        /// <summary>
        /// The row's positionSide must be the pending direction's leg (Buy is LONG). Position ids
        /// are compared only when both the pending record and the row carry one, so an empty id on
        /// either side does not reject the row.
        /// </summary>
        static bool MatchesHedgeCancelOrder(BingXPending pending, XElement row) =>
            BingXProtocol.Text(row, "positionSide") ==
                (pending.Direction == PositionSide.Long ? "LONG" : "SHORT") &&
            (string.IsNullOrEmpty(pending.PositionId) ||
             string.IsNullOrEmpty(BingXProtocol.Text(row, "positionId")) ||
             BingXProtocol.Text(row, "positionId") == pending.PositionId);

        /// <summary>
        /// Account-declared mode is the authority: UI Hedge preference alone
        /// does not make an account's existing position a Hedge position.
        /// </summary>
        bool PendingMatchesObservedMode()
        {
            // With no pending record it returns false and leaves Notice and Armed untouched.
            if (Pending == null) return false;
            // Version 0 records carry no mode or direction, so the session disarms and keeps the
            // journal as it is instead of guessing.
            if (Pending.Version == 0)
            {
                UnknownNotice = "Legacy pending operation has no recorded position " +
                    "mode/direction. Original journal retained; explicit recovery " +
                    "review required.";
                Armed = false;
                return false;
            }
            // Three checks must pass: the identity must be valid, the account view fresh, and the
            // recorded mode and direction accepted by the observed mode. Any failure disarms the
            // session.
            if (!ValidPendingIdentity(Pending) || !AccountFresh ||
                !new OperationPositionIdentity(Pending.Mode, Pending.Direction)
                    .Accepts(ObservedPositionMode))
            {
                UnknownNotice = "Recorded operation mode differs from current account " +
                    "mode, or observation is stale. Original intent retained.";
                Armed = false;
                return false;
            }
            // Only Hedge records face this list of accepted shapes: entry, exit, protection, limit
            // move, cancel with an order id, close with a position id, or leverage between 1 and
            // 1000. One-way records pass straight to true.
            if (Pending.Mode == TradingPositionMode.Hedge &&
                !IsHedgeEntryIdentity(Pending) &&
                !IsHedgeExitIdentity(Pending) &&
                !IsHedgeProtectionIdentity(Pending) &&
                !IsHedgeLimitMoveIdentity(Pending) &&
                !(Pending.Action == "cancel" &&
                  !string.IsNullOrWhiteSpace(Pending.OrderId)) &&
                !(Pending.Action == "close" &&
                  !string.IsNullOrWhiteSpace(Pending.PositionId)) &&
                !(Pending.Action == "leverage" && Pending.OtherLeverage >= 1 &&
                  Pending.OtherLeverage <= 1000))
            {
                UnknownNotice = "Unsupported or incomplete Hedge operation evidence; " +
                    "original identity retained.";
                Armed = false;
                return false;
            }
            return true;
        }

        /// <summary>Persist Unknown only after the original Prepared/Executing
        /// record is already durable. Failure here keeps the intent active.</summary>
        void MarkPendingUnknown()
        {
            // Only version-2 records move to Unknown, and a record already in Unknown is not saved
            // again.
            if (Pending == null || Pending.Version != 2 ||
                Pending.Phase == OperationJournalPhase.Unknown) return;
            Pending.Phase = OperationJournalPhase.Unknown;
            // Only IO and access failures are caught; they disarm the session and append to
            // Notice. Any other exception reaches the caller.
            try { SavePending(Pending); }
            catch (Exception exception) when (exception is IOException ||
                exception is UnauthorizedAccessException)
            {
                Armed = false;
                Notice += " Journal phase could not be saved; retained " +
                    "Prepared/Executing still requires recovery review.";
            }
        }

        /// <summary>
        /// A timeout before the financial transport was called is not a broker
        /// outcome claim. Only an uncalled Prepared operation may be closed as
        /// preflight rejection; every dispatched resource remains recoverable.
        /// </summary>
        void ResolveUndispatchedIntent()
        {
            // This runs only when the current operation created the intent itself, nothing was
            // dispatched, and the record is a version-2 Prepared journal. Any other state returns
            // untouched.
            if (operationStartedWithPending || !operationCreatedIntent ||
                operationWriteDispatched || Pending == null || Pending.Version != 2 ||
                Pending.Phase != OperationJournalPhase.Prepared) return;
            // The evidence text is assigned before CommitResolution runs.
            resolutionEvidence = "Local admission rejected before financial transport " +
                "dispatch; no command sent. Original intent must not be replayed.";
            try
            {
                // The steps run in order: commit the resolution, delete the journal file, then
                // clear Pending. If the commit or the delete throws an IO or access error, Pending
                // stays set and the session disarms.
                CommitResolution();
                File.Delete(journalPath);
                Pending = null;
                reconciledOutcome = TradingCommandOutcome.Rejected;
                OrderCommandTrace.Note("intent_not_sent",
                    "venue=BINGX resolution=local_pre_dispatch_rejection");
            }
            catch (Exception exception) when (exception is IOException ||
                exception is UnauthorizedAccessException)
            {
                Armed = false;
                Notice += " Local rejection could not be recorded; original intent retained.";
            }
        }

        /// <summary>Transition only after every method-specific admission check
        /// has passed. This is the sole durable handoff to execution proof.</summary>
        void MarkPendingExecuting(bool cachedExecution = false)
        {
            // A verified cached execution is a contract-demo controller
            // transition; its HTTP 200/200 proof, not prior mode acquisition,
            // is the admission boundary. A private-state scope change remains
            // unknown and stays Prepared.
            var cachedContractExecution = cachedExecution && AccountSnapshot != null &&
                Pending != null && ((Pending.Action == "submit" &&
                 ((Pending.Entry && Pending.EntryType == "MARKET") ||
                  (Pending.Exit && Pending.ExitType == "LIMIT"))) ||
                (Pending.Action == "close" && Pending.ExitType == "MARKET" &&
                 !string.IsNullOrEmpty(Pending.PositionId) &&
                 !string.IsNullOrEmpty(Pending.ExitQuantity)) ||
                (Pending.Action == "protection" && !Pending.ProtectionResize &&
                 !string.IsNullOrEmpty(Pending.OldOrderId) &&
                 IsHedgeProtectionIdentity(Pending)));
            // A cached contract execution needs an account snapshot and one of these shapes: a
            // market entry or limit exit submit, a market close with a position id and quantity,
            // or a non-resize protection replacing an old order. Such an execution waives only the
            // freshness check; mode acceptance still applies. The IOException stops the caller's
            // write rather than returning a status.
            if (Pending == null || Pending.Version != 2 ||
                !ValidPendingIdentity(Pending) ||
                ((!AccountFresh && !cachedContractExecution) ||
                 !new OperationPositionIdentity(Pending.Mode, Pending.Direction)
                   .Accepts(ObservedPositionMode)))
                throw new IOException("Write requires a durable operation identity " +
                    "matching the observed account mode.");
            // The phase is changed and then saved. SavePending exceptions propagate, so a failed
            // save leaves the write unadmitted.
            Pending.Phase = OperationJournalPhase.Executing;
            SavePending(Pending);
        }

        /// <summary>
        /// Raised from the stream callback with the frame text and its assigned sequence, only for
        /// frames that were queued; dropped frames do not raise it.
        /// </summary>
        internal event Action<string, long> PrivateEventReceived;

        /// <summary>
        /// Ready means three things: the stream reports ready, a snapshot baseline was applied, and
        /// no gap has been flagged since.
        /// </summary>
        public bool PrivateStateReady =>
            privateStream?.IsReady == true && privateBaseline &&
            Volatile.Read(ref privateGap) == 0;

        /// <summary>
        /// The gap is raised by queue overflow, unparseable frames, fills, account deltas, config
        /// updates and the order-map cap. It is cleared only by a completed baseline or by
        /// PrivateRestBaseline.
        /// </summary>
        public bool PrivateReconciliationNeeded =>
            Volatile.Read(ref privateGap) != 0;


        async Task EnsurePrivateStateAsync()
        {
            // Retries at most once every 5000 ms after the last attempt, under the same ownership
            // conditions as EnablePrivateStateAsync.
            if (ownsHttp && !contractExecutionAtCreation &&
                clock.ElapsedMilliseconds - privateAttemptAt > 5000)
                await EnablePrivateStateAsync();
        }

        public bool PumpPrivateState()
        {
            // While a command is Busy, queued frames are left for the command's own drains and
            // proof waits.
            if (Busy) return false;
            return DrainPrivateState();
        }

        bool DrainPrivateState()
        {
            var materiallyChanged = false;
            // The loop runs until the queue is empty, including frames enqueued while it runs.
            while (privateFrames.TryDequeue(out var frame))
            {
                // The counter is decremented right away so the back-pressure check tracks the real
                // queue.
                Interlocked.Decrement(ref privateQueued);
                try
                {
                    var root = BingXProtocol.Parse(frame.Json);
                    var eventType = BingXProtocol.Text(root, "e");
                    OrderCommandTrace.Note("ws_event", "venue=BINGX event=" + eventType +
                        " received_session_ms=" + frame.Received);
                    // Only order events update privateFrameReceived, which each order observation
                    // records as its receipt time.
                    if (eventType == "ORDER_TRADE_UPDATE")
                    {
                        privateFrameReceived = frame.Received;
                        materiallyChanged |= ApplyPrivateOrder(root, frame.Sequence);
                    }
                    else if (eventType == "ACCOUNT_UPDATE")
                        materiallyChanged |= ApplyPrivateAccount(root);
                    else if (eventType == "ACCOUNT_CONFIG_UPDATE")
                    {
                        // Any observed account/symbol configuration change
                        // can move notional brackets. Fail closed for the full
                        // position/symbol set.
                        verifiedEntryMarginAt.Clear();
                        // Config changes clear cached margin and leverage evidence and raise the
                        // gap. They are not counted as material, so no projection is published.
                        warmEntryLeverage = null;
                        Interlocked.Exchange(ref privateGap, 1);
                    }
                }
                catch { Interlocked.Exchange(ref privateGap, 1); }
            }
            // Publishes only when some event applied and a snapshot exists, because the projection
            // copies the observed time and balances from it.
            if (materiallyChanged && AccountSnapshot != null) PublishPrivateProjection();
            return materiallyChanged;
        }

        bool ApplyPrivateOrder(XElement root, long sequence)
        {
            // The event's "o" element carries id "i", symbol "s" and status "X"; the event time
            // comes from "E" on the root.
            var row = root.Element("o") ?? throw new FormatException("Missing order event.");
            var id = BingXProtocol.Text(row, "i"); var symbol = BingXProtocol.Text(row, "s");
            var status = BingXProtocol.Text(row, "X");
            var eventTime = unchecked((long)BingXProtocol.Decimal(root, "E"));
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(symbol) || eventTime <= 0)
                throw new FormatException("Incomplete order identity.");
            // An event older than the last observation for this id is ignored. An equal event time
            // is applied again.
            if (privateOrders.TryGetValue(id, out var previous) && eventTime < previous.EventTime) return false;
            // The prior order supplies fields the event may lack: position id, reduce-only and
            // time in force. Duplicate id and symbol matches make SingleOrDefault throw, which the
            // drain turns into a gap.
            var priorOrder = Orders.SingleOrDefault(x => x.Id == id && x.Symbol == symbol);
            // WORKING is mapped by filled quantity "z": zero gives NEW, anything else
            // PARTIALLY_FILLED. Example: z = 0.3 gives PARTIALLY_FILLED.
            if (status == "WORKING") status = BingXProtocol.Decimal(row, "z") == 0 ? "NEW" : "PARTIALLY_FILLED";
            if (!BingXProtocol.IsWorkingOrderStatus(status) && !BingXProtocol.IsTerminalOrderStatus(status))
                throw new FormatException("Unknown order status.");
            // These keys must be present even if empty, so a partial event cannot be read as a
            // complete order.
            foreach (var sparse in new[] { "q", "p", "z", "S", "o", "ps" })
                if (row.Element(sparse) == null) throw new FormatException("Sparse order proof.");
            var order = new BingXOpenOrder
            {
                Id = id, Symbol = symbol, ClientId = BingXProtocol.Text(row, "c"), Status = status,
                Side = BingXProtocol.Text(row, "S"), Type = BingXProtocol.Text(row, "o"),
                Quantity = BingXProtocol.Decimal(row, "q"), Price = BingXProtocol.Decimal(row, "p"),
                Filled = BingXProtocol.Decimal(row, "z"), PositionSide = BingXProtocol.Text(row, "ps"),
                PositionId = priorOrder?.PositionId, TimeInForce = BingXProtocol.Text(row, "f"),
                WorkingType = BingXProtocol.Text(row, "wt"),
                Trigger = BingXProtocol.OptionalDecimal(row, "sp"),
                ReduceOnly = bool.TryParse(BingXProtocol.Text(row, "ro"), out var ro)
                    ? ro : priorOrder?.ReduceOnly
            };
            if (string.IsNullOrEmpty(order.TimeInForce))
                order.TimeInForce = priorOrder?.TimeInForce;
            // Quantity must be positive, fill between zero and quantity, price non-negative, side
            // BUY or SELL, and position side LONG, SHORT or BOTH. Example: q = 1 with z = 1.2 is
            // rejected.
            if (order.Quantity <= 0 || order.Filled < 0 || order.Filled > order.Quantity ||
                order.Price < 0 || (order.Side != "BUY" && order.Side != "SELL") ||
                (order.PositionSide != "LONG" && order.PositionSide != "SHORT" && order.PositionSide != "BOTH"))
                throw new FormatException("Invalid order proof.");
            // Once an order was seen canceled or filled, a later working event for it is ignored
            // and cannot bring it back.
            if (previous != null && BingXProtocol.IsTerminalOrderStatus(previous.Row.Status) &&
                BingXProtocol.IsWorkingOrderStatus(order.Status)) return false;
            XElement derivedFill = null;
            // A filled market order with an average price gets a synthesized fill row in the REST
            // field names. It is stored with the observation.
            if (order.Type == "MARKET" && status == "FILLED" && row.Element("ap") != null &&
                order.Filled.HasValue)
                derivedFill = new XElement("order",
                    new XElement("symbol", symbol), new XElement("clientOrderId", order.ClientId),
                    new XElement("orderId", id), new XElement("side", order.Side),
                    new XElement("type", order.Type), new XElement("status", status),
                    new XElement("positionSide", order.PositionSide),
                    new XElement("executedQty", BingXProtocol.Number(order.Filled.Value)),
                    new XElement("avgPrice", BingXProtocol.Text(row, "ap")));
            // The stored sequence is what PrivateOrderProof compares against the write fence.
            privateOrders[id] = new OrderObservation
            {
                Row = order, Sequence = sequence, EventTime = eventTime,
                Received = privateFrameReceived, FillOrder = derivedFill
            };
            // Above 4096 tracked orders, the map is emptied and the gap raised, which also
            // discards all pending proofs.
            if (privateOrders.Count > 4096) { Interlocked.Exchange(ref privateGap, 1); privateOrders.Clear(); }
            // The order is removed and re-added only while working, so a terminal status drops it
            // from Orders.
            Orders = Orders.Where(x => x.Id != id).Concat(BingXProtocol.IsWorkingOrderStatus(status)
                ? new[] { order } : Array.Empty<BingXOpenOrder>()).ToArray();
            // Any fill raises the gap, because the position and balance changes it causes are not
            // carried by this event.
            if (order.Filled > 0) Interlocked.Exchange(ref privateGap, 1);
            return true;
        }

        bool ApplyPrivateAccount(XElement root)
        {
            var account = root.Element("a") ?? throw new FormatException("Missing account delta.");
            // Works on a copy of the positions, which replaces Positions only after every row has
            // been validated.
            var positions = Positions.ToList();
            foreach (var row in BingXProtocol.Rows(account.Element("P")))
            {
                // Each position row needs symbol, side, amount, entry price and unrealized PnL
                // keys.
                foreach (var required in new[] { "s", "ps", "pa", "ep", "up" })
                    if (row.Element(required) == null) throw new FormatException("Sparse position delta.");
                var symbol = BingXProtocol.Text(row, "s");
                var side = BingXProtocol.Text(row, "ps");
                // Positions are matched by symbol and native side; duplicate matches throw and
                // become a gap.
                var previous = positions.SingleOrDefault(p => p.Symbol == symbol && p.Side == side);
                var quantity = Math.Abs(BingXProtocol.Decimal(row, "pa"));
                // A position with no local match cannot get an id or direction here, so it is
                // skipped and the gap raised.
                if (quantity > 0 && previous == null) { Interlocked.Exchange(ref privateGap, 1); continue; }
                // A zero amount only removes the position. A nonzero amount replaces it and keeps
                // the previous id and direction.
                if (previous != null) positions.Remove(previous);
                if (quantity > 0)
                    positions.Add(new BingXPosition
                    {
                        Id = previous.Id, Symbol = symbol, Side = side,
                        Direction = previous.Direction, Quantity = quantity, Entry = BingXProtocol.Decimal(row, "ep"),
                        Pnl = BingXProtocol.Decimal(row, "up")
                    });
            }
            Positions = positions.ToArray();
            // Wallet balance "wb" is taken only for assets already present in the snapshot; if
            // several rows qualify, the last one wins.
            foreach (var row in BingXProtocol.Rows(account.Element("B")))
                if (AccountSnapshot?.Balances.Any(known => known.Asset == BingXProtocol.Text(row, "a")) == true &&
                    row.Element("wb") != null)
                    Balance = BingXProtocol.Decimal(row, "wb");
            // Every account delta raises the gap unconditionally, so an account update always
            // calls for a fresh baseline.
            Interlocked.Exchange(ref privateGap, 1);
            return true;
        }

        void PublishPrivateProjection()
        {
            var context = new TradingContext(Connection, TradingMode.Real);
            // The revision rises by one, and checked arithmetic throws on overflow. The observed
            // time and balance totals are copied from the previous snapshot, not from the Balance
            // field.
            var snapshot = new TradingAccountSnapshot(context, checked(accountRevision + 1),
                AccountSnapshot.ObservedAt, AccountSnapshotCoverage.RestAccount,
                AccountSnapshot.Balances,
                Positions.Where(position => position.Direction != PositionSide.Unknown).Select(ProjectPosition),
                Orders.Select(ProjectOrder));
            AccountSnapshot = snapshot; accountRevision = snapshot.Revision;
            // Protection bindings are captured again from the newly published snapshot.
            CaptureObservedProtectionBindings();
            // The flag clears once any projected position has a known direction.
            if (Positions.Any(position => position.Direction != PositionSide.Unknown))
                unprojectedMarketExposure = false;
        }

        void PrivateRestBaseline(long readFence)
        {
            var privateGapOccurred = false;
            // Every queued frame is discarded. Frames after the fence with order, account or
            // config events, or that fail to parse, mean the REST read may have missed them.
            // Example: with fence 40, an ORDER_TRADE_UPDATE at 41 raises the gap, but one at 39
            // does not.
            while (privateFrames.TryDequeue(out var frame))
            {
                Interlocked.Decrement(ref privateQueued);
                if (frame.Sequence <= readFence) continue;
                try
                {
                    var eventType = BingXProtocol.Text(BingXProtocol.Parse(frame.Json), "e");
                    privateGapOccurred |= eventType == "ORDER_TRADE_UPDATE" ||
                        eventType == "ACCOUNT_UPDATE" || eventType == "ACCOUNT_CONFIG_UPDATE";
                }
                catch { privateGapOccurred = true; }
            }
            // Proofs from before this baseline are cleared, so earlier observations cannot prove a
            // later write.
            privateOrders.Clear();
            // The baseline counts only if the current stream reports ready.
            privateBaseline = privateStream?.IsReady == true;
            Interlocked.Exchange(ref privateGap, privateGapOccurred ? 1 : 0);
        }

        void PrivateWriteStarted()
        {
            // Draining first applies earlier events, so only events that arrive after the fence
            // can prove the write.
            DrainPrivateState();
            privateWriteFence = Interlocked.Read(ref privateSequence);
        }

        async Task<bool> WaitPrivateProof(Func<bool> proof)
        {
            if (!PrivateStateReady) return false;
            // Polls for up to 1200 ms at 10 ms steps and evaluates the proof at least once.
            // Cancelling the session's lifetime token makes Task.Delay throw.
            var until = clock.ElapsedMilliseconds + 1200;
            do
            {
                DrainPrivateState();
                // A gap raised during the wait ends it with false, so a proof is never read from
                // state with a gap.
                if (!PrivateStateReady) return false;
                if (proof()) return true;
                await Task.Delay(10, lifetime.Token);
            } while (clock.ElapsedMilliseconds < until);
            OrderCommandTrace.Note("ws_fallback", "venue=BINGX reason=event_timeout");
            return false;
        }

        bool PrivateOrderProof(string id, out BingXOpenOrder row)
        {
            row = null;
            // A null id is looked up as an empty string. The observation must have a sequence
            // above the fence, so events from before the write never count.
            if (!privateOrders.TryGetValue(id ?? "", out var observation) ||
                observation.Sequence <= privateWriteFence) return false;
            row = observation.Row; return true;
        }

        async Task<bool> TryPrivateLimitMove(BingXPending pending)
        {
            // The old order must show CANCELED with zero fills on its original side and leg. The
            // new order must be working with zero fills and match the replacement, and the
            // observed mode must still equal the recorded one.
            if (!await WaitPrivateProof(() =>
                PrivateOrderProof(pending.OldOrderId, out var old) &&
                old.Symbol == pending.Symbol && old.Status == "CANCELED" &&
                old.Filled == 0 && old.Side == pending.MoveSide &&
                old.PositionSide == (pending.Mode == TradingPositionMode.Hedge
                    ? BingXPositionModePolicy.Hedge.NativePositionSide(pending.Direction) : "BOTH") &&
                PrivateOrderProof(pending.OrderId, out var fresh) && fresh.Filled == 0 &&
                BingXProtocol.IsWorkingOrderStatus(fresh.Status) &&
                MatchesLimitReplacement(fresh, pending) &&
                ObservedPositionMode == pending.Mode)) return false;
            resolutionOrderId = pending.OrderId;
            resolutionEvidence = "Private WS exact original cancellation and replacement " +
                "identity/price/quantity/side/mode/GTC, zero fills observed.";
            OrderCommandTrace.Note("move_observed", "replacement_proof=private_ws");
            // A successful proof clears the journal and records Applied; on false the caller keeps
            // its other paths.
            SavePending(null); reconciledOutcome = TradingCommandOutcome.Confirmed; return true;
        }

        async Task<bool> TryPrivateSimpleOrder(BingXPending pending)
        {
            // Only cancels and limit entry submits can be proven from the private stream here.
            if (pending.Action != "cancel" && !(pending.Action == "submit" &&
                pending.EntryType == "LIMIT")) return false;
            BingXOpenOrder result = null;
            if (!await WaitPrivateProof(() =>
            {
                if (!(PrivateOrderProof(pending.OrderId, out var row) &&
                    row.Symbol == pending.Symbol && row.Filled == 0 &&
                    ObservedPositionMode == pending.Mode &&
                    (pending.Action == "cancel"
                        ? row.Status == "CANCELED" : row.ClientId == pending.ClientId &&
                        row.Type == "LIMIT" && BingXProtocol.IsWorkingOrderStatus(row.Status) &&
                        HasLimitGtcEvidence(row) &&
                        BingXProtocol.Number(row.Price) == pending.EntryPrice &&
                        BingXProtocol.Number(row.Quantity) == pending.EntryQuantity &&
                        row.Side == (pending.Direction == PositionSide.Long ? "BUY" : "SELL")) &&
                    row.PositionSide == (pending.Mode == TradingPositionMode.Hedge
                        ? BingXPositionModePolicy.Hedge.NativePositionSide(pending.Direction) : "BOTH")))
                    return false;
                result = row;
                return true;
            }))
                return false;
            resolutionOrderId = result.Id;
            resolutionEvidence = "Private WS exact zero-fill order state observed: " + result.Status;
            SavePending(null); reconciledOutcome = TradingCommandOutcome.Confirmed; return true;
        }

        /// <summary>
        /// A one-way reducer is a working, reduce-only BOTH order on the opposite side of the
        /// position.
        /// </summary>
        static bool OneWayReduces(BingXOpenOrder order, BingXPosition position) =>
            order.Symbol == position.Symbol &&
            order.Side == (position.Direction == PositionSide.Long ? "SELL" : "BUY") &&
            order.PositionSide == "BOTH" && order.ReduceOnly == true &&
            BingXProtocol.IsWorkingOrderStatus(order.Status);

        /// <summary>
        /// Hedge semantics are account-wide, not merely UI preferences. An
        /// Open order may increase same-symbol positions on either leg; missing
        /// associations make every candidate ambiguous rather than a reducer.
        /// </summary>
        bool Reduces(BingXOpenOrder order, BingXPosition position) =>
            order.Symbol == position.Symbol &&
            BingXProtocol.IsWorkingOrderStatus(order.Status) &&
        PositionOrderPolicy.Reduces(ObservedPositionMode, position.Direction,
                position.Id, ParsePositionAssociation(order.PositionSide, order.PositionId),
                order.Side, order.ReduceOnly);

        /// <summary>
        /// In Hedge, any order not on the opposite leg counts as in scope, including BOTH or empty
        /// sides; one-way accepts every order.
        /// </summary>
        bool SameProtectionScope(BingXOpenOrder order, BingXPosition position)
        {
            return Hedge
                ? order.PositionSide != (position.Direction == PositionSide.Long ? "SHORT" : "LONG")
                : true;
        }

        bool MatchesPendingPositionFields(XElement row, BingXPending pending)
        {
            // One-way records need BOTH and a case-insensitive "true" reduceOnly. Hedge records
            // need the direction's leg. A position id on the row must equal the recorded one.
            var positionSide = BingXProtocol.Text(row, "positionSide");
            if (positionSide != (pending.Mode == TradingPositionMode.OneWay
                    ? "BOTH" : pending.Direction == PositionSide.Long ? "LONG" : "SHORT"))
                return false;
            if (pending.Mode == TradingPositionMode.OneWay)
            {
                if (BingXProtocol.Text(row, "reduceOnly").ToLowerInvariant() != "true")
                    return false;
            }
            return string.IsNullOrEmpty(BingXProtocol.Text(row, "positionId")) ||
                BingXProtocol.Text(row, "positionId") == pending.PositionId;
        }

        static decimal? ObservedProtection(BingXPosition position, BingXOpenOrder[] orders,
            bool hedge, string type)
        {
            // Candidates include both the market type and its base type, so a STOP beside a
            // STOP_MARKET makes the result ambiguous.
            var match = orders.Where(o => o.Symbol == position.Symbol &&
            (!hedge || o.PositionSide != (position.Direction == PositionSide.Long ? "SHORT" : "LONG")) &&
                (o.Type == type || o.Type == type.Replace("_MARKET", ""))).ToArray();
            // Exactly one candidate must exist; none or several gives null.
            if (match.Length != 1) return null;
            var order = match[0];
            // The candidate must be the market type and reduce the position, with a positive
            // trigger and a MARK_PRICE or CONTRACT_PRICE basis. Its unfilled quantity must cover
            // the position. Example: position 2, order quantity 3 with 0.5 filled leaves 2.5, so
            // it qualifies.
            return order.Type == type && (hedge ? HedgeProtectionReduces(order, position)
                : OneWayReduces(order, position)) && order.Trigger > 0 && order.Filled.HasValue &&
                order.Quantity - order.Filled.Value >= position.Quantity &&
                (order.WorkingType == "CONTRACT_PRICE" || order.WorkingType == "MARK_PRICE") ? order.Trigger : null;
        }

        internal bool CanDragProtection(BingXOpenOrder order, BingXPosition position)
        {
            // Unlike ObservedProtection, no uniqueness check applies. It uses the mode-aware
            // Reduces, and the order must also pass StandardVolumeProtection.
            return Reduces(order, position) && StandardVolumeProtection(order) && order.Trigger > 0 && order.Filled.HasValue &&
                order.Quantity - order.Filled.Value >= position.Quantity &&
                (order.WorkingType == "MARK_PRICE" || order.WorkingType == "CONTRACT_PRICE");
        }
    }
}
