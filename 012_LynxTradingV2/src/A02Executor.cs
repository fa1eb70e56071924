/*
 * Drives one captured order intent through admission, a durable send claim, a single send and
 * exact reconciliation, all on the thread that created the executor. Public entry points and async
 * continuations only enqueue closures through Post. Pump drains up to 64 of them, finishes any
 * completed store flush, then applies deadlines and schedules status queries. An admission read
 * prepares the terms and a final read re-checks them, and Persist must finish flushing the
 * PossibleSend claim before Invoke hands the request to the transport. The shared fence counter,
 * the authority epoch and the overflow flag are compared at every async boundary, so an
 * invalidation in between turns the pending step into a refusal or Unknown.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lynx.TradingV2
{ 
    /// <summary>
    /// Holds at most one unresolved operation at a time. Its mutable state is touched only by
    /// closures that Pump runs on the owner thread. The exceptions are fence and overflow, which
    /// use Interlocked operations.
    /// </summary>
    public sealed class A02Executor : IDisposable
    {
        readonly A02Scope account;
        readonly A02Store store;
        readonly IA02Sources sources;
        readonly A02CreateTransport transport;
        readonly Func<double> clock;
        readonly A02ExecutionAuthority authority;
        /// <summary>
        /// Closures waiting for Pump, guarded by their own lock. Post caps the queue at 64 entries.
        /// </summary>
        readonly Queue<Action> dispatcher = new Queue<Action>();
        /// <summary>
        /// Thread captured at construction. CheckThread requires Pump and Dispose to run on it.
        /// </summary>
        readonly int thread = System.Threading.Thread.CurrentThread.ManagedThreadId;
        /// <summary>
        /// Its token goes to every source, store-read and transport call, and Dispose cancels it.
        /// </summary>
        readonly System.Threading.CancellationTokenSource lifetime = new System.Threading.CancellationTokenSource();
        /// <summary>
        /// The fence is bumped by Revoke, InvalidateSources, overflow and Dispose. Reads and
        /// invocations snapshot it and abort if it moved. overflow is an int flag so it can be set
        /// and read with Interlocked/Volatile.
        /// </summary>
        A02Operation operation; A02Facts finalFacts; long fence, authorizationEpoch; int overflow;
        /// <summary>
        /// reading and querying stop overlapping async calls. committing and dirtyCommit merge
        /// writes made during a flush. invoked marks that the transport step began, or may have
        /// begun before a restart.
        /// </summary>
        bool disposed, reading, committing, dirtyCommit, querying, invoked, resourceExpired, awaitingReceipt;
        /// <summary>
        /// invokeAt starts the 5-second receipt timeout. nextQuery holds status polls to one every
        /// 2 seconds.
        /// </summary>
        double invokeAt, nextQuery;
        /// <summary>
        /// The in-flight store flush and its completion handler. Pump runs the handler on the owner
        /// thread once the task completes.
        /// </summary>
        Task activeCommit; Action finishCommit;
        public A02Projection Projection { get; private set; }
        public bool ProjectionCurrent
        {
            // False while a flush is pending, after failed recovery, after an unhandled overflow,
            // or when the projection's revision lags the operation.
            get { return operation != null && Projection?.Revision == operation.Revision && !committing && !store.RecoveryFailed && System.Threading.Volatile.Read(ref overflow) == 0; }
        }
        public string Notice { get; private set; } = "";
        public event Action<string> Evidence;
        /// <summary>
        /// A null executionAuthority is accepted here, but Begin then refuses every capture because
        /// authority?.Current is not true.
        /// </summary>
        public A02Executor(A02Scope scope, A02Store persistence, IA02Sources requiredSources, A02CreateTransport createTransport, Func<double> monotonicClock, A02ExecutionAuthority executionAuthority = null)
        {
            account = scope; store = persistence; sources = requiredSources; transport = createTransport; clock = monotonicClock; authority = executionAuthority;
            if (authority != null && !authority.Matches(scope)) throw new ArgumentException("Foreign account execution authority");
            if (store.RecoveryFailed) Notice = "Recovery failure: torn/corrupt/ambiguous store; financial admission blocked";
            operation = store.Recovered;
            if (operation != null)
            {
                // A recovered operation may already have been sent. It is therefore forced to
                // stale Unknown with its full prepared reservation held again, whatever was
                // stored.
                operation.State = A02State.Unknown; operation.Stale = true; operation.Released = false; operation.Reservation = operation.Terms.Reservation;
                // Setting invoked stops the post-admit expiry in Pump from refusing the recovered
                // operation. Resetting SourceRevision lets the first fresh observation be
                // accepted.
                operation.SourceRevision = 0; operation.Reconciliation = A02Reconciliation.Pending; operation.TerminalReads = 0; invoked = true;
                operation.Message = "Restart: conservative Unknown / exact query only; resend forbidden"; operation.Revision++;
                // Persist writes only when PossibleSend is set, so a recovered operation that
                // never claimed a send is not rewritten.
                Projection = new A02Projection(operation, clock(), false); Persist();
            }
        }
        void CheckThread()
        {
            if (System.Threading.Thread.CurrentThread.ManagedThreadId != thread) throw new InvalidOperationException("A02 owner must be pumped on original Unity thread");
        }
        /// <summary>
        /// Returns false when disposed or full. At 64 queued actions the new action is dropped, and
        /// the overflow flag, fence bump and revoke make any in-flight read or invocation fail its
        /// checks. Pump then runs Invalidate.
        /// </summary>
        bool Post(Action action)
        {
            lock (dispatcher)
            {
                if (disposed) return false;
                if (dispatcher.Count >= 64)
                {
                    System.Threading.Interlocked.Exchange(ref overflow, 1);
                    System.Threading.Interlocked.Increment(ref fence);
                    authority?.Revoke();
                    return false;
                }
                dispatcher.Enqueue(action); return true;
            }
        }
        /// <summary>
        /// These public methods may be called from any thread, because they only enqueue.
        /// </summary>
        public void Capture(CapturedRequest capture) => Post(() => Begin(capture));
        public void Observe(A02Observation observation) => Post(() => Reduce(observation));
        /// <summary>
        /// Revokes and bumps the fence on the caller's thread right away. An invocation racing the
        /// queued Invalidate therefore already sees the change.
        /// </summary>
        public void Revoke() { authority?.Revoke(); System.Threading.Interlocked.Increment(ref fence); Post(() => Invalidate("Permission revoked")); }
        public void InvalidateSources(string reason) { System.Threading.Interlocked.Increment(ref fence); Post(() => Invalidate(reason)); }
        /// <summary>
        /// After a possible send the operation cannot be refused, so it becomes persisted stale
        /// Unknown. Before that, it is refused and its reservation freed.
        /// </summary>
        void Invalidate(string reason)
        {
            // Clearing finalFacts makes Invoke's pre-grant check fail even if the fence snapshot
            // still matched.
            finalFacts = null;
            if (operation == null) return;
            operation.Message = reason; operation.Stale = operation.PossibleSend; operation.Revision++;
            if (operation.PossibleSend) { operation.State = A02State.Unknown; Persist(); }
            else Refuse(reason);
        }
        public void Pump()
        {
            CheckThread(); if (disposed) return;
            // The flag is cleared atomically here, so one overflow leads to one Invalidate and
            // notice.
            if (System.Threading.Interlocked.Exchange(ref overflow, 0) != 0)
            {
                Invalidate("Dispatcher overflow: source gap, permission revoked"); Notice = "Dispatcher overflow: execution authority revoked";
            }
            // At most 64 actions run per Pump. Actions posted by these closures may run in the
            // same call if the limit is not reached.
            for (int i = 0; i < 64; i++)
            {
                Action a; lock (dispatcher) { if (dispatcher.Count == 0) break; a = dispatcher.Dequeue(); }
                // A throwing action degrades the operation: Unknown if a send may have happened,
                // Refused otherwise.
                try { a(); } catch (Exception e) { Notice = "A02 refusal: " + e.Message; if (operation != null) { if (operation.PossibleSend) Unknown(e.Message); else Refuse(e.Message); } }
            }
            // Fields are cleared before the handler runs, because the handler may call Persist and
            // start a new flush.
            if (activeCommit?.IsCompleted == true) { var a = finishCommit; activeCommit = null; finishCommit = null; a(); }
            double now = clock();
            if (operation != null)
            {
                if (operation.State == A02State.Waiting)
                {
                    // While Waiting, the capture deadline governs. An incomplete earlier read is
                    // retried whenever no read is in flight.
                    if (now >= operation.Capture.Deadline) Refuse("Pre-Admit 2s deadline expired");
                    else if (!reading) Read(false);
                }
                else if (!invoked && !resourceExpired && (operation.State == A02State.NotSent || operation.State == A02State.PossibleSend) && now >= operation.AdmittedAt + 5.0)
                {
                    // Covers an admitted operation that reached neither invocation nor refusal
                    // within 5 seconds of AdmittedAt.
                    resourceExpired = true; Notice = "Post-Admit 5s expired before invocation; no send; persistence may complete late; restart/query conservative Unknown"; Refuse(Notice);
                }
                // Clearing awaitingReceipt makes the late receipt continuation ignore any result
                // that arrives after the timeout.
                if (awaitingReceipt && now - invokeAt >= 5.0) { awaitingReceipt = false; Unknown("Transport timeout; query only, no retry"); }
                // Polls only for possibly sent operations whose status or reconciliation is open,
                // with no query or flush in flight, at most every 2 seconds.
                if (operation.PossibleSend && operation.State != A02State.Refused
                    && (operation.State == A02State.Unknown || operation.State == A02State.Working || operation.State == A02State.PartiallyFilled || operation.Reconciliation == A02Reconciliation.Pending)
                    && !querying && !committing && now >= nextQuery) Query();
                Publish();
            }
        }
        void Begin(CapturedRequest c)
        {
            // Checks run in this order: account, duplicate or conflicting intent, unresolved prior
            // operation, then writer and permission. Each failure only sets Notice and leaves the
            // existing operation untouched.
            if (c == null || c.Scope.AccountNamespace != account.AccountNamespace) { Notice = "Original account mismatch"; return; }
            // The same ScenarioIntentId with the same digest is a harmless duplicate. A different
            // digest is a conflict. Neither starts a second operation.
            if (operation != null && operation.Capture.ScenarioIntentId == c.ScenarioIntentId)
            { Notice = operation.Capture.Digest == c.Digest ? "Duplicate intent ignored" : "Conflicting same intent refused"; return; }
            // A new intent is allowed only once the previous one is released or refused and no
            // flush is pending or dirty.
            if ((operation != null && (!operation.Released && operation.State != A02State.Refused || committing || dirtyCommit)))
            { Notice = "One unresolved A02 operation/reservation already exists"; return; }
            if (authority?.Current != true || !store.OwnsWriter || store.RecoveryFailed) { Notice = "Writer/permission/storage unavailable"; return; }
            operation = new A02Operation { Capture = c, State = A02State.Waiting, Revision = 1, Message = "Waiting for original prerequisites" };
            // The authority epoch captured here is compared by every later read and by the
            // invocation.
            Notice = ""; finalFacts = null; authorizationEpoch = authority.Epoch; invoked = false; resourceExpired = false;
            if (clock() >= c.Deadline) { Refuse("Expired captured intent"); return; }
            A02Operation original = operation; reading = true;
            // A true result means the intent id or native client id is already persisted, so the
            // capture must not be replayed.
            store.IdentityConflictAsync(c.ScenarioIntentId, PreparedTerms.NativeIdentity(c)).ContinueWith(t => Post(() =>
            {
                reading = false;
                if (!ReferenceEquals(operation, original) || operation.State != A02State.Waiting) return;
                // Timing out, cancelling or faulting the lookup all refuse, since collision
                // freedom is unproven.
                if (clock() >= c.Deadline || t.IsCanceled || t.IsFaulted) { Refuse("Identity lookup unavailable / original 2s deadline"); return; }
                if (t.Result) { Refuse("Persisted intent / NativeClientId collision: replay forbidden"); return; }
                Read(false);
            }), TaskScheduler.Default);
        }
        /// <summary>
        /// With final false, this is the admission read bounded by the capture deadline. With final
        /// true, it is the revalidation bounded by AdmittedAt plus 5 seconds.
        /// </summary>
        void Read(bool final)
        {
            // The fence snapshot is taken before the async read, so any invalidation while it runs
            // is detected.
            A02Operation original = operation; long expectedFence = System.Threading.Interlocked.Read(ref fence); reading = true;
            Task<A02Facts> task;
            try { task = sources.ReadAsync(original.Capture.Scope, lifetime.Token); }
            catch (Exception e) { reading = false; if (final) Refuse(e.Message); else operation.Message = e.Message; return; }
            task.ContinueWith(t => Post(() =>
            {
                reading = false;
                if (!ReferenceEquals(operation, original) || disposed) return;
                // Any fence or epoch change during the read refuses the operation. Refuse turns
                // this into Unknown once PossibleSend is set.
                if (expectedFence != System.Threading.Interlocked.Read(ref fence) || authority?.Current != true || authority.Epoch != authorizationEpoch)
                { Refuse("Source/permission changed during read"); return; }
                // Drops results that arrive after the state has moved on, for example a Waiting
                // read landing after admission.
                if ((!final && operation.State != A02State.Waiting) || (final && operation.State != A02State.NotSent)) return;
                double now = clock();
                // Example: admitted at 10.0 and the final read returns at 15.2. Since 15.2 >=
                // 15.0, the operation is refused.
                if (now >= (final ? operation.AdmittedAt + 5.0 : operation.Capture.Deadline)) { Refuse("Original deadline expired during read"); return; }
                if (t.IsCanceled || t.IsFaulted || t.Result == null)
                {
                    if (final) { Refuse("Final revalidation unavailable"); return; }
                    operation.Message = "Required read unavailable; remaining within original 2s"; return;
                }
                A02Facts facts = t.Result; string refusal = facts.Refusal(original.Capture.Scope);
                // An incomplete first-phase read with a refusal only records it, leaving Waiting
                // so Pump retries until the deadline. Complete facts, or any final read, refuse
                // for good.
                if (refusal != null) { if (facts.Complete || final) Refuse(refusal); else operation.Message = refusal; return; }
                try
                {
                    facts.Timestamp(now); PreparedTerms terms = PreparedTerms.Prepare(original.Capture, facts);
                    if (!final)
                    {
                        // Admission stores the terms and reservation and starts the 5-second
                        // window. The final read then begins at once.
                        operation.Terms = terms; operation.Reservation = terms.Reservation; operation.AdmittedAt = now; operation.State = A02State.NotSent;
                        operation.Revision++; operation.Message = "NotSent volatile; exact Bybit payload prepared"; Emit("volatile-admit"); Read(true);
                    }
                    else
                    {
                        // Re-preparation must give the same digest and no larger reservation. A
                        // smaller reservation passes, and the original amount stays held.
                        if (terms.Digest != operation.Terms.Digest || terms.Reservation > operation.Reservation) { Refuse("Final facts changed prepared terms/reservation"); return; }
                        finalFacts = facts; operation.BundleId = facts.BundleId; operation.PolicyVersion = facts.PolicyVersion;
                        operation.SourceFence = expectedFence + ":" + facts.Epoch + ":" + facts.Rules.Fingerprint;
                        // PossibleSend is set before the claim is flushed. From here on, Refuse
                        // degrades to Unknown and the reservation is kept.
                        operation.PossibleSend = true; operation.State = A02State.PossibleSend; operation.Revision++;
                        operation.Message = "PossibleSend persistence pending";
                        // Invoke runs only from the flush completion, and only if no change was
                        // made to the operation during the flush.
                        Persist(() => Invoke(original, expectedFence));
                    }
                }
                catch (Exception e) { Refuse(e.Message); }
            }), TaskScheduler.Default);
        }
        void Invoke(A02Operation original, long expectedFence)
        {
            // Skips the call if another operation replaced this one or its state left PossibleSend
            // before the flush completed.
            if (!ReferenceEquals(operation, original) || original.State != A02State.PossibleSend) return;
            try
            {
                A02CreateRequest request = sources.SignRequest(original.Terms, finalFacts.Timestamp(clock()));
                if (request == null || !ReferenceEquals(request.Terms, original.Terms) || request.ExactBody != original.Terms.Payload) throw new InvalidOperationException("Signer changed original prepared terms");
                // Holding the dispatcher lock stops Post from setting overflow between these
                // checks and the grant.
                Task<A02Receipt> task; lock (dispatcher)
                {
                    if (System.Threading.Volatile.Read(ref overflow) != 0 || !store.OwnsWriter || store.RecoveryFailed || expectedFence != System.Threading.Interlocked.Read(ref fence) || finalFacts == null || resourceExpired || clock() >= original.AdmittedAt + 5.0) throw new InvalidOperationException("Final grant refused after flush");
                    task = authority.Invoke(authorizationEpoch, () =>
                    {
                        Emit("create-boundary");
                        // The same conditions are re-checked inside the grant callback,
                        // immediately before the transport call.
                        if (System.Threading.Volatile.Read(ref overflow) != 0 || expectedFence != System.Threading.Interlocked.Read(ref fence) || authority.Epoch != authorizationEpoch || !authority.Current || resourceExpired || clock() >= original.AdmittedAt + 5.0) throw new InvalidOperationException("Grant revoked at invocation");
                        // These flags are set just before sending. From here the outcome is
                        // treated as possibly sent, and only queries follow.
                        finalFacts.Timestamp(clock()); invokeAt = clock(); awaitingReceipt = true; invoked = true; original.Message = "Invocation pending; ACK is not actual Working";
                        return transport.CreateOrderAsync(request, lifetime.Token);
                    });
                }
                task.ContinueWith(t => Post(() =>
                {
                    // Receipts arriving after the timeout, or for a replaced operation, are
                    // ignored.
                    if (!ReferenceEquals(operation, original) || !awaitingReceipt) return; awaitingReceipt = false;
                    if (t.IsCanceled || t.IsFaulted || t.Result == null) { Unknown("Ambiguous transport outcome; no retry"); return; }
                    Receipt(t.Result);
                }), TaskScheduler.Default);
            }
            catch (Exception e) { awaitingReceipt = false; Unknown(e.Message); }
        }
        void Receipt(A02Receipt r)
        {
            // The client id must match the terms. A known order id may not change to another
            // non-empty id.
            if (r.NativeClientId != operation.Terms.NativeClientId || (operation.NativeOrderId.Length > 0 && r.NativeOrderId.Length > 0 && operation.NativeOrderId != r.NativeOrderId))
            { Unknown("Receipt correlation conflict"); return; }
            if (r.Kind == A02ReceiptKind.Accepted && string.IsNullOrWhiteSpace(r.NativeOrderId)) { Unknown("ACK lacks exact order ID"); return; }
            operation.Receipt = r.Kind;
            if (r.NativeOrderId.Length > 0) operation.NativeOrderId = r.NativeOrderId;
            operation.Revision++;
            // HardDisabled is the only receipt that releases the reservation. Other receipts never
            // move the operation into a settled state themselves.
            if (r.Kind == A02ReceiptKind.HardDisabled) { operation.Message = r.Message; operation.State = A02State.Refused; operation.Released = true; operation.Reservation = 0m; }
            else if (r.Kind == A02ReceiptKind.Accepted) { operation.Message = "ACK accepted; actual status pending"; if (operation.State == A02State.PossibleSend) operation.State = A02State.Unknown; }
            else
            {
                // A rejection arriving after Working or fill evidence cannot settle the conflict,
                // so the reservation is re-held and the operation is only queried.
                if (r.Kind == A02ReceiptKind.Rejected && (operation.State == A02State.Filled || operation.State == A02State.PartiallyFilled || operation.State == A02State.Working))
                { operation.State = A02State.Unknown; operation.Stale = true; operation.Released = false; operation.Reservation = operation.Terms.Reservation; operation.Message = "Receipt contradicts actual evidence; conflict / query only"; }
                else
                {
                    if (operation.State != A02State.Filled && operation.State != A02State.PartiallyFilled && operation.State != A02State.Working) operation.State = A02State.Unknown;
                    operation.Message = "Receipt " + r.Kind + "; exact reconciliation required";
                }
            }
            Persist();
        }
        void Refuse(string reason)
        {
            if (operation == null) return;
            if (operation.PossibleSend) { Unknown(reason); return; }
            // Reached only while no send can have happened, so zeroing the reservation is the
            // release.
            operation.State = A02State.Refused; operation.Reservation = 0m; operation.Released = true; operation.Message = reason; operation.Revision++; Emit("proven-unsent-refusal");
        }
        void Unknown(string reason)
        {
            if (operation == null) return;
            // The state is written to the store only after the send claim, because before that no
            // durable record exists.
            operation.State = A02State.Unknown; operation.Stale = true; operation.Message = reason; operation.Revision++; if (operation.PossibleSend) Persist();
        }
        public void Query() => Post(StartQuery);
        void StartQuery()
        {
            if (operation?.Terms == null || !operation.PossibleSend || querying || disposed) return;
            // nextQuery is set to 2 seconds after start, whether the query succeeds or not.
            A02Operation original = operation; long queriedRevision = operation.SourceRevision; querying = true; nextQuery = clock() + 2.0;
            Task<A02Observation> task; try { task = sources.QueryAsync(original.Terms, original.NativeOrderId, lifetime.Token); }
            catch { querying = false; return; }
            task.ContinueWith(t => Post(() =>
            {
                querying = false;
                if (!ReferenceEquals(operation, original)) return;
                // A failed query marks the operation stale only if no newer observation arrived
                // while it ran.
                if (!t.IsCanceled && !t.IsFaulted && t.Result != null) Reduce(t.Result);
                else if (operation.SourceRevision == queriedRevision) { operation.Message = "Exact read unavailable; reconciliation pending, no resend"; operation.Stale = true; operation.Revision++; Persist(); }
            }), TaskScheduler.Default);
        }
        void Reduce(A02Observation o)
        {
            if (operation?.Terms == null || !operation.PossibleSend || o == null) return;
            PreparedTerms terms = operation.Terms;
            // Scope, client id and a non-empty order id must all match. Otherwise the observation
            // is treated as a conflict.
            if (!o.Scope.Equals(operation.Capture.Scope) || o.NativeClientId != terms.NativeClientId || string.IsNullOrEmpty(o.NativeOrderId) || (operation.NativeOrderId.Length > 0 && o.NativeOrderId != operation.NativeOrderId))
            { Unknown("Unassociated/conflicting native observation"); return; }
            // Price is checked against the captured price, and quantity against the prepared
            // terms. Negative coverage or an unsupported status counts as a conflict.
            if (!o.Complete || string.IsNullOrEmpty(o.BundleId) || o.Price != operation.Capture.Price || o.Quantity != terms.Quantity || o.Filled < 0m || o.Filled > terms.Quantity || o.PositionQuantity < 0m || o.TpCovered < 0m || o.SlCovered < 0m
                || o.State != A02State.Working && o.State != A02State.PartiallyFilled && o.State != A02State.Filled && o.State != A02State.Cancelled && o.State != A02State.Rejected)
            { Unknown("Incomplete/conflicting native terms/status"); return; }
            // Observations must have a strictly newer source revision and a fill that does not
            // decrease. Older ones are dropped silently.
            if (o.SourceRevision <= operation.SourceRevision || o.Filled < operation.Filled) return;
            // A terminal status never regresses to an active one.
            if ((operation.State == A02State.Filled || operation.State == A02State.Cancelled || operation.State == A02State.Rejected) && (o.State == A02State.Working || o.State == A02State.PartiallyFilled)) return;
            // Example: with quantity 10, PartiallyFilled with 10 filled, or Filled with 9, is
            // contradictory.
            if ((o.State == A02State.Working && o.Filled != 0m) || (o.State == A02State.PartiallyFilled && (o.Filled <= 0m || o.Filled >= terms.Quantity)) || (o.State == A02State.Filled && o.Filled != terms.Quantity)) { Unknown("Contradictory fill/status"); return; }
            operation.State = o.State; operation.NativeOrderId = o.NativeOrderId; operation.BundleId = o.BundleId;
            operation.SourceRevision = o.SourceRevision; operation.Filled = o.Filled; operation.AveragePrice = o.AveragePrice; operation.PositionQuantity = o.PositionQuantity;
            operation.PositionAveragePrice = o.PositionAveragePrice; operation.TpCovered = o.TpCovered; operation.SlCovered = o.SlCovered; operation.Stale = false; operation.Revision++;
            operation.Message = "Actual " + o.State + (o.PositionQuantity > 0m && (o.TpCovered < o.PositionQuantity || o.SlCovered < o.PositionQuantity) ? "; TP/SL coverage UNVERIFIED" : "");
            if (o.State == A02State.Filled || o.State == A02State.Cancelled || o.State == A02State.Rejected)
            {
                // Example: a position of 3 with TP 3 and SL 2 is not clean. A flat position is
                // clean once reconciled, fresh and verified.
                bool positionClean = o.Reconciled && o.FreshCapacity && o.PositionVerified && (o.PositionQuantity == 0m || (o.PositionAveragePrice > 0m && o.TpCovered == o.PositionQuantity && o.SlCovered == o.PositionQuantity));
                // Terminal reads are counted up to 5. The fifth unclean one settles as
                // Unverified instead of Pending.
                operation.TerminalReads = Math.Min(5, operation.TerminalReads + 1);
                operation.Reconciliation = positionClean ? A02Reconciliation.Complete : operation.TerminalReads >= 5 ? A02Reconciliation.Unverified : A02Reconciliation.Pending;
                operation.Message += "; position/protection outcome " + operation.Reconciliation;
                // The reservation is freed only once the outcome is settled and the observation
                // reports reconciled, fresh capacity.
                if (operation.Reconciliation != A02Reconciliation.Pending && o.Reconciled && o.FreshCapacity) { operation.Reservation = 0m; operation.Released = true; }
            }
            Persist();
        }
        void Persist(Action after = null)
        {
            // Only one flush runs at a time. Changes made meanwhile set dirtyCommit and are
            // rewritten once that flush completes.
            if (!operation.PossibleSend) return;
            if (committing) { dirtyCommit = true; return; }
            A02Operation original = operation;
            byte[] encoded = A02Store.Encode(original);
            // The projection is built from the encoded snapshot and published only when the flush
            // succeeds.
            A02Projection committedProjection = new A02Projection(original, clock(), true);
            committing = true; Task flush = store.AppendAsync(encoded); activeCommit = flush;
            finishCommit = () =>
            {
                committing = false;
                if (!ReferenceEquals(operation, original)) return;
                if (flush.IsCanceled || flush.IsFaulted)
                {
                    // A failed flush leaves the durable state uncertain, so the reservation is
                    // re-held and authority revoked.
                    dirtyCommit = false; operation.State = A02State.Unknown; operation.Stale = true; operation.Released = false;
                    operation.Reservation = operation.Terms.Reservation; operation.Message = "Storage failure; financial admission blocked"; Notice = operation.Message;
                    authority?.Revoke(); return;
                }
                Projection = committedProjection; Emit("durable-flush-complete");
                // If the operation changed during the claim flush, the snapshot is stale. The
                // pending Invoke is replaced by Unknown, and the latest state is flushed again.
                if (dirtyCommit) { dirtyCommit = false; Persist(); if (after != null) Unknown("Operation changed while claim persisted"); }
                else after?.Invoke();
            };
        }
        /// <summary>
        /// Possibly sent operations publish only through committed flushes, so their projection
        /// never shows unpersisted state.
        /// </summary>
        void Publish() { if (operation != null && !operation.PossibleSend) Projection = new A02Projection(operation, clock(), false); }
        /// <summary>
        /// Exceptions thrown by listeners are swallowed so they cannot disturb execution.
        /// </summary>
        void Emit(string value) { try { Evidence?.Invoke(value + " revision=" + operation.Revision); } catch { } }
        public void Dispose()
        {
            // The fence bump and revoke come before cancellation, so any pending grant or
            // continuation fails its checks. Queued actions are discarded.
            CheckThread(); System.Threading.Interlocked.Increment(ref fence); disposed = true; authority?.Revoke(); lifetime.Cancel();
            store.Dispose(); lifetime.Dispose(); lock (dispatcher) dispatcher.Clear();
        }
    }
}
