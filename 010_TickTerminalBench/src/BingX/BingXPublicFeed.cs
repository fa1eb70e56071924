/*
 * Streams live public futures data for each requested linear instrument and keeps status text for
 * the interface. Ensure creates one StreamState per instrument and starts Run. Run restores
 * locally saved trades, opens the venue websocket for the depth book (and for trades unless
 * durable mode is on), and reconnects with growing delays. In durable mode RunDurableTrades runs
 * beside the socket: it asks the cache server to collect the instrument, reads sequenced rows from
 * its archive stream, and runs MonitorArchive, RenewDemand and RecoverDurableRange on one
 * per-attempt token. Every writer checks the stream's ChartSessionScope, so work from an ended
 * session or an older feed generation stops instead of feeding the chart. Public REST reads of
 * contract rules and server time share one admission gate and an optional quota scheduler, while
 * Update recalibrates the venue clock every 20 seconds and closes streams the market no longer
 * needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using UnityEngine;
using Lynx.Cache.Streaming;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using Lynx.TradingAdapters.Native;

namespace TickTerminalBench.BingX
{
    public sealed class BingXPublicFeed : MonoBehaviour
    {
        /// <summary>
        /// Identity every served instrument must carry; Ensure and TryGetPublicDecimalRule reject
        /// other venues and any market type other than LINEAR.
        /// </summary>
        public static readonly VenueKey Venue = new VenueKey("BINGX", ExchangeEnvironment.Mainnet);
        /// <summary>
        /// Receives every trade and book; while it is null, Ensure starts nothing and Update closes
        /// every existing stream.
        /// </summary>
        public MarketSimulator Market;
        /// <summary>
        /// Local trade store for restore and recording; ConfigureFeed reuses or adds one when this
        /// is unassigned.
        /// </summary>
        public MarketDataCache DataCache;
        /// <summary>
        /// Base address of the cache server; when empty, ConfigureFeed fills it from an environment
        /// variable or a text file, and every durable path reports "not configured" while it stays
        /// empty.
        /// </summary>
        public string HistoryCacheUrl;
        /// <summary>
        /// Read when each stream is created and copied into StreamState.Durable; in durable mode
        /// trades come from the cache server and the websocket carries only the book.
        /// </summary>
        public bool DurableTrades;
        /// <summary>
        /// Last known store id and instrument list, shared by lookup, durable demand and Run's
        /// restore step; it is always replaced as a whole, never edited in place.
        /// </summary>
        private CacheStreamHistorySource.ArchiveCatalog archiveCatalog;
        /// <summary>
        /// Set when ResolveAsync had to fall back to a saved catalog; it adds an "unverified" note
        /// to durable status text and forces CacheHealth to report stale.
        /// </summary>
        private bool catalogOffline;
        /// <summary>
        /// Three states: null until the market catalog endpoint has been probed, true when it
        /// answered, false when it returned 404, which selects the fixed-catalog path without
        /// demand.
        /// </summary>
        private bool? dynamicSymbols;
        /// <summary>
        /// When set, it replaces the shared client for public REST reads in ReadNativePublicAsync
        /// only; the websocket and the recent-trades fetch still use http.
        /// </summary>
        internal HttpClient PublicRulesTransportOverride;
        /// <summary>
        /// Optional quota scheduler; while it is null, public reads go out without a per-path rate
        /// bucket.
        /// </summary>
        private NativeQuotaScheduler nativePublicLimiter;
        /// <summary>
        /// Shared client with a 10-second timeout for every HTTP request here; OnDestroy disposes
        /// it.
        /// </summary>
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Active USDT-margined symbols from the last successful contracts load; only the
        /// non-durable lookup uses them.
        /// </summary>
        private HashSet<string> contracts;
        /// <summary>
        /// Monotonic-millisecond time before which MaintainPublicDecimalRules does nothing: 240 s
        /// after a successful load and 15 s after a failed one.
        /// </summary>
        private long nextDecimalRulesRefresh;
        /// <summary>
        /// Result of the last contracts load as text; on failure it names the stage that stopped.
        /// </summary>
        public string PublicRulesStatus { get; private set; } = "Not requested";
        /// <summary>
        /// Contracts load in flight, shared so that lookup and maintenance reuse one load instead
        /// of starting a second.
        /// </summary>
        private Task<HashSet<string>> catalogTask;
        /// <summary>
        /// One entry per instrument being fed; a stream is ended by removing its entry and
        /// cancelling its Stop.
        /// </summary>
        private readonly Dictionary<InstrumentKey, StreamState> streams = new Dictionary<InstrumentKey, StreamState>();
        /// <summary>
        /// Archive store id captured once per instrument for the life of the process; any later,
        /// different id is treated as a fatal store change.
        /// </summary>
        private readonly Dictionary<InstrumentKey, string> durableStores = new Dictionary<InstrumentKey, string>();
        /// <summary>
        /// Incremented for every session Run begins, so each ChartSessionScope gets a distinct feed
        /// generation.
        /// </summary>
        private int generation;
        /// <summary>
        /// Cancelled in OnDestroy; stream and read tokens are linked to it, so destroying the
        /// component stops every loop.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Admission gate for public REST reads; suspending and draining it lets the limiter be
        /// swapped while no read is in flight.
        /// </summary>
        private readonly NativeReadAdmission nativePublicReads = new NativeReadAdmission();
        private readonly PublicInstrumentRulesCache publicDecimalRules = new PublicInstrumentRulesCache();
        /// <summary>
        /// Current calibration task; RefreshClock hands the same task to every caller while it is
        /// unfinished, so callers share one request.
        /// </summary>
        private Task<bool> clockRefresh;
        /// <summary>
        /// Unscaled game time at which Update next starts a periodic calibration.
        /// </summary>
        private float nextClockRefresh;
        /// <summary>
        /// One clock shared by every stream; depth parsing and the status checks read it.
        /// </summary>
        private readonly VenueClock venueClock = new VenueClock(Venue);

        /// <summary>
        /// Mutable per-instrument state shared by Run, RunDurableTrades and their helpers, and read
        /// by Status and CacheHealth; times are local Unix milliseconds, and 0 means "never".
        /// </summary>
        sealed class StreamState
        {
            public InstrumentKey Instrument;
            public ChartSessionScope Scope;
            public VenueClock Clock;
            /// <summary>
            /// Linked to lifetime; Reconnect or Update cancels it, and Run disposes it on exit.
            /// </summary>
            public CancellationTokenSource Stop;
            public long LastMessage;
            public long LastTrade;
            public long LastBook;
            /// <summary>
            /// Reconnects labels sessions and sets the backoff, Restored counts replayed local
            /// trades, and ServerApplied counts archive trades applied by LoadRecentHistory.
            /// </summary>
            public int Reconnects, Restored, ServerApplied;
            public bool Durable;
            /// <summary>
            /// Token source owned by the running RunDurableTrades; Run cancels it before each new
            /// session, and RunDurableTrades clears it only while it is still the owner.
            /// </summary>
            public CancellationTokenSource HistoryStop;
            /// <summary>
            /// Only ArchiveRoundTripMs starts at -1, meaning no archive status has been measured
            /// yet; the other two start at 0.
            /// </summary>
            public long ArchiveChecked, LastArchiveTradeMs, ArchiveRoundTripMs = -1;
            public bool ArchiveReady, ArchiveFailed, ArchiveSourceGap, ArchiveActiveSourceGap;
            public string Status = "Connecting";
            public string History = "recent history pending";
            public string RestoreWarning = "";
            public string ServerHistory = "";
            public string ArchiveStatus = "archive health pending";
        }
        /// <summary>
        /// Throws cancellation when the token fires or when the stream has moved to another chart
        /// session or feed generation, so a worker holding an old scope stops before touching the
        /// chart. Generic catch blocks that call it again rethrow the cancellation, and an outer
        /// OperationCanceledException handler then ends their loop.
        /// </summary>
        static void CheckScope(StreamState stream, ChartSessionScope scope, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (stream.Scope.ChartSessionId != scope.ChartSessionId || stream.Scope.FeedGeneration != scope.FeedGeneration) throw new OperationCanceledException("Market session changed.");
        }
        /// <summary>
        /// Keeps durable trade delivery alive for one session until its owner token is cancelled.
        /// Each pass may register demand with the server, connects to /archive, restores saved
        /// trades for a newly seen store, then pumps sequenced rows into the chart while health,
        /// renewal and range-recovery helpers share the attempt token. Any failure other than owner
        /// cancellation waits 3 s and starts a fresh attempt; the owner source is disposed on exit.
        /// </summary>
        async Task RunDurableTrades(StreamState stream, ChartSessionScope scope, CancellationTokenSource owner)
        {
            var token = owner.Token;
            // Random consumer id used for every demand and for the final release, so all of this
            // session's requests carry the same identity.
            var consumer = "terminal-" + Guid.NewGuid().ToString("N");
            // Stays null unless demand was actually sent, so the finally block releases only
            // demands that were made.
            Uri demandEndpoint = null;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        CheckScope(stream, scope, token);
                        stream.History = "Connecting to durable trades; coverage unverified";
                        if (string.IsNullOrWhiteSpace(HistoryCacheUrl)) throw new IOException("Durable endpoint not configured.");
                        var endpoint = new Uri(HistoryCacheUrl);
                        // The catalog probe runs at most once per component: a 404 marks the
                        // server as lacking dynamic symbols, and any other error goes to the retry
                        // handler with the flag still null, so the next pass probes again.
                        if (!dynamicSymbols.HasValue)
                        {
                            try
                            {
                                await new CacheStreamHistorySource().ReadMarketCatalogAsync(endpoint, token, http);
                                dynamicSymbols = true;
                            }
                            catch (CacheStreamHistorySource.SymbolServiceException x) when ((int)x.Status == 404) { dynamicSymbols = false; }
                        }
                        string demandedStore = null;
                        if (dynamicSymbols == true)
                        {
                            demandEndpoint = endpoint;
                            // Polls demand about once a second until the server reports the
                            // instrument ready; once more than 30 s have passed, the
                            // TimeoutException maps to "subscription pending" in RecoveryReason,
                            // so a store that never turns ready gets roughly thirty polls.
                            const int AdmissionTimeoutMs = 30000;
                            var pending = Stopwatch.StartNew();
                            while (true)
                            {
                                var demand = await new CacheStreamHistorySource().DemandAsync(endpoint, scope.Instrument, consumer, false, token, http);
                                CheckScope(stream, scope, token);
                                demandedStore = demand.storeId;
                                // A store id that differs from the one captured earlier for this
                                // instrument is fatal here, because restored rows and live rows
                                // would then come from different archives.
                                if (durableStores.TryGetValue(scope.Instrument, out var knownStore) && knownStore != demandedStore)
                                    throw new IOException("Durable store changed; restart terminal to select new archive.");
                                if (demand.ready) break;
                                stream.History = demand.state == "error"
                                    ? "Server collection reconnecting; waiting for first saved trade"
                                    : "Server collection requested; waiting for first saved trade";
                                if (pending.ElapsedMilliseconds > AdmissionTimeoutMs) throw new TimeoutException("symbol_subscription_timeout");
                                await Task.Delay(1000, token);
                            }
                            // Durable readiness is only meaningful after fresh demand.
                            var usable = new List<CacheStreamHistorySource.CatalogInstrument>();
                            // Keeps the previous instrument list only when it belongs to the same
                            // store, then makes sure the current instrument is listed, so a later
                            // restore in Run can find it in the saved catalog.
                            if (archiveCatalog != null && archiveCatalog.storeId == demandedStore) usable.AddRange(archiveCatalog.instruments);
                            if (!usable.Exists(x => x.Key.Equals(scope.Instrument)))
                                usable.Add(new CacheStreamHistorySource.CatalogInstrument { exchange = "BINGX", environment = (int)ExchangeEnvironment.Mainnet, market = "LINEAR", symbol = scope.Instrument.Symbol });
                            archiveCatalog = new CacheStreamHistorySource.ArchiveCatalog { version = 3, storeId = demandedStore, instruments = usable.ToArray() };
                            // Capacity/readiness must not depend on a writable catalog cache.
                            try { CacheStreamHistorySource.SaveCatalog(DataCache.RootDirectory, endpoint, archiveCatalog); }
                            catch (IOException) { }
                        }
                        // Replaces the path, query and fragment, so only the scheme, host and port
                        // of HistoryCacheUrl matter for the stream connection.
                        var consumerUrl = new UriBuilder(endpoint) { Path = "/archive", Query = "", Fragment = "" }.Uri;
                        // attempt scopes one connection: cancelling it in the finally stops the
                        // health, renewal and recovery helpers along with the pump.
                        using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(token))
                        using (var client = new CacheStreamClient(new CacheStreamSession(8192, 256, 2097152), true))
                        {
                            Task history = null, health = null, renewal = null;
                            try
                            {
                                await client.ConnectAsync(consumerUrl, scope.Instrument, false, attempt.Token, 512, true);
                                CheckScope(stream, scope, token);
                                // The connected stream must serve the same store the demand
                                // returned; the check below compares it with the id captured
                                // earlier in the process.
                                if (demandedStore != null && demandedStore != client.DurableStoreId)
                                    throw new IOException("Durable store changed; restart terminal to select new archive.");
                                if (durableStores.TryGetValue(scope.Instrument, out var checkedStore))
                                {
                                    if (checkedStore != client.DurableStoreId) throw new IOException("Durable store changed; restart terminal to select new archive.");
                                }
                                else
                                {
                                    // Archive identity is captured once per process.  Restore that
                                    // store's saved history before delivering its first live row; a
                                    // later server-generation change is a fatal durable-delivery error.
                                    durableStores.Add(scope.Instrument, client.DurableStoreId);
                                    // Passing the store id limits the replay to trades tagged with
                                    // this archive; see RestoreHistory.
                                    await RestoreHistory(stream, token, client.DurableStoreId);
                                    CheckScope(stream, scope, token);
                                }
                                health = MonitorArchive(stream, scope, endpoint, client.DurableStoreId, attempt.Token);
                                // Renewal runs only when demand was sent; fixed-catalog servers
                                // get no demand calls.
                                if (demandedStore != null) renewal = RenewDemand(endpoint, scope, consumer, demandedStore, attempt.Token);
                                const int FirstProcessSnapshotTimeoutMs = 10000;
                                var pending = Stopwatch.StartNew();
                                // delivered is the last sequence handed to the chart; initial
                                // means no snapshot has been consumed yet, so the first read
                                // passes a null cursor and accepts any starting sequence.
                                ulong delivered = 0;
                                bool initial = true;
                                while (!attempt.IsCancellationRequested)
                                {
                                    CheckScope(stream, scope, token);
                                    // Awaiting a finished renewal rethrows its failure here (store
                                    // change or pending subscription) and ends this attempt; an
                                    // unfinished renewal keeps running.
                                    if (renewal != null && renewal.IsCompleted) await renewal;
                                    client.Session.Pump(initial ? 1 : 16, 2d);
                                    var view = client.Session.Read(initial ? null : (ulong?)delivered);
                                    // While delivery is not ready, only the awaiting status is
                                    // tolerated, and only for 10 s from the start of the attempt;
                                    // any other status text becomes the exception message, which
                                    // RecoveryReason maps to a reason.
                                    if (!view.DeliveryReady)
                                    {
                                        if (view.Status != "awaiting_snapshot_or_resume") throw new IOException(view.Status);
                                        if (pending.ElapsedMilliseconds > FirstProcessSnapshotTimeoutMs) throw new TimeoutException("snapshot_timeout");
                                    }
                                    else
                                    {
                                        if (!view.Instrument.Equals(scope.Instrument) || !view.Cursor.HasValue) throw new IOException("Foreign durable stream.");
                                        var processed = 0;
                                        foreach (var row in view.Rows)
                                        {
                                            // Rows at or below delivered are skipped, so
                                            // overlapping reads can be repeated; after the
                                            // snapshot each new row must be exactly delivered + 1.
                                            // Example: with delivered 41, rows 40 and 41 are
                                            // skipped, 42 is applied, and a following row 44
                                            // throws a delivery gap.
                                            if (row.Sequence <= delivered) continue;
                                            if (!initial && row.Sequence != delivered + 1) throw new IOException("Durable stream delivery gap.");
                                            CheckScope(stream, scope, token);
                                            // The flag is false for snapshot rows and true for
                                            // rows after the snapshot; the same flag goes to
                                            // TrainingRecorder.
                                            var trade = CacheStreamHistorySource.ConvertDurableTrade(row, client.DurableStoreId, scope, !initial, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                                            TrainingRecorder.RememberDurableTrade(scope.Instrument, client.DurableStoreId, row, !initial);
                                            // Only trades the market accepts are written to the
                                            // local cache.
                                            if (Market.ApplyInstrumentTrade(scope, trade)) DataCache.RecordTrade(trade);
                                            // LastTrade moves only for rows after the snapshot, so
                                            // a snapshot alone keeps the "waiting for live trade"
                                            // text and leaves trade staleness in effect.
                                            if (!initial) stream.LastTrade = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                            delivered = row.Sequence;
                                            // Yields every 256 rows so a large batch gives other
                                            // work a turn.
                                            if (++processed % 256 == 0) await Task.Yield();
                                        }
                                        CheckScope(stream, scope, token);
                                        if (initial)
                                        {
                                            // After the snapshot, delivered jumps to the view's
                                            // cursor rather than to the last row, so the next live
                                            // row must follow the cursor; archive range recovery
                                            // starts only now.
                                            delivered = view.Cursor.Value.Sequence;
                                            initial = false;
                                            history = RecoverDurableRange(stream, scope, endpoint, client.DurableStoreId, attempt.Token);
                                        }
                                        stream.History = (stream.LastTrade == 0 ? "Server connected; waiting for live trade" : "Server trades connected") + "; coverage unverified" + (view.SourceGap ? "; source gap" : "");
                                    }
                                    // A finished client task means the connection ended, which is
                                    // treated as a failure and retried.
                                    if (client.Completion.IsCompleted) throw new IOException("Durable stream disconnected.");
                                    // A 10 ms pause between polls keeps the loop from spinning
                                    // while no rows arrive.
                                    await Task.Delay(10, token);
                                }
                            }
                            finally
                            {
                                // Cancels the attempt before awaiting the helpers so none outlives
                                // this connection; health and history absorb their own
                                // cancellation, while renewal's cancellation is caught here.
                                attempt.Cancel();
                                if (history != null) await history;
                                if (health != null) await health;
                                if (renewal != null) { try { await renewal; } catch (OperationCanceledException) { } }
                            }
                        }
                        demandedStore = null;
                    }
                    // Session cancellation may arrive while an archive response is being parsed.
                    // That is a clean owner-driven exit, not a durable collection gap.
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                    catch (Exception x)
                    {
                        // Re-checking the scope turns a session change into cancellation, which
                        // ends the loop instead of reporting a failure for a session that is gone.
                        CheckScope(stream, scope, token);
                        stream.History = "Server trades unavailable: " + RecoveryReason(x) + "; retry in 3s; retained chart / direct book";
                    }
                    // Fixed 3-second pause before the next attempt, whatever the failure.
                    await Task.Delay(3000, token);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Sends the release request under its own 5-second token, independent of the owner
                // token; any failure is ignored.
                if (demandEndpoint != null)
                {
                    try
                    {
                        using (var release = new CancellationTokenSource(5000))
                            await new CacheStreamHistorySource().DemandAsync(demandEndpoint, scope.Instrument, consumer, true, token: release.Token);
                    }
                    catch (Exception) { }
                }
                // Clears HistoryStop only if Run has not already replaced it with a newer owner.
                if (stream.HistoryStop == owner) stream.HistoryStop = null;
                owner.Dispose();
            }
        }
        /// <summary>
        /// Repeats the demand every 30 s for this consumer; it ends only by throwing: cancellation,
        /// or an IOException when the store id changes or the instrument is no longer ready, which
        /// the pump loop picks up once the task completes.
        /// </summary>
        async Task RenewDemand(Uri endpoint, ChartSessionScope scope, string consumer, string store, CancellationToken token)
        {
            while (true)
            {
                await Task.Delay(30000, token);
                var demand = await new CacheStreamHistorySource().DemandAsync(endpoint, scope.Instrument, consumer, false, token, http);
                if (demand.storeId != store) throw new IOException("Durable store changed; restart terminal to select new archive.");
                if (!demand.ready) throw new IOException("symbol_subscription_pending");
            }
        }
        /// <summary>
        /// Maps failures to short user text: symbol-service errors by their code, then timeouts,
        /// then exact exception messages. The message cases must stay identical to the strings
        /// thrown elsewhere, such as the store-change and delivery-gap texts in RunDurableTrades;
        /// anything unmatched reads as a lost connection.
        /// </summary>
        public static string RecoveryReason(Exception error)
        {
            if (error is CacheStreamHistorySource.SymbolServiceException lookup)
                switch (lookup.Code)
                {
                    case "instrument_unknown": return "instrument unavailable or delisted";
                    case "catalog_stale": case "catalog_unavailable": return "instrument catalog unavailable or stale";
                    case "collection_capacity": case "archive_capacity": case "consumer_capacity": return "server collection capacity reached";
                    case "archive_unavailable": return "server archive unavailable";
                    case "consumer_conflict": return "server subscription conflict";
                    default: return "server collection request failed";
                }
            // Checked before the general timeout case because both are TimeoutException;
            // "snapshot_timeout" falls through to the next line.
            if (error is TimeoutException && error.Message == "symbol_subscription_timeout") return "subscription pending; no saved trade yet";
            if (error is TimeoutException || error is OperationCanceledException) return "connection or snapshot timed out";
            switch (error.Message)
            {
                case "resync_required:archive_writer_failed":
                    return "server archive cannot write";
                case "resync_required:source_gap":
                    return "source interrupted; resynchronizing";
                case "client_queue_overflow":
                case "delivery_discontinuity":
                case "Durable stream delivery gap.":
                    return "delivery gap; resynchronizing";
                case "durable_observation_ids_required":
                    return "server does not support durable trades";
                case "resync_required:frame_not_representable":
                    return "server snapshot exceeds protocol limits";
                case "Durable store changed; restart terminal to select new archive.":
                    return "archive changed; restart terminal";
                case "Durable endpoint not configured.":
                    return "server address not configured";
                case "invalid_frame":
                case "protocol_error":
                case "unsupported_hello":
                    return "incompatible server data";
                default:
                    return "connection lost or server unavailable";
            }
        }
        /// <summary>
        /// Polls archive status every 10 s for the life of one durable attempt and records
        /// readiness, gap flags, the last saved time and the round trip for CacheHealth. On failure
        /// it sets the failed flags but leaves ArchiveChecked and LastArchiveTradeMs unchanged; the
        /// loop ends only on cancellation or a session change.
        /// </summary>
        async Task MonitorArchive(StreamState stream, ChartSessionScope scope, Uri endpoint, string storeId, CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        var measured = Stopwatch.StartNew();
                        var health = await new CacheStreamHistorySource().ReadStatusAsync(endpoint, scope, storeId, token);
                        CheckScope(stream, scope, token);
                        stream.ArchiveChecked = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        stream.ArchiveRoundTripMs = measured.ElapsedMilliseconds;
                        // Ready and failed are always opposites on this path, both derived from
                        // presence and writer health.
                        stream.ArchiveReady = health.Present && !health.WriterFailed;
                        stream.ArchiveFailed = health.WriterFailed || !health.Present;
                        stream.ArchiveSourceGap = health.SourceGap;
                        stream.ArchiveActiveSourceGap = health.ActiveSourceGap;
                        // The "last saved" age uses integer division and is floored at zero.
                        // Example: checked at 1,000,000 ms with a last save at 993,500 shows 6 s;
                        // a save time ahead of the local clock shows 0 s.
                        stream.LastArchiveTradeMs = health.LastDurableReceiveMs;
                        // A missing market entry on a reachable node is an explicit
                        // symbol failure; transport failure keeps the last verified state.
                        stream.ArchiveStatus = health.WriterFailed ? "archive writer failed"
                            : !health.Present ? "archive instrument unavailable"
                            : "archive status checked; last saved " + Math.Max(0, (stream.ArchiveChecked - health.LastDurableReceiveMs) / 1000) + "s ago"
                              + (health.ActiveSourceGap ? "; source gap open" : health.SourceGap ? "; historical source gaps retained" : "");
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                    catch (Exception x)
                    {
                        CheckScope(stream, scope, token);
                        stream.ArchiveReady = false; stream.ArchiveFailed = true;
                        // InvalidDataException is reported as invalid status or store change;
                        // every other error is reported as unavailable.
                        stream.ArchiveStatus = x is InvalidDataException ? "archive status invalid or store changed" : "archive status unavailable; retrying";
                    }
                    await Task.Delay(10000, token);
                }
            }
            catch (OperationCanceledException) { }
        }
        /// <summary>
        /// Loads archived trades from the retention start up to the time of each attempt into the
        /// chart and local cache, page by page, and rejects pages from a different store. It
        /// returns after one complete load; failures retry with a delay that grows by 3 s per
        /// failure, up to 15 s.
        /// </summary>
        async Task RecoverDurableRange(StreamState stream, ChartSessionScope scope, Uri endpoint, string storeId, CancellationToken token)
        {
            try
            {
                int failures = 0;
                while (!token.IsCancellationRequested)
                {
                    long now;
                    try
                    {
                        CheckScope(stream, scope, token);
                        now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        // Retention hours are clamped to 1..168. Example: retentionHours 200
                        // becomes 168, so the range starts 604,800,000 ms before now; 0 becomes
                        // one hour.
                        var retentionStart = Math.Max(0L, now - Math.Max(1, Math.Min(168, DataCache.retentionHours)) * 3600000L);
                        int applied = 0;
                        // Reset at the start of each attempt, so the failure suffix below
                        // describes only this attempt.
                        stream.ServerHistory = "; archive loading";
                        await new CacheStreamHistorySource().LoadRangeAsync(endpoint, scope, retentionStart, now, async (page, quality) =>
                        {
                            CheckScope(stream, scope, token);
                            // Every page must come from the store the live stream uses; a mismatch
                            // fails the whole attempt.
                            if (quality.StoreId != storeId) throw new IOException("Archive/live store mismatch.");
                            var processed = 0;
                            foreach (var trade in page)
                            {
                                CheckScope(stream, scope, token);
                                if (Market.ApplyInstrumentTrade(scope, trade)) { DataCache.RecordTrade(trade); applied++; }
                                if (++processed % 256 == 0) await Task.Yield();
                            }
                            CheckScope(stream, scope, token);
                            stream.ServerHistory = "; archive +" + applied + " / " + quality.Pages + " pages; coverage unverified" + (quality.SourceGap ? "; source gap" : "") + (quality.RetentionTruncated ? "; retention limited" : "") + (quality.WriterFailed ? "; archive writer failed" : "");
                        }, token);
                        // Reached only after LoadRangeAsync completes; appending keeps the last
                        // page summary in the text.
                        stream.ServerHistory += "; saved range loaded";
                        return;
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                    catch (Exception) { CheckScope(stream, scope, token); stream.ServerHistory += "; archive incomplete; automatic retry"; }
                    // A failed historical load should remain retryable without
                    // an unbounded provider loop.
                    failures = Math.Min(failures + 1, 5);
                    // Example: successive failures wait 3, 6, 9, 12, 15 s, and then 15 s from then
                    // on.
                    await Task.Delay(failures * 3000, token);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Set by the lookup methods and by failed rules refreshes; an empty string after
        /// PickActiveAsync means a fresh instrument was found.
        /// </summary>
        public string LookupStatus { get; private set; }

        /// <summary>
        /// Incremented at the start of every contracts load, whether or not it succeeds.
        /// </summary>
        public int PublicRulesRefreshAttempts { get; private set; }

        /// <summary>
        /// Swaps the rate limiter only while public reads are suspended and drained, so no read
        /// runs half-way through with the old limiter. If draining throws, the old limiter stays
        /// and Resume is not reached.
        /// </summary>
        internal async Task ConfigureNativePublicReadsAsync(NativeQuotaScheduler limiter, CancellationToken token)
        {
            if (limiter == null) throw new ArgumentNullException("limiter");
            await SuspendNativePublicReadsAndDrainAsync(token);
            nativePublicLimiter = limiter;
            nativePublicReads.Resume();
        }

        internal Task SuspendNativePublicReadsAndDrainAsync(CancellationToken token)
        {
            return nativePublicReads.SuspendAndDrainAsync(token);
        }

        /// <summary>
        /// Performs one GET against the venue's public REST host, with the caller's token linked to
        /// the component lifetime. With a limiter configured, each path gets its own bucket, so
        /// contract and server-time reads are limited separately. sending runs after any limiter
        /// wait and just before the request goes out.
        /// </summary>
        async Task<string> ReadNativePublicAsync(string path, CancellationToken token, Action sending = null)
        {
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token))
            {
                if (nativePublicLimiter != null)
                {
                    var bucket = "bingx:ip:read:" + path;
                    nativePublicLimiter.Define(bucket, 1, 1000L);
                    await nativePublicLimiter.AcquireAsync(new[] { bucket }, 10, linked.Token);
                }
                linked.Token.ThrowIfCancellationRequested();
                sending?.Invoke();
                // LYNX_BINGX_API_URL points the public host elsewhere, as it does the private one.
                using (var response = await (PublicRulesTransportOverride ?? http).GetAsync(Lynx.TradingAdapters.BingX.BingXNativeHttp.VenueOrigin(false).ToString().TrimEnd('/') + path, linked.Token))
                {
                    // A non-success status throws here; callers turn that into a retry status or a
                    // false result.
                    response.EnsureSuccessStatusCode();
                    var body = await response.Content.ReadAsStringAsync();
                    // Rechecks cancellation after the body arrives, so a read that finishes after
                    // shutdown or suspension returns nothing.
                    linked.Token.ThrowIfCancellationRequested();
                    return body;
                }
            }
        }

        /// <summary>
        /// Yields a rule only while the component is alive, only for this venue's LINEAR
        /// instruments, and only when the rules cache has an entry for the current monotonic time;
        /// otherwise rule stays null.
        /// </summary>
        public bool TryGetPublicDecimalRule(InstrumentKey instrument, out PublicDecimalInstrumentRules rule)
        {
            rule = null;
            return !lifetime.IsCancellationRequested
                && instrument.Venue.Equals(Venue)
                && instrument.MarketType == "LINEAR"
                && publicDecimalRules.TryGet(instrument, PublicInstrumentRulesCache.MonotonicMilliseconds, out rule);
        }

        /// <summary>
        /// Safe to call often: it starts a contracts load only when none is running and the
        /// scheduled refresh time has passed, then hands the task to an observer that absorbs its
        /// failure.
        /// </summary>
        public void MaintainPublicDecimalRules()
        {
            if (lifetime.IsCancellationRequested
                || (catalogTask != null && !catalogTask.IsCompleted)
                || PublicInstrumentRulesCache.MonotonicMilliseconds < nextDecimalRulesRefresh) return;
            catalogTask = LoadContracts();
            ObservePublicDecimalRefresh(catalogTask);
        }

        /// <summary>
        /// Awaits a refresh started without a caller, so its failure is not left unobserved; a
        /// failure is shown in LookupStatus, cancellation stays silent.
        /// </summary>
        async Task ObservePublicDecimalRefresh(Task<HashSet<string>> task)
        {
            try { await task; }
            catch (OperationCanceledException) { }
            catch (Exception) { LookupStatus = "BINGX PUBLIC RULES UNAVAILABLE"; }
            finally { if (catalogTask == task) catalogTask = null; }
        }

        /// <summary>
        /// Fetches the contract list through the admission gate, publishes decimal rules stamped
        /// with the request start time, and rebuilds the set of tradeable symbols; stage records
        /// the step reached, so the failure status says where it stopped. Example: a load that
        /// starts at monotonic 1,000,000 publishes rules with an end of 1,300,000 and schedules the
        /// next refresh at 1,240,000.
        /// </summary>
        async Task<HashSet<string>> LoadContracts()
        {
            var attempt = PublicRulesRefreshAttempts++;
            var requestStartedMs = PublicInstrumentRulesCache.MonotonicMilliseconds;
            var stage = "admission";
            PublicRulesStatus = "Refreshing public rules";
            try
            {
                using (var readLease = nativePublicReads.Enter())
                {
                    stage = "http";
                    var text = await ReadNativePublicAsync(
                        "/openApi/swap/v2/quote/contracts",
                        readLease.Token);
                    stage = "parse";
                    // Parsing runs before publishing, so a malformed body fails at the parse stage
                    // and publishes nothing.
                    var root = BingXProtocol.Data(text);
                    readLease.Token.ThrowIfCancellationRequested();
                    // Both tokens are checked again, so rules are not published after the gate
                    // closed or the component was destroyed.
                    lifetime.Token.ThrowIfCancellationRequested();
                    stage = "publish";
                    publicDecimalRules.PublishBingX(text, Venue, requestStartedMs, requestStartedMs + 300000L);
                    nextDecimalRulesRefresh = requestStartedMs + 240000L;
                    // Keeps only rows whose status text is "1" and whose symbol ends in "-USDT",
                    // both compared ordinally.
                    contracts = new HashSet<string>(BingXProtocol.Rows(root).Where(r => BingXProtocol.Text(r, "status") == "1").Select(r => BingXProtocol.Text(r, "symbol")).Where(s => s.EndsWith("-USDT", StringComparison.Ordinal)), StringComparer.Ordinal);
                    PublicRulesStatus = "Ready: " + contracts.Count + " public contracts";
                    return contracts;
                }
            }
            catch (Exception x)
            {
                // A failure pushes the next maintenance attempt 15 s ahead, and the exception
                // still reaches callers.
                nextDecimalRulesRefresh = PublicInstrumentRulesCache.MonotonicMilliseconds + 15000;
                // Drops control characters and keeps at most 180 characters of the message, so the
                // status stays on one line.
                var reason = new string((x.Message ?? "").Where(c => !char.IsControl(c)).Take(180).ToArray());
                PublicRulesStatus = stage + ": " + x.GetType().Name + " - " + reason + "; retry in 15s";
                UnityEngine.Debug.Log("BingX public rules: " + PublicRulesStatus);
                throw;
            }
            finally { if (catalogTask != null) catalogTask = null; }
        }

        /// <summary>
        /// Returns -1 both when no stream exists and when no archive status has been measured yet.
        /// </summary>
        public long ArchiveRoundTripMs(InstrumentKey instrument) { return streams.TryGetValue(instrument, out var s) ? s.ArchiveRoundTripMs : -1; }
        /// <summary>
        /// Ranks states in this order: no stream is warming, a failed archive is offline, a durable
        /// stream whose archive is not yet ready is warming, then stale beats an open source gap,
        /// which beats queued local writes. Example: a ready archive last checked 25 s ago reads
        /// CACHE STALE even when the book is fresh.
        /// </summary>
        public CacheHealthView CacheHealth(InstrumentKey instrument)
        {
            if (!streams.TryGetValue(instrument, out var s)) return new CacheHealthView("WARMING UP", "Waiting for market data", 1);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (s.ArchiveFailed) return new CacheHealthView("CACHE OFFLINE", s.ArchiveStatus, 2);
            if (!s.Durable || !s.ArchiveReady) return new CacheHealthView("WARMING UP", s.History + " · " + s.ArchiveStatus, 1);
            // Stale when the status check is over 20 s old, no saved trade time is known, the last
            // save is over 30 s old, the last live trade is over 10 s old, the book is over 1.5 s
            // old, or lookup fell back to a saved catalog.
            var stale = now - s.ArchiveChecked > 20000 || s.LastArchiveTradeMs <= 0 || now - s.LastArchiveTradeMs > 30000 || now - s.LastTrade > 10000 || now - s.LastBook > 1500 || catalogOffline;
            var queued = DataCache != null && DataCache.HasWritePressure;
            return new CacheHealthView(stale ? "CACHE STALE" : s.ArchiveActiveSourceGap ? "CACHE GAP" : queued ? "CACHE DELAYED" : "CACHE OK", s.ArchiveStatus + " · " + s.ServerApplied + " live rows", stale || s.ArchiveActiveSourceGap || queued ? 1 : 0);
        }
        /// <summary>
        /// Durable streams always get the full multi-part summary. Otherwise a Live status is
        /// replaced by the first missing or stale input, checked in order: trades, book, clock,
        /// book age (by receive time and by the market's own book age), then trade age.
        /// </summary>
        public string Status(InstrumentKey instrument)
        {
            if (!streams.TryGetValue(instrument, out var stream)) return "Waiting for market data";
            // Uses the same 20 s, 1.5 s and 10 s limits as CacheHealth, but only adds notes and
            // never hides the history text.
            if (stream.Durable) return "BingX server trades; direct order book\n" + stream.History + stream.ServerHistory + (catalogOffline ? "; using saved instrument catalog; availability unverified" : "") + "; " + stream.ArchiveStatus + (stream.ArchiveChecked > 0 && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - stream.ArchiveChecked > 20000 ? "; archive status stale" : "") + "; local +" + stream.Restored + stream.RestoreWarning + (venueClock.IsReady ? "" : "; market clock unavailable") + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - stream.LastBook > 1500 ? "; order book stale" : "") + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - stream.LastTrade > 10000 ? "; trades stale" : "") + (DataCache != null && DataCache.HasWritePressure ? "; local cache write delayed" : "");
            if (stream.Status.StartsWith("Live", StringComparison.Ordinal))
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (stream.LastTrade == 0) return "Waiting for trades";
                if (stream.LastBook == 0) return "Waiting for order book";
                if (!venueClock.IsReady) return "Market clock unavailable";
                if (now - stream.LastBook > 1500) return "Order book stale";
                var book = Market.GetExecutionBook(instrument);
                if (book != null && book.Age > 1.5f) return "Order book stale";
                if (now - stream.LastTrade > 10000) return "No recent trades";
            }
            return stream.Status + (DataCache != null && DataCache.HasWritePressure ? "; local cache write delayed" : "");
        }
        /// <summary>
        /// Asks the server for market activity and picks an instrument not in excluded; returns
        /// default when no address is set, when none qualifies, or when the server answers 404.
        /// Other errors reach the caller.
        /// </summary>
        public async Task<InstrumentKey> PickActiveAsync(ISet<InstrumentKey> excluded)
        {
            ConfigureFeed();
            if (string.IsNullOrWhiteSpace(HistoryCacheUrl)) { LookupStatus = "BINGX SERVER NOT CONFIGURED"; return default; }
            try
            {
                var active = await new CacheStreamHistorySource().ReadActiveMarketAsync(new Uri(HistoryCacheUrl), lifetime.Token, http);
                var next = CacheStreamHistorySource.PickActiveInstrument(active, excluded);
                // A stale activity report still returns the picked instrument, with a warning
                // status.
                LookupStatus = active.stale ? "BINGX ACTIVITY DATA STALE" : next.IsValid ? "" : "NO NEW ACTIVE BINGX SYMBOL";
                return next;
            }
            catch (CacheStreamHistorySource.SymbolServiceException x) when ((int)x.Status == 404) { LookupStatus = "BINGX SERVER UPDATE REQUIRED"; return default; }
        }

        /// <summary>
        /// Turns typed text into an instrument. Without durable mode it matches against the
        /// contracts list. In durable mode it prefers the server's live market catalog, uses the
        /// fixed catalog when that endpoint answers 404, and uses a saved catalog when the server
        /// cannot be reached. Whenever nothing usable is found it returns default with a reason in
        /// LookupStatus.
        /// </summary>
        public async Task<InstrumentKey> ResolveAsync(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) { LookupStatus = "ENTER SYMBOL"; return default; }
            string normalized;
            // An ArgumentException from normalization is reported as an invalid symbol.
            try { normalized = NormalizeQuery(query); }
            catch (ArgumentException) { LookupStatus = "INVALID SYMBOL"; return default; }
            ConfigureFeed();
            // Reuses a running contracts load if there is one; contracts is fetched only while it
            // is still null, so lookup never refreshes an already loaded list.
            if (!DurableTrades) { contracts ??= await (catalogTask ?? (catalogTask = LoadContracts())); }
            else
            {
                // Exact key for the fixed-catalog path; the live-catalog path resolves its own
                // symbol instead.
                var requested = new InstrumentKey(Venue, "LINEAR", normalized);
                if (string.IsNullOrWhiteSpace(HistoryCacheUrl)) { LookupStatus = "BINGX SERVER NOT CONFIGURED"; return default; }
                var endpoint = new Uri(HistoryCacheUrl);
                try
                {
                    try
                    {
                        var market = await new CacheStreamHistorySource().ReadMarketCatalogAsync(endpoint, lifetime.Token, http);
                        // A successful live read clears the offline flag and confirms dynamic
                        // symbols for RunDurableTrades.
                        dynamicSymbols = true; catalogOffline = false;
                        // Only instruments flagged as archived go into the catalog kept for
                        // offline use, while resolution below considers every listed instrument.
                        archiveCatalog = new CacheStreamHistorySource.ArchiveCatalog { version = 3, storeId = market.storeId, instruments = market.instruments.Where(x => x.archive).Select(x => x.instrument).ToArray() };
                        try { CacheStreamHistorySource.SaveCatalog(DataCache.RootDirectory, endpoint, archiveCatalog); }
                        catch (IOException) { }
                        var resolvedQuery = BingXSymbolLookup.Resolve(query, market.instruments.Select(x => x.instrument.symbol), out var queryAmbiguous);
                        LookupStatus = queryAmbiguous ? "AMBIGUOUS BINGX SYMBOL; ENTER FULL NAME"
                            : resolvedQuery == null ? "BINGX INSTRUMENT NOT FOUND"
                            : market.stale ? "BINGX CATALOG STALE; CONNECTION WILL BE VERIFIED" : "BINGX INSTRUMENT; REQUESTING SERVER COLLECTION";
                        return resolvedQuery == null ? default : new InstrumentKey(Venue, "LINEAR", resolvedQuery);
                    }
                    catch (CacheStreamHistorySource.SymbolServiceException x) when ((int)x.Status == 404) { dynamicSymbols = false; }
                    // Offline fallback only; active/all-mode discovery must remain dynamic.
                    archiveCatalog = await new CacheStreamHistorySource().ReadCatalogAsync(endpoint, lifetime.Token);
                    catalogOffline = false;
                    try { CacheStreamHistorySource.SaveCatalog(DataCache.RootDirectory, endpoint, archiveCatalog); }
                    catch (IOException) { LookupStatus = "CATALOG SAVE UNAVAILABLE"; }
                }
                catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { throw; }
                catch (Exception)
                {
                    // Any other failure marks lookup offline and keeps an in-memory catalog from
                    // an earlier success before trying the copy on disk.
                    catalogOffline = true;
                    if (archiveCatalog == null)
                        try { archiveCatalog = CacheStreamHistorySource.LoadSavedCatalog(DataCache.RootDirectory, endpoint); }
                        catch (Exception) { }
                    if (archiveCatalog == null) { LookupStatus = "BINGX SERVER UNAVAILABLE; NO SAVED CATALOG"; return default; }
                }
                // Membership here is exact on the normalized symbol; this path does no
                // partial-name matching.
                LookupStatus = archiveCatalog.Contains(requested) ? "BINGX ARCHIVE INSTRUMENT" : "NOT SERVED BY BINGX CACHE: " + normalized;
                return archiveCatalog.Contains(requested) ? requested : default;
            }
            var resolved = BingXSymbolLookup.Resolve(query, contracts, out var ambiguous);
            LookupStatus = ambiguous ? "AMBIGUOUS BINGX SYMBOL; ENTER FULL NAME" : resolved == null ? "BINGX INSTRUMENT NOT FOUND" : "BINGX INSTRUMENT";
            return resolved == null ? default : new InstrumentKey(Venue, "LINEAR", resolved);
        }

        /// <summary>
        /// Upper-cases the text, turns slashes into dashes and forces a "-USDT" suffix before
        /// BingXProtocol.Symbol. Examples: "btc/usdt" becomes "BTC-USDT", "ethusdt" becomes
        /// "ETH-USDT", and "sol" becomes "SOL-USDT".
        /// </summary>
        public static string NormalizeQuery(string query)
        {
            var text = (query ?? "").Trim().ToUpperInvariant().Replace("/", "-");
            if (text.EndsWith("USDT", StringComparison.Ordinal) && !text.EndsWith("-USDT", StringComparison.Ordinal)) text = text.Substring(0, text.Length - 4) + "-USDT";
            else if (!text.EndsWith("-USDT", StringComparison.Ordinal)) text += "-USDT";
            return BingXProtocol.Symbol(text);
        }

        /// <summary>
        /// Starts a feed at most once per instrument, and only when the venue is enabled, a Market
        /// is attached and the instrument is this venue's LINEAR kind; the durable choice is fixed
        /// here from DurableTrades.
        /// </summary>
        public void Ensure(InstrumentKey instrument)
        {
            if (!ExchangeDevelopment.CanUse("BINGX") || Market == null || !instrument.Venue.Equals(Venue) || instrument.MarketType != "LINEAR" || streams.ContainsKey(instrument)) return;
            ConfigureFeed();
            var s = new StreamState { Instrument = instrument, Clock = venueClock, Durable = DurableTrades, Stop = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token) };
            streams.Add(instrument, s);
            // Run is not awaited; it handles its own errors and lasts until Stop is cancelled.
            Run(s);
        }

        /// <summary>
        /// Fills settings lazily from each entry point: the address from the field, then the
        /// environment variable, then a text file under the data path; a data cache, reused or
        /// added; and durable mode when a marker file exists. It can turn durable mode on but never
        /// off.
        /// </summary>
        private void ConfigureFeed()
        {
            // Explicit endpoint only: installed clients and Editor launches must
            // be able to choose a different LAN/WAN server without code changes.
            if (string.IsNullOrWhiteSpace(HistoryCacheUrl)) HistoryCacheUrl = Environment.GetEnvironmentVariable("LYNX_BINGX_HISTORY_CACHE_URL");
            if (string.IsNullOrWhiteSpace(HistoryCacheUrl))
            {
                var configured = Path.Combine(Application.dataPath, "bingx-history-cache-url.txt");
                try { if (File.Exists(configured)) HistoryCacheUrl = File.ReadAllText(configured).Trim(); }
                catch (IOException) { }
            }
            if (DataCache == null) DataCache = GetComponent<MarketDataCache>();
            if (DataCache == null) DataCache = gameObject.AddComponent<MarketDataCache>();
            if (File.Exists(Path.Combine(Application.dataPath, "bingx-durable-trades.enabled"))) DurableTrades = true;
        }
        /// <summary>
        /// Ends the current stream and its chart session, then builds a fresh one, whose reconnect
        /// count is set to 1 after Ensure has started it.
        /// </summary>
        public void Reconnect(InstrumentKey instrument)
        {
            if (streams.TryGetValue(instrument, out var old)) { streams.Remove(instrument); old.Stop.Cancel(); Market.EndInstrumentSession(old.Scope); }
            Ensure(instrument);
            if (streams.TryGetValue(instrument, out var next)) next.Reconnects = 1;
        }

        /// <summary>
        /// Runs every frame: it calibrates the clock every 20 s of unscaled time while any stream
        /// exists, and closes streams the market no longer needs.
        /// </summary>
        private void Update()
        {
            if (streams.Count > 0 && Time.unscaledTime >= nextClockRefresh)
            {
                nextClockRefresh = Time.unscaledTime + 20;
                RefreshClock();
            }
            // Close only idle consumers.
            foreach (var entry in streams.ToArray())
                if (Market == null || !Market.IsMarketDataRequired(entry.Key))
                {
                    streams.Remove(entry.Key);
                    entry.Value.Stop.Cancel();
                    if (Market != null) Market.EndInstrumentSession(entry.Value.Scope);
                }
        }

        private Task<bool> RefreshClock()
        {
            // Starts a new calibration only when none exists or the last one has finished;
            // otherwise every caller awaits the running one.
            return clockRefresh == null || clockRefresh.IsCompleted
                ? clockRefresh = CalibrateClock()
                : clockRefresh;
        }

        /// <summary>
        /// Measures the venue's server time against the monotonic clock. The sending callback
        /// resets start just before the request leaves, so time spent waiting for the limiter is
        /// not counted as network delay. Any failure, including cancellation, returns false, which
        /// Run treats as a reason to reconnect.
        /// </summary>
        private async Task<bool> CalibrateClock()
        {
            long start;
            try
            {
                using (var readLease = nativePublicReads.Enter())
                {
                    start = venueClock.MonotonicMs;
                    var root = BingXProtocol.Data(await ReadNativePublicAsync("/openApi/swap/v2/server/time", readLease.Token, () => start = venueClock.MonotonicMs));
                    readLease.Token.ThrowIfCancellationRequested();
                    lifetime.Token.ThrowIfCancellationRequested();
                    venueClock.Observe((long)BingXProtocol.Decimal(root, "serverTime"), start, venueClock.MonotonicMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    return venueClock.IsReady;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Owns one instrument's session loop: each pass begins a chart session with a fresh
        /// generation, restores saved trades, starts durable delivery if enabled, requires a
        /// calibrated clock, then reads the websocket until an error. An error ends the session,
        /// cancels durable work and retries after a delay; only cancelling Stop ends the loop,
        /// after which Stop is disposed.
        /// </summary>
        private async Task Run(StreamState stream)
        {
            var token = stream.Stop.Token;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        stream.Status = stream.Reconnects == 0 ? "Connecting" : "Reconnecting — history gap";
                        token.ThrowIfCancellationRequested();
                        // Last live trade already on the chart from an earlier session; the
                        // recent-history gap fill starts there, and 0 means the chart showed
                        // nothing yet.
                        var historyAfter = Market.GetLastLiveTradeTime(stream.Instrument);
                        bool historyStarted = false;
                        stream.History = "loading recent history";
                        // Cancels the previous session's durable work before the new scope exists,
                        // so it stops instead of writing into the new session.
                        stream.HistoryStop?.Cancel();
                        stream.Scope = Market.BeginInstrumentSession(stream.Instrument, ++generation, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                        // Restores from a saved catalog only the first time per instrument in this
                        // process; if the catalog lacks the instrument, RunDurableTrades records
                        // the store and restores on its first connection instead.
                        if (stream.Durable && !durableStores.ContainsKey(stream.Instrument) && !string.IsNullOrWhiteSpace(HistoryCacheUrl))
                        {
                            try { if (archiveCatalog == null) archiveCatalog = CacheStreamHistorySource.LoadSavedCatalog(DataCache.RootDirectory, new Uri(HistoryCacheUrl)); }
                            catch (Exception) { stream.RestoreWarning = "; saved archive identity unavailable"; }
                            if (archiveCatalog != null && archiveCatalog.Contains(stream.Instrument))
                            {
                                durableStores.Add(stream.Instrument, archiveCatalog.storeId);
                                await RestoreHistory(stream, token, archiveCatalog.storeId);
                            }
                        }
                        // Non-durable sessions replay the local cache only when nothing live was
                        // shown before; the returned time becomes the start of the gap fill.
                        if (historyAfter == 0 && !stream.Durable) { historyAfter = await RestoreHistory(stream, token); }
                        token.ThrowIfCancellationRequested();
                        // Durable stream owns archive verification; never also call the truncated public recent endpoint.
                        if (stream.Durable)
                        {
                            stream.HistoryStop = CancellationTokenSource.CreateLinkedTokenSource(token);
                            // The task is discarded; RunDurableTrades reports through the stream
                            // fields and disposes HistoryStop itself.
                            _ = RunDurableTrades(stream, stream.Scope, stream.HistoryStop);
                        }
                        // The clock is passed to StreamDepth below, so a session does not start
                        // without a calibrated clock.
                        if (!await RefreshClock()) throw new IOException("Market clock unavailable.");
                        var connectionId = Guid.NewGuid().ToString("N");
                        using (var socket = new ClientWebSocket())
                        {
                            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(token))
                            {
                                // The connect attempt gets 10 s on its own token; reads afterwards
                                // use Receive's 15-second limit.
                                connect.CancelAfter(10000);
                                // LYNX_BINGX_WS_URL, the setting 011's private stream reads, points the
                                // market stream at another address, e.g. a stand-in on this machine.
                                string configured = Environment.GetEnvironmentVariable("LYNX_BINGX_WS_URL");
                                await socket.ConnectAsync(new Uri(!string.IsNullOrWhiteSpace(configured) ? configured : "wss://open-api-swap.bingx.com/swap-market"), connect.Token);
                            }
                            // Durable mode subscribes only to depth, so trades reach the chart
                            // from a single source.
                            var channels = stream.Durable ? new[] { "@depth20@500ms" } : new[] { "@trade", "@depth20@500ms" };
                            foreach (var channel in channels)
                                await Send(socket, "{\"id\":\"" + Guid.NewGuid().ToString("N") + "\",\"reqType\":\"sub\",\"dataType\":\"" + stream.Instrument.Symbol + channel + "\"}", token);
                            // One counter per connection numbers trades and depth updates
                            // together, starting at 1.
                            long sequence = 0;
                            while (!token.IsCancellationRequested)
                            {
                                var text = await Receive(socket, token);
                                token.ThrowIfCancellationRequested();
                                // The text keepalive is answered before any parsing.
                                if (text == "Ping") { await Send(socket, "Pong", token); continue; }
                                var root = BingXProtocol.Parse(text);
                                // Any frame whose code is not "0" is treated as a rejection and
                                // ends this connection.
                                if (BingXProtocol.Text(root, "code") != "0") throw new IOException("Market subscription rejected.");
                                var kind = BingXProtocol.Text(root, "dataType");
                                // Frames without dataType carry no market data and are skipped
                                // without updating LastMessage.
                                if (string.IsNullOrEmpty(kind)) continue;
                                var received = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                if (kind == stream.Instrument.Symbol + "@trade")
                                {
                                    // Trades in one frame are numbered in arrival order, then
                                    // sorted by event time before they are applied.
                                    foreach (var trade in BingXProtocol.Rows(root.Element("data")).Select(row => BingXMarketAdapter.StreamTrade(row, stream.Scope, received, ++sequence, connectionId)).OrderBy(x => x.EventTimeMs).ToArray())
                                    {
                                        // The first live trade starts the gap fill between
                                        // historyAfter and that trade's time; it runs in the
                                        // background under the scope it was started with.
                                        if (!historyStarted) { historyStarted = true; _ = LoadRecentHistory(stream, stream.Scope, historyAfter, trade.EventTimeMs, token); }
                                        if (Market.ApplyInstrumentTrade(stream.Scope, trade)) { stream.LastTrade = received; DataCache.RecordTrade(trade); }
                                    }
                                }
                                else if (kind == stream.Instrument.Symbol + "@depth20@500ms")
                                {
                                    var depth = BingXMarketAdapter.StreamDepth(root, stream.Instrument, stream.Clock, received, ++sequence);
                                    if (Market.ApplyInstrumentBook(stream.Scope, depth)) stream.LastBook = received;
                                }
                                else throw new FormatException("Unexpected market channel.");
                                stream.LastMessage = received;
                                stream.Status = "Live — " + stream.History + (stream.Restored > 0 ? "; local +" + stream.Restored : "") + stream.ServerHistory + stream.RestoreWarning;
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        // When Stop was cancelled, teardown is skipped; Reconnect and Update end
                        // the chart session themselves.
                        if (token.IsCancellationRequested) break;
                        stream.HistoryStop?.Cancel();
                        Market.EndInstrumentSession(stream.Scope);
                        stream.Reconnects++;
                        stream.Status = "Reconnecting (" + x.GetType().Name + ")";
                        // Example: the first failure waits 1.5 s, the fourth 6 s, and from the
                        // seventh on the 10 s cap.
                        await Task.Delay(Math.Min(10000, stream.Reconnects * 1500), token);
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally { stream.Stop.Dispose(); }
        }

        /// <summary>
        /// Replays locally cached trades from the retention window into the stream's current
        /// session and returns the latest event time seen, or 0. Durable streams accept only trades
        /// whose id carries the store prefix, and a durable call without a store applies nothing. A
        /// changed feed generation stops the replay with 0; cancellation propagates; any other
        /// error sets a restore warning.
        /// </summary>
        private async Task<long> RestoreHistory(StreamState stream, CancellationToken token, string durableStore = null)
        {
            var scope = stream.Scope;
            try
            {
                stream.Status = "Restoring saved history";
                var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var trades = await DataCache.LoadInstrumentHistoryAsync(scope, now - Math.Max(1, DataCache.retentionHours) * 3600000L, now, token);
                long last = 0; int processed = 0;
                foreach (var trade in trades)
                {
                    token.ThrowIfCancellationRequested(); if (stream.Scope.FeedGeneration != scope.FeedGeneration) return 0;
                    if (stream.Durable)
                    {
                        if (durableStore == null) continue;
                        // Example: for store "s1" the required prefix is "archive:2:s1:"; the
                        // length field keeps one store id from matching as the start of a longer
                        // one.
                        if (!trade.ExchangeTradeId.StartsWith("archive:" + durableStore.Length + ":" + durableStore + ":", StringComparison.Ordinal)) continue;
                    }
                    if (Market.ApplyInstrumentTrade(scope, trade)) stream.Restored++;
                    // last covers every trade that reaches this step, including ones the market
                    // did not accept.
                    last = Math.Max(last, trade.EventTimeMs); if (++processed % 256 == 0) await Task.Yield();
                }
                return last;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { stream.RestoreWarning = "; local restore unavailable"; return 0; }
        }

        /// <summary>
        /// Fills the gap between afterMs and the first live trade at beforeMs for sessions that
        /// take trades from the websocket. It first loads the cache server's archive over the
        /// retention window, merged against the local cache, then reads the public recent-trades
        /// endpoint, capped at 1000 trades. The REST read gets three attempts with 2 s and 4 s
        /// pauses, and both steps stop quietly once the session moves on.
        /// </summary>
        private async Task LoadRecentHistory(StreamState stream, ChartSessionScope scope, long afterMs, long beforeMs, CancellationToken token)
        {
            // Cleared first, so status text from an earlier session never mixes with this one.
            stream.ServerApplied = 0; stream.ServerHistory = "";
            if (!string.IsNullOrWhiteSpace(HistoryCacheUrl))
            {
                try
                {
                    // The same 1..168 hour clamp as RecoverDurableRange, but counted back from the
                    // first live trade instead of from now.
                    var retentionStart = Math.Max(0L, beforeMs - Math.Max(1, Math.Min(168, DataCache.retentionHours)) * 3600000L);
                    // Returns a function applied to each page before its trades reach the chart.
                    var merge = DataCache.BeginArchiveMerge(scope.Instrument, retentionStart, beforeMs);
                    var applied = 0;
                    stream.ServerHistory = "; server history loading";
                    await new CacheStreamHistorySource().LoadRangeAsync(new Uri(HistoryCacheUrl), scope, retentionStart, beforeMs, async (page, quality) =>
                    {
                        // A session change throws cancellation so LoadRangeAsync abandons the
                        // range; unless the token itself was cancelled, the general handler below
                        // then catches it.
                        token.ThrowIfCancellationRequested(); if (stream.Scope.FeedGeneration != scope.FeedGeneration || stream.Scope.ChartSessionId != scope.ChartSessionId) throw new OperationCanceledException("History session changed.");
                        var processed = 0;
                        foreach (var trade in merge(page))
                        {
                            token.ThrowIfCancellationRequested(); if (stream.Scope.FeedGeneration != scope.FeedGeneration || stream.Scope.ChartSessionId != scope.ChartSessionId) throw new OperationCanceledException("History session changed.");
                            if (Market.ApplyInstrumentTrade(scope, trade)) { DataCache.RecordTrade(trade); applied++; }
                            if (++processed % 256 == 0) await Task.Yield();
                        }
                        token.ThrowIfCancellationRequested(); if (stream.Scope.FeedGeneration != scope.FeedGeneration || stream.Scope.ChartSessionId != scope.ChartSessionId) throw new OperationCanceledException("History session changed.");
                        stream.ServerApplied = applied;
                        stream.ServerHistory = "; archive +" + applied + " / " + quality.Pages + " pages; coverage unverified" + (quality.SourceGap ? "; source gap" : "") + (quality.RetentionTruncated ? "; retention limited" : "") + (quality.WriterFailed ? "; archive writer failed" : "");
                    }, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                catch (Exception)
                {
                    // A load from an older generation ends silently instead of writing failure
                    // text into the new session.
                    if (stream.Scope.FeedGeneration != scope.FeedGeneration) return;
                    stream.ServerHistory += "; archive incomplete / retry on reconnect";
                }
            }
            // The public read runs whether or not the archive load succeeded; MissingHistory
            // receives the afterMs and beforeMs bounds with the snapshot.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    token.ThrowIfCancellationRequested(); if (stream.Scope.FeedGeneration != scope.FeedGeneration) return;
                    var url = Lynx.TradingAdapters.BingX.BingXNativeHttp.VenueOrigin(false).ToString().TrimEnd('/') + "/openApi/swap/v2/quote/trades?symbol=" + Uri.EscapeDataString(scope.Instrument.Symbol) + "&limit=1000";
                    using (var response = await http.GetAsync(url, token))
                    {
                        response.EnsureSuccessStatusCode();
                        var body = await response.Content.ReadAsStringAsync();
                        var snapshot = BingXMarketAdapter.RecentTrades(body, scope, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 0, long.MaxValue);
                        var missing = DataCache.MissingHistory(scope.Instrument, snapshot, afterMs, beforeMs);
                        var applied = 0;
                        foreach (var trade in missing)
                        {
                            token.ThrowIfCancellationRequested(); if (stream.Scope.FeedGeneration != scope.FeedGeneration) return;
                            if (Market.ApplyInstrumentTrade(scope, trade)) { applied++; DataCache.RecordTrade(trade); }
                            // Yields after every 64 applied trades, so a large fill gives other
                            // work a turn.
                            if (applied > 0 && applied % 64 == 0) await Task.Yield();
                        }
                        token.ThrowIfCancellationRequested(); if (stream.Scope.FeedGeneration != scope.FeedGeneration) return;
                        stream.History = afterMs > 0 ? "recent gap data +" + applied + "; continuity unverified" : "recent history +" + applied + "; limited to 1000 trades";
                        // When the archive applied nothing and the first snapshot trade is later
                        // than afterMs, the gap is shown in whole seconds, rounded up. Example:
                        // afterMs 100,000, first snapshot trade 112,300 and beforeMs 130,000 give
                        // ceil(12.3) = 13 s.
                        if (stream.ServerApplied == 0 && afterMs > 0L && snapshot.Length > 0 && snapshot[0].EventTimeMs > afterMs) stream.History = "unrecovered gap " + Math.Ceiling((Math.Min(beforeMs, snapshot[0].EventTimeMs) - afterMs) / 1000.0) + "s; recent +" + applied;
                        return;
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
                catch (Exception)
                {
                    if (token.IsCancellationRequested || stream.Scope.FeedGeneration != scope.FeedGeneration) return;
                    // The first two failures show "retry 1/2" and "retry 2/2" and pause 2 s and
                    // then 4 s; the third gives up until the next reconnect.
                    stream.History = attempt < 2 ? "history retry " + (attempt + 1) + "/2" : "history unavailable; reconnect to retry";
                    if (attempt < 2) { try { await Task.Delay((attempt + 1) * 2000, token); } catch (OperationCanceledException) { break; } }
                }
            }
        }

        /// <summary>
        /// Sends the whole text as one UTF-8 text frame marked end-of-message.
        /// </summary>
        private static Task Send(ClientWebSocket socket, string text, CancellationToken token)
        { return socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, token); }

        /// <summary>
        /// Reads one whole message within 15 s, rejecting close frames and raw messages over 1 MiB.
        /// A gzip payload is inflated under a limit of 1,048,576 characters; anything else is
        /// decoded as UTF-8.
        /// </summary>
        private static async Task<string> Receive(ClientWebSocket socket, CancellationToken token)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            using (var bytes = new MemoryStream())
            {
                timeout.CancelAfter(15000);
                var buffer = new byte[16 * 1024];
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), timeout.Token);
                    if (result.MessageType == WebSocketMessageType.Close) throw new IOException("Market stream closed.");
                    // The size check runs before the write, so the buffer never grows past the
                    // limit.
                    if (bytes.Length + result.Count > 1024 * 1024) throw new IOException("Market frame too large.");
                    bytes.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // Rewinds so the decompressor reads from the first byte.
                bytes.Position = 0;
                // BingX commonly sends the JSON as a complete gzip member.
                if (bytes.Length > 2 && bytes.GetBuffer()[0] == 0x1f && bytes.GetBuffer()[1] == 0x8b) using (var gzip = new System.IO.Compression.GZipStream(bytes, System.IO.Compression.CompressionMode.Decompress)) using (var reader = new StreamReader(gzip)) { var chunk = new char[4096]; var frame = new StringBuilder(); int read; while ((read = reader.Read(chunk, 0, chunk.Length)) > 0) { if (frame.Length + read > 1024 * 1024) throw new IOException("Inflated market frame too large."); frame.Append(chunk, 0, read); } return frame.ToString(); }
                return Encoding.UTF8.GetString(bytes.ToArray());
            }
        }
        /// <summary>
        /// Cancels lifetime first, so every linked stream and read stops, then clears the published
        /// rules and disposes the shared client and the lifetime source.
        /// </summary>
        private void OnDestroy()
        {
            lifetime.Cancel();
            publicDecimalRules.Clear();
            http.Dispose();
            lifetime.Dispose();
        }

    /// <summary>
    /// True while the local cache reports write pressure, the same condition that adds "write
    /// delayed" to the status text.
    /// </summary>
    public bool CapacityBusy { get { return DataCache != null && DataCache.HasWritePressure; } }

    /// <summary>
    /// With no address configured this throws IOException; otherwise it passes the current Unix
    /// milliseconds and the shared client to the capacity read.
    /// </summary>
    public Task<BingXSignalCapacity> ReadSignalCapacityAsync(InstrumentKey key, System.Threading.CancellationToken token)
    {
        ConfigureFeed();
        if (string.IsNullOrWhiteSpace(HistoryCacheUrl)) throw new System.IO.IOException("BingX archive not configured");
        return BingXSignalCapacity.ReadAsync(new Uri(HistoryCacheUrl), key, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), token, http);
    }

    /// <summary>
    /// Same activity read as PickActiveAsync, without picking an instrument or updating
    /// LookupStatus.
    /// </summary>
    public Task<CacheStreamHistorySource.ActiveMarket> ReadSlotActivityAsync(System.Threading.CancellationToken token)
    {
        ConfigureFeed();
        if (string.IsNullOrWhiteSpace(HistoryCacheUrl)) throw new InvalidOperationException("BingX archive not configured");
        return new CacheStreamHistorySource().ReadActiveMarketAsync(new Uri(HistoryCacheUrl), token, http);
    }

    /// <summary>
    /// Reads the signal universe from the configured server with the shared client; the caller's
    /// token is the only cancellation.
    /// </summary>
    public Task<CacheStreamHistorySource.SignalUniverse> ReadSignalUniverseAsync(System.Threading.CancellationToken token)
    {
        ConfigureFeed();
        if (string.IsNullOrWhiteSpace(HistoryCacheUrl)) throw new InvalidOperationException("BingX archive not configured");
        return new CacheStreamHistorySource().ReadSignalUniverseAsync(new Uri(HistoryCacheUrl), token, http);
    }
}
}
