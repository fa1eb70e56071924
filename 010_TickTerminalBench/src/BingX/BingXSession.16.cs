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
        /// Restores the waiting entry presets. Saved exit rows need the live position to become
        /// strategies again, so their presence alone asks for review in the recovery report.
        /// </summary>
        void LoadDynamicExitJournal()
        {
            if (!File.Exists(DynamicExitPath)) return;
            try
            {
                var store = JsonUtility.FromJson<DynamicExitStore>(File.ReadAllText(DynamicExitPath));
                if (store == null || store.Version != 2 || store.Account != Connection.ProfileId || store.Demo != Demo) throw new FormatException("Dynamic exit journal scope mismatch.");
                entryPresets.AddRange(store.Entries ?? new List<EntryPreset>());
                savedDynamicExitRows = store.Items?.Count ?? 0;
            }
            catch (Exception) { dynamicExitJournalFailed = true; }
        }
        int savedDynamicExitRows;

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
        /// strategy in an unknown transition blocks; anything open must be reviewed once.
        /// </summary>
        void BuildRecoveryReport()
        {
            var items = new List<string>();
            if (Pending != null) items.Add("PENDING " + Pending.Action + " " + Pending.Symbol + " | order " + Pending.OrderId + " | " + Pending.Phase);
            foreach (var p in Positions) items.Add("POSITION " + p.Symbol + " " + p.Direction + " " + BingXProtocol.Number(p.Quantity) + " @ " + BingXProtocol.Number(p.Entry) + " | id " + p.Id);
            foreach (var o in Orders) items.Add("ORDER " + o.Symbol + " " + o.Side + " " + o.Type + " " + BingXProtocol.Number(o.Quantity) + " @ " + BingXProtocol.Number(o.Trigger ?? o.Price) + " | id " + o.Id);
            if (managedChase != null) items.Add("CHASE " + managedChase.Symbol + " " + managedChase.Phase + " | " + managedChase.Reason);
            foreach (var s in dynamicExits) items.Add("DYNAMIC EXIT " + s.Position.Instrument.Symbol + " " + s.Position.Side + " " + s.Phase + " | " + s.Reason);
            if (savedDynamicExitRows > 0 && !recoveryReviewed) items.Add("SAVED DYNAMIC EXITS " + savedDynamicExitRows + " | restart them after review");
            if (chaseJournalFailed) items.Add("CHASE JOURNAL INVALID");
            if (dynamicExitJournalFailed) items.Add("DYNAMIC EXIT JOURNAL INVALID");
            bool blocked = AccountSnapshot == null || Pending != null || chaseJournalFailed || dynamicExitJournalFailed
                || dynamicExits.Any(s => s.Phase == DynamicExitPhase.Unknown);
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
            var operation = new adg { fzf = this, command = command, intentId = clientId, cancellation = cancellation };
            return Run(operation.fzh);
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
    }
}
