/*
 * Keeps short-lived caches for one trading context and generation: per-instrument preparation
 * facts, position quantities, an account observation, passive position snapshots and an order
 * inventory, all guarded by one lock object. Each refresh entry point shares a single in-flight
 * read per key, and each caller waits on it through a wrapper so that only that caller's
 * cancellation ends its own wait. Each read captures the epoch, and where relevant facet version
 * counters, before its I/O and rechecks them under the lock afterwards, discarding results that
 * Invalidate or DirtyReadiness overtook. Getters serve a value only while the service is
 * undisposed, the lease holds and the monotonic clock is before the value's deadline.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Numerics;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.Trading.Contracts;

namespace Lynx.TradingAdapters.Native;

/// <summary>
/// Subclasses must implement ReadWarmAsync and store results through Publish or PublishSelective;
/// the passive, clock and inventory reads throw NotSupportedException unless overridden.
/// </summary>
public abstract class NativeWarmService : INativeAccountObservationSource, IDisposable, IExecutionOrderInventorySource
{
    /// <summary>
    /// Fixed order in which facets are version-bumped and compared; each value is tested with a
    /// bitwise AND, so it acts as a single flag.
    /// </summary>
    private static readonly NativeReadinessDirty[] readinessFacets =
    {
        NativeReadinessDirty.Market, NativeReadinessDirty.Orders, NativeReadinessDirty.Positions,
        NativeReadinessDirty.Balance, NativeReadinessDirty.Configuration
    };
    /// <summary>
    /// Latest accepted account observation; cleared on a balance dirty notice, on lease loss, by
    /// Invalidate, or by a failed parse of a response that is not older than it.
    /// </summary>
    private NativeAccountObservation accountObservation;
    /// <summary>
    /// Shared in-flight wallet, balance and clock reads; a completed task is replaced on the next
    /// request, so callers under the lock join at most one of each.
    /// </summary>
    private Task<NativeAccountObservation> accountWalletRead;
    private Task<NativeAccountObservation> accountBalanceRead;
    private Task accountClockRead;
    /// <summary>
    /// accountAdmissionsClosed is set by the drain and never cleared; selectiveReadiness is only
    /// ever set to true; hardReadinessInvalidated is set by Invalidate in selective mode and
    /// cleared by the next PublishSelective.
    /// </summary>
    private bool accountAdmissionsClosed, selectiveReadiness, hardReadinessInvalidated;
    /// <summary>
    /// Count of FactsDirtied notifications still running; while it is non-zero, TryGetFacts fails
    /// and EntryReadinessUnavailable reports true.
    /// </summary>
    private int readinessNotificationsPending;
    protected readonly IExecutionClock Clock;
    protected readonly NativeQuotaScheduler Limiter;
    /// <summary>
    /// Delegates are evaluated on every check, so a lease lost mid-read is seen at the next
    /// recheck.
    /// </summary>
    protected readonly Func<bool> CurrentLease, Entitled, RecoveryReady;
    protected readonly string Uid;
    /// <summary>
    /// C# lock is re-entrant, so helpers that take gate are safely called while it is already held,
    /// as TryGetFacts is inside RefreshAsync.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// One passive account read per instrument, joined by concurrent callers until it completes.
    /// </summary>
    private readonly Dictionary<InstrumentKey, Task<NativePassiveAccountSnapshot>> accountReads = new();
    private readonly Dictionary<InstrumentKey, NativePassivePositionSnapshot> passivePositions = new();
    /// <summary>
    /// Warm read per instrument created by RefreshAsync; StopAndDrainAsync waits on all of them.
    /// </summary>
    private readonly Dictionary<InstrumentKey, Task<PreparationFacts>> pending = new();
    /// <summary>
    /// Published facts per instrument; DirtyReadiness replaces entries with masked copies rather
    /// than removing them.
    /// </summary>
    private readonly Dictionary<InstrumentKey, PreparationFacts> facts = new();
    /// <summary>
    /// Quantities and the facts they were published with; PublishSelective updates both only when
    /// the positions facet survives, so they can lag facts.
    /// </summary>
    private readonly Dictionary<InstrumentKey, IReadOnlyDictionary<PositionKey, decimal>> positions = new();
    private readonly Dictionary<InstrumentKey, PreparationFacts> positionMetadata = new();
    /// <summary>
    /// Facets marked dirty per instrument; any non-None entry makes TryGetFacts fail for that
    /// instrument.
    /// </summary>
    private readonly Dictionary<InstrumentKey, NativeReadinessDirty> readinessDirty = new();
    /// <summary>
    /// Effective version of a facet is the shared counter plus the instrument counter; shared
    /// Positions 2 plus instrument Positions 1 reads as 3.
    /// </summary>
    private readonly Dictionary<InstrumentKey, Dictionary<NativeReadinessDirty, long>> readinessVersions = new();
    private readonly Dictionary<NativeReadinessDirty, long> sharedReadinessVersions = new();
    /// <summary>
    /// Shared reads run on this token so one caller's cancellation cannot abort them; only Stop or
    /// Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private Task<ObservedOrderInventory> inventoryPending;
    private ObservedOrderInventory inventory;
    /// <summary>
    /// Monotonic millisecond deadline for inventory; zero together with a null inventory marks the
    /// cache empty.
    /// </summary>
    private long inventoryDeadline;
    /// <summary>
    /// revision numbers each observation; epoch increments on every Invalidate and is what reads
    /// capture and recheck.
    /// </summary>
    private long revision, epoch;
    private int disposed;

    /// <summary>
    /// Derived classes supply the venue reads; the delegates decide lease, entitlement and recovery
    /// state on demand.
    /// </summary>
    protected NativeWarmService(TradingContext context, long generation, IExecutionClock clock,
        NativeQuotaScheduler limiter, string nativeUid, Func<bool> currentLease, Func<bool> entitled,
        Func<bool> recoveryReady)
    {
        // Validation happens before any field is assigned, so a rejected construction leaves no
        // partial state.
        if (!context.IsValid || generation <= 0 || string.IsNullOrWhiteSpace(nativeUid))
            throw new ArgumentException("Scoped warm owner and native UID required");
        Context = context; Generation = generation; Clock = clock; Limiter = limiter; Uid = nativeUid;
        CurrentLease = currentLease; Entitled = entitled; RecoveryReady = recoveryReady;
        // The verified clock wraps the same clock; its Ready flag gates TryGetFacts and
        // EnsureAccountClockAsync.
        VerifiedClock = new NativeVerifiedClock(clock);
    }

    public TradingContext Context { get; }
    public long Generation { get; }
    public NativeVerifiedClock VerifiedClock { get; }
    /// <summary>
    /// Raised outside the lock after Publish or PublishSelective has stored the facts.
    /// </summary>
    public event Action<PreparationFacts, ExecutionCapabilities,
        IReadOnlyDictionary<PositionKey, decimal>> FactsReady;
    public event Action<TradingContext, long> FactsInvalidated;

    /// <summary>
    /// Full warm read for one instrument; RefreshAsync runs it through ReadGuardedAsync so any
    /// failure first calls WarmReadFailed.
    /// </summary>
    protected abstract Task<PreparationFacts> ReadWarmAsync(InstrumentKey instrument,
        CancellationToken token);
    /// <summary>
    /// Subclass hook to reject a wallet response as no longer current; the default accepts every
    /// response.
    /// </summary>
    protected virtual bool AccountResponseIsCurrent(string json) => true;

    /// <summary>
    /// Serves the cached observation only for this exact context and generation, while the
    /// monotonic time lies in the half-open window from ObservedMilliseconds to
    /// DeadlineMilliseconds.
    /// </summary>
    public bool TryGetAccountObservation(TradingContext context, long generation,
        out NativeAccountObservation observation)
    {
        lock (gate)
        {
            // Losing the lease also drops the cached observation, so it cannot reappear when the
            // lease returns.
            if (Volatile.Read(ref disposed) != 0 || !CurrentLease())
            { accountObservation = null; observation = null; return false; }
            observation = accountObservation;
            // Example: observed at 1000 with deadline 21000 is served from 1000 through 20999 and
            // refused from 21000 on.
            if (Volatile.Read(ref disposed) == 0 && CurrentLease() && Context.Equals(context)
                && Generation == generation && observation != null
                && observation.Context.Equals(context) && observation.Generation == generation
                && Clock.MonotonicMilliseconds >= observation.ObservedMilliseconds
                && Clock.MonotonicMilliseconds < observation.DeadlineMilliseconds)
                return true;
            observation = null;
            return false;
        }
    }

    /// <summary>
    /// Maps a raw wallet response into an observation whose deadline is 20000 ms after start and
    /// stores it unless the epoch moved, it already expired, the shared balance version changed
    /// since balanceVersion was captured, or the subclass rejects it.
    /// </summary>
    protected void ObserveAccountResponse(string json, DateTimeOffset observedAt,
        long start, long capturedEpoch, CancellationToken token,
        long? balanceVersion = null)
    {
        NativeAccountObservation observation;
        try
        {
            // The revision is taken before mapping, so a failed parse still consumes a number.
            var nextRevision = NextRevision();
            // The mapping is chosen by the venue's exchange code; every other code uses the second
            // mapping.
            observation = Context.Connection.Venue.Exchange == "BYBIT"
                ? NativeAccountObservationMapping.Bybit(json, Context, Generation,
                    nextRevision, observedAt, start, start + 20000L)
                : NativeAccountObservationMapping.BingX(json, Context, Generation,
                    nextRevision, observedAt, start, start + 20000L);
        }
        catch (FormatException)
        {
            // Passive failure cannot erase explicit authoritative wallet facets.
            lock (gate) if (epoch == capturedEpoch && (accountObservation == null ||
                accountObservation.ObservedMilliseconds <= start))
                    accountObservation = null;
            // Only FormatException is handled here; any other mapping error propagates to the
            // caller with the cache untouched.
            return;
        }
        lock (gate)
        {
            // Check throws on cancellation, disposal or lost lease, so the mapped observation is
            // dropped in those cases.
            Check(token);
            // A null balanceVersion skips the version test; the wallet read always passes one.
            if (epoch != capturedEpoch || Clock.MonotonicMilliseconds >= observation.DeadlineMilliseconds
                || balanceVersion is long version && SharedBalanceVersion() != version
                || !AccountResponseIsCurrent(json)) return;
            // An older request never replaces a newer stored one; an equal start does replace it.
            if (accountObservation == null || accountObservation.ObservedMilliseconds <= start)
                accountObservation = observation;
        }
    }
    /// <summary>
    /// Default passive reads throw NotSupportedException, so every passive path fails until a
    /// subclass overrides these.
    /// </summary>
    protected virtual Task ReadAccountClockAsync(CancellationToken token)
        => throw new NotSupportedException("Passive clock unavailable");
    /// <summary>
    /// Callers pass a sending callback that records the monotonic start and the wall time; if it is
    /// never invoked, start stays 0 and the deadline becomes 20000.
    /// </summary>
    protected virtual Task<string> ReadAccountWalletAsync(CancellationToken token, Action sending)
        => throw new NotSupportedException("Passive wallet unavailable");
    /// <summary>
    /// Item1 is the positions response and Item2 the mode response, consumed in that order by
    /// MapPassivePositions.
    /// </summary>
    protected virtual Task<Tuple<string, string>> ReadAccountPositionsAsync(
        InstrumentKey instrument, CancellationToken token, Action sending)
        => throw new NotSupportedException("Passive positions unavailable");
    /// <summary>
    /// Subclass hook to reject a positions response; the default accepts every response.
    /// </summary>
    protected virtual bool PositionResponseIsCurrent(InstrumentKey instrument, string json) => true;

    /// <summary>
    /// Serves a snapshot only in live mode, for an accepted instrument, within the same
    /// observed-to-deadline window as the account observation.
    /// </summary>
    public bool TryGetPassivePositions(TradingContext context, InstrumentKey instrument,
        long generation, out NativePassivePositionSnapshot value)
    {
        lock (gate)
        {
            if (Volatile.Read(ref disposed) == 0 && CurrentLease() && Context.Mode == TradingMode.Real
                && Context.Equals(context) && Generation == generation
                && Context.Accepts(instrument)
                && passivePositions.TryGetValue(instrument, out value)
                && Clock.MonotonicMilliseconds >= value.ObservedMilliseconds
                && Clock.MonotonicMilliseconds < value.DeadlineMilliseconds)
                return true;
            // Lease loss clears every instrument's snapshot, not just the requested one.
            if (!CurrentLease()) passivePositions.Clear();
            value = null; return false;
        }
    }

    // Exact-symbol balance and position reads remain valuable passive observations even when
    // their facet freshness is hard/scheduler-stale. Callers therefore use this cache directly
    // instead of TryGetFacts for user-driven selection. Coverage requires both observations;
    // neither proves liveness, controller permission, or execution locks.
    public Task<NativePassiveAccountSnapshot> RefreshAccountInBackgroundAsync(
        InstrumentKey instrument, CancellationToken token)
    {
        // Argument checks run before taking the lock; only live mode, accepted instruments and
        // market type LINEAR pass.
        token.ThrowIfCancellationRequested();
        if (Context.Mode != TradingMode.Real || !Context.Accepts(instrument)
            || instrument.MarketType != "LINEAR")
            throw new ArgumentException("Foreign passive instrument");
        Task<NativePassiveAccountSnapshot> task;
        lock (gate)
        {
            Check(token);
            // Once the drain has closed admissions, no new passive read can start.
            if (accountAdmissionsClosed) throw new InvalidOperationException("Passive read admissions closed");
            // When both halves are already fresh, a completed task is returned without I/O.
            if (TryGetAccountObservation(Context, Generation, out var account)
                && TryGetPassivePositions(Context, instrument, Generation, out var positions))
                return Task.FromResult(new NativePassiveAccountSnapshot(account, positions));
            // Otherwise the caller joins the instrument's running read, or starts one on the
            // lifetime token if none exists or the last one finished.
            if (!accountReads.TryGetValue(instrument, out task) || task.IsCompleted)
            {
                task = ReadPassiveGuardedAsync(instrument, lifetime.Token);
                accountReads[instrument] = task;
            }
        }
        // The caller's token affects only this wait, not the shared read.
        return AwaitPassiveCaller(task, token);
    }

    // Balance may be inspected globally when selecting another exact instrument. It
    // does not authorize lifecycle/order surfaces and cannot remain trading-ready
    // unless the necessary candidate observations also arrive.
    public Task<NativeAccountObservation> RefreshAccountBalanceInBackgroundAsync(
        CancellationToken token)
    {
        // Cancellation is checked twice: before the lock, and inside Check together with the lease
        // and disposal.
        token.ThrowIfCancellationRequested();
        Task<NativeAccountObservation> task;
        lock (gate)
        {
            Check(token);
            if (Context.Mode != TradingMode.Real || accountAdmissionsClosed)
                throw new InvalidOperationException("Passive balance read admissions closed");
            // A fresh cached observation answers at once, without touching the shared read.
            if (TryGetAccountObservation(Context, Generation, out var account))
                return Task.FromResult(account);
            // A finished balance read is replaced rather than reused, so a faulted read is not
            // returned to later callers.
            if (accountBalanceRead == null || accountBalanceRead.IsCompleted)
                accountBalanceRead = ReadPassiveBalanceGuardedAsync(lifetime.Token);
            task = accountBalanceRead;
        }
        return AwaitBalanceCaller(task, token);
    }

    private static async Task<NativeAccountObservation> AwaitBalanceCaller(
        Task<NativeAccountObservation> task, CancellationToken token)
    {
        // The shared transport read intentionally remains alive for other watchers.
        // A cancelled caller observes locally so that open→close cannot sit behind a
        // network/platform I/O timeout while the explicit Stop drain enforces the
        // service's unconditional shutdown obligation.
        var cancelled = new TaskCompletionSource<NativeAccountObservation>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = token.Register(() => cancelled.TrySetCanceled());
        // WhenAny yields whichever task finished; the second await unwraps its result or rethrows,
        // so a cancelled caller gets TaskCanceledException while the shared read continues.
        return await await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false);
    }

    /// <summary>
    /// Captures the epoch and shared balance version before any I/O, ensures the verified clock,
    /// then joins or starts the shared wallet read and rechecks everything afterwards.
    /// </summary>
    private async Task<NativeAccountObservation> ReadPassiveBalanceGuardedAsync(
        CancellationToken token)
    {
        var capturedEpoch = ObservationEpoch;
        var balanceVersion = SharedBalanceVersion();
        await EnsureAccountClockAsync(token).ConfigureAwait(false);
        Task<NativeAccountObservation> transport;
        lock (gate)
        {
            Check(token);
            // An Invalidate during the clock read aborts here rather than starting a wallet read
            // for a dead epoch.
            if (epoch != capturedEpoch)
                throw new InvalidOperationException("Passive balance source invalidated");
            // Another path may have stored a fresh observation while the clock read ran; it is
            // returned instead.
            if (TryGetAccountObservation(Context, Generation, out var current)) return current;
            if (accountWalletRead == null || accountWalletRead.IsCompleted)
                accountWalletRead = ReadPassiveWalletAsync(token);
            transport = accountWalletRead;
        }
        var observation = await transport.ConfigureAwait(false);
        // In selective mode the result must still be the stored observation, with the balance
        // version unchanged since capture; a balance dirty notice or a newer observation makes it
        // throw.
        lock (gate)
        {
            Check(token);
            // A newer explicit scoped snapshot may have won while this passive transport ran.
            if (epoch != capturedEpoch || Clock.MonotonicMilliseconds >= observation.DeadlineMilliseconds
                || (selectiveReadiness && (SharedBalanceVersion() != balanceVersion
                    || !ReferenceEquals(accountObservation, observation))))
                throw new InvalidOperationException("Passive balance source expired/invalidated");
        }
        return observation;
    }
    /// <summary>
    /// Same caller-local cancellation wrapper as AwaitBalanceCaller, for instrument snapshots.
    /// </summary>
    private static async Task<NativePassiveAccountSnapshot> AwaitPassiveCaller(
        Task<NativePassiveAccountSnapshot> task, CancellationToken token)
    {
        var cancelled = new TaskCompletionSource<NativePassiveAccountSnapshot>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = token.Register(() => cancelled.TrySetCanceled());
        return await await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false);
    }
    /// <summary>
    /// Returns at once when the verified clock is Ready; otherwise joins or starts one shared clock
    /// read, which both passive paths start with the lifetime token.
    /// </summary>
    private async Task EnsureAccountClockAsync(CancellationToken token)
    {
        Task task;
        lock (gate)
        {
            if (VerifiedClock.Ready) return;
            if (accountClockRead == null || accountClockRead.IsCompleted)
                accountClockRead = ReadAccountClockAsync(token);
            task = accountClockRead;
        }
        await task.ConfigureAwait(false);
        // Checked after the await, so disposal or lease loss during the clock read aborts the
        // caller.
        Check(token);
    }
    /// <summary>
    /// Sends the wallet request, stores the response through ObserveAccountResponse, then returns
    /// whatever TryGetAccountObservation now serves; that may be a newer observation than this
    /// response.
    /// </summary>
    private async Task<NativeAccountObservation> ReadPassiveWalletAsync(CancellationToken token)
    {
        var capturedEpoch = ObservationEpoch;
        var start = 0L;
        var balanceVersion = SharedBalanceVersion();
        DateTimeOffset observed = default;
        // The callback fills start and observed when the request is sent, so the deadline counts
        // from send time rather than from completion.
        var json = await ReadAccountWalletAsync(token, () => { start = Clock.MonotonicMilliseconds;
            observed = Clock.UtcNow; }).ConfigureAwait(false);
        ObserveAccountResponse(json, observed, start, capturedEpoch, token, balanceVersion);
        lock (gate)
        {
            Check(token);
            // Throws when ObserveAccountResponse declined to store the response, or when an
            // invalidation or balance dirty notice followed it.
            if (epoch != capturedEpoch || SharedBalanceVersion() != balanceVersion
                || !TryGetAccountObservation(Context, Generation, out var current))
                throw new InvalidOperationException("Passive wallet invalidated");
            return current;
        }
    }
    /// <summary>
    /// Reads the wallet first and the positions second, one after the other; both must still be
    /// valid when the positions return.
    /// </summary>
    private async Task<NativePassiveAccountSnapshot> ReadPassiveGuardedAsync(
        InstrumentKey instrument, CancellationToken token)
    {
        var capturedEpoch = ObservationEpoch;
        try
        {
            await EnsureAccountClockAsync(token).ConfigureAwait(false);
            Task<NativeAccountObservation> walletTask;
            lock (gate)
            {
                Check(token);
                if (epoch != capturedEpoch)
                    throw new InvalidOperationException("Passive source invalidated");
                // A fresh cached observation is reused; otherwise the shared wallet read is joined
                // so balance callers and instrument callers share one request.
                if (TryGetAccountObservation(Context, Generation, out var current))
                    walletTask = Task.FromResult(current);
                else
                {
                    if (accountWalletRead == null || accountWalletRead.IsCompleted)
                        accountWalletRead = ReadPassiveWalletAsync(token);
                    walletTask = accountWalletRead;
                }
            }
            var account = await walletTask.ConfigureAwait(false);
            var start = 0L;
            // The positions version is captured after the wallet completes and before the
            // positions request, so only dirty notices during that request discard it.
            var positionVersion = ReadinessVersion(instrument, NativeReadinessDirty.Positions);
            DateTimeOffset observed = default;
            var response = await ReadAccountPositionsAsync(instrument, token, () =>
            {
                start = Clock.MonotonicMilliseconds;
                observed = Clock.UtcNow;
            }).ConfigureAwait(false);
            // Parse problems surface as FormatException and reach the catch below like any other
            // failure.
            var positions = MapPassivePositions(instrument, response.Item1, response.Item2,
                observed, start);
            lock (gate)
            {
                Check(token);
                // Example: the positions deadline is 30000 and the account deadline is 25000;
                // completing at 25000 throws because the account half expired.
                if (epoch != capturedEpoch
                    || ReadinessVersion(instrument, NativeReadinessDirty.Positions) != positionVersion
                    || !PositionResponseIsCurrent(instrument, response.Item1)
                    || Clock.MonotonicMilliseconds >= positions.DeadlineMilliseconds
                    || Clock.MonotonicMilliseconds >= account.DeadlineMilliseconds
                    || (selectiveReadiness && !ReferenceEquals(accountObservation, account)))
                    throw new InvalidOperationException("Passive account source expired/invalidated");
                // A snapshot already stored from a later request is kept, yet this call still
                // returns its own positions.
                if (!passivePositions.TryGetValue(instrument, out var current)
                    || current.ObservedMilliseconds <= start)
                    passivePositions[instrument] = positions;
            }
            return new NativePassiveAccountSnapshot(account, positions);
        }
        catch
        {
            // Any failure, cancellation included, removes the instrument's snapshot unless an
            // Invalidate intervened, in which case the cache was already cleared.
            lock (gate) if (epoch == capturedEpoch) passivePositions.Remove(instrument);
            throw;
        }
    }

    /// <summary>
    /// Closes passive admissions, waits for every account read to finish, then invalidates all
    /// caches while keeping the verified clock.
    /// </summary>
    public Task StopAndDrainAccountReadsAsync()
    {
        return DrainAccountReadsAsync(invalidate: true);
    }
    private async Task DrainAccountReadsAsync(bool invalidate)
    {
        Task[] tasks;
        lock (gate)
        {
            // Set before the tasks are collected, so no read can start after the snapshot of tasks
            // is taken.
            accountAdmissionsClosed = true;
            // Balance/wallet/clock are independent transitions. A read in any one of
            // them must not be stranded because some other watch already completed.
            tasks = accountReads.Values.Cast<Task>().Concat(new[] { accountBalanceRead,
                accountWalletRead, accountClockRead }.Where(task => task != null)).ToArray();
        }
        // Failures of the drained reads are ignored; the drain only waits for them to end.
        try { await Task.WhenAll(tasks).ConfigureAwait(false); }
        catch { }
        if (invalidate) Invalidate(false);
    }

    /// <summary>
    /// Returns null when NativeJson.Text yields null or whitespace; with positive set, a negative
    /// value throws and zero maps to null, so avgPrice "0" gives null and "12.5" gives 12.5.
    /// </summary>
    private static decimal? PassiveOptional(XElement row, string field, bool positive = false)
    {
        // A repeated field is rejected rather than resolved by picking one occurrence.
        if (row.Elements(field).Count() > 1) throw new FormatException("Duplicate native position field");
        if (string.IsNullOrWhiteSpace(NativeJson.Text(row, field))) return null;
        var value = NativeJson.Decimal(row, field);
        if (positive && value < 0) throw new FormatException("Negative entry price");
        return !positive || value != 0 ? value : (decimal?)null;
    }
    /// <summary>
    /// A null row also throws FormatException, because the null-conditional comparison against
    /// "object" is then true.
    /// </summary>
    private static void PassiveObject(XElement row)
    {
        if (row?.Attribute("type")?.Value != "object" || row.Elements().GroupBy(field => field.Name)
            .Any(group => group.Count() > 1)) throw new FormatException("Invalid passive object schema");
    }

    /// <summary>
    /// Parses one exact-symbol positions response into legs with a deadline 20000 ms after start;
    /// the exchange code selects the positionIdx/size/side format or the positionSide/positionAmt
    /// format, and only the second reads a separate mode response.
    /// </summary>
    private NativePassivePositionSnapshot MapPassivePositions(InstrumentKey instrument,
        string json, string modeJson, DateTimeOffset observed, long start)
    {
        var bybit = Context.Connection.Venue.Exchange == "BYBIT";
        var root = NativeJson.Parse(json); PassiveObject(root);
        if (bybit) PassiveObject(root.Element("result"));
        // A non-zero status code rejects the whole response.
        if (NativeJson.Integer(root, bybit ? "retCode" : "code") != 0)
            throw new FormatException("Passive positions rejected");
        var list = bybit ? root.Element("result")?.Element("list") : root.Element("data");
        // The list must be an array made only of item elements; in the paged format a non-empty
        // nextPageCursor means the page is incomplete and throws.
        if (list?.Attribute("type")?.Value != "array" || list.Elements().Any(row => row.Name != "item")
            || (bybit && NativeJson.Text(root.Element("result"), "nextPageCursor").Length != 0))
            throw new FormatException("Incomplete scoped positions");
        // The account mode stays null unless the mode response or the rows prove it.
        TradingPositionMode? proven = null;
        if (!bybit)
        {
            var modeRoot = NativeJson.Parse(modeJson); PassiveObject(modeRoot);
            PassiveObject(modeRoot.Element("data"));
            if (NativeJson.Integer(modeRoot, "code") != 0) throw new FormatException("Passive mode rejected");
            // "true" proves hedge, "false" proves one-way, an empty value leaves the mode unknown,
            // and anything else throws.
            var mode = NativeJson.Text(modeRoot.Element("data"), "dualSidePosition");
            if (mode == "true") proven = TradingPositionMode.Hedge;
            else if (mode == "false") proven = TradingPositionMode.OneWay;
            else if (mode.Length != 0) throw new FormatException("Invalid native mode");
        }
        var legs = new List<NativePassivePositionLeg>();
        var seen = new HashSet<string>();
        // Each row must be an object without repeated fields whose symbol equals the requested
        // one.
        foreach (var row in list.Elements("item"))
        {
            if (row.Attribute("type")?.Value != "object" || row.Elements().GroupBy(name => name.Name)
                .Any(group => group.Count() > 1) || NativeJson.Text(row, "symbol") != instrument.Symbol)
                throw new FormatException("Foreign/duplicate scoped position");
            // The binding is the dedupe key, so each binding may appear only once per response.
            var binding = NativeJson.Text(row, bybit ? "positionIdx" : "positionSide");
            if (!seen.Add(binding)) throw new FormatException("Duplicate native leg/separate isolated unsupported");
            var signed = NativeJson.Decimal(row, bybit ? "size" : "positionAmt");
            PositionSide side; decimal quantity; decimal? entry, unrealized;
            if (bybit)
            {
                // Size must be non-negative; binding 0 means one-way, while 1 and 2 are the hedge
                // long and short legs.
                if (signed < 0 || binding != "0" && binding != "1" && binding != "2")
                    throw new FormatException("Invalid native position binding");
                var item = binding == "0" ? TradingPositionMode.OneWay : TradingPositionMode.Hedge;
                // Every row must agree on the mode, and a one-way row after a hedge row throws.
                if (proven is TradingPositionMode value && value != item) throw new FormatException("Conflicting native modes");
                proven = item;
                var bybitSide = NativeJson.Text(row, "side");
                // Side must be Buy or Sell unless the row is flat with an empty side.
                if (bybitSide != "Buy" && bybitSide != "Sell" && (signed != 0 || bybitSide.Length != 0))
                    throw new FormatException("Unknown native side");
                // Example: binding 0 with side Buy gives Long; binding 0 with an empty side and
                // size 0 gives Short.
                side = binding == "1" ? PositionSide.Long : binding == "2" ? PositionSide.Short
                    : bybitSide == "Buy" ? PositionSide.Long : PositionSide.Short;
                if (signed > 0 && bybitSide != (side == PositionSide.Long ? "Buy" : "Sell"))
                    throw new FormatException("Conflicting native side");
            }
            else
            {
                // When the mode is unknown, BOTH, LONG and SHORT rows are all accepted, because
                // proven is never set in this branch.
                if (binding is not ("BOTH" or "LONG" or "SHORT") || proven == TradingPositionMode.OneWay && binding != "BOTH" || proven == TradingPositionMode.Hedge && binding == "BOTH")
                    throw new FormatException("Conflicting native binding/mode");
                // A BOTH row takes its side from the sign of positionAmt; zero and negative
                // amounts both give Short.
                side = binding == "LONG" ? PositionSide.Long : binding == "SHORT" ? PositionSide.Short
                    : signed > 0 ? PositionSide.Long : PositionSide.Short;
            }
            // Quantity is the absolute size; the entry price is kept only for a non-zero quantity.
            quantity = Math.Abs(signed); entry = PassiveOptional(row, "avgPrice", true);
            unrealized = PassiveOptional(row, bybit ? "unrealisedPnl" : "unrealizedProfit");
            // A flat one-way row becomes two zero-quantity legs, one long and one short, each with
            // a null entry price.
            if (quantity == 0 && binding == (bybit ? "0" : "BOTH"))
            {
                // Close/update can omit the exactly two inverse placeholders while proving
                // the account mode. Publish scoped zero quantity for both existing and
                // future exact legs so boot/recovery sees an observed flat book rather than
                // a hard-stale empty dictionary.
                foreach (var value in new[] { PositionSide.Long, PositionSide.Short })
                    legs.Add(new NativePassivePositionLeg(new PositionKey(Context, instrument, value),
                        binding, 0m, null, unrealized, true));
                continue;
            }
            legs.Add(new NativePassivePositionLeg(new PositionKey(Context, instrument, side),
                binding, quantity, quantity > 0 ? entry : null, unrealized, quantity == 0));
        }
        // The snapshot carries a new revision, a source label chosen by format, and the proven
        // mode, which may be null.
        return new NativePassivePositionSnapshot(Context, instrument, Generation, NextRevision(), observed,
            start, start + 20000L, bybit ? "bybit.rest.position.list.passive"
                : "bingx.rest.positions.exactSymbol.passive", proven, legs);
    }

    /// <summary>
    /// Raised outside the lock by DirtyReadiness with the affected facets and the instrument, or
    /// null for account-wide changes.
    /// </summary>
    public event Action<TradingContext, long, InstrumentKey?, NativeReadinessDirty> FactsDirtied;
    public event Action<string> ReadinessDiagnostic;
    /// <summary>
    /// Must run before any DirtyReadiness call, which throws otherwise; nothing turns it off again.
    /// </summary>
    protected void EnableSelectiveReadiness()
    { lock (gate) selectiveReadiness = true; }
    /// <summary>
    /// Callers already hold gate; an instrument without an entry counts as clean.
    /// </summary>
    private NativeReadinessDirty DirtyFor(InstrumentKey instrument)
        => readinessDirty.TryGetValue(instrument, out var dirty) ? dirty
            : NativeReadinessDirty.None;
    /// <summary>
    /// Always false without selective readiness; otherwise true while a notification runs, after a
    /// hard invalidation, or when TryGetFacts fails.
    /// </summary>
    public bool EntryReadinessUnavailable(InstrumentKey instrument)
    {
        lock (gate)
            return selectiveReadiness && (readinessNotificationsPending != 0 || hardReadinessInvalidated || !TryGetFacts(instrument, out _));
    }
    // A successful selective private refresh removes one facet at that facet's deadline
    // while the others remain hard-fresh. Treat the earliest member, less a write
    // boundary, as due so the whole object is refreshed before any facet expires.
    public long ReadinessRefreshDueMilliseconds(InstrumentKey instrument)
    {
        // Returns long.MaxValue when refresh is not scheduled here, and the current time when a
        // refresh is already due.
        lock (gate)
        {
            if (!selectiveReadiness) return long.MaxValue;
            if (hardReadinessInvalidated || DirtyFor(instrument) != NativeReadinessDirty.None
                || !facts.TryGetValue(instrument, out var value)) return Clock.MonotonicMilliseconds;
            long due = long.MaxValue;
            // Example: facet deadlines of 50000 and 42000 give a due time of 39000; any null facet
            // makes the result now.
            foreach (var facet in new[] { value.Market, value.Orders, value.Positions, value.Balance,
                value.Configuration })
                due = Math.Min(due, facet == null ? Clock.MonotonicMilliseconds : facet.DeadlineMilliseconds
                    - 3000L);
            return due;
        }
    }
    /// <summary>
    /// Returns the stored facts without any freshness check, including masked copies.
    /// </summary>
    protected PreparationFacts CachedReadiness(InstrumentKey instrument)
    { lock (gate) return facts.TryGetValue(instrument, out var value) ? value : null; }
    /// <summary>
    /// Sums the shared and per-instrument counters, so either kind of dirty notice changes the
    /// value a read captured.
    /// </summary>
    protected long ReadinessVersion(InstrumentKey instrument, NativeReadinessDirty facet)
    {
        lock (gate)
        {
            sharedReadinessVersions.TryGetValue(facet, out var shared);
            long instrumentVersion = 0;
            if (readinessVersions.TryGetValue(instrument, out var versions))
                versions.TryGetValue(facet, out instrumentVersion);
            return shared + instrumentVersion;
        }
    }
    private long SharedBalanceVersion()
    {
        lock (gate)
            return sharedReadinessVersions.TryGetValue(NativeReadinessDirty.Balance, out var value)
                ? value : 0;
    }
    private long SharedOrdersVersion()
    {
        lock (gate)
            return sharedReadinessVersions.TryGetValue(NativeReadinessDirty.Orders, out var value)
                ? value : 0;
    }
    /// <summary>
    /// Exceptions thrown by diagnostic handlers are swallowed, so logging can never break a publish
    /// or a dirty notice.
    /// </summary>
    protected void ReadinessNote(string topic, string phase, long expectedEpoch, string missingFacet)
    {
        try
        {
            ReadinessDiagnostic?.Invoke("topic=" + topic + " class=readiness phase=" + phase
                + " expectedEpoch=" + expectedEpoch.ToString()
                + " currentEpoch=" + ObservationEpoch.ToString() + " missingFacet=" + missingFacet);
        }
        catch { }
    }
    /// <summary>
    /// Records that facets changed: bumps versions, masks cached facts, drops dependent caches,
    /// then notifies handlers.
    /// </summary>
    protected void DirtyReadiness(InstrumentKey? instrument, NativeReadinessDirty affected, string topic)
    {
        // Account streams carry no instrument. When a complete snapshot cannot be published,
        // keep the global facet authoritative and sacrifice selectivity for every watched object.
        var shared = affected & (NativeReadinessDirty.Orders | NativeReadinessDirty.Balance);
        // Orders and Balance are account-wide: an instrument-scoped call first recurses with null
        // for those bits; Orders plus Positions for X bumps the shared Orders counter and X's
        // Positions counter.
        if (instrument != null && shared != NativeReadinessDirty.None)
        {
            DirtyReadiness(null, shared, topic);
            affected &= ~shared;
        }
        if (affected == NativeReadinessDirty.None) return;
        lock (gate)
        {
            // Throws before any state is changed; the shared half of an instrument call is
            // processed first, so it throws there.
            if (!selectiveReadiness) throw new InvalidOperationException("Selective readiness is not enabled.");
            // Raised before masking, so readers see not-ready until the handlers have returned.
            readinessNotificationsPending++;
            Dictionary<NativeReadinessDirty, long> versions;
            if (instrument == null) versions = sharedReadinessVersions;
            else if (!readinessVersions.TryGetValue(instrument.Value, out versions))
                readinessVersions[instrument.Value] = versions = new Dictionary<NativeReadinessDirty, long>();
            // Bumping the counters makes any read that captured the older version discard its
            // result.
            foreach (var facet in readinessFacets)
                if ((affected & facet) != 0)
                {
                    versions.TryGetValue(facet, out var value);
                    versions[facet] = value + 1;
                }
            // A null instrument masks every cached entry; a list copy is iterated because facts is
            // written inside the loop.
            foreach (var key in new List<InstrumentKey>(facts.Keys))
                if ((instrument == null || key.Equals(instrument.Value)))
                { readinessDirty[key] = DirtyFor(key) | affected; facts[key] = MaskReadiness(facts[key], affected); }
            // The instrument is marked dirty even without cached facts, so TryGetFacts keeps
            // failing for it until PublishSelective replaces the entry.
            if (instrument != null) readinessDirty[instrument.Value] = DirtyFor(instrument.Value) | affected;
            // A balance change makes the cached account observation stale; force another read.
            if ((affected & NativeReadinessDirty.Balance) != 0) accountObservation = null;
            if ((affected & NativeReadinessDirty.Orders) != 0)
            {
                // A private account-list update proves a potential account-wide mutation but
                // gives no per-orderLinkId/exchange key.  Never retain the previous inventory
                // for unrelated execution orders; the next execution read must observe it.
                inventory = null; inventoryDeadline = 0;
            }
            if ((affected & NativeReadinessDirty.Positions) != 0)
            {
                // A selective private-stream edge-close can invalidate a payload that has not
                // reached its facet deadline. Remove any scoped cache too; otherwise normal
                // preparation would immediately re-mask and re-publish the stale payload.
                if (instrument != null) passivePositions.Remove(instrument.Value);
                else passivePositions.Clear();
            }
        }
        // Handlers run outside the lock; finally always restores the pending count, and a handler
        // exception propagates, skipping the diagnostic note.
        try { FactsDirtied?.Invoke(Context, Generation, instrument, affected); }
        finally { lock (gate) readinessNotificationsPending--; }
        ReadinessNote(topic, "dirty", ObservationEpoch, affected.ToString());
    }
    /// <summary>
    /// Keeps the revision and deadlines but marks the facet unavailable; a null facet stays null.
    /// </summary>
    private static ReadinessFacet Unavailable(ReadinessFacet value) => value == null
        ? null : new ReadinessFacet(false, value.Revision, value.ExpiresAt, value.DeadlineMilliseconds);
    /// <summary>
    /// Copies the facts with every dirty facet marked unavailable; dirty Balance also drops
    /// AvailableMargin and dirty Orders drops CoveredReservations.
    /// </summary>
    private static PreparationFacts MaskReadiness(PreparationFacts value, NativeReadinessDirty dirty)
        => new(value.Context, value.Instrument, value.Generation, value.Revision,
            value.TransportReady, value.Entitled, value.RecoveryReady,
            (dirty & NativeReadinessDirty.Market) == 0 ? value.Market : Unavailable(value.Market),
            (dirty & NativeReadinessDirty.Orders) == 0 ? value.Orders : Unavailable(value.Orders),
            (dirty & NativeReadinessDirty.Positions) == 0 ? value.Positions : Unavailable(value.Positions),
            (dirty & NativeReadinessDirty.Balance) == 0 ? value.Balance : Unavailable(value.Balance),
            (dirty & NativeReadinessDirty.Configuration) == 0 ? value.Configuration : Unavailable(value.Configuration),
            (dirty & NativeReadinessDirty.Balance) == 0 ? value.AvailableMargin : null,
            value.Leverage, value.PositionMode,
            (dirty & NativeReadinessDirty.Orders) == 0 ? value.CoveredReservations : null);
    /// <summary>
    /// Stores a warm result after masking every facet whose version moved since the read captured
    /// observedVersions, then raises FactsReady with the masked facts.
    /// </summary>
    protected PreparationFacts PublishSelective(PreparationFacts value,
        ExecutionCapabilities capabilities, IDictionary<PositionKey, decimal> exactPositions,
        CancellationToken token, long observationEpoch,
        IDictionary<NativeReadinessDirty, long> observedVersions)
    {
        PreparationFacts masked;
        IReadOnlyDictionary<PositionKey, decimal> visiblePositions;
        lock (gate)
        {
            Check(token);
            if (epoch != observationEpoch)
                throw new InvalidOperationException("Warm observation invalidated during read");
            // Only an overlap with a dirty notification discards a positive response. A
            // remove/re-add while still dirty cannot resurrect an older in-flight response.
            var newlyCleared = NativeReadinessDirty.None;
            // A facet is cleared when its version is absent from observedVersions or differs from
            // the current one.
            foreach (var facet in readinessFacets)
                if (!observedVersions.TryGetValue(facet, out var expectedVersion)
                    || ReadinessVersion(value.Instrument, facet) != expectedVersion)
                    newlyCleared |= facet;
            // A missing available margin counts as a dirty balance even when its version matched.
            if (value.AvailableMargin == null) newlyCleared |= NativeReadinessDirty.Balance;
            masked = MaskReadiness(value, newlyCleared);
            // The dirty set is replaced rather than merged, so older dirt not seen in this overlap
            // is cleared.
            readinessDirty[value.Instrument] = newlyCleared;
            facts[value.Instrument] = masked;
            // Quantities and their metadata update only when the positions facet survived the
            // overlap check.
            if ((newlyCleared & NativeReadinessDirty.Positions) == 0)
            {
                positions[value.Instrument] = new ReadOnlyDictionary<PositionKey, decimal>(
                    new Dictionary<PositionKey, decimal>(exactPositions));
                positionMetadata[value.Instrument] = masked;
            }
            // Visible positions may come from an earlier publish, or be empty if none were ever
            // stored.
            positions.TryGetValue(value.Instrument, out var coveredPositions);
            visiblePositions = coveredPositions ??
                new ReadOnlyDictionary<PositionKey, decimal>(new Dictionary<PositionKey, decimal>());
            // The publish ends a hard invalidation even when some facets remain masked.
            hardReadinessInvalidated = false;
        }
        // Checked again after the lock, so a lease lost during storage raises no event, though the
        // facts stay stored.
        Check(token);
        FactsReady?.Invoke(masked, capabilities, visiblePositions);
        ReadinessNote("refresh", ReadinessPhase(value.Instrument), observationEpoch,
            DirtyForSafe(value.Instrument).ToString());
        return masked;
    }
    private NativeReadinessDirty DirtyForSafe(InstrumentKey instrument) { lock (gate) return DirtyFor(instrument); }
    private string ReadinessPhase(InstrumentKey instrument)
    { lock (gate) return DirtyFor(instrument) != NativeReadinessDirty.None ? "discard-affected" : "published"; }
    /// <summary>
    /// By default any warm read failure invalidates every cache, but not the verified clock.
    /// </summary>
    protected virtual void WarmReadFailed(InstrumentKey instrument, Exception error)
        => Invalidate();

    public event Action<ObservedOrderInventory> InventoryReceived;
    /// <summary>
    /// Serves inventory only while undisposed, under the lease, and before inventoryDeadline.
    /// </summary>
    public bool TryGetInventory(out ObservedOrderInventory value)
    {
        lock (gate)
        {
            value = inventory;
            if (Volatile.Read(ref disposed) == 0 && CurrentLease() && value != null
                && Clock.MonotonicMilliseconds < inventoryDeadline) return true;
            value = null;
            return false;
        }
    }

    /// <summary>
    /// No cached value is checked here; every call joins or starts a read.
    /// </summary>
    public Task<ObservedOrderInventory> RefreshInventoryAsync(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        Task<ObservedOrderInventory> task;
        lock (gate)
        {
            Check(cancellation);
            if (inventoryPending == null || inventoryPending.IsCompleted)
                inventoryPending = ReadInventoryGuardedAsync(lifetime.Token);
            task = inventoryPending;
        }
        return AwaitInventoryCallerAsync(task, cancellation);
    }

    private static async Task<ObservedOrderInventory> AwaitInventoryCallerAsync(
        Task<ObservedOrderInventory> task, CancellationToken cancellation)
    {
        var cancelled = new TaskCompletionSource<ObservedOrderInventory>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = cancellation.Register(() => cancelled.TrySetCanceled());
        return await await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false);
    }

    protected virtual Task<ObservedOrderInventory> ReadInventoryAsync(CancellationToken token)
        => throw new NotSupportedException("Native account inventory unavailable");
    /// <summary>
    /// Takes start before the request and the shared Orders version before the read, then stores
    /// the result with deadline start plus 20000.
    /// </summary>
    private async Task<ObservedOrderInventory> ReadInventoryGuardedAsync(CancellationToken token)
    {
        var capturedEpoch = ObservationEpoch;
        var start = Clock.MonotonicMilliseconds;
        var orderVersion = SharedOrdersVersion();
        ObservedOrderInventory value;
        try { value = await ReadInventoryAsync(token).ConfigureAwait(false); }
        catch
        {
            // A failed read also discards any inventory stored earlier.
            lock (gate) { inventory = null; inventoryDeadline = 0; }
            throw;
        }
        lock (gate)
        {
            Check(token);
            // Example: start 5000 gives deadline 25000; a read completing at 25000 or later throws
            // instead of storing.
            if (epoch != capturedEpoch || SharedOrdersVersion() != orderVersion
                || Clock.MonotonicMilliseconds >= start + 20000)
                throw new InvalidOperationException("Inventory invalidated or expired during read");
            inventory = value;
            inventoryDeadline = start + 20000;
        }
        // The subclass hook runs before the public event, both outside the lock.
        InventoryPublished(value);
        InventoryReceived?.Invoke(value);
        return value;
    }
    protected virtual void InventoryPublished(ObservedOrderInventory value) { }

    /// <summary>
    /// Rethrows after WarmReadFailed, so the pending completion faults and joined callers see the
    /// error.
    /// </summary>
    private async Task<PreparationFacts> ReadGuardedAsync(InstrumentKey instrument, CancellationToken token)
    {
        try { return await ReadWarmAsync(instrument, token).ConfigureAwait(false); }
        catch (Exception error)
        {
            WarmReadFailed(instrument, error);
            throw;
        }
    }
    /// <summary>
    /// Revisions only increase and are shared by every observation type.
    /// </summary>
    protected long NextRevision() => Interlocked.Increment(ref revision);
    protected long ObservationEpoch => Interlocked.Read(ref epoch);
    /// <summary>
    /// Example: start 1000, ttl 5000, now 4000 gives deadline 6000 and ExpiresAt two seconds after
    /// UtcNow; a past deadline clamps ExpiresAt to now.
    /// </summary>
    protected ReadinessFacet Facet(long start, int ttlMilliseconds,
        long observationRevision, bool available = true)
        => new(available, observationRevision, Clock.UtcNow.AddMilliseconds(
            Math.Max(0, start + ttlMilliseconds - Clock.MonotonicMilliseconds)), start + ttlMilliseconds);

    /// <summary>
    /// Non-selective publish: stores facts and quantities as given, without consulting or clearing
    /// readinessDirty.
    /// </summary>
    protected PreparationFacts Publish(PreparationFacts value, ExecutionCapabilities capabilities,
        IDictionary<PositionKey, decimal> exactPositions, CancellationToken token, long observationEpoch)
    {
        // Copy first so a later change to the caller's dictionary cannot alter the published positions.
        var immutable = new ReadOnlyDictionary<PositionKey, decimal>(
            new Dictionary<PositionKey, decimal>(exactPositions));
        lock (gate)
        {
            Check(token);
            // An Invalidate after the read captured its epoch discards the result.
            if (epoch != observationEpoch) throw new InvalidOperationException("Warm observation invalidated during read");
            facts[value.Instrument] = value; positions[value.Instrument] = immutable;
            positionMetadata[value.Instrument] = value;
        }
        Check(token);
        FactsReady?.Invoke(value, capabilities, immutable);
        return value;
    }

    /// <summary>
    /// Throws for cancellation, for disposal, and when the lease no longer holds.
    /// </summary>
    protected void Check(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (Volatile.Read(ref disposed) != 0 || !CurrentLease())
            throw new InvalidOperationException("Warm owner generation changed");
    }

    /// <summary>
    /// Requires no running notification, no dirt for the instrument, each of the five facets Fresh
    /// at the current time, and a Ready verified clock.
    /// </summary>
    public bool TryGetFacts(InstrumentKey instrument, out PreparationFacts result)
    {
        lock (gate)
        {
            if (Volatile.Read(ref disposed) == 0 && CurrentLease() && readinessNotificationsPending == 0
                && DirtyFor(instrument) == NativeReadinessDirty.None
                && facts.TryGetValue(instrument, out result)
                && result.Configuration.Fresh(Clock.MonotonicMilliseconds)
                && result.Market.Fresh(Clock.MonotonicMilliseconds)
                && result.Balance.Fresh(Clock.MonotonicMilliseconds)
                && result.Positions.Fresh(Clock.MonotonicMilliseconds)
                && result.Orders.Fresh(Clock.MonotonicMilliseconds)
                && VerifiedClock.Ready) return true;
            result = null; return false;
        }
    }
    /// <summary>
    /// Only the positions facet matters here, so other dirty facets do not block reading
    /// quantities.
    /// </summary>
    public bool TryGetPositionObservation(InstrumentKey instrument, out PreparationFacts metadata,
        out IReadOnlyDictionary<PositionKey, decimal> quantities)
    {
        lock (gate)
        {
            if (Volatile.Read(ref disposed) == 0 && CurrentLease()
                && Context.Accepts(instrument)
                && (DirtyFor(instrument) & NativeReadinessDirty.Positions) == 0
                && positionMetadata.TryGetValue(instrument, out metadata)
                && metadata.Positions.Fresh(Clock.MonotonicMilliseconds)
                && positions.TryGetValue(instrument, out quantities)) return true;
            metadata = null; quantities = null; return false;
        }
    }
    /// <summary>
    /// Unknown whenever no valid position observation exists.
    /// </summary>
    public TradingPositionMode ObservedPositionMode(InstrumentKey instrument)
        => TryGetPositionObservation(instrument, out var metadata, out _)
            ? metadata.PositionMode : TradingPositionMode.Unknown;

    /// <summary>
    /// Quantities are served only when the full facts are also valid.
    /// </summary>
    public IReadOnlyDictionary<PositionKey, decimal> PositionQuantities(InstrumentKey instrument)
    { lock (gate) return TryGetFacts(instrument, out _) && positions.TryGetValue(instrument, out var value) ? value : null; }

    /// <summary>
    /// With force set the cached facts are skipped, yet a running read for the instrument is still
    /// joined rather than duplicated.
    /// </summary>
    public Task<PreparationFacts> RefreshAsync(InstrumentKey instrument, CancellationToken cancellation, bool force = false)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!Context.Accepts(instrument)) throw new ArgumentException("Foreign warm instrument");
        Task<PreparationFacts> task; TaskCompletionSource<PreparationFacts> completion = null;
        lock (gate)
        {
            Check(cancellation);
            if (!force && TryGetFacts(instrument, out var current)) return Task.FromResult(current);
            if (!pending.TryGetValue(instrument, out task) || task.IsCompleted)
            {
                // The completion source is created under the lock and the read starts outside it,
                // so subclass read code never runs while holding gate.
                completion = new TaskCompletionSource<PreparationFacts>(TaskCreationOptions.RunContinuationsAsynchronously);
                task = completion.Task; this.pending[instrument] = task;
            }
        }
        // Not awaited: CompleteWarmReadAsync catches every exception into the completion, so its
        // own task never faults.
        if (completion != null) CompleteWarmReadAsync(instrument, completion, lifetime.Token);
        return AwaitCallerAsync(task, cancellation);
    }
    private async Task CompleteWarmReadAsync(InstrumentKey instrument,
        TaskCompletionSource<PreparationFacts> completion, CancellationToken token)
    {
        try { var value = await ReadGuardedAsync(instrument, token).ConfigureAwait(false); completion.TrySetResult(value); }
        catch (Exception error) { completion.TrySetException(error); }
    }
    private static async Task<PreparationFacts> AwaitCallerAsync(Task<PreparationFacts> task,
        CancellationToken cancellation)
    {
        var cancelled = new TaskCompletionSource<PreparationFacts>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = cancellation.Register(() => cancelled.TrySetCanceled());
        return await await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false);
    }
    /// <summary>
    /// Bumps the epoch so every in-flight read fails its recheck, clears all caches, and marks a
    /// hard invalidation in selective mode.
    /// </summary>
    public void Invalidate(bool invalidateClock = false)
    {
        lock (gate)
        {
            Interlocked.Increment(ref epoch); facts.Clear(); positions.Clear(); positionMetadata.Clear();
            inventory = null; inventoryDeadline = 0; accountObservation = null;
            passivePositions.Clear(); readinessDirty.Clear();
            hardReadinessInvalidated = selectiveReadiness;
            if (invalidateClock) VerifiedClock.Invalidate();
        }
        // Raised outside the lock after the caches are cleared.
        FactsInvalidated?.Invoke(Context, Generation);
    }
    /// <summary>
    /// Marks disposed, cancels the lifetime token and invalidates with the clock before waiting, so
    /// running reads fail their checks rather than publish.
    /// </summary>
    public async Task StopAndDrainAsync()
    {
        Interlocked.Exchange(ref disposed, 1); lifetime.Cancel(); Invalidate(true);
        Task[] tasks;
        // The array is sized exactly for the pending reads plus the inventory read when one
        // exists.
        lock (gate) { tasks = new Task[pending.Count + (inventoryPending == null ? 0 : 1)]; int index = 0;
            foreach (var task in pending.Values) tasks[index++] = task;
            if (inventoryPending != null) tasks[index] = inventoryPending; }
        try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
        // Also waits for the account reads; it passes false because the caches were already
        // invalidated above.
        await DrainAccountReadsAsync(false).ConfigureAwait(false);
    }
    /// <summary>
    /// Same teardown as StopAndDrainAsync, but it does not wait for running reads.
    /// </summary>
    public void Dispose() { Interlocked.Exchange(ref disposed, 1); lifetime.Cancel(); Invalidate(true); }
}
