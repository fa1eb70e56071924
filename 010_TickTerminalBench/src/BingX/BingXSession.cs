/*
 * Manages a limit entry that chases the top of the book on a futures venue, and hands account
 * reads to a separate native owner under a lease. A chase is captured from a submit command into
 * one journaled row. Each submit, move or cancel then passes through BeginChaseCommand,
 * PrepareChaseWrite and ValidateChaseWrite just before the write, and CompleteChaseCommand
 * afterwards, with the row's Phase string carrying the state between calls. ObserveChase refreshes
 * fills from the child order, and CompleteObservedChase settles a terminal child against positions
 * and protection. Every state change is saved through SaveManagedChase.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Lynx.ChartData.Canonical;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using Lynx.Trading.Persistence;
using Lynx.TradingAdapters.BingX;
using Lynx.TradingAdapters.Native;
using Lynx.TradingV2;
using UnityEngine;
using JsonElement = System.Xml.Linq.XElement;

namespace TickTerminalBench.BingX
{
    public sealed partial class BingXSession : IDisposable
    {
        /// <summary>
        /// Non-null only while a native account read owner exists; the lease's release callback
        /// clears it, and a second acquisition is refused while it is set.
        /// </summary>
        private NativeAccountReadLease accountReadLease;
        internal bool NativeAccountReadsOwned { get { return accountReadLease != null; } }
        /// <summary>
        /// Creates the lease before any waiting, then waits up to 10 s for Busy to clear and for
        /// the transport gate to be free. It then builds a warm service and an adapter factory that
        /// share one lease, transport, clock and quota limiter. Any failure, including the timeout,
        /// disposes the lease and rethrows.
        /// </summary>
        internal async Task<NativeAccountReadOwner> AcquireNativeAccountReadOwnerAsync(
            long generation,
            HttpClient http,
            IExecutionClock clock,
            NativeQuotaScheduler limiter,
            string quota,
            Func<bool> currentLease,
            Func<bool> entitled,
            Func<bool> recovered,
            CancellationToken token,
            bool retainExclusiveRead = false)
        {
            // Refused when disposed, disconnected or already leased, and while a native execution
            // owner is active unless the caller retains the exclusive read.
            if (disposed || !Connected || accountReadLease != null
                || (nativeExecutionOwnerActive && !retainExclusiveRead))
                throw new InvalidOperationException(
                    "Connected captured account read lease required.");
            var context = new TradingContext(Connection, TradingMode.Real);
            NativeAccountReadLease lease = null;
            // Assigned in two steps so the release lambda can compare against this very lease; an
            // older lease's release therefore never clears a newer one.
            lease = new NativeAccountReadLease(
                context,
                generation,
                () => !disposed && Connected && currentLease != null && currentLease(),
                () => { if (accountReadLease == lease) accountReadLease = null; });
            // Published before the waits below, so NativeAccountReadsOwned is already true while
            // this method is still waiting.
            accountReadLease = lease;
            try
            {
                // The linked source also ends the wait when the caller's token cancels; the 10 s
                // timeout surfaces as OperationCanceledException and reaches the catch below.
                using (var deadline = CancellationTokenSource
                    .CreateLinkedTokenSource(token))
                {
                    // Read ownership starts only after running work releases
                    // the single native transport gate.
                    deadline.CancelAfter(10000);
                    while (Busy)
                        await Task.Delay(20, deadline.Token);
                    // Taken and released at once: the gate serves only as a barrier that waits out
                    // any request holding it, and the read owner never keeps it.
                    await transportGate.WaitAsync(deadline.Token);
                    transportGate.Release();
                    // Rechecked after the waits, since disposal, disconnection or the caller's
                    // currentLease turning false may have happened meanwhile.
                    if (!lease.IsCurrent)
                        throw new OperationCanceledException();
                    // Demo selects the demo host (LYNX_BINGX_API_URL points it elsewhere); this one
                    // transport, carrying key and secret, is shared by the warm service and every
                    // adapter built from this owner.
                    var transport = new BingXNativeHttp(
                        http,
                        BingXNativeHttp.VenueOrigin(Demo),
                        key,
                        secret);
                    // A null entitlement delegate counts as not entitled here, and this currency
                    // check omits the Connected test the lease itself uses.
                    var warm = new BingXWarmService(
                        context,
                        generation,
                        transport,
                        clock,
                        limiter,
                        quota,
                        () => !disposed && currentLease != null && currentLease(),
                        () => entitled != null && entitled(),
                        recovered);
                    // Adapters are built per observer on demand, each over the same lease,
                    // transport and limiter.
                    return new NativeAccountReadOwner(
                        lease,
                        warm,
                        observer =>
                        {
                            // Each adapter reads only while this lease is current and takes its
                            // timestamps from the warm service's verified clock.
                            var adapter = new BingXContractAdapter(context, generation, transport, clock, limiter,
                                () => lease.IsCurrent && warm.VerifiedClock.Ready, () => warm.VerifiedClock.Timestamp,
                                warm.ObservedPositionMode, observer, quota);
                            warm.BindAdapter(adapter);
                            return adapter;
                        });
                }
            }
            catch { lease.Dispose(); throw; }
        }

        internal BingXSession.ManagedChase Chase { get { return managedChase; } }
        public string ChaseNotice
        {
            get
            {
                // A failed journal takes precedence over any row, since trading stays blocked
                // while it is set.
                if (chaseJournalFailed) return "Chase journal invalid; trading blocked.";
                return managedChase != null
                    ? managedChase.Symbol + " | " + managedChase.Phase + " | " + managedChase.Reason
                    : "Chase not started.";
            }
        }
        /// <summary>
        /// Sits beside the main journal, e.g. a journalPath of trades.json gives
        /// trades.json.chases.json.
        /// </summary>
        string ChasePath { get { return journalPath + ".chases.json"; } }
        internal bool ChaseUnresolved
        {
            // Only Completed and Rejected count as resolved; any other phase blocks capturing a
            // new chase.
            get { return managedChase != null && managedChase.Phase != "Completed" && managedChase.Phase != "Rejected"; }
        }
        /// <summary>
        /// Best bid of the last accepted book; with chaseAsk, chaseBookSymbol and chaseBookAt it
        /// forms the book that ChaseBookFresh and ValidateChaseWrite check.
        /// </summary>
        internal decimal ChaseBid { get; private set; }
        readonly HttpClient http;
        readonly bool ownsHttp;
        readonly string key;
        readonly string secret;
        readonly string journalPath;
        FileStream accountLease;
        readonly CancellationTokenSource lifetime;
        readonly SemaphoreSlim transportGate;
        readonly Stopwatch clock;
        /// <summary>
        /// Server time is estimated as serverAnchor plus stopwatch time minus localAnchor, e.g.
        /// anchors 1,000,000 and 500 at 2,500 elapsed give 1,002,000.
        /// </summary>
        long nextRequest, serverAnchor, localAnchor, lastClockSync;
        long accountAt, quoteAt;
        readonly Dictionary<string, long> nextEndpointRequest;
        bool disposed;
        string quoteSymbol;
        string requestStage;
        bool operationCreatedIntent;
        TradingCommandOutcome? reconciledOutcome;
        HashSet<string> recordedIntents;
        readonly bool contractExecutionAtCreation;
        public readonly bool Demo;
        public readonly ConnectionId Connection;
        public bool Armed;
        public readonly VenueClock MarketClock;
        long accountRevision;
        /// <summary>
        /// The one chase this session tracks; a new one can be captured only once this is resolved.
        /// </summary>
        BingXSession.ManagedChase managedChase;
        bool chaseJournalFailed;
        decimal chaseAsk;
        string chaseBookSymbol;
        /// <summary>
        /// Stopwatch millisecond at which the book was current; UseChaseBook backdates it by the
        /// feed's reported age.
        /// </summary>
        long chaseBookAt;
        /// <summary>
        /// Checked on every chase observation, command start and write; a null delegate counts as
        /// not permitted.
        /// </summary>
        public Func<bool> Permission;
        /// <summary>
        /// A null delegate yields a maximum of zero, so any chase with positive notional fails
        /// capture.
        /// </summary>
        public Func<decimal> MaximumNotional;
        /// <summary>
        /// Tried first by ChaseBook; when it returns true and leaves a fresh book for the same
        /// symbol, no request is sent.
        /// </summary>
        internal Func<string, bool> RefreshChaseBookFromFeed;
        internal Action<TradingAccountSnapshot> BatchBeforeSend;
        long closeInputAt, dynamicQuoteMs, markQuoteMs;
        string markSymbol;
        bool operationWriteDispatched;
        bool operationStartedWithPending;
        BingXSession.AccountingJournal accounting;
        Lynx.Trading.AccountCashFlow[] cachedIncome;
        long cachedIncomeFrom, cachedIncomeThrough;
        volatile bool nativeExecutionOwnerActive;
        volatile bool nativeExecutionOwnerReady;
        Func<bool> managedExecutionLease;
        /// <summary>
        /// A random id per session instance, stored on each chase as Run; ValidateChaseWrite lets a
        /// chase from a different Run only cancel.
        /// </summary>
        readonly string dynamicExitRun = "paper-" + Guid.NewGuid().ToString("N");
        readonly List<DynamicExitStrategy> dynamicExits = new List<DynamicExitStrategy>();
        bool dynamicExitJournalFailed;
        EntryPreparationEvidence entryEvidence;
        TradingAccountSnapshot preparedAccount;
        BingXContract preparedContract;
        double entryPreparedAt;
        readonly Dictionary<string, (BingXContract Contract, long Fetched)> entryRules = new Dictionary<string, (BingXContract, long)>();
        string warmEntrySymbol;
        TradingAccountSnapshot warmEntryAccount;
        JsonElement warmEntryLeverage;
        double warmEntryAt;
        readonly Dictionary<string, (decimal Quantity, decimal RiskAmount)> initialEntryRisks = new Dictionary<string, (decimal, decimal)>();
        JsonElement observedMarketEntry;
        TradingAccountSnapshot observedMarketAccount;
        double observedMarketAt;
        readonly List<EntryPreset> entryPresets = new List<EntryPreset>();
        List<AccountExecution> executions = new List<AccountExecution>();
        bool executionsLoaded;
        long exitInputAt;
        readonly Dictionary<string, double> verifiedEntryMarginAt = new Dictionary<string, double>();
        long marketInputAt;
        readonly Dictionary<string, (TradingCommand Command, decimal Price, BingXContract Contract)> marketPlans = new Dictionary<string, (TradingCommand, decimal, BingXContract)>();
        JsonElement lastMarketFillOrder;
        bool marketReconciliationRequested;
        bool unprojectedMarketExposure;
        double marketExposureObservedAt;
        readonly ConcurrentQueue<PrivateFrame> privateFrames = new ConcurrentQueue<PrivateFrame>();
        readonly Dictionary<string, OrderObservation> privateOrders = new Dictionary<string, OrderObservation>();
        BingXNativeSession privateStream;
        long privateFrameReceived, privateSequence, privateWriteFence, privateAttemptAt;
        int privateQueued, privateGap;
        bool privateBaseline, privateConnecting;
        long protectionInputAt;
        bool startupReviewed;
        string resolutionEvidence;
        string resolutionOrderId;

        /// <summary>
        /// A negative closeInputAt means no close input has been captured.
        /// </summary>
        public bool HasCapturedMarketCloseInput { get { return closeInputAt >= 0L; } }

        internal decimal ChaseReference(PositionSide side)
        {
            // A short chase references the ask and a long chase the bid; any other side throws
            // instead of defaulting.
            switch (side)
            {
                case PositionSide.Short: return chaseAsk;
                case PositionSide.Long: return ChaseBid;
            }
            throw new ArgumentException("Explicit Chase side required.");
        }
        bool ChaseBookFresh
        {
            get
            {
                // Fresh means positive and uncrossed, stamped no later than now and at most 2000
                // ms old; chaseBookAt 10,000 stays fresh until the stopwatch passes 12,000.
                return ChaseBid > 0m && chaseAsk > ChaseBid && clock.ElapsedMilliseconds >= chaseBookAt
                    && clock.ElapsedMilliseconds - chaseBookAt <= 2000L;
            }
        }
        /// <summary>
        /// Accepts a feed quote only if positive, uncrossed and at most 1.5 s old, and backdates it
        /// by the age rounded up to whole ms, e.g. 0.3004 s at stopwatch 5,000 stores 4,699. A
        /// rejected quote leaves the previous book in place.
        /// </summary>
        internal bool UseChaseBook(string symbol, decimal bid, decimal ask, double ageSeconds)
        {
            // NaN is tested explicitly because it fails every comparison and would otherwise pass
            // the range checks.
            if (bid <= 0m || ask <= bid || double.IsNaN(ageSeconds) || double.IsInfinity(ageSeconds)
                || ageSeconds < 0d || ageSeconds > 1.5)
                return false;
            ChaseBid = bid; chaseAsk = ask; chaseBookSymbol = symbol;
            chaseBookAt = clock.ElapsedMilliseconds - (long)Math.Ceiling(ageSeconds * 1000d);
            return true;
        }
        /// <summary>
        /// Prefers the feed callback; otherwise reads the REST book ticker and requires one row for
        /// the symbol, received within 2000 ms of sending, with a book time within 2000 ms of
        /// estimated server time. Any failure throws and keeps the previous book.
        /// </summary>
        async Task ChaseBook(string symbol)
        {
            // Symbol and freshness are rechecked because the callback's true alone does not show
            // that the book it left is current for this symbol.
            if ((RefreshChaseBookFromFeed?.Invoke(symbol) ?? false) && chaseBookSymbol == symbol && ChaseBookFresh)
            {
                OrderCommandTrace.Note("chase_book", "source=typed_public_feed");
                return;
            }
            long sent = 0L;
            Dictionary<string, string> query = Params("symbol", symbol);
            query.Add("timestamp", (serverAnchor + clock.ElapsedMilliseconds - localAnchor).ToString(CultureInfo.InvariantCulture));
            JsonElement reply = await Request(HttpMethod.Get, "/openApi/swap/v2/quote/bookTicker", query, false,
                () => { sent = clock.ElapsedMilliseconds; }, false, false);
            // Unwraps an optional book_ticker envelope and accepts either one row or a list;
            // camelCase and snake_case field names are both read below.
            reply = reply.Element("book_ticker") ?? reply;
            IEnumerable<JsonElement> rows;
            if (reply.Element("symbol") == null) rows = BingXProtocol.Rows(reply);
            else rows = new[] { reply };
            JsonElement[] matches = rows.Where(r => BingXProtocol.Text(r, "symbol") == symbol).ToArray();
            // Zero or several matching rows are both rejected, so an ambiguous list never supplies
            // a book.
            if (matches.Length != 1 || clock.ElapsedMilliseconds - sent > 2000L)
                throw new IOException("Chase book missing or too slow.");
            JsonElement book = matches[0];
            decimal bid = BingXProtocol.Decimal(book, book.Element("bidPrice") != null ? "bidPrice" : "bid_price");
            decimal ask = BingXProtocol.Decimal(book, book.Element("askPrice") != null ? "askPrice" : "ask_price");
            long bookTime = (long)BingXProtocol.Decimal(book, "time");
            long serverNow = serverAnchor + clock.ElapsedMilliseconds - localAnchor;
            // Both sides must also show positive size, and the book time may differ from estimated
            // server time by at most 2000 ms in either direction.
            if (bid <= 0m || ask <= bid
                || BingXProtocol.Decimal(book, book.Element("bidQty") != null ? "bidQty" : "bid_qty") <= 0m
                || BingXProtocol.Decimal(book, book.Element("askQty") != null ? "askQty" : "ask_qty") <= 0m
                || Math.Abs(serverNow - bookTime) > 2000L)
                throw new IOException("Chase book stale, crossed or invalid.");
            // Stamped with local receive time rather than the book's own time.
            ChaseBid = bid; chaseAsk = ask; chaseBookSymbol = symbol; chaseBookAt = clock.ElapsedMilliseconds;
        }
        /// <summary>
        /// Under Run, refreshes the row from its child order and saves it without sending any
        /// order; the private stream's copy is preferred over REST. Terminal is reset first, so any
        /// early return leaves it false.
        /// </summary>
        internal Task<BingXOperationResult> ObserveChase(BingXSession.ManagedChase row, bool readBook = true)
        {
            return Run(async () =>
            {
                row.Terminal = false;
                // Returns silently on a mode mismatch, except for a legacy Unknown row read
                // without the book while the account is one-way, which goes on to attribution.
                if (row.Mode != ObservedPositionMode
                    && (row.Mode != TradingPositionMode.Unknown || readBook
                        || ObservedPositionMode != TradingPositionMode.OneWay))
                    return;
                // Only the current row is observed, and only while nothing is pending, the session
                // is armed and permitted, and the journal is sound.
                if (row != managedChase || Pending != null || !Armed || Permission?.Invoke() != true || chaseJournalFailed)
                    return;
                // Resynchronizes the server-time anchors once they are over 60 s old.
                if (clock.ElapsedMilliseconds - lastClockSync > 60000L) await SyncClock();
                DrainPrivateState();
                // Null unless the stream's copy exactly matches an Active row, which sends the
                // read to REST.
                JsonElement child = PrivateChaseChild(row);
                if (child == null)
                {
                    OrderCommandTrace.Note("chase_observe", "source=rest_fallback");
                    JsonElement reply = await Request(HttpMethod.Get, "/openApi/swap/v2/trade/order", new Dictionary<string, string> { { "symbol", row.Symbol }, { "clientOrderId", row.ClientId } }, true);
                    child = reply.Element("order") ?? reply;
                }
                else OrderCommandTrace.Note("chase_observe", "source=private_ws");
                string orderId = OrderId(child), status = BingXProtocol.Text(child, "status");
                if (row.Mode == TradingPositionMode.Unknown)
                {
                    // A journal without a position mode is attributed only to an
                    // unambiguous one-way BOTH-leg buy order; nothing is sent.
                    if (readBook || ObservedPositionMode != TradingPositionMode.OneWay
                        || BingXProtocol.Text(child, "side") != "BUY"
                        || BingXProtocol.Text(child, "positionSide") != "BOTH"
                        || string.IsNullOrEmpty(orderId) || orderId != row.OrderId
                        || BingXProtocol.Text(child, "clientOrderId") != row.ClientId
                        || BingXProtocol.Text(child, "symbol") != row.Symbol
                        || BingXProtocol.Text(child, "type") != "LIMIT"
                        || BingXProtocol.Text(child, "timeInForce") != "GTC"
                        || BingXProtocol.Text(child, "reduceOnly").ToLowerInvariant() != "false"
                        || RequiredNumber(BingXProtocol.Text(child, "origQty")) != RequiredNumber(row.Quantity)
                        || RequiredNumber(BingXProtocol.Text(child, "price")) != RequiredNumber(row.Price))
                        throw new InvalidOperationException(
                            "Legacy Chase cannot be attributed; inspect and cancel original child manually.");
                    row.Mode = TradingPositionMode.OneWay; row.Side = PositionSide.Long; SaveManagedChase();
                }
                decimal filled = RequiredNumber(BingXProtocol.Text(child, "executedQty"));
                // Every sent field must still match the row, the fill may only grow and may not
                // exceed the order size, and the status must be known as working or terminal. In
                // one-way mode reduceOnly must be false. A row without an order id accepts
                // whatever id is reported.
                if (string.IsNullOrEmpty(orderId)
                    || ((!string.IsNullOrEmpty(row.OrderId) && orderId != row.OrderId)
                        || BingXProtocol.Text(child, "clientOrderId") != row.ClientId
                        || BingXProtocol.Text(child, "symbol") != row.Symbol
                        || BingXProtocol.Text(child, "side") != (row.Side == PositionSide.Long ? "BUY" : "SELL")
                        || BingXProtocol.Text(child, "positionSide")
                            != BingXPositionModePolicy.FromHedge(
                                   row.Mode == TradingPositionMode.Hedge)
                                .NativePositionSide(row.Side)
                        || BingXProtocol.Text(child, "type") != "LIMIT"
                        || BingXProtocol.Text(child, "timeInForce") != "GTC"
                        || row.Mode == TradingPositionMode.OneWay
                            && BingXProtocol.Text(child, "reduceOnly").ToLowerInvariant() != "false"
                        || RequiredNumber(BingXProtocol.Text(child, "origQty")) != RequiredNumber(row.Quantity)
                        || RequiredNumber(BingXProtocol.Text(child, "price")) != RequiredNumber(row.Price)
                        || filled < row.Filled || filled > RequiredNumber(row.Quantity)
                        || (!BingXProtocol.IsWorkingOrderStatus(status) && !BingXProtocol.IsTerminalOrderStatus(status))))
                    throw new InvalidOperationException("Original Chase child metadata changed; inspect account.");
                // The reported id is adopted here, which is how a child gets its id when
                // confirmation supplied none.
                row.OrderId = orderId; row.Filled = filled;
                // An average price is required only once something has filled.
                row.Average = filled > 0m ? RequiredNumber(BingXProtocol.Text(child, "avgPrice")) : 0m;
                // A long may not average above its limit nor a short below it; a zero average with
                // a fill is also rejected.
                if (filled > 0m
                    && (row.Average <= 0m
                        || (row.Side == PositionSide.Long ? row.Average > RequiredNumber(row.Price) : row.Average < RequiredNumber(row.Price))))
                    throw new InvalidOperationException("Filled buy LIMIT average exceeds original limit; review execution evidence.");
                // Any status that is not working counts as terminal.
                row.Terminal = !BingXProtocol.IsWorkingOrderStatus(status);
                // The account is reread after a terminal status or any fill, or when stale, so
                // CompleteObservedChase compares against current positions.
                if (row.Terminal || filled > 0m || !AccountFresh) await Account(true, false, false);
                // The book is refreshed only while the child rests unfilled and no stop is
                // requested, since only then can a move follow.
                if (readBook && !row.Terminal && filled == 0m && !row.StopRequested)
                {
                    await EntryRules(row.Symbol);
                    await ChaseBook(row.Symbol);
                }
                row.Reason = row.Terminal ? "Original child terminal; verifying position/protection." : filled > 0m ? "First fill observed; stopping remaining entry." : "Chasing " + (row.Side == PositionSide.Long ? "BID1 LONG." : "ASK1 SHORT.");
                SaveManagedChase();
            }, false, false);
        }
        /// <summary>
        /// Records a new chase from a submit command without sending anything. The ceiling is the
        /// furthest price a move may reach: at or above the command price for a long, at or below
        /// it for a short.
        /// </summary>
        internal BingXSession.ManagedChase CaptureChase(
            TradingCommand command,
            ChaseSettings settings,
            decimal ceiling,
            Func<bool> binding,
            decimal budget = 0m)
        {
            // Requires a resolved prior chase, an idle, armed, recovered session with a fresh
            // account in the command's context, and a matching position mode; hedge mode needs
            // Hedge stated explicitly. Notional uses the worse of ceiling and price, e.g. 2 at 100
            // with ceiling 105 gives 210.
            if (settings == null || !settings.Valid || ChaseUnresolved || chaseJournalFailed || !Armed || Busy
                || Pending != null || !RecoveryReady
                || !command.Intent.Context.Equals(AccountSnapshot.Context)
                || command.Kind != TradingCommandKind.LimitEntry || !AccountFresh
                || (command.ExpectedPositionMode != TradingPositionMode.Unknown
                    && command.ExpectedPositionMode != ObservedPositionMode)
                || (Hedge && command.ExpectedPositionMode != TradingPositionMode.Hedge)
                || (command.Side == PositionSide.Long ? ceiling < command.Price : ceiling > command.Price)
                || command.Quantity * Math.Max(ceiling, command.Price) > (MaximumNotional?.Invoke() ?? 0m)
                || binding == null || !binding())
                throw new InvalidOperationException(
                    "Check a new Chase on the enabled original account; resolve previous Chase first.");
            // A throw here leaves managedChase unchanged, since no row has been created yet.
            EntryExposurePolicy.Validate(AccountSnapshot, command.Intent.Instrument,
                ObservedPositionMode, command.Side);
            decimal displayedRisk = command.Quantity * Math.Max(ceiling, command.Price);
            // A zero budget becomes the displayed risk; any other must lie between that risk and
            // MaximumNotional, e.g. 210 to 500 for a maximum of 500.
            if (budget == 0m) budget = displayedRisk;
            if (budget < displayedRisk || budget > (MaximumNotional?.Invoke() ?? 0m))
                throw new ArgumentException("Invalid captured Chase sizing budget.");
            // Numbers are kept as text and parsed back with RequiredNumber wherever they are
            // compared.
            managedChase = new BingXSession.ManagedChase
            {
                Mode = ObservedPositionMode, Side = command.Side,
                Symbol = command.Intent.Instrument.Symbol,
                ClientId = BingXExecutionAdapter.ClientId(command.Intent), Run = dynamicExitRun,
                Budget = BingXProtocol.Number(budget),
                Quantity = BingXProtocol.Number(command.Quantity),
                Price = BingXProtocol.Number(command.Price), Ceiling = BingXProtocol.Number(ceiling),
                Stop = BingXProtocol.Number(command.StopLoss), Take = BingXProtocol.Number(command.TakeProfit),
                Offset = settings.OffsetPercent, Timeout = settings.TimeoutSeconds,
                BindingCurrent = binding
            };
            try { SaveManagedChase(); }
            catch { managedChase.Phase = "Rejected"; managedChase.Reason = "Chase not sent: initial journal save failed."; throw; }
            return managedChase;
        }
        /// <summary>
        /// Ignored for a row that is no longer current; Review leaves only a cancel allowed by
        /// BeginChaseCommand.
        /// </summary>
        internal void ReviewChase(BingXSession.ManagedChase row, string reason)
        {
            if (row != managedChase) return;
            row.Phase = "Review"; row.Reason = reason; SaveManagedChase();
        }
        /// <summary>
        /// Gate and journal step before a chase write. It saves the previous client id, order id
        /// and price so a failed move can be rolled back, then sets Executing, the only phase that
        /// PrepareChaseWrite, ValidateChaseWrite and ChaseEntryBudget act on.
        /// </summary>
        internal void BeginChaseCommand(BingXSession.ManagedChase row, string action, TradingCommand command)
        {
            // Moves need Active; a submit may also come from Submitting, and a cancel also from
            // Review or Unknown.
            if (row.Mode != ObservedPositionMode || command.Side != row.Side
                || command.ExpectedPositionMode != row.Mode
                || row != managedChase || Pending != null || Busy || !Armed || Permission?.Invoke() != true
                || row.BindingCurrent?.Invoke() != true
                || (row.Phase != "Active" && !(action == "submit" && row.Phase == "Submitting")
                    && !(action == "cancel" && (row.Phase == "Review" || row.Phase == "Unknown"))))
                throw new InvalidOperationException("Original Chase cannot dispatch this command.");
            row.Command = action; row.PreviousClient = row.ClientId; row.PreviousOrder = row.OrderId;
            row.PreviousPrice = row.Price;
            if (action == "move")
            {
                // A move gets a fresh client id and no order id, so ObserveChase adopts the id
                // reported for the new child.
                row.ClientId = BingXExecutionAdapter.ClientId(command.Intent); row.OrderId = null;
                row.Price = BingXProtocol.Number(command.Price);
            }
            // StopRequested stops ObserveChase from refreshing the book for further moves.
            if (action == "cancel") row.StopRequested = true;
            row.Phase = "Executing"; SaveManagedChase();
        }
        /// <summary>
        /// On confirmation the row returns to Active and, except after a cancel, takes the order id
        /// of the latest resolution for its client id and symbol, or null when there is none.
        /// </summary>
        internal void CompleteChaseCommand(BingXSession.ManagedChase row, TradingCommandOutcome outcome)
        {
            if (row != managedChase) return;
            if (outcome == TradingCommandOutcome.Confirmed)
            {
                if (row.Command != "cancel")
                {
                    BingXResolution resolution = Resolutions.LastOrDefault(r => r.ClientId == row.ClientId && r.Symbol == row.Symbol);
                    row.OrderId = resolution != null ? resolution.OrderId : null;
                }
                row.Phase = "Active"; row.Reason = "Command confirmed; verifying original child/fills.";
            }
            else
            {
                // A move that failed for certain, with nothing pending and no resolution for the
                // new client id, restores the previous child so observation continues on it.
                if (outcome == TradingCommandOutcome.Rejected && row.Command == "move"
                    && Pending == null && !Resolutions.Any(r => r.ClientId == row.ClientId && r.Symbol == row.Symbol))
                { row.ClientId = row.PreviousClient; row.OrderId = row.PreviousOrder; row.Price = row.PreviousPrice; }
                // Unknown takes precedence; a submit that failed with nothing pending is Rejected,
                // which resolves the chase, and every other failure needs Review.
                row.Phase = outcome == TradingCommandOutcome.Unknown ? "Unknown"
                    : row.Command == "submit" && Pending == null ? "Rejected" : "Review";
                row.Reason = "Command not confirmed; inspect original child, no retry.";
                // An unknown outcome also disarms the session, which blocks every later chase
                // write until it is rearmed.
                if (outcome == TradingCommandOutcome.Unknown) Armed = false;
            }
            SaveManagedChase();
        }
        /// <summary>
        /// Does nothing unless the row is Executing this same action for this client id. It
        /// refreshes the book, stamps the deadline on a submit, and then validates the write.
        /// </summary>
        async Task PrepareChaseWrite(string action, string symbol, string client, decimal price, decimal quantity)
        {
            ManagedChase row = managedChase;
            if (row == null || row.Phase != "Executing" || row.Command != action || row.ClientId != client) return;
            // The deadline is kept both as wall-clock time and as stopwatch time, e.g. Timeout 30
            // at stopwatch 1,000 gives DeadlineMono 31,000, and the row is saved.
            await ChaseBook(symbol); if (action == "submit") { row.Started = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); row.Deadline = row.Started + (long)(row.Timeout * 1000f); row.DeadlineMono = clock.ElapsedMilliseconds + (long)(row.Timeout * 1000f); SaveManagedChase(); }
            ValidateChaseWrite(action, client, action == "move" ? row.PreviousOrder : null, price, quantity);
        }
        /// <summary>
        /// Throws if anything captured for the chase has changed; it is a no-op for a row that is
        /// not Executing this action.
        /// </summary>
        void ValidateChaseWrite(string action, string client, string orderId, decimal price = 0m, decimal quantity = 0m)
        {
            ManagedChase row = managedChase;
            if (row == null || row.Phase != "Executing" || row.Command != action) return;
            // A cancel needs only the mode, binding, arming, permission, a fresh account and the
            // current order id, even on a row from another Run. A submit or move must also match
            // client, price and quantity, beat the deadline and use a fresh book for the symbol,
            // with a long at or below both ceiling and bid, e.g. bid 99.5 allows 99.5 but not
            // 99.6.
            if (row.Mode != ObservedPositionMode || row.Run != dynamicExitRun && action != "cancel" || row.BindingCurrent?.Invoke() != true || !Armed || Permission?.Invoke() != true || !AccountFresh
                || action == "cancel" && orderId != row.OrderId
                || action != "cancel" && (row.ClientId != client || !ChaseBookFresh || chaseBookSymbol != row.Symbol || price != RequiredNumber(row.Price) || quantity != RequiredNumber(row.Quantity)
                    || (row.Side == PositionSide.Long
                        ? price > RequiredNumber(row.Ceiling) || price > ChaseBid || price >= chaseAsk
                        : price < RequiredNumber(row.Ceiling) || price < chaseAsk || price <= ChaseBid)
                    || clock.ElapsedMilliseconds >= row.DeadlineMono || action == "move" && orderId != row.PreviousOrder))
                throw new InvalidOperationException("Chase binding, deadline, book, child or limits changed before write.");
        }
        /// <summary>
        /// Rebuilds the REST order shape from the private stream's open order so ObserveChase
        /// checks both sources alike. Because executedQty is always 0 here, a fill is observed only
        /// when this returns null and the REST read runs.
        /// </summary>
        JsonElement PrivateChaseChild(ManagedChase row)
        {
            if (row.Phase != "Active" || !PrivateStateReady || string.IsNullOrEmpty(row.OrderId)
                || !privateOrders.TryGetValue(row.OrderId, out OrderObservation observation))
                return null;
            BingXOpenOrder order = observation.Row;
            if (!ExactChaseChild(row, order)) return null;
            return new JsonElement("order",
                new JsonElement("orderId", order.Id),
                new JsonElement("clientOrderId", order.ClientId),
                new JsonElement("symbol", order.Symbol),
                new JsonElement("side", order.Side),
                new JsonElement("positionSide", order.PositionSide),
                new JsonElement("type", order.Type),
                new JsonElement("timeInForce", "GTC"),
                new JsonElement("reduceOnly", order.ReduceOnly?.ToString().ToLowerInvariant()),
                new JsonElement("status", order.Status),
                new JsonElement("origQty", BingXProtocol.Number(order.Quantity)),
                new JsonElement("price", BingXProtocol.Number(order.Price)),
                new JsonElement("executedQty", "0"));
        }
                /// <summary>
                /// Returns the captured budget only for the exact submit in progress, else the
                /// ceiling-based risk, e.g. 2 at 100 with ceiling 105 gives 210; any other order
                /// gets quantity times price, 200.
                /// </summary>
                decimal ChaseEntryBudget(string client, decimal quantity, decimal price)
        {
            ManagedChase row = managedChase;
            if (row == null || row.Phase != "Executing" || row.Command != "submit"
                || row.ClientId != client || RequiredNumber(row.Quantity) != quantity
                || RequiredNumber(row.Price) != price) return quantity * price;
            if (!string.IsNullOrEmpty(row.Budget)) return RequiredNumber(row.Budget);
            return quantity * Math.Max(price, RequiredNumber(row.Ceiling));
        }
        internal Task<BingXOperationResult> ReadChaseBook(string symbol)
            => Run(async () => { await EntryClock(); await EntryRules(symbol); await ChaseBook(symbol); });
        /// <summary>
        /// Settles a terminal chase only against a fresh account with nothing pending; any doubt
        /// moves it to Review, and success marks it Completed and builds a recovery report.
        /// </summary>
        internal bool CompleteObservedChase(BingXSession.ManagedChase row)
        {
            if (row != managedChase || !row.Terminal || Pending != null || !AccountFresh) return false;
            if (row.Mode != ObservedPositionMode)
            {
                ReviewChase(row, "Original Chase mode changed or legacy mode is unknown.");
                return false;
            }
            // An open LIMIT order on the symbol blocks completion; in hedge mode orders on the
            // opposite leg are ignored.
            if (Orders.Any(o => o.Symbol == row.Symbol && o.Type == "LIMIT" && (!Hedge || o.PositionSide != (row.Side == PositionSide.Long ? "SHORT" : "LONG")))) { ReviewChase(row, "Unexpected live entry after terminal child; inspect orders."); return false; }
            AccountPosition[] positions = AccountSnapshot.Positions.Where(p => p.Key.Instrument.Symbol == row.Symbol && (!Hedge || p.Key.Side == row.Side)).ToArray();
            // With a fill there must be exactly one position on the chase side, equal to the
            // observed fill and average and carrying the captured stop and take profit, a missing
            // take profit counting as zero; without a fill there must be none.
            if (row.Filled > 0m && (positions.Length != 1 || positions[0].Key.Side != row.Side || positions[0].Quantity != row.Filled
                || positions[0].EntryPrice != row.Average || positions[0].StopLoss != RequiredNumber(row.Stop) || (positions[0].TakeProfit ?? 0m) != RequiredNumber(row.Take))
                || row.Filled == 0m && positions.Length != 0)
            { ReviewChase(row, "Terminal Chase requires position/SL/TP review; no inferred protection."); return false; }
            row.Phase = "Completed"; row.Reason = row.Filled > 0m ? "Remainder stopped; actual filled position and attached protection verified." : "Entry stopped without a fill."; SaveManagedChase(); BuildRecoveryReport(); return true;
        }
        internal bool ChaseExpired(BingXSession.ManagedChase row)
            => row.DeadlineMono > 0L ? clock.ElapsedMilliseconds >= row.DeadlineMono : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= row.Deadline;
    }
}
