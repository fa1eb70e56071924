/*
 * Keeps the orders and per-symbol positions of one bound real exchange account in memory and
 * journals them to tab-separated files. TryBeginOrder records each submission and blocks repeats,
 * REST results move it through MarkAccepted, MarkRejected or MarkError, and private-stream order,
 * execution and position updates then carry orders and positions forward. Executions are
 * de-duplicated by symbol and execution id and summed into opened and closed quantity, value and
 * fees, which give closed-trade PnL and the average exit price. TryBindAccount must run first to
 * clear state and point the journals at a per-account directory; every change bumps
 * AccountRevision and raises AccountStateChanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class RealOrderStateManager : MonoBehaviour
    {
        /// <summary>
        /// RecountActive treats SubmitPending, Accepted, PartiallyFilled and CancelRequested as
        /// active; HasUnresolvedAccountState also counts Error.
        /// </summary>
        public enum RealOrderStatus
        {
            SubmitPending,
            Accepted,
            Rejected,
            Error,
            CancelRequested,
            Cancelled,
            Filled,
            PartiallyFilled
        }

        /// <summary>
        /// One record per order, found by client link id or exchange order id and changed in place
        /// by every update; the NonSerialized members hold runtime fill sums and trace handles.
        /// </summary>
        public sealed class RealOrderState
        {
            public string OrderLinkId;
            public string ExchangeOrderId;
            public string Symbol;
            public string Side;
            public string OrderType;
            public bool ReduceOnly;
            public bool CloseOnTrigger;
            public string StopOrderType;
            public float Qty;
            public double EntryNotionalBudget;
            public float AmendQtyCeiling;
            /// <summary>
            /// Set by any execution, or by an order update that maps to PartiallyFilled or Filled;
            /// nothing here clears it.
            /// </summary>
            public bool HasExecution;
            /// <summary>
            /// Sums fills that have a positive quantity and price; with ObservedFillValue it gives
            /// the average fill, e.g. 2 at 100 plus 1 at 103 is 303 / 3 = 101.
            /// </summary>
            [NonSerialized] public double ObservedFillQuantity;
            [NonSerialized] public double ObservedFillValue;
            [NonSerialized] internal Action<string> MarketTrace;
            [NonSerialized] internal ScenarioStageTelemetry MarketProfile;
            /// <summary>
            /// Takes the observation source of the first fill and becomes "MIXED" once a later fill
            /// reports a different source.
            /// </summary>
            [NonSerialized] internal string MarketExecutionSource;
            public float Price;
            public float TakeProfitFraction;
            public float StopLossFraction;
            public float ManualTakeProfit;
            public RealOrderStatus Status;
            public DateTime CreatedAt;
            public DateTime UpdatedAt;
            public string LastMessage;
            /// <summary>
            /// Incremented on every order journal write, so readers can tell whether a record
            /// changed.
            /// </summary>
            public long StateRevision;
            /// <summary>
            /// Keeps the account unresolved; here only an order update reaching Cancelled, Filled
            /// or Rejected clears it.
            /// </summary>
            public bool ConfirmationUnknown;
        }

        /// <summary>
        /// One record per normalized symbol that merges exchange position snapshots with sums built
        /// from executions; the NonSerialized accounting fields exist only at runtime.
        /// </summary>
        [Serializable]
        public sealed class RealPositionState
        {
            public string Symbol;
            public string Side;
            public float Size;
            public float EntryPrice;
            public float MarkPrice;
            public float PositionValue;
            public float TakeProfitPrice;
            public float StopLossPrice;
            public float UnrealizedPnl;
            public bool HasUnrealizedPnl;
            public float CurrentRealizedPnl;
            public bool HasCurrentRealizedPnl;
            /// <summary>
            /// Realized PnL the exchange already reported before this position opened: cumulative
            /// minus current realized, taken when the position opens.
            /// </summary>
            public float RealizedPnlBeforePosition;
            public bool HasRealizedPnlBaseline;
            public bool HasRecoveredNetPnl;
            public float RecoveredNetPnl;
            public float CumulativeRealizedPnl;
            public bool HasCumulativeRealizedPnl;
            public float CumulativeFeeUsd;
            public float LastExecutionPrice;
            public float LastClosedSize;
            /// <summary>
            /// Opening and closing parts of fills: quantity is execQty minus closedSize for opening
            /// and closedSize for closing, and each value is that quantity times the fill price.
            /// </summary>
            public double OpenExecutionQty;
            public double OpenExecutionValue;
            public double CloseExecutionQty;
            public double CloseExecutionValue;
            public double FundingFeeUsd;
            public long EventRevision;
            /// <summary>
            /// PositionTimeMs and PositionSeq come from position snapshots, LastExecutionMs and
            /// LastExecutionSeq from fills; ConfirmedFlat compares the two pairs.
            /// </summary>
            public long PositionTimeMs;
            public long PositionSeq;
            public long LastExecutionMs;
            public long LastExecutionSeq;
            /// <summary>
            /// Executions stamped at or before PreviousCycleEndMs belong to a cycle that was
            /// already reset, and ApplyExecutionUpdate drops them.
            /// </summary>
            public long CycleStartMs;
            public long PreviousCycleEndMs;
            public bool HasPositionSnapshot;
            public bool AccountingPending;
            public bool RecoveryNeedsPosition;
            /// <summary>
            /// Largest size any snapshot reported this cycle; the recovered and closed-price checks
            /// require closes to cover it.
            /// </summary>
            public float PeakSize;
            public long AccountingQueuedUtcMs;
            public float AccountingExpectedEntryPrice;
            public float AccountingExpectedEntryQty;
            [NonSerialized] public long AccountingAttemptMono;
            [NonSerialized] public long AccountingNextAttemptMono;
            [NonSerialized] public int AccountingAttempts;
            [NonSerialized] public string AccountingError;
            [NonSerialized] public bool AccountingRecovering;
            public string EntryOrderKind;
            public string ExitOrderKind;
            public int Leverage;
            public DateTime UpdatedAt;

            /// <summary>
            /// When flat, a recovered net PnL wins. Otherwise it is cumulative realized minus the
            /// opening baseline, e.g. 125.5 - 120 = 5.5, valid only when flat, both figures are
            /// present and the result is finite. pnl is assigned even when false is returned.
            /// </summary>
            public bool TryGetClosedNetPnl(out float pnl)
            {
                if (Size <= 0f && HasRecoveredNetPnl) { pnl = RecoveredNetPnl; return true; }
                pnl = CumulativeRealizedPnl - RealizedPnlBeforePosition;
                return Size <= 0f && HasRealizedPnlBaseline && HasCumulativeRealizedPnl && !float.IsNaN(pnl) && !float.IsInfinity(pnl);
            }

            /// <summary>
            /// Flat only when a snapshot exists, no recovery is pending, size is zero and the
            /// snapshot is at least as new as the latest fill: sequences are compared when both are
            /// positive, otherwise timestamps, e.g. PositionSeq 0 falls back to PositionTimeMs
            /// &gt;= LastExecutionMs.
            /// </summary>
            public bool ConfirmedFlat {
                get
                {
                    return !RecoveryNeedsPosition &&
                        HasPositionSnapshot &&
                        Size <= 0f &&
                        (PositionSeq > 0L && LastExecutionSeq > 0L
                            ? PositionSeq >= LastExecutionSeq
                            : PositionTimeMs >= LastExecutionMs);
                }
            }

            public bool HasExposure
            {
                // A zero-size snapshot still counts as exposure until flatness is confirmed if
                // fills opened more than they closed, e.g. opened 1.0 and closed 0.4 with a fill
                // newer than the snapshot.
                get { return Size > 0f || (!ConfirmedFlat && OpenExecutionQty > CloseExecutionQty + 0.000001d); }
            }

            /// <summary>
            /// Volume-weighted exit price, e.g. 0.5 closed at 100 and 0.5 at 110 gives 105 / 1 =
            /// 105. It is valid only when flat and the closed quantity reaches the larger of opened
            /// quantity and PeakSize, less a relative 1e-6.
            /// </summary>
            public bool TryGetClosedExecutionPrice(out float price)
            {
                price = CloseExecutionQty > 0d ? (float)(CloseExecutionValue / CloseExecutionQty) : 0f;
                return Size <= 0f && price > 0f && CloseExecutionQty > 0d &&
                    CloseExecutionQty >= Math.Max(OpenExecutionQty, (double)PeakSize) * 0.999999d;
            }
        }

        /// <summary>
        /// Measured against Time.unscaledTime, so paused or scaled game time does not change the
        /// window.
        /// </summary>
        private const float DuplicateSubmitWindowSeconds = 0.75f;

        private readonly List<RealOrderStateManager.RealOrderState> orders = new List<RealOrderStateManager.RealOrderState>(256);
        private readonly List<RealOrderStateManager.RealPositionState> positions = new List<RealOrderStateManager.RealPositionState>(64);
        /// <summary>
        /// Keys are "SYMBOL|execId"; executionIdOrder holds the live keys in arrival order so the
        /// oldest can be evicted.
        /// </summary>
        private readonly HashSet<string> executionIds = new HashSet<string>();
        private readonly Queue<string> executionIdOrder = new Queue<string>();
        /// <summary>
        /// Intent key to the unscaledTime of its last accepted submit; only TryBindAccount clears
        /// it.
        /// </summary>
        private readonly Dictionary<string, float> recentIntentTimes = new Dictionary<string, float>(256);

        /// <summary>
        /// Set by Awake, SetJournalDirectory, or the EnsureHeaders fallback when still null.
        /// </summary>
        private string storageDirectory;
        private string ordersPath;
        private string auditPath;
        private string executionsPath;

        /// <summary>
        /// Each header lists the columns in the order their writer joins fields, so a column change
        /// must touch both.
        /// </summary>
        private const string OrdersHeader = "time\torder_link_id\texchange_order_id\tsymbol\tside\torder_type\tqty\tprice\tstatus\tcreated_at\tupdated_at\tmessage\n";
        private const string AuditHeader = "time\tmethod\tpath\torder_link_id\tpayload_sha256\thttp_status\tret_code\tret_msg\tresult\tresponse_trimmed\terror\n";
        private const string ExecutionsHeader = "time\torder_link_id\texchange_order_id\tsymbol\tside\texec_qty\texec_price\texec_fee\tclosed_size\texec_type\texec_id\n";

        /// <summary>
        /// Human-readable text of the last action, overwritten by nearly every public method.
        /// </summary>
        public string Status { get; private set; } = "ORDER STATE IDLE";

        /// <summary>
        /// A symbol with no record takes the snapshot as is. An existing record is kept when it is
        /// the same object or still has exposure; otherwise the snapshot replaces it with
        /// RecoveryNeedsPosition set, which holds ConfirmedFlat false. The snapshot is stored by
        /// reference.
        /// </summary>
        public void RestoreAccountingSnapshot(RealOrderStateManager.RealPositionState snapshot)
        {
            for (int i = 0; i < positions.Count; i++)
                if (positions[i].Symbol == snapshot.Symbol)
                {
                    if (ReferenceEquals(positions[i], snapshot) || positions[i].HasExposure) return;
                    snapshot.RecoveryNeedsPosition = true;
                    positions[i] = snapshot;
                    return;
                }
            positions.Add(snapshot);
        }

        /// <summary>
        /// Rebuilds a closed position's sums from fetched trade rows between from and through,
        /// inclusive. It runs only when the position is confirmed flat and its snapshot time equals
        /// through, and it changes p only after every check passes.
        /// </summary>
        public bool ApplyRecoveredExecutions(RealOrderStateManager.RealPositionState p,
            IEnumerable<PrivateTradeEvent> rows, long from, long through)
        {
            if (!p.ConfirmedFlat || p.PositionTimeMs != through) return false;
            double open = 0, openValue = 0, close = 0, closeValue = 0, fees = 0, funding = 0;
            string entryKind = null, exitKind = null;
            var observedIds = new HashSet<string>();
            foreach (PrivateTradeEvent e in rows)
            {
                long t = PrivateTradeEvent.Time(e.execTime);
                // Skips rows that are not linear, belong to another symbol, fall outside the
                // window, lack an id or repeat an id already seen in this pass.
                if (!e.Linear || e.symbol != p.Symbol || t < from || t > through || string.IsNullOrEmpty(e.execId) || !observedIds.Add(e.execId)) continue;
                // Funding rows add only to the funding total and take no part in the quantity
                // checks.
                if (e.execType == "Funding") { funding += PrivateTradeEvent.Number(e.execFee); continue; }
                if (e.execType != "Trade" && e.execType != "AdlTrade" && e.execType != "BustTrade" && e.execType != "Delivery" && e.execType != "Settle") continue;
                double qty = PrivateTradeEvent.Number(e.execQty), closed = PrivateTradeEvent.Number(e.closedSize), executionPrice = PrivateTradeEvent.Number(e.execPrice); float exchangeClosed;
                // One malformed trade row fails the whole recovery: a non-positive quantity or
                // price, a closed size outside 0..qty, or a Sell row whose closedSize does not
                // parse.
                if (qty <= 0 || executionPrice <= 0 || closed < 0 || closed > qty || (e.side == "Sell" && !PrivateTradeEvent.TryNumber(e.closedSize, out exchangeClosed))) return false;
                open += qty - closed; openValue += (qty - closed) * executionPrice; close += closed; closeValue += closed * executionPrice; fees += PrivateTradeEvent.Number(e.execFee);
                if (qty > closed) entryKind = TradeOrderKinds.Merge(entryKind, e.orderType);
                if (closed > 0) exitKind = TradeOrderKinds.Merge(exitKind, e.orderType);
            }
            const double tolerance = 0.000001d;
            // Opened and closed must match within max(1e-6, 1e-6 × opened); e.g. opened 2.0 allows
            // 2e-6, so closed 1.9999999 passes. Closed must also reach 99.9999% of PeakSize.
            if (close <= 0 || Math.Abs(open - close) > Math.Max(tolerance, open * tolerance) || close < p.PeakSize * 0.999999d) return false;
            if (p.AccountingExpectedEntryQty > 0 && Math.Abs(open - p.AccountingExpectedEntryQty) > Math.Max(tolerance, p.AccountingExpectedEntryQty * tolerance)) return false;
            // Entry price tolerance is max(1e-9, 1e-6 × expected), e.g. 0.05 for an expected price
            // of 50000.
            if (p.AccountingExpectedEntryPrice > 0 && (open <= 0 || Math.Abs(openValue / open - p.AccountingExpectedEntryPrice) > Math.Max(tolerance * 0.001d, p.AccountingExpectedEntryPrice * tolerance))) return false;
            // Replaces the live sums instead of adding to them, so fills already counted live are
            // not counted twice.
            p.OpenExecutionQty = open; p.OpenExecutionValue = openValue; p.CloseExecutionQty = close; p.CloseExecutionValue = closeValue;
            p.CumulativeFeeUsd = (float)fees; p.FundingFeeUsd = funding; p.EntryOrderKind = entryKind; p.ExitOrderKind = exitKind;
            // Registers the recovered ids so a later replay of the same fills is dropped by
            // ApplyExecutionUpdate.
            foreach (string id in observedIds) executionIds.Add(p.Symbol + "|" + id);
            // Reports success only if the rebuilt sums now yield a closed execution price.
            return p.TryGetClosedExecutionPrice(out _);
        }

        public TradingContext? AccountContext { get; private set; }
        /// <summary>
        /// Incremented by TouchAccountState, which order, execution, position and stream-event
        /// handling all call, and listeners of AccountStateChanged are notified on each increment.
        /// </summary>
        internal long AccountRevision { get; private set; }
        internal event Action AccountStateChanged;
        internal void TouchAccountState() { AccountRevision++; AccountStateChanged?.Invoke(); }
        /// <summary>
        /// Null while unbound, so callers never take the default shared directory for an account
        /// journal.
        /// </summary>
        internal string AccountJournalDirectory { get { return AccountContext.HasValue ? storageDirectory : null; } }

        /// <summary>
        /// True while any order may still change or any position still holds size, exposure,
        /// pending recovery or accounting work; TryBindAccount refuses to switch accounts while it
        /// is true.
        /// </summary>
        public bool HasUnresolvedAccountState
        {
            get
            {
                foreach (RealOrderStateManager.RealOrderState o in orders)
                    if (o.ConfirmationUnknown || o.Status == RealOrderStateManager.RealOrderStatus.Error || o.Status == RealOrderStateManager.RealOrderStatus.SubmitPending || o.Status == RealOrderStateManager.RealOrderStatus.Accepted || o.Status == RealOrderStateManager.RealOrderStatus.PartiallyFilled || o.Status == RealOrderStateManager.RealOrderStatus.CancelRequested) return true;
                foreach (RealOrderStateManager.RealPositionState p in positions)
                    if (p.Size != 0 || p.HasExposure || p.AccountingPending || p.AccountingRecovering || p.RecoveryNeedsPosition) return true;
                return false;
            }
        }

        /// <summary>
        /// Throws for an invalid, non-real or other-exchange context. Rebinding an equal context is
        /// a no-op returning true, and switching returns false while state is unresolved, so live
        /// orders are never discarded.
        /// </summary>
        public bool TryBindAccount(TradingContext context, string journalRoot = null)
        {
            if (!context.IsValid || context.Connection.Venue.Exchange != "BYBIT" || context.Mode != TradingMode.Real)
                throw new ArgumentException("A real Bybit account is required.", "context");
            if (AccountContext.HasValue && AccountContext.Value.Equals(context)) return true;
            if (HasUnresolvedAccountState) return false;
            string root = journalRoot ?? Path.Combine(Application.persistentDataPath, "TickTerminalBench", "real_trading", "accounts");
            // The directory name is the lowercase hex SHA-256 of exchange, environment, profile id
            // and mode joined by newlines, giving each account a stable 64-character folder.
            string identity = context.Connection.Venue.Exchange + "\n" + context.Connection.Venue.Environment + "\n" + context.Connection.ProfileId + "\n" + context.Mode;
            string hash; using (SHA256 sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", string.Empty).ToLowerInvariant();
            string accountDirectory = Path.Combine(root, hash);
            Directory.CreateDirectory(accountDirectory);
            // Clears every record, the seen execution ids and the duplicate-submit history before
            // switching, so nothing from the previous account carries over.
            orders.Clear(); positions.Clear(); executionIds.Clear(); executionIdOrder.Clear(); recentIntentTimes.Clear();
            // The journal paths are set before AccountContext, so AccountJournalDirectory never
            // pairs the new context with old paths; TouchAccountState then notifies listeners.
            ActiveOrderCount = 0; SetJournalDirectory(accountDirectory); AccountContext = context; TouchAccountState();
            Status = "ACCOUNT STATE AWAITING EXCHANGE DATA";
            return true;
        }

        /// <summary>
        /// Applies only to Market orders and attaches the current trace and profile once; the
        /// Retain is balanced by the Release in ObserveMarketResult. An unknown link id creates the
        /// record.
        /// </summary>
        internal void ObserveMarketUntilExecution(string clientId)
        {
            var match = FindOrCreateOrder(clientId);
            if (match.MarketProfile != null || match.OrderType != "Market") return;
            match.MarketTrace = OrderCommandTrace.Capture(); match.MarketProfile = OrderCommandTrace.CurrentProfile;
            match.MarketProfile?.Retain("market_client");
        }

        /// <summary>
        /// Runs on every order journal write and finishes the profile once the feedback text starts
        /// with "Open · " (confirmed), or the order is rejected or cancelled; in any other state it
        /// keeps waiting.
        /// </summary>
        private void ObserveMarketResult(RealOrderStateManager.RealOrderState order)
        {
            if (order.MarketProfile == null) return;
            bool confirmed = MarketEntryFeedback.Bybit(order)?.StartsWith("Open · ", StringComparison.Ordinal) == true;
            bool rejected = order.Status == RealOrderStatus.Rejected, cancelled = order.Status == RealOrderStatus.Cancelled;
            if (!confirmed && !rejected && !cancelled) return;
            try
            {
                if (confirmed)
                {
                    order.MarketTrace?.Invoke("market_execution_confirmed venue=BYBIT source=" + (order.MarketExecutionSource ?? "UNSPECIFIED") + " endpoint=exact_full_execution_applied link=" + order.OrderLinkId + " native_id=" + order.ExchangeOrderId);
                    order.MarketProfile.Point("S08", "exact_full_execution_applied; not socket receipt or rendered frame");
                }
                order.MarketProfile.Result(confirmed ? "CONFIRMED" : rejected ? "REJECTED" : "CANCELLED");
            }
            catch { }
            finally { try { order.MarketProfile.Release(); } catch { } order.MarketProfile = null; order.MarketTrace = null; }
        }

        /// <summary>
        /// Returns the live list, so the records seen by callers are the same objects this class
        /// mutates.
        /// </summary>
        public IReadOnlyList<RealOrderStateManager.RealOrderState> Orders
        {
            get { return orders; }
        }

        public IReadOnlyList<RealOrderStateManager.RealPositionState> Positions
        {
            get { return positions; }
        }

        /// <summary>
        /// TryBeginOrder increments it directly and RecountActive recomputes it from statuses after
        /// most other updates.
        /// </summary>
        public int ActiveOrderCount { get; private set; }

        /// <summary>
        /// Sets the three journal paths only; TryBindAccount creates the directory before calling
        /// this.
        /// </summary>
        internal void SetJournalDirectory(string directory)
        {
            storageDirectory = directory;
            ordersPath = Path.Combine(directory, "real_orders.tsv");
            auditPath = Path.Combine(directory, "audit_log.tsv");
            executionsPath = Path.Combine(directory, "real_executions.tsv");
        }

        private void Awake()
        {
            if (AccountContext.HasValue)
            {
                // Account bindings select their own journal before a session starts.
                // Never recreate them with the global directory during component creation.
                EnsureHeaders(); return;
            }
            // Unbound components write to a shared directory under persistentDataPath until an
            // account is bound.
            storageDirectory = Path.Combine(Application.persistentDataPath, "TickTerminalBench", "real_trading");
            ordersPath = Path.Combine(storageDirectory, "real_orders.tsv");
            auditPath = Path.Combine(storageDirectory, "audit_log.tsv");
            executionsPath = Path.Combine(storageDirectory, "real_executions.tsv");
            EnsureHeaders();
        }

        /// <summary>
        /// Builds an intent key from normalized symbol, side, type, quantity and price to eight
        /// decimals, e.g. "BTCUSDT|Buy|Limit|0.01|65000"; a second identical call 0.5 s later is
        /// refused, one at 0.8 s passes.
        /// </summary>
        public bool TryBeginOrder(string symbol, string side, string orderType, float qty, float price, string orderLinkId, out string rejectReason)
        {
            rejectReason = string.Empty;
            string intentKey = BuildIntentKey(symbol, side, orderType, qty, price);
            float now = Time.unscaledTime;

            if (recentIntentTimes.TryGetValue(intentKey, out float lastTime) && now - lastTime < DuplicateSubmitWindowSeconds)
            {
                rejectReason = "duplicate submit blocked";
                Status = rejectReason;
                return false;
            }

            // Only accepted submits reach this line, so the window always runs from the last
            // accepted submit, never from a refused retry.
            recentIntentTimes[intentKey] = now;

            RealOrderState order = new RealOrderState
            {
                OrderLinkId = orderLinkId,
                Symbol = Normalize(symbol),
                Side = side,
                OrderType = orderType,
                Qty = qty,
                Price = price,
                Status = RealOrderStatus.SubmitPending,
                CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.Now,
                LastMessage = "submit pending"
            };

            orders.Add(order);
            ActiveOrderCount++;
            Status = "SUBMIT " + order.Symbol + " " + order.Side; AppendOrderSnapshot(order);
            return true;
        }

        /// <summary>
        /// Moves an order only from SubmitPending or Error, so a late REST reply cannot pull back
        /// an order the stream already advanced. Order id and retMsg are read from the raw response
        /// by regex.
        /// </summary>
        public void MarkAccepted(string orderLinkId, string response)
        {
            RealOrderState order = FindOrCreateOrder(orderLinkId);
            if (order.Status != RealOrderStatus.SubmitPending && order.Status != RealOrderStatus.Error)
                return;
            order.ExchangeOrderId = ExtractStringValue(response, "orderId");
            order.Status = RealOrderStatus.Accepted;
            order.UpdatedAt = DateTime.Now;
            order.LastMessage = ExtractRetMsg(response);
            Status = "ACCEPTED " + order.OrderLinkId;
            RecountActive();
            AppendOrderSnapshot(order);
        }

        /// <summary>
        /// Ignored once Filled or Cancelled; any other status, including active ones, becomes
        /// Rejected.
        /// </summary>
        public void MarkRejected(string orderLinkId, string message)
        {
            RealOrderState order = FindOrCreateOrder(orderLinkId);
            if (order.Status == RealOrderStatus.Filled || order.Status == RealOrderStatus.Cancelled) return;
            order.Status = RealOrderStatus.Rejected;
            order.UpdatedAt = DateTime.Now;
            order.LastMessage = message;
            Status = "REJECTED " + order.OrderLinkId;
            RecountActive();
            AppendOrderSnapshot(order);
        }

        /// <summary>
        /// Ignored after any terminal status. Error is not counted active but still leaves the
        /// account unresolved.
        /// </summary>
        public void MarkError(string orderLinkId, string message)
        {
            RealOrderState order = FindOrCreateOrder(orderLinkId);
            if (order.Status == RealOrderStatus.Filled || order.Status == RealOrderStatus.Cancelled || order.Status == RealOrderStatus.Rejected) return;
            order.Status = RealOrderStatus.Error;
            order.UpdatedAt = DateTime.Now;
            order.LastMessage = message;
            Status = "ERROR " + order.OrderLinkId;
            RecountActive();
            AppendOrderSnapshot(order);
        }

        public void MarkCancelRequested(string symbol, string message)
        {
            // Every previously accepted venue order linked to this operator action becomes
            // volatile again until private cancellation evidence confirms its final status.
            for (int index = 0; index < orders.Count; index++)
            {
                RealOrderState order = orders[index];
                // Symbols are compared normalized, so " btcusdt" and "BTCUSDT" match the same
                // orders.
                if (order.Symbol != Normalize(symbol)) continue;
                if (order.Status == RealOrderStatus.Accepted ||
                    order.Status == RealOrderStatus.PartiallyFilled ||
                    order.Status == RealOrderStatus.SubmitPending ||
                    order.Status == RealOrderStatus.Error)
                {
                    order.Status = RealOrderStatus.CancelRequested;
                    order.UpdatedAt = DateTime.Now;
                    order.LastMessage = message;
                    AppendOrderSnapshot(order);
                }
            }
            // Recounted once after the loop; CancelRequested orders remain active.
            RecountActive();
            Status = "CANCEL REQUEST " + Normalize(symbol);
        }

        public void ApplyOrderUpdate(string orderLinkId, string exchangeOrderId, string symbol, string side, string orderType, float qty, float price, string orderStatus, string message)
        {
            // Matches by link id or exchange order id, so stream updates for orders placed
            // elsewhere still get a record.
            RealOrderState order = FindOrCreateOrder(orderLinkId, exchangeOrderId);
            // Unrecognised or empty statuses map to Accepted, keeping the order active rather than
            // retiring it.
            RealOrderStatus mapped = MapOrderStatus(orderStatus);
            // A late Accepted or PartiallyFilled cannot reopen a terminal order, but one terminal
            // status can still replace another, e.g. Cancelled then Filled.
            if ((order.Status == RealOrderStatus.Filled || order.Status == RealOrderStatus.Cancelled || order.Status == RealOrderStatus.Rejected) &&
                (mapped == RealOrderStatus.Accepted || mapped == RealOrderStatus.PartiallyFilled))
                return;
            // Empty strings and non-positive numbers keep the values already stored, so partial
            // updates never blank a field.
            order.ExchangeOrderId = string.IsNullOrEmpty(exchangeOrderId) ? order.ExchangeOrderId : exchangeOrderId;
            order.Symbol = string.IsNullOrEmpty(symbol) ? order.Symbol : Normalize(symbol);
            order.Side = string.IsNullOrEmpty(side) ? order.Side : side;
            order.OrderType = string.IsNullOrEmpty(orderType) ? order.OrderType : orderType;
            if (mapped == RealOrderStatus.PartiallyFilled || mapped == RealOrderStatus.Filled) order.HasExecution = true;
            order.Qty = qty > 0f ? qty : order.Qty;
            order.Price = price > 0f ? price : order.Price;
            // Once a user or risk action has asked for cancellation, every non-terminal
            // venue update remains a cancellation attempt rather than being painted as
            // an ordinary acceptance without its execution id.
            order.Status = order.Status == RealOrderStatus.CancelRequested &&
                (mapped == RealOrderStatus.Accepted || mapped == RealOrderStatus.PartiallyFilled)
                    ? RealOrderStatus.CancelRequested : mapped;
            // Only an exchange terminal status can retire the unknown-cancel interpretation.
            // Accepted/partial statuses are ordinary lifecycle progress and must never erase
            // a broker-disconnect/unknown-result marker merely because they are non-error states.
            if (order.Status == RealOrderStatus.Cancelled || order.Status == RealOrderStatus.Filled || order.Status == RealOrderStatus.Rejected) order.ConfirmationUnknown = false;
            order.UpdatedAt = DateTime.Now;
            order.LastMessage = string.IsNullOrEmpty(message) ? orderStatus : message;
            Status = "WS ORDER " + order.Status + " " + order.OrderLinkId;
            RecountActive();
            AppendOrderSnapshot(order);
        }

        /// <summary>
        /// The flags only ever turn on, since they are ORed in, and the stop type is replaced only
        /// by a non-empty value.
        /// </summary>
        public void SetOrderProtection(string linkId, string exchangeId, bool reduceOnly, bool closeOnTrigger, string stopType = null)
        {
            RealOrderState order = FindOrCreateOrder(linkId, exchangeId);
            order.ReduceOnly |= reduceOnly;
            order.CloseOnTrigger |= closeOnTrigger;
            if (!string.IsNullOrEmpty(stopType)) order.StopOrderType = stopType;
        }

        /// <summary>
        /// Checks run in a fixed order: drop repeated ids, drop fills from a reset cycle, book
        /// funding, ignore non-trade types, then update position timing, order fill sums,
        /// accounting and both journals.
        /// </summary>
        public void ApplyExecutionUpdate(string orderLinkId, string exchangeOrderId, string symbol, string side, float execQty, float execPrice, float execFee, float closedSize, string execType, string execId, string orderType = null, long eventMs = 0L, long sequence = 0L, string observationSource = "UNSPECIFIED")
        {
            if (!string.IsNullOrEmpty(execId))
            {
                string execKey = Normalize(symbol) + "|" + execId;
                if (!executionIds.Add(execKey)) return; // idempotent against reconnect/replay
                executionIdOrder.Enqueue(execKey);
                // Keeps at most 32768 ids; once the oldest is evicted, a replay of that exact fill
                // would be applied again.
                if (executionIdOrder.Count > 32768) executionIds.Remove(executionIdOrder.Dequeue());
            }
            // A fill stamped at or before the previous cycle's end belongs to history already
            // reset by ResetPositionFees; this lookup also creates the position if missing.
            if (eventMs > 0L && eventMs <= FindOrCreatePosition(Normalize(symbol)).PreviousCycleEndMs) return;
            // Funding changes only the position's funding total and the executions journal; the
            // order record is left untouched.
            if (execType == "Funding")
            {
                FindOrCreatePosition(Normalize(symbol)).FundingFeeUsd += execFee;
                AppendExecutionSnapshot(orderLinkId, exchangeOrderId, symbol, side, execQty, execPrice, execFee, closedSize, execType, execId);
                return;
            }
            if (execType != "Trade" && execType != "AdlTrade" && execType != "BustTrade" &&
                execType != "Delivery" && execType != "Settle")
            { ChartTelemetry.Log("execution_type_ignored", symbol, "type=" + execType); return; }
            RealPositionState position = FindOrCreatePosition(Normalize(symbol));
            if (eventMs > 0L && eventMs <= position.PreviousCycleEndMs) return;
            // Fills without an event time are stamped with the current UTC time.
            long ms = eventMs > 0L ? eventMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            position.EventRevision++;
            // Max keeps the newest time and sequence when fills arrive out of order.
            position.LastExecutionMs = Math.Max(position.LastExecutionMs, ms);
            position.LastExecutionSeq = Math.Max(position.LastExecutionSeq, sequence);
            // The first fill of a cycle opens it.
            if (position.CycleStartMs == 0L) position.CycleStartMs = ms;
            RealOrderState order = FindOrCreateOrder(orderLinkId, exchangeOrderId);
            order.ExchangeOrderId = string.IsNullOrEmpty(exchangeOrderId) ? order.ExchangeOrderId : exchangeOrderId;
            order.Symbol = string.IsNullOrEmpty(symbol) ? order.Symbol : Normalize(symbol);
            order.Side = string.IsNullOrEmpty(side) ? order.Side : side;
            order.UpdatedAt = DateTime.Now;
            order.HasExecution = true;
            if (execQty > 0f && execPrice > 0f)
            {
                order.ObservedFillQuantity += execQty;
                order.ObservedFillValue += execQty * (double)execPrice;
                if (order.MarketExecutionSource == null) order.MarketExecutionSource = observationSource;
                else if (order.MarketExecutionSource != observationSource) order.MarketExecutionSource = "MIXED";
            }
            order.LastMessage = "execution " + execType + " qty=" + execQty.ToString("0.########", CultureInfo.InvariantCulture);
            // Only a SubmitPending order moves here, to PartiallyFilled; the final Filled status
            // comes from order updates.
            if (order.Status == RealOrderStatus.SubmitPending) order.Status = RealOrderStatus.PartiallyFilled;
            Status = "WS EXEC " + order.Symbol + " " + order.Side;
            // The order's stored type is used when the fill does not report one.
            ApplyExecutionAccounting(symbol, execPrice, execFee, closedSize, execQty, string.IsNullOrEmpty(orderType) ? order.OrderType : orderType);
            AppendExecutionSnapshot(orderLinkId, exchangeOrderId, symbol, side, execQty, execPrice, execFee, closedSize, execType, execId);
            AppendOrderSnapshot(order);
        }

        public void ApplyPositionUpdate(string symbol, string side, float size, float entryPrice, float markPrice, float positionValue, float takeProfitPrice, float stopLossPrice, int leverage, float unrealizedPnl, bool hasUnrealizedPnl, float currentRealizedPnl, bool hasCurrentRealizedPnl, float cumulativeRealizedPnl, bool hasCumulativeRealizedPnl, long eventMs = 0L, long sequence = 0L)
        {
            string normalized = Normalize(symbol);
            if (string.IsNullOrEmpty(normalized)) return;
            RealPositionState position = FindOrCreatePosition(normalized);
            // A snapshot older than the stored one, by sequence or by time, is dropped; equal
            // values are accepted.
            if ((sequence > 0L && position.PositionSeq > sequence) ||
                (eventMs > 0L && position.PositionTimeMs > eventMs)) return;
            position.EventRevision++; TouchAccountState();
            position.HasPositionSnapshot = true;
            position.PositionTimeMs = eventMs > 0L ? eventMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            position.PositionSeq = Math.Max(position.PositionSeq, sequence);
            position.PeakSize = Math.Max(position.PeakSize, size);
            // A new cycle starts one second before the snapshot but never at or before the
            // previous end, e.g. previous end 10000 and snapshot 10500 give max(10001, 9500) =
            // 10001.
            if (size > 0) { if (position.CycleStartMs == 0L) position.CycleStartMs = Math.Max(position.PreviousCycleEndMs + 1L, position.PositionTimeMs - 1000L); }
            // The baseline is taken when going from flat to open, or while none exists, e.g.
            // cumulative 120 and current 5 give 115; it counts only if both figures were reported.
            if (size > 0f && (position.Size <= 0f || !position.HasRealizedPnlBaseline))
            {
                position.HasRealizedPnlBaseline = hasCumulativeRealizedPnl && hasCurrentRealizedPnl;
                position.RealizedPnlBeforePosition = cumulativeRealizedPnl - currentRealizedPnl;
            }
            position.Side = side ?? string.Empty;
            // Negative sizes are clamped to zero.
            position.Size = Mathf.Max(0f, size);
            // Non-positive prices and values keep the last known ones, while the protection and
            // PnL fields below are always overwritten, zeros included.
            position.EntryPrice = entryPrice > 0f ? entryPrice : position.EntryPrice;
            position.MarkPrice = markPrice > 0f ? markPrice : position.MarkPrice;
            position.PositionValue = positionValue > 0f ? positionValue : position.PositionValue;
            position.TakeProfitPrice = takeProfitPrice;
            position.StopLossPrice = stopLossPrice;
            position.UnrealizedPnl = unrealizedPnl;
            position.HasUnrealizedPnl = hasUnrealizedPnl;
            position.CurrentRealizedPnl = currentRealizedPnl;
            position.HasCurrentRealizedPnl = hasCurrentRealizedPnl;
            position.CumulativeRealizedPnl = cumulativeRealizedPnl;
            position.HasCumulativeRealizedPnl = hasCumulativeRealizedPnl;
            // A non-positive leverage keeps the stored one, and the result is clamped to 1..100,
            // e.g. 125 becomes 100.
            position.Leverage = Mathf.Clamp(leverage <= 0 ? position.Leverage : leverage, 1, 100);
            position.UpdatedAt = DateTime.Now;
            Status = position.Size > 0f
                ? "WS POSITION " + normalized + " " + position.Side + " " + position.Size.ToString("0.########", CultureInfo.InvariantCulture)
                : "WS POSITION FLAT " + normalized;
        }

        /// <summary>
        /// The payload is embedded as a raw JSON value without escaping, so it must itself be valid
        /// JSON for the line to parse; it goes beside the audit log and into the audit trail.
        /// </summary>
        public void AppendWsEvent(string topic, string payload)
        {
            TouchAccountState(); EnsureHeaders(); TradingJournal.Append(Path.Combine(Path.GetDirectoryName(auditPath), "private_events.jsonl"), "{\"receivedUtc\":\"" + DateTime.UtcNow.ToString("O") + "\",\"payload\":" + payload + "}\n", string.Empty);
            AppendAudit("WS", topic, string.Empty, string.Empty, 0, payload, true, string.Empty);
        }

        /// <summary>
        /// Starts a new accounting cycle: it clears fill sums, fees, funding, order kinds and
        /// expectations, and sets PreviousCycleEndMs to the last snapshot time so older fills are
        /// dropped. Size, PnL snapshot values and the baseline are untouched.
        /// </summary>
        public void ResetPositionFees(string symbol)
        {
            RealPositionState position = FindOrCreatePosition(Normalize(symbol));
            position.CumulativeFeeUsd = 0f;
            position.LastClosedSize = 0f;
            position.LastExecutionPrice = 0f; position.OpenExecutionQty = position.OpenExecutionValue = position.CloseExecutionQty = position.CloseExecutionValue = 0; position.EntryOrderKind = position.ExitOrderKind = null; position.PreviousCycleEndMs = position.PositionTimeMs; position.CycleStartMs = position.LastExecutionMs = position.LastExecutionSeq = 0L; position.PeakSize = 0f; position.AccountingExpectedEntryPrice = position.AccountingExpectedEntryQty = 0f; position.FundingFeeUsd = 0; position.HasRecoveredNetPnl = false; position.AccountingPending = false;
        }

        public void AppendAudit(string method, string path, string orderLinkId, string payload, int httpStatus, string response, bool ok, string error)
        {
            EnsureHeaders(); AppendAuditTo(auditPath, method, path, orderLinkId, payload, httpStatus, response, ok, error);
        }

        /// <summary>
        /// Captures auditPath at call time, so the returned writer keeps writing to that file even
        /// after the account is rebound.
        /// </summary>
        internal Action<string, string, string, string, int, string, bool, string> CaptureAuditWriter() { EnsureHeaders(); string destination = auditPath; return (method, path, id, payload, status, response, ok, error) => AppendAuditTo(destination, method, path, id, payload, status, response, ok, error); }
        private static void AppendAuditTo(string destination, string method, string path, string orderLinkId, string payload, int httpStatus, string response, bool ok, string error)
        {
            string retCode = ExtractNumberValue(response, "retCode"); string retMsg = ExtractRetMsg(response);
            // Stores the payload only as a SHA-256 hash, the response cut to 360 characters, and
            // retCode and retMsg pulled out by regex.
            string line = string.Join("\t", new[]{DateTime.Now.ToString("O", CultureInfo.InvariantCulture),Escape(method),Escape(path),Escape(orderLinkId),Escape(Sha256(payload ?? string.Empty)),httpStatus.ToString(CultureInfo.InvariantCulture),Escape(retCode),Escape(retMsg),ok ? "OK" : "FAIL",Escape(Trim(response)),Escape(error)});
            TradingJournal.Append(destination, line + "\n", AuditHeader);
        }

        /// <summary>
        /// Scans in list order and returns the first record whose link id or exchange id matches.
        /// Unknown ids get a new SubmitPending record with no symbol; it is counted only at the
        /// next RecountActive.
        /// </summary>
        private RealOrderState FindOrCreateOrder(string orderLinkId, string exchangeOrderId = null)
        {
            for (int index = 0; index < orders.Count; index++)
            {
                if (!string.IsNullOrEmpty(orderLinkId) && orders[index].OrderLinkId == orderLinkId) return orders[index];
                if (!string.IsNullOrEmpty(exchangeOrderId) && orders[index].ExchangeOrderId == exchangeOrderId) return orders[index];
            }
            RealOrderState order = new RealOrderState
            {
                OrderLinkId = orderLinkId,
                ExchangeOrderId = exchangeOrderId,
                Status = RealOrderStatus.SubmitPending,
                CreatedAt = DateTime.Now,
                UpdatedAt = DateTime.Now,
                LastMessage = "created from response"
            };
            orders.Add(order);
            return order;
        }

        /// <summary>
        /// Expects a symbol already normalized; new positions start at leverage 1.
        /// </summary>
        private RealPositionState FindOrCreatePosition(string symbol)
        {
            for (int index = 0; index < positions.Count; index++)
                if (positions[index].Symbol == symbol) return positions[index];
            RealPositionState position = new RealPositionState
            {
                Symbol = symbol,
                Leverage = 1,
                UpdatedAt = DateTime.Now
            };
            positions.Add(position);
            return position;
        }

        /// <summary>
        /// Rebuilds the count from scratch, so records made by FindOrCreateOrder are included.
        /// </summary>
        private void RecountActive()
        {
            int count = 0;
            for (int index = 0; index < orders.Count; index++)
            {
                RealOrderStatus status = orders[index].Status;
                if (status == RealOrderStatus.SubmitPending ||
                    status == RealOrderStatus.Accepted ||
                    status == RealOrderStatus.PartiallyFilled ||
                    status == RealOrderStatus.CancelRequested) count++;
            }
            ActiveOrderCount = count;
        }

        /// <summary>
        /// Every order change ends here: finish any market profile, bump the revision, notify
        /// listeners, note the trace, then append a line to the orders journal.
        /// </summary>
        private void AppendOrderSnapshot(RealOrderState order)
        {
            // Runs first so the profile finishes against the status just applied.
            ObserveMarketResult(order);
            order.StateRevision++; TouchAccountState();
            if (OrderCommandTrace.IsActive) OrderCommandTrace.Note("order_state", "link=" + order.OrderLinkId + " orderId=" + order.ExchangeOrderId + " status=" + order.Status + " revision=" + order.StateRevision + " qty=" + order.Qty.ToString(CultureInfo.InvariantCulture) + " price=" + order.Price.ToString(CultureInfo.InvariantCulture));
            EnsureHeaders();
            string line = string.Join("\t", new[]
            {
                DateTime.Now.ToString("O", CultureInfo.InvariantCulture),
                Escape(order.OrderLinkId),
                Escape(order.ExchangeOrderId),
                Escape(order.Symbol),
                Escape(order.Side),
                Escape(order.OrderType),
                order.Qty.ToString("0.########", CultureInfo.InvariantCulture),
                order.Price.ToString("0.########", CultureInfo.InvariantCulture),
                Escape(order.Status.ToString()),
                order.CreatedAt.ToString("O", CultureInfo.InvariantCulture),
                order.UpdatedAt.ToString("O", CultureInfo.InvariantCulture),
                Escape(order.LastMessage)
            });
            TradingJournal.Append(ordersPath, line + "\n", OrdersHeader);
        }

        /// <summary>
        /// Fills in only paths that are still null, so account paths set by SetJournalDirectory are
        /// never replaced by the shared defaults.
        /// </summary>
        private void EnsureHeaders()
        {
            string directory = Path.Combine(Application.persistentDataPath, "TickTerminalBench", "real_trading");
            if (ordersPath == null) ordersPath = Path.Combine(directory, "real_orders.tsv");
            if (executionsPath == null) executionsPath = Path.Combine(directory, "real_executions.tsv");
            if (auditPath == null) auditPath = Path.Combine(directory, "audit_log.tsv");
            _ = TradingJournal.Healthy;
        }

        /// <summary>
        /// Splits each fill into opening and closing parts, e.g. 3 at 100 with closedSize 1 adds 2
        /// opened worth 200 and 1 closed worth 100. Fees are added even when quantity or price is
        /// zero.
        /// </summary>
        private void ApplyExecutionAccounting(string symbol, float execPrice, float execFee, float closedSize, float execQty, string orderType = null)
        {
            string normalized = Normalize(symbol);
            if (string.IsNullOrEmpty(normalized)) return;
            RealPositionState position = FindOrCreatePosition(normalized);
            if (execQty > 0f && execPrice > 0f)
            {
                if (execQty > closedSize) position.EntryOrderKind = TradeOrderKinds.Merge(position.EntryOrderKind, orderType);
                if (closedSize > 0f) position.ExitOrderKind = TradeOrderKinds.Merge(position.ExitOrderKind, orderType);
                position.OpenExecutionQty += Math.Max(0f, execQty - closedSize);
                position.OpenExecutionValue += (double)Math.Max(0f, execQty - closedSize) * execPrice;
                position.CloseExecutionQty += Math.Max(0f, closedSize);
                position.CloseExecutionValue += (double)Math.Max(0f, closedSize) * execPrice;
            }
            position.CumulativeFeeUsd += execFee;
            if (execPrice > 0f) position.LastExecutionPrice = execPrice;
            if (closedSize > 0f) position.LastClosedSize = closedSize;
            position.UpdatedAt = DateTime.Now;
        }

        private void AppendExecutionSnapshot(string orderLinkId, string exchangeOrderId, string symbol, string side, float execQty, float execPrice, float execFee, float closedSize, string execType, string execId)
        {
            TouchAccountState(); EnsureHeaders();
            string line = string.Join("\t", new[]
            {
                DateTime.Now.ToString("O", CultureInfo.InvariantCulture),
                Escape(orderLinkId),
                Escape(exchangeOrderId),
                Escape(Normalize(symbol)),
                Escape(side),
                execQty.ToString("0.########", CultureInfo.InvariantCulture),
                execPrice.ToString("0.########", CultureInfo.InvariantCulture),
                execFee.ToString("0.########", CultureInfo.InvariantCulture),
                closedSize.ToString("0.########", CultureInfo.InvariantCulture),
                Escape(execType),
                Escape(execId)
            });
            TradingJournal.Append(executionsPath, line + "\n", ExecutionsHeader);
        }

        /// <summary>
        /// Exchange order statuses folded onto the local enum; any value not listed, empty
        /// included, becomes Accepted.
        /// </summary>
        private static RealOrderStatus MapOrderStatus(string orderStatus)
        {
            switch ((orderStatus ?? string.Empty).Trim())
            {
                case "New":
                case "Created":
                case "Untriggered": return RealOrderStatus.Accepted;
                case "PartiallyFilled": return RealOrderStatus.PartiallyFilled;
                case "Filled": return RealOrderStatus.Filled;
                case "Cancelled":
                case "PartiallyFilledCanceled":
                case "Deactivated": return RealOrderStatus.Cancelled;
                case "Rejected": return RealOrderStatus.Rejected;
                default: return RealOrderStatus.Accepted;
            }
        }

        private static string BuildIntentKey(string symbol, string side, string orderType, float qty, float price)
        {
            return Normalize(symbol) + "|" + side + "|" + orderType + "|" + qty.ToString("0.########", CultureInfo.InvariantCulture) + "|" + price.ToString("0.########", CultureInfo.InvariantCulture);
        }

        private static string ExtractRetMsg(string response)
        {
            string ret = ExtractStringValue(response, "retMsg");
            return string.IsNullOrEmpty(ret) ? string.Empty : ret;
        }

        /// <summary>
        /// Matches the first "key": "value" pair whose value holds no quotes and returns an empty
        /// string when absent.
        /// </summary>
        private static string ExtractStringValue(string json, string key)
        {
            Match match = Regex.Match(json ?? string.Empty, "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*\\\"(?<v>[^\\\"]*)\\\"");
            return match.Success ? match.Groups["v"].Value : string.Empty;
        }

        /// <summary>
        /// Matches only an integer, optionally negative, e.g. "retCode":0 gives "0"; missing or
        /// non-integer values give an empty string.
        /// </summary>
        private static string ExtractNumberValue(string json, string key)
        {
            Match match = Regex.Match(json ?? string.Empty, "\\\"" + Regex.Escape(key) + "\\\"\\s*:\\s*(?<v>-?\\d+)");
            return match.Success ? match.Groups["v"].Value : string.Empty;
        }

        /// <summary>
        /// Lowercase hex, always 64 characters; an empty payload is still hashed.
        /// </summary>
        private static string Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder builder = new StringBuilder(bytes.Length * 2);
                for (int index = 0; index < bytes.Length; index++) builder.Append(bytes[index].ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }

        /// <summary>
        /// At most 360 characters plus "...", so a stored response is never longer than 363.
        /// </summary>
        private static string Trim(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length > 360 ? value.Substring(0, 360) + "..." : value;
        }

        /// <summary>
        /// Backslashes are escaped first so the escapes added after them are not doubled; this
        /// keeps each record on one line with tab columns intact, e.g. a tab becomes backslash-t.
        /// </summary>
        private static string Escape(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("\t", "\\t")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
        }

        /// <summary>
        /// Trims and upper-cases, e.g. " btcusdt " becomes "BTCUSDT"; null becomes an empty string.
        /// </summary>
        private static string Normalize(string value)
        {
            return (value ?? string.Empty).Trim().ToUpperInvariant();
        }
    }
}
