/*
 * The session's construction and its small journals: the pending-operation journal (one JSON file
 * at journalPath), the append-only resolution lines, the chase and dynamic-exit files, the
 * accounting journal and the account lease. It also builds the startup-recovery report and gives
 * the execution adapter and the sizing screen their entry points into the operation classes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.TradingAdapters.BingX;
using Lynx.TradingAdapters.Native;
using UnityEngine;

namespace TickTerminalBench.BingX
{
    public sealed partial class BingXSession : IDisposable
    {
        /// <summary>
        /// One session per credential and environment. Its journals live in journalDirectory under
        /// the key's fingerprint; a null transport gives the session its own HttpClient.
        /// </summary>
        public BingXSession(string apiKey, string apiSecret, bool demo, string journalDirectory, HttpClient transport)
        {
            key = (apiKey ?? "").Trim(); secret = (apiSecret ?? "").Trim();
            if (key.Length == 0 || secret.Length == 0) throw new ArgumentException("BingX API key and secret are required.");
            if (string.IsNullOrEmpty(journalDirectory)) throw new ArgumentException("BingX journal directory is required.");
            Demo = demo;
            var fingerprint = BingXProtocol.Fingerprint(key, demo);
            var venue = new VenueKey("BINGX", demo ? ExchangeEnvironment.Testnet : ExchangeEnvironment.Mainnet);
            Connection = new ConnectionId(venue, fingerprint);
            MarketClock = new VenueClock(venue);
            Directory.CreateDirectory(journalDirectory);
            journalPath = Path.Combine(journalDirectory, fingerprint + ".json");
            http = transport ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            ownsHttp = transport == null;
            lifetime = new CancellationTokenSource();
            transportGate = new SemaphoreSlim(1, 1);
            clock = Stopwatch.StartNew();
            nextEndpointRequest = new Dictionary<string, long>();
            contractExecutionAtCreation = TerminalExchangeSessions.ContractExecutionOptIn;
            Positions = Array.Empty<BingXPosition>();
            Orders = Array.Empty<BingXOpenOrder>();
            ClosedPositions = Array.Empty<ClosedAccountPosition>();
            UnattributedFunding = Array.Empty<AccountCashFlow>();
            Recovery = new BingXRecoveryReport(new TradingContext(Connection, TradingMode.Real), 0L, true, false, new[] { "Account not read yet." });
            if (File.Exists(journalPath))
            {
                var restored = JsonUtility.FromJson<BingXPending>(File.ReadAllText(journalPath));
                if (restored == null || !ValidPendingIdentity(restored)) throw new IOException("Invalid BingX pending journal.");
                Pending = restored;
            }
            LoadResolutions();
            LoadManagedChase();
            LoadDynamicExitJournal();
        }

        /// <summary>
        /// Journals the operation in flight before its write, or, given null, clears it. Clearing a
        /// row that carries resolution evidence appends that resolution first.
        /// </summary>
        void SavePending(BingXPending pending)
        {
            if (pending == null)
            {
                if (Pending != null && resolutionEvidence != null) CommitResolution();
                if (File.Exists(journalPath)) File.Delete(journalPath);
                Pending = null; resolutionEvidence = null; resolutionOrderId = null;
                return;
            }
            WriteJournalFile(journalPath, Encoding.UTF8.GetBytes(JsonUtility.ToJson(pending)));
            Pending = pending;
        }

        /// <summary>
        /// A version-2 pending row in the observed position mode, prepared and not yet sent.
        /// </summary>
        BingXPending NewPending(string action, string symbol, PositionSide direction, string intentId, string orderId = null, string positionId = null, int leverage = 0)
        {
            return new BingXPending
            {
                Version = 2, Connection = Connection.ToString(), Account = Connection.ProfileId, Mode = ObservedPositionMode,
                Direction = direction, Phase = OperationJournalPhase.Prepared, Action = action, Symbol = symbol,
                ClientId = intentId, IntentId = intentId, OrderId = orderId, PositionId = positionId, Leverage = leverage,
                Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
        }

        /// <summary>
        /// Appends the resolution of Pending, with resolutionEvidence and resolutionOrderId, as one
        /// JSON line and reloads the list.
        /// </summary>
        void CommitResolution()
        {
            if (Pending == null) throw new InvalidOperationException("No pending BingX operation to resolve.");
            bool versioned = Pending.Version == 2;
            var row = new BingXResolution
            {
                Version = versioned ? 2 : 0, Mode = versioned ? Pending.Mode : default(TradingPositionMode),
                Direction = versioned ? Pending.Direction : PositionSide.Unknown,
                Phase = versioned ? OperationJournalPhase.Resolved : OperationJournalPhase.Prepared,
                Action = Pending.Action, Symbol = Pending.Symbol, ClientId = Pending.ClientId,
                OrderId = resolutionOrderId ?? Pending.OrderId, Evidence = resolutionEvidence ?? "", Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            using (var file = new FileStream(journalPath + ".resolutions", FileMode.Append, FileAccess.Write, FileShare.None))
            {
                var line = Encoding.UTF8.GetBytes(JsonUtility.ToJson(row) + "\n");
                file.Write(line, 0, line.Length); file.Flush(true);
            }
            resolutionEvidence = null; resolutionOrderId = null;
            LoadResolutions();
        }

        /// <summary>
        /// Writes a temporary file, flushes it, then swaps it in, so readers see either the old or
        /// the new complete file.
        /// </summary>
        static void WriteJournalFile(string path, byte[] bytes)
        {
            var temporary = path + ".tmp";
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }

        void SaveManagedChase()
        {
            try { WriteJournalFile(ChasePath, Encoding.UTF8.GetBytes(JsonUtility.ToJson(new ChaseStore { Account = Connection.ProfileId, Demo = Demo, Entry = managedChase }))); }
            catch (Exception) { chaseJournalFailed = true; throw; }
        }

        /// <summary>
        /// A chase file of another account, environment or version, or one that cannot be read,
        /// blocks trading instead of being ignored.
        /// </summary>
        void LoadManagedChase()
        {
            if (!File.Exists(ChasePath)) return;
            try
            {
                var store = JsonUtility.FromJson<ChaseStore>(File.ReadAllText(ChasePath));
                if (store == null || store.Version != 2 || store.Account != Connection.ProfileId || store.Demo != Demo) throw new FormatException("Chase journal scope mismatch.");
                managedChase = store.Entry != null && !string.IsNullOrEmpty(store.Entry.Symbol) ? store.Entry : null;
            }
            catch (Exception) { chaseJournalFailed = true; }
        }

        /// <summary>
        /// Saves every dynamic exit with its settings and price bases, and the entry presets still
        /// waiting for their fill.
        /// </summary>
        void SaveDynamicExits()
        {
            var store = new DynamicExitStore { Account = Connection.ProfileId, Demo = Demo, Entries = entryPresets.ToList() };
            store.Items.AddRange(savedDynamicExits);
            foreach (var s in dynamicExits)
                store.Items.Add(new DynamicExitRow
                {
                    Symbol = s.Position.Instrument.Symbol, PositionId = s.ExchangeId, Quantity = BingXProtocol.Number(s.Quantity),
                    Entry = BingXProtocol.Number(s.Entry), Stop = BingXProtocol.Number(s.ExpectedStop), Take = BingXProtocol.Number(s.ExpectedTake),
                    InitialTake = BingXProtocol.Number(s.InitialTake), Best = BingXProtocol.Number(s.Best), Run = s.RunId,
                    StopBasis = s.StopBasis, TakeBasis = s.TakeBasis, Mode = s.PositionMode, Side = s.Position.Side, Started = s.StartedMs,
                    Phase = s.Phase, Trailing = s.Settings.Trailing, Decay = s.Settings.Decay, Activation = s.Settings.ActivationPercent,
                    Distance = s.Settings.DistancePercent, Delay = s.Settings.DelaySeconds, Target = s.Settings.TargetPercent, Duration = s.Settings.DurationSeconds
                });
            try { WriteJournalFile(DynamicExitPath, Encoding.UTF8.GetBytes(JsonUtility.ToJson(store))); }
            catch (Exception) { dynamicExitJournalFailed = true; throw; }
        }

        /// <summary>
        /// Restores the waiting entry presets and keeps the saved exit rows until the account shows
        /// their positions (RestoreSavedDynamicExits).
        /// </summary>
        void LoadDynamicExitJournal()
        {
            if (!File.Exists(DynamicExitPath)) return;
            try
            {
                var store = JsonUtility.FromJson<DynamicExitStore>(File.ReadAllText(DynamicExitPath));
                if (store == null || store.Version != 2 || store.Account != Connection.ProfileId || store.Demo != Demo) throw new FormatException("Dynamic exit journal scope mismatch.");
                entryPresets.AddRange(store.Entries ?? new List<EntryPreset>());
                savedDynamicExits.AddRange(store.Items ?? new List<DynamicExitRow>());
            }
            catch (Exception) { dynamicExitJournalFailed = true; }
        }
        readonly List<DynamicExitRow> savedDynamicExits = new List<DynamicExitRow>();

        /// <summary>
        /// Saved exit rows come back as recovered strategies, which wait in ReviewRequired, once
        /// the account shows their exact position; the others stay listed for review.
        /// </summary>
        void RestoreSavedDynamicExits()
        {
            if (AccountSnapshot == null) return;
            foreach (var row in savedDynamicExits.ToArray())
            {
                var position = AccountSnapshot.Positions.SingleOrDefault(p => p.ExchangeId == row.PositionId && p.Key.Instrument.Symbol == row.Symbol && p.Key.Side == row.Side);
                if (position == null || dynamicExits.Any(s => s.Position.Equals(position.Key))) continue;
                try
                {
                    dynamicExits.Add(new DynamicExitStrategy(position, new DynamicExitSettings(row.Trailing, row.Activation, row.Distance, row.Decay, row.Delay, row.Target, row.Duration),
                        row.Started, row.Run, true, string.IsNullOrEmpty(row.Best) ? (decimal?)null : RequiredNumber(row.Best),
                        string.IsNullOrEmpty(row.InitialTake) ? (decimal?)null : RequiredNumber(row.InitialTake), row.StopBasis, row.TakeBasis, row.Mode));
                    savedDynamicExits.Remove(row);
                }
                catch (ArgumentException) { }
            }
        }

        AccountingJournal LoadAccounting()
        {
            if (accounting != null) return accounting;
            var path = journalPath + ".accounting";
            if (!File.Exists(path)) return new AccountingJournal { Account = Connection.ProfileId };
            var data = JsonUtility.FromJson<AccountingJournal>(File.ReadAllText(path));
            if (data == null || data.Version != 1 || data.Account != Connection.ProfileId) throw new FormatException("Accounting journal scope mismatch.");
            return accounting = data;
        }

        /// <summary>
        /// Holds an exclusive lock file beside the journal for the session's life, so a second
        /// terminal cannot drive the same account from the same journals.
        /// </summary>
        void EnsureAccountLease()
        {
            if (disposed) throw new ObjectDisposedException(nameof(BingXSession));
            if (accountLease != null) return;
            try { accountLease = new FileStream(journalPath + ".lease", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new InvalidOperationException("BingX account is in use by another terminal session."); }
        }

        bool recoveryReviewed;

        /// <summary>
        /// Lists what the restored account holds. A pending operation, an unreadable journal or a
        /// strategy in an unknown transition blocks; anything open on it must be reviewed once.
        /// </summary>
        void BuildRecoveryReport()
        {
            RestoreSavedDynamicExits();
            var items = new List<string>();
            if (Pending != null) items.Add("PENDING " + Pending.Action + " " + Pending.Symbol + " | order " + Pending.OrderId + " | " + Pending.Phase);
            foreach (var p in Positions) items.Add("POSITION " + p.Symbol + " " + p.Direction + " " + BingXProtocol.Number(p.Quantity) + " @ " + BingXProtocol.Number(p.Entry) + " | id " + p.Id);
            foreach (var o in Orders) items.Add("ORDER " + o.Symbol + " " + o.Side + " " + o.Type + " " + BingXProtocol.Number(o.Quantity) + " @ " + BingXProtocol.Number(o.Trigger ?? o.Price) + " | id " + o.Id);
            if (managedChase != null) items.Add("CHASE " + managedChase.Symbol + " " + managedChase.Phase + " | " + managedChase.Reason);
            foreach (var s in dynamicExits) items.Add("DYNAMIC EXIT " + s.Position.Instrument.Symbol + " " + s.Position.Side + " " + s.Phase + " | " + s.Reason);
            foreach (var row in savedDynamicExits) items.Add("SAVED DYNAMIC EXIT " + row.Symbol + " " + row.Side + " | position " + row.PositionId + " not open");
            if (chaseJournalFailed) items.Add("CHASE JOURNAL INVALID");
            if (dynamicExitJournalFailed) items.Add("DYNAMIC EXIT JOURNAL INVALID");
            bool blocked = AccountSnapshot == null || Pending != null || chaseJournalFailed || dynamicExitJournalFailed
                || dynamicExits.Any(s => s.Phase == DynamicExitPhase.Unknown);
            // A clean restored account is reviewed as it stands: what opens later is the session's own.
            recoveryReviewed |= !blocked && items.Count == 0;
            Recovery = new BingXRecoveryReport(new TradingContext(Connection, TradingMode.Real), AccountSnapshot?.Revision ?? 0L, blocked,
                !recoveryReviewed && items.Count > 0, items);
        }

        /// <summary>
        /// The user's confirmation that the restored account was reviewed; it counts only for the
        /// report it was shown, and never for a blocked one.
        /// </summary>
        internal bool ReviewRecovery(TradingContext context, long revision)
        {
            if (Recovery == null || Recovery.Blocked || !Recovery.Context.Equals(context) || Recovery.Revision != revision || AccountSnapshot?.Revision != revision) return false;
            recoveryReviewed = true; BuildRecoveryReport(); return true;
        }

        public Task<BingXOperationResult> SetLeverage(TradingCommand command, string clientId, CancellationToken cancellation = default)
        {
            var operation = new SetLeverageScope { session = this, command = command, intentId = clientId, cancellation = cancellation };
            return Run(operation.RunAsync);
        }

        /// <summary>
        /// Risk sizing for the bound account's instrument; reads and checks only, and sends nothing.
        /// </summary>
        internal async Task<BingXSizingPreview> PrepareRiskSizing(OrderKey intent, RiskSizingSettings settings, double stopPercent,
            CancellationToken cancellation = default, PositionSide? side = null, Func<ClosedAccountPosition, bool> verifiedClosed = null)
        {
            if (!intent.Context.Equals(new TradingContext(Connection, TradingMode.Real))) throw new InvalidOperationException("Sizing account binding changed.");
            return await CalculateSizing(intent.Instrument, settings, stopPercent, cancellation, side, verifiedClosed);
        }

        /// <summary>This connection's LINEAR instrument for a BingX symbol.</summary>
        InstrumentKey Instrument(string symbol) { return new InstrumentKey(Connection.Venue, "LINEAR", symbol); }

        AccountPosition ProjectPosition(BingXPosition p)
        {
            return new AccountPosition(new PositionKey(new TradingContext(Connection, TradingMode.Real), Instrument(p.Symbol), p.Direction),
                p.Id, p.Quantity, p.Entry, p.Pnl, p.StopLoss, p.TakeProfit);
        }

        AccountOrder ProjectOrder(BingXOpenOrder o)
        {
            return new AccountOrder(Instrument(o.Symbol), o.Id, o.ClientId, o.Status, o.Side, o.Quantity, o.Filled, o.Price, o.Type,
                o.ReduceOnly, o.ProtectionStopLoss, o.ProtectionTakeProfit, o.Trigger, o.WorkingType, null, ParsePositionAssociation(o.PositionSide, o.PositionId));
        }

        static bool SameAccountSymbol(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// A raw private read may not overlap a command whose outcome is still open.
        /// </summary>
        void CheckPrivateMutationFence()
        {
            if (disposed) throw new InvalidOperationException("PERSONAL_BINGX_SESSION_CLOSED");
            if (Pending != null || ChaseUnresolved) throw new InvalidOperationException("PERSONAL_BINGX_COMMAND_OUTCOME_PENDING");
        }

        /// <summary>
        /// The stream's order is this chase's unfilled working LIMIT child: same ids, symbol, side,
        /// position side for the mode, quantity and price.
        /// </summary>
        bool ExactChaseChild(ManagedChase row, BingXOpenOrder order)
        {
            return order != null && order.Id == row.OrderId && order.ClientId == row.ClientId && order.Symbol == row.Symbol
                && order.Type == "LIMIT" && order.Side == (row.Side == PositionSide.Long ? "BUY" : "SELL")
                && order.PositionSide == (row.Mode == TradingPositionMode.Hedge ? (row.Side == PositionSide.Long ? "LONG" : "SHORT") : "BOTH")
                && BingXProtocol.IsWorkingOrderStatus(order.Status) && (order.Filled ?? 0M) == 0M
                && order.Quantity == RequiredNumber(row.Quantity) && order.Price == RequiredNumber(row.Price);
        }

        /// <summary>One exact selected position, closed through closePosition by its id.</summary>
        public Task<BingXOperationResult> Close(BingXPosition position, string intentId = null, CancellationToken cancellation = default,
            decimal? expectedQuantity = null, TradingPositionMode expectedMode = TradingPositionMode.Unknown)
        {
            var close = new ClosePositionScope { session = this, position = position, intentId = intentId, cancellation = cancellation, expectedQuantity = expectedQuantity, expectedMode = expectedMode };
            return Run(close.RunAsync);
        }

        /// <summary>The captured market close of the reviewed position, confirmed from its fill.</summary>
        public Task<BingXOperationResult> CloseCachedMarket(TradingCommand command, string clientId, CancellationToken cancellation = default)
        {
            var close = new MarketCloseScope { session = this, command = command, clientId = clientId, cancellation = cancellation };
            return Run(close.RunAsync);
        }

        /// <summary>Moves a resting limit with one cancel-and-replace request (MoveLimitScope.MoveLimit).</summary>
        public Task<BingXOperationResult> MoveLimit(TradingCommand command, string clientId, CancellationToken cancellation = default)
        {
            var move = new MoveLimitScope { session = this, command = command, clientId = clientId, cancellation = cancellation };
            return Run(move.MoveLimit, true, false);
        }

        /// <summary>A MARKET exit (CloseMarket) through ClosePosition, otherwise a reduce-only GTC LIMIT exit of the reviewed position.</summary>
        public Task<BingXOperationResult> Exit(TradingCommand command, string clientId, CancellationToken cancellation = default)
        {
            if (command.Kind == TradingCommandKind.CloseMarket) return Run(() => ClosePosition(command, clientId, cancellation), true, false);
            return Run(() => PlaceProtectedLimitExitAsync(command, clientId, cancellation), true, false);
        }

        /// <summary>A market entry with attached exchange protection, confirmed from its fill.</summary>
        private Task<BingXOperationResult> SubmitCachedMarket(BingXOrderDraft draft, CancellationToken cancellation)
        {
            return Run(() => PlaceProtectedMarketAsync(draft, cancellation));
        }

        /// <summary>The account read; ReadAccountCore does the work.</summary>
        private Task Account(bool reportRecovery = true, bool reuseRecentMargins = false, bool concurrentEntryReads = false)
        {
            return ReadAccountCore(concurrentEntryReads, reuseRecentMargins, reportRecovery);
        }

        /// <summary>
        /// Installs a fresh private stream whose frames PrivateStreamHandler queues, then takes a REST
        /// account read as the baseline and drains the frames queued since on top of it.
        /// </summary>
        public async Task EnablePrivateStateAsync()
        {
            if (!ownsHttp || contractExecutionAtCreation) return;
            privateAttemptAt = clock.ElapsedMilliseconds;
            var old = privateStream;
            privateStream = null;
            Volatile.Write(ref privateBaseline, false);
            while (privateFrames.TryDequeue(out _)) { }
            Volatile.Write(ref privateQueued, 0);
            privateOrders.Clear();
            old?.Dispose();
            var executionClock = new PrivateClock();
            var stream = new BingXNativeSession(http, key, Demo, Connection.ProfileId, new NativeQuotaScheduler(executionClock), executionClock);
            var handler = new PrivateStreamHandler { stream = stream, session = this };
            stream.JsonReceived += handler.OnMessage;
            stream.GapDetected += handler.OnGap;
            privateStream = stream;
            try
            {
                await stream.ConnectAsync(lifetime.Token);
                if (privateStream != stream || !stream.IsReady) return;
                await Account(false, false, false);
                if (privateStream != stream || !stream.IsReady) return;
                privateBaseline = true;
                DrainPrivateState();
                Volatile.Write(ref privateGap, 0);
            }
            catch (Exception exception)
            {
                if (privateStream == stream) { privateStream = null; stream.Dispose(); }
                if (exception is OperationCanceledException) throw;
                throw new FormatException("BingX private stream baseline failed: " + exception.Message, exception);
            }
        }

        ProtectionBindings ReadProtectionBindings()
        {
            var path = journalPath + ".protection-bindings";
            if (!File.Exists(path)) return new ProtectionBindings { Account = Connection.ProfileId };
            if (new FileInfo(path).Length > 8 * 1024 * 1024) throw new IOException("Protection binding journal needs maintenance.");
            var bindings = JsonUtility.FromJson<ProtectionBindings>(File.ReadAllText(path));
            if (bindings == null || bindings.Account != Connection.ProfileId) throw new IOException("Invalid protection binding journal.");
            return bindings;
        }

        /// <summary>Switches the journaled operation to action just before its request leaves.</summary>
        void SetPending(TradingCommand command, string action, string intentId)
        {
            if (Pending == null) throw new InvalidOperationException("No pending BingX operation.");
            Pending.Action = action; Pending.IntentId = intentId; Pending.Direction = command.Side;
            Pending.Phase = OperationJournalPhase.Executing;
            SavePending(Pending);
        }

        /// <summary>
        /// The last check before a limit entry leaves: the prepared evidence must have been
        /// consumed for this draft, and account, exposure and contract limits must still allow it.
        /// </summary>
        internal void ValidateEntryBeforeSend(BingXOrderDraft draft, bool prepared)
        {
            if (!prepared || !draft.PreparedCommand.HasValue) throw new InvalidOperationException("Check the entry again; no order sent.");
            if (!Armed || Permission?.Invoke() != true || disposed || !AccountFresh) throw new InvalidOperationException("Trading permission or account state changed.");
            if (!entryRules.TryGetValue(draft.Symbol, out var rule)) throw new InvalidOperationException("Instrument data is loading.");
            EntryExposurePolicy.Validate(AccountSnapshot, draft.PreparedCommand.Value.Intent.Instrument, ObservedPositionMode, draft.Long ? PositionSide.Long : PositionSide.Short);
            rule.Contract.Validate(draft.Quantity, draft.Price, draft.Stop, draft.Take, draft.Long, MaximumNotional?.Invoke() ?? 0M);
        }

        /// <summary>
        /// A checked GTC LIMIT entry with attached stop and take-profit on mark price. The pending
        /// row and the limit protection plan are saved before the request; the result is
        /// reconciled from the account afterwards.
        /// </summary>
        private async Task SubmitDraft(BingXOrderDraft draft, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (draft == null || string.IsNullOrEmpty(draft.Symbol) || string.IsNullOrEmpty(draft.ClientId)) throw new ArgumentException("Check the BingX entry first.");
            if (!Armed || Permission?.Invoke() != true || Pending != null) throw new InvalidOperationException("Enable trading and reconcile pending operations first.");
            draft.Symbol = BingXProtocol.Symbol(draft.Symbol);
            var mode = ObservedPositionMode;
            var direction = draft.Long ? PositionSide.Long : PositionSide.Short;
            if (draft.ExpectedPositionMode != TradingPositionMode.Unknown && draft.ExpectedPositionMode != mode) throw new InvalidOperationException("Captured position mode changed.");
            draft.Hedge = mode == TradingPositionMode.Hedge;
            var submit = new SubmitScope { session = this, draft = draft, cancellation = cancellation };
            var check = new SubmitCheckScope { submit = submit, prepared = ConsumeEntryEvidence(draft) };
            ValidateEntryBeforeSend(draft, check.prepared);
            RememberIntent(draft.ClientId);
            RecordLimitProtection(draft.ClientId, draft.Symbol, draft.Long ? "BUY" : "SELL", draft.Stop, draft.Take, mode, direction,
                ChaseEntryBudget(draft.ClientId, draft.Quantity, draft.Price), draft.Quantity);
            var operation = new BingXPending
            {
                Version = 2, Mode = mode, Direction = direction, Phase = OperationJournalPhase.Prepared, Action = "submit", Symbol = draft.Symbol,
                ClientId = draft.ClientId, Entry = true, EntryType = "LIMIT", EntryQuantity = BingXProtocol.Number(draft.Quantity),
                EntryPrice = BingXProtocol.Number(draft.Price), EntryStop = BingXProtocol.Number(draft.Stop), EntryTake = BingXProtocol.Number(draft.Take)
            };
            SavePending(operation);
            try
            {
                var data = await Request(HttpMethod.Post, "/openApi/swap/v2/trade/order", draft.Parameters(), true, check.Validate);
                PublishEntryAcceptance(draft, data);
            }
            catch (BingXRejectedException rejected)
            {
                resolutionEvidence = "BingX explicitly rejected the original LIMIT entry: " + rejected.Message;
                SavePending(null);
                reconciledOutcome = TradingCommandOutcome.Rejected;
                Notice = rejected.Message;
                return;
            }
            await Account(true, false, false);
            await Reconcile();
            Notice = Pending == null ? "Limit entry reconciled on the original account." : "Limit entry outcome unconfirmed. Refresh status; do not resend.";
        }

        string FillJournalPath { get { return journalPath + ".fills"; } }

        /// <summary>Loads the saved fills of this account; a missing journal means none.</summary>
        void LoadExecutions()
        {
            if (!File.Exists(FillJournalPath)) { executions = new List<AccountExecution>(); return; }
            var journal = JsonUtility.FromJson<FillJournal>(File.ReadAllText(FillJournalPath));
            if (journal == null || journal.Version != 1 || journal.Account != Connection.ProfileId) throw new FormatException("Fill journal scope mismatch.");
            var context = new TradingContext(Connection, TradingMode.Real);
            executions = journal.Rows.Select(r => new AccountExecution(context, Instrument(r.Symbol), r.Id, r.OrderId, r.Side, r.Time,
                RequiredNumber(r.Price), RequiredNumber(r.Quantity), string.IsNullOrEmpty(r.Fee) ? (decimal?)null : RequiredNumber(r.Fee), r.Asset,
                string.IsNullOrEmpty(r.Pnl) ? (decimal?)null : RequiredNumber(r.Pnl), ParsePositionAssociation(r.PositionSide, r.PositionId))).ToList();
            executionsThrough = journal.Through;
        }
        long executionsThrough;

        /// <summary>
        /// One native fill row: tradeId, orderId, side, time, qty, price, the signed fee (a cost is
        /// negative) and its asset, the reported realized PnL and the position leg.
        /// </summary>
        AccountExecution ParseExecution(System.Xml.Linq.XElement row)
        {
            string Alias(string a, string b) { var x = BingXProtocol.Text(row, a); return x.Length > 0 ? x : BingXProtocol.Text(row, b); }
            decimal? fee = BingXProtocol.OptionalDecimal(row, "fee") ?? BingXProtocol.OptionalDecimal(row, "commission");
            return new AccountExecution(new TradingContext(Connection, TradingMode.Real), Instrument(BingXProtocol.Symbol(BingXProtocol.Text(row, "symbol"))),
                BingXProtocol.Text(row, "tradeId"), BingXProtocol.Text(row, "orderId"), BingXProtocol.Text(row, "side"),
                (long)RequiredNumber(Alias("time", "closeTime")), RequiredNumber(BingXProtocol.Text(row, "price")), RequiredNumber(Alias("qty", "quantity")),
                fee.HasValue ? -fee.Value : (decimal?)null, Alias("commissionAsset", "currency"), BingXProtocol.OptionalDecimal(row, "realizedPnl"),
                ParsePositionAssociation(BingXProtocol.Text(row, "positionSide"), BingXProtocol.Text(row, "positionId")));
        }

        /// <summary>
        /// Merges fills by id (a changed fill is refused), saves the journal and, when asked,
        /// rebuilds closed positions from it.
        /// </summary>
        void CommitExecutions(IEnumerable<AccountExecution> rows, long through, bool rebuild)
        {
            var merged = executions.ToDictionary(e => e.Id, StringComparer.Ordinal);
            foreach (var row in rows)
            {
                if (merged.TryGetValue(row.Id, out var old) && JsonUtility.ToJson(SaveRow(old)) != JsonUtility.ToJson(SaveRow(row))) throw new FormatException("Fill identity changed.");
                merged[row.Id] = row;
            }
            var ordered = merged.Values.OrderBy(e => e.Time).ThenBy(e => e.Id, StringComparer.Ordinal).ToList();
            var journal = new FillJournal { Account = Connection.ProfileId, Through = Math.Max(executionsThrough, through), Rows = ordered.Select(SaveRow).ToList() };
            WriteJournalFile(FillJournalPath, Encoding.UTF8.GetBytes(JsonUtility.ToJson(journal)));
            executions = ordered; executionsThrough = journal.Through;
            if (rebuild) RebuildClosedPositions();
        }

        /// <summary>
        /// Checks an entry without sending it (PrepareEntryScope.RunAsync): the prepared command is
        /// kept as one-shot evidence for the submit. A leverage mismatch is rethrown for the caller to
        /// inspect.
        /// </summary>
        internal async Task<BingXEntryPreview> PrepareEntry(OrderKey intent, bool isLong, decimal margin, int leverage, decimal stopPercent,
            decimal takePercent, decimal? sizingPrice = null, bool normalizeChartPrice = false, decimal? limitPrice = null,
            SmartStopLossPlan smartStop = null, CancellationToken cancellation = default)
        {
            var entry = new PrepareEntryScope
            {
                session = this, intent = intent, isLong = isLong, margin = margin, leverage = leverage, stopPercent = stopPercent,
                takePercent = takePercent, sizingPrice = sizingPrice, normalizeChartPrice = normalizeChartPrice,
                limitPrice = limitPrice, smartStop = smartStop, cancellation = cancellation
            };
            var result = await Run(entry.RunAsync, true);
            if (entry.leverageMismatch != null) throw entry.leverageMismatch;
            return entry.preview ?? throw new InvalidOperationException(result.Message);
        }

        /// <summary>Observes the waiting entry presets, this row among them, from their orders.</summary>
        internal Task<BingXOperationResult> ObserveEntryPreset(EntryPreset row)
        {
            if (row == null || !entryPresets.Contains(row)) throw new InvalidOperationException("Entry preset is no longer tracked.");
            return Run(ObserveDynamicEntries, true);
        }

        /// <summary>The saved chase journal of this account, for read-only review.</summary>
        internal LegacyStrategyReviewSource[] CaptureLegacyStrategyReview(TradingContext captured)
        {
            if (!captured.Equals(new TradingContext(Connection, TradingMode.Real)))
                throw new InvalidOperationException("Bind the original real account before reviewing its saved strategies.");
            return new[] { new LegacyStrategyReviewSource(captured, ChasePath, Connection.ProfileId, LegacyStrategyFileKind.BingXChase) };
        }

        /// <summary>
        /// A tracked protection whose position has closed while its order still works: a cancel
        /// naming the position and that protection order, pinned to the current account revision.
        /// </summary>
        internal TradingCommand? NextProtectionCleanup()
        {
            if (Pending != null || !AccountFresh || AccountSnapshot == null) return null;
            foreach (var binding in ReadProtectionBindings().Items)
            {
                if (ProtectionOrderGone(binding) || !BindingMatchesMode(binding)) continue;
                var side = BindingDirection(binding);
                if (Positions.Any(p => p.Symbol == binding.Symbol && (p.Id == binding.PositionId || p.Direction == side))) continue;
                return new TradingCommand(new OrderKey(new TradingContext(Connection, TradingMode.Real), Instrument(binding.Symbol), "cleanup-" + binding.OrderId),
                    TradingCommandKind.CancelOrder, side, exchangeObjectId: binding.PositionId, expectedAccountRevision: AccountSnapshot.Revision,
                    protectionOrderId: binding.OrderId, expectedPositionMode: ObservedPositionMode);
            }
            return null;
        }

        /// <summary>
        /// A tracked standard-volume protection whose unfilled quantity no longer equals its
        /// position: a resize of that order to the whole position at the same trigger and basis.
        /// </summary>
        internal TradingCommand? NextProtectionResize()
        {
            if (Pending != null || !AccountFresh || AccountSnapshot == null) return null;
            foreach (var binding in ReadProtectionBindings().Items)
            {
                var order = Orders.FirstOrDefault(o => o.Id == binding.OrderId && o.Symbol == binding.Symbol);
                var position = Positions.FirstOrDefault(p => p.Id == binding.PositionId && p.Symbol == binding.Symbol);
                if (order == null || position == null || !MatchesProtectionBinding(binding, order)
                    || !ProtectionVolumePolicy.RequiresResize(position.Quantity, order.Quantity, order.Filled)) continue;
                bool stop = order.Type == "STOP_MARKET";
                return new TradingCommand(new OrderKey(new TradingContext(Connection, TradingMode.Real), Instrument(position.Symbol), "resize-" + order.Id + "-" + BingXProtocol.Number(position.Quantity)),
                    TradingCommandKind.ResizeProtection, position.Direction, position.Quantity, 0M, stop ? order.Trigger.Value : 0M, stop ? 0M : order.Trigger.Value,
                    position.Id, 0, AccountSnapshot.Revision, order.Id, order.WorkingType, ObservedPositionMode);
            }
            return null;
        }

        /// <summary>Cancels a tracked protection left behind by a closed position (OrphanCleanupScope.CleanupOrphan).</summary>
        public Task<BingXOperationResult> CleanupOrphanProtection(TradingCommand command, string intentId, CancellationToken cancellation = default)
        {
            var cleanup = new OrphanCleanupScope { session = this, command = command, intentId = intentId, cancellation = cancellation };
            return Run(cleanup.CleanupOrphan);
        }
    }
}
