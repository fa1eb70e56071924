/*
 * Runs a futures-exchange session: it sends signed, throttled REST calls, refreshes the account,
 * and follows stop and take-profit orders through placement, moves and cleanup. Request is the
 * single transport. It serializes calls through a gate, spaces them per endpoint, and signs
 * authenticated ones with a timestamp taken from the anchor SyncClock stores, so SyncClock must
 * have run within two minutes before any authenticated call. Account reads balance, positions,
 * open orders, position mode and mark price, then rebuilds Positions, Orders, Hedge and
 * AccountSnapshot and moves any Pending command forward. The protection methods read those shared
 * lists, and BindProtectionOrder persists order-to-position bindings to a journal file beside
 * journalPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TickTerminalBench.BingX
{
    public sealed partial class BingXSession : IDisposable
    {
        /// <summary>
        /// True while a position or an order still carries exposure for the binding's symbol. In
        /// hedge mode a position must be on the binding's leg. An order counts unless it sits on
        /// the opposite leg, or it is a standard stop or take-profit market order on the binding's
        /// own leg with the binding's side, so an order on a BOTH leg counts. In one-way mode every
        /// position on the symbol counts, and so does every order that is not reduce-only. For
        /// version-0 bindings the leg comes from BindingDirection, where a SELL side implies a
        /// long.
        /// </summary>
        private bool HasBindingExposure(BingXSession.ProtectionBinding binding)
        {
            return Positions.Any(p => p.Symbol == binding.Symbol && (!Hedge || p.Direction == BindingDirection(binding))) || Orders.Any(o => o.Symbol == binding.Symbol && (Hedge
                ? o.PositionSide != (BindingDirection(binding) == Lynx.Trading.PositionSide.Long ? "SHORT" : "LONG") &&
                  (o.PositionSide != (BindingDirection(binding) == Lynx.Trading.PositionSide.Long ? "LONG" : "SHORT") ||
                   o.Side != binding.Side || !StandardVolumeProtection(o) || (o.Type != "STOP_MARKET" && o.Type != "TAKE_PROFIT_MARKET"))
                : o.ReduceOnly != true));
        }

        /// <summary>
        /// Set by CleanupProtection to describe which cleanup path ran; callers read it after the
        /// task completes.
        /// </summary>
        public string ProtectionCleanupNotice { get; private set; }
        /// <summary>
        /// Refreshes the account and clears Pending only when its order id is absent from the open
        /// orders for its symbol. If the order is still listed, Pending and the outcome stay
        /// untouched. The recorded evidence notes the disappearance without claiming whether the
        /// order was cancelled or executed.
        /// </summary>
        private async Task ReconcileProtectionCleanup()
        {
            // The true argument also runs the recovery report, Reconcile and projection steps at
            // the end of Account.
            await Account(true);
            if (!Orders.Any(o => o.Id == Pending.OrderId && o.Symbol == Pending.Symbol))
            {
                resolutionEvidence = "Original protection no longer open in complete account snapshot; disappearance observed, cancellation vs execution not inferred.";
                SavePending(null);
                reconciledOutcome = Lynx.Trading.TradingCommandOutcome.Confirmed;
            }
        }
        /// <summary>
        /// Runs inside Run. When Pending is a protection for the same intent and its order is
        /// already gone, the disappearance is recorded and the method returns without cancelling
        /// anything. When the order is still open, it is cancelled by id first, and then every open
        /// order on the symbol is cancelled. When no matching protection is pending, only the
        /// cancel-all call is made.
        /// </summary>
        public Task<BingXOperationResult> CleanupProtection(Lynx.Trading.TradingCommand command, string intentId, CancellationToken cancellation = default)
        {
            return Run(async delegate
            {
            // The clock sync must come first, because Request rejects authenticated calls when the
            // server-time anchor is missing or older than 120 s.
            await SyncClock(); await Account();
            if (Pending != null && Pending.Action == "protection" && Pending.IntentId == intentId)
            {
                // Returning here skips the cancel-all request below, so an already-vanished
                // protection produces no write at all.
                if (!Orders.Any(o => o.Id == Pending.OrderId && o.Symbol == Pending.Symbol))
                {
                    resolutionEvidence = "Original protection no longer open in complete account snapshot; disappearance observed, cancellation vs execution not inferred.";
                    SavePending(null);
                    reconciledOutcome = Lynx.Trading.TradingCommandOutcome.Confirmed;
                    ProtectionCleanupNotice = "Recorded cancellation or disappearance observation. Hard close sent.";
                    return;
                }
                // The beforeSend callback runs inside Request after the gate and throttle delays,
                // just before dispatch, so Pending is switched to the cleanup action only when the
                // cancel is really about to leave.
                await Request(HttpMethod.Delete, "/openApi/swap/v2/trade/order", new Dictionary<string, string> { { "symbol", BingXProtocol.Symbol(command.Intent.Instrument.Symbol) }, { "orderId", Pending.OrderId } }, true, delegate { SetPending(command, "cleanup", intentId); });
                resolutionEvidence = "Cancel request and protected-order disappearance recorded separately; exchange cancellation was not inferred from disappearance.";
            }
                // This call is outside the if block and runs for every path that did not return
                // early, including the case where no protection was pending.
                await Request(HttpMethod.Post, "/openApi/swap/v2/trade/allOpenOrders", Params("symbol", BingXProtocol.Symbol(command.Intent.Instrument.Symbol)));
                ProtectionCleanupNotice = "Received cancel-all-open-orders response. Hard close sent.";
            });
        }

        /// <summary>
        /// Stamps the time at which the protection input arrived and clears the previous latency
        /// and source. A later CompleteProtectionMove then reports only the latency of this move.
        /// ClearProtectionInput stores -1 in place of a time.
        /// </summary>
        internal void SetProtectionInput(long at) { protectionInputAt = at; LastProtectionObservedLatencyMs = null; LastProtectionObservationSource = null; }
        internal void ClearProtectionInput() { protectionInputAt = -1; }
        public long LastProtectionCommandLatencyMs { get; private set; }
        /// <summary>
        /// Computed in CompleteProtectionMove as the receive time minus protectionInputAt, floored
        /// at zero; it stays null until a move is observed.
        /// </summary>
        public long? LastProtectionObservedLatencyMs { get; private set; }
        public string LastProtectionObservationSource { get; private set; }

        /// <summary>
        /// Accepts an open order as the replacement only when every field of the intent agrees. Id,
        /// symbol, type, side and leg must match, where the leg is LONG or SHORT by direction in
        /// hedge mode and BOTH in one-way mode. In one-way mode the order must be reduce-only.
        /// Quantity and trigger must match after BingXProtocol.Number normalization, nothing may be
        /// filled, the working type must match and the status must count as working. A partial fill
        /// of even 0.001 rejects the match.
        /// </summary>
        private bool ExactProtectionReplacement(BingXOpenOrder o, BingXPending p)
        {
            // An order that reports no position id is accepted; one that reports an id must equal
            // the pending position id.
            if (o == null || o.Id != p.OrderId || o.Symbol != p.Symbol || o.Type != p.ProtectionType || o.Side != p.ProtectionSide || o.PositionSide != (p.Mode == Lynx.Trading.TradingPositionMode.Hedge ? (p.Direction == Lynx.Trading.PositionSide.Long ? "LONG" : "SHORT") : "BOTH") || (p.Mode == Lynx.Trading.TradingPositionMode.OneWay && o.ReduceOnly != true) || (!string.IsNullOrEmpty(o.PositionId) && o.PositionId != p.PositionId)) return false;
            if (BingXProtocol.Number(o.Quantity) != p.ProtectionQuantity || o.Filled != 0m || BingXProtocol.Number(o.Trigger ?? 0m) != p.ProtectionPrice || o.WorkingType != p.ProtectionBasis) return false;
            return BingXProtocol.IsWorkingOrderStatus(o.Status);
        }
        /// <summary>
        /// Recognizes the old order in a cancelled state: same id as OldOrderId, same type, side
        /// and leg, nothing filled, and either spelling of the cancelled status. Quantity, trigger
        /// and reduce-only are not compared here.
        /// </summary>
        private bool ExactProtectionCancellation(BingXOpenOrder o, BingXPending p)
        {
            return o != null && o.Id == p.OldOrderId && o.Symbol == p.Symbol && o.Type == p.ProtectionType && o.Side == p.ProtectionSide && o.PositionSide == (p.Mode == Lynx.Trading.TradingPositionMode.Hedge ? (p.Direction == Lynx.Trading.PositionSide.Long ? "LONG" : "SHORT") : "BOTH") && o.Filled == 0m && (o.Status == "CANCELED" || o.Status == "CANCELLED");
        }

        /// <summary>
        /// Finishes a confirmed move. It swaps the old and new entries in Orders for the observed
        /// replacement, rebinds the protection to the position, publishes the projection and
        /// records where and how fast the move was seen. For example, input at 1000 and receipt at
        /// 1240 give 240 ms, and a receipt earlier than the input gives 0.
        /// </summary>
        private void CompleteProtectionMove(BingXPending p, BingXOpenOrder next, string source, long received)
        {
            // Removing both the old id and the replacement id before appending leaves exactly one
            // entry for the replacement and none for the old order, even if the last read still
            // listed it.
            Orders = Orders.Where(o => o.Id != p.OldOrderId && o.Id != next.Id).Concat(new[] { next }).ToArray();
            // BindProtectionOrder can throw on a conflicting existing binding. The throw happens
            // before the projection is published and before the outcome is set to Verified.
            BindProtectionOrder(next.Id, p.Symbol, p.PositionId);
            PublishPrivateProjection();
            LastProtectionObservationSource = source;
            LastProtectionObservedLatencyMs = Math.Max(0, received - protectionInputAt);
            OrderCommandTrace.Note("protection_move_observed", "venue=BINGX source=" + source + " received_elapsed_ms=" + LastProtectionObservedLatencyMs + " native_id=" + next.Id);
            ResolveMarketResult(p, "Exact original protection canceled and replacement working with original leg, quantity, trigger and basis via " + source + ".", next.Id);
            reconciledOutcome = Lynx.Trading.TradingCommandOutcome.Confirmed;
        }

        /// <summary>
        /// Polls open orders for the symbol for up to 32 frames. Each frame has three possible
        /// endings: an exact replacement verifies the move, more than one protection on the leg
        /// resolves it as ambiguous, and a cancelled original with no protection left resolves it
        /// as blocked. There is no explicit delay between frames, but Request spaces GETs to the
        /// same endpoint 600 ms apart, so the window lasts at least about 31 × 600 ms ≈ 18.6 s.
        /// </summary>
        private async Task ObserveProtectionMove(BingXPending p)
        {
            const int observationFrames = 32;
            for (var frame = 0; frame < observationFrames; frame++)
            {
            // The using statement scopes the stage timer to the try block only. A read error is
            // logged with whether a write was already dispatched, and the frame is skipped;
            // skipped frames still count toward the 32.
            using (OrderCommandTrace.MeasureStage("S07"))
            try { var read = await Request(HttpMethod.Get, "/openApi/swap/v2/trade/openOrders", Params("symbol", p.Symbol), true, null, true); Orders = Orders.Where(o => o.Symbol != p.Symbol).Concat(BingXProtocol.Rows(read.Element("orders") ?? read).Select(ParseOpenOrder)).ToArray(); }
            catch (Exception error) { OrderCommandTrace.Note("protection_read_error", "kind=" + error.GetType().Name + " dispatched=" + operationWriteDispatched); continue; }
            // After each read, the current Orders list is checked. Two entries with the pending id
            // and symbol would make SingleOrDefault throw, and that throw is outside the catch
            // above.
            var next = Orders.SingleOrDefault(o => o.Id == p.OrderId && o.Symbol == p.Symbol && ExactProtectionReplacement(o, p));
            if (next != null)
            { CompleteProtectionMove(p, next, "normal_account_read", clock.ElapsedMilliseconds); return; }
            // Counts orders on the same symbol, type, side and leg, requiring reduce-only in
            // one-way mode. More than one means the result cannot be matched to a single order, so
            // Pending is cleared without verification and no further move is sent.
            if (Orders.Count(o => o.Symbol == p.Symbol && o.Type == p.ProtectionType && o.Side == p.ProtectionSide && o.PositionSide == (p.Mode == Lynx.Trading.TradingPositionMode.Hedge ? (p.Direction == Lynx.Trading.PositionSide.Long ? "LONG" : "SHORT") : "BOTH") && (Hedge || o.ReduceOnly == true)) > 1)
            { ResolveMarketResult(p, "Multiple protected orders observed after move request; no further move sent.", null); reconciledOutcome = Lynx.Trading.TradingCommandOutcome.Unknown; return; }
            else if (Orders.Any(o => o.Symbol == p.Symbol && ExactProtectionCancellation(o, p)) && Orders.Count(o => o.Symbol == p.Symbol && o.Type == p.ProtectionType && o.Side == p.ProtectionSide && o.PositionSide == (p.Mode == Lynx.Trading.TradingPositionMode.Hedge ? (p.Direction == Lynx.Trading.PositionSide.Long ? "LONG" : "SHORT") : "BOTH") && (Hedge || o.ReduceOnly == true)) == 0)
            { ResolveMarketResult(p, "Exact original protection cancellation and no replacement observed; risk-reducing intent blocked.", null); reconciledOutcome = Lynx.Trading.TradingCommandOutcome.Unknown; return; }
            }
            // Reached only when none of the 32 frames settled the move; Pending is cleared and the
            // outcome is left unverified.
            ResolveMarketResult(p, "Completion window ended; replacement did not match the intent and residual risk may be open.", null); reconciledOutcome = Lynx.Trading.TradingCommandOutcome.Unknown;
        }

        /// <summary>
        /// A standard protection has neither the guaranteed-stop flag nor the close-position flag
        /// set. An empty value or "false" passes, so "true" on either flag returns false.
        /// </summary>
        private static bool StandardVolumeProtection(BingXOpenOrder order)
        {
            return (string.IsNullOrEmpty(order.StopGuaranteed) || order.StopGuaranteed == "false") && (string.IsNullOrEmpty(order.ClosePosition) || order.ClosePosition == "false");
        }
        /// <summary>
        /// Version-0 bindings are valid only in one-way mode with mode and direction still Unknown.
        /// Version-2 bindings need a mode equal to ObservedPositionMode and a definite long or
        /// short direction. Any other version never matches.
        /// </summary>
        private bool BindingMatchesMode(BingXSession.ProtectionBinding binding)
        {
            if (binding.Version == 0) return !Hedge && binding.Mode == Lynx.Trading.TradingPositionMode.Unknown && binding.Direction == Lynx.Trading.PositionSide.Unknown;
            return binding.Version == 2 && binding.Mode == ObservedPositionMode && (binding.Direction == Lynx.Trading.PositionSide.Long || binding.Direction == Lynx.Trading.PositionSide.Short);
        }
        /// <summary>
        /// Version-2 bindings store their direction. For older ones it is inferred from the closing
        /// side: SELL protects a long, and any other side is treated as protecting a short.
        /// </summary>
        private static Lynx.Trading.PositionSide BindingDirection(BingXSession.ProtectionBinding binding)
        {
            return binding.Version == 2 ? binding.Direction : binding.Side == "SELL" ? Lynx.Trading.PositionSide.Long : Lynx.Trading.PositionSide.Short;
        }
        /// <summary>
        /// Records which position a protection order belongs to in the bindings journal. An
        /// existing binding for the same order and symbol must match the current mode and position
        /// id, otherwise the call throws. If that binding already has a Type, nothing is written. A
        /// new binding is version 2 and takes its direction from the position with the given id.
        /// Type, side, trigger and basis are copied when the order is present in Orders.
        /// </summary>
        private void BindProtectionOrder(string orderId, string symbol, string positionId)
        {
            var bindings = ReadProtectionBindings();
            var existing = bindings.Items.SingleOrDefault(x => x.OrderId == orderId && x.Symbol == symbol);
            if (existing != null)
            {
                if (!BindingMatchesMode(existing) || existing.PositionId != positionId) throw new InvalidOperationException("Protection order belongs to a previous position. Review orphan orders.");
                if (!string.IsNullOrEmpty(existing.Type)) return;
            }
            var order = Orders.FirstOrDefault(o => o.Id == orderId && o.Symbol == symbol);
            // Single throws unless exactly one position with this id and symbol is in Positions,
            // so a new binding needs the position in the current snapshot.
            var binding = existing ?? new ProtectionBinding { Version = 2, Mode = ObservedPositionMode, Direction = Positions.Single(p => p.Id == positionId && p.Symbol == symbol).Direction, OrderId = orderId, Symbol = symbol, PositionId = positionId };
            if (order != null)
            {
                binding.Type = order.Type;
                binding.Side = order.Side;
                binding.Trigger = BingXProtocol.Number(order.Trigger ?? 0m);
                binding.Basis = order.WorkingType;
            }
            // An existing binding is updated in place and is already in the list, so only new
            // bindings are added.
            if (existing == null) bindings.Items.Add(binding);
            var replacement = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(bindings));
            // The limit is 8 × 1024 × 1024 = 8,388,608 bytes. It is checked before the temp file
            // is written, so an oversize journal leaves the current file as it was.
            if (replacement.Length > 8 * 1024 * 1024) throw new System.IO.IOException("Protection binding journal needs maintenance.");
            var path = journalPath + ".protection-bindings"; var temp = path + ".tmp";
            // FileMode.Create truncates any leftover temp file, and Flush(true) pushes the bytes
            // to disk before the swap below makes them the live journal.
            using (var stream = new System.IO.FileStream(temp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None)) { stream.Write(replacement, 0, replacement.Length); stream.Flush(true); }
            // File.Replace needs an existing destination, so the first write uses Move instead.
            if (System.IO.File.Exists(path)) System.IO.File.Replace(temp, path, null); else System.IO.File.Move(temp, path);
        }
        public string ProtectionSizingNotice { get; private set; }
        public BingXRecoveryReport Recovery { get; private set; }
        /// <summary>
        /// Trading may resume only when the account is fresh, both journals loaded, no dynamic exit
        /// is in an unknown transition, and the recovery report is clean and was built for the
        /// current snapshot revision. A report from an older revision does not count.
        /// </summary>
        public bool RecoveryReady
        {
            get
            {
                return AccountFresh && !chaseJournalFailed && !dynamicExitJournalFailed && !dynamicExits.Any(s => s.Phase == Lynx.Trading.DynamicExitPhase.Unknown) &&
                       Recovery.Revision == AccountSnapshot?.Revision && !Recovery.Blocked && !Recovery.ReviewRequired;
            }
        }

        /// <summary>
        /// Builds a risk-based size preview through SizingRequest: it refreshes clock, rules,
        /// account and quote, caps leverage by the exchange read, sizes with RiskSizing from this
        /// account's verified closed positions and checks the quantity against contract limits.
        /// Nothing is sent.
        /// </summary>
        public async Task<BingXSizingPreview> CalculateSizing(Lynx.Trading.InstrumentKey instrument, RiskSizingSettings settings, double stopPercent, CancellationToken cancellation = default, Lynx.Trading.PositionSide? side = default, Func<Lynx.Trading.ClosedAccountPosition, bool> verifiedClosed = null)
        {
            if (Busy || disposed) throw new InvalidOperationException("BingX session is busy.");
            string invalid = RiskSizing.Validate(settings);
            if (invalid != null) throw new ArgumentException(invalid);
            var request = new SizingRequest { session = this, instrument = instrument, captured = settings.Snapshot(), stopPercent = stopPercent, cancellation = cancellation, side = side, verifiedClosed = verifiedClosed };
            Busy = true;
            try { await request.Calculate(); }
            finally { Busy = false; }
            ProtectionSizingNotice = request.preview.Result.Valid ? null : request.preview.Result.Message;
            return request.preview;
        }

        public string UnknownNotice { get; private set; }
        public IReadOnlyList<BingXResolution> Resolutions { get; private set; }
        /// <summary>
        /// Loads the resolution journal, one JSON object per line. A missing file gives an empty
        /// list. The load throws when the file exceeds 8 MiB, when it does not end with a newline
        /// (which rejects a partially written last line), when it holds more than 10,000 entries,
        /// or when any entry fails ValidResolutionIdentity.
        /// </summary>
        private void LoadResolutions()
        {
            var path = journalPath + ".resolutions";
            if (!System.IO.File.Exists(path)) { Resolutions = Array.Empty<BingXResolution>(); return; }
            if (new System.IO.FileInfo(path).Length > 8 * 1024 * 1024) throw new System.IO.IOException("Resolution journal needs archiving.");
            // An empty file skips the newline check and loads as zero entries.
            using (var stream = System.IO.File.OpenRead(path)) if (stream.Length > 0) { stream.Seek(-1, System.IO.SeekOrigin.End); if (stream.ReadByte() != '\n') throw new System.IO.IOException("Incomplete resolution journal."); }
            var values = System.IO.File.ReadLines(path).Select(line => JsonUtility.FromJson<BingXResolution>(line)).ToArray();
            if (values.Length > 10000 || values.Any(row => row == null || !ValidResolutionIdentity(row))) throw new System.IO.IOException("Invalid resolution journal.");
            Resolutions = values;
        }

        /// <summary>
        /// Disarms trading before any read, then refreshes, reconciles and rebuilds the recovery
        /// report. The notice tells three cases apart: Pending still held, recovery blocked, or
        /// reconciliation recorded with trading left disabled.
        /// </summary>
        public Task<BingXOperationResult> ReconcileUnknown()
        {
            return Run(async delegate { Armed = false; await SyncClock(); await Account(); await Reconcile(); BuildRecoveryReport(); UnknownNotice = Pending == null ? (Recovery.Blocked ? "Recovery blocked by mode/journal validation; trading disabled." : "Reconciliation recorded. Trading remains disabled; review current exposure.") : "Still Unknown: original intent retained. Missing/ambiguous evidence is not rejection. No retry sent."; Notice = UnknownNotice; });
        }
        /// <summary>
        /// Lets the operator supply the exchange id of a protection whose id was never recorded.
        /// The id is accepted only when the exchange's own record of it, the open-order row and the
        /// pending intent all agree. Any mismatch throws and leaves Pending as it was.
        /// </summary>
        public Task<BingXOperationResult> VerifyUnknownProtectionId(string orderId)
        {
            return Run(async delegate
            {
                // Armed is cleared before validation, so even a rejected id leaves trading
                // disarmed. Blank ids and ids over 128 characters are refused before any request
                // is sent.
                Armed = false; if (Pending == null || Pending.Action != "protection" || !string.IsNullOrEmpty(Pending.OrderId) || string.IsNullOrWhiteSpace(orderId) || orderId.Length > 128) throw new InvalidOperationException("Only protection with a missing ID can be reviewed this way."); await SyncClock(); await Account(); if (!PendingMatchesObservedMode()) throw new InvalidOperationException(UnknownNotice);
                var pending = Pending;
                var reply = await Request(HttpMethod.Get, "/openApi/swap/v2/trade/order", new Dictionary<string, string> { { "symbol", pending.Symbol }, { "orderId", orderId } });
                // The order may arrive wrapped in an "order" element or as the root itself. The
                // row must be in the refreshed open orders, and the position must match the
                // pending id, symbol and direction.
                var order = reply.Element("order") ?? reply; var row = Orders.SingleOrDefault(o => o.Id == orderId && o.Symbol == pending.Symbol); var position = Positions.SingleOrDefault(p => p.Id == pending.PositionId && p.Symbol == pending.Symbol && p.Direction == pending.Direction);
                // The working type defaults to CONTRACT_PRICE when no basis was recorded. Exactly
                // one protection must exist in the position's scope, counting both the market type
                // and its base form (STOP_MARKET also counts STOP). The old order, if any, must no
                // longer be listed.
                if (row == null || position == null || OrderId(order) != orderId || BingXProtocol.Text(order, "symbol") != pending.Symbol || BingXProtocol.Text(order, "status") != row.Status || !MatchesPendingPositionFields(order, pending) || BingXProtocol.OptionalDecimal(order, "executedQty") != row.Filled || BingXProtocol.Text(order, "type") != pending.ProtectionType || BingXProtocol.Text(order, "side") != pending.ProtectionSide || BingXProtocol.Number(BingXProtocol.Decimal(order, "origQty")) != pending.ProtectionQuantity || BingXProtocol.Number(BingXProtocol.Decimal(order, "stopPrice")) != pending.ProtectionPrice || BingXProtocol.Text(order, "workingType") != (string.IsNullOrEmpty(pending.ProtectionBasis) ? "CONTRACT_PRICE" : pending.ProtectionBasis) || !Reduces(row, position) || !StandardVolumeProtection(row) || row.Type != pending.ProtectionType || row.Side != pending.ProtectionSide || BingXProtocol.Number(row.Quantity) != pending.ProtectionQuantity || BingXProtocol.Number(row.Trigger ?? 0m) != pending.ProtectionPrice || row.WorkingType != (string.IsNullOrEmpty(pending.ProtectionBasis) ? "CONTRACT_PRICE" : pending.ProtectionBasis) || Orders.Count(o => o.Symbol == pending.Symbol && SameProtectionScope(o, position) && (o.Type == pending.ProtectionType || o.Type == pending.ProtectionType.Replace("_MARKET", ""))) != 1 || (!string.IsNullOrEmpty(pending.OldOrderId) && Orders.Any(o => o.Id == pending.OldOrderId && o.Symbol == pending.Symbol))) throw new InvalidOperationException("ID does not prove the original protection intent. Pending preserved.");
                // The id is stored only after every check passes. The notice then depends on
                // whether ReconcileProtection cleared Pending.
                pending.OrderId = orderId; SavePending(pending); await ReconcileProtection(); BuildRecoveryReport(); UnknownNotice = Pending == null ? "Exact protection ID verified; resolution recorded. Trading disabled." : "Protection still unconfirmed; no retry sent."; Notice = UnknownNotice;
            });
        }
        internal event Action<Lynx.Trading.LimitOrderPresentation> LimitAccepted;

        public bool Busy { get; private set; }
        public bool Connected { get; private set; }
        public string Notice { get; private set; }
        public decimal Balance { get; private set; }
        public decimal Available { get; private set; }
        public decimal Price { get; private set; }
        public bool Hedge { get; private set; }
        public Lynx.Trading.TradingAccountSnapshot AccountSnapshot { get; private set; }
        public BingXContract Contract { get; private set; }
        public BingXPending Pending { get; private set; }
        public IReadOnlyList<BingXPosition> Positions { get; private set; }
        public IReadOnlyList<BingXOpenOrder> Orders { get; private set; }
        /// <summary>
        /// A pending command counts as exposure even when no position or order is visible.
        /// </summary>
        public bool HasExposure { get { return Pending != null || Positions.Count > 0 || Orders.Count > 0; } }
        /// <summary>
        /// The snapshot must be under 20 s old on both the session stopwatch and the monotonic
        /// clock. A negative monotonic age fails the check instead of passing as fresh.
        /// </summary>
        public bool AccountFresh { get { return Connected && AccountSnapshot != null && !PrivateReconciliationNeeded && clock.ElapsedMilliseconds - accountAt < 20000 && Lynx.Trading.TradingAccountSnapshot.MonotonicSeconds - AccountSnapshot.ObservedAt >= 0 && Lynx.Trading.TradingAccountSnapshot.MonotonicSeconds - AccountSnapshot.ObservedAt < 20; } }
        internal string BatchJournalPath { get { return journalPath + ".batches.jsonl"; } }
        /// <summary>
        /// The mark price comes from Account and stays fresh for 10 s after that read.
        /// </summary>
        public bool QuoteFresh { get { return Price > 0m && clock.ElapsedMilliseconds - quoteAt < 10000; } }
        public string EnvironmentLabel { get { return Demo ? "BingX VST — simulated funds" : "BingX MAINNET — real funds"; } }

        /// <summary>
        /// Credentials are compared after trimming, and the environment must match as well.
        /// </summary>
        internal bool MatchesProfile(BingXCredentialProfile profile)
        {
            return profile != null && profile.Vst == Demo && profile.ApiKey?.Trim() == key && profile.ApiSecret?.Trim() == secret;
        }

        /// <summary>
        /// Builds a one-entry parameter dictionary for calls that take a single query value.
        /// </summary>
        public static Dictionary<string,string> Params(string name,string value)
        {
            return new Dictionary<string,string>{{name,value}};
        }
        /// <summary>
        /// The single REST path. It refuses writes when the server context forbids them or contract
        /// execution owns the account. It serializes requests through transportGate and spaces them
        /// at least 30 ms apart overall and 600 ms (GET) or 1100 ms (write) per endpoint.
        /// Authenticated calls are signed with a server-relative timestamp. Each call has a 10 s
        /// timeout, and the caller's hook runs just before dispatch. The parsed body is returned;
        /// HTTP failures become IOException.
        /// </summary>
        private async Task<System.Xml.Linq.XElement> Request(HttpMethod method,string path,Dictionary<string,string> parameters=null,bool authenticated=true,Action beforeSend=null,bool concurrentAccountRead=false,bool cachedExecution=false)
        {
            if (method != HttpMethod.Get && LicenseClient.Current != null && !LicenseClient.Current.PersonalCommandsAllowed) throw new InvalidOperationException("Server trading context blocks new exchange commands.");
            if (nativeExecutionOwnerActive || contractExecutionAtCreation && method != HttpMethod.Get) throw new InvalidOperationException("Contract execution owns financial REST");
        // Writes other than leverage changes are timed, and the timing includes the wait for the
        // gate.
        bool timingWrite = method != HttpMethod.Get && path != "/openApi/swap/v2/trade/leverage"; var sendTiming = timingWrite ? OrderCommandTrace.MeasureStage("S06") : null;
        try {
            await transportGate.WaitAsync(lifetime.Token);
            var gateHeld = true;
            try {
            // Checked again after acquiring the gate, because ownership may change while the call
            // is queued.
            if (nativeExecutionOwnerActive || contractExecutionAtCreation && method != HttpMethod.Get) throw new InvalidOperationException("Contract execution owns financial REST");
            requestStage = (Demo ? "VST" : "Mainnet") + " " + method.Method + " " + path;
            var endpoint = method.Method + " " + path;
            nextEndpointRequest.TryGetValue(endpoint, out var endpointNext);
            // For example, if a GET to this endpoint ran at 1000 ms, the next one may start at
            // 1600; a call at 1200 waits 400 ms.
            var wait = System.Math.Max(nextRequest, endpointNext) - clock.ElapsedMilliseconds;
            if (wait > 0) await Task.Delay((int)wait, lifetime.Token);
            var query = parameters == null ? new Dictionary<string,string>() : new Dictionary<string,string>(parameters);
            string data;
            if(authenticated)
            {
                // Signing needs an anchor synced within the last 120,000 ms.
                if (serverAnchor <= 0 || clock.ElapsedMilliseconds - lastClockSync > 120000) throw new InvalidOperationException("Refresh BingX server time before trading.");
                // The timestamp projects server time forward on the local stopwatch: anchor
                // 5,000,000, local anchor 10,000 and now 12,500 give 5,002,500.
                query.Add("timestamp",(serverAnchor+clock.ElapsedMilliseconds-localAnchor).ToString(System.Globalization.CultureInfo.InvariantCulture));
                query.Add("recvWindow","5000");
                data=BingXProtocol.SignedQuery(query,secret);
            }
            else
            {
                // With no parameters the string is empty, and no "?" is appended to the URL.
                data=string.Join("&",query.Select(v=>Uri.EscapeDataString(v.Key)+"="+Uri.EscapeDataString(v.Value)));
            }
            using(var request=new HttpRequestMessage(method,Lynx.TradingAdapters.BingX.BingXNativeHttp.VenueOrigin(Demo).ToString().TrimEnd('/')+path+(data.Length==0?"":"?"+data)))
            {
                using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
                {
                    timeout.CancelAfter(10000);
                    if(authenticated) request.Headers.Add("X-BX-APIKEY",key);
                    if ((path == "/openApi/swap/v2/quote/premiumIndex" || path == "/openApi/swap/v2/quote/bookTicker")) request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
                    // Throttle stamps are set before sending, so a failed call still delays the
                    // next one.
                    nextRequest = clock.ElapsedMilliseconds + 30;
                    nextEndpointRequest[endpoint] = clock.ElapsedMilliseconds + (method == HttpMethod.Get ? 600 : 1100);
                    if (timingWrite) PrivateWriteStarted();
                    // The caller's hook runs after all waits, so anything it persists reflects a
                    // request about to be sent; the context check right after it can still stop
                    // the send.
                    using (timingWrite ? OrderCommandTrace.MeasureStage("S04") : null) beforeSend?.Invoke();
                    if (method != HttpMethod.Get && LicenseClient.Current != null && !LicenseClient.Current.PersonalCommandsAllowed) throw new InvalidOperationException("Server trading context changed before exchange dispatch.");
                    // Pending is marked executing after the hook and before sending, and only for
                    // signed writes.
                    if (authenticated && method != HttpMethod.Get) MarkPendingExecuting(cachedExecution);
                    // The dispatched flag is raised before SendAsync, so a later exception is
                    // known to follow a possibly delivered write.
                    var trace = OrderCommandTrace.Capture(); trace?.Invoke((method == HttpMethod.Get ? "http_read_send" : "http_send") + " venue=BINGX method=" + method.Method + " path=" + path); if (authenticated && method != HttpMethod.Get) operationWriteDispatched = true;
                    var send = http.SendAsync(request,timeout.Token);
                    // For account reads flagged as concurrent, the gate is released once the send
                    // has started, letting the next request proceed while this response is
                    // awaited. gateHeld stops the finally block from releasing twice.
                    if (concurrentAccountRead && method == HttpMethod.Get && (path == "/openApi/swap/v3/user/balance" || path == "/openApi/swap/v2/user/positions" || path == "/openApi/swap/v2/trade/openOrders" || path == "/openApi/swap/v1/positionSide/dual"))
                    { gateHeld = false; transportGate.Release(); }
                    using(var response=await send)
                    {
                        // A non-success status does not prove rejection, so the message asks for
                        // the outcome to be checked.
                        if(!response.IsSuccessStatusCode) throw new System.IO.IOException("BingX HTTP "+(int)response.StatusCode+". Request outcome must be checked.");
                        if ((path == "/openApi/swap/v2/quote/premiumIndex" || path == "/openApi/swap/v2/quote/bookTicker") && response.Headers.Age.HasValue && response.Headers.Age.Value.TotalMilliseconds > 2000) throw new System.IO.IOException("BingX mark response is cached and stale.");
                        // For timed writes, stage S07 ends once the HTTP response is classified.
                        var outcome = BingXProtocol.Data(await response.Content.ReadAsStringAsync()); if (timingWrite) OrderCommandTrace.StageEnd("S07", "native_HTTP_response_classified; command outcome recorded separately"); trace?.Invoke("http_response venue=BINGX method=" + method.Method + " path=" + path + " code=0"); return outcome;
                    }
                }
            }
            } catch (HttpRequestException) { throw new System.IO.IOException("Cannot reach BingX. No order retry was sent."); }
            finally { if (gateHeld) transportGate.Release(); }
        } finally { sendTiming?.Dispose(); }
        }
        /// <summary>
        /// Anchors server time for signing. A round trip over 2.5 s is rejected. Otherwise the
        /// anchor is the server time plus half the round trip: start 1000, end 1400 and server time
        /// 9,000,000 give 9,000,200, with localAnchor 1400.
        /// </summary>
        private async Task SyncClock()
        {
            var marketStart = MarketClock.MonotonicMs;
            var start=clock.ElapsedMilliseconds;
            var time=await Request(HttpMethod.Get,"/openApi/swap/v2/server/time",null,false);
            var end=clock.ElapsedMilliseconds;
            if(end-start>2500) throw new System.IO.IOException("BingX clock response is too slow. Try again.");
            serverAnchor=(long)BingXProtocol.Decimal(time,"serverTime")+(end-start)/2;
            localAnchor=end;
            lastClockSync=end;
            MarketClock.Observe((long)BingXProtocol.Decimal(time,"serverTime"),marketStart,MarketClock.MonotonicMs,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
    }
}
