/*
 * Reads and reconciles a BingX perpetual-swap account through one serialized operation gate.
 * Public commands such as Refresh, RefreshAccount and Submit are wrapped in Run. Run refuses
 * overlapping or foreign-owned work, tracks whether an intent was created or dispatched, and turns
 * exceptions into an outcome plus Notice. Quote, MarkQuote and Rules fill the shared Price,
 * MarkPrice and Contract state, checked against a server clock estimated from serverAnchor,
 * localAnchor and the stopwatch. Client intent IDs are appended to a newline-terminated journal so
 * a repeat is refused, and Reconcile resolves a persisted Pending operation read-only, clearing it
 * only on matching venue evidence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;

namespace TickTerminalBench.BingX
{
    public sealed partial class BingXSession : IDisposable
    {
        /// <summary>
        /// Maps one venue order element to BingXOpenOrder. The ID accepts either field spelling via
        /// OrderId. ReduceOnly stays null unless the text parses as a boolean, and the two flag
        /// fields are lower-cased so later comparisons need not care about case.
        /// </summary>
        internal static BingXOpenOrder ParseOpenOrder(XElement x) => new()
        {
            Id = OrderId(x), ClientId = BingXProtocol.Text(x, "clientOrderId"), Symbol = BingXProtocol.Text(x, "symbol"),
            Side = BingXProtocol.Text(x, "side"), Type = BingXProtocol.Text(x, "type"), Status = BingXProtocol.Text(x, "status"),
            Quantity = BingXProtocol.Decimal(x, "origQty"), Price = BingXProtocol.Decimal(x, "price"),
            Filled = BingXProtocol.OptionalDecimal(x, "executedQty"), Trigger = BingXProtocol.OptionalOrderTrigger(x),
            WorkingType = BingXProtocol.Text(x, "workingType"),
            PositionSide = BingXProtocol.Text(x, "positionSide"), PositionId = BingXProtocol.Text(x, "positionId"),
            TimeInForce = BingXProtocol.Text(x, "timeInForce"),
            ReduceOnly = bool.TryParse(BingXProtocol.Text(x, "reduceOnly"), out var reduce) ? reduce : null,
            StopGuaranteed = BingXProtocol.Text(x, "stopGuaranteed").ToLowerInvariant(),
            ClosePosition = BingXProtocol.Text(x, "closePosition").ToLowerInvariant()
        };

        /// <summary>
        /// Translates a position-side string into a scope. Null or empty gives Unknown, BOTH gives
        /// Net, LONG and SHORT give the two legs, and any other text throws FormatException rather
        /// than guessing.
        /// </summary>
        internal static PositionAssociation ParsePositionAssociation(string side, string positionId = null) => side switch
        {
            null or "" => new PositionAssociation(PositionScope.Unknown, positionId),
            "BOTH" => new PositionAssociation(PositionScope.Net, positionId),
            "LONG" => new PositionAssociation(PositionScope.Long, positionId),
            "SHORT" => new PositionAssociation(PositionScope.Short, positionId),
            _ => throw new FormatException("Unknown BingX position association.")
        };

        /// <summary>
        /// Direction comes only from positionSide, which must be LONG or SHORT; anything else,
        /// including BOTH, throws. Quantity is the absolute value of the signed positionAmt, so
        /// -0.5 and 0.5 both give 0.5.
        /// </summary>
        private static BingXPosition ParsePosition(XElement row)
        {
            var signed = BingXProtocol.Decimal(row, "positionAmt");
            var ps = BingXProtocol.Text(row, "positionSide");
            var direction = ps switch { "LONG" => PositionSide.Long, "SHORT" => PositionSide.Short, _ => throw new FormatException("Unknown BingX position side.") };
            return new BingXPosition { Id = BingXProtocol.Text(row, "positionId"), Symbol = BingXProtocol.Text(row, "symbol"), Side = ps, Direction = direction, Quantity = Math.Abs(signed), Entry = BingXProtocol.Decimal(row, "avgPrice"), Pnl = BingXProtocol.Decimal(row, "unrealizedProfit") };
        }

        /// <summary>
        /// Proves the account is flat without writing anything and returns the monotonic time at
        /// which the proof started. Every failure is an InvalidOperationException carrying a code,
        /// so callers never get a partial answer.
        /// </summary>
        internal async Task<double> CapturePersonalFlatReadOnlyAsync()
        {
            // The lease is checked and the clock synced before any private read.
            EnsureAccountLease();
            await SyncClock();
            // Start of the freshness window checked at the end; also the value returned on
            // success.
            var observed = TradingAccountSnapshot.MonotonicSeconds;
            // Resolve every locally submitted order first; never infer the venue truth from an unwound UI.
            foreach (var entry in entryPresets.Where(x => x.Phase == "Review"))
            {
                // Each entry still in the Review phase must be shown, by its own order record, to
                // be cancelled with nothing executed. The order ID is used when known, otherwise
                // the client ID.
                var request = Params("symbol", BingXProtocol.Symbol(entry.Symbol));
                if (!string.IsNullOrEmpty(entry.OrderId)) request.Add("orderId", entry.OrderId);
                else request.Add("clientOrderId", entry.ClientId);
                var response = await Request(HttpMethod.Get, "/openApi/swap/v2/trade/order", request, true);
                // The order may be wrapped in an order element or be the response itself.
                var data = response.Element("order") ?? response;
                var orderId = OrderId(data);
                // This successful read resolves only the requested order; it is never a global
                // absence proof when paginated history is incomplete.
                if (string.IsNullOrWhiteSpace(orderId) || BingXProtocol.Text(data, "symbol") != BingXProtocol.Symbol(entry.Symbol) ||
                    BingXProtocol.Text(data, "clientOrderId") != entry.ClientId || (!string.IsNullOrEmpty(entry.OrderId) && orderId != entry.OrderId) ||
                    BingXProtocol.Text(data, "status") != "CANCELLED" ||
                    !decimal.TryParse(BingXProtocol.Text(data, "executedQty"), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out var accepted) || accepted != 0m)
                    throw new InvalidOperationException("PERSONAL_BINGX_JOURNAL_UNRESOLVED");
            }
            // Positions and open orders are read only after every reviewed entry has resolved.
            var positions = await Request(HttpMethod.Get, "/openApi/swap/v2/user/positions", null, true);
            var openOrders = await Request(HttpMethod.Get, "/openApi/swap/v2/trade/openOrders", null, true);
            var orders = openOrders.Element("orders") ?? openOrders;
            // Both bodies must carry type array. An object or error body would otherwise yield
            // zero rows and pass as flat.
            if (positions.Attribute("type")?.Value != "array" || orders.Attribute("type")?.Value != "array")
                throw new InvalidOperationException("PERSONAL_BINGX_STATE_INCOMPLETE");
            // Any row with nonzero size fails. ParsePosition also throws on an unrecognised side,
            // so a malformed row cannot pass as flat.
            foreach (var row in BingXProtocol.Rows(positions))
                if (ParsePosition(row).Quantity > 0) throw new InvalidOperationException("PERSONAL_POSITION_OPEN");
            // Any working order fails the check, whatever its type.
            if (BingXProtocol.Rows(orders).Any()) throw new InvalidOperationException("PERSONAL_WORKING_ORDER");
            // EnsureAccountLease runs again after the reads, so the lease must still hold when the
            // capture ends.
            EnsureAccountLease();
            // The capture must take between 0 and 5 seconds of monotonic time. Example: observed
            // 100.0 with a final reading of 104.2 passes, while 105.3, or a reading below 100.0,
            // throws.
            if (TradingAccountSnapshot.MonotonicSeconds < observed || TradingAccountSnapshot.MonotonicSeconds - observed > 5d)
                throw new InvalidOperationException("PERSONAL_PRIVATE_STATE_INCOMPLETE_OR_STALE");
            return observed;
        }


        /// <summary>
        /// Returns false without touching the store when native account reads are owned elsewhere,
        /// the lease is invalid, or the lease belongs to another connection.
        /// </summary>
        public async Task<bool> RefreshAccountSnapshot(string symbol, TradingAccountStore store, SessionLease lease)
        {
            if (store == null) throw new ArgumentNullException(nameof(store));
            if (NativeAccountReadsOwned || !lease.IsValid || !lease.Connection.Equals(Connection)) return false;
            // A higher accountRevision is the only sign that RefreshAccount produced new data. An
            // unchanged revision, or a lost connection, invalidates the store's native context
            // instead of publishing old state.
            var before = accountRevision;
            await RefreshAccount();
            if (Connected && accountRevision > before) return store.Publish(lease, AccountSnapshot);
            store.Invalidate(lease, new TradingContext(Connection, TradingMode.Real));
            return false;
        }

        /// <summary>
        /// Prefers the orderID field and falls back to orderId when the first is missing or empty.
        /// </summary>
        public static string OrderId(XElement row)
            => !string.IsNullOrEmpty(BingXProtocol.Text(row, "orderID"))
            ? BingXProtocol.Text(row, "orderID")
            : BingXProtocol.Text(row, "orderId");

        /// <summary>
        /// Reads the last price for symbol and rejects it unless the quote's server time lies
        /// within maxAgeMs of the estimated server time now.
        /// </summary>
        private async Task Quote(string symbol, int maxAgeMs = 15000)
        {
            var data = await Request(HttpMethod.Get, "/openApi/swap/v2/quote/price", Params("symbol", symbol), false);
            if (BingXProtocol.Text(data, "symbol") != symbol) throw new FormatException("BingX quote belongs to another instrument.");
            var price = BingXProtocol.Decimal(data, "price"); var t = (long)BingXProtocol.Decimal(data, "time");
            // serverAnchor + clock.ElapsedMilliseconds - localAnchor is the estimated server time.
            // The absolute difference rejects old and future-dated quotes alike. Example: an
            // estimate of 1,000,000 and a quote time of 985,000 differ by 15,000, which the
            // default limit still accepts; 984,999 throws.
            if (price <= 0 || Math.Abs(serverAnchor + clock.ElapsedMilliseconds - localAnchor - t) > maxAgeMs) throw new IOException("BingX market quote is stale.");
            Price = price;
            quoteSymbol = symbol;
            quoteAt = clock.ElapsedMilliseconds;
            // Translates the quote's server time into local wall-clock milliseconds. Example:
            // local now 5,000, quote time 900 and server estimate 1,000 give 4,900, i.e. 100 ms
            // ago.
            dynamicQuoteMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + t - (serverAnchor + clock.ElapsedMilliseconds - localAnchor);
        }

        internal decimal MarkPrice { get; private set; }
        /// <summary>
        /// True only when a positive mark exists and its local timestamp is neither in the future
        /// nor more than 2000 ms old.
        /// </summary>
        private bool MarkFresh => MarkPrice > 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() >= markQuoteMs &&
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - markQuoteMs <= 2000L;

        /// <summary>
        /// Reads the mark price for symbol and fails unless both the response delay and the mark's
        /// own time are within maxAgeMs.
        /// </summary>
        private async Task MarkQuote(string symbol, int maxAgeMs = 2000)
        {
            var query = Params("symbol", symbol);
            // The request carries the estimated server time as its timestamp.
            query.Add("timestamp", (serverAnchor + clock.ElapsedMilliseconds - localAnchor).ToString(CultureInfo.InvariantCulture));
            long sentAt = 0;
            // The callback passed to Request stores the stopwatch reading in sentAt, which anchors
            // the response-age check below.
            var data = await Request(HttpMethod.Get, "/openApi/swap/v2/quote/premiumIndex", query, false, () => sentAt = clock.ElapsedMilliseconds);
            // The response must bind to the request, not merely to a synchronized clock. This prevents
            // a stale independent mark from arming a new submission anywhere in the process.
            if (clock.ElapsedMilliseconds - sentAt > maxAgeMs)
                throw new IOException("BingX mark response is too slow.");
            // The body may be a single object with a symbol element or a list of rows. Either way
            // exactly one row for the requested symbol must remain, so zero or duplicate matches
            // throw.
            var rows = (data?.Element("symbol") == null ? BingXProtocol.Rows(data) : new[] { data })
                .Where(x => BingXProtocol.Text(x, "symbol") == symbol).ToArray();
            if (rows.Length != 1) throw new FormatException("BingX mark quote belongs to another instrument or is ambiguous.");
            var price = BingXProtocol.Decimal(rows[0], "markPrice");
            // The time field is optional; when it is absent only the response-delay check applies.
            var time = rows[0].Element("time") == null ? (long?)null : (long)BingXProtocol.Decimal(rows[0], "time");
            var serverNow = serverAnchor + clock.ElapsedMilliseconds - localAnchor;
            if (price <= 0 || (time.HasValue && Math.Abs(serverNow - time.Value) > maxAgeMs))
                throw new IOException("BingX mark quote is stale or invalid.");
            MarkPrice = price;
            markSymbol = symbol;
            // A mark time behind the estimate backdates markQuoteMs by that gap, and a time ahead
            // of it is clamped to zero so it never extends freshness. Example: a mark 300 ms older
            // than the estimate sets markQuoteMs to now minus 300, leaving 1700 ms of MarkFresh.
            markQuoteMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() +
                (time.HasValue ? Math.Min(0, time.Value - serverNow) : 0);
        }

        /// <summary>
        /// Fetches the rules for symbol, makes them the current Contract and stamps them in
        /// entryRules with the stopwatch time. An unlisted symbol throws ArgumentException.
        /// </summary>
        private async Task Rules(string symbol)
        {
            var contract = BingXProtocol.Rows(await Request(HttpMethod.Get, "/openApi/swap/v2/quote/contracts", Params("symbol", symbol), false))
                .FirstOrDefault(x => BingXProtocol.Text(x, "symbol") == symbol) ?? throw new ArgumentException("Unknown BingX contract.");
            Contract = BingXContract.Parse(contract);
            // A grouped session can inspect many historical contracts. Keep this cache bounded;
            // current execution rules are always refreshed, never replaced by the cached entry.
            if (entryRules.Count >= 256 && !entryRules.ContainsKey(symbol)) entryRules.Clear();
            entryRules[symbol] = (Contract, clock.ElapsedMilliseconds);
        }

        /// <summary>
        /// Single gate for every command. It refuses work when execution belongs to another owner
        /// or the session is busy or closed, runs action, and turns the result or exception into an
        /// outcome and Notice.
        /// </summary>
        private async Task<BingXOperationResult> Run(Func<Task> action, bool preservePreparationPermission = false, bool allowContractRead = false)
        {
            if (nativeExecutionOwnerActive || (contractExecutionAtCreation && !allowContractRead))
                return NativeOwnershipRejected();
            if (Busy || disposed) return new BingXOperationResult(TradingCommandOutcome.Rejected, disposed ? "BingX session is closed." : "BingX session is busy.");
            // Busy is set before any await and cleared only in finally, so a second call during
            // this one is rejected rather than interleaved.
            Busy = true;
            // Per-operation flags start clean. The action sets them, and the catch and return
            // paths read them to tell an untouched account from a possibly mutated one.
            operationCreatedIntent = false;
            operationWriteDispatched = false;
            operationStartedWithPending = Pending != null;
            reconciledOutcome = null;
            // On success the outcome is computed before finally runs. An explicit
            // reconciledOutcome wins; otherwise no Pending means AcceptedAwaitingReconciliation
            // and a remaining Pending means Pending.
            try { await action(); return new BingXOperationResult(reconciledOutcome ?? (Pending == null ? TradingCommandOutcome.Confirmed : TradingCommandOutcome.Unknown), Notice); }
            catch (OperationCanceledException)
            {
                if (nativeExecutionOwnerActive) return NativeOwnershipRejected();
                // A cancelled request may still have reached the venue, so Connected and Armed are
                // dropped and a refresh is requested instead of a result.
                Connected = false; Armed = false; Notice = "BingX request interrupted. Refresh to verify its outcome.";
            }
            catch (Exception exception)
            {
                if (nativeExecutionOwnerActive) return NativeOwnershipRejected();
                // Venue rejections and I/O or format errors discard cached rules, entry evidence,
                // warm leverage and margin checks, so the next attempt re-reads them.
                if (exception is BingXRejectedException or IOException or FormatException)
                {
                    entryRules.Clear();
                    entryEvidence = null;
                    warmEntryLeverage = null;
                    verifiedEntryMarginAt.Clear();
                }
                // Arming survives only a local validation failure (ArgumentException or
                // InvalidOperationException). The caller must also have asked for it, no intent
                // may have been created, nothing may be pending, the session must still be
                // connected and open, and Permission must still return true.
                var keepPreparationPermission = preservePreparationPermission &&
                    !operationCreatedIntent && Pending == null && Connected && !disposed &&
                    Permission?.Invoke() == true && exception is (ArgumentException or InvalidOperationException);
                if (!keepPreparationPermission) Armed = false;
                if (exception is BingXRejectedException or IOException or FormatException) Connected = false;
                // Venue rejections are prefixed with requestStage, other known exception types
                // pass their message through, and anything else gets a generic refresh prompt.
                Notice = exception is BingXRejectedException ? requestStage + " | " + exception.Message : exception is ArgumentException or InvalidOperationException or IOException or FormatException ? exception.Message : "BingX operation failed. Refresh account state.";
                OrderCommandTrace.Note("operation_failure", "venue=BINGX dispatched=" + operationWriteDispatched + " reason=" + Notice);
            }
            finally
            {
                // Intent and pending cleanup runs only when this session owns execution; otherwise
                // that state is left to the owning side.
                if (!nativeExecutionOwnerActive && !contractExecutionAtCreation)
                {
                    ResolveUndispatchedIntent();
                    MarkPendingUnknown();
                }
                // These resets run on every exit path, including the early returns from the catch
                // blocks.
                protectionInputAt = -1;
                Busy = false;
                // When the session was disposed while this operation ran, the account lease is
                // released here once the operation ends.
                if (disposed) { accountLease?.Dispose(); accountLease = null; }
            }
            // Preserve an explicitly proven post-ACK outcome; only fall back to Pending/Unknown when
            // no authoritative reconciliation outcome could be established.
            if (reconciledOutcome == TradingCommandOutcome.Confirmed) Notice = "Operation confirmed by account reconciliation.";
            // Reached only from the catch paths. Without a reconciled outcome, a created intent
            // means the venue may have been touched (Pending); otherwise nothing was mutated.
            return new BingXOperationResult(reconciledOutcome ??
                    (operationCreatedIntent ? TradingCommandOutcome.Unknown : TradingCommandOutcome.Rejected),
                Notice);
        }

        /// <summary>
        /// Rejection returned whenever execution is owned by the contract session.
        /// </summary>
        private static BingXOperationResult NativeOwnershipRejected()
            => new(TradingCommandOutcome.Rejected, "Trading execution is owned by the contract session.");

        /// <summary>
        /// Refreshes rules, last price and account for the symbol, then reconciles read-only unless
        /// the session is in contract-execution mode. allowContractRead lets it run in that mode.
        /// </summary>
        public Task<BingXOperationResult> Refresh(string symbol) => Run(async () =>
        {
            symbol = BingXProtocol.Symbol(symbol);
            // The server clock is synchronised first, then again at most once per minute of stopwatch time.
            if (serverAnchor <= 0 || clock.ElapsedMilliseconds - lastClockSync > 60000) await SyncClock();
            await EnsurePrivateStateAsync();
            await Rules(symbol); await Quote(symbol);
            await Account(true, false, false);
            if (!contractExecutionAtCreation) await Reconcile();
            // The recovery report is built after reconciliation, so it sees whether Pending was
            // cleared.
            BuildRecoveryReport();
            Notice = Pending == null ? "Connected · account synchronized" : "Outcome unconfirmed — new orders blocked. Refresh status.";
        }, allowContractRead: true);

        /// <summary>
        /// Same sequence as Refresh without rules or quotes, for when only account state is needed.
        /// </summary>
        public Task<BingXOperationResult> RefreshAccount() => Run(async () =>
        {
            if (serverAnchor <= 0 || clock.ElapsedMilliseconds - lastClockSync > 60000) await SyncClock();
            await EnsurePrivateStateAsync(); await Account(true, false, false);
            if (!contractExecutionAtCreation) await Reconcile();
            BuildRecoveryReport();
            Notice = Pending == null ? "Connected · account synchronized" : "Outcome unconfirmed — new orders blocked. Refresh status.";
        }, allowContractRead: true);

        /// <summary>
        /// Loads the journal of used client intent IDs once per session. Later calls return
        /// immediately because recordedIntents is already set.
        /// </summary>
        private void LoadRecordedIntents()
        {
            var path = journalPath + ".intents";
            if (recordedIntents != null) return;
            var records = new HashSet<string>(StringComparer.Ordinal);
            if (File.Exists(path))
            {
                // A journal over 8 MiB is refused rather than read.
                const long maxJournalBytes = 8L * 1024 * 1024;
                if (new FileInfo(path).Length > maxJournalBytes)
                    throw new IOException("BingX intent journal needs maintenance before another write.");
                using (var tail = File.OpenRead(path))
                    if (tail.Length > 0)
                    {
                        // The last byte must be a newline. A file ending mid-record means a write
                        // did not complete, so loading stops for review.
                        tail.Seek(-1, SeekOrigin.End);
                        if (tail.ReadByte() != (byte)'\n')
                            throw new IOException("Incomplete BingX intent journal. Review recovery state.");
                    }
                // Every line must be 1 to 40 lowercase letters, digits or hyphens. A blank or
                // malformed line fails the whole load and leaves recordedIntents unset.
                foreach (var value in File.ReadLines(path))
                {
                    if (!Regex.IsMatch(value, "^[a-z0-9-]{1,40}$"))
                        throw new IOException("Invalid BingX intent journal record.");
                    records.Add(value);
                }
            }
            recordedIntents = records;
        }

        private void RememberIntent(string intent)
        {
            // Validates the ID with the same pattern the loader enforces, so every appended record
            // can be read back.
            if (!Regex.IsMatch(intent ?? "", "^[a-z0-9-]{1,40}$")) throw new ArgumentException("Invalid BingX client intent ID.");
            LoadRecordedIntents();
            var path = journalPath + ".intents";
            // A known ID means the order may already exist at the venue. reconciledOutcome is set
            // to Pending before throwing, so Run reports Pending instead of a clean rejection.
            if (recordedIntents.Contains(intent))
            {
                reconciledOutcome = TradingCommandOutcome.Unknown;
                throw new BingXDuplicateIntentException();
            }
            var entry = Encoding.ASCII.GetBytes(intent + "\n");
            // Append mode with FileShare.Read lets readers open the journal while this write holds
            // it.
            using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                const long maxJournalBytes = 8L * 1024 * 1024;
                // The cap is checked against the length after appending, so this method never
                // grows the file past 8 MiB.
                if (stream.Length + entry.Length > maxJournalBytes)
                    throw new IOException("BingX intent journal needs maintenance before another write.");
                // The ID is marked used in memory before the bytes are written, and Flush(true)
                // asks the OS to push the record to disk.
                recordedIntents.Add(intent);
                stream.Write(entry, 0, entry.Length);
                stream.Flush(true);
            }
        }

        // Unknown post-send outcomes are reconciled read-only. A missing working order is reported
        // as unresolved, not as a confirmed fill, cancellation, or position reduction.
        private async Task Reconcile()
        {
            // The using declaration times the whole method, early returns included.
            using var timing = OrderCommandTrace.MeasureStage("S08");
            if (Pending == null) return;
            // Old evidence is cleared so a return without resolution leaves nothing stale behind.
            resolutionEvidence = null;
            resolutionOrderId = null;
            // Returns without resolving when PendingMatchesObservedMode is false.
            if (!PendingMatchesObservedMode()) return;
            // Each action needs its own anchor. Close needs a position ID, cancel and protection
            // cleanup need an order ID, and submit needs at least an order ID or a client ID.
            if (string.IsNullOrWhiteSpace(Pending.Symbol) ||
                (Pending.Action == "close" && string.IsNullOrWhiteSpace(Pending.PositionId)) ||
                ((Pending.Action == "cancel" || Pending.Action == "protectionCleanup") && string.IsNullOrWhiteSpace(Pending.OrderId)) ||
                (Pending.Action == "submit" && string.IsNullOrWhiteSpace(Pending.OrderId) && string.IsNullOrWhiteSpace(Pending.ClientId)))
            {
                // Keep the original journal; never replace the identity of a pending venue
                // operation or release its client intent.
                UnknownNotice = "Pending identity is incomplete; original journal retained for investigation.";
                return;
            }
            // Leverage, limit-move and protection actions have dedicated reconcilers, and this
            // method returns after whichever one runs.
            if (Pending.Action == "leverage")
            {
                await ReconcileLeverage();
                return;
            }
            if (Pending.Action == "moveLimit")
            {
                await ReconcileLimitMove();
                return;
            }
            if (Pending.Action == "protection")
            {
                await ReconcileProtection();
                return;
            }
            if (Pending.Action == "protectionCleanup")
            {
                await ReconcileProtectionCleanup();
                return;
            }
            if (Pending.Action == "close")
            {
                // For close, the position's absence from Positions is taken as the closure effect.
                // If the position is still listed, Pending stays.
                if (!Positions.Any(x => x.Id == Pending.PositionId && x.Symbol == Pending.Symbol))
                {
                    resolutionEvidence = "Original position absent in complete account snapshot; closure effect observed, execution attribution not inferred.";
                    SavePending(null);
                    reconciledOutcome = TradingCommandOutcome.Confirmed;
                }
                return;
            }
            if (Pending.Action != "submit" && Pending.Action != "cancel")
            {
                UnknownNotice = "Unsupported pending action; manual investigation required. Intent retained.";
                return;
            }
            // TryPrivateSimpleOrder is tried first, and a true result ends reconciliation here.
            if (await TryPrivateSimpleOrder(Pending)) return;
            var query = Params("symbol", Pending.Symbol);
            // The venue order ID is preferred; the client ID is used only while no order ID has
            // been bound.
            if (!string.IsNullOrEmpty(Pending.OrderId)) query.Add("orderId", Pending.OrderId);
            else query.Add("clientOrderId", Pending.ClientId);
            XElement data;
            try { data = await Request(HttpMethod.Get, "/openApi/swap/v2/trade/order", query, true); }
            catch (BingXRejectedException) { return; }
            var order = data.Element("order") ?? data;
            var status = BingXProtocol.Text(order, "status");
            // Each identity check returns without resolving: wrong symbol, missing ID, or an ID
            // that differs from the one queried.
            if (BingXProtocol.Text(order, "symbol") != Pending.Symbol) return;
            if (string.IsNullOrWhiteSpace(OrderId(order))) return;
            if (!string.IsNullOrEmpty(Pending.OrderId) ? OrderId(order) != Pending.OrderId : BingXProtocol.Text(order, "clientOrderId") != Pending.ClientId) return;
            // For entries, a client ID present in the response must also equal the journal's, even
            // when the lookup used the order ID.
            if (!string.IsNullOrEmpty(BingXProtocol.Text(order, "clientOrderId")) && BingXProtocol.Text(order, "clientOrderId") != Pending.ClientId && Pending.Entry) return;
            // In hedge mode the order must also match the pending record through the cancel, entry
            // or exit matcher.
            if (Pending.Mode == TradingPositionMode.Hedge)
            {
                if (!(Pending.Action == "cancel"
                        ? MatchesHedgeCancelOrder(Pending, order)
                        : Pending.Entry
                            ? MatchesHedgeEntryOrder(Pending, order)
                            : MatchesHedgeExitOrder(Pending, order))) return;
            }
            var terminal = BingXProtocol.IsTerminalOrderStatus(status);
            // Cancel resolves only on a terminal status. Submit accepts terminal or working, and
            // any other status leaves Pending in place.
            if (Pending.Action == "cancel" && !terminal) return;
            if (!terminal && !BingXProtocol.IsWorkingOrderStatus(status)) return;
            // An authenticated terminal response is not sufficient evidence of fill, cancellation,
            // or execution mechanism. Market entries with an authenticated FILLED terminal response may
            // try the same-order trade-list read, which is where execution-as-taker evidence lives.
            var executionLookup = Pending.Action == "submit" && Pending.Entry && BingXProtocol.Text(order, "type") == "MARKET" && status == "FILLED";
            // Account is re-read before Pending is cleared. The trade-list read is requested only
            // for filled market entries.
            await Account(true, false, executionLookup);
            RememberMarketEntryObservation(order, Pending);
            resolutionOrderId = OrderId(order);
            resolutionEvidence = Pending.Action + " | original order " + OrderId(order) + " | observed status " + status + ". Terminal state is not proof of cancellation causality; review fills/positions.";
            SavePending(null);
            // REJECTED maps to a rejection before account mutation; every other resolved status is
            // reported as accepted and awaiting reconciliation.
            reconciledOutcome = status == "REJECTED"
                ? TradingCommandOutcome.Rejected
                : TradingCommandOutcome.Confirmed;
        }

        /// <summary>
        /// Works on input.Snapshot() rather than input. Market drafts go to SubmitCachedMarket,
        /// which is not wrapped in Run here; limit drafts and a null input go through Run.
        /// </summary>
        public Task<BingXOperationResult> Submit(BingXOrderDraft input, CancellationToken cancellation = default)
        {
            var draft = input?.Snapshot();
            if (draft != null && !draft.Limit)
                return SubmitCachedMarket(draft, cancellation);
            return Run(() => SubmitDraft(draft, cancellation));
        }

        /// <summary>
        /// Checks an entry acknowledgement against the draft. When they agree, it binds the venue
        /// order ID into Pending and announces a working limit order.
        /// </summary>
        private void PublishEntryAcceptance(BingXOrderDraft draft, XElement data)
        {
            if (!draft.PreparedCommand.HasValue) return;
            var row = data.Element("order") ?? data;
            var orderId = OrderId(row);
            var clientOrderId = BingXProtocol.Text(row, "clientOrderId");
            var symbol = BingXProtocol.Text(row, "symbol");
            var status = BingXProtocol.Text(row, "status");
            // Each field is compared only when the response includes it. An order ID is always
            // required, REJECTED always disqualifies, and any mismatch returns silently without
            // binding. Example: a BUY draft with Hedge set expects positionSide LONG, and without
            // Hedge it expects BOTH.
            if (string.IsNullOrEmpty(orderId) ||
                (!string.IsNullOrEmpty(clientOrderId) && clientOrderId != draft.ClientId) ||
                (!string.IsNullOrEmpty(symbol) && symbol != draft.Symbol) ||
                status == "REJECTED" ||
                (!string.IsNullOrEmpty(BingXProtocol.Text(row, "side")) && BingXProtocol.Text(row, "side") != (draft.Long ? "BUY" : "SELL")) ||
                (!string.IsNullOrEmpty(BingXProtocol.Text(row, "type")) && BingXProtocol.Text(row, "type") != (draft.Limit ? "LIMIT" : "MARKET")) ||
                (!string.IsNullOrEmpty(BingXProtocol.Text(row, "positionSide")) && BingXProtocol.Text(row, "positionSide") != (draft.Hedge ? (draft.Long ? "LONG" : "SHORT") : "BOTH")) ||
                (draft.Limit && !string.IsNullOrEmpty(BingXProtocol.Text(row, "price")) && BingXProtocol.Decimal(row, "price") != draft.Price) ||
                (!string.IsNullOrEmpty(BingXProtocol.Text(row, "origQty")) && BingXProtocol.Decimal(row, "origQty") != draft.Quantity))
                return;
            // Bind the reconciliation plan to the venue ID that may be cancelled later.
            if (Pending?.Action == "submit" && Pending.ClientId == draft.ClientId)
            {
                // Binding the ID means a later Reconcile queries by order ID instead of client ID.
                Pending.OrderId = orderId;
                SavePending(Pending);
            }
            OrderCommandTrace.Note("entry_ack", "venue=BINGX type=" + (draft.Limit ? "LIMIT" : "MARKET") + " native_id_recorded=true");
            // Never publish market execution identity as a resting limit.
            if (!draft.Limit) return;
            var accepted = new LimitOrderPresentation(draft.PreparedCommand.Value.Intent, draft.Price,
                LimitDisplayState.Working, true, draft.ClientId, orderId);
            if (LimitAccepted == null) return;
            // Each subscriber is called separately, so one throwing observer does not stop the
            // others.
            foreach (var subscriber in LimitAccepted.GetInvocationList().Cast<Action<LimitOrderPresentation>>())
            {
                try { subscriber(accepted); }
                catch (Exception) { /* observer failure must not create an account mutation retry */ }
            }
        }
    }
}
