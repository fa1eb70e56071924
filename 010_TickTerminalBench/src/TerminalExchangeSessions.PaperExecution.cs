/*
 * Runs simulated trading accounts, one per exchange venue, and checks that the user's real Bybit
 * and BingX accounts are flat. TickPaperExecution drives the paper side on every tick. It rebinds
 * to the MarketSimulator trade event, rebuilds runtimes for saved venue seeds, binds the active
 * chart through TryGetPaperLane, ticks owners, re-registers rules and feeds market frames via
 * CapturePaperFrame. paperOwners and paperSeeds are both keyed by venue, and the seeds are
 * persisted with PaperSessionAccounts. CapturePersonalFlatAsync gates each configured venue,
 * refreshes it, and demands full flat snapshots no older than five seconds.
 * ShutdownPaperExecutionAsync unhooks the event and drains owners before releasing their
 * resources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using TickTerminalBench.BingX;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Persistence;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class TerminalExchangeSessions : MonoBehaviour
    {
        /// <summary>
        /// Returns the venue's existing runtime if there is one, otherwise builds one. For a venue
        /// already in paperSeeds, the saved seed instrument is used instead of the requested one.
        /// Example: a venue seeded with instrument A and asked for B reads A's rules and restores
        /// A's ledger. A new venue persists the requested instrument as its seed first.
        /// </summary>
        bool TryCreatePaperRuntime(InstrumentKey instrument, out PaperRuntime runtime, out string reason)
        {
            reason = null;
            if (paperOwners.TryGetValue(instrument.Venue, out runtime)) return true;
            bool restored = paperSeeds.TryGetValue(instrument.Venue, out InstrumentKey seed);
            if (!restored) seed = instrument;
            // Without readable public rules for the seed, nothing is persisted or created and the
            // caller gets a retryable reason.
            if (!TryReadPaperRules(seed, out PublicDecimalInstrumentRules rules)) { reason = "Public rules for the saved account's instrument are synchronizing."; return false; }
            FilePaperLedgerStore ledger = null;
            try
            {
                if (!restored)
                {
                    // Save runs before Add and concatenates the new seed, so the file already
                    // lists it. If Save throws, paperSeeds is unchanged and the catch returns the
                    // exception message.
                    PaperSessionAccounts.Save(PaperDirectory, paperSessionId, paperSeeds.Values.Concat(new[] { seed }));
                    paperSeeds.Add(seed.Venue, seed);
                }
                TradingContext ledgerContext = new TradingContext(new ConnectionId(seed.Venue, "simulation-" + paperSessionId), TradingMode.Emulation);
                ledger = new FilePaperLedgerStore(Path.Combine(PaperDirectory, "ledger"), ledgerContext, paperSessionId, null, restored);
                // The session clock resumes from the ledger's saved ClockMilliseconds, or from 0
                // when Load returns null.
                PaperSessionClock clock = new PaperSessionClock(contractClock, ledger.Load()?.ClockMilliseconds ?? 0);
                runtime = new PaperRuntime
                {
                    Owner = new TerminalPaperExecutionOwner(ledgerContext, ++contractGeneration, clock, paperSettings, rules,
                        PublicInstrumentRulesCache.MonotonicMilliseconds, new FileExecutionJournal(PaperDirectory), paperSessionId, ledger),
                    Clock = clock,
                    Ledger = ledger
                };
                // The runtime is registered only after construction succeeds, so a failure leaves
                // no owner for the venue and a later call tries again. If the seed was already
                // added, that retry treats the venue as restored.
                paperOwners.Add(seed.Venue, runtime);
                // Instruments the owner already knows, for example from a restored ledger, get
                // their execution market data acquired straight away.
                foreach (InstrumentKey restoredInstrument in runtime.Owner.Instruments)
                    RetainPaperDemand(runtime, restoredInstrument);
                return true;
            }
            catch (Exception ex)
            {
                // Only the ledger is opened before the owner exists, so it is the one thing
                // released here.
                ledger?.Dispose();
                reason = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Gate chain that returns the venue's execution lane for a chart tab. Any failure leaves
        /// lane null and sets reason, which starts with the generic session prompt. The tab is
        /// bound to the paper context before the runtime exists, so a tab owned by another session
        /// never creates an owner.
        /// </summary>
        bool TryGetPaperLane(ChartTabContext tab, out TerminalExecutionLane lane, out string reason)
        {
            lane = null; reason = "Start a declared simulation session in DATA / ACCOUNT.";
            if (!PaperExecutionSelected || tab == null || !tab.Instrument.IsValid || paperSettings == null) return false;
            if (!TryReadPaperRules(tab.Instrument, out PublicDecimalInstrumentRules rules))
            {
                reason = "Public instrument rules are not ready; background catalog synchronization is required.";
                // For BingX charts the feed's rules status and refresh attempt count are appended,
                // so the reason shows why synchronization is stalled.
                if (tab.Instrument.Venue.Exchange == "BINGX")
                {
                    BingXPublicFeed feed = GetComponent<BingXPublicFeed>();
                    reason += feed == null ? " BingX public feed component is missing." :
                        $" BingX: {feed.PublicRulesStatus} (attempts {feed.PublicRulesRefreshAttempts}).";
                }
                return false;
            }
            TradingContext context = new TradingContext(new ConnectionId(tab.Instrument.Venue, "simulation-" + paperSessionId), TradingMode.Emulation);
            if (!paperBindings.BindPaper(tab, context)) { reason = "This chart belongs to another captured simulation session."; return false; }
            if (!TryCreatePaperRuntime(tab.Instrument, out var runtime, out reason)) return false;
            // Registration is checked against the monotonic clock each time a lane is requested. A
            // false result means the rules changed or expired since the owner accepted them.
            if (!runtime.Owner.TryRegisterInstrument(rules, PublicInstrumentRulesCache.MonotonicMilliseconds))
            { reason = "Public instrument rules changed or expired; review this simulation session."; return false; }
            RetainPaperDemand(runtime, tab.Instrument);
            // The owner is ticked and given a frame without a trade print before the lane is
            // handed out, so the caller gets a lane with current market state.
            runtime.Owner.Tick(paperRecoveryRequested);
            CapturePaperFrame(runtime, tab.Instrument, null);
            lane = runtime.Owner.Lane; reason = null; return true;
        }

        /// <summary>
        /// Holds one execution-use market data handle per instrument. The handles are disposed only
        /// in ShutdownPaperExecutionAsync. Without a MarketSimulator nothing is held, and a later
        /// call acquires it.
        /// </summary>
        void RetainPaperDemand(PaperRuntime runtime, InstrumentKey instrument)
        {
            MarketSimulator simulator = GetComponent<MarketSimulator>();
            if (simulator != null && !runtime.Demand.ContainsKey(instrument))
                runtime.Demand.Add(instrument, simulator.AcquireMarketData(instrument, MarketDataUse.Trading));
        }

        /// <summary>
        /// Builds a market frame for one instrument and passes it to the owner. print is null for
        /// periodic captures and carries the trade when called from the trade event.
        /// </summary>
        void CapturePaperFrame(PaperRuntime runtime, InstrumentKey instrument, MarketTick? print)
        {
            MarketSimulator simulator = GetComponent<MarketSimulator>();
            TerminalPaperExecutionOwner owner = runtime.Owner;
            // A disarmed owner, which is a restored session awaiting recovery, gets no market data
            // unless recovery was requested.
            if (owner.RecoveryDisarmed && !paperRecoveryRequested) return;
            // No frame is built in offline training or when the owner has no rule deadline for the
            // instrument. The deadline travels inside the frame.
            if (simulator == null || simulator.IsOfflineTraining || !owner.TryGetRuleDeadline(instrument, out long rulesDeadline)) return;
            if (!simulator.TryCaptureStrategyMarket(runtime.Quotes, owner.Context, instrument, owner.Generation, runtime.Clock, out StrategyMarketEvidence evidence)) return;
            // During recovery each instrument must have its market source authorized once before
            // frames flow. Rebound records which instruments are done, so authorization is not
            // repeated. A refusal drops this frame and the next capture tries again.
            if (paperRecoveryRequested && owner.RecoveryDisarmed)
            {
                if (!runtime.Rebound.Contains(instrument))
                {
                    string source = runtime.Frames.SourceIdentity(evidence.Source);
                    if (!owner.AuthorizeRestoredMarketLifetime(instrument, source, source)) return;
                    runtime.Rebound.Add(instrument);
                }
            }
            // The owner sees the frame only when TryCapture accepts the evidence together with the
            // execution book, deadline and clock readings.
            if (runtime.Frames.TryCapture(evidence, simulator.GetExecutionBook(instrument), rulesDeadline, runtime.Clock.MonotonicMilliseconds, runtime.Clock.UtcNow, print, out PaperMarketFrame frame))
                owner.ObserveMarket(frame);
        }

        /// <summary>
        /// Trade event handler. Trades for venues without an owner, or for instruments the owner
        /// has not registered, are ignored.
        /// </summary>
        void ObservePaperExecutionTrade(InstrumentKey instrument, MarketTick tick)
        {
            if (!PaperExecutionSelected || !paperOwners.TryGetValue(instrument.Venue, out PaperRuntime runtime) ||
                !runtime.Owner.Instruments.Contains(instrument)) return;
            CapturePaperFrame(runtime, instrument, tick);
        }

        /// <summary>
        /// Per-tick driver. Order matters: bindings and the event hookup come first, then runtimes
        /// are created or restored, then owners are ticked and fed frames. Rules catalogs are
        /// maintained last.
        /// </summary>
        void TickPaperExecution()
        {
            MarketSimulator simulator = GetComponent<MarketSimulator>();
            if (simulator != null)
            {
                bool realSelected = GetComponent<TradeStateSimulator>()?.RealExecutionSelected == true;
                // While real execution is selected, every simulator tab's binding is switched back
                // to real.
                if (realSelected) for (int i = 0; i < simulator.SymbolCount; i++) paperBindings.RestoreReal(simulator.GetTabContext(i));
            }
            // The subscription follows the current MarketSimulator instance. The old one is
            // unhooked before the new one is hooked, so the handler is never attached twice.
            if (!ReferenceEquals(paperMarket, simulator))
            {
                if (paperMarket != null) paperMarket.InstrumentExecutionTrade -= ObservePaperExecutionTrade;
                paperMarket = simulator;
                if (paperMarket != null) paperMarket.InstrumentExecutionTrade += ObservePaperExecutionTrade;
            }
            if (PaperExecutionSelected && paperRestored)
                foreach (InstrumentKey seed in paperSeeds.Values.ToArray()) TryCreatePaperRuntime(seed, out _, out _);
            if (PaperExecutionSelected && simulator != null && simulator.HasActiveSymbol)
                TryGetPaperLane(simulator.GetTabContext(simulator.SelectedSymbolIndex), out _, out _);
            foreach (PaperRuntime runtime in paperOwners.Values)
            {
                // Recovery is passed to Tick only while paper execution is selected.
                runtime.Owner.Tick(PaperExecutionSelected && paperRecoveryRequested);
                if (PaperExecutionSelected)
                {
                    foreach (InstrumentKey instrument in runtime.Owner.Instruments)
                    {
                        // Rules are re-registered whenever they are readable. If they are not
                        // readable, the owner keeps what it had, and a failed registration is
                        // ignored here.
                        if (TryReadPaperRules(instrument, out PublicDecimalInstrumentRules rules))
                            runtime.Owner.TryRegisterInstrument(rules, PublicInstrumentRulesCache.MonotonicMilliseconds);
                        CapturePaperFrame(runtime, instrument, null);
                    }
                    // Arming is tried only after this tick's frames have been captured, while
                    // recovery is requested.
                    if (paperRecoveryRequested && runtime.Owner.RecoveryDisarmed) runtime.Owner.TryArmRestoredSession();
                }
            }
            if (PaperExecutionSelected) GetComponent<BingXPublicFeed>()?.MaintainPublicDecimalRules();
            // Bybit catalogs are maintained for every seeded Bybit venue, with the Demo flag taken
            // from its environment.
            if (PaperExecutionSelected)
                foreach (VenueKey venue in paperSeeds.Keys.Where(v => v.Exchange == "BYBIT"))
                    GetComponent<BybitInstrumentRules>()?.MaintainCatalog(venue.Environment == ExchangeEnvironment.Testnet);
            // The current chart's Bybit venue is also maintained even when not yet seeded, so
            // TryGetPaperLane can find its rules.
            if (PaperExecutionSelected && simulator != null && simulator.HasActiveSymbol &&
                simulator.CurrentInstrument.Venue.Exchange == "BYBIT")
                GetComponent<BybitInstrumentRules>()?.MaintainCatalog(simulator.CurrentInstrument.Venue.Environment == ExchangeEnvironment.Testnet);
        }

        /// <summary>
        /// Returns null unless the tab is bound in Paper mode to exactly this venue owner's
        /// context, which includes the session id in its connection.
        /// </summary>
        internal PaperAccountSnapshot GetPaperAccount(ChartTabContext tab)
        {
            if (tab == null || !tab.Trading.HasValue || tab.Trading.Value.Mode != TradingMode.Emulation ||
                !paperOwners.TryGetValue(tab.Instrument.Venue, out PaperRuntime runtime) ||
                runtime.Owner.Context.Equals(tab.Trading.Value) == false) return null;
            return runtime.Owner.GetAccount(tab.Instrument);
        }

        internal string PaperPortfolioBalanceText(bool equity, bool compact)
        {
            // Contexts come from every seeded venue, but accounts come only from owners that were
            // built. A seed whose runtime failed therefore contributes a context without an
            // account.
            if (paperSettings == null) return "Start simulation";
            return ContractAccountView.Portfolio(paperSeeds.Keys.Select(venue =>
                    new TradingContext(new ConnectionId(venue, "simulation-" + paperSessionId), TradingMode.Emulation)),
                paperOwners.Values.Select(ReadPaperAccount), TradingMode.Emulation, null, "USDT", equity, compact);
        }

        /// <summary>
        /// Projects the paper account for a tab bound to this venue's owner. fresh mirrors success,
        /// and everything fails once contractShutdown is set.
        /// </summary>
        bool TryReadPaperTabAccount(ChartTabContext tab, out TabAccountView view, out bool fresh)
        {
            view = null; fresh = false;
            if (tab == null || !tab.Trading.HasValue || contractShutdown ||
                !paperOwners.TryGetValue(tab.Instrument.Venue, out PaperRuntime runtime) ||
                runtime.Owner.Context.Equals(tab.Trading.Value) == false) return false;
            view = ProjectContractAccount(tab, runtime.Owner.Lane, ReadPaperAccount(runtime),
                runtime.Clock.MonotonicMilliseconds, runtime.Owner.HasObservedOrders(tab.Instrument));
            fresh = view != null;
            return fresh;
        }

        /// <summary>
        /// Unhooks first so no new frames arrive, then awaits all owners draining concurrently.
        /// Only after every owner has stopped are the demand handles and ledgers disposed.
        /// paperOwners itself is not cleared.
        /// </summary>
        async Task ShutdownPaperExecutionAsync()
        {
            if (paperMarket != null) paperMarket.InstrumentExecutionTrade -= ObservePaperExecutionTrade;
            await Task.WhenAll(paperOwners.Values.Select(runtime => runtime.Owner.StopAndDrainAsync()));
            foreach (PaperRuntime runtime in paperOwners.Values)
            {
                foreach (IDisposable demand in runtime.Demand.Values) demand.Dispose();
                runtime.Demand.Clear();
                runtime.Ledger.Dispose();
            }
        }
        /// <summary>
        /// Waits out a busy connection test by polling every 25 ms, then connects if needed, all
        /// within one shared timeout budget. Example: with 10000 ms and 9990 ms spent busy, connect
        /// gets 10 ms. Success needs both a true connect result and connected() still true
        /// afterwards.
        /// </summary>
        internal static async Task<bool> AwaitPersonalConnectionAsync(
            Func<bool> connected, Func<bool> busy, Func<Task<bool>> connect, int timeoutMs = 10000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (busy())
            {
                int wait = timeoutMs - (int)clock.ElapsedMilliseconds;
                if (wait <= 0) return false;
                await Task.Delay(Math.Min(25, wait));
            }
            if (connected()) return true;
            int remaining = timeoutMs - (int)clock.ElapsedMilliseconds;
            if (remaining <= 0) return false;
            Task<bool> operation = connect();
            if (await Task.WhenAny(operation, Task.Delay(remaining)) != operation) return false;
            return await operation && connected();
        }

        /// <summary>
        /// Polls every 25 ms until ready, disconnected or out of time. The final check needs the
        /// connection and readiness together, so a disconnect ends the wait with false.
        /// </summary>
        internal static async Task<bool> AwaitPersonalRefreshReadyAsync(Func<bool> connected, Func<bool> ready, int timeoutMs = 10000)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (connected() && !ready())
            {
                int wait = timeoutMs - (int)clock.ElapsedMilliseconds;
                if (wait <= 0) return false;
                await Task.Delay(Math.Min(25, wait));
            }
            return connected() && ready();
        }

        /// <summary>
        /// Accepts only a full-coverage snapshot taken within the last five monotonic seconds.
        /// Example: ObservedAt 100.0 passes at now 104.9 and throws at 105.1. A now earlier than
        /// ObservedAt also counts as stale. Any position with positive quantity, or any order at
        /// all, throws.
        /// </summary>
        internal static void RequireFlatObservation(TradingAccountSnapshot snapshot, bool fresh, double now)
        {
            if (!fresh || snapshot == null || snapshot.Coverage != AccountSnapshotCoverage.RestAccount ||
                now < snapshot.ObservedAt || now - snapshot.ObservedAt > 5d)
                throw new InvalidOperationException("PERSONAL_PRIVATE_STATE_INCOMPLETE_OR_STALE");
            if (snapshot.Positions.Any(p => p.Quantity > 0m)) throw new InvalidOperationException("PERSONAL_POSITION_OPEN");
            if (snapshot.Orders.Count > 0) throw new InvalidOperationException("PERSONAL_WORKING_ORDER");
        }

        /// <summary>
        /// Proves every configured real account is flat or throws InvalidOperationException with a
        /// code. Order: static scope gates, then Bybit connect and refresh, then BingX live or
        /// read-only capture, then pending rechecks. Finally all observations are re-validated
        /// against one time.
        /// </summary>
        internal async Task<PersonalFlatReport> CapturePersonalFlatAsync(long selectionRevision)
        {
            BybitPrivateClient client = GetComponent<BybitPrivateClient>();
            if (client == null) throw new InvalidOperationException("PERSONAL_ACCOUNT_SCOPE_UNAVAILABLE");
            if (client.Status?.StartsWith("API settings load error", StringComparison.Ordinal) == true)
                throw new InvalidOperationException("PERSONAL_BYBIT_PROFILE_UNAVAILABLE");
            if (ContractExecutionOptIn)
                throw new InvalidOperationException("PERSONAL_FULL_NATIVE_OWNER_SCOPE_NOT_AVAILABLE_FOR_CHECK");
            // Rejects a half-entered Bybit profile: a key or secret is present, but the client
            // reports no credentials.
            if (!client.HasCredentials && (!string.IsNullOrEmpty(client.ApiKey) || !string.IsNullOrEmpty(client.ApiSecret)))
                throw new InvalidOperationException("PERSONAL_BYBIT_PROFILE_INCOMPLETE");
            bool bybitConfigured = client.HasCredentials;
            string unvalidatedCommandRoot = Path.Combine(Application.persistentDataPath, "TickTerminalBench",
                "real_trading", "accounts");
            // Any other account journal directory with routed command files blocks the check. Only
            // the client's current journal directory, compared as an exact path string, is exempt.
            if (Directory.Exists(unvalidatedCommandRoot))
            {
                foreach (string prior in Directory.GetDirectories(unvalidatedCommandRoot))
                    if (prior != client.orderState?.AccountJournalDirectory &&
                        Directory.GetFiles(prior, "routed-*.tsv").Length > 0)
                        throw new InvalidOperationException("PERSONAL_PREVIOUS_ACCOUNT_COMMAND_SCOPE_UNAVAILABLE");
            }

            // Freshness is owner-bound; never update one venue's account
            // timestamp but capture another venue's projection.
            List<TradingAccountSnapshot> observations = new List<TradingAccountSnapshot>();
            // Holds the monotonic time of a BingX read-only capture, re-checked against the final
            // time below.
            double? bingxReadOnlyObserved = null;
            BingXCredentialVault vault = new BingXCredentialVault(null);
            bool bingxConfigured = vault.Exists;
            // A backup file without a primary vault makes the BingX scope ambiguous, so the check
            // stops.
            if (!bingxConfigured && File.Exists(vault.StoragePath + ".bak"))
                throw new InvalidOperationException("PERSONAL_BINGX_PROFILE_SCOPE_UNAVAILABLE");
            if (GetComponent<A02UnityController>()?.OwnsDepthInput == true)
                throw new InvalidOperationException("PERSONAL_A02_OWNER_NOT_QUIESCED");

            if (bybitConfigured)
            {
                // A pending validation result may create or settle live Bybit
                // authority after this export. Finish allocation/observation
                // first, then prove the client remains connected before
                // neighboring venues are included in the same command.
                if (!await AwaitPersonalConnectionAsync(() => client.IsConnected,
                    () => client.PersonalConnectionTestBusy, client.TestConnectionAsync))
                    throw new InvalidOperationException("PERSONAL_BYBIT_DISCONNECTED");
                // Each Bybit step must pass in order: readiness, full refresh, and no pending
                // command outcome. Only then is the snapshot read.
                if (!await AwaitPersonalRefreshReadyAsync(() => client.IsConnected, () => client.PersonalRefreshReady))
                    throw new InvalidOperationException("PERSONAL_BYBIT_FULL_PRIVATE_REFRESH_UNAVAILABLE");
                if (!await client.RefreshFullAccountAsync())
                    throw new InvalidOperationException("PERSONAL_BYBIT_FULL_PRIVATE_REFRESH_UNAVAILABLE");
                if (client.PersonalCheckPending)
                    throw new InvalidOperationException("PERSONAL_BYBIT_COMMAND_OUTCOME_PENDING");
                // The snapshot is read for the connection of the observed exchange session, with
                // the same five-second freshness window.
                if (!Accounts.TryRead(new TradingContext(client.ObservedExchangeSession.Connection, TradingMode.Real),
                    5d,
                    out TradingAccountSnapshot snapshot, out bool fresh))
                    throw new InvalidOperationException("PERSONAL_BYBIT_STATE_MISSING");
                RequireFlatObservation(snapshot, fresh, TradingAccountSnapshot.MonotonicSeconds);
                observations.Add(snapshot);
            }
            else if (client.PersonalCheckPending)
                throw new InvalidOperationException("PERSONAL_BYBIT_COMMAND_STATE_UNAVAILABLE");

            if (bingxConfigured)
            {
                if (!vault.TryLoad(out BingXCredentialProfile personalProfile))
                    throw new InvalidOperationException("PERSONAL_BINGX_PROFILE_UNAVAILABLE");
                // Any BingX command, entry reservation or refresh in progress means the account
                // could still change.
                if (BingXCommandInFlight || BingXEntryReserved || bingxRefreshInFlight)
                    throw new InvalidOperationException("PERSONAL_BINGX_COMMAND_OUTCOME_PENDING");
                if (bingx != null)
                {
                    // A pending BingX validation result may replace the live
                    // session. Finish account allocation/refresh first, then
                    // read the settled session as the atomic owner scope.
                    if (!bingx.MatchesProfile(personalProfile) || bingx.Busy)
                        throw new InvalidOperationException("PERSONAL_BINGX_CONFIGURED_ACCOUNT_NOT_CONNECTED");
                    // Refreshes the live session's account through the current lease before
                    // reading its snapshot.
                    if (!await bingx.RefreshAccountSnapshot("BTC-USDT", Accounts, bingxLease))
                        throw new InvalidOperationException("PERSONAL_BINGX_PRIVATE_REFRESH_UNAVAILABLE");
                    if (bingx.Pending != null) throw new InvalidOperationException("PERSONAL_BINGX_COMMAND_OUTCOME_PENDING");
                    if (!Accounts.TryRead(new TradingContext(bingx.Connection, TradingMode.Real),
                        5d,
                        out TradingAccountSnapshot snapshot, out bool fresh))
                        throw new InvalidOperationException("PERSONAL_BINGX_STATE_MISSING");
                    RequireFlatObservation(snapshot, fresh, TradingAccountSnapshot.MonotonicSeconds);
                    observations.Add(snapshot);
                }
                else
                {
                    // When BingX development use is allowed, a configured profile must be
                    // connected live. The read-only path is not taken.
                    if (ExchangeDevelopment.CanUse("BINGX"))
                        throw new InvalidOperationException("PERSONAL_BINGX_CONFIGURED_ACCOUNT_NOT_CONNECTED");
                    // The read-only session is created once from the profile and reused. Its
                    // profile match is checked on every call because the vault may have changed.
                    personalBingXReadOnly ??= new BingXSession(personalProfile.ApiKey, personalProfile.ApiSecret,
                        personalProfile.Vst, Path.Combine(Application.persistentDataPath, "TickTerminalBench", "bingx", "accounts"), null);
                    if (!personalBingXReadOnly.MatchesProfile(personalProfile))
                        throw new InvalidOperationException("PERSONAL_BINGX_PROFILE_SCOPE_CHANGED");
                    // Command and fill submission remain blocked while this
                    // account owner is live-disconnected. Do not create or
                    // mutate live route identity. This capture relies on the
                    // gates above, reservation exclusivity, a normal account
                    // refresh, and a terminal control result; an exceptional
                    // client termination during the interval is failure.
                    double readOnlyObserved = await personalBingXReadOnly.CapturePersonalFlatReadOnlyAsync();
                    bingxReadOnlyObserved = readOnlyObserved;
                    // The vault is reloaded after the capture, and the profile must still match. A
                    // change during the await invalidates the result.
                    if (!vault.TryLoad(out BingXCredentialProfile afterProfile) ||
                        !personalBingXReadOnly.MatchesProfile(afterProfile))
                        throw new InvalidOperationException("PERSONAL_BINGX_PROFILE_SCOPE_CHANGED");
                }
            }
            else if (bingx != null || BingXCommandInFlight || BingXEntryReserved)
            {
                // With no BingX profile, a live session or reservation means the account scope
                // changed underneath the check.
                throw new InvalidOperationException("PERSONAL_BINGX_ACCOUNT_SCOPE_CHANGED");
            }
            // Rechecked after all awaits, since commands may have started while earlier steps were
            // awaiting.
            if (client.PersonalCheckPending || bingx?.Pending != null || bingx?.Busy == true)
                throw new InvalidOperationException("PERSONAL_COMMAND_OUTCOME_PENDING");

            // Every snapshot is re-validated against one later time, so each is still within five
            // seconds when the report is built.
            double observedNow = TradingAccountSnapshot.MonotonicSeconds;
            foreach (TradingAccountSnapshot snapshot in observations)
                RequireFlatObservation(snapshot, true, observedNow);
            if (bingxReadOnlyObserved is double readOnlyTime &&
                (observedNow < readOnlyTime || observedNow - readOnlyTime > 5d))
                throw new InvalidOperationException("PERSONAL_PRIVATE_STATE_INCOMPLETE_OR_STALE");
            // The report's age is the oldest observation. Example: Bybit at 100 s, BingX read-only
            // at 102 s and now 104 s give 4 s. observedAtMs is then wall-clock now minus 4000 ms,
            // which converts monotonic age into wall time.
            double age = observations.Count == 0 ? 0d : observations.Max(o => observedNow - o.ObservedAt);
            if (bingxReadOnlyObserved is double readOnly)
                age = Math.Max(age, observedNow - readOnly);
            long observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)(age * 1000);
            // The counts are fixed at zero and the flags true because every non-flat or incomplete
            // state has already thrown.
            return new PersonalFlatReport
            {
                selectionRevision = selectionRevision, observedAtMs = observedAtMs,
                complete = true, quiesced = true, positions = 0, workingOrders = 0, pendingCommands = 0
            };
        }

        // Captured before native dragging can mutate account projections.
        public ProtectionDrag CaptureLimitDrag(ChartTabContext tab, AccountOrder order)
            => CaptureLimitDrag(tab, order, false);

        /// <summary>
        /// Captures a BingX limit-order drag only when trading is enabled and no training, install
        /// or environment change is active. The tab view must be fresh and in the BingX context,
        /// and must hold this exact order object. The exchange must report it as draggable, with a
        /// positive price. The public overload passes ownReservation false, so the shared
        /// BingXCommandInFlight gate applies. True checks only this component's own command flags.
        /// The capture records binding, revision, permission revision, lease and position mode.
        /// </summary>
        ProtectionDrag CaptureLimitDrag(ChartTabContext tab, AccountOrder order, bool ownReservation)
        {
            if (!TrainingSession.Enabled && !TerminalUpdateManager.InstallationRequested && BingXTradingEnabled
                && !(ownReservation ? singleCommandInFlight || batchInFlight || entryPreparationInFlight || accountResolutionInFlight : BingXCommandInFlight)
                && !bingxEnvironmentChangeInFlight
                && TryReadTabAccount(tab, out var view, out bool fresh)
                && fresh && order != null
                && view.Snapshot.Context.Equals(BingXContext.Value)
                && view.Orders.Any(o => ReferenceEquals(o, order))
                && bingx.Orders.FirstOrDefault(o => o.Id == order.ExchangeId && o.Symbol == tab.Instrument.Symbol)
                    is BingXOpenOrder open && bingx.CanDragLimit(open)
                && order.Price is > 0m)
                return new ProtectionDrag
                {
                    Tab = tab, Binding = tab.TradingRevision, Revision = view.Snapshot.Revision, Started = CommandClock(),
                    PermissionRevision = bingxPermissionRevision, Lease = bingxLease,
                    Mode = bingx.Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay, Order = order, Limit = true
                };
            // Null when any gate fails, so no drag starts.
            return null;
        }

        public ProtectionDrag CaptureProtectionDrag(ChartTabContext tab, AccountPosition position, bool stop)
            => CaptureProtectionDrag(tab, position, stop, false);
    }
}
