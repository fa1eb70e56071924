/*
 * Holds the exchange-account side of a Unity trading component. It records which exchange user id
 * a signed reply proves and decides whether a scope's account is excluded from this client. It
 * also arbitrates between native account reads and legacy HTTP reconciliation.
 * RefreshFullAccountAsync recovers pending routed entries, cancellations and moves from their
 * journals, then takes a full snapshot and checks it against locally known orders and positions.
 * It publishes that snapshot with a stamp of generations and revisions, which
 * RestAccountStampMatches compares later. A native read owner can only be installed once no HTTP
 * reconciliation or wallet request is running, and reconciliation skips while that owner holds its
 * lease. Limit moves go through SubmitLimitAmendAsync, which resizes entry orders within a
 * notional budget and keeps one live permit per order id.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using System.Threading.Tasks;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Lynx.TradingV2;
using Lynx.TradingAdapters.Bybit;
using NativeAdapter = Lynx.TradingAdapters.Native;
using Lynx.Trading;
using Lynx.Trading.Contracts;

namespace TickTerminalBench
{
    public sealed partial class BybitPrivateClient : MonoBehaviour
    {
        /// <summary>
        /// Decimal user id from the last reply that proved one, or null when the last reply did
        /// not.
        /// </summary>
        string a02AuthenticatedUid;
        public string A02AuthenticatedUid
        {
            // Read under the shared A02HostExecutionAuthority.Gate lock.
            get { lock (A02HostExecutionAuthority.Gate) { return a02AuthenticatedUid; } }
        }

        /// <summary>
        /// Keeps the uid only when the raw reply has exactly one "retCode" key and exactly one
        /// "userID" key, retCode is 0 and userID is positive; any other reply clears the stored uid
        /// to null. For example, a reply with retCode 0 and userID 123 stores "123", but the same
        /// reply with userID repeated stores null.
        /// </summary>
        void A02RecordAuthenticatedUid(string exactReply)
        {
            var parsed = JsonUtility.FromJson<A02UidEnvelope>(exactReply);
            // Counting raw key occurrences catches replies where a key is missing or repeated,
            // which the parse alone hides: JsonUtility leaves a missing retCode at 0, which would
            // otherwise pass as success.
            bool has = Regex.Matches(exactReply, "\"retCode\"\\s*:").Count == 1
                && Regex.Matches(exactReply, "\"userID\"\\s*:").Count == 1;
            // A null result lifts the comparison with 0 to false, so a reply without a result
            // object clears the uid.
            a02AuthenticatedUid = has && parsed != null && parsed.retCode == 0 && parsed.result?.userID > 0
                ? parsed.result.userID.ToString(CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Returns true when this client cannot act for the scope's account, either because the
        /// environment differs or because the authenticated uid differs. For the same account it
        /// returns true only once trading is disabled and no native owner, pending mutation or
        /// entry permit remains. Without credentials only those in-flight counters matter. A
        /// signed-in client whose uid is unknown returns false.
        /// </summary>
        internal bool A02ExclusionEstablished(Lynx.TradingV2.A02Scope original)
        {
            // The scope's environment is compared with the literal "testnet" or "mainnet" chosen
            // from UseTestnet.
            if (original.Environment != (UseTestnet ? "testnet" : "mainnet")) return true;
            if (!HasCredentials)
                return pendingMutationRequests == 0 && entryPermits.Count == 0 && !nativeExecutionOwnerActive;
            if (string.IsNullOrEmpty(a02AuthenticatedUid)) return false;
            return a02AuthenticatedUid != original.AccountUid
                || (!TradingEnabled && !nativeExecutionOwnerActive
                    && pendingMutationRequests == 0 && entryPermits.Count == 0);
        }

        // The exchange's REST origins; LYNX_BYBIT_API_URL (read by 007) points both at another origin.
        static string MainnetRestBaseUrl => BybitNativeHttp.VenueOrigin(false).GetLeftPart(UriPartial.Authority);
        static string TestnetRestBaseUrl => BybitNativeHttp.VenueOrigin(true).GetLeftPart(UriPartial.Authority);
        const string RecvWindow = "5000";

        internal HttpClient TransportOverride;

        public BybitInstrumentRules instrumentRules;
        public RealOrderStateManager orderState;
        public BybitPrivateWebSocket privateWebSocket;
        public LicenseClient licenseClient;
        UserDataStore dataStore;
        /// <summary>
        /// connectionGeneration is captured by async methods and compared after each await to
        /// detect a reconnect or account change.
        /// </summary>
        int orderSequence;
        int privateRequestSequence;
        /// <summary>
        /// Counted by A02ExclusionEstablished: any pending mutation keeps exclusion false for the
        /// same account.
        /// </summary>
        int pendingMutationRequests;
        int connectionGeneration;
        bool connectionTestBusy;
        double nextConnectionRetry;
        internal string LastMarketFeedbackId;
        internal string LastMarketFeedbackSymbol;
        internal int LastMarketFeedbackGeneration;
        internal double LastMarketFeedbackAt;

        string cancelAccount;
        string cancelPath;
        string cancelKey;
        bool cancelEnvironment;
        bool cancelBusy;
        bool cancelStorageFailed;
        internal string CancelJournalOverride;
        internal Func<HttpMethod, string, string, Task<string>> CancelTransportOverride;
        string chaseAccount;
        string chaseJournalPath;
        string chaseKey;
        bool chaseEnvironment;
        bool chaseStorageFailed;
        internal string ChaseJournalOverride;
        bool chaseQuitRequested;

        /// <summary>
        /// Blocks a new native read owner unless retainExclusiveRead is set, and keeps exclusion
        /// false while set.
        /// </summary>
        volatile bool nativeExecutionOwnerActive;
        volatile bool nativeExecutionOwnerReady;
        LegacyConnectionObserver exchangeSessionObserver;
        TerminalExchangeSessions exchangeRoot;

        // Native reads and HTTP mutation share one adapter-local account
        // snapshot; the native side must not start while legacy HTTP is in
        // flight, and HTTP must not interleave with a native read.
        NativeAccountReadLease accountReadLease;
        /// <summary>
        /// Set for the whole of RefreshFullAccountAsync; native acquisition waits for it to clear,
        /// and maintenance will not start a second pass while it is set.
        /// </summary>
        bool accountReconciliationBusy;
        /// <summary>
        /// True while a native lease is installed; the lease's release callback clears it.
        /// </summary>
        internal bool NativeAccountReadsOwned => accountReadLease != null;

        /// <summary>
        /// Installs a native read lease before waiting, then waits up to 10 seconds, or until the
        /// token fires, for any wallet request and HTTP reconciliation to drain. It returns an
        /// owner bundling the lease, a warm service and a factory for the contract adapter.
        /// Preconditions: connected, credentials present, context owned at the current generation,
        /// no existing lease, and no active native owner unless retainExclusiveRead is set. Any
        /// failure disposes the lease and rethrows.
        /// </summary>
        internal async System.Threading.Tasks.Task<NativeAccountReadOwner> AcquireNativeAccountReadOwnerAsync(
            Lynx.Trading.TradingContext context,
            long generation,
            System.Net.Http.HttpClient http,
            Lynx.Trading.Contracts.IExecutionClock clock,
            NativeAdapter.NativeQuotaScheduler limiter,
            string quota,
            Func<bool> currentLease,
            Func<bool> entitled,
            Func<bool> recovered,
            System.Threading.CancellationToken token,
            bool retainExclusiveRead = false)
        {
            // Captured so every validity check made later by the lease, warm service and adapter
            // fails after a reconnect.
            int captured = connectionGeneration;
            if (!IsConnected || !HasCredentials || !OwnsExecutionContext(context, captured) || accountReadLease != null
                || (nativeExecutionOwnerActive && !retainExclusiveRead))
                throw new InvalidOperationException("A connected captured account without another read owner is required.");
            // Declared null first so the release lambda can refer to it; the callback clears
            // accountReadLease only if it still holds this lease, so a stale dispose cannot drop a
            // newer one.
            NativeAccountReadLease lease = null;
            lease = new NativeAccountReadLease(context, generation, () =>
                IsConnected && HasCredentials && OwnsExecutionContext(context, captured) && currentLease != null && currentLease(),
                () => { if (ReferenceEquals(accountReadLease, lease)) accountReadLease = null; });
            // Installing the lease first makes NativeAccountReadsOwned true, so maintenance and
            // RefreshFullAccountAsync start nothing new while the in-flight work drains.
            accountReadLease = lease;
            try
            {
                using (var deadline = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    deadline.CancelAfter(TimeSpan.FromSeconds(10));
                    // Polls every 20 ms; the loop treats -1 as no wallet request in flight.
                    // Timeout or cancellation throws out of Delay into the catch below.
                    while (walletRequestGeneration != -1 || accountReconciliationBusy)
                        await System.Threading.Tasks.Task.Delay(20, deadline.Token);
                    // The wait may span a reconnect or a lost lease, so validity is rechecked
                    // before any transport is built.
                    if (!lease.IsCurrent) throw new System.OperationCanceledException();
                    var transport = new BybitNativeHttp(http, new Uri(UseTestnet
                        ? TestnetRestBaseUrl : MainnetRestBaseUrl), ApiKey, ApiSecret);
                    var warm = new BybitWarmService(context, generation, transport, clock, limiter, quota,
                        () => IsConnected && HasCredentials && OwnsExecutionContext(context, captured)
                            && currentLease != null && currentLease(),
                        () => entitled != null && entitled(), recovered);
                    // The adapter is ready only while entitled, recovered, owning the captured
                    // context under the caller's lease, and with the warm service's clock verified.
                    return new NativeAccountReadOwner(lease, warm, observer =>
                    {
                        var adapter = new BybitContractAdapter(context, generation, transport, clock, limiter,
                            () => currentLease != null && currentLease() && (recovered == null || recovered())
                                && (entitled == null || entitled()) && OwnsExecutionContext(context, captured)
                                && warm.VerifiedClock.Ready,
                            () => warm.VerifiedClock.Timestamp, warm.ObservedPositionMode, observer, quota);
                        // The warm service hands the adapter its rules and position rows.
                        warm.BindAdapter(adapter);
                        return adapter;
                    });
                }
            }
            catch { lease.Dispose(); throw; }
        }
        double nextAccountObservation;
        /// <summary>
        /// Incremented once per snapshot taken by RefreshFullAccountAsync.
        /// </summary>
        long accountObservationRevision;
        SessionLease registeredExecutionLease;
        long sessionObservationGeneration;

        TradingIntentJournal routedIntents;
        string routedIntentPath;
        bool routedEntryBusy;
        string accountingKey;
        string accountingId;
        bool accountingEnvironment;
        int executionRecoveryCursor;
        bool executionRecoveryBusy;
        long nextExecutionRecovery;
        bool orderRecoveryBusy;
        bool positionRecoveryBusy;
        TradingIntentJournal routedCancellations;
        string routedCancellationPath;
        TradingIntentJournal routedMoves;
        string routedMovePath;
        TradingIntentJournal routedProtection;
        string routedProtectionPath;
        double nextWalletPoll;
        /// <summary>
        /// hasRestAccount becomes true on the first publish and is not cleared here;
        /// restAccountValid is dropped by InvalidateRestAccount.
        /// </summary>
        bool hasRestAccount;
        bool restAccountValid;
        double nextAccountReconciliation;
        /// <summary>
        /// These stamp fields record the captured inputs of the last published snapshot and are
        /// what RestAccountStampMatches compares.
        /// </summary>
        long restStateRevision;
        long accountWriteRevision;
        long restWriteRevision;
        int restStreamGeneration;
        int restClientGeneration;
        SessionLease restAccountLease;
        internal Func<bool> AccountStreamReadyOverride;
        internal Func<int> AccountStreamGenerationOverride;
        /// <summary>
        /// Overrides take precedence; with neither an override nor a socket, the stream reads as
        /// not ready and its generation as -1.
        /// </summary>
        bool AccountStreamReady => AccountStreamReadyOverride?.Invoke()
            ?? privateWebSocket != null && privateWebSocket.IsAccountReconciliationReady;
        int AccountStreamGeneration => AccountStreamGenerationOverride?.Invoke()
            ?? privateWebSocket?.SessionGeneration ?? -1;
        /// <summary>
        /// True when any protection, move or cancellation is pending, or when the routed-intent
        /// journal has unresolved entries. A missing directory or journal file means false. Any
        /// exception while checking returns true, so a failed read blocks instead of permitting.
        /// </summary>
        public bool HasPendingRoutedEntry
        {
            get
            {
                try
                {
                    if (HasPendingRoutedProtection || HasPendingRoutedMove || HasPendingRoutedCancellation) return true;
                    string directory = orderState?.AccountJournalDirectory;
                    if (directory == null
                        || !System.IO.File.Exists(System.IO.Path.Combine(directory, "routed-intents.tsv"))) return false;
                    return RoutedJournal().HasUnresolved;
                }
                catch { return true; }
            }
        }
        /// <summary>
        /// Invalidates the published snapshot for the observed session when that lease is valid. It
        /// also drops restAccountValid and zeroes the next reconciliation time, so maintenance
        /// schedules a new pass at once. With no exchangeRoot it does nothing at all.
        /// </summary>
        internal void InvalidateRestAccount()
        {
            if (exchangeRoot == null) return;
            SessionLease x = ObservedExchangeSession;
            if (x.IsValid) exchangeRoot.Accounts.Invalidate(x, new TradingContext(x.Connection, TradingMode.Real));
            if (restAccountValid) { restAccountValid = false; nextAccountReconciliation = 0; }
        }
        /// <summary>
        /// Matches only while the published snapshot is still valid, its lease is current, and the
        /// connection and stream generations are unchanged. Neither the order-state revision nor
        /// the account write revision may have moved since publish. For example, any local order
        /// update that bumps AccountRevision makes this false.
        /// </summary>
        bool RestAccountStampMatches() => restAccountValid
            && exchangeRoot != null && exchangeRoot.Registry.IsCurrent(restAccountLease)
            && restClientGeneration == connectionGeneration && AccountStreamReady
            && restStreamGeneration == AccountStreamGeneration
            && restStateRevision == orderState.AccountRevision && restWriteRevision == accountWriteRevision;
        /// <summary>
        /// With no session observer the routed stream counts as current.
        /// </summary>
        internal bool RoutedAccountStreamCurrent => exchangeSessionObserver == null || (AccountStreamReady && RestAccountStampMatches());
        /// <summary>
        /// A stale stamp is invalidated first, then a background pass starts only when due, with
        /// credentials, a live connection, a ready stream and a valid session, no native owner, no
        /// pass running and no training session.
        /// </summary>
        void MaintainAccountReconciliation()
        {
            if (hasRestAccount && !RestAccountStampMatches()) InvalidateRestAccount();
            if (NativeAccountReadsOwned || accountReconciliationBusy || TrainingSession.Enabled || !HasCredentials || !IsConnected || !AccountStreamReady
                || exchangeRoot == null || !ObservedExchangeSession.IsValid || Time.realtimeSinceStartupAsDouble < nextAccountReconciliation) return;
            // The task is discarded; RefreshFullAccountAsync catches its own failures and reports
            // them through the status text.
            _ = RefreshFullAccountAsync();
        }

        /// <summary>
        /// Captures the lease, connection generation, stream generation, account revision and write
        /// revision; Assert rechecks all of them after each await and throws on any change. The
        /// order is: recover routed entries, cancellations and moves, take a snapshot, verify that
        /// every known working order and open position is present, reconcile protection, then
        /// publish. Success schedules the next pass in 10 seconds; failure invalidates the snapshot
        /// and retries in 5.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> RefreshFullAccountAsync()
        {
            if (NativeAccountReadsOwned || accountReconciliationBusy || exchangeRoot == null || !IsConnected || !HasCredentials
                || TrainingSession.Enabled || !AccountStreamReady)
                return false;
            SessionLease lease = ObservedExchangeSession;
            if (!exchangeRoot.Registry.IsCurrent(lease)) return false;
            var context = new TradingContext(lease.Connection, TradingMode.Real);
            int generation = connectionGeneration;
            int stream = AccountStreamGeneration;
            long revision = orderState.AccountRevision;
            long writes = accountWriteRevision;
            bool success = false;
            double began = TradingAccountSnapshot.MonotonicSeconds;
            accountReconciliationBusy = true;
            // Invalidating up front keeps the previous snapshot from being used while this one is
            // rebuilt.
            InvalidateRestAccount();
            AccountReconciliationStatus = "Reconciling USDT linear account";
            try
            {
                void Assert()
                {
                    if (!IsConnected || !HasCredentials || !OwnsExecutionContext(context, generation) || !exchangeRoot.Registry.IsCurrent(lease)
                        || connectionGeneration != generation || !AccountStreamReady || AccountStreamGeneration != stream
                        || orderState.AccountRevision != revision || accountWriteRevision != writes)
                        throw new InvalidOperationException("Account input changed during reconciliation.");
                }
                Assert();
                // The reader receives Assert too, so it can abort between its own requests.
                var reader = new BybitAccountReader((path, query) => SendSignedAsync(HttpMethod.Get, path, query),
                    () => ExchangeClock.UtcNowMs, Assert);

                string directory = orderState.AccountJournalDirectory;
                // Recover an exchange-owned order before the full snapshot.
                if (directory != null && System.IO.File.Exists(System.IO.Path.Combine(directory, "routed-intents.tsv")))
                {
                    var journal = RoutedJournal();
                    foreach (var pending in journal.Pending())
                    {
                        XElement order = await reader.FindIntent(context, pending.Value, pending.Key, false);
                        // No record on the exchange yet; the intent stays pending for a later
                        // pass.
                        if (order == null) continue;
                        Assert();
                        string exchangeStatus = BybitAccountReader.Text(order, "orderStatus");
                        string orderType = BybitAccountReader.Text(order, "orderType");
                        if (orderType != "Market" && orderType != "Limit") throw new FormatException("Unknown recovered order type.");
                        RealOrderStateManager.RealOrderState known = orderState.Orders.FirstOrDefault(candidate =>
                            candidate.OrderLinkId == pending.Key && candidate.Symbol == pending.Value);
                        // A locally terminal order must agree with the exchange, where
                        // PartiallyFilledCanceled and Deactivated count as Cancelled. For example,
                        // a local Filled against an exchange Cancelled throws and aborts the whole
                        // pass.
                        if (known != null && (known.Status == RealOrderStateManager.RealOrderStatus.Filled
                            || known.Status == RealOrderStateManager.RealOrderStatus.Cancelled
                            || known.Status == RealOrderStateManager.RealOrderStatus.Rejected))
                        {
                            string expected = exchangeStatus == "PartiallyFilledCanceled" || exchangeStatus == "Deactivated"
                                ? "Cancelled" : exchangeStatus;
                            if (known.Status.ToString() != expected) throw new InvalidOperationException("Recovered order contradicts known terminal state.");
                        }
                        float qty = BybitAccountReader.StateNumber(order, "qty");
                        float price = BybitAccountReader.StateNumber(order, "price");
                        bool reduceOnly = BybitAccountReader.OptionalFlag(order, "reduceOnly");
                        bool closeOnTrigger = BybitAccountReader.OptionalFlag(order, "closeOnTrigger");
                        orderState.ApplyOrderUpdate(pending.Key, BybitAccountReader.Text(order, "orderId"), pending.Value,
                            BybitAccountReader.Text(order, "side"), orderType, qty, price, exchangeStatus,
                            "Recovered routed intent from Bybit");
                        orderState.SetOrderProtection(pending.Key, BybitAccountReader.Text(order, "orderId"),
                            reduceOnly, closeOnTrigger);
                        // Every local row with this link id and symbol loses its
                        // unknown-confirmation flag, not only the first match.
                        foreach (RealOrderStateManager.RealOrderState recovered in orderState.Orders)
                            if (recovered.OrderLinkId == pending.Key && recovered.Symbol == pending.Value)
                                recovered.ConfirmationUnknown = false;
                        // Any status other than Rejected, including Cancelled, completes the
                        // intent as Accepted, because the exchange did receive the order.
                        journal.Complete(pending.Key, pending.Value, exchangeStatus == "Rejected"
                            ? TradingCommandOutcome.Rejected : TradingCommandOutcome.Confirmed);
                        // The local update bumps AccountRevision itself, so the revision is
                        // re-captured; without this the next Assert would throw on this pass's own
                        // write.
                        revision = orderState.AccountRevision;
                    }
                }

                if (directory != null && System.IO.File.Exists(System.IO.Path.Combine(directory, "routed-cancellations.tsv")))
                {
                    var journal = CancellationJournal();
                    foreach (var pending in journal.Pending())
                    {
                        string target = journal.Target(pending.Key);
                        // A pending cancellation with no target fails the whole pass rather than
                        // being skipped.
                        if (string.IsNullOrEmpty(target)) throw new System.IO.IOException("Cancellation target missing.");
                        XElement order = await reader.FindIntent(context, pending.Value, target, true);
                        if (order == null) continue;
                        Assert();
                        string exchangeStatus = BybitAccountReader.Text(order, "orderStatus");
                        bool terminalCancel = exchangeStatus == "Cancelled" || exchangeStatus == "PartiallyFilledCanceled" || exchangeStatus == "Deactivated";
                        // An order that is still working leaves its cancellation pending.
                        if (!terminalCancel && exchangeStatus != "Filled" && exchangeStatus != "Rejected") continue;
                        RealOrderStateManager.RealOrderState known = orderState.Orders.FirstOrDefault(candidate =>
                            candidate.ExchangeOrderId == target && candidate.Symbol == pending.Value);
                        string expected = terminalCancel ? "Cancelled" : exchangeStatus;
                        if (known != null && (known.Status == RealOrderStateManager.RealOrderStatus.Filled
                            || known.Status == RealOrderStateManager.RealOrderStatus.Cancelled
                            || known.Status == RealOrderStateManager.RealOrderStatus.Rejected)
                            && known.Status.ToString() != expected)
                            throw new InvalidOperationException("Cancellation recovery contradicts known order state.");
                        string orderType = BybitAccountReader.Text(order, "orderType");
                        string orderLink = BybitAccountReader.Text(order, "orderLinkId");
                        if (orderType != "Limit" && orderType != "Market") throw new FormatException("Invalid recovered order type.");
                        float qty = BybitAccountReader.StateNumber(order, "qty");
                        float price = BybitAccountReader.StateNumber(order, "price");
                        bool reduceOnly = BybitAccountReader.OptionalFlag(order, "reduceOnly");
                        bool closeOnTrigger = BybitAccountReader.OptionalFlag(order, "closeOnTrigger");
                        orderState.ApplyOrderUpdate(orderLink, target, pending.Value, BybitAccountReader.Text(order, "side"),
                            orderType, qty, price, exchangeStatus, "Reconciled cancellation target");
                        orderState.SetOrderProtection(orderLink, target, reduceOnly, closeOnTrigger);
                        // A terminal cancel completes as Accepted; an order that ended Filled or
                        // Rejected means the cancel did not take effect, so it completes as
                        // Rejected.
                        journal.Complete(pending.Key, pending.Value, terminalCancel ? TradingCommandOutcome.Confirmed : TradingCommandOutcome.Rejected);
                        revision = orderState.AccountRevision;
                    }
                }
                // Moves are repaired after entries and cancellations; the callback only sets the
                // status text.
                await ReconcileRoutedMoves(reader, context, Assert, () => { AccountReconciliationStatus = HasPendingRoutedEntry ? "Move repaired; verification required" : "Move repaired and account reconciled"; });

                double completed = TradingAccountSnapshot.MonotonicSeconds;
                TradingAccountSnapshot snapshot = await reader.Snapshot(context, ++accountObservationRevision, completed);
                Assert();
                // Each locally working order must appear on the same symbol by exchange id or link
                // id. A missing one triggers a chart-order reconcile for that symbol and fails the
                // pass, so no partial snapshot is published.
                foreach (RealOrderStateManager.RealOrderState order in orderState.Orders)
                    if (TradeStateSimulator.IsWorkingOrder(order) && !snapshot.Orders.Any(row => row.Instrument.Symbol == order.Symbol
                        && ((!string.IsNullOrEmpty(order.ExchangeOrderId) && row.ExchangeId == order.ExchangeOrderId)
                        || (!string.IsNullOrEmpty(order.OrderLinkId) && row.ClientId == order.OrderLinkId))))
                    { ReconcileChartOrders(order.Symbol); throw new InvalidOperationException("Known order missing from account inventory."); }
                // Each local position with size above 0 must have a positive-quantity row on the
                // same symbol, or that symbol's position is reconciled and the pass fails.
                foreach (RealOrderStateManager.RealPositionState position in orderState.Positions)
                    if (position.Size > 0 && !snapshot.Positions.Any(row => row.Key.Instrument.Symbol == position.Symbol && row.Quantity > 0))
                    { ReconcilePositionAsync(position.Symbol); throw new InvalidOperationException("Known position missing from account inventory."); }
                ReconcileRoutedProtection(snapshot);
                // A superseded publish counts as a failure and leaves the stamp unset.
                if (!exchangeRoot.Accounts.Publish(lease, snapshot)) throw new InvalidOperationException("Snapshot was superseded.");
                hasRestAccount = restAccountValid = true;
                restAccountLease = lease;
                // revision is the value last re-captured after this pass's own recovery writes, so
                // those writes do not break the stamp.
                restStateRevision = revision;
                restWriteRevision = writes;
                restClientGeneration = generation;
                restStreamGeneration = stream;
                AccountReconciliationStatus = HasPendingRoutedEntry ? "Account read; unresolved intent remains blocked" : "USDT linear account reconciled";
                success = true;
                return true;
            }
            catch (Exception exception)
            {
                // Only the exception's type name reaches the status text.
                exchangeRoot?.Accounts.Invalidate(lease, context);
                AccountReconciliationStatus = "Account reconciliation pending: " + exception.GetType().Name;
                return false;
            }
            finally
            {
                accountReconciliationBusy = false;
                // Measured in realtime seconds since startup.
                nextAccountReconciliation = Time.realtimeSinceStartupAsDouble + (success ? 10 : 5);
            }
        }
        /// <summary>
        /// Returns the first order whose link id matches, without checking its type; null when
        /// there is no order state or no match.
        /// </summary>
        public RealOrderStateManager.RealOrderState FindLimitOrder(string id)
        {
            if (orderState != null) foreach (var order in orderState.Orders) if (order.OrderLinkId == id) return order;
            return null;
        }

        /// <summary>
        /// Cancels the live amend permit of every order on the symbol that has a link id.
        /// </summary>
        void CancelAmendRequests(string symbol)
        {
            if (orderState == null) return;
            foreach (var order in orderState.Orders)
                if (order.Symbol == symbol && !string.IsNullOrEmpty(order.OrderLinkId)
                    && amendPermits.TryGetValue(order.OrderLinkId, out var permit)) permit.Cancel();
        }

        /// <summary>
        /// The amend is confirmed only after the submission was accepted; otherwise the
        /// submission's rejection and message are returned.
        /// </summary>
        public async Task<(bool Applied,bool Rejected,string Message)> AmendLimitPriceAsync(string id,float requestedPrice)
        {
            var submitted=await SubmitLimitAmendAsync(id,requestedPrice); if(!submitted.Accepted)return(false,submitted.Rejected,submitted.Message);
            return await ConfirmLimitAmendAsync(submitted);
        }

        /// <summary>
        /// Checks tradability, order status and instrument rules, normalizes the price, resizes
        /// entry moves within budget, and recomputes TP/SL. It then revalidates, versions the
        /// request and sends it. Rejected is true for every definite refusal; it is false only when
        /// the request was sent but the connection changed before the reply was handled.
        /// </summary>
        public async Task<AmendReceipt> SubmitLimitAmendAsync(string id,float requestedPrice)
        {
            RealOrderStateManager.RealOrderState order=FindLimitOrder(id);
            using OrderCommandTrace commandTrace=new OrderCommandTrace("amend_client",order?.Symbol??"");
            OrderCommandTrace.Note("amend_intent","link="+id+" price="+requestedPrice.ToString(CultureInfo.InvariantCulture));
            string symbol;
            if(order==null||!CanTrade(order.Symbol,out symbol))return new AmendReceipt(false,true,"MOVE BLOCKED | "+Status,"","",0f,0,0,0f);
            int generation=connectionGeneration;
            if(order.Status!=RealOrderStateManager.RealOrderStatus.Accepted&&order.Status!=RealOrderStateManager.RealOrderStatus.PartiallyFilled)return new AmendReceipt(false,true,"Order is no longer amendable","","",0f,0,0,0f);
            // Loading rules awaits, so the generation is rechecked after it.
            if(instrumentRules==null||!await EnsureInstrumentRulesAsync(symbol)||generation!=connectionGeneration)return new AmendReceipt(false,true,"Instrument/account changed","","",0f,0,0,0f);
            float price=instrumentRules.NormalizePrice(symbol,requestedPrice);
            // An entry move is neither reduce-only nor close-on-trigger; other moves keep their
            // size, and the body receives 0 as quantity.
            bool entryMove=!order.ReduceOnly&&!order.CloseOnTrigger;
            // An entry that has any fill cannot be moved; only its remainder can be cancelled.
            if(entryMove&&(order.Status==RealOrderStateManager.RealOrderStatus.PartiallyFilled||order.HasExecution))return new AmendReceipt(false,true,"MOVE BLOCKED | Entry already partially filled; cancel remaining entry","","",0f,0,0,0f);
            float qty=order.Qty;
            if(entryMove)
            {
                // The budget is fixed once from the first Qty times Price, so later moves keep
                // notional rather than size. For example, 2 at 100 gives a budget of 200, and a
                // licence maximum of 150 then caps the permitted budget at 150.
                if(order.EntryNotionalBudget<=0d)order.EntryNotionalBudget=order.Qty*(double)order.Price;
                double permittedBudget=order.EntryNotionalBudget;
                // The licence cap applies only when validated, not unlimited, and positive.
                if(licenseClient!=null&&licenseClient.IsValidated&&!licenseClient.UnlimitedTrading&&licenseClient.MaxOrderNotionalUsd>0f)permittedBudget=Math.Min(permittedBudget,licenseClient.MaxOrderNotionalUsd);
                if(!instrumentRules.TryGetRule(symbol,out var rule))return new AmendReceipt(false,true,"Instrument rules unavailable","","",0f,0,0,0f);
                // The size cap is the smaller of Qty and the last amended size.
                qty=BudgetedAmendQty(permittedBudget,price,order.AmendQtyCeiling>0f?Math.Min(order.Qty,order.AmendQtyCeiling):order.Qty,rule.QtyStep);
            }
            // The licence notional check runs only for entry moves.
            string orderError;if(!instrumentRules.ValidateOrder(symbol,qty,price,false,out orderError)||(entryMove&&!IsOrderNotionalLicensed(qty*price,out orderError)))return new AmendReceipt(false,true,"MOVE BLOCKED | "+orderError,"","",0f,0,0,0f);
            float takeProfit=0f;
            float stopLoss=0f;
            // TP/SL are recomputed only for accepted buy orders; other moves send 0 for both. For
            // example, a new price of 100 with TakeProfitFraction 0.02 gives TP 102 before
            // normalization, and StopLossFraction 0.01 gives SL 99.
            if(order.Status==RealOrderStateManager.RealOrderStatus.Accepted&&order.Side=="Buy")
            {
                if(order.TakeProfitFraction>0f)takeProfit=instrumentRules.NormalizePrice(symbol,price*(1f+order.TakeProfitFraction));
                // A manual TP at or below the new price blocks the move.
                if(order.ManualTakeProfit>0f){float manual=instrumentRules.NormalizePrice(symbol,order.ManualTakeProfit);if(manual<=price)return new AmendReceipt(false,true,"MOVE BLOCKED | price reaches Smart TP target","","",0f,0,0,0f);takeProfit=manual;}
                if(order.StopLossFraction>0f)stopLoss=instrumentRules.NormalizePrice(symbol,price*(1f-order.StopLossFraction));
            }
            string body=BuildLimitAmendBody(symbol,id,price,takeProfit,stopLoss,entryMove?qty:0f);
            // The ceiling is recorded before sending, so it stays even if the request fails.
            if(entryMove)order.AmendQtyCeiling=qty;
            OrderCommandTrace.Note("amend_sizing","budget="+order.EntryNotionalBudget+" qty="+qty+" price="+price+" notional="+((double)qty*(double)price));
            // Independent mutations may overlap. Revalidate only immediately
            // before reserving the stale-response order for this exact id.
            if(!CanTrade(symbol,out _)||generation!=connectionGeneration||order.Status==RealOrderStateManager.RealOrderStatus.CancelRequested)return new AmendReceipt(false,true,"Move superseded by cancel/account change","","",0f,0,0,0f);
            // Each submission for an id gets the next version, carried in the receipt; any earlier
            // permit for the same id is cancelled so only the newest request stays live.
            int version=amendVersions.TryGetValue(id,out int previousVersion)?previousVersion+1:1;amendVersions[id]=version;
            if(amendPermits.TryGetValue(id,out var previousPermit))previousPermit.Cancel();
            var permit=new System.Threading.CancellationTokenSource();amendPermits[id]=permit;string response;
            // A newer submission may already have replaced the permit, so it is removed only if it
            // is still this one; it is disposed in either case.
            try{response=await SendSignedAsync(HttpMethod.Post,"/v5/order/amend",body,id,permit.Token);}finally{if(amendPermits.TryGetValue(id,out var active)&&active==permit)amendPermits.Remove(id);permit.Dispose();}
            if(!IsBybitOk(response))return new AmendReceipt(false,true,"MOVE REJECTED | "+ExtractRetMsg(response),"","",0f,0,0,0f);
            // Sent and accepted, but the account changed meanwhile, so it is neither applied nor
            // rejected.
            if(generation!=connectionGeneration)return new AmendReceipt(false,false,"MOVE NOT CONFIRMED | account changed","","",0f,0,0,0f);
            return new AmendReceipt(true,false,"LIMIT MOVE REQUEST ACCEPTED",id,symbol,price,version,generation,qty);
        }
    }
}
