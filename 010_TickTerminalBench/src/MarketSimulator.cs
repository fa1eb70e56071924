/*
 * Keeps one SymbolMarketCache per instrument and mirrors the selected tab's cache into this
 * MonoBehaviour's public properties, so chart and scoring code read the active instrument without
 * a lookup. External trades, quotes, candles, liquidations and books enter through per-symbol or
 * session-scoped methods, and each cache carries a chart session id; once AdvanceChartSession
 * moves that id on, callers holding the older id are refused. Exchange milliseconds become chart
 * positions through a per-cache anchor (time and cursor) and the configured visual ticks per
 * second. Background history rebuilds run on the thread pool and are committed in Update only when
 * the source buffer has not diverged. Scoring methods read the mirrored aggregates and book to
 * produce dump, rebound, scam and exit-pressure metrics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// All public buffers and scalars below mirror the active SymbolMarketCache. BindCache copies
    /// the cache's references and values in, SaveActiveCache copies them back out, and
    /// SyncActiveCacheScalars refreshes them after a write to the active cache. Any code that
    /// changes activeCache must save first and bind afterwards. Without the save, the outgoing
    /// instrument loses its scalar state; without the bind, the properties keep pointing at the old
    /// buffers.
    /// </summary>
    public sealed class MarketSimulator : MonoBehaviour
    {
        /// <summary>
        /// Assembles strategy evidence for one instrument from the live cache and the
        /// session-checked execution book, and hands final validation to source.TryCapture. This
        /// method only decides which price, trade time and age are trustworthy enough to pass
        /// along.
        /// </summary>
        internal bool TryCaptureStrategyMarket(
            ContractStrategyMarketSource source,
            TradingContext context,
            InstrumentKey instrument,
            long generation,
            IExecutionClock clock,
            out StrategyMarketEvidence evidence)
        {
            // evidence is cleared first, so every early false leaves it null. Offline training, a
            // context that refuses the instrument, or an instrument with no cache all stop here.
            evidence = null;
            if (IsOfflineTraining || !context.Accepts(instrument) ||
                !symbolCaches.TryGetValue(instrument, out var cache)) return false;
            // GetExecutionBook returns null unless the stored book was recorded under the cache's
            // current chart session, so a book from before a session change is never paired with
            // newer trades.
            var book = GetExecutionBook(instrument);
            decimal? trusted = null; long tradeTime = 0;
            float age = float.PositiveInfinity;
            // A price counts as trusted only when all of these hold: the last tradable trade was
            // stamped by the live feed of this very session and feed generation, it has a positive
            // timestamp, and it is a finite positive float. Otherwise trusted stays null,
            // tradeTime stays 0 and age stays infinite.
            if (book != null && cache.LastLiveChartSessionId == cache.ChartSessionId &&
                cache.LastLiveFeedGeneration == cache.FeedGeneration &&
                cache.LastTradablePriceTimeMs > 0 &&
                float.IsFinite(cache.LastTradablePrice) && cache.LastTradablePrice > 0f)
            {
                trusted = (decimal)cache.LastTradablePrice;
                tradeTime = cache.LastTradablePriceTimeMs;
                // Age is the larger of the book's own trade-age reading and the unscaled real time
                // since the price was applied, so the more pessimistic clock wins. Example: the
                // book reports 0.4 s and the price was applied 1.1 s of real time ago, so age is
                // 1.1 s.
                age = Mathf.Max(book.TradeAgeSeconds(tradeTime),
                    Mathf.Max(0f, Time.unscaledTime - cache.LastTradablePriceRealtime));
            }
            // The monotonic and UTC times come from the injected IExecutionClock rather than Unity
            // time. The session id and feed generation are passed along so the evidence is tied to
            // the exact feed that produced it.
            return source.TryCapture(context, instrument, generation, clock.MonotonicMilliseconds,
                clock.UtcNow, cache.ChartSessionId, cache.FeedGeneration, book, trusted,
                tradeTime, age, out evidence);
        }

        /// <summary>
        /// Starts an off-thread rebuild of one symbol's external history. Only one job may exist at
        /// a time across all symbols, so a second request returns false until PumpHistoryRebuild
        /// clears the first. A symbol with no cache, or one not on an external feed, returns true
        /// with nothing queued.
        /// </summary>
        public bool RequestHistoryRebuild(string symbol)
        {
            if (historyJob != null) return false;
            var c = GetOrCreateCache(symbol);
            if (c == null || !c.UseExternalFeed) return true;
            // The copies below run on the calling thread. The worker gets only these arrays and
            // plain values, never the cache, so the live ring buffers are not read concurrently.
            var stopwatch=System.Diagnostics.Stopwatch.StartNew();
            var render=c.RenderTrades.CopyTicks();
            var arrivals=c.Ticks.CopySnapshot();
            // Capacities are read now so the rebuilt buffers match the sizes the cache had when
            // the snapshot was taken.
            int capacity=c.Ticks.Capacity,aggregateCapacity=c.TwoSecondAggregates.Capacity;
            bool timebase=c.HasVisualTimebase;
            // The job remembers the source buffer instance, its revision, the chart session, the
            // visual anchor, the cursor and the ticks per second. PumpHistoryRebuild compares
            // every one of them before committing, because the worker projected positions with
            // these exact values.
            var job=new HistoryJob{Cache=c,Source=c.Ticks,Revision=c.Ticks.Revision,Session=c.ChartSessionId,
                Anchor=c.VisualAnchorMs,Cursor=c.VisualAnchorCursor,Tps=externalVisualTicksPerSecond};
            // historyJob is published before the task is queued. From here on, JournalHistoryTick
            // records every tick applied to this cache, so the worker's result can be brought up
            // to date.
            historyJob=job;
            // The worker builds a fresh ExternalHistoryRebuild from the copied render trades and
            // arrival ticks. Its only shared write is WorkerMs, which the main thread reads after
            // the task completes.
            job.Task=Task.Run(()=>
            {
                var sw=System.Diagnostics.Stopwatch.StartNew();
                var rebuild=new ExternalHistoryRebuild(capacity,aggregateCapacity,job.Anchor,job.Cursor,job.Tps,timebase);
                rebuild.Build(render,arrivals);
                job.WorkerMs=sw.Elapsed.TotalMilliseconds;
                return rebuild;
            });
            // Logs the snapshot time measured on the calling thread and the number of arrival
            // ticks copied.
            ChartTelemetry.Log("history_rebuild_queued",c.Symbol,"snapshotMs=" + stopwatch.Elapsed.TotalMilliseconds.ToString("F2",CultureInfo.InvariantCulture) + " ticks=" + arrivals.Length);
            return true;
        }

        /// <summary>
        /// Records ticks applied to a cache while a rebuild of that same cache runs, so the
        /// worker's result can replay them later. Ticks for other caches, and ticks after
        /// cancellation, are ignored.
        /// </summary>
        private void JournalHistoryTick(SymbolMarketCache cache,MarketTick tick)
        {
            if(historyJob==null || historyJob.Cache!=cache || historyJob.Cancelled) return;
            // A journal that reaches 65536 entries cancels the job instead of growing further. The
            // pump then discards the result and the cache keeps its current buffers.
            if(historyJob.Delta.Count>=65536){historyJob.Cancelled=true;return;}
            historyJob.Delta.Add(tick);
        }

        /// <summary>
        /// Cancellation is only a flag. The worker keeps running, and PumpHistoryRebuild discards
        /// its result once it completes.
        /// </summary>
        private void CancelHistoryRebuild(SymbolMarketCache cache)
        {
            if(historyJob!=null && historyJob.Cache==cache) historyJob.Cancelled=true;
        }

        /// <summary>
        /// Runs once per Update and never blocks on the task. An unfinished job just returns; a
        /// finished one is either discarded or committed, possibly across several frames.
        /// </summary>
        private void PumpHistoryRebuild()
        {
            var job=historyJob;
            if(job==null || !job.Task.IsCompleted) return;
            var cache=job.Cache;
            // The result may replace the cache only if the sole changes since the snapshot are
            // journaled ticks: the buffer instance is the same and its revision equals the
            // snapshot revision plus the journal length. Example: a snapshot at revision 500 with
            // 12 journaled ticks needs revision 512, and a clear, a re-sort or any unjournaled
            // write breaks the equality. Session, anchor, cursor, ticks per second and
            // external-feed mode must also be unchanged.
            bool valid=!job.Cancelled && cache.ChartSessionId==job.Session && cache.Ticks==job.Source &&
                cache.Ticks.Revision==job.Revision+job.Delta.Count && cache.VisualAnchorMs==job.Anchor &&
                cache.VisualAnchorCursor==job.Cursor && externalVisualTicksPerSecond==job.Tps &&
                cache.UseExternalFeed;
            // Invalid, faulted or cancelled jobs are dropped and the slot is freed. The telemetry
            // reason names the base exception type for a fault and is source_changed otherwise.
            if(!valid || job.Task.IsFaulted || job.Task.IsCanceled){
                var reason=job.Task.IsFaulted?job.Task.Exception.GetBaseException().GetType().Name:"source_changed";
                ChartTelemetry.Log("history_rebuild_discarded",cache.Symbol,"reason="+reason);
                historyJob=null;
                return;
            }
            // Reading Result here cannot block or throw, because the task is complete and neither
            // faulted nor cancelled.
            var rebuild=job.Task.Result;
            // commitClock times only this frame's share of the commit.
            var commitClock=System.Diagnostics.Stopwatch.StartNew();
            // Journal replay is time-sliced: once 1.5 ms have passed, the method returns and the
            // next Update resumes at DeltaRead. Delta.Count is re-read on each pass and the
            // validity check reruns each frame, so ticks journaled during those frames are
            // replayed too.
            while(job.DeltaRead<job.Delta.Count){
                rebuild.Apply(job.Delta[job.DeltaRead++]);
                if(commitClock.Elapsed.TotalMilliseconds>=1.5) return;
            }
            // The cache takes the rebuilt buffers wholesale and nothing is merged, so every tick
            // must already be inside the rebuild by this point.
            cache.Ticks=rebuild.Ticks;
            cache.RenderTrades=rebuild.Render;
            cache.TwoSecondAggregates=rebuild.Aggregates;
            cache.ActiveAggregate=rebuild.Active;
            cache.ActiveAggregateValid=rebuild.ActiveValid;
            // Price statistics change only if the rebuild saw a positive high and low. An empty
            // rebuild keeps the previous LastPrice and session range.
            if(rebuild.High>0f && rebuild.Low>0f){
                cache.LastPrice=rebuild.LastPrice;
                cache.SessionHigh=rebuild.High;
                cache.SessionLow=rebuild.Low;
            }
            // The commit counts as a full sort, so the 0.65 s throttle in
            // SortAndRebuildExternalTicksForSymbol starts over from here.
            cache.LastFullSortTime=Time.unscaledTime;
            // For the active cache, the public Ticks and TwoSecondAggregates still reference the
            // replaced buffers, so they are swapped and the scalars re-mirrored.
            if(cache==activeCache){
                Ticks=cache.Ticks;
                TwoSecondAggregates=cache.TwoSecondAggregates;
                SyncActiveCacheScalars(cache);
            }
            ChartTelemetry.Log("history_rebuild_committed",cache.Symbol,
                "ticks=" + cache.Ticks.Count + " delta=" + job.Delta.Count + " workerMs=" + job.WorkerMs.ToString("F2",CultureInfo.InvariantCulture) +
                " commitMs=" + commitClock.Elapsed.TotalMilliseconds.ToString("F2",CultureInfo.InvariantCulture));
            // Freeing the slot lets RequestHistoryRebuild accept the next job.
            historyJob=null;
        }

        /// <summary>
        /// Picks candles when at least 8 exist, else ticks when at least 40 exist, else nothing.
        /// These are the same thresholds AnalyzeDumpStats uses, so the async and sync paths choose
        /// the same data. The copy is made on the calling thread, so the analysis never reads a
        /// live ring buffer.
        /// </summary>
        private static DumpInput CaptureDumpInput(SymbolMarketCache cache)
        {
            var input=new DumpInput();
            if (cache.Candles.Count >= 8)
                input.Candles = cache.Candles.CopySnapshot();
            else if (cache.Ticks.Count >= 40)
                input.Ticks = cache.Ticks.CopySnapshot();
            return input;
        }

        /// <summary>
        /// Async form of CalculateDumpScamMetric. Per-symbol stats are returned when they contain
        /// any dump; otherwise every cache is analyzed and pooled into a fallback metric. With no
        /// dump anywhere, the result has HasData false, IsFallback true, a neutral 50 % scam
        /// probability and status No Data.
        /// </summary>
        public async Task<DumpScamMetric> CalculateDumpScamMetricAsync(string symbol)
        {
            SymbolMarketCache cache = null;
            // The symbol is resolved with LegacyBybitMarket.Instrument only. Scoped or
            // offline-training symbols are not translated here, unlike in the synchronous
            // overload.
            if (symbolCaches.TryGetValue(LegacyBybitMarket.Instrument(symbol), out cache)) {
                DumpInput input = CaptureDumpInput(cache);
                // Only the copied input crosses to the thread pool.
                DumpStats stats = await Task.Run(() => input.Analyze());
                if (stats.DumpCount > 0)
                    return BuildDumpScamMetric(stats, false);
            }

            DumpStats market = new DumpStats();
            // The cache list is copied before the first await. Other code may open or close tabs
            // while this method is suspended, and enumerating the live dictionary after such a
            // change would throw.
            List<SymbolMarketCache> snapshot = new List<SymbolMarketCache>(symbolCaches.Values);
            // Caches are analyzed one after another, each on the thread pool, and their counts are
            // summed with DumpStats.Add.
            foreach (var entry in snapshot)
            {
                DumpInput input = CaptureDumpInput(entry);
                DumpStats stats = await Task.Run(() => input.Analyze());
                market.Add(stats);
            }

            return market.DumpCount > 0 ? BuildDumpScamMetric(market, true) : new DumpScamMetric(false, true, 0, 0, 0, 50f, "No Data");
        }

        // INSTRUMENT ID
        public InstrumentKey CurrentInstrument
        {
            get
            {
                // A selection outside the tab range yields default(InstrumentKey) rather than
                // throwing.
                if (SelectedSymbolIndex < 0 || SelectedSymbolIndex >= Tabs.Count)
                    return default(InstrumentKey);
                return Tabs[SelectedSymbolIndex].Instrument;
            }
        }
        /// <summary>
        /// Out-of-range indexes return null instead of throwing.
        /// </summary>
        public ChartTabContext GetTabContext(int index)
        {
            return index >= 0 && index < Tabs.Count ? Tabs[index] : null;
        }
        public int FindInstrumentTab(InstrumentKey instrument) { return Tabs.IndexOf(instrument); }
        /// <summary>
        /// The returned lease comes straight from marketDemand; this class adds no bookkeeping of
        /// its own.
        /// </summary>
        public MarketSubscriptionDemand.Lease AcquireMarketData(InstrumentKey instrument, MarketDataUse use)
        {
            return marketDemand.Acquire(instrument, use);
        }
        /// <summary>
        /// Refills the reusable executionBookDemand set on every call, so it carries nothing
        /// between calls. Only LINEAR instruments on the LegacyBybitMarket venue are copied into
        /// destination, by symbol. destination is only added to here, never cleared.
        /// </summary>
        internal void CollectLegacyExecutionBookSymbols(ISet<string> destination)
        {
            if (destination == null) throw new ArgumentNullException(nameof(destination));
            executionBookDemand.Clear();
            marketDemand.CollectRequired(executionBookDemand);
            foreach (var instrument in executionBookDemand)
                if (instrument.Venue.Equals(LegacyBybitMarket.Venue) &&
                    instrument.MarketType == "LINEAR")
                    destination.Add(instrument.Symbol);
        }
        /// <summary>
        /// True when nothing is selected, so the legacy feed paths stay enabled on an empty
        /// terminal. Otherwise only a LINEAR instrument on the LegacyBybitMarket venue qualifies.
        /// </summary>
        public bool IsLegacyBybitChart => !HasActiveSymbol ||
            (CurrentInstrument.Venue.Equals(LegacyBybitMarket.Venue) &&
            CurrentInstrument.MarketType == "LINEAR");
        /// <summary>
        /// Opens or selects a chart tab for a public venue. It first refuses exchanges that
        /// ExchangeDevelopment does not allow, then any instrument that is not a valid, LINEAR,
        /// real-environment "BYBIT" or "BINGX" instrument.
        /// </summary>
        public int OpenInstrumentTab(InstrumentKey instrument, float referencePrice = 0f)
        {
            if (!ExchangeDevelopment.CanUse(instrument.Venue.Exchange))
                throw new InvalidOperationException(ExchangeDevelopment.Refusal(instrument.Venue.Exchange));
            if (!instrument.IsValid || instrument.MarketType != "LINEAR" ||
                instrument.Venue.Environment != ExchangeEnvironment.Mainnet ||
                (instrument.Venue.Exchange != "BYBIT" &&
                 instrument.Venue.Exchange != "BINGX"))
                throw new NotSupportedException("Unsupported public chart venue.");
            // For "BINGX" the symbol is passed through BingX.BingXProtocol.Symbol and the result
            // is discarded. Anything that call throws propagates before a tab is opened.
            if (instrument.Venue.Exchange == "BINGX")
                BingX.BingXProtocol.Symbol(instrument.Symbol);
            return AddOrSelectInstrument(instrument, referencePrice);
        }
        /// <summary>
        /// Data stays required while a subscription asks for it, or while the TradeStateSimulator
        /// on the same GameObject reports open exposure for the instrument's paper key. This keeps
        /// the data behind an open position alive after its tab closes.
        /// </summary>
        public bool IsMarketDataRequired(InstrumentKey instrument)
        {
            if (marketDemand.IsRequired(instrument)) return true;
            if(!instrument.IsValid)return false;
            var lifecycle = GetComponent<TradeStateSimulator>();
            return lifecycle != null && lifecycle.HasOpenExposureForSymbol(PaperInstrumentIdentity.Key(instrument));
        }
        /// <summary>
        /// Subscription demand answers first. Only without it does the getter walk every cache and
        /// ask about open exposure, so its cost grows with the number of caches.
        /// </summary>
        public bool HasMarketDataDemand
        {
            get {
                if (marketDemand.HasDemand) return true;
                foreach (var instrument in symbolCaches.Keys) if (IsMarketDataRequired(instrument)) return true;
                return false;
            }
        }

        /// <summary>
        /// Disposes the tab collection only if it was ever created, since Tabs creates it lazily.
        /// </summary>
        private void OnDestroy()
        {
            chartTabs?.Dispose();
        }

        /// <summary>
        /// Counts render trades in the open cache and in the recently closed cache for the
        /// instrument, and returns the larger. A tab reopened within the restore window therefore
        /// still reports the trades it kept.
        /// </summary>
        public int GetCapacityRetainedTradeCount(InstrumentKey instrument) {
            int activeCount=symbolCaches.TryGetValue(instrument,out var cache)?cache.RenderTrades.Count:0;
            int closedCount=recentlyClosed.TryGetValue(instrument,out var closingCache)?closingCache.RenderTrades.Count:0;
            return Math.Max(activeCount,closedCount);
        }

        /// <summary>
        /// For a valid instrument with no cache, this creates one, so the query has the side effect
        /// of starting a session id.
        /// </summary>
        public int GetChartSessionId(InstrumentKey instrument)
        {
            return instrument.IsValid ? GetOrCreateCache(instrument).ChartSessionId : 0;
        }

        public int GetRenderTradeCount(InstrumentKey instrument)
        {
            return instrument.IsValid && symbolCaches.TryGetValue(instrument, out var cache)
                ? cache.RenderTrades.Count : 0;
        }

        /// <summary>
        /// Returns the exchange time of the newest tradable trade, or 0 when unknown.
        /// CaptureSmartStopLoss compares it with UTC now to judge freshness.
        /// </summary>
        public long GetLastLiveTradeTime(InstrumentKey instrument)
        {
            return instrument.IsValid && symbolCaches.TryGetValue(instrument, out var cache)
                ? cache.LastTradablePriceTimeMs : 0;
        }

        /// <summary>
        /// Starts a new chart session for a live external feed and returns the scope that later
        /// trade and book calls must present. Preconditions: not offline training, a valid
        /// instrument, a positive feed generation and a positive anchor time. Each violation
        /// throws.
        /// </summary>
        public ChartSessionScope BeginInstrumentSession(
            InstrumentKey instrument,
            int feedGeneration,
            long anchorMs)
        {
            if(IsOfflineTraining)
                throw new InvalidOperationException("Offline episode cannot start a live session.");
            if (!instrument.IsValid)
                throw new ArgumentException("Invalid instrument.", nameof(instrument));
            if (feedGeneration <= 0)
                throw new ArgumentOutOfRangeException(nameof(feedGeneration));
            if (anchorMs <= 0)
                throw new ArgumentOutOfRangeException(nameof(anchorMs));

            var cache = GetOrCreateCache(instrument);
            // A fresh session id makes every earlier scope fail TryGetInstrumentSession and hides
            // execution books stored under the old id.
            AdvanceChartSession(cache);
            cache.FeedGeneration = feedGeneration;
            cache.UseExternalFeed = true;
            cache.ExternalFeedName = instrument.Venue.Exchange;
            // The visual timebase is set only once per cache. Later sessions keep the original
            // anchor, so old and new trades share one continuous position axis.
            if (!cache.HasVisualTimebase)
            {
                cache.VisualAnchorMs = anchorMs;
                cache.VisualAnchorCursor = 0f;
                cache.HasVisualTimebase = true;
            }

            // Books and their session marks are dropped, so GetExecutionBook returns null until a
            // book for this session arrives.
            executionBooks.Remove(instrument);
            executionBookSessions.Remove(instrument);
            // Rebinding re-mirrors the updated cache when it is the one on screen.
            if (cache == activeCache) BindCache(cache);
            // The refusal detail TryCreate reports is discarded; only the scope is returned.
            ChartSessionScope.TryCreate(instrument, cache.ChartSessionId, feedGeneration, out var scope, out _);
            return scope;
        }

        /// <summary>
        /// A scope is current only when four things hold: it is valid, its cache exists and is on
        /// an external feed, its chart session id matches the cache's, and its feed generation
        /// matches too. Any session change or new generation makes old scopes fail here.
        /// </summary>
        private bool TryGetInstrumentSession(
            ChartSessionScope scope,
            out SymbolMarketCache cache)
        {
            cache = null;
            return scope.IsValid &&
                symbolCaches.TryGetValue(scope.Instrument, out cache) &&
                cache.UseExternalFeed &&
                cache.ChartSessionId == scope.ChartSessionId &&
                cache.FeedGeneration == scope.FeedGeneration;
        }

        /// <summary>
        /// Closes a live session. The session id moves on so late messages under the old scope are
        /// refused, the feed generation drops to 0, and external mode is turned off. Returns false
        /// when the scope is already stale.
        /// </summary>
        public bool EndInstrumentSession(ChartSessionScope scope)
        {
            if (!TryGetInstrumentSession(scope, out var cache)) return false;
            AdvanceChartSession(cache);
            cache.FeedGeneration = 0;
            cache.UseExternalFeed = false;
            executionBooks.Remove(scope.Instrument);
            executionBookSessions.Remove(scope.Instrument);
            // The book arrays are zeroed in place. For the active cache these are the same arrays
            // the public Bids and Asks expose.
            Array.Clear(cache.Bids, 0, cache.Bids.Length);
            Array.Clear(cache.Asks, 0, cache.Asks.Length);
            if (cache == activeCache) BindCache(cache);
            return true;
        }

        /// <summary>
        /// Applies one trade envelope under a session scope and returns whether
        /// AddExternalTickToCache inserted it. The trade is refused in offline training, when the
        /// scope rejects it or is stale, when price or size is not a finite positive float, or when
        /// its origin is neither Live nor HistoricalBackfill.
        /// </summary>
        public bool ApplyInstrumentTrade(
            ChartSessionScope scope,
            MarketTradeEnvelope trade)
        {
            if(IsOfflineTraining)return false;
            if (!scope.Accepts(trade) || !TryGetInstrumentSession(scope, out var cache))
                return false;

            var price = (float)trade.Price;
            var size = (float)trade.Size;
            if (float.IsInfinity(price) || float.IsInfinity(size) || price <= 0f || size <= 0f)
                return false;
            // Maps exchange time onto the chart: cursor plus seconds since the anchor, times
            // visual ticks per second. Example: an anchor of 10,000 ms at cursor 100 with 48 per
            // second puts a trade at 12,500 ms at 100 + 2.5 × 48 = 220.
            var visual = cache.VisualAnchorCursor + (trade.EventTimeMs - cache.VisualAnchorMs) /
                1000f * Mathf.Max(1f, externalVisualTicksPerSecond);
            if(trade.Origin != MarketDataOrigin.Live && trade.Origin != MarketDataOrigin.ProgressiveHistory)
                return false;
            // The apply-source label separates live trades from progressive history in
            // diagnostics.
            string source=trade.Origin==MarketDataOrigin.Live?"live":"progressive_history";
            // The previous LastPrice and tradable time are kept so the insert's effect on the
            // displayed price can be undone below.
            float previousPrice=cache.LastPrice;
            long previousTradable=cache.LastTradablePriceTimeMs;
            // The dedup identity is the exchange trade id when present, else the envelope's stable
            // key. The time argument is seconds relative to the visual anchor.
            bool inserted=AddExternalTickToCache(cache,price,size,trade.Side==TradeSide.Buy,visual,
                (trade.EventTimeMs-cache.VisualAnchorMs)/1000f,false,trade.EventTimeMs,
                string.IsNullOrEmpty(trade.ExchangeTradeId)?trade.Identity.StableKey:trade.ExchangeTradeId,
                scope.ChartSessionId,source);
            // Only a live trade at least as new as the previous tradable trade may move LastPrice.
            // Example: with the last tradable trade at 10,000 ms, a live trade at 9,800 ms is
            // still inserted into history, but LastPrice reverts. Backfill never moves it here.
            if(trade.Origin!=MarketDataOrigin.Live || trade.EventTimeMs<previousTradable)
                cache.LastPrice=previousPrice;
            // When the cache's tradable time equals this trade's time after the insert, the cache
            // records which session and generation produced it. TryCaptureStrategyMarket and
            // CaptureSmartStopLoss trust the price only when these match the current ones.
            if(trade.Origin==MarketDataOrigin.Live && cache.LastTradablePriceTimeMs==trade.EventTimeMs){
                cache.LastLiveChartSessionId=scope.ChartSessionId;
                cache.LastLiveFeedGeneration=scope.FeedGeneration;
            }
            // Before any tradable trade exists, backfill may drive the displayed price, but only
            // forward in time. The newest backfilled trade wins, and older ones arriving later do
            // not overwrite it.
            if(inserted && trade.Origin==MarketDataOrigin.ProgressiveHistory && previousTradable==0 && trade.EventTimeMs>=cache.LastHistoricalDisplayTimeMs){
                cache.LastHistoricalDisplayTimeMs=trade.EventTimeMs;
                cache.LastPrice=price;
            }
            // Mirrors the scalar changes when this cache is on screen.
            SyncActiveCacheScalars(cache);
            return inserted;
        }

        /// <summary>
        /// price is assigned inside the condition. A cache whose LastPrice is not positive
        /// therefore returns false with that value already in price.
        /// </summary>
        public bool TryGetInstrumentLastPrice(InstrumentKey instrument,out float price)
        {
            price = 0f;
            return instrument.IsValid &&
                symbolCaches.TryGetValue(instrument, out var cache) &&
                cache.HasExternalData &&
                (price = cache.LastPrice) > 0f;
        }

        /// <summary>
        /// A book is returned only when four things exist: the book, its recorded session id, the
        /// cache, and agreement between the two session ids. After any AdvanceChartSession, the old
        /// book stays hidden until a newer one is applied.
        /// </summary>
        public ExecutionBook GetExecutionBook(InstrumentKey instrument)
        {
            return instrument.IsValid &&
                executionBooks.TryGetValue(instrument, out var book) &&
                executionBookSessions.TryGetValue(instrument, out var session) &&
                symbolCaches.TryGetValue(instrument, out var cache) &&
                session == cache.ChartSessionId ? book : null;
        }

        /// <summary>
        /// Stores a book received under a session scope and copies its levels into the cache. A
        /// null book, an invalid or stale scope, or a book for another instrument is refused.
        /// </summary>
        public bool ApplyInstrumentBook(
            ChartSessionScope scope,
            ExecutionBook book)
        {
            if(IsOfflineTraining)return false;
            if (book == null || !scope.IsValid || !book.Instrument.Equals(scope.Instrument) ||
                !TryGetInstrumentSession(scope, out var cache)) return false;
            var existing = GetExecutionBook(scope.Instrument);
            if (existing != null)
            {
                // Books older than the stored one are refused, and an exact repeat of exchange
                // time, update id and sequence is treated as a duplicate. An equal time with a
                // different update id or sequence is accepted.
                if (book.ExchangeMs < existing.ExchangeMs) return false;
                if (book.ExchangeMs == existing.ExchangeMs &&
                    book.UpdateId == existing.UpdateId &&
                    book.Sequence == existing.Sequence)
                    return false;
            }

            // Book and session are written together so GetExecutionBook sees them as a pair.
            executionBooks[scope.Instrument] = book;
            executionBookSessions[scope.Instrument] = scope.ChartSessionId;
            ApplyExternalOrderBookToCache(cache, book.Bids, book.Asks);
            return true;
        }

        /// <summary>
        /// Finds the extreme price over the lookback window that a stop-loss would sit beyond: the
        /// lowest low for a long, the highest high for a short. Throws for out-of-range settings,
        /// or when the instrument has no fresh live chart.
        /// </summary>
        public SmartStopLossPlan CaptureSmartStopLoss(
            InstrumentKey instrument,bool isLong,float lookback,float buffer,
            float maxRisk,float fixedPercent)
        {
            // Accepted ranges: lookback 5 to 3600 seconds, buffer 0 to 5, maxRisk 0.01 to 25, and
            // fixedPercent strictly between 0 and 100. Each value must also be finite.
            if(!RiskSizing.Finite(lookback) || lookback<5f || lookback>3600f ||
               !RiskSizing.Finite(buffer) || buffer<0f || buffer>5f ||
               !RiskSizing.Finite(maxRisk) || maxRisk<0.01f || maxRisk>25f ||
               !RiskSizing.Finite(fixedPercent) || fixedPercent<=0f || fixedPercent>=100f)
                throw new ArgumentException("Invalid Smart SL settings.");
            // The chart must be on its live external feed with a visual timebase and a positive
            // feed generation; otherwise the window cannot be mapped onto positions.
            if(!instrument.IsValid || !symbolCaches.TryGetValue(instrument,out var cache) ||
               !cache.UseExternalFeed || !cache.HasVisualTimebase || cache.FeedGeneration<=0)
                throw new InvalidOperationException("Smart SL requires the original live chart.");
            // Session and generation are captured now so Current can detect a later change.
            int session=cache.ChartSessionId;
            int generation=cache.FeedGeneration;
            // Current is handed to the returned plan so it can be rerun later. It holds only while
            // the same session and generation are live, the last live trade came from them, and
            // that trade is 0 to 10,000 ms old by UTC. A trade time ahead of the local clock gives
            // a negative age and fails.
            bool Current(){
                long age=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-GetLastLiveTradeTime(instrument);
                return this!=null &&
                    symbolCaches.TryGetValue(instrument,out var current) && current.UseExternalFeed &&
                    current.ChartSessionId==session && current.FeedGeneration==generation &&
                    current.LastLiveChartSessionId==session && current.LastLiveFeedGeneration==generation &&
                    age>=0L && age<=10000L;
            }
            if(!Current()) throw new InvalidOperationException("Smart SL chart has no fresh live trades. Wait for data.");

            // Lower bound of the window in chart positions. Example: a lookback of 30 s at 48 per
            // second reaches 1,440 positions behind the cursor.
            float low=cache.ExternalVisualCursor-Mathf.Max(1f,lookback)*
                Mathf.Max(1f,externalVisualTicksPerSecond);
            // Starting at the opposite extreme lets the first accepted value replace it; found
            // records whether any value was taken.
            float extreme=isLong?float.MaxValue:float.MinValue; bool found=false;
            // Ignores non-positive and non-finite values, so empty aggregate fields never become
            // the stop extreme.
            void Include(float v){
                if(v>0f && RiskSizing.Finite(v)){extreme=isLong?Mathf.Min(extreme,v):Mathf.Max(extreme,v);found=true;}
            }
            // Aggregates are walked newest first, and the loop stops at the first one ending
            // before the window. This relies on the buffer being ordered by end position.
            for(int i=cache.TwoSecondAggregates.Count-1;i>=0;--i){
                var a=cache.TwoSecondAggregates[i]; if(a.VisualIndexEnd<low) break;
                Include(isLong?a.Low:a.High);
            }
            // The in-progress aggregate is not in the buffer yet, so it is checked separately.
            if(cache.ActiveAggregateValid && cache.ActiveAggregate.VisualIndexEnd>=low)
                Include(isLong?cache.ActiveAggregate.Low:cache.ActiveAggregate.High);
            // Raw ticks are scanned only when no aggregate fell inside the window, again newest
            // first with an early stop.
            if(!found)
                for(int i=cache.Ticks.Count-1;i>=0;--i){
                    var t=cache.Ticks[i]; if(t.VisualIndex<low) break;
                    Include(t.Price);
                }
            // When nothing was found, the extreme is passed as 0. The session id and the Current
            // check travel with the plan.
            return new SmartStopLossPlan(instrument,session,isLong,found?extreme:0f,
                buffer,maxRisk,fixedPercent,Current);
        }
        /// <summary>
        /// Offline training is on exactly while the stored training scope is valid.
        /// </summary>
        public bool IsOfflineTraining=>offlineTrainingScope.IsValid;
        /// <summary>
        /// Maps a symbol string to an instrument. Scoped paper keys decode to their instrument, and
        /// the offline-training symbol (compared trimmed and case-insensitively) maps to the
        /// training instrument. Anything else becomes a LegacyBybitMarket instrument.
        /// </summary>
        private InstrumentKey ResolvePaperSymbol(string symbol)
        {
            if (PaperInstrumentIdentity.IsScoped(symbol))
                return PaperInstrumentIdentity.Decode(symbol);
            return IsOfflineTraining &&
                string.Equals(symbol?.Trim(),offlineTrainingScope.Instrument.Symbol,
                    StringComparison.OrdinalIgnoreCase)
                ? offlineTrainingScope.Instrument
                : LegacyBybitMarket.Instrument(symbol);
        }
        /// <summary>
        /// Ticks and the buffers below are the active cache's own instances, swapped in by
        /// BindCache, so writes through them land in that cache.
        /// </summary>
        public RingBuffer<MarketTick> Ticks { get; private set; }
        public RingBuffer<QuoteTick> QuoteTicks { get; private set; }
        public RingBuffer<MarketTradeMarker> TradeMarkers { get; private set; }
        public RingBuffer<HistoricalCandle> Candles { get; private set; }
        public RingBuffer<MarketAggregate> TwoSecondAggregates { get; private set; }
        /// <summary>
        /// Returns the server history only when one is stored for the current instrument and
        /// Matches accepts this simulator; otherwise null.
        /// </summary>
        public ServerAggregateHistory ServerHistory =>
            serverHistories.TryGetValue(CurrentInstrument,out var history) &&
            history.Matches(this)?history:null;
        /// <summary>
        /// Replaces any earlier history for the symbol, always keyed by its LegacyBybitMarket
        /// instrument.
        /// </summary>
        public void SetServerHistory(string symbol,ServerAggregateBucket[] rows)
        {
            serverHistories[LegacyBybitMarket.Instrument(symbol)]=
                new ServerAggregateHistory(this,symbol,rows);
        }
        public RingBuffer<LiquidationMark> Liquidations { get; private set; }
        public RingBuffer<DetectLineMark> DetectLines { get; private set; }
        public BookLevel[] Bids { get; private set; }
        public BookLevel[] Asks { get; private set; }
        /// <summary>
        /// Displayed price of the active instrument. ApplyInstrumentTrade keeps backfill and
        /// out-of-order live trades from moving it.
        /// </summary>
        public float LastPrice { get; private set; }
        public event Action<string,MarketTick> LiveExecutionTrade;
        public event Action<InstrumentKey,MarketTick> InstrumentExecutionTrade;

        /// <summary>
        /// Price and exchange time of the newest tradable trade for the active instrument, mirrored
        /// from its cache.
        /// </summary>
        public float LastTradablePrice { get; private set; }
        public long LastTradablePriceTimeMs { get; private set; }

        /// <summary>
        /// String form of GetExecutionBook. The session is compared with GetChartSessionId, which
        /// creates a cache for an unknown symbol.
        /// </summary>
        public ExecutionBook GetExecutionBook(string symbol)
        {
            return executionBooks.TryGetValue(ResolvePaperSymbol(symbol), out var book) &&
                   executionBookSessions.TryGetValue(ResolvePaperSymbol(symbol),out var session) &&
                   session==GetChartSessionId(symbol)?book:null;
        }

        /// <summary>
        /// Removes only the stored book and leaves the session entry. GetExecutionBook returns null
        /// anyway, because it needs both.
        /// </summary>
        public void InvalidateExecutionBook(string symbol)
        {
            executionBooks.Remove(LegacyBybitMarket.Instrument(symbol));
        }

        /// <summary>
        /// Legacy entry point for books. The book's instrument must equal the LegacyBybitMarket
        /// instrument built from its own symbol, otherwise ArgumentException is thrown.
        /// </summary>
        public void SetExecutionBook(ExecutionBook book)
        {
            if (book == null ||
                !book.Instrument.Equals(LegacyBybitMarket.Instrument(book.Symbol)))
                throw new ArgumentException(
                    "Legacy book ingress accepts only Bybit mainnet linear instruments.");
            var existing = GetExecutionBook(book.Symbol);
            // An older exchange time, or a lower sequence on a book whose update id is not 1,
            // invalidates the stored book rather than just skipping the new one. Readers then see
            // no book until another one is stored.
            if (existing != null && (book.ExchangeMs < existing.ExchangeMs ||
                (book.Sequence < existing.Sequence && book.UpdateId != 1L)))
            {
                InvalidateExecutionBook(book.Symbol);
                return;
            }
            // An identical time, update id and sequence is a repeat and changes nothing.
            if (existing != null && existing.ExchangeMs == book.ExchangeMs &&
                existing.UpdateId == book.UpdateId && existing.Sequence == book.Sequence)
                return; // duplicate stream message
            // The book is tagged with the symbol's current chart session, which creates the cache
            // if needed.
            executionBooks[LegacyBybitMarket.Instrument(book.Symbol)] = book;
            executionBookSessions[LegacyBybitMarket.Instrument(book.Symbol)] =
                GetChartSessionId(book.Symbol);
        }

        /// <summary>
        /// Infinite until a positive tradable price exists; the negated comparison also treats a
        /// NaN price as absent. Otherwise it is the unscaled seconds since the price was applied,
        /// never negative.
        /// </summary>
        public float LastTradablePriceAgeSeconds
        {
            get
            {
                if (!(LastTradablePrice > 0f)) return float.PositiveInfinity;
                return Mathf.Max(0f, Time.unscaledTime - lastTradablePriceRealtime);
            }
        }
        public float SessionHigh { get; private set; }
        public float SessionLow { get; private set; }
        public long TotalTicksGenerated { get; private set; }
        public bool Paused { get; set; }
        public string ExternalFeedName { get; private set; } = string.Empty;
        public bool UseExternalFeed { get; private set; }
        /// <summary>
        /// Offline training counts as replay, as does a feed named REPLAY, which
        /// LoadTradeReplaySnapshot sets.
        /// </summary>
        public bool IsTradeReplay => IsOfflineTraining ||
            ExternalFeedName == "REPLAY";
        /// <summary>
        /// Chart position the external feed has reached. VisualAnchorMs and VisualAnchorCursor map
        /// exchange milliseconds onto the same axis.
        /// </summary>
        public float ExternalVisualCursor { get; private set; }
        public long VisualAnchorMs { get; private set; }
        public float VisualAnchorCursor { get; private set; }
        public bool HasVisualTimebase { get; private set; }
        /// <summary>
        /// Incremented by BeginExternalFeed and ClearExternalHistoryForSymbol, so readers can
        /// notice that external data was restarted or wiped.
        /// </summary>
        public int ExternalDataEpoch { get; private set; }
        public int SelectedSymbolIndex { get; private set; }
        /// <summary>
        /// The selected index is clamped into the tab range, so this never throws while at least
        /// one tab exists.
        /// </summary>
        public string CurrentSymbol => Tabs.Count > 0 ? Tabs[Mathf.Clamp(SelectedSymbolIndex, 0, Tabs.Count - 1)].Instrument.Symbol : string.Empty;
        public int SymbolCount => Tabs.Count;
        public bool HasActiveSymbol => Tabs.Count > 0 && !string.IsNullOrEmpty(CurrentSymbol);
        /// <summary>
        /// Reports 0 while paused. Otherwise it returns the fractional progress of the external
        /// cursor or of the internal tick counter, clamped to 0..1.
        /// </summary>
        public float TickProgress01 => Paused ? 0f : Mathf.Clamp01(UseExternalFeed ? externalTickProgress : fractionalTicks);
        /// <summary>
        /// Never below 1, so callers can divide by it.
        /// </summary>
        public float VisualTicksPerSecond => Mathf.Max(1f, UseExternalFeed ? externalVisualTicksPerSecond : Mathf.Max(1, ticksPerSecond));
        public int ActiveTickCount => Ticks != null ? Ticks.Count : 0;
        /// <summary>
        /// Falls back to the tick count when no render store is available.
        /// </summary>
        public int ActiveRenderTradeCount => activeCache != null && activeCache.RenderTrades != null ? activeCache.RenderTrades.Count : ActiveTickCount;
        public int ActiveQuoteTickCount => QuoteTicks != null ? QuoteTicks.Count : 0;
        public int ActiveTradeMarkerCount => TradeMarkers != null ? TradeMarkers.Count : 0;
        public int ActiveAggregateCount => TwoSecondAggregates != null ? TwoSecondAggregates.Count : 0;
        public int ActiveLiquidationCount => Liquidations != null ? Liquidations.Count : 0;
        /// <summary>
        /// Created on first use with the shared demand tracker.
        /// </summary>
        private ChartTabCollection Tabs => chartTabs ?? (chartTabs = new ChartTabCollection(marketDemand));
        private static readonly float[] DefaultPrices = Array.Empty<float>();
        private static readonly float[] DefaultVolatility = Array.Empty<float>();

        /// <summary>
        /// Capacity given to each new cache's per-tick buffers; EnsureTickCapacity raises it.
        /// </summary>
        public int maxTicks = 300000;
        /// <summary>
        /// Ticks per second used for bucket size and scoring windows when the active cache is not
        /// on an external feed.
        /// </summary>
        public int ticksPerSecond = 1200;
        public float startPrice = 67420f;
        public float volatility = 7.5f;
        public float impulseChance = 0.003f;
        /// <summary>
        /// Seeded with a constant, so its sequence repeats on every run.
        /// </summary>
        private readonly System.Random random = new System.Random(7);
        private readonly MarketSubscriptionDemand marketDemand = new MarketSubscriptionDemand();
        /// <summary>
        /// symbolPrices and symbolVolatility are indexed like Tabs. Entries are appended when a tab
        /// opens and removed at the same index when it closes, so any path that changes Tabs must
        /// change these lists too.
        /// </summary>
        private readonly List<float> symbolPrices = new List<float>(DefaultPrices);
        private readonly List<float> symbolVolatility = new List<float>(DefaultVolatility);
        /// <summary>
        /// Open caches by instrument. A cache can outlive its tab while its instrument's data is
        /// still required.
        /// </summary>
        private readonly Dictionary<InstrumentKey, SymbolMarketCache> symbolCaches = new Dictionary<InstrumentKey, SymbolMarketCache>();
        /// <summary>
        /// Scratch set reused by CollectLegacyExecutionBookSymbols instead of allocating per call.
        /// </summary>
        private readonly HashSet<InstrumentKey> executionBookDemand = new HashSet<InstrumentKey>();
        private readonly Dictionary<InstrumentKey,ServerAggregateHistory> serverHistories=
            new Dictionary<InstrumentKey,ServerAggregateHistory>();
        /// <summary>
        /// Caches of tabs closed while no data was required, with their close times. At most two
        /// are kept, and GetOrCreateCache restores one if its tab is reopened within 1800 seconds.
        /// </summary>
        private readonly Dictionary<InstrumentKey, SymbolMarketCache> recentlyClosed = new Dictionary<InstrumentKey, SymbolMarketCache>();
        private readonly Dictionary<InstrumentKey, float> recentlyClosedAt = new Dictionary<InstrumentKey, float>();
        /// <summary>
        /// Books and the chart session they were stored under. A book counts only while its session
        /// equals the cache's current one.
        /// </summary>
        private readonly Dictionary<InstrumentKey, ExecutionBook> executionBooks = new Dictionary<InstrumentKey, ExecutionBook>();
        private readonly Dictionary<InstrumentKey,int> executionBookSessions=
            new Dictionary<InstrumentKey,int>();
        /// <summary>
        /// The single background history rebuild, or null; shared by all symbols.
        /// </summary>
        private HistoryJob historyJob;
        /// <summary>
        /// Upper bound on remembered trade keys per cache. RememberChartTradeKey forgets the oldest
        /// keys first.
        /// </summary>
        private const int MaxChartTradeKeys = 600000;
        /// <summary>
        /// Static, so session ids are unique across every simulator instance in the process. It is
        /// advanced with Interlocked.
        /// </summary>
        private static int nextChartSessionId;
        private ChartTabCollection chartTabs;
        /// <summary>
        /// Bumped when a cache is created, restored or detached from a closed tab, so holders of an
        /// older lifetime id can tell the chart changed identity.
        /// </summary>
        private long nextChartLifetimeId;
        private SymbolMarketCache activeCache;
        /// <summary>
        /// The fields from here to activeAggregate mirror the active cache's scalars, just as the
        /// public properties do.
        /// </summary>
        private float fractionalTicks;
        private float externalTickProgress;
        private float trend;
        private bool activeAggregateValid;
        private MarketAggregate activeAggregate;

        /// <summary>
        /// State of one background rebuild: the snapshot identity used to validate the result, plus
        /// the journal of ticks applied while the worker ran.
        /// </summary>
        private sealed class HistoryJob
        {
            public SymbolMarketCache Cache;
            public RingBuffer<MarketTick> Source;
            /// <summary>
            /// Value of Source.Revision when the snapshot was taken.
            /// </summary>
            public long Revision;
            /// <summary>
            /// Touched only on the main thread: JournalHistoryTick appends to it and
            /// PumpHistoryRebuild replays it.
            /// </summary>
            public List<MarketTick> Delta=new List<MarketTick>();
            /// <summary>
            /// Replay position that survives across frames when the commit is time-sliced.
            /// </summary>
            public int DeltaRead;
            public bool Cancelled;
            public int Session;
            public long Anchor;
            public float Cursor;
            public float Tps;
            public Task<ExternalHistoryRebuild> Task;
            public double WorkerMs;
        }

        /// <summary>
        /// Copied input for off-thread dump analysis; at most one of the two arrays is set.
        /// </summary>
        private sealed class DumpInput
        {
            public HistoricalCandle[] Candles;
            public MarketTick[] Ticks;

            /// <summary>
            /// Prefers candles, then ticks. An input with neither yields empty stats with no dumps.
            /// </summary>
            public DumpStats Analyze()
            {
                if (Candles != null)
                    return AnalyzeCandleDumpStats(Candles);
                if (Ticks != null)
                    return AnalyzeTickDumpStats(Ticks);
                return new DumpStats();
            }
        }
        /// <summary>
        /// Valid only during an offline training episode; IsOfflineTraining and ResolvePaperSymbol
        /// read it.
        /// </summary>
        private ChartSessionScope offlineTrainingScope;
        /// <summary>
        /// Default visual ticks per second for external feeds.
        /// ConfigureExternalVisualTicksPerSecond keeps it at 1 or more.
        /// </summary>
        private float externalVisualTicksPerSecond = 48f;
        /// <summary>
        /// Sentinel meaning no tradable price has been applied yet. It only matters once
        /// LastTradablePrice becomes positive.
        /// </summary>
        private float lastTradablePriceRealtime = -999f;

        /// <summary>
        /// Scam and buyback estimate from past dump outcomes. IsFallback marks a result pooled from
        /// every cache rather than taken from the requested symbol.
        /// </summary>
        public readonly struct DumpScamMetric
        {
            public readonly bool HasData;
            public readonly bool IsFallback;
            public readonly int DumpCount;
            public readonly int BuybackCount;
            public readonly int ScamCount;
            public readonly float ScamProbabilityPercent;
            public readonly float BuybackProbabilityPercent;
            public readonly string Status;

            public DumpScamMetric(bool hasData, bool isFallback, int dumpCount, int buybackCount, int scamCount, float scamProbabilityPercent, string status)
            {
                HasData = hasData;
                IsFallback = isFallback;
                DumpCount = dumpCount;
                BuybackCount = buybackCount;
                ScamCount = scamCount;
                ScamProbabilityPercent = scamProbabilityPercent;
                // The buyback probability is always the complement of the scam probability; for
                // example, 62.5 % scam gives 37.5 % buyback.
                BuybackProbabilityPercent = 100f - scamProbabilityPercent;
                Status = status;
            }
        }

        /// <summary>
        /// Rebound assessment after a recent drop, built by CalculateDumpReboundMetric. Every
        /// percent field lies on a 0..100 scale except DropPercent, which is the raw drop size.
        /// </summary>
        public readonly struct DumpReboundMetric
        {
            public readonly bool HasData;
            public readonly float ScorePercent;
            public readonly float DropPercent;
            public readonly float RecoveryPercent;
            public readonly float AbsorptionPercent;
            public readonly float VoidPercent;
            public readonly float FizzlePercent;
            public readonly float BookSupportPercent;
            public readonly string Status;

            public DumpReboundMetric(bool hasData, float scorePercent, float dropPercent, float recoveryPercent, float absorptionPercent, float voidPercent, float fizzlePercent, float bookSupportPercent, string status)
            {
                HasData = hasData;
                ScorePercent = scorePercent;
                DropPercent = dropPercent;
                RecoveryPercent = recoveryPercent;
                AbsorptionPercent = absorptionPercent;
                VoidPercent = voidPercent;
                FizzlePercent = fizzlePercent;
                BookSupportPercent = bookSupportPercent;
                Status = status;
            }
        }

        /// <summary>
        /// Blends a rebound metric and a scam metric into one entry grade.
        /// </summary>
        public readonly struct DumpQualityV2Metric
        {
            public readonly bool HasData;
            public readonly float ScorePercent;
            public readonly float DropPercent;
            public readonly float RecoveryPercent;
            public readonly float AbsorptionPercent;
            public readonly float BookSupportPercent;
            public readonly float ScamRiskPercent;
            public readonly string Status;

            public DumpQualityV2Metric(bool hasData, float scorePercent, float dropPercent, float recoveryPercent, float absorptionPercent, float bookSupportPercent, float scamRiskPercent, string status)
            {
                HasData = hasData;
                ScorePercent = scorePercent;
                DropPercent = dropPercent;
                RecoveryPercent = recoveryPercent;
                AbsorptionPercent = absorptionPercent;
                BookSupportPercent = bookSupportPercent;
                ScamRiskPercent = scamRiskPercent;
                Status = status;
            }
        }

        /// <summary>
        /// Quality of an open position's rebound. ProfitProgressPercent may range from -100 to 140.
        /// </summary>
        public readonly struct ReboundQualityV2Metric
        {
            public readonly bool HasData;
            public readonly float ScorePercent;
            public readonly float ProfitProgressPercent;
            public readonly float FlowQualityPercent;
            public readonly float StructurePercent;
            public readonly float BookQualityPercent;
            public readonly string Status;

            public ReboundQualityV2Metric(bool hasData, float scorePercent, float profitProgressPercent, float flowQualityPercent, float structurePercent, float bookQualityPercent, string status)
            {
                HasData = hasData;
                ScorePercent = scorePercent;
                ProfitProgressPercent = profitProgressPercent;
                FlowQualityPercent = flowQualityPercent;
                StructurePercent = structurePercent;
                BookQualityPercent = bookQualityPercent;
                Status = status;
            }
        }

        /// <summary>
        /// Pressure to exit an open position, built by CalculateExitPressureMetric.
        /// </summary>
        public readonly struct ExitPressureMetric
        {
            public readonly bool HasData;
            public readonly float PressurePercent;
            public readonly float ProfitProgressPercent;
            public readonly float FlowPressurePercent;
            public readonly float BookPressurePercent;
            public readonly float ThinPushPercent;
            public readonly float TpProximityPercent;
            public readonly string Status;

            public ExitPressureMetric(bool hasData, float pressurePercent, float profitProgressPercent, float flowPressurePercent, float bookPressurePercent, float thinPushPercent, float tpProximityPercent, string status)
            {
                HasData = hasData;
                PressurePercent = pressurePercent;
                ProfitProgressPercent = profitProgressPercent;
                FlowPressurePercent = flowPressurePercent;
                BookPressurePercent = bookPressurePercent;
                ThinPushPercent = thinPushPercent;
                TpProximityPercent = tpProximityPercent;
                Status = status;
            }
        }

        /// <summary>
        /// Serializable record of one trade together with the chart data around it, read back by
        /// LoadTradeReplaySnapshot. When ExternalVisualCursor or LastPrice is not positive, the
        /// loader uses VisualEnd or ExitPrice instead.
        /// </summary>
        [Serializable]
        public sealed class ChartReplaySnapshot
        {
            public int TradeId;
            public string Symbol;
            public string ReplaySymbol;
            public bool IsLong;
            public float EntryPrice;
            public float ExitPrice;
            public float MarginUsd;
            public float NotionalUsd;
            public int Leverage;
            public float PnlUsd;
            public float PnlPercent;
            public float FeeUsd;
            public string Reason;
            public string OpenedAtIso;
            public string ClosedAtIso;
            public float EntryDumpRebound;
            public float EntryScamRisk;
            public float EntryDumpQualityV2;
            public float ExitDumpRebound;
            public float ExitScamRisk;
            public float ExitDumpQualityV2;
            public float EntryTiltRisk;
            public float ExitTiltRisk;
            public bool IsReal;
            public string EntryOrderKind;
            public string ExitOrderKind;
            public float EntryVisualIndex;
            public float ExitVisualIndex;
            public float VisualStart;
            public float VisualEnd;
            public float ExternalVisualCursor;
            public float LastPrice;
            public float SessionHigh;
            public float SessionLow;
            public List<TickSnapshot> Ticks = new List<TickSnapshot>();
            public List<QuoteTickSnapshot> QuoteTicks = new List<QuoteTickSnapshot>();
            public List<LiquidationSnapshot> Liquidations = new List<LiquidationSnapshot>();
            public List<DetectLineSnapshot> DetectLines = new List<DetectLineSnapshot>();
            public List<BookLevelSnapshot> Bids = new List<BookLevelSnapshot>();
            public List<BookLevelSnapshot> Asks = new List<BookLevelSnapshot>();
        }

        /// <summary>
        /// One trade row of a replay. TradeId and TimeMs are carried into the replay cache's trade
        /// events and ticks.
        /// </summary>
        [Serializable]
        public sealed class TickSnapshot
        {
            public float Time;
            public float Price;
            public float Size;
            public bool IsBuy;
            public float VisualIndex;
            public bool IsAggregated;
            public string TradeId;
            public long TimeMs;
        }

        [Serializable]
        public sealed class QuoteTickSnapshot
        {
            public float Time;
            public float Price;
            public float VisualIndex;
        }

        /// <summary>
        /// DisplayPrice may be 0, in which case the loader recomputes it from the replayed ticks.
        /// </summary>
        [Serializable]
        public sealed class LiquidationSnapshot
        {
            public float Time;
            public float Price;
            public float DisplayPrice;
            public float Size;
            public bool IsLongLiquidated;
            public float VisualIndex;
        }

        /// <summary>
        /// Saved detect line; its positions and times are restored exactly as stored.
        /// </summary>
        [Serializable]
        public sealed class DetectLineSnapshot
        {
            public int Id;
            public float Time;
            public string DetectName;
            public float StartVisualIndex;
            public float EndVisualIndex;
            public float StartPrice;
            public float EndPrice;
            public long StartTimeMs;
            public long EndTimeMs;
            public bool MeasureDropHeight;
        }

        [Serializable]
        public sealed class BookLevelSnapshot
        {
            public float Price;
            public float Size;
        }

        /// <summary>
        /// Everything the chart knows about one instrument: per-tick buffers, render and event
        /// stores, candles, two-second aggregates, liquidations, detect lines, a 36-level book, and
        /// the scalar state the simulator mirrors while this cache is active.
        /// </summary>
        private sealed class SymbolMarketCache
        {
            /// <summary>
            /// Ticks and RenderTrades are separate stores. RequestHistoryRebuild copies Ticks as
            /// the arrivals and RenderTrades as the render input.
            /// </summary>
            public RingBuffer<MarketTick> Ticks;
            public MarketRenderTradeStore RenderTrades;
            public RingBuffer<QuoteTick> QuoteTicks;
            public MarketVisualStore<QuoteTick> QuoteVisuals;
            public RingBuffer<MarketTradeMarker> TradeMarkers;
            public MarketTradeEventStore TradeEvents;
            /// <summary>
            /// TradeKeyOrder and TradeKeys together form a bounded set of seen trade keys: the set
            /// answers membership, and the queue keeps insertion order for eviction.
            /// </summary>
            public Queue<string> TradeKeyOrder = new Queue<string>();
            public HashSet<string> TradeKeys = new HashSet<string>();
            public RingBuffer<HistoricalCandle> Candles;
            public RingBuffer<MarketAggregate> TwoSecondAggregates;
            public RingBuffer<LiquidationMark> Liquidations;
            public MarketVisualStore<LiquidationMark> LiquidationVisuals;
            public RingBuffer<DetectLineMark> DetectLines;
            public BookLevel[] Bids;
            public BookLevel[] Asks;
            public float LastPrice;
            public float LastTradablePrice;
            /// <summary>
            /// Exchange time of the newest tradable trade; 0 means none yet.
            /// </summary>
            public long LastTradablePriceTimeMs;
            /// <summary>
            /// Unscaled real time when the tradable price was applied; -999 means never.
            /// </summary>
            public float LastTradablePriceRealtime = -999f;
            /// <summary>
            /// Session and generation that produced the newest live tradable trade. They are
            /// compared with ChartSessionId and FeedGeneration to decide whether that price is
            /// current.
            /// </summary>
            public int LastLiveChartSessionId;
            public int LastLiveFeedGeneration;
            /// <summary>
            /// Exchange time of the backfill trade currently driving LastPrice before any live
            /// trade arrives.
            /// </summary>
            public long LastHistoricalDisplayTimeMs;
            public float SessionHigh;
            public float SessionLow;
            public long TotalTicksGenerated;
            public bool UseExternalFeed;
            public string ExternalFeedName = string.Empty;
            public bool HasExternalData;
            public float ExternalVisualCursor;
            public long VisualAnchorMs;
            public float VisualAnchorCursor;
            public bool HasVisualTimebase;
            public float FractionalTicks;
            public float ExternalTickProgress;
            public float Trend;
            public MarketAggregate ActiveAggregate;
            public bool ActiveAggregateValid;
            /// <summary>
            /// ChartLifetimeId changes when the cache is created, restored or detached from a tab.
            /// ChartSessionId advances whenever AdvanceChartSession runs: on session begin and end,
            /// feed start, history clear and restore. FeedGeneration is set by
            /// BeginInstrumentSession and zeroed by EndInstrumentSession.
            /// </summary>
            public long ChartLifetimeId;
            public int ChartSessionId;
            public int FeedGeneration;
            public readonly InstrumentKey Instrument;
            public string Symbol;
            /// <summary>
            /// Time of the last full sort. Starting at -999 lets the first sort run immediately.
            /// </summary>
            public float LastFullSortTime = -999f;
            /// <summary>
            /// Diagnostic counters and last-apply fields, reported by
            /// TryGetChartPipelineDiagnostics and TryGetChartSessionSnapshot.
            /// </summary>
            public int StaleSessionRejectCount;
            public int InvalidTickRejectCount;
            public int RenderRejectCount;
            public int FilterWatcherCorrectionCount;
            public int FilterWatcherRejectCount;
            public string LastFilterWatcherReason = string.Empty;
            public string LastApplySource = string.Empty;
            public int LastApplySessionId;
            public long LastApplyTimeMs;
            public float LastApplyVisualIndex;

            /// <summary>
            /// Per-tick stores share maxTicks, while candles, aggregates, liquidations and detect
            /// lines have fixed capacities. The book holds 36 levels per side, which caps how many
            /// levels ApplyExternalOrderBookToCache keeps.
            /// </summary>
            public SymbolMarketCache(InstrumentKey instrument, int maxTicks)
            {
                Instrument = instrument;
                Symbol = instrument.Symbol ?? string.Empty;
                Ticks = new RingBuffer<MarketTick>(maxTicks);
                RenderTrades = new MarketRenderTradeStore(maxTicks);
                QuoteTicks = new RingBuffer<QuoteTick>(maxTicks);
                // Visual stores receive each item's VisualIndex as their key selector.
                QuoteVisuals = new MarketVisualStore<QuoteTick>(
                    maxTicks,
                    item => item.VisualIndex);
                TradeMarkers = new RingBuffer<MarketTradeMarker>(maxTicks);
                TradeEvents = new MarketTradeEventStore(maxTicks);
                Candles = new RingBuffer<HistoricalCandle>(12000);
                TwoSecondAggregates = new RingBuffer<MarketAggregate>(90000);
                Liquidations = new RingBuffer<LiquidationMark>(4096);
                LiquidationVisuals = new MarketVisualStore<LiquidationMark>(
                    4096,
                    item => item.VisualIndex);
                DetectLines = new RingBuffer<DetectLineMark>(1024);
                Bids = new BookLevel[36];
                Asks = new BookLevel[36];
            }
        }

        /// <summary>
        /// Counts of dumps and their resolved outcomes. LastOutcome is the most recent outcome, and
        /// BuildDumpScamMetric gives it extra weight.
        /// </summary>
        private struct DumpStats
        {
            public int DumpCount;
            public int BuybackCount;
            public int ScamCount;
            public int LastOutcome;

            /// <summary>
            /// Every outcome counts as a dump; positive ones also count as buybacks and negative
            /// ones as scams.
            /// </summary>
            public void AddOutcome(int outcome)
            {
                DumpCount++;
                LastOutcome = outcome;

                if (outcome > 0)
                    BuybackCount++;
                else if (outcome < 0)
                    ScamCount++;
            }

            /// <summary>
            /// Sums the counts. LastOutcome takes the other's value when it is non-zero, so when
            /// pooling, the last cache with an outcome decides it.
            /// </summary>
            public void Add(DumpStats other)
            {
                DumpCount += other.DumpCount;
                BuybackCount += other.BuybackCount;
                ScamCount += other.ScamCount;
                if (other.LastOutcome != 0)
                    LastOutcome = other.LastOutcome;
            }
        }

        /// <summary>
        /// Binds the selected instrument's cache, or an empty-symbol cache when nothing is
        /// selected, before ResetMarket runs, because ResetMarket clears through the bound
        /// properties.
        /// </summary>
        private void Awake()
        {
            activeCache = HasActiveSymbol ? GetOrCreateCache(CurrentInstrument) : GetOrCreateCache(string.Empty);
            BindCache(activeCache);
            ResetMarket();
        }

        /// <summary>
        /// Exposes the mirrored in-progress aggregate; the flag says whether it holds data.
        /// </summary>
        public bool TryGetActiveTwoSecondAggregate(out MarketAggregate aggregate)
        {
            aggregate = activeAggregate;
            return activeAggregateValid;
        }

        /// <summary>
        /// Values below 1 are raised to 1, so position maths never divides by zero. The new rate
        /// affects later projections; positions already stored are not recomputed here.
        /// </summary>
        public void ConfigureExternalVisualTicksPerSecond(float value)
        {
            externalVisualTicksPerSecond = Mathf.Max(1f, value);
        }

        public float ExternalVisualTicksPerSecond => Mathf.Max(1f, externalVisualTicksPerSecond);

        /// <summary>
        /// The rebuild pump runs before the pause check, so a finished job is still committed while
        /// paused. When not paused and outside an external feed, the book is cleared every frame.
        /// </summary>
        private void Update()
        {
            PumpHistoryRebuild();
            if (Paused)
                return;
            if (!UseExternalFeed)
                ClearBook();
        }

        /// <summary>
        /// Clamps the index into range; returns an empty string when there are no tabs.
        /// </summary>
        public string GetSymbol(int index)
        {
            if (Tabs.Count <= 0)
                return string.Empty;
            return Tabs[Mathf.Clamp(index, 0, Tabs.Count - 1)].Instrument.Symbol;
        }

        /// <summary>
        /// Switches the active tab. With no tabs, it falls back to an empty-symbol cache and ends
        /// the legacy feed. Selecting the current tab does nothing.
        /// </summary>
        public void SelectSymbol(int index)
        {
            if (Tabs.Count == 0) { SelectedSymbolIndex = 0; activeCache = GetOrCreateCache(string.Empty); BindCache(activeCache); EndExternalFeed(); return; }
            index = Mathf.Clamp(index, 0, Tabs.Count - 1);
            if (index == SelectedSymbolIndex)
                return;
            // External mode is read before SaveActiveCache so the legacy feed can restart on the
            // new tab in the same mode.
            bool previousExternalFeed = UseExternalFeed;
            SaveActiveCache();
            SelectedSymbolIndex = index;
            // Per-tab start price and volatility come from the lists kept aligned with Tabs.
            startPrice = symbolPrices[index];
            volatility = symbolVolatility[index];
            activeCache = HasActiveSymbol ? GetOrCreateCache(CurrentInstrument) : GetOrCreateCache(string.Empty);
            BindCache(activeCache);
            // Only legacy charts restart or reset their feed on selection.
            if(IsLegacyBybitChart)
            {
                if (previousExternalFeed)
                    BeginExternalFeed("BYBIT");
                else
                    ResetMarket();
            }
        }

        /// <summary>
        /// A symbol that normalizes to empty leaves the selection unchanged and returns its index.
        /// </summary>
        public int AddOrSelectSymbol(string symbol, float referencePrice = 0f)
        {
            string normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized))
                return SelectedSymbolIndex;
            return AddOrSelectInstrument(
                ResolvePaperSymbol(normalized),
                referencePrice);
        }

        /// <summary>
        /// Selects the tab if the instrument is already open. Otherwise it opens a tab, seeds its
        /// price-list entries, makes its cache active and starts the external feed named by the
        /// venue's exchange.
        /// </summary>
        private int AddOrSelectInstrument(
            InstrumentKey instrument,
            float referencePrice)
        {
            for (int i = 0; i < Tabs.Count; i++)
                if (Tabs[i].Instrument.Equals(instrument))
                {
                    SelectSymbol(i); return i;
                }

            // The tab is opened before GetOrCreateCache because restoring a recently closed cache
            // requires an open tab for the instrument.
            Tabs.Open(instrument);
            // A positive reference price wins; otherwise the current LastPrice is used, never
            // below 1.
            float price = referencePrice > 0f ? referencePrice : Mathf.Max(1f, LastPrice);
            symbolPrices.Add(price);
            // Volatility is 0.01 % of the price with a floor of 1e-06; for example, 50 gives
            // 0.005.
            symbolVolatility.Add(Mathf.Max(1e-06f, price * 0.0001f));
            // The outgoing tab's state is saved before SelectedSymbolIndex and activeCache move.
            SaveActiveCache();
            SelectedSymbolIndex = Tabs.Count - 1;
            startPrice = price;
            volatility = symbolVolatility[SelectedSymbolIndex];
            activeCache = GetOrCreateCache(instrument);
            BindCache(activeCache);
            // On non-legacy charts BeginExternalFeed refuses a name that doesn't match the venue,
            // so passing the venue's exchange keeps the new tab accepted.
            BeginExternalFeed(instrument.Venue.Exchange);
            return SelectedSymbolIndex;
        }

        /// <summary>
        /// Makes sure a tab exists and returns its index without selecting it or changing the
        /// active cache; the cache is only created.
        /// </summary>
        public int EnsureSymbolTab(string symbol, float referencePrice = 0f)
        {
            string normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized))
                return SelectedSymbolIndex;

            for (int i = 0; i < Tabs.Count; i++)
            {
                if (Tabs[i].Instrument.Equals(ResolvePaperSymbol(normalized)))
                    return i;
            }

            Tabs.Open(ResolvePaperSymbol(normalized));
            float price = referencePrice > 0f ? referencePrice : Mathf.Max(1f, LastPrice);
            symbolPrices.Add(price);
            symbolVolatility.Add(Mathf.Max(1e-06f, price * 0.0001f));
            GetOrCreateCache(normalized);
            return Tabs.Count - 1;
        }

        /// <summary>
        /// Turns the active tab into a replay of one closed trade. The replay symbol gets its own
        /// tab and cache, every store is emptied and refilled from the snapshot, and the cache is
        /// bound at the end. A null snapshot or blank replay symbol does nothing.
        /// </summary>
        public void LoadTradeReplaySnapshot(ChartReplaySnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.ReplaySymbol))
                return;

            string replaySymbol = snapshot.ReplaySymbol.Trim().ToUpperInvariant();
            // Seed price for a new tab: the snapshot's last price, else its entry price.
            int replayIndex = EnsureSymbolTab(replaySymbol, snapshot.LastPrice > 0f ? snapshot.LastPrice : snapshot.EntryPrice);
            // The previous tab is saved before activeCache is replaced. No feed is started or
            // reset here.
            SaveActiveCache();
            SelectedSymbolIndex = replayIndex;
            activeCache = GetOrCreateCache(replaySymbol);

            // Tick stores are recreated large enough for every saved tick, so none is evicted
            // during the load.
            int cap = Mathf.Max(maxTicks, snapshot.Ticks.Count);
            activeCache.Ticks = new RingBuffer<MarketTick>(cap);
            activeCache.RenderTrades = new MarketRenderTradeStore(cap);
            activeCache.Ticks.Clear();
            activeCache.RenderTrades.Clear();
            activeCache.QuoteTicks.Clear();
            activeCache.QuoteVisuals.Clear();
            activeCache.TradeMarkers.Clear();
            activeCache.TradeKeyOrder.Clear();
            activeCache.TradeKeys.Clear();
            activeCache.TradeEvents.Clear();
            activeCache.Candles.Clear();
            activeCache.TwoSecondAggregates.Clear();
            activeCache.Liquidations.Clear();
            activeCache.LiquidationVisuals.Clear();
            activeCache.DetectLines.Clear();
            activeCache.TotalTicksGenerated = 0L;
            // External mode is set before the tick loop so UpdateTwoSecondAggregate buckets with
            // the external ticks per second.
            activeCache.UseExternalFeed = true;
            activeCache.HasExternalData = true;
            activeCache.ExternalFeedName = "REPLAY";
            // The cursor falls back to VisualEnd when the saved cursor is not positive.
            activeCache.ExternalVisualCursor = snapshot.ExternalVisualCursor > 0f ? snapshot.ExternalVisualCursor : snapshot.VisualEnd;
            activeCache.LastPrice = snapshot.LastPrice > 0f ? snapshot.LastPrice : snapshot.ExitPrice;
            // A replay never has a tradable price, so mark-price queries treat it as having none.
            activeCache.LastTradablePrice = 0f;
            activeCache.LastTradablePriceTimeMs = 0L;
            activeCache.LastTradablePriceRealtime = -999f;
            activeCache.SessionHigh = 0f;
            activeCache.SessionLow = 0f;
            activeCache.ActiveAggregate = default(MarketAggregate);
            activeCache.ActiveAggregateValid = false;

            for (int i = 0; i < snapshot.Ticks.Count; i++)
            {
                TickSnapshot row = snapshot.Ticks[i];
                // Sizes are floored at 1e-06, so no replayed trade has a zero or negative size.
                float size = Mathf.Max(1e-06f, row.Size);
                activeCache.TradeEvents.TryAdd(new MarketTradeEvent(
                    replaySymbol, row.TimeMs, row.Price, size, row.IsBuy, row.TradeId, "replay"));
                var tick = new MarketTick(row.Time, row.Price, size, row.IsBuy, row.VisualIndex, row.IsAggregated, row.TradeId, row.TimeMs);
                activeCache.Ticks.Add(tick);
                activeCache.RenderTrades.Add(tick);
                // Aggregates are rebuilt from the ticks rather than loaded, so they follow the
                // replayed ticks exactly.
                UpdateTwoSecondAggregate(activeCache, row.VisualIndex, row.Time, row.Price, size, row.IsBuy, row.TimeMs, row.TradeId);
                activeCache.TotalTicksGenerated++;
                // The session range starts at the first positive price and widens from there.
                if (row.Price > 0f)
                {
                    activeCache.SessionHigh = activeCache.SessionHigh <= 0f ? row.Price : Mathf.Max(activeCache.SessionHigh, row.Price);
                    activeCache.SessionLow = activeCache.SessionLow <= 0f ? row.Price : Mathf.Min(activeCache.SessionLow, row.Price);
                }
            }

            for (int i = 0; i < snapshot.QuoteTicks.Count; i++)
            {
                QuoteTickSnapshot row = snapshot.QuoteTicks[i];
                var quote = new QuoteTick(row.Time, row.Price, row.VisualIndex);
                activeCache.QuoteTicks.Add(quote);
                activeCache.QuoteVisuals.Add(quote);
            }

            for (int i = 0; i < snapshot.Liquidations.Count; i++)
            {
                LiquidationSnapshot row = snapshot.Liquidations[i];
                // Liquidations load after the ticks, so a missing display price can be recomputed
                // against nearby replayed ticks.
                float displayPrice = row.DisplayPrice > 0f ? row.DisplayPrice : ComputeLiquidationDisplayPrice(activeCache, row.Price, row.VisualIndex);
                var mark = new LiquidationMark(row.Time, row.Price, Mathf.Max(1e-06f, row.Size), row.IsLongLiquidated, row.VisualIndex, displayPrice);
                activeCache.Liquidations.Add(mark);
                activeCache.LiquidationVisuals.Add(mark);
            }

            // A snapshot may have no detect lines; they are restored only when present.
            if (snapshot.DetectLines != null)
            {
                for (int i = 0; i < snapshot.DetectLines.Count; i++)
                {
                    DetectLineSnapshot row = snapshot.DetectLines[i];
                    activeCache.DetectLines.Add(new DetectLineMark(row.Id, row.Time, row.DetectName, row.StartVisualIndex, row.EndVisualIndex, row.StartPrice, row.EndPrice, row.StartTimeMs, row.EndTimeMs, row.MeasureDropHeight));
                }
            }

            // Saved book levels beyond the array length are dropped, and missing levels are left
            // empty.
            RestoreBookLevels(snapshot.Bids, activeCache.Bids);
            RestoreBookLevels(snapshot.Asks, activeCache.Asks);

            // Binding last publishes the fully loaded cache in one step.
            BindCache(activeCache);
        }

        /// <summary>
        /// The counterpart of LoadTradeReplaySnapshot: copies the trade and everything the
        /// instrument's chart holds now (ticks, quotes, liquidations, detect lines and the book)
        /// under the trade's own replay symbol. Without an instrument the record's symbol is
        /// resolved. Null when no chart cache exists for the instrument.
        /// </summary>
        public ChartReplaySnapshot CaptureTradeReplaySnapshot(TradeStateSimulator.TradeRecord record, InstrumentKey instrument = default)
        {
            if (!instrument.IsValid) instrument = ResolvePaperSymbol(record.Symbol);
            if (!instrument.IsValid || !symbolCaches.TryGetValue(instrument, out var cache))
                return null;
            // The active chart keeps its stores and scalars on the simulator until they are saved.
            if (cache == activeCache) SaveActiveCache();
            var snapshot = new ChartReplaySnapshot
            {
                TradeId = record.Id, Symbol = record.Symbol, ReplaySymbol = TradeReplaySymbol(cache.Symbol, record.Id),
                IsLong = record.IsLong, EntryPrice = record.EntryPrice, ExitPrice = record.ExitPrice,
                MarginUsd = record.MarginUsd, NotionalUsd = record.NotionalUsd, Leverage = record.Leverage,
                PnlUsd = record.PnlUsd, PnlPercent = record.PnlPercent, FeeUsd = record.FeeUsd, Reason = record.Reason,
                OpenedAtIso = record.OpenedAt.ToString("O", CultureInfo.InvariantCulture),
                ClosedAtIso = record.ClosedAt.ToString("O", CultureInfo.InvariantCulture),
                EntryDumpRebound = record.EntryDumpRebound, EntryScamRisk = record.EntryScamRisk, EntryDumpQualityV2 = record.EntryDumpQualityV2,
                ExitDumpRebound = record.ExitDumpRebound, ExitScamRisk = record.ExitScamRisk, ExitDumpQualityV2 = record.ExitDumpQualityV2,
                EntryTiltRisk = record.EntryTiltRisk, ExitTiltRisk = record.ExitTiltRisk, IsReal = record.IsReal,
                EntryOrderKind = record.EntryOrderKind, ExitOrderKind = record.ExitOrderKind,
                EntryVisualIndex = record.EntryVisualIndex, ExitVisualIndex = record.ExitVisualIndex,
                ExternalVisualCursor = cache.ExternalVisualCursor, LastPrice = cache.LastPrice,
                SessionHigh = cache.SessionHigh, SessionLow = cache.SessionLow
            };
            foreach (MarketTick tick in cache.Ticks)
                snapshot.Ticks.Add(new TickSnapshot { Time = tick.Time, Price = tick.Price, Size = tick.Size, IsBuy = tick.IsBuy, VisualIndex = tick.VisualIndex, IsAggregated = tick.IsAggregated, TradeId = tick.TradeId, TimeMs = tick.TimeMs });
            foreach (QuoteTick quote in cache.QuoteTicks)
                snapshot.QuoteTicks.Add(new QuoteTickSnapshot { Time = quote.Time, Price = quote.Price, VisualIndex = quote.VisualIndex });
            foreach (LiquidationMark mark in cache.Liquidations)
                snapshot.Liquidations.Add(new LiquidationSnapshot { Time = mark.Time, Price = mark.Price, DisplayPrice = mark.DisplayPrice, Size = mark.Size, IsLongLiquidated = mark.IsLongLiquidated, VisualIndex = mark.VisualIndex });
            foreach (DetectLineMark line in cache.DetectLines)
                snapshot.DetectLines.Add(new DetectLineSnapshot { Id = line.Id, Time = line.Time, DetectName = line.DetectName, StartVisualIndex = line.StartVisualIndex, EndVisualIndex = line.EndVisualIndex, StartPrice = line.StartPrice, EndPrice = line.EndPrice, StartTimeMs = line.StartTimeMs, EndTimeMs = line.EndTimeMs, MeasureDropHeight = line.MeasureDropHeight });
            snapshot.VisualStart = snapshot.Ticks.Count > 0 ? snapshot.Ticks[0].VisualIndex : record.EntryVisualIndex;
            snapshot.VisualEnd = snapshot.Ticks.Count > 0 ? snapshot.Ticks[snapshot.Ticks.Count - 1].VisualIndex : record.ExitVisualIndex;
            CopyBookLevels(cache.Bids, snapshot.Bids);
            CopyBookLevels(cache.Asks, snapshot.Asks);
            return snapshot;
        }

        /// <summary>
        /// Builds a distinct replay symbol by appending " REPLAY #" and the id; for example, XYZ
        /// and 7 give "XYZ REPLAY #7". For a scoped paper key, the suffix goes onto the inner
        /// symbol and the key is re-encoded with the same venue and market type.
        /// </summary>
        private static string TradeReplaySymbol(string symbol, int id)
        {
            if (!PaperInstrumentIdentity.IsScoped(symbol))
                return symbol + " REPLAY #" + id.ToString(CultureInfo.InvariantCulture);
            var instrument = PaperInstrumentIdentity.Decode(symbol);
            return PaperInstrumentIdentity.Key(new InstrumentKey(
                instrument.Venue,instrument.MarketType,
                instrument.Symbol+" REPLAY #"+id.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Closes a tab; returns false for an out-of-range index. The cache is kept while its data
        /// is still required and otherwise parked in recentlyClosed. The selection moves to a
        /// neighbouring tab, and for the active tab the feed is restarted there.
        /// </summary>
        public bool RemoveSymbol(int index)
        {
            if (Tabs.Count == 0 || index < 0 || index >= Tabs.Count)
                return false;

            bool removedActive = index == SelectedSymbolIndex;
            // Read before SaveActiveCache, for the same reason as in SelectSymbol.
            bool previousExternalFeed = UseExternalFeed;
            SaveActiveCache();
            var removedInstrument = Tabs[index].Instrument;
            // Asked before the tab is removed.
            bool required = IsMarketDataRequired(removedInstrument);
            Tabs.RemoveAt(index);
            // A required cache stays in symbolCaches but gets a new lifetime id, so holders of the
            // old id see it as detached.
            if(required && symbolCaches.TryGetValue(removedInstrument,out var detachedCache))
                detachedCache.ChartLifetimeId=++nextChartLifetimeId;
            // A cache that is no longer required is parked with its close time so GetOrCreateCache
            // can restore it.
            if (!required && symbolCaches.TryGetValue(removedInstrument, out var removedCache))
            {
                recentlyClosed[removedInstrument] = removedCache;
                recentlyClosedAt[removedInstrument] = Time.unscaledTime;
                // Keeps at most two parked caches by repeatedly dropping the one closed earliest.
                // The default key serves as the no-candidate marker, so the first entry always
                // replaces it.
                while(recentlyClosed.Count>2){var stale=default(InstrumentKey);foreach(var item in recentlyClosedAt)if(!stale.IsValid || item.Value<recentlyClosedAt[stale])stale=item.Key;recentlyClosed.Remove(stale);recentlyClosedAt.Remove(stale);}
            }
            // The parallel lists shrink at the same index as Tabs.
            symbolPrices.RemoveAt(index);
            symbolVolatility.RemoveAt(index);
            // Parked or not, a cache that is no longer required leaves the open set.
            if (!required)
                symbolCaches.Remove(removedInstrument);

            // With no tabs left, an empty-symbol cache becomes active and the legacy feed ends.
            if (Tabs.Count == 0)
            {
                SelectedSymbolIndex = 0;
                activeCache = GetOrCreateCache(string.Empty);
                BindCache(activeCache);
                EndExternalFeed();
                return true;
            }

            // Removing a tab before the selection shifts the selection down by one, so it stays on
            // the same instrument. Example: tabs A, B, C with C selected at index 2; removing A
            // selects index 1, still C.
            SelectedSymbolIndex = Mathf.Clamp(index < SelectedSymbolIndex ? SelectedSymbolIndex - 1 : SelectedSymbolIndex, 0, Tabs.Count - 1);
            // Only removing the active tab switches the cache and restarts the feed.
            if (removedActive)
            {
                startPrice = symbolPrices[SelectedSymbolIndex];
                volatility = symbolVolatility[SelectedSymbolIndex];
                activeCache = HasActiveSymbol ? GetOrCreateCache(CurrentInstrument) : GetOrCreateCache(string.Empty);
                BindCache(activeCache);
                if(IsLegacyBybitChart)
                {
                    if (previousExternalFeed)
                        BeginExternalFeed("BYBIT");
                    else
                        ResetMarket();
                }
            }
            return true;
        }

        /// <summary>
        /// Clears the active instrument's history and returns it to non-external mode with no
        /// price, range, cursor or visual timebase. It then marks the cache as holding no external
        /// data.
        /// </summary>
        public void ResetMarket()
        {
            UseExternalFeed = false;
            ExternalFeedName = string.Empty;
            Ticks.Clear();
            activeCache?.RenderTrades.Clear();
            QuoteTicks.Clear();
            activeCache?.QuoteVisuals.Clear();
            TradeMarkers.Clear();
            Candles.Clear();
            TwoSecondAggregates.Clear();
            Liquidations.Clear();
            activeCache?.LiquidationVisuals.Clear();
            DetectLines.Clear();
            LastPrice = startPrice;
            SessionHigh = startPrice;
            SessionLow = startPrice;
            TotalTicksGenerated = 0L;
            trend = 0f;
            fractionalTicks = 0f;
            externalTickProgress = 0f;
            ExternalVisualCursor = 0f;
            VisualAnchorMs = 0L;
            VisualAnchorCursor = 0f;
            HasVisualTimebase = false;
            activeAggregateValid = false;
            LastPrice = 0f;
            LastTradablePrice = 0f;
            LastTradablePriceTimeMs = 0L;
            lastTradablePriceRealtime = -999f;
            SessionHigh = 0f;
            SessionLow = 0f;
            ClearBook();
            // MarkActiveCache also saves the cleared state into the cache.
            MarkActiveCache(false);
        }

        /// <summary>
        /// Grows the active per-tick stores to at least the requested capacity (minimum 1), copying
        /// their contents. A capacity already large enough returns at once, so this never shrinks
        /// anything. Candle, aggregate and liquidation buffers keep their size.
        /// </summary>
        public void EnsureTickCapacity(int capacity)
        {
            int requested = Mathf.Max(1, capacity);
            if (Ticks != null && Ticks.Capacity >= requested)
                return;

            var nextTicks = new RingBuffer<MarketTick>(requested);
            var nextRenderTrades = new MarketRenderTradeStore(requested);
            var nextQuotes = new RingBuffer<QuoteTick>(requested);
            var nextQuoteVisuals = new MarketVisualStore<QuoteTick>(requested, item => item.VisualIndex);
            var nextMarkers = new RingBuffer<MarketTradeMarker>(requested);
            if (activeCache != null)
                for (int i = 0; i < activeCache.RenderTrades.Count; i++)
                    nextRenderTrades.Add(activeCache.RenderTrades[i]);
            if (Ticks != null)
                for (int i = 0; i < Ticks.Count; i++)
                {
                    nextTicks.Add(Ticks[i]);
                    nextRenderTrades.Add(Ticks[i]);
                }
            if (QuoteTicks != null)
                for (int i = 0; i < QuoteTicks.Count; i++)
                {
                    nextQuotes.Add(QuoteTicks[i]);
                    nextQuoteVisuals.Add(QuoteTicks[i]);
                }
            if (TradeMarkers != null)
                for (int i = 0; i < TradeMarkers.Count; i++)
                    nextMarkers.Add(TradeMarkers[i]);

            // maxTicks rises too, so caches created later start at the new capacity.
            maxTicks = requested;
            Ticks = nextTicks;
            QuoteTicks = nextQuotes;
            TradeMarkers = nextMarkers;
            // The new buffers are attached to both the public properties and the active cache,
            // keeping the mirror consistent.
            if (activeCache != null)
            {
                activeCache.Ticks = nextTicks;
                activeCache.RenderTrades = nextRenderTrades;
                activeCache.QuoteTicks = nextQuotes;
                activeCache.QuoteVisuals = nextQuoteVisuals;
                activeCache.TradeMarkers = nextMarkers;
            }
        }

        /// <summary>
        /// Switches the active cache into external mode under feedName. Offline training accepts
        /// only TRAINER, and a non-legacy chart accepts only its own venue's exchange name.
        /// </summary>
        public void BeginExternalFeed(string feedName)
        {
            if(IsOfflineTraining && feedName!="TRAINER")return;
            if(!IsLegacyBybitChart && feedName!=CurrentInstrument.Venue.Exchange &&
               !(IsOfflineTraining && feedName=="TRAINER"))return;
            // A cache that already holds external data keeps it, so reselecting a tab resumes
            // rather than wipes. Only a cache without data gets a new session and a full clear.
            bool alreadyHadExternalData = activeCache != null && activeCache.HasExternalData;
            UseExternalFeed = true;
            ExternalFeedName = feedName;
            // The epoch advances on every accepted call, even when nothing is cleared.
            ExternalDataEpoch++;
            if (!alreadyHadExternalData)
            {
                // The new session id makes scopes and books from before the restart stale.
                AdvanceChartSession(activeCache);
                Ticks.Clear();
                activeCache?.RenderTrades.Clear();
                QuoteTicks.Clear();
                activeCache?.QuoteVisuals.Clear();
                TradeMarkers.Clear();
                activeCache?.TradeKeyOrder.Clear();
                activeCache?.TradeKeys.Clear();
                activeCache?.TradeEvents.Clear();
                Candles.Clear();
                TwoSecondAggregates.Clear();
                Liquidations.Clear();
                activeCache?.LiquidationVisuals.Clear();
                DetectLines.Clear();
                TotalTicksGenerated = 0L;
                LastPrice = 0f;
                LastTradablePrice = 0f;
                LastTradablePriceTimeMs = 0L;
                lastTradablePriceRealtime = -999f;
                SessionHigh = 0f;
                SessionLow = 0f;
                trend = 0f;
                fractionalTicks = 0f;
                externalTickProgress = 0f;
                ExternalVisualCursor = 0f;
                activeAggregateValid = false;
                ClearBook();
            }
            // Marks the cache as holding external data and saves the mirrored state into it.
            MarkActiveCache(true);
        }

        /// <summary>
        /// Wipes one symbol's external history and visual timebase and starts a new session,
        /// whether or not the symbol is active. Detect lines and book levels are not touched.
        /// </summary>
        public void ClearExternalHistoryForSymbol(string symbol)
        {
            var cache = GetOrCreateCache(symbol);
            AdvanceChartSession(cache);
            cache.Ticks.Clear();
            cache.RenderTrades.Clear();
            cache.QuoteTicks.Clear();
            cache.QuoteVisuals.Clear();
            cache.TradeMarkers.Clear();
            cache.TradeKeyOrder.Clear();
            cache.TradeKeys.Clear();
            cache.TradeEvents.Clear();
            cache.Candles.Clear();
            cache.TwoSecondAggregates.Clear();
            cache.Liquidations.Clear();
            cache.LiquidationVisuals.Clear();
            cache.TotalTicksGenerated = 0L;
            cache.LastPrice = 0f;
            cache.LastTradablePrice = 0f;
            cache.LastTradablePriceTimeMs = 0L;
            cache.LastHistoricalDisplayTimeMs = 0L;
            cache.LastTradablePriceRealtime = -999f;
            cache.SessionHigh = 0f;
            cache.SessionLow = 0f;
            cache.ExternalVisualCursor = 0f;
            cache.VisualAnchorMs = 0L;
            cache.VisualAnchorCursor = 0f;
            cache.HasVisualTimebase = false;
            cache.ExternalTickProgress = 0f;
            cache.ActiveAggregateValid = false;
            cache.HasExternalData = false;
            if (cache == activeCache)
                SyncActiveCacheScalars(cache);
            // The epoch tells readers that the external data changed.
            ExternalDataEpoch++;
        }

        /// <summary>
        /// Ends the legacy external feed for the active tab; on non-legacy charts it does nothing.
        /// </summary>
        public void EndExternalFeed()
        {
            if(!IsLegacyBybitChart)return;
            SaveActiveCache();
            // A new session id makes the ended feed's scopes and books stale.
            AdvanceChartSession(activeCache);
            UseExternalFeed = false;
            ExternalFeedName = string.Empty;
            Ticks.Clear();
            activeCache?.RenderTrades.Clear();
            QuoteTicks.Clear();
            activeCache?.QuoteVisuals.Clear();
            TradeMarkers.Clear();
            activeCache?.TradeKeyOrder.Clear();
            activeCache?.TradeKeys.Clear();
            activeCache?.TradeEvents.Clear();
            Candles.Clear();
            TwoSecondAggregates.Clear();
            Liquidations.Clear();
            activeCache?.LiquidationVisuals.Clear();
            DetectLines.Clear();
            TotalTicksGenerated = 0L;
            LastPrice = 0f;
            SessionHigh = 0f;
            SessionLow = 0f;
            fractionalTicks = 0f;
            externalTickProgress = 0f;
            ExternalVisualCursor = 0f;
            activeAggregateValid = false;
            ClearBook();
            MarkActiveCache(false);
        }

        /// <summary>
        /// True only for a cache flagged as holding external data that still has ticks or candles.
        /// </summary>
        public bool HasCachedExternalData(string symbol)
        {
            var normalized = NormalizeSymbol(symbol);
            return symbolCaches.TryGetValue(
                ResolvePaperSymbol(normalized), out var cache) &&
                cache.HasExternalData &&
                (cache.Ticks.Count > 0 || cache.Candles.Count > 0);
        }

        /// <summary>
        /// Returns 0 when the symbol has no open cache; unlike GetChartSessionId, it does not
        /// create one.
        /// </summary>
        public long GetChartLifetimeId(string symbol)
        {
            return symbolCaches.TryGetValue(
                ResolvePaperSymbol(NormalizeSymbol(symbol)), out var cache)
                ? cache.ChartLifetimeId
                : 0L;
        }

        /// <summary>
        /// Creates the cache when missing, so it never returns 0 for a symbol that resolves.
        /// </summary>
        public int GetChartSessionId(string symbol)
        {
            var cache = GetOrCreateCache(symbol);
            return cache != null ? cache.ChartSessionId : 0;
        }

        /// <summary>
        /// Returns the symbol's tradable price with its exchange time and age, and creates a cache
        /// for an unknown symbol. During a training session, the training clock serves as now and
        /// the real-time component is 0, so age follows the training clock only.
        /// </summary>
        public bool TryGetTradableMarkPriceForSymbol(string symbol, out float price, out long timeMs, out float ageSeconds)
        {
            price = 0f;
            timeMs = 0L;
            ageSeconds = float.PositiveInfinity;
            var cache = GetOrCreateCache(symbol);
            if (cache == null || cache.LastTradablePrice <= 0f)
                return false;

            price = cache.LastTradablePrice;
            timeMs = cache.LastTradablePriceTimeMs;
            long nowMs = TrainingSession.Enabled ? TrainingSession.ClockMs : ExchangeClock.UtcNowMs;
            float elapsedSinceApply = TrainingSession.Enabled
                ? 0f
                : Time.unscaledTime - cache.LastTradablePriceRealtime;
            ageSeconds = TradablePriceAgeSeconds(timeMs,nowMs,elapsedSinceApply);
            return true;
        }

        /// <summary>
        /// Age is the larger of the exchange-time lag and the real time since the price was
        /// applied. Example: a trade at 1,000 ms, now at 4,000 ms and 1.2 s since apply give 3 s. A
        /// non-positive time, or one more than 5,000 ms ahead of now, counts as infinitely old.
        /// </summary>
        public static float TradablePriceAgeSeconds(long exchangeTimeMs, long nowMs, float elapsedSinceApply)
        {
            if (exchangeTimeMs <= 0L || exchangeTimeMs > nowMs + 5000L)
                return float.PositiveInfinity;
            return Mathf.Max(Mathf.Max(0f, elapsedSinceApply),
                (nowMs - exchangeTimeMs) / 1000f);
        }

        /// <summary>
        /// Counts deduplicated raw trade events; creates a cache for an unknown symbol.
        /// </summary>
        public int GetRawTradeEventCount(string symbol)
        {
            var cache = GetOrCreateCache(symbol);
            return cache != null && cache.TradeEvents != null ? cache.TradeEvents.Count : 0;
        }

        public int GetRenderTradeCount(string symbol)
        {
            var cache = GetOrCreateCache(symbol);
            return cache != null && cache.RenderTrades != null ? cache.RenderTrades.Count : 0;
        }

        /// <summary>
        /// String form of the retained-count query; it does not create a cache.
        /// </summary>
        public int GetCapacityRetainedTradeCount(string symbol) {
            string normalized=NormalizeSymbol(symbol);
            int activeCount=symbolCaches.TryGetValue(ResolvePaperSymbol(normalized),out var cache)?cache.RenderTrades.Count:0;
            int closedCount=recentlyClosed.TryGetValue(ResolvePaperSymbol(normalized),out var closedCache)?closedCache.RenderTrades.Count:0;
            return Math.Max(activeCount,closedCount);
        }

        /// <summary>
        /// Counts render trades by exchange time only. Returns 0 for an empty symbol, a
        /// non-positive start, an end before the start, or no open cache.
        /// </summary>
        public int CountRenderTradesInTimeRange(string symbol, long startMs, long endMs)
        {
            string normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized) || startMs <= 0 || endMs < startMs
                || !symbolCaches.TryGetValue(
                    ResolvePaperSymbol(normalized), out var cache)
                || cache.RenderTrades == null)
                return 0;
            return cache.RenderTrades.CountByTimeRange(startMs, endMs);
        }

        /// <summary>
        /// Counts render trades whose time and chart position both fall in range. The position
        /// range comes from mapping the two times, padded by visualPaddingSeconds worth of
        /// positions (at least 1). Example: 48 per second and 1.5 s pad by 72 positions. Without a
        /// timebase it falls back to counting by time only.
        /// </summary>
        public int CountRenderTradesInMappedTimeRange(string symbol, long startMs, long endMs, float visualTicksPerSecond, float visualPaddingSeconds = 1.5f)
        {
            string normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized) || startMs <= 0 || endMs < startMs
                || !symbolCaches.TryGetValue(
                    ResolvePaperSymbol(normalized), out var cache)
                || cache.RenderTrades == null)
                return 0;
            if (!TryGetVisualIndexForSymbolTime(normalized, startMs, out float startVisual)
                || !TryGetVisualIndexForSymbolTime(normalized, endMs, out float endVisual))
                return cache.RenderTrades.CountByTimeRange(startMs, endMs);
            // Mapped ends are swapped when out of order, so the padded range is never inverted.
            if (endVisual < startVisual)
            {
                float swap = startVisual;
                startVisual = endVisual;
                endVisual = swap;
            }
            float padding = Mathf.Max(1f, Mathf.Max(1f, visualTicksPerSecond) * Mathf.Max(0f, visualPaddingSeconds));
            return cache.RenderTrades.CountByTimeAndVisualRange(
                startMs,
                endMs,
                startVisual - padding,
                endVisual + padding);
        }

        /// <summary>
        /// Gap statistics over render trades between two exchange times. Unlike the counting
        /// methods, an end equal to the start is refused. Without a timebase, the whole store is
        /// snapshotted and FromSnapshot receives the time limits.
        /// </summary>
        public MarketGapIntervalStatistics MeasureRenderGapStatisticsInMappedTimeRange(
            string symbol,
            long startMs,
            long endMs,
            float visualTicksPerSecond,
            float visualPaddingSeconds = 1.5f,
            long minFloorMs = 500L)
        {
            string normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized) || startMs <= 0 || endMs <= startMs
                || !symbolCaches.TryGetValue(
                    ResolvePaperSymbol(normalized), out var cache)
                || cache.RenderTrades == null)
                return default(MarketGapIntervalStatistics);
            if (!TryGetVisualIndexForSymbolTime(normalized, startMs, out float startVisual)
                || !TryGetVisualIndexForSymbolTime(normalized, endMs, out float endVisual))
                return MarketGapIntervalStatistics.FromSnapshot(
                    cache.RenderTrades.BuildSnapshot(
                        float.MinValue,
                        float.MaxValue,
                        0L,
                        cache.ChartSessionId),
                    startMs,
                    endMs,
                    minFloorMs);
            if (endVisual < startVisual)
            {
                float swap = startVisual;
                startVisual = endVisual;
                endVisual = swap;
            }
            float padding = Mathf.Max(
                1f,
                Mathf.Max(1f, visualTicksPerSecond) * Mathf.Max(0f, visualPaddingSeconds));
            return MarketGapIntervalStatistics.FromSnapshot(
                cache.RenderTrades.BuildSnapshot(
                    startVisual - padding,
                    endVisual + padding,
                    0L,
                    cache.ChartSessionId),
                startMs,
                endMs,
                minFloorMs);
        }

        /// <summary>
        /// Builds a render snapshot by index. On an external feed the render store answers.
        /// Otherwise the indices are clamped into the tick buffer and the ticks copied, and an
        /// empty or inverted range yields an empty snapshot whose end index is -1.
        /// </summary>
        public MarketTickRenderSnapshot BuildActiveTickRenderSnapshot(int startIndex, int endIndex, long absoluteBaseIndex)
        {
            if (UseExternalFeed && activeCache != null && activeCache.RenderTrades != null)
                return activeCache.RenderTrades.BuildSnapshotByIndex(
                    startIndex,
                    endIndex,
                    absoluteBaseIndex,
                    activeCache.ChartSessionId);
            if (activeCache == null || activeCache.Ticks == null || activeCache.Ticks.Count == 0 || endIndex < startIndex)
                return MarketTickRenderSnapshot.FromOwnedArray(Array.Empty<MarketTick>(), 0, -1, absoluteBaseIndex, activeCache != null ? activeCache.ChartSessionId : 0);

            // Both ends are clamped into 0..Count-1 before copying.
            int clampedStart = Mathf.Clamp(startIndex, 0, activeCache.Ticks.Count - 1);
            int clampedEnd = Mathf.Clamp(endIndex, 0, activeCache.Ticks.Count - 1);
            if (clampedEnd < clampedStart)
                return MarketTickRenderSnapshot.FromOwnedArray(Array.Empty<MarketTick>(), 0, -1, absoluteBaseIndex, activeCache.ChartSessionId);

            var items = new MarketTick[clampedEnd - clampedStart + 1];
            for (int i = clampedStart; i <= clampedEnd; i++)
                items[i - clampedStart] = activeCache.Ticks[i];
            return MarketTickRenderSnapshot.FromOwnedArray(items, clampedStart, clampedEnd, absoluteBaseIndex, activeCache.ChartSessionId);
        }

        /// <summary>
        /// Position-range form. On an external feed the render store searches by position;
        /// otherwise positions become tick indices by subtracting absoluteBaseIndex.
        /// </summary>
        public MarketTickRenderSnapshot BuildActiveTickRenderSnapshot(float visualStart, float visualEnd, long absoluteBaseIndex)
        {
            if (UseExternalFeed && activeCache != null && activeCache.RenderTrades != null)
                return activeCache.RenderTrades.BuildSnapshot(
                    visualStart,
                    visualEnd,
                    absoluteBaseIndex,
                    activeCache.ChartSessionId);
            if (activeCache == null || activeCache.Ticks == null || activeCache.Ticks.Count == 0 || visualEnd < visualStart)
                return MarketTickRenderSnapshot.FromOwnedArray(Array.Empty<MarketTick>(), 0, -1, absoluteBaseIndex, activeCache != null ? activeCache.ChartSessionId : 0);

            // Start is floored and end ceiled, so partially covered ticks are included. Example:
            // base 1,000 and range 1,010.4 to 1,020.2 give indices 10 to 21, and 21 is then capped
            // at the last tick.
            int startIndex = Mathf.Max(0, Mathf.FloorToInt(visualStart - absoluteBaseIndex));
            int endIndex = Mathf.Min(activeCache.Ticks.Count - 1, Mathf.CeilToInt(visualEnd - absoluteBaseIndex));
            return BuildActiveTickRenderSnapshot(startIndex, endIndex, absoluteBaseIndex);
        }

        /// <summary>
        /// Snapshot of any symbol's render store with base index 0; empty when the symbol has no
        /// open cache.
        /// </summary>
        public MarketTickRenderSnapshot BuildTickRenderSnapshotForSymbol(string symbol, float visualStart, float visualEnd)
        {
            string normalized = NormalizeSymbol(symbol);
            if (!symbolCaches.TryGetValue(
                    ResolvePaperSymbol(normalized), out var cache) ||
                cache.RenderTrades == null)
                return MarketTickRenderSnapshot.FromOwnedArray(Array.Empty<MarketTick>(), 0, -1, 0L, 0);
            return cache.RenderTrades.BuildSnapshot(visualStart, visualEnd, 0L, cache.ChartSessionId);
        }

        /// <summary>
        /// Exchange time of the oldest retained render trade, or 0 when there is none.
        /// </summary>
        public long ManualDumpHistoryStart(string symbol)
        {
            if (!symbolCaches.TryGetValue(
                    ResolvePaperSymbol(NormalizeSymbol(symbol)), out var cache) ||
                cache.RenderTrades == null || cache.RenderTrades.Count == 0)
                return 0L;
            return cache.RenderTrades[0].TimeMs;
        }

        /// <summary>
        /// Finds the lowest positive, finite price between two exchange times. The times are mapped
        /// to positions and widened by one position on each side to find candidate indices. Each
        /// tick is then checked against the exact millisecond range. Returns false when mapping
        /// fails or no tick qualifies.
        /// </summary>
        public bool TryManualDumpLow(string symbol,long fromMs,long toMs,out float low,out long lowTime)
        {
            low=0f;lowTime=0L;
            if (!symbolCaches.TryGetValue(
                    ResolvePaperSymbol(NormalizeSymbol(symbol)), out var cache) ||
                cache.RenderTrades == null ||
                !TryGetVisualIndexForSymbolTime(symbol,fromMs,out float fromVisual) ||
                !TryGetVisualIndexForSymbolTime(symbol,toMs,out float toVisual))
                return false;
            var store=cache.RenderTrades;
            int first=store.FindFirstIndexAtOrAfter(fromVisual-1f);
            int last=store.FindLastIndexAtOrBefore(toVisual+1f);
            for(int i=first;i<=last;++i){
                MarketTick tick=store[i];
                if(tick.TimeMs<fromMs || tick.TimeMs>toMs || !float.IsFinite(tick.Price) || tick.Price<=0f)continue;
                // lowTime 0 marks "no candidate yet", so the first qualifying tick is taken
                // unconditionally; ties keep the earlier tick.
                if(lowTime==0L || tick.Price<low){low=tick.Price;lowTime=tick.TimeMs;}
            }
            return lowTime!=0L;
        }

        /// <summary>
        /// The string overload resolves the symbol and defers to the instrument form.
        /// </summary>
        public MarketTickRenderSnapshot BuildDumpDepthSnapshot(string symbol,float visualStart,float visualEnd,out bool truncated){return BuildDumpDepthSnapshot(ResolvePaperSymbol(NormalizeSymbol(symbol)),visualStart,visualEnd,out truncated);}
        /// <summary>
        /// Snapshot of render trades in a position range for dump-depth analysis. More than 12,000
        /// trades sets truncated and returns an empty default snapshot instead of a partial one.
        /// </summary>
        public MarketTickRenderSnapshot BuildDumpDepthSnapshot(InstrumentKey instrument,float visualStart,float visualEnd,out bool truncated)
        {
            truncated=false;
            if (!symbolCaches.TryGetValue(instrument, out var cache)
                || cache.RenderTrades == null)
                return default(MarketTickRenderSnapshot);
            int first=cache.RenderTrades.FindFirstIndexAtOrAfter(visualStart);
            int last=cache.RenderTrades.FindLastIndexAtOrBefore(visualEnd);
            if(last<first)return default(MarketTickRenderSnapshot);
            truncated=last-first+1>12000;
            return truncated?default(MarketTickRenderSnapshot):cache.RenderTrades.BuildSnapshotByIndex(first,last,0L,cache.ChartSessionId);
        }

        /// <summary>
        /// Returns the newest maxTrades render trades as apply commands for bootstrapping. Example:
        /// with 1,000 trades and maxTrades 200, indices 800 to 999 are taken.
        /// </summary>
        public MarketTradeApplyCommand[] BuildCanonicalBootstrapTailForSymbol(string symbol, int maxTrades)
        {
            string normalized = NormalizeSymbol(symbol);
            if (maxTrades <= 0 || !symbolCaches.TryGetValue(
                    ResolvePaperSymbol(normalized), out var cache)
                || cache.RenderTrades == null || cache.RenderTrades.Count <= 0)
                return Array.Empty<MarketTradeApplyCommand>();
            int take = Mathf.Min(maxTrades, cache.RenderTrades.Count);
            int start = cache.RenderTrades.Count - take;
            var snapshot = cache.RenderTrades.BuildSnapshotByIndex(start, cache.RenderTrades.Count - 1, 0L, cache.ChartSessionId);
            return CanonicalBootstrapSnapshotBuilder.Build(normalized, snapshot, maxTrades);
        }

        /// <summary>
        /// Looks up each canonical entry in the render store and returns the matches in the order
        /// given.
        /// </summary>
        public MarketTickRenderSnapshot BuildMatchingTickRenderSnapshotForSymbol(string symbol, ChartProjectionSnapshot canonical)
        {
            string normalized = NormalizeSymbol(symbol);
            symbolCaches.TryGetValue(
                ResolvePaperSymbol(normalized), out var cache);
            if (canonical == null || canonical.Count == 0 || cache == null || cache.RenderTrades == null)
                return MarketTickRenderSnapshot.FromOwnedArray(Array.Empty<MarketTick>(), 0, -1, 0L, cache != null ? cache.ChartSessionId : 0);
            var items = new MarketTick[canonical.Count];
            int count = 0;
            for (int i = 0; i < canonical.Count; i++)
                if (cache.RenderTrades.TryGetCanonical(canonical[i], out items[count])) count++;
            if (count == 0) return MarketTickRenderSnapshot.FromOwnedArray(Array.Empty<MarketTick>(), 0, -1, 0L, cache.ChartSessionId);
            if (count != items.Length) Array.Resize(ref items, count);
            return MarketTickRenderSnapshot.FromOwnedArray(items, 0, count - 1, 0L, cache.ChartSessionId);
        }

        /// <summary>
        /// Tab membership by resolved instrument.
        /// </summary>
        public bool HasSymbol(string symbol)
        {
            string normalized = NormalizeSymbol(symbol);
            for (int i = 0; i < Tabs.Count; i++)
                if (Tabs[i].Instrument.Equals(
                        ResolvePaperSymbol(normalized)))
                    return true;
            return false;
        }

        /// <summary>
        /// Quote and liquidation snapshots read the active cache's visual stores, returning empty
        /// arrays when there is no store.
        /// </summary>
        public QuoteTick[] BuildActiveQuoteTickSnapshot(float visualStart, float visualEnd)
        {
            if (activeCache == null || activeCache.QuoteVisuals == null)
                return Array.Empty<QuoteTick>();
            return activeCache.QuoteVisuals.BuildSnapshot(visualStart, visualEnd);
        }

        public LiquidationMark[] BuildActiveLiquidationSnapshot(float visualStart, float visualEnd)
        {
            if (activeCache == null || activeCache.LiquidationVisuals == null)
                return Array.Empty<LiquidationMark>();
            return activeCache.LiquidationVisuals.BuildSnapshot(visualStart, visualEnd);
        }

        /// <summary>
        /// Without a store, these return 0 and -1, so a caller's loop from first to last runs zero
        /// times.
        /// </summary>
        public int FindFirstActiveRenderTradeIndexAtOrAfter(float visualIndex)
        {
            return activeCache == null || activeCache.RenderTrades == null
                ? 0 : activeCache.RenderTrades.FindFirstIndexAtOrAfter(visualIndex);
        }

        public int FindLastActiveRenderTradeIndexAtOrBefore(float visualIndex)
        {
            return activeCache == null || activeCache.RenderTrades == null
                ? -1 : activeCache.RenderTrades.FindLastIndexAtOrBefore(visualIndex);
        }

        /// <summary>
        /// Out-of-range indexes read as position 0.
        /// </summary>
        public float GetActiveRenderTradeVisualIndex(int index)
        {
            return activeCache == null || activeCache.RenderTrades == null || index < 0 || index >= activeCache.RenderTrades.Count
                ? 0f : activeCache.RenderTrades[index].VisualIndex;
        }

        /// <summary>
        /// Builds a one-line proof of the symbol's pipeline counts and returns whether its trade
        /// events are monotonic by time. proof is always filled. Creates a cache for an unknown
        /// symbol.
        /// </summary>
        public bool TryBuildChartPipelineProof(string symbol, out string proof)
        {
            var cache = GetOrCreateCache(symbol);
            if (cache == null || cache.TradeEvents == null)
            {
                proof = "missing_cache";
                return false;
            }

            bool monotonic = cache.TradeEvents.IsMonotonicByTimeMs();
            proof = "symbol=" + NormalizeSymbol(symbol)
                + " session=" + cache.ChartSessionId.ToString(CultureInfo.InvariantCulture)
                + " ticks=" + cache.Ticks.Count.ToString(CultureInfo.InvariantCulture)
                + " renderTicks=" + (cache.RenderTrades != null ? cache.RenderTrades.Count.ToString(CultureInfo.InvariantCulture) : "0")
                + " renderDuplicates=" + (cache.RenderTrades != null ? cache.RenderTrades.DuplicateCount.ToString(CultureInfo.InvariantCulture) : "0")
                + " " + cache.TradeEvents.BuildProofSummary();
            return monotonic;
        }

        /// <summary>
        /// Describes the symbol's chart session, opened with its id and timebase (default timebase
        /// when none). The session is closed when neither a feed nor data exists. Once render
        /// trades exist, it is marked live at the last apply time, or at the last tradable time
        /// when no apply was recorded.
        /// </summary>
        public bool TryGetChartSessionSnapshot(string symbol, out ChartSession session)
        {
            session = default(ChartSession);
            string normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized)
                || !symbolCaches.TryGetValue(
                    ResolvePaperSymbol(normalized), out var cache))
                return false;

            MarketVisualTimebase timebase = cache.HasVisualTimebase
                ? new MarketVisualTimebase(cache.VisualAnchorMs, cache.VisualAnchorCursor)
                : default(MarketVisualTimebase);
            session = ChartSession.Open(
                cache.Symbol,
                cache.ChartSessionId,
                0L,
                timebase);
            if (!cache.UseExternalFeed && !cache.HasExternalData)
            {
                session = session.Close();
            }
            else if (cache.RenderTrades != null && cache.RenderTrades.Count > 0)
            {
                long liveNow = cache.LastApplyTimeMs > 0L
                    ? cache.LastApplyTimeMs
                    : cache.LastTradablePriceTimeMs;
                session = session.MarkLive(liveNow);
            }
            return true;
        }

        /// <summary>
        /// Event and render counters for diagnostics; render fields stay 0 without a render store.
        /// Creates a cache for an unknown symbol.
        /// </summary>
        public bool TryGetChartPipelineCounters(string symbol, out int events, out int eventDuplicates, out int eventRejected, out int renderTrades, out int renderDuplicates)
        {
            events = eventDuplicates = eventRejected = renderTrades = renderDuplicates = 0;
            var cache = GetOrCreateCache(symbol);
            if (cache == null || cache.TradeEvents == null)
                return false;
            events = cache.TradeEvents.Count;
            eventDuplicates = cache.TradeEvents.DuplicateCount;
            eventRejected = cache.TradeEvents.RejectedCount;
            if (cache.RenderTrades != null)
            {
                renderTrades = cache.RenderTrades.Count;
                renderDuplicates = cache.RenderTrades.DuplicateCount;
            }
            return true;
        }

        /// <summary>
        /// True when TradeEvents.Contains finds an equal event for a probe built with source
        /// "probe"; inputs without a symbol, time, price or size return false.
        /// </summary>
        public bool HasExternalTradeForSymbol(string symbol, long timeMs, float price, float size, bool isBuy, string tradeId)
        {
            string normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrWhiteSpace(normalized) || timeMs <= 0 || price <= 0f || size <= 0f
                || !symbolCaches.TryGetValue(
                    ResolvePaperSymbol(normalized), out var cache)
                || cache.TradeEvents == null)
                return false;
            return cache.TradeEvents.Contains(new MarketTradeEvent(normalized, timeMs, price, size, isBuy, tradeId, "probe"));
        }

        /// <summary>
        /// Checks the render store for a matching visible trade within visualTolerance positions.
        /// Size is floored at 1e-06, as it is on insert.
        /// </summary>
        public bool HasVisibleRenderTradeForSymbol(string symbol, long timeMs, float price, float size, bool isBuy, float visualIndex, string tradeId, float visualTolerance = 0.001f)
        {
            string normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrWhiteSpace(normalized) || timeMs <= 0 || price <= 0f || size <= 0f
                || !symbolCaches.TryGetValue(
                    ResolvePaperSymbol(normalized), out var cache)
                || cache.RenderTrades == null)
                return false;
            return cache.RenderTrades.ContainsVisible(new MarketTick(0f, price, Mathf.Max(1e-06f, size), isBuy, visualIndex, false, tradeId, timeMs), visualTolerance);
        }

        /// <summary>
        /// Copies the cache's diagnostic fields. All outputs are zeroed first, so a false return
        /// leaves them empty.
        /// </summary>
        public bool TryGetChartPipelineDiagnostics(string symbol, out int chartSessionId, out int staleSessionRejects, out int invalidRejects, out int renderRejects, out string lastApplySource, out int lastApplySessionId, out long lastApplyTimeMs, out float lastApplyVisualIndex)
        {
            chartSessionId = 0;
            staleSessionRejects = 0;
            invalidRejects = 0;
            renderRejects = 0;
            lastApplySource = string.Empty;
            lastApplySessionId = 0;
            lastApplyTimeMs = 0L;
            lastApplyVisualIndex = 0f;

            var cache = GetOrCreateCache(symbol);
            if (cache == null)
                return false;
            chartSessionId = cache.ChartSessionId;
            staleSessionRejects = cache.StaleSessionRejectCount;
            invalidRejects = cache.InvalidTickRejectCount;
            renderRejects = cache.RenderRejectCount;
            lastApplySource = cache.LastApplySource;
            lastApplySessionId = cache.LastApplySessionId;
            lastApplyTimeMs = cache.LastApplyTimeMs;
            lastApplyVisualIndex = cache.LastApplyVisualIndex;
            return true;
        }

        /// <summary>
        /// False unless the cache exists, has a timebase and has a positive anchor time.
        /// </summary>
        public bool TryGetSymbolVisualTimebase(string symbol, out long anchorMs, out float anchorCursor)
        {
            anchorMs = 0L;
            anchorCursor = 0f;
            string normalized = NormalizeSymbol(symbol);
            if (!symbolCaches.TryGetValue(
                    ResolvePaperSymbol(normalized), out var cache)
                || !cache.HasVisualTimebase || cache.VisualAnchorMs <= 0)
                return false;

            anchorMs = cache.VisualAnchorMs;
            anchorCursor = cache.VisualAnchorCursor;
            return true;
        }

        /// <summary>
        /// Sets a symbol's visual anchor; a non-positive time is ignored. With overwrite false, an
        /// existing timebase is kept. With overwrite true, an existing timebase is still kept once
        /// the cache holds data, since positions already assigned were computed from it; that
        /// refusal is logged.
        /// </summary>
        public void SetSymbolVisualTimebase(string symbol, long anchorMs, float anchorCursor, bool overwrite = true)
        {
            if (anchorMs <= 0)
                return;

            var cache = GetOrCreateCache(symbol);
            if (cache == null || (!overwrite && cache.HasVisualTimebase))
                return;
            if(overwrite && cache.HasExternalData && cache.HasVisualTimebase)
            {
                ChartTelemetry.Log("visual_timebase_overwrite_blocked",cache.Symbol,
                    "currentAnchorMs="+cache.VisualAnchorMs+" requestedAnchorMs="+anchorMs+
                    " currentCursor="+cache.ExternalVisualCursor.ToString("0.###",CultureInfo.InvariantCulture)+
                    " session="+cache.ChartSessionId);
                return;
            }

            cache.VisualAnchorMs = anchorMs;
            cache.VisualAnchorCursor = anchorCursor;
            cache.HasVisualTimebase = true;
            SyncActiveCacheScalars(cache);
        }

        public bool TryGetVisualIndexForSymbolTime(string symbol, long timeMs, out float visualIndex)
        {
            return TryGetVisualIndexForSymbolTime(
                ResolvePaperSymbol(NormalizeSymbol(symbol)),timeMs,out visualIndex);
        }

        /// <summary>
        /// Maps exchange time to a chart position using the cache's anchor and the current ticks
        /// per second. Recently closed caches are consulted too, so a parked chart stays mappable.
        /// Example: anchor 10,000 ms at cursor 100 and 48 per second map 11,000 ms to 148.
        /// </summary>
        public bool TryGetVisualIndexForSymbolTime(InstrumentKey instrument, long timeMs, out float visualIndex)
        {
            visualIndex = 0f;
            if (!instrument.IsValid || timeMs <= 0 ||
                (!symbolCaches.TryGetValue(instrument, out var cache) &&
                    !recentlyClosed.TryGetValue(instrument, out cache)) ||
                !cache.HasVisualTimebase || cache.VisualAnchorMs <= 0)
                return false;

            visualIndex = cache.VisualAnchorCursor +
                ((timeMs - cache.VisualAnchorMs) / 1000f) *
                Mathf.Max(1f, externalVisualTicksPerSecond);
            return true;
        }

        /// <summary>
        /// Returns 0 when the symbol has no open cache.
        /// </summary>
        public float GetExternalVisualCursorForSymbol(string symbol)
        {
            string normalized = NormalizeSymbol(symbol);
            if (!symbolCaches.TryGetValue(
                    ResolvePaperSymbol(normalized), out var cache))
                return 0f;
            return cache.ExternalVisualCursor;
        }

        /// <summary>
        /// Puts a symbol's cache in external mode under feedName, or BYBIT when blank, without
        /// clearing anything or advancing the session. The public flags follow when the cache is
        /// active.
        /// </summary>
        public void EnsureExternalFeedForSymbol(string symbol, string feedName = "BYBIT")
        {
            var cache = GetOrCreateCache(symbol);
            if (cache == null)
                return;

            cache.UseExternalFeed = true;
            cache.ExternalFeedName = string.IsNullOrWhiteSpace(feedName) ? "BYBIT" : feedName;

            if (cache == activeCache)
            {
                UseExternalFeed = true;
                ExternalFeedName = cache.ExternalFeedName;
            }
        }

        /// <summary>
        /// Adds to whichever cache is active.
        /// </summary>
        public bool AddExternalTick(float price, float size, bool isBuy, float visualIndex, float time = -1f, bool isAggregated = false, long timeMs = 0L, string tradeId = "", int chartSessionId = 0, string applySource = "")
        {
            return AddExternalTickToCache(activeCache, price, size, isBuy, visualIndex, time, isAggregated, timeMs, tradeId, chartSessionId, applySource);
        }

        public bool AddExternalTickForSymbol(string symbol, float price, float size, bool isBuy, float visualIndex, float time = -1f, bool isAggregated = false, long timeMs = 0L, string tradeId = "", int chartSessionId = 0, string applySource = "")
        {
            var cache = GetOrCreateCache(symbol);
            return AddExternalTickToCache(cache, price, size, isBuy, visualIndex, time, isAggregated, timeMs, tradeId, chartSessionId, applySource);
        }

        /// <summary>
        /// Invalid commands are refused before any cache is created.
        /// </summary>
        public bool ApplyExternalTrade(MarketTradeApplyCommand command)
        {
            if (!command.IsValid)
                return false;
            return AddExternalTickForSymbol(
                command.Symbol,
                command.Price,
                command.Size,
                command.IsBuy,
                command.VisualIndex,
                command.DisplayTime,
                command.IsAggregated,
                command.TimeMs,
                command.TradeId,
                command.ChartSessionId,
                command.ApplySource);
        }

        /// <summary>
        /// Re-sorts a symbol's external ticks and rebuilds render trades, aggregates and price
        /// range from them. It runs at most once per 0.65 s of real time per cache and does nothing
        /// without an external feed or data. It cancels any pending history rebuild of the cache,
        /// because the buffers are about to change.
        /// </summary>
        public void SortAndRebuildExternalTicksForSymbol(string symbol)
        {
            var cache=GetOrCreateCache(symbol);
            if (cache==null || !cache.UseExternalFeed || (cache.Ticks.Count==0 && cache.RenderTrades.Count==0))
                return;

            float now=Time.unscaledTime;
            if (now-cache.LastFullSortTime<0.65f)
                return;
            CancelHistoryRebuild(cache);
            cache.LastFullSortTime=now;
            // BuildRebuildInput produces the list to sort from the render store and Ticks.
            var next=cache.RenderTrades.BuildRebuildInput(cache.Ticks);
            if (cache.HasVisualTimebase && cache.VisualAnchorMs>0)
            {
                // With a timebase, trades are ordered by exchange time, ties by trade id in
                // ordinal order so equal times sort the same way every time, and then
                // re-projected. Without a timebase they are ordered by their existing position.
                next.Sort((a,b)=>
                {
                    int byTime=a.TimeMs.CompareTo(b.TimeMs);
                    return byTime==0?string.CompareOrdinal(a.TradeId,b.TradeId):byTime;
                });
                // Each projected position is adjusted by MarketTimestampVisualSpread.Apply using
                // the index the spreader returns for that time and trade id. Trades are fed in
                // sorted order, so the indices follow that order.
                var spreader=new MarketTimestampVisualSpreadAllocator();
                var timebase=new MarketVisualTimebase(cache.VisualAnchorMs,cache.VisualAnchorCursor);
                for(int i=0;i<next.Count;i++)
                {
                    var tick=next[i];
                    // Ticks without an exchange time keep their old position.
                    if(tick.TimeMs>0)
                    {
                        float projected=timebase.ToVisualIndex(tick.TimeMs,externalVisualTicksPerSecond);
                        int groupIndex=spreader.GetIndex(tick.TimeMs,tick.TradeId);
                        projected=MarketTimestampVisualSpread.Apply(
                            projected,groupIndex,externalVisualTicksPerSecond);
                        next[i]=new MarketTick(tick.Time,tick.Price,tick.Size,tick.IsBuy,
                            projected,tick.IsAggregated,tick.TradeId,tick.TimeMs);
                    }
                }
            }
            else
                next.Sort((a,b)=>a.VisualIndex.CompareTo(b.VisualIndex));

            // Everything derived from the ticks is cleared and recomputed from the sorted list.
            cache.Ticks.Clear();
            cache.RenderTrades.Clear();
            cache.TwoSecondAggregates.Clear();
            cache.ActiveAggregate=default(MarketAggregate);
            cache.ActiveAggregateValid=false;
            // last starts at the current LastPrice, so a list without positive prices leaves it
            // unchanged.
            float last=cache.LastPrice,high=0f,low=0f;
            int dropped = 0;
            for(int i=0;i<next.Count;i++)
            {
                var tick=next[i];
                // Trades the render store refuses are left out of Ticks too and counted as
                // dropped.
                if(!cache.RenderTrades.Add(tick)){dropped++;continue;}
                cache.Ticks.Add(tick);
                if(tick.Price>0f)
                {
                    last=tick.Price;
                    high=high<=0f?tick.Price:Mathf.Max(high,tick.Price);
                    low=low<=0f?tick.Price:Mathf.Min(low,tick.Price);
                }
                UpdateTwoSecondAggregate(cache,tick.VisualIndex,tick.Time,tick.Price,tick.Size,tick.IsBuy,tick.TimeMs,tick.TradeId);
            }
            if (dropped > 0)
                ChartTelemetry.Log("chart_rebuild_duplicate_dropped", cache.Symbol,
                    "dropped=" + dropped.ToString(CultureInfo.InvariantCulture) +
                    " sourceTicks=" + next.Count.ToString(CultureInfo.InvariantCulture) +
                    " rebuiltTicks=" + cache.Ticks.Count.ToString(CultureInfo.InvariantCulture));
            // Price statistics are replaced only when some positive price was seen.
            if(high>0f && low>0f){cache.LastPrice=last;cache.SessionHigh=high;cache.SessionLow=low;}
            SyncActiveCacheScalars(cache);
        }

        /// <summary>
        /// Marker, candle and liquidation adders come in active-cache and per-symbol forms. The
        /// private ToCache methods ignore caches that are not on an external feed.
        /// </summary>
        public void AddExternalTradeMarker(float price, float size, bool isBuy, float visualIndex, bool isSpot, float time = -1f)
        {
            AddExternalTradeMarkerToCache(activeCache, price, size, isBuy, visualIndex, isSpot, time);
        }

        public void AddExternalTradeMarkerForSymbol(string symbol, float price, float size, bool isBuy, float visualIndex, bool isSpot, float time = -1f)
        {
            var cache = GetOrCreateCache(symbol);
            AddExternalTradeMarkerToCache(cache, price, size, isBuy, visualIndex, isSpot, time);
        }

        public void AddExternalCandle(float open, float high, float low, float close, float size, float visualIndexStart, float visualIndexEnd, float time = -1f, long timeMs = 0L)
        {
            AddExternalCandleToCache(activeCache, open, high, low, close, size, visualIndexStart, visualIndexEnd, time, timeMs);
        }

        public void AddExternalCandleForSymbol(string symbol, float open, float high, float low, float close, float size, float visualIndexStart, float visualIndexEnd, float time = -1f, long timeMs = 0L)
        {
            var cache = GetOrCreateCache(symbol);
            AddExternalCandleToCache(cache, open, high, low, close, size, visualIndexStart, visualIndexEnd, time, timeMs);
        }

        public void AddExternalLiquidation(float price, float size, bool isLongLiquidated, float visualIndex, float time = -1f)
        {
            AddExternalLiquidationToCache(activeCache, price, size, isLongLiquidated, visualIndex, time);
        }

        public void AddExternalLiquidationForSymbol(string symbol, float price, float size, bool isLongLiquidated, float visualIndex, float time = -1f)
        {
            var cache = GetOrCreateCache(symbol);
            AddExternalLiquidationToCache(cache, price, size, isLongLiquidated, visualIndex, time);
        }

        /// <summary>
        /// Legacy form: the symbol is always taken as a LegacyBybitMarket instrument.
        /// </summary>
        public void AddDetectLineForSymbol(string symbol, int id, string detectName, float sampleSeconds, float startPrice, float endPrice, float time = -1f, long endTimeMs = 0L, bool measureDropHeight = false)
        {
            AddDetectLineForInstrument(LegacyBybitMarket.Instrument(symbol),
                id, detectName, sampleSeconds, startPrice, endPrice, time,
                endTimeMs, measureDropHeight);
        }

        /// <summary>
        /// Adds a detect line, or replaces one with the same id, that ends at endTimeMs or the
        /// latest chart position and reaches sampleSeconds back. Non-positive prices are ignored.
        /// Creates the cache if needed.
        /// </summary>
        public void AddDetectLineForInstrument(
            InstrumentKey instrument,int id,string detectName,float sampleSeconds,
            float startPrice,float endPrice,float time=-1f,
            long endTimeMs=0L,bool measureDropHeight=false)
        {
            string symbol=instrument.Symbol;
            var cache = GetOrCreateCache(instrument);
            if (cache == null || startPrice <= 0f || endPrice <= 0f)
                return;

            float visualTicksPerSecond = Mathf.Max(1f, externalVisualTicksPerSecond);
            // End position: the mapped end time when both it and a timebase exist, else the
            // external cursor, else the newest tick or aggregate position.
            float endVisual = ResolveDetectLineEndVisual(cache, visualTicksPerSecond, endTimeMs);
            float samples = Mathf.Max(1f, sampleSeconds);
            // Start time is the end time minus the sample span in milliseconds; for example, 10 s
            // before an end of 50,000 gives 40,000. It is 0 when no end time was given.
            long startTimeMs = endTimeMs > 0L ? endTimeMs - Mathf.RoundToInt(samples * 1000f) : 0L;
            // A line is pending when it has no positive end position and the cache has generated
            // no ticks yet. It is stored with that end and with a negative start equal to the span
            // in positions, and BindPendingDetectLines later turns this into a real range.
            bool pending = endVisual <= 0f && cache.TotalTicksGenerated <= 0L;
            // Otherwise, a missing end position falls back to the generated tick count minus one.
            if (endVisual <= 0f && !pending)
                endVisual = cache.TotalTicksGenerated > 0L ? cache.TotalTicksGenerated - 1f : 0f;
            // Example: 10 s at 48 per second spans 480 positions, so a pending line starts at -480
            // and a bound one at end minus 480.
            float startVisual = pending ? -(samples * visualTicksPerSecond) : endVisual - samples * visualTicksPerSecond;

            ReplaceDetectLine(cache, new DetectLineMark(
                id,
                time >= 0f ? time : Time.time,
                detectName,
                startVisual,
                endVisual,
                startPrice,
                endPrice,
                startTimeMs,
                endTimeMs,
                measureDropHeight));
            ChartTelemetry.LogDetectFootprint("created", cache.Symbol, id, detectName,
                startTimeMs, endTimeMs, startVisual, endVisual,
                startTimeMs>0L?cache.RenderTrades.CountByTimeRange(startTimeMs,endTimeMs):0,
                "sampleSeconds="+samples.ToString("0.###",CultureInfo.InvariantCulture));

            // ReplaceDetectLine swaps in a new buffer, so the public DetectLines must be
            // re-pointed for the active cache.
            if (cache == activeCache)
                DetectLines = cache.DetectLines;
            Debug.Log("Detect line added symbol=" + NormalizeSymbol(symbol)
                + " id=" + id.ToString(CultureInfo.InvariantCulture)
                + " pending=" + pending.ToString(CultureInfo.InvariantCulture)
                + " startVisual=" + startVisual.ToString("0.###", CultureInfo.InvariantCulture)
                + " endVisual=" + endVisual.ToString("0.###", CultureInfo.InvariantCulture)
                + " startPrice=" + startPrice.ToString("0.########", CultureInfo.InvariantCulture)
                + " endPrice=" + endPrice.ToString("0.########", CultureInfo.InvariantCulture));
            // The cache counts as holding external data once a detect line is added.
            cache.HasExternalData = true;
            SyncActiveCacheScalars(cache);
        }

        /// <summary>
        /// Static rule for a detect line's end position. It maps the end time exactly when the time
        /// and a timebase exist; otherwise it uses the cursor when positive, else the latest known
        /// position. Example: anchor 10,000 ms at cursor 0, 48 per second and end 12,000 ms give
        /// 96.
        /// </summary>
        public static float ResolveDetectLineEndVisual(float externalVisualCursor, float latestVisualIndex, bool hasVisualTimebase, long visualAnchorMs, float visualAnchorCursor, float visualTicksPerSecond, long endTimeMs)
        {
            float safeTicksPerSecond = Mathf.Max(1f, visualTicksPerSecond);
            if (endTimeMs > 0L && hasVisualTimebase && visualAnchorMs > 0L)
                return visualAnchorCursor + ((endTimeMs - visualAnchorMs) / 1000f) * safeTicksPerSecond;
            return externalVisualCursor > 0f ? externalVisualCursor : latestVisualIndex;
        }

        /// <summary>
        /// Feeds the cache's timebase, cursor and newest position into the static rule; returns 0
        /// when there is no cache.
        /// </summary>
        private static float ResolveDetectLineEndVisual(
            SymbolMarketCache cache,
            float visualTicksPerSecond,
            long endTimeMs)
        {
            if (cache == null)
                return 0f;
            return ResolveDetectLineEndVisual(
                cache.ExternalVisualCursor,
                FindLatestVisualIndex(cache),
                cache.HasVisualTimebase,
                cache.VisualAnchorMs,
                cache.VisualAnchorCursor,
                visualTicksPerSecond,
                endTimeMs);
        }

        public void SetExternalVisualCursor(float visualCursor)
        {
            SetExternalVisualCursorOnCache(activeCache, visualCursor);
        }

        public void SetExternalVisualCursorForSymbol(string symbol, float visualCursor)
        {
            var cache = GetOrCreateCache(symbol);
            SetExternalVisualCursorOnCache(cache, visualCursor);
        }

        /// <summary>
        /// Ignored outside external mode; the value is clamped to 0..1.
        /// </summary>
        public void SetExternalTickProgress(float progress01)
        {
            if(!UseExternalFeed)
                return;
            externalTickProgress = Mathf.Clamp01(progress01);
        }

        public void ApplyExternalOrderBook(IReadOnlyList<BookLevel> bids, IReadOnlyList<BookLevel> asks)
        {
            ApplyExternalOrderBookToCache(activeCache, bids, asks);
        }

        public void ApplyExternalOrderBookForSymbol(string symbol, IReadOnlyList<BookLevel> bids, IReadOnlyList<BookLevel> asks)
        {
            var cache = GetOrCreateCache(symbol);
            ApplyExternalOrderBookToCache(cache, bids, asks);
        }

        /// <summary>
        /// Clears the active book arrays in place. It relies on Bids and Asks having the same
        /// length, as every cache's 36-level arrays do.
        /// </summary>
        private void ClearBook()
        {
            for (int i = 0; i < Bids.Length; i++)
            {
                Bids[i] = default(BookLevel);
                Asks[i] = default(BookLevel);
            }
        }

        public void AddExternalQuoteTick(float price, float visualIndex, float time = -1f)
        {
            AddExternalQuoteTickToCache(activeCache, price, visualIndex, time);
        }

        public void AddExternalQuoteTickForSymbol(string symbol, float price, float visualIndex, float time = -1f)
        {
            var cache = GetOrCreateCache(symbol);
            AddExternalQuoteTickToCache(cache, price, visualIndex, time);
        }

        /// <summary>
        /// Quotes are kept only for a cache on an external feed and only at positive prices. When
        /// time is negative, Unity's scaled Time.time is used.
        /// </summary>
        private void AddExternalQuoteTickToCache(SymbolMarketCache cache, float price, float visualIndex, float time)
        {
            if (cache == null || !cache.UseExternalFeed)
                return;

            if (price <= 0f)
                return;

            var quote = new QuoteTick(time >= 0f ? time : Time.time,
                price, visualIndex);
            cache.QuoteTicks.Add(quote);
            cache.QuoteVisuals.Add(quote);
            cache.HasExternalData = true;
            SyncActiveCacheScalars(cache);
        }

        /// <summary>
        /// Puts one external trade into a cache. The chart filter watcher first checks it against
        /// the cache's session and exchange-time mapping: a rejected trade only counts (stale
        /// session or invalid), a corrected one moves to its projected position. A trade already
        /// seen under its dedup key is dropped. Otherwise it joins the trade events, ticks, render
        /// store and two-second aggregates, widens the session range and sets LastPrice; only a
        /// live trade at least as new as the last tradable one becomes the tradable price, stamped
        /// with the chart session and feed generation that produced it.
        /// </summary>
        private bool AddExternalTickToCache(SymbolMarketCache cache, float price, float size, bool isBuy, float visualIndex, float time, bool isAggregated, long timeMs, string tradeId, int chartSessionId, string applySource)
        {
            if (cache == null || !cache.UseExternalFeed)
                return false;
            ChartFilterWatcherDecision decision = ChartFilterWatcherAdapter.Decide(cache.Symbol, price, size, timeMs, visualIndex,
                chartSessionId, cache.ChartSessionId, cache.HasVisualTimebase,
                new MarketVisualTimebase(cache.VisualAnchorMs, cache.VisualAnchorCursor), externalVisualTicksPerSecond, applySource);
            cache.LastFilterWatcherReason = decision.Reason;
            if (!decision.ShouldApply)
            {
                if (decision.Action == ChartFilterWatcherAction.RejectStaleSession) cache.StaleSessionRejectCount++;
                else cache.InvalidTickRejectCount++;
                cache.FilterWatcherRejectCount++;
                return false;
            }
            if (decision.IsCorrection)
            {
                cache.FilterWatcherCorrectionCount++;
                visualIndex = decision.CorrectedVisualIndex;
            }
            if (!RememberChartTradeKey(cache, BuildChartTradeKey(tradeId, timeMs, visualIndex, price, size, isBuy)))
                return false;

            float shownTime = time >= 0f ? time : Time.time;
            cache.TradeEvents.TryAdd(new MarketTradeEvent(cache.Symbol, timeMs, price, size, isBuy, tradeId, applySource));
            var tick = new MarketTick(shownTime, price, size, isBuy, visualIndex, isAggregated, tradeId, timeMs);
            cache.Ticks.Add(tick);
            if (!cache.RenderTrades.Add(tick)) cache.RenderRejectCount++;
            UpdateTwoSecondAggregate(cache, visualIndex, shownTime, price, size, isBuy, timeMs, tradeId);
            cache.TotalTicksGenerated++;
            cache.SessionHigh = cache.SessionHigh <= 0f ? price : Mathf.Max(cache.SessionHigh, price);
            cache.SessionLow = cache.SessionLow <= 0f ? price : Mathf.Min(cache.SessionLow, price);
            cache.LastPrice = price;
            if (CanonicalTradeSourceClassifier.FromApplySource(applySource) == CanonicalTradeSource.Live && timeMs >= cache.LastTradablePriceTimeMs)
            {
                cache.LastTradablePrice = price;
                cache.LastTradablePriceTimeMs = timeMs;
                cache.LastTradablePriceRealtime = Time.realtimeSinceStartup;
                cache.LastLiveChartSessionId = chartSessionId;
                cache.LastLiveFeedGeneration = cache.FeedGeneration;
            }
            cache.ExternalVisualCursor = Mathf.Max(cache.ExternalVisualCursor, visualIndex);
            cache.HasExternalData = true;
            cache.LastApplySource = applySource ?? string.Empty;
            cache.LastApplySessionId = chartSessionId;
            cache.LastApplyTimeMs = timeMs;
            cache.LastApplyVisualIndex = visualIndex;
            SyncActiveCacheScalars(cache);
            return true;
        }

        /// <summary>
        /// Builds the dedup key for a chart trade. A trimmed exchange id is used when present;
        /// otherwise the key joins time, price and size (each scaled by 100,000 and rounded) and
        /// side. Without an exchange time, position times 1,000 stands in for time. Example: 1,700
        /// ms, price 1.23456, size 0.5 and buy give 1700|123456|50000|B.
        /// </summary>
        private static string BuildChartTradeKey(string tradeId, long timeMs, float visualIndex, float price, float size, bool isBuy)
        {
            if (!string.IsNullOrWhiteSpace(tradeId))
                return "id|" + tradeId.Trim();

            int priceKey = Mathf.RoundToInt(price * 100000f);
            int sizeKey = Mathf.RoundToInt(size * 100000f);
            long timeKey = timeMs > 0 ? timeMs : Mathf.RoundToInt(visualIndex * 1000f);
            return timeKey.ToString(CultureInfo.InvariantCulture) + "|"
                + priceKey.ToString(CultureInfo.InvariantCulture) + "|"
                + sizeKey.ToString(CultureInfo.InvariantCulture) + "|"
                + (isBuy ? "B" : "S");
        }

        /// <summary>
        /// Returns false for a key already seen; otherwise remembers it. Past MaxChartTradeKeys,
        /// the oldest keys are dropped from both the queue and the set, so the set always holds
        /// exactly the queued keys.
        /// </summary>
        private static bool RememberChartTradeKey(SymbolMarketCache cache, string key)
        {
            if (cache.TradeKeys.Contains(key))
                return false;

            cache.TradeKeys.Add(key);
            cache.TradeKeyOrder.Enqueue(key);
            while (cache.TradeKeyOrder.Count > MaxChartTradeKeys)
                cache.TradeKeys.Remove(cache.TradeKeyOrder.Dequeue());
            return true;
        }

        /// <summary>
        /// Markers are ignored for caches not on an external feed or at non-positive prices; size
        /// is floored at 1e-06.
        /// </summary>
        private void AddExternalTradeMarkerToCache(SymbolMarketCache cache, float price, float size, bool isBuy, float visualIndex, bool isSpot, float time)
        {
            if (cache == null || !cache.UseExternalFeed)
                return;

            if (price <= 0f)
                return;

            cache.TradeMarkers.Add(new MarketTradeMarker(time >= 0f ? time : Time.time, price, Mathf.Max(1e-06f, size), isBuy, visualIndex, isSpot));
            cache.HasExternalData = true;
            SyncActiveCacheScalars(cache);
        }

        /// <summary>
        /// Adds a candle and updates LastPrice and the session range. Any non-positive open, high,
        /// low or close drops the candle.
        /// </summary>
        private void AddExternalCandleToCache(SymbolMarketCache cache, float open, float high, float low, float close, float size, float visualIndexStart, float visualIndexEnd, float time, long timeMs)
        {
            if (cache == null || !cache.UseExternalFeed)
                return;

            if (open <= 0f || high <= 0f || low <= 0f || close <= 0f)
                return;

            // High and low are widened to contain open and close. Example: open 10, close 11 and
            // high 10.5 give a high of 11.
            high = Mathf.Max(high, Mathf.Max(open, close));
            low = Mathf.Min(low, Mathf.Min(open, close));
            cache.LastPrice = close;
            // An unset range is initialized from this candle; otherwise it only widens.
            if (cache.SessionHigh <= 0f || cache.SessionLow <= 0f)
            {
                cache.SessionHigh = high;
                cache.SessionLow = low;
            }
            else
            {
                cache.SessionHigh = Mathf.Max(cache.SessionHigh, high);
                cache.SessionLow = Mathf.Min(cache.SessionLow, low);
            }

            cache.Candles.Add(new HistoricalCandle(
                time >= 0f ? time : Time.time,
                open,
                high,
                low,
                close,
                Mathf.Max(1e-06f, size),
                visualIndexStart,
                visualIndexEnd,
                timeMs));
            cache.HasExternalData = true;
            SyncActiveCacheScalars(cache);
        }

        /// <summary>
        /// Stores the raw liquidation price together with a display price clamped near the traded
        /// price at that position.
        /// </summary>
        private void AddExternalLiquidationToCache(SymbolMarketCache cache, float price, float size, bool isLongLiquidated, float visualIndex, float time)
        {
            if (cache == null || !cache.UseExternalFeed)
                return;

            if (price <= 0f)
                return;

            float displayPrice = ComputeLiquidationDisplayPrice(cache, price, visualIndex);
            var mark = new LiquidationMark(time >= 0f ? time : Time.time,
                price, Mathf.Max(1e-06f, size), isLongLiquidated,
                visualIndex, displayPrice);
            cache.Liquidations.Add(mark);
            cache.LiquidationVisuals.Add(mark);
            cache.HasExternalData = true;
            SyncActiveCacheScalars(cache);
        }

        /// <summary>
        /// Clamps a liquidation price to within 0.5 % of a reference: the nearest tick within 4
        /// positions, else the tradable price, else LastPrice. Example: a reference of 100 allows
        /// 99.5 to 100.5, so a liquidation at 98 is shown at 99.5. Without any reference, the raw
        /// price is returned.
        /// </summary>
        private static float ComputeLiquidationDisplayPrice(SymbolMarketCache cache, float liquidationPrice, float visualIndex)
        {
            if (cache == null || liquidationPrice <= 0f)
                return liquidationPrice;

            float referencePrice = FindNearestTickPriceInCache(cache, visualIndex, LiquidationAnchorVisualWindow);
            if (referencePrice <= 0f)
                referencePrice = cache.LastTradablePrice > 0f ? cache.LastTradablePrice : cache.LastPrice;
            if (referencePrice <= 0f)
                return liquidationPrice;

            float clampMargin = referencePrice * LiquidationDisplayClampPct / 100f;
            return Mathf.Clamp(liquidationPrice, referencePrice - clampMargin, referencePrice + clampMargin);
        }

        /// <summary>
        /// Percent half-width of the display clamp, and the position window for finding a reference
        /// tick.
        /// </summary>
        private const float LiquidationDisplayClampPct = 0.5f;
        private const float LiquidationAnchorVisualWindow = 4f;

        /// <summary>
        /// Searches render trades in the window first and takes the positive price nearest in
        /// position. The tick buffer is searched only if that finds nothing.
        /// </summary>
        private static float FindNearestTickPriceInCache(SymbolMarketCache cache, float visualIndex, float window)
        {
            float nearest = float.MaxValue;
            float price = 0f;
            if (cache.RenderTrades != null)
            {
                int first=cache.RenderTrades.FindFirstIndexAtOrAfter(visualIndex-window);
                int last=cache.RenderTrades.FindLastIndexAtOrBefore(visualIndex+window);
                // The i >= 0 guard makes a negative first index skip the loop.
                for(int i=first;i>=0 && i<=last;i++)
                {
                    var tick=cache.RenderTrades[i];
                    float distance = Mathf.Abs(tick.VisualIndex - visualIndex);
                    if (distance < nearest && tick.Price > 0f){nearest=distance;price=tick.Price;}
                }
            }
            if (price>0f)
                return price;
            if(cache.Ticks == null)
                return 0f;
            int best=cache.Ticks.FindNearestIndex(visualIndex,window,LiquidationTickKey);
            return best >= 0 ? cache.Ticks[best].Price : 0f;
        }

        /// <summary>
        /// Ticks without a positive price get NaN as their position key.
        /// </summary>
        private static readonly Func<MarketTick,float> LiquidationTickKey =
            tick => tick.Price > 0f ? tick.VisualIndex : float.NaN;

        /// <summary>
        /// Newest position among the last tick and the end of the last aggregate, never below 0.
        /// </summary>
        private static float FindLatestVisualIndex(SymbolMarketCache cache)
        {
            float latest = 0f;
            if (cache == null)
                return latest;
            if (cache.Ticks != null && cache.Ticks.Count > 0)
                latest = Mathf.Max(latest, cache.Ticks[cache.Ticks.Count - 1].VisualIndex);
            if (cache.TwoSecondAggregates != null && cache.TwoSecondAggregates.Count > 0)
                latest = Mathf.Max(latest, cache.TwoSecondAggregates[cache.TwoSecondAggregates.Count - 1].VisualIndexEnd);
            return latest;
        }

        /// <summary>
        /// Gives pending detect lines a real range once a positive end position is known: the end
        /// becomes that position and the start is the end minus the stored span. Example: a pending
        /// line with start -480, bound at cursor 5,000, becomes 4,520 to 5,000. Lines already bound
        /// are kept as they are.
        /// </summary>
        private void BindPendingDetectLines(SymbolMarketCache cache, float endVisual)
        {
            if (cache == null || cache.DetectLines == null || cache.DetectLines.Count == 0 || endVisual <= 0f)
                return;

            bool bound = false;
            var next = new RingBuffer<DetectLineMark>(cache.DetectLines.Capacity);
            for (int i = 0; i < cache.DetectLines.Count; i++)
            {
                DetectLineMark line = cache.DetectLines[i];
                // Pending means an end at or near 0 together with a negative start.
                if (line.EndVisualIndex <= 0.001f && line.StartVisualIndex < 0f)
                {
                    float elapsedSamples = Mathf.Abs(line.StartVisualIndex);
                    next.Add(new DetectLineMark(line.Id, line.Time, line.DetectName, endVisual - elapsedSamples, endVisual, line.StartPrice, line.EndPrice, line.StartTimeMs, line.EndTimeMs, line.MeasureDropHeight));
                    bound = true;
                }
                else
                {
                    next.Add(line);
                }
            }

            // When nothing was pending, the original buffer is kept and no new one is published.
            if (!bound)
                return;

            cache.DetectLines = next;
            if (cache == activeCache)
                DetectLines = cache.DetectLines;
            Debug.Log("Pending detect lines bound endVisual=" + endVisual.ToString("0.###", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Removes any line with the same id and appends the new one, so an update moves the line
        /// to the end. The result is a new buffer of the same capacity, which the caller must
        /// publish for the active cache.
        /// </summary>
        private static void ReplaceDetectLine(SymbolMarketCache cache, DetectLineMark line)
        {
            if (cache.DetectLines == null)
                return;

            var next = new RingBuffer<DetectLineMark>(cache.DetectLines.Capacity);
            for (int i = 0; i < cache.DetectLines.Count; i++)
            {
                DetectLineMark existing = cache.DetectLines[i];
                if (existing.Id != line.Id)
                    next.Add(existing);
            }

            next.Add(line);
            cache.DetectLines = next;
        }

        /// <summary>
        /// Moves a cache's cursor. Once the cache holds data, a step back of more than 0.001
        /// positions is refused and logged. Example: at 500, a request of 499.9 is refused and
        /// 499.9995 is accepted.
        /// </summary>
        private void SetExternalVisualCursorOnCache(SymbolMarketCache cache, float visualCursor)
        {
            if (cache == null || !cache.UseExternalFeed)
                return;

            float safe = Mathf.Max(0f, visualCursor);
            if (cache.HasExternalData && cache.ExternalVisualCursor > 0f && safe + 0.001f < cache.ExternalVisualCursor)
            {
                ChartTelemetry.LogThrottled("visual_cursor_regression_blocked", cache.Symbol,
                    "current=" + cache.ExternalVisualCursor.ToString("0.###", CultureInfo.InvariantCulture)
                    + " requested=" + safe.ToString("0.###", CultureInfo.InvariantCulture)
                    + " session=" + cache.ChartSessionId.ToString(CultureInfo.InvariantCulture)
                    + " lastSource=" + MarketTradeApplySource.Normalize(cache.LastApplySource), 1f);
                return;
            }
            cache.ExternalVisualCursor = safe;
            // Progress is the cursor's fractional part; for example, 123.75 gives 0.75.
            cache.ExternalTickProgress = cache.ExternalVisualCursor - Mathf.Floor(cache.ExternalVisualCursor);
            // A cursor move can supply the first known end position, so pending detect lines are
            // bound here.
            BindPendingDetectLines(cache, cache.ExternalVisualCursor);
            SyncActiveCacheScalars(cache);
        }

        /// <summary>
        /// Copies levels per side up to the cache's array length (36) and zeroes the rest; a null
        /// list counts as empty. Caches not on an external feed are ignored.
        /// </summary>
        private void ApplyExternalOrderBookToCache(SymbolMarketCache cache, IReadOnlyList<BookLevel> bids, IReadOnlyList<BookLevel> asks)
        {
            if (cache == null || !cache.UseExternalFeed)
                return;

            int bidCount = Mathf.Min(cache.Bids.Length, bids?.Count ?? 0);
            int askCount = Mathf.Min(cache.Asks.Length, asks?.Count ?? 0);
            for (int i = 0; i < cache.Bids.Length; i++)
            {
                cache.Bids[i] = i < bidCount ? bids[i] : default(BookLevel);
                cache.Asks[i] = i < askCount ? asks[i] : default(BookLevel);
            }

            cache.HasExternalData = true;
            SyncActiveCacheScalars(cache);
        }

        /// <summary>
        /// Folds one trade into two-second aggregates. A bucket spans two seconds of positions.
        /// With an exchange time and a timebase, the bucket starts at that time floored to a 2,000
        /// ms boundary and mapped to a position, so buckets follow exchange time rather than raw
        /// position.
        /// </summary>
        private void UpdateTwoSecondAggregate(SymbolMarketCache cache, float visualIndex, float time, float price, float size, bool isBuy, long timeMs = 0L, string tradeId = null)
        {
            if (cache == null)
                return;

            // External caches use the configured rate as is; others use ticksPerSecond, at least
            // 1.
            float tps = cache.UseExternalFeed ? externalVisualTicksPerSecond : Mathf.Max(1f, (float)ticksPerSecond);
            // Example: 48 per second gives buckets of 96 positions, so position 250 falls in the
            // bucket starting at 192.
            float bucketSize = Mathf.Max(1f, tps * 2f);
            float bucketStart = Mathf.Floor(visualIndex / bucketSize) * bucketSize;
            // Example: anchor 10,000 ms at cursor 100, 48 per second and a trade at 12,500 ms
            // floor to 12,000, giving start 196 and end 292.
            if (timeMs > 0 && cache.HasVisualTimebase) {long exact=timeMs/2000L*2000L;bucketStart=cache.VisualAnchorCursor+(float)((exact-cache.VisualAnchorMs)/1000.0*tps);}
            // HistoricalAggregateBuilder updates the cache's buffer and its in-progress aggregate
            // in place through the ref fields. The order key passed is the exchange time, or the
            // position when there is none.
            HistoricalAggregateBuilder.Apply(
                cache.TwoSecondAggregates,
                ref cache.ActiveAggregate,
                ref cache.ActiveAggregateValid,
                bucketStart,
                bucketStart + bucketSize,
                time,
                price,
                size,
                isBuy,
                timeMs > 0 ? (double)timeMs : visualIndex,
                tradeId);
        }

        /// <summary>
        /// The string form resolves the symbol first.
        /// </summary>
        public float SynchronizeLiveCursor(string symbol, long utcNowMs)
        {
            return SynchronizeLiveCursor(ResolvePaperSymbol(NormalizeSymbol(symbol)), utcNowMs);
        }

        /// <summary>
        /// Snaps a live cache's cursor to the position the clock implies, using the training clock
        /// during a training session. In replay (IsTradeReplay), off the external feed, or without
        /// a mappable time, the cursor is returned unchanged. Unlike
        /// SetExternalVisualCursorOnCache, this may move the cursor backwards.
        /// </summary>
        public float SynchronizeLiveCursor(InstrumentKey instrument, long utcNowMs)
        {
            if(TrainingSession.Enabled)
                utcNowMs=TrainingSession.ClockMs;
            string normalized = instrument.Symbol;
            if (!symbolCaches.TryGetValue(instrument, out var cache))
                return 0f;
            if(IsTradeReplay || !cache.UseExternalFeed ||
                !TryGetVisualIndexForSymbolTime(instrument,utcNowMs,out float expected))
                return cache.ExternalVisualCursor;
            expected=Mathf.Max(0f,expected);
            // Drift is measured in seconds; more than one second either way is logged, with
            // throttling.
            float drift=(expected-cache.ExternalVisualCursor)/Mathf.Max(1f,externalVisualTicksPerSecond);
            if(Mathf.Abs(drift)>1f)
                ChartTelemetry.LogThrottled("live_timeline_resync",normalized,
                    "driftSeconds="+drift.ToString("0.###",CultureInfo.InvariantCulture)+" utcMs="+utcNowMs+" anchorMs="+cache.VisualAnchorMs,1f);
            cache.ExternalVisualCursor = expected;
            cache.ExternalTickProgress = cache.ExternalVisualCursor - Mathf.Floor(cache.ExternalVisualCursor);
            // Same follow-up as a cursor set: pending lines are bound and the scalars mirrored.
            BindPendingDetectLines(cache,cache.ExternalVisualCursor);
            SyncActiveCacheScalars(cache);
            return cache.ExternalVisualCursor;
        }

        /// <summary>
        /// Starts an aggregate from a single trade: all four prices equal the trade price, its size
        /// goes to the buy or sell side, and the time fields are NaN.
        /// </summary>
        private static MarketAggregate CreateAggregate(float visualStart, float visualEnd, float time, float price, float size, bool isBuy)
        {
            return new MarketAggregate(
                time,
                visualStart,
                visualEnd,
                price,
                price,
                price,
                price,
                isBuy ? size : 0f,
                isBuy ? 0f : size,
                double.NaN,
                double.NaN,
                null,
                null);
        }

        /// <summary>
        /// Synchronous scam metric: the symbol's own stats when they hold a dump, else all caches
        /// pooled as a fallback, else No Data with a neutral 50 %.
        /// </summary>
        public DumpScamMetric CalculateDumpScamMetric(string symbol)
        {
            string normalized = NormalizeSymbol(symbol);
            if (symbolCaches.TryGetValue(ResolvePaperSymbol(normalized), out var cache))
            {
                DumpStats stats = AnalyzeDumpStats(cache);
                if (stats.DumpCount > 0)
                    return BuildDumpScamMetric(stats, false);
            }

            DumpStats market = new DumpStats();
            foreach (var entry in symbolCaches.Values)
                market.Add(AnalyzeDumpStats(entry));
            if (market.DumpCount > 0)
                return BuildDumpScamMetric(market, true);

            return new DumpScamMetric(false, true, 0, 0, 0, 50f, "No Data");
        }

        /// <summary>
        /// True when two conditions hold over the last windowSeconds (at least 5). The high-to-low
        /// range must reach minDropPercent (at least 0.05), and the current price must still sit at
        /// least 45 % of that minimum below the high. Example: high 100, low 98, price 99 and
        /// minimum 1 give a 2 % range and a 1 % current drop, which exceeds 0.45 %.
        /// </summary>
        public bool HasRecentDumpContext(float minDropPercent = 1f, float windowSeconds = 30f)
        {
            if (LastPrice <= 0f || TwoSecondAggregates == null || TwoSecondAggregates.Count <= 0)
                return false;

            // The current position is the external cursor on a feed, and the generated tick count
            // otherwise.
            float currentVisual = UseExternalFeed ? ExternalVisualCursor : TotalTicksGenerated;
            float tps = VisualTicksPerSecond;
            float visualLow = currentVisual - Mathf.Max(5f, windowSeconds) * tps;
            float recentHigh = 0f;
            float recentLow = float.MaxValue;
            bool foundRecentRange = false;

            for (int i = 0; i < TwoSecondAggregates.Count; i++)
            {
                MarketAggregate item = TwoSecondAggregates[i];
                if (item.VisualIndexEnd < visualLow)
                    continue;

                foundRecentRange = true;
                recentHigh = Mathf.Max(recentHigh, item.High);
                recentLow = Mathf.Min(recentLow, item.Low);
            }

            if (activeAggregateValid && activeAggregate.VisualIndexEnd >= visualLow)
            {
                foundRecentRange = true;
                recentHigh = Mathf.Max(recentHigh, activeAggregate.High);
                recentLow = Mathf.Min(recentLow, activeAggregate.Low);
            }

            if (!foundRecentRange || recentHigh <= 0f || recentLow <= 0f || recentLow >= float.MaxValue)
                return false;

            float dropPct = (recentHigh - recentLow) / recentHigh * 100f;
            float currentDropPct = (recentHigh - LastPrice) / recentHigh * 100f;
            float minimum = Mathf.Max(0.05f, minDropPercent);
            return dropPct >= minimum && currentDropPct >= minimum * 0.45f;
        }

        /// <summary>
        /// Scores a rebound after a drop over the last 120 s, treating the last 24 s as recent. It
        /// needs a positive price and at least three aggregates, else it returns FORMING with no
        /// data.
        /// </summary>
        public DumpReboundMetric CalculateDumpReboundMetric()
        {
            if (LastPrice <= 0f || TwoSecondAggregates == null || TwoSecondAggregates.Count < 3)
                return new DumpReboundMetric(false, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "FORMING");

            float currentVisual = UseExternalFeed ? ExternalVisualCursor : TotalTicksGenerated;
            float tps = Mathf.Max(1f, UseExternalFeed ? externalVisualTicksPerSecond : ticksPerSecond);
            float visualLow = currentVisual - 120f * tps;
            float recentVisual = currentVisual - 24f * tps;
            bool foundRecentRange = false;
            float recentHigh = 0f;
            float recentLow = float.MaxValue;
            float recentLowVisual = 0f;

            // First pass: the window's high, and its low together with the position where that low
            // bar ended.
            for (int i = 0; i < TwoSecondAggregates.Count; i++)
            {
                MarketAggregate item = TwoSecondAggregates[i];
                if (item.VisualIndexEnd < visualLow)
                    continue;

                foundRecentRange = true;
                recentHigh = Mathf.Max(recentHigh, item.High);
                if (item.Low < recentLow)
                {
                    recentLow = item.Low;
                    recentLowVisual = item.VisualIndexEnd;
                }
            }

            if (activeAggregateValid && activeAggregate.VisualIndexEnd >= visualLow)
            {
                foundRecentRange = true;
                recentHigh = Mathf.Max(recentHigh, activeAggregate.High);
                if (activeAggregate.Low < recentLow)
                {
                    recentLow = activeAggregate.Low;
                    recentLowVisual = activeAggregate.VisualIndexEnd;
                }
            }

            if (!foundRecentRange || recentHigh <= 0f || recentLow <= 0f || recentLow >= float.MaxValue)
                return new DumpReboundMetric(false, 0f, 0f, 0f, 0f, 0f, 0f, 0f, "FORMING");

            // Band near the low used to detect absorption: 8 % of the drop, where the drop counts
            // as at least 0.015 % of the high. Example: high 100 and low 98 give a band of 0.16.
            float lowBand = Mathf.Max(recentHigh - recentLow, recentHigh * 0.00015f) * 0.08f;
            float downBuys = 0f;
            float downSells = 0f;
            float upBuys = 0f;
            float upSells = 0f;
            float recentVolume = 0f;
            float recentRange = 0f;
            float absorptionBars = 0f;

            // Second pass. Volume up to and including the low bar counts as the down leg, and
            // later volume as the up leg. Recent bars also add volume, relative range, and
            // absorption bars that touched the band but closed at or above the low.
            for (int i = 0; i < TwoSecondAggregates.Count; i++)
            {
                MarketAggregate item = TwoSecondAggregates[i];
                if (item.VisualIndexEnd < visualLow)
                    continue;

                if (item.VisualIndexEnd <= recentLowVisual)
                {
                    downBuys += item.BuyVolume;
                    downSells += item.SellVolume;
                }
                else
                {
                    upBuys += item.BuyVolume;
                    upSells += item.SellVolume;
                }

                if (item.VisualIndexEnd >= recentVisual)
                {
                    recentVolume += item.BuyVolume + item.SellVolume;
                    recentRange += item.High > 0f ? (item.High - item.Low) / item.High * 100f : 0f;
                    if (item.Low <= recentLow + lowBand && item.Close >= recentLow)
                        absorptionBars++;
                }
            }

            if (activeAggregateValid && activeAggregate.VisualIndexEnd >= visualLow)
            {
                if (activeAggregate.VisualIndexEnd <= recentLowVisual)
                {
                    downBuys += activeAggregate.BuyVolume;
                    downSells += activeAggregate.SellVolume;
                }
                else
                {
                    upBuys += activeAggregate.BuyVolume;
                    upSells += activeAggregate.SellVolume;
                }

                if (activeAggregate.VisualIndexEnd >= recentVisual)
                {
                    recentVolume += activeAggregate.BuyVolume + activeAggregate.SellVolume;
                    recentRange += activeAggregate.High > 0f ? (activeAggregate.High - activeAggregate.Low) / activeAggregate.High * 100f : 0f;
                    if (activeAggregate.Low <= recentLow + lowBand && activeAggregate.Close >= recentLow)
                        absorptionBars++;
                }
            }

            // Drop is the window's high-to-low percent. Recovery is how far the price has climbed
            // back from the low, from 0 to 100 %; for example, high 100, low 98 and price 99 give
            // 50 %.
            float dropPct = (recentHigh - recentLow) / recentHigh * 100f;
            float recoveryPct = recentHigh > recentLow ? Mathf.Clamp01((LastPrice - recentLow) / (recentHigh - recentLow)) * 100f : 0f;
            float upTotal = upBuys + upSells;
            // Flow deltas are net buying on the way up and net selling on the way down, each as a
            // percent of that leg's volume.
            float recoveryDelta = upTotal > 0f ? (upBuys - upSells) / upTotal * 100f : 0f;
            float downTotal = downBuys + downSells;
            float downDelta = downTotal > 0f ? (downSells - downBuys) / downTotal * 100f : 0f;
            float bookSupportPct = CalculateBookSupportPercent(LastPrice);
            // The void score grows with drops above 0.6 % and with recent range that is large
            // relative to recent volume.
            float voidScore = Mathf.Clamp01((dropPct - 0.6f) / 1.8f) * Mathf.Clamp01(recentRange / Mathf.Max(0.0001f, recentVolume * 0.018f)) * 100f;

            // Four absorption bars saturate the ratio.
            float absorptionRatio = Mathf.Clamp01(absorptionBars / 4f);
            float flowScore = Mathf.Clamp01((recoveryDelta + 25f) / 70f);
            float bookScore = Mathf.Clamp01((bookSupportPct - 45f) / 30f);

            float absorption =
                absorptionRatio * 45f +
                flowScore * 30f +
                bookScore * 25f;

            float recoveryGrowth = Mathf.Clamp01(recoveryPct / 55f);
            float reboundFlowScore = Mathf.Clamp01((recoveryDelta + 20f) / 65f);
            float recovery = recoveryGrowth * 65f + reboundFlowScore * 35f;
            // Fizzle rises with weak recovery below 35 %, with sellers dominating the down leg
            // more than buyers dominate the up leg, and with book support below 50 %.
            float fizzle =
                Mathf.Clamp01((35f - recoveryPct) / 35f) * 45f +
                Mathf.Clamp01((downDelta - recoveryDelta) / 90f) * 35f +
                Mathf.Clamp01((50f - bookSupportPct) / 35f) * 20f;

            // Final score: weighted absorption, recovery and void, plus up to 18 points of book
            // support, minus 0.42 of fizzle, clamped to 0..100.
            float score = Mathf.Clamp(
                absorption * 0.35f +
                recovery * 0.30f +
                voidScore * 0.12f +
                Mathf.Clamp01(bookSupportPct / 100f) * 18f -
                fizzle * 0.42f,
                0f, 100f);

            string status = BuildDumpReboundStatus(dropPct, recoveryPct, absorption, voidScore, fizzle, score, bookSupportPct);
            return new DumpReboundMetric(true, score, dropPct, recoveryPct, absorption, voidScore, fizzle, bookSupportPct, status);
        }

        /// <summary>
        /// Computes the rebound first and fetches scam stats only when the rebound has data.
        /// </summary>
        public DumpQualityV2Metric CalculateDumpQualityV2Metric(string symbol)
        {
            DumpReboundMetric rebound = CalculateDumpReboundMetric();
            DumpScamMetric scam = rebound.HasData ? CalculateDumpScamMetric(symbol) : default(DumpScamMetric);
            return CalculateDumpQualityV2Metric(rebound, scam);
        }

        /// <summary>
        /// Grades a dump entry from the two metrics. It returns WAIT without rebound data, and a
        /// scam metric without data counts as 50 % risk.
        /// </summary>
        public DumpQualityV2Metric CalculateDumpQualityV2Metric(DumpReboundMetric rebound, DumpScamMetric scam)
        {
            if (!rebound.HasData)
                return new DumpQualityV2Metric(false, 0f, 0f, 0f, 0f, 0f, 50f, "WAIT");

            float scamRisk = scam.HasData ? scam.ScamProbabilityPercent : 50f;

            // Drop quality is 0 at a 0.7 % drop and full at 2.7 %; for example, 1.7 % gives 50.
            float dropQuality = Mathf.Clamp01((rebound.DropPercent - 0.7f) / 2.0f) * 100f;
            // Recovery quality peaks at 32 % recovered and falls to 0 at 72 points either side;
            // for example, 68 % gives 50.
            float recoveryQuality = Mathf.Clamp01((72f - Mathf.Abs(rebound.RecoveryPercent - 32f)) / 72f) * 100f;
            float notFizzleQuality = 100f - Mathf.Clamp(rebound.FizzlePercent, 0f, 100f);
            float scamSafety = 100f - scamRisk;

            // The weights sum to 1.0, so the score is a 0..100 blend of the six parts.
            float finalScore = Mathf.Clamp(
                dropQuality * 0.18f +
                rebound.AbsorptionPercent * 0.24f +
                rebound.BookSupportPercent * 0.18f +
                notFizzleQuality * 0.16f +
                recoveryQuality * 0.10f +
                scamSafety * 0.14f,
                0f, 100f);

            string dumpV2Status = BuildDumpQualityV2Status(finalScore, rebound.DropPercent, rebound.AbsorptionPercent, rebound.FizzlePercent, scamRisk);
            return new DumpQualityV2Metric(true, finalScore, rebound.DropPercent, rebound.RecoveryPercent, rebound.AbsorptionPercent, rebound.BookSupportPercent, scamRisk, dumpV2Status);
        }

        /// <summary>
        /// Measures pressure to exit an open position over up to the last 180 s of the trade's
        /// life, treating the last 12 s as recent. It needs a positive price and entry and at least
        /// two aggregates, else it returns HOLD with no data.
        /// </summary>
        public ExitPressureMetric CalculateExitPressureMetric(bool isLong, float entryPrice, float takeProfitPrice, float entryVisualIndex)
        {
            if (LastPrice <= 0f || entryPrice <= 0f || TwoSecondAggregates == null || TwoSecondAggregates.Count < 2)
                return new ExitPressureMetric(false, 0f, 0f, 0f, 0f, 0f, 0f, "HOLD");

            float currentVisual = UseExternalFeed ? ExternalVisualCursor : TotalTicksGenerated;
            float tps = VisualTicksPerSecond;
            float recentVisual = currentVisual - 12f * tps;
            // The life window starts at the entry position or 180 s back, whichever is later.
            float lifeVisual = Mathf.Max(entryVisualIndex, currentVisual - 180f * tps);
            float recentBuy = 0f;
            float recentSell = 0f;
            float olderBuy = 0f;
            float olderSell = 0f;
            float recentRange = 0f;
            float recentExtreme = isLong ? entryPrice : entryPrice;
            float rejectionBars = 0f;
            int recentCount = 0;

            for (int i = 0; i < TwoSecondAggregates.Count; i++)
            {
                MarketAggregate item = TwoSecondAggregates[i];
                if (item.VisualIndexEnd < lifeVisual)
                    continue;

                recentExtreme = isLong ? Mathf.Max(recentExtreme, item.High) : Mathf.Min(recentExtreme, item.Low);
                if (item.VisualIndexEnd >= recentVisual)
                {
                    recentBuy += item.BuyVolume;
                    recentSell += item.SellVolume;
                    recentRange += item.High > 0f ? (item.High - item.Low) / item.High * 100f : 0f;
                    recentCount++;

                    // For a long, a rejection bar closes down with its high below the best high so
                    // far. For a short, it closes up with its low above the best low so far. The
                    // best value is updated before this test, so it includes the current bar.
                    bool rejectBar = isLong
                        ? item.High < recentExtreme && item.Close < item.Open
                        : item.Low > recentExtreme && item.Close > item.Open;
                    if (rejectBar)
                        rejectionBars++;
                }
                else
                {
                    olderBuy += item.BuyVolume;
                    olderSell += item.SellVolume;
                }
            }

            if (activeAggregateValid && activeAggregate.VisualIndexEnd >= lifeVisual)
            {
                recentExtreme = isLong ? Mathf.Max(recentExtreme, activeAggregate.High) : Mathf.Min(recentExtreme, activeAggregate.Low);
                if (activeAggregate.VisualIndexEnd >= recentVisual)
                {
                    recentBuy += activeAggregate.BuyVolume;
                    recentSell += activeAggregate.SellVolume;
                    recentRange += activeAggregate.High > 0f ? (activeAggregate.High - activeAggregate.Low) / activeAggregate.High * 100f : 0f;
                    recentCount++;
                }
            }

            float profit = isLong ? LastPrice - entryPrice : entryPrice - LastPrice;
            float tpDistance = isLong ? takeProfitPrice - entryPrice : entryPrice - takeProfitPrice;
            // Progress to the take-profit, from 0 to 100 %. Without a take-profit beyond the
            // entry, 0.3 % of the entry price stands in as the target distance. Example: entry
            // 100, target 102 and price 101 give 50 %.
            float profitProgressPct = tpDistance > 0f
                ? Mathf.Clamp01(profit / tpDistance) * 100f
                : Mathf.Clamp01(profit / Mathf.Max(entryPrice * 0.003f, 0.000001f)) * 100f;

            float recentTotal = recentBuy + recentSell;
            float recentDelta = recentTotal > 0f ? (recentBuy - recentSell) / recentTotal * 100f : 0f;
            float olderTotal = olderBuy + olderSell;
            float olderDelta = olderTotal > 0f ? (olderBuy - olderSell) / olderTotal * 100f : 0f;
            // Flow pressure is net selling for a long and net buying for a short. Adverse flow
            // measures how far recent flow has turned against the position compared with the older
            // part of the window.
            float flowPressurePct = isLong ? -recentDelta : recentDelta;
            float adverseFlow = isLong ? Mathf.Max(0f, olderDelta - recentDelta) : Mathf.Max(0f, recentDelta - olderDelta);
            float bookForWhalePct = CalculateBookSupportPercent(LastPrice);
            // Book pressure is the share of nearby book value on the side against the position.
            float bookPressurePct = isLong ? 100f - bookForWhalePct : bookForWhalePct;
            // Thin push is a large recent range on light volume, weighted by progress and reaching
            // full weight at 50 % progress.
            float thinPushPct = Mathf.Clamp01(recentRange / Mathf.Max(0.0001f, recentTotal * 0.018f)) * Mathf.Clamp01(profitProgressPct / 50f) * 100f;
            float rejectPct = recentCount > 0 ? Mathf.Clamp01(rejectionBars / Mathf.Max(1f, recentCount)) * 100f : 0f;
            float tpProximityPct = Mathf.Clamp01(profitProgressPct / 100f) * 100f;

            // The weights add to 105, and the result is clamped to 100.
            float pressure =
                Mathf.Clamp01(profitProgressPct / 100f) * 18f +
                Mathf.Clamp01((flowPressurePct + 20f) / 70f) * 24f +
                Mathf.Clamp01(adverseFlow / 80f) * 18f +
                Mathf.Clamp01(bookPressurePct / 100f) * 15f +
                Mathf.Clamp01(thinPushPct / 100f) * 12f +
                Mathf.Clamp01(rejectPct / 100f) * 10f +
                Mathf.Clamp01(tpProximityPct / 100f) * 8f;
            pressure = Mathf.Clamp(pressure, 0f, 100f);

            string status = BuildExitPressureStatus(pressure, flowPressurePct, profitProgressPct, bookPressurePct);
            // Flow pressure is reported clamped to 0..100, while the raw value still feeds the
            // status.
            return new ExitPressureMetric(true, pressure, profitProgressPct, Mathf.Clamp(flowPressurePct, 0f, 100f), bookPressurePct, thinPushPct, tpProximityPct, status);
        }

        /// <summary>
        /// Grades how well an open position's rebound is going from entry onward, treating the last
        /// 24 s as recent. It needs a positive price and entry and at least two aggregates, else it
        /// returns WAIT with no data.
        /// </summary>
        public ReboundQualityV2Metric CalculateReboundQualityV2Metric(bool isLong, float entryPrice, float takeProfitPrice, float stopLossPrice, float entryVisualIndex)
        {
            if (LastPrice <= 0f || entryPrice <= 0f || TwoSecondAggregates == null || TwoSecondAggregates.Count < 2)
                return new ReboundQualityV2Metric(false, 0f, 0f, 0f, 0f, 0f, "WAIT");

            float currentVisual = UseExternalFeed ? ExternalVisualCursor : TotalTicksGenerated;
            float tps = VisualTicksPerSecond;
            float lifeVisual = Mathf.Max(0f, entryVisualIndex);
            float recentVisual = currentVisual - 24f * tps;
            float recentBuy = 0f;
            float recentSell = 0f;
            float totalBuy = 0f;
            float totalSell = 0f;
            float favorableExtreme = entryPrice;
            float adverseExtreme = entryPrice;
            int recentCount = 0;
            int favorableFlowBars = 0;

            for (int i = 0; i < TwoSecondAggregates.Count; i++)
            {
                MarketAggregate item = TwoSecondAggregates[i];
                if (item.VisualIndexEnd < lifeVisual)
                    continue;

                favorableExtreme = isLong ? Mathf.Max(favorableExtreme, item.High) : Mathf.Min(favorableExtreme, item.Low);
                adverseExtreme = isLong ? Mathf.Min(adverseExtreme, item.Low) : Mathf.Max(adverseExtreme, item.High);
                totalBuy += item.BuyVolume;
                totalSell += item.SellVolume;

                if (item.VisualIndexEnd >= recentVisual)
                {
                    recentBuy += item.BuyVolume;
                    recentSell += item.SellVolume;
                    recentCount++;
                    if (isLong ? item.Close >= item.Open : item.Close <= item.Open)
                        favorableFlowBars++;
                }
            }

            if (activeAggregateValid && activeAggregate.VisualIndexEnd >= lifeVisual)
            {
                favorableExtreme = isLong ? Mathf.Max(favorableExtreme, activeAggregate.High) : Mathf.Min(favorableExtreme, activeAggregate.Low);
                adverseExtreme = isLong ? Mathf.Min(adverseExtreme, activeAggregate.Low) : Mathf.Max(adverseExtreme, activeAggregate.High);
                totalBuy += activeAggregate.BuyVolume;
                totalSell += activeAggregate.SellVolume;
                if (activeAggregate.VisualIndexEnd >= recentVisual)
                {
                    recentBuy += activeAggregate.BuyVolume;
                    recentSell += activeAggregate.SellVolume;
                    recentCount++;
                    if (isLong ? activeAggregate.Close >= activeAggregate.Open : activeAggregate.Close <= activeAggregate.Open)
                        favorableFlowBars++;
                }
            }

            float profit = isLong ? LastPrice - entryPrice : entryPrice - LastPrice;
            float tpDistance = isLong ? takeProfitPrice - entryPrice : entryPrice - takeProfitPrice;
            float slDistance = isLong ? entryPrice - stopLossPrice : stopLossPrice - entryPrice;
            float favorableMove = isLong ? favorableExtreme - entryPrice : entryPrice - favorableExtreme;
            float adverseMove = isLong ? entryPrice - adverseExtreme : adverseExtreme - entryPrice;
            // Progress may be negative or run past the target, and is clamped to -100..140 %.
            float profitProgressPct = tpDistance > 0f ? Mathf.Clamp(profit / tpDistance * 100f, -100f, 140f) : Mathf.Clamp(profit / Mathf.Max(entryPrice * 0.003f, 0.000001f) * 100f, -100f, 140f);
            // Structure is how much of the best favourable move is still held. Example: a long
            // from 100 with best 101.5 and price 101 gives 66.7 %. With no favourable move yet, it
            // is 50 % at break-even and 0 at a loss of 0.1 % of entry.
            float structurePct = favorableMove > 0f ? Mathf.Clamp01(profit / Mathf.Max(0.000001f, favorableMove)) * 100f : Mathf.Clamp01((profit / Mathf.Max(entryPrice * 0.001f, 0.000001f) + 1f) * 0.5f) * 100f;

            float recentTotal = recentBuy + recentSell;
            float recentDelta = recentTotal > 0f ? (recentBuy - recentSell) / recentTotal * 100f : 0f;
            float totalTotal = totalBuy + totalSell;
            float totalDelta = totalTotal > 0f ? (totalBuy - totalSell) / totalTotal * 100f : 0f;
            float favorableDelta = isLong ? recentDelta : -recentDelta;
            float favorableTotalDelta = isLong ? totalDelta : -totalDelta;
            // Flow quality weights recent net flow in the position's favour at 70 % and whole-life
            // net flow at 30 %.
            float flowQualityPct = Mathf.Clamp01((favorableDelta + 35f) / 95f) * 70f + Mathf.Clamp01((favorableTotalDelta + 25f) / 85f) * 30f;
            float bookSupportPct = CalculateBookSupportPercent(LastPrice);
            float bookQualityPct = isLong ? bookSupportPct : 100f - bookSupportPct;
            // The adverse penalty is the worst move against the position as a share of the stop
            // distance, or of 0.3 % of entry when no stop lies beyond the entry.
            float adversePenaltyPct = slDistance > 0f ? Mathf.Clamp01(adverseMove / slDistance) * 100f : Mathf.Clamp01(adverseMove / Mathf.Max(entryPrice * 0.003f, 0.000001f)) * 100f;
            float directionalFlowPct = recentCount > 0 ? Mathf.Clamp01((float)favorableFlowBars / Mathf.Max(1f, (float)recentCount)) * 100f : 50f;
            // Higher is better here despite the name. It blends structure, the share of recent
            // bars closing in the position's favour, and distance from the adverse limit.
            float structurePenaltyPct = Mathf.Clamp(structurePct * 0.52f + directionalFlowPct * 0.24f + (100f - adversePenaltyPct) * 0.24f, 0f, 100f);

            // The score blends progress (mapped so -20 % is 0 and 90 % is full), structure, flow,
            // book and a structure bonus, clamped to 0..100.
            float score = Mathf.Clamp(
                Mathf.Clamp01((profitProgressPct + 20f) / 110f) * 100f * 0.25f +
                structurePenaltyPct * 0.28f +
                flowQualityPct * 0.22f +
                bookQualityPct * 0.15f +
                Mathf.Clamp01(structurePct / 100f) * 10f,
                0f, 100f);

            string status = BuildReboundQualityV2Status(score, profitProgressPct, structurePenaltyPct, flowQualityPct);
            return new ReboundQualityV2Metric(true, score, Mathf.Clamp(profitProgressPct, -100f, 140f), flowQualityPct, structurePenaltyPct, bookQualityPct, status);
        }

        /// <summary>
        /// Checks run from most to least severe, and the first match wins. Strong flow pressure
        /// combined with heavy book pressure reads as DANGER REVERSAL at any score. The second
        /// argument receives flowPressurePct.
        /// </summary>
        private static string BuildExitPressureStatus(float pressure, float adverseFlow, float profitProgress, float bookPressure)
        {
            if (pressure >= 83f || (adverseFlow >= 55f && bookPressure >= 65f))
                return "DANGER REVERSAL";
            if (pressure >= 66f)
                return "EXIT NOW";
            if (pressure >= 46f || profitProgress >= 85f)
                return "TAKE PROFIT";
            if (pressure >= 26f)
                return "TRIM";
            return "HOLD";
        }

        /// <summary>
        /// Failure conditions come first, so progress below -18 % is FAIL at any score.
        /// </summary>
        private static string BuildReboundQualityV2Status(float score, float profitProgress, float structure, float flowQuality)
        {
            if (profitProgress < -18f || (structure < 28f && flowQuality < 38f))
                return "FAIL";
            if (score < 38f || structure < 34f)
                return "FADE";
            if (score >= 76f && profitProgress >= 42f && flowQuality >= 58f)
                return "STRONG";
            if (score >= 58f)
                return "GOOD";
            return "HOLD";
        }

        /// <summary>
        /// Share of book value on the bid within 1 % below mid, against the ask within 1 % above.
        /// It returns 50 when there is no book, no mid or no value. Example: bids worth 995 and
        /// asks worth 502.5 give 66.4 %.
        /// </summary>
        private float CalculateBookSupportPercent(float mid)
        {
            if (Bids == null || Asks == null || mid <= 0f)
                return 50f;

            float bidValue = 0f;
            float askValue = 0f;
            float low = mid * 0.99f;
            float high = mid * 1.01f;

            for (int i = 0; i < Bids.Length; i++)
            {
                if (Bids[i].Price >= low && Bids[i].Price <= mid && Bids[i].Size > 0f)
                    bidValue += Bids[i].Price * Bids[i].Size;
                if (Asks[i].Price <= high && Asks[i].Price >= mid && Asks[i].Size > 0f)
                    askValue += Asks[i].Price * Asks[i].Size;
            }

            float total = bidValue + askValue;
            return total > 0f ? bidValue / total * 100f : 50f;
        }

        /// <summary>
        /// Order matters: small drops return FORMING first, then risky patterns, then absorbing,
        /// tradable and rebounding.
        /// </summary>
        private static string BuildDumpReboundStatus(float dropPct, float recoveryPct, float absorption, float voidScore, float fizzle, float score, float bookSupport)
        {
            if (dropPct < 0.45f)
                return "FORMING";
            if (fizzle >= 62f && recoveryPct < 38f)
                return "RISKY";
            if (dropPct >= 1.6f && score < 28f && bookSupport < 44f)
                return "RISKY";
            if (absorption >= 58f && recoveryPct < 45f)
                return "ABSORBING";
            if (score >= 62f && recoveryPct >= 28f)
                return "TRADABLE";
            if (voidScore >= 42f && recoveryPct < 24f)
                return "FORMING";
            if (recoveryPct >= 18f && score >= 38f)
                return "REBOUNDING";
            return "FORMING";
        }

        /// <summary>
        /// Drops under 0.55 % wait, and high scam risk or fizzle marks BAD before any score test.
        /// </summary>
        private static string BuildDumpQualityV2Status(float score, float dropPct, float absorption, float fizzle, float scamRisk)
        {
            if (dropPct < 0.55f)
                return "WAIT";
            if (scamRisk >= 72f || fizzle >= 68f)
                return "BAD";
            if (score >= 78f && absorption >= 62f && scamRisk <= 42f)
                return "A+";
            if (score >= 62f)
                return "GOOD";
            if (score >= 44f)
                return "OK";
            return "WEAK";
        }

        /// <summary>
        /// Each count gets +1, so an empty history is 50/50, and the latest outcome adds 2.5 to
        /// buyback or 3.5 to scam. Example: 3 buybacks, 1 scam and a last outcome of scam give 5.5
        /// / (4 + 5.5) = 57.9 % scam, status Risk.
        /// </summary>
        private static DumpScamMetric BuildDumpScamMetric(DumpStats stats, bool isFallback)
        {
            float buybackWeight = stats.BuybackCount + 1f;
            float scamWeight = stats.ScamCount + 1f;

            if (stats.LastOutcome > 0)
                buybackWeight += 2.5f;
            else if (stats.LastOutcome < 0)
                scamWeight += 3.5f;

            float scamProbability = Mathf.Clamp01(scamWeight / Mathf.Max(0.0001f, buybackWeight + scamWeight)) * 100f;
            return new DumpScamMetric(true, isFallback, stats.DumpCount, stats.BuybackCount, stats.ScamCount, scamProbability, GetDumpScamStatus(scamProbability));
        }

        /// <summary>
        /// Thresholds run from most to least severe; below 28 % reads as Buyback.
        /// </summary>
        private static string GetDumpScamStatus(float scamProbability)
        {
            if (scamProbability >= 82f) return "Danger";
            if (scamProbability >= 64f) return "Scam";
            if (scamProbability >= 46f) return "Risk";
            if (scamProbability >= 28f) return "Watch";
            return "Buyback";
        }

        /// <summary>
        /// Same data choice as CaptureDumpInput, but reading the live buffers directly.
        /// </summary>
        private static DumpStats AnalyzeDumpStats(SymbolMarketCache cache)
        {
            if (cache == null)
                return new DumpStats();

            if (cache.Candles != null && cache.Candles.Count >= 8)
                return AnalyzeCandleDumpStats(cache.Candles);
            if (cache.Ticks != null && cache.Ticks.Count >= 40)
                return AnalyzeTickDumpStats(cache.Ticks);

            return new DumpStats();
        }

        /// <summary>
        /// Walks candles while keeping a running high; a bar whose low is 2 % or more below it
        /// starts a dump. DumpOutcomeIndex.Resolve is then asked about the following bars, with an
        /// upper level halfway back up the drop, a lower level 35 % of the drop below the low, and
        /// a 900 s limit. Example: high 100 and low 97 give levels 98.5 and 95.95.
        /// </summary>
        private static DumpStats AnalyzeCandleDumpStats(IReadOnlyList<HistoricalCandle> candles)
        {
            DumpStats stats = new DumpStats();
            DumpOutcomeIndex index = null;
            // The running high starts from the first candle's open or high, whichever is larger.
            float localHigh = Math.Max(candles[0].Open, candles[0].High);
            for(int i = 1; i < candles.Count; i++)
            {
                HistoricalCandle bar = candles[i];
                if (bar.High > localHigh) localHigh = bar.High;
                if (localHigh <= 0f || bar.Low > localHigh * 0.98f) continue;
                // The index is built once, on the first dump, and reused.
                if (index == null) index = new DumpOutcomeIndex(candles.Count, k => candles[k].High, k => candles[k].Low, k => candles[k].Time);
                float low = bar.Low, range = localHigh - low;
                int outcome = index.Resolve(i + 1, low + range * 0.5f, low - range * 0.35f, bar.Time, 15f * 60f, out int next);
                // An unresolved dump (outcome 0) is skipped, and the walk continues from the next
                // bar.
                if (outcome == 0) continue;
                stats.AddOutcome(outcome);
                // After a resolved dump, the walk jumps to the resolving bar, the loop's increment
                // moves past it, and the running high is reset from that bar, so one move is
                // counted once.
                i = next;
                localHigh = Mathf.Max(candles[next].Close, candles[next].High);
            }
            return stats;
        }

        /// <summary>
        /// Same walk over tick prices, where the high and low of a tick are both its price.
        /// </summary>
        private static DumpStats AnalyzeTickDumpStats(IReadOnlyList<MarketTick> ticks)
        {
            DumpStats stats = new DumpStats();
            DumpOutcomeIndex index = null;
            float localHigh = ticks[0].Price;
            for (int i = 1; i < ticks.Count; i++)
            {
                MarketTick tick = ticks[i];
                if (tick.Price > localHigh) localHigh = tick.Price;
                if (localHigh <= 0f || tick.Price > localHigh * 0.98f) continue;
                if (index == null)
                    index = new DumpOutcomeIndex(ticks.Count, k => ticks[k].Price, k => ticks[k].Price, k => ticks[k].Time);
                float low = tick.Price, range = localHigh - low;
                int outcome = index.Resolve(i + 1, low + range * 0.5f, low - range * 0.35f, tick.Time, 15f * 60f, out int next);
                if (outcome == 0) continue;
                stats.AddOutcome(outcome);
                i = next;
                localHigh = ticks[next].Price;
            }
            return stats;
        }

        /// <summary>
        /// Returns or creates the cache for a symbol resolved through ResolvePaperSymbol.
        /// </summary>
        private MarketSimulator.SymbolMarketCache GetOrCreateCache(string symbol)
        {
            return GetOrCreateCache(ResolvePaperSymbol(symbol));
        }

        /// <summary>
        /// Returns the instrument's cache, creating it with a new session and lifetime id when
        /// missing. If the instrument has an open tab and a parked cache, the parked one is taken
        /// out: it is restored when it was closed at most 1800 s ago, and discarded otherwise.
        /// </summary>
        private MarketSimulator.SymbolMarketCache GetOrCreateCache(
            InstrumentKey instrument)
        {
            string normalized=instrument.Symbol ?? string.Empty;
            if (Tabs.Contains(instrument) &&
                recentlyClosed.TryGetValue(instrument, out var cache))
            {
                bool resume=Time.unscaledTime-recentlyClosedAt[instrument]<=1800f;
                recentlyClosed.Remove(instrument); recentlyClosedAt.Remove(instrument);
                if(resume)
                {
                    // A detached cache, kept while its data was required, may have gained detect
                    // lines. These are copied into the restored cache, re-projected from their
                    // times when both times are set and the restored cache has a timebase;
                    // otherwise they keep their stored positions.
                    if(symbolCaches.TryGetValue(instrument,out var detachedCache) &&
                       !ReferenceEquals(detachedCache,cache))
                        for(int i=0;i<detachedCache.DetectLines.Count;i++)
                        {
                            var line=detachedCache.DetectLines[i];
                            float startVisual=line.StartVisualIndex,endVisual=line.EndVisualIndex;
                            if(line.StartTimeMs>0 && line.EndTimeMs>line.StartTimeMs &&
                               cache.HasVisualTimebase)
                            {
                                float tps=Mathf.Max(1f,externalVisualTicksPerSecond);
                                startVisual=cache.VisualAnchorCursor+
                                    (line.StartTimeMs-cache.VisualAnchorMs)/1000f*tps;
                                endVisual=cache.VisualAnchorCursor+
                                    (line.EndTimeMs-cache.VisualAnchorMs)/1000f*tps;
                            }
                            ReplaceDetectLine(cache,new DetectLineMark(line.Id,line.Time,
                                line.DetectName,startVisual,endVisual,line.StartPrice,
                                line.EndPrice,line.StartTimeMs,line.EndTimeMs,
                                line.MeasureDropHeight));
                        }
                    // The restored cache gets new lifetime and session ids and replaces the
                    // detached one.
                    cache.ChartLifetimeId=++nextChartLifetimeId;
                    AdvanceChartSession(cache);
                    symbolCaches[instrument]=cache;
                    ChartTelemetry.Log("chart_recently_closed_restored",normalized,
                        "trades="+cache.RenderTrades.Count);
                }
            }
            // A missing cache, including the case after a discarded parked one, is created fresh.
            if (!symbolCaches.TryGetValue(instrument, out cache))
            {
                cache = new SymbolMarketCache(instrument, maxTicks);
                AdvanceChartSession(cache);
                cache.ChartLifetimeId = ++nextChartLifetimeId;
                symbolCaches[instrument] = cache;
            }
            return cache;
        }

        /// <summary>
        /// Gives the cache the next process-wide session id; Interlocked lets any thread advance
        /// the counter. If the counter wraps to a non-positive value, it throws instead of reusing
        /// ids.
        /// </summary>
        private static void AdvanceChartSession(SymbolMarketCache cache)
        {
            if (cache == null)
                return;

            int session = System.Threading.Interlocked.Increment(ref nextChartSessionId);
            if (session <= 0)
                throw new InvalidOperationException(
                    "Chart session identity exhausted; restart required.");
            cache.ChartSessionId = session;
        }

        /// <summary>
        /// Points the public buffers at the cache's buffers and copies its scalars in; from then
        /// on, the public properties read this cache.
        /// </summary>
        private void BindCache(SymbolMarketCache cache)
        {
            Ticks = cache.Ticks;
            QuoteTicks = cache.QuoteTicks;
            TradeMarkers = cache.TradeMarkers;
            Candles = cache.Candles;
            TwoSecondAggregates = cache.TwoSecondAggregates;
            Liquidations = cache.Liquidations;
            DetectLines = cache.DetectLines;
            Bids = cache.Bids;
            Asks = cache.Asks;

            LastPrice = cache.LastPrice;
            LastTradablePrice = cache.LastTradablePrice;
            LastTradablePriceTimeMs = cache.LastTradablePriceTimeMs;
            lastTradablePriceRealtime = cache.LastTradablePriceRealtime;
            SessionHigh = cache.SessionHigh;
            SessionLow = cache.SessionLow;
            TotalTicksGenerated = cache.TotalTicksGenerated;
            UseExternalFeed = cache.UseExternalFeed;
            ExternalFeedName = cache.ExternalFeedName;
            ExternalVisualCursor = cache.ExternalVisualCursor;
            VisualAnchorMs = cache.VisualAnchorMs;
            VisualAnchorCursor = cache.VisualAnchorCursor;
            HasVisualTimebase = cache.HasVisualTimebase;
            fractionalTicks = cache.FractionalTicks;
            externalTickProgress = cache.ExternalTickProgress;
            trend = cache.Trend;
            activeAggregate = cache.ActiveAggregate;
            activeAggregateValid = cache.ActiveAggregateValid;
        }

        /// <summary>
        /// Writes the public buffer references and scalars back into the active cache, so the cache
        /// holds whatever the properties currently reference.
        /// </summary>
        private void SaveActiveCache()
        {
            if (activeCache == null)
                return;

            activeCache.Ticks = Ticks;
            activeCache.QuoteTicks = QuoteTicks;
            activeCache.TradeMarkers = TradeMarkers;
            activeCache.Candles = Candles;
            activeCache.TwoSecondAggregates = TwoSecondAggregates;
            activeCache.Liquidations = Liquidations;
            activeCache.DetectLines = DetectLines;
            activeCache.Bids = Bids;
            activeCache.Asks = Asks;
            SaveActiveScalars();
        }

        /// <summary>
        /// Scalar half of SaveActiveCache.
        /// </summary>
        private void SaveActiveScalars()
        {
            if (activeCache == null)
                return;

            activeCache.LastPrice = LastPrice;
            activeCache.LastTradablePrice = LastTradablePrice;
            activeCache.LastTradablePriceTimeMs = LastTradablePriceTimeMs;
            activeCache.LastTradablePriceRealtime = lastTradablePriceRealtime;
            activeCache.SessionHigh = SessionHigh;
            activeCache.SessionLow = SessionLow;
            activeCache.TotalTicksGenerated = TotalTicksGenerated;
            activeCache.UseExternalFeed = UseExternalFeed;
            activeCache.ExternalFeedName = ExternalFeedName;
            activeCache.ExternalVisualCursor = ExternalVisualCursor;
            activeCache.VisualAnchorMs = VisualAnchorMs;
            activeCache.VisualAnchorCursor = VisualAnchorCursor;
            activeCache.HasVisualTimebase = HasVisualTimebase;
            activeCache.FractionalTicks = fractionalTicks;
            activeCache.ExternalTickProgress = externalTickProgress;
            activeCache.Trend = trend;
            activeCache.ActiveAggregate = activeAggregate;
            activeCache.ActiveAggregateValid = activeAggregateValid;
        }

        /// <summary>
        /// Mirrors the scalars of a cache that was just written, but only when it is the active
        /// one; calls for other caches do nothing.
        /// </summary>
        private void SyncActiveCacheScalars(SymbolMarketCache cache)
        {
            if (cache != activeCache)
                return;

            LastPrice = cache.LastPrice;
            LastTradablePrice = cache.LastTradablePrice;
            LastTradablePriceTimeMs = cache.LastTradablePriceTimeMs;
            lastTradablePriceRealtime = cache.LastTradablePriceRealtime;
            SessionHigh = cache.SessionHigh;
            SessionLow = cache.SessionLow;
            TotalTicksGenerated = cache.TotalTicksGenerated;
            UseExternalFeed = cache.UseExternalFeed;
            ExternalFeedName = cache.ExternalFeedName;
            ExternalVisualCursor = cache.ExternalVisualCursor;
            VisualAnchorMs = cache.VisualAnchorMs;
            VisualAnchorCursor = cache.VisualAnchorCursor;
            HasVisualTimebase = cache.HasVisualTimebase;
            fractionalTicks = cache.FractionalTicks;
            externalTickProgress = cache.ExternalTickProgress;
            trend = cache.Trend;
            activeAggregate = cache.ActiveAggregate;
            activeAggregateValid = cache.ActiveAggregateValid;
        }

        /// <summary>
        /// Sets the data flag and saves in the same step, so the cache also stores the mirrored
        /// state.
        /// </summary>
        private void MarkActiveCache(bool hasExternalData)
        {
            if (activeCache == null)
                return;

            activeCache.HasExternalData = hasExternalData;
            SaveActiveCache();
        }

        /// <summary>
        /// Clears the target list, then copies only levels with a positive price and size.
        /// </summary>
        private static void CopyBookLevels(BookLevel[] source, List<BookLevelSnapshot> target)
        {
            target.Clear();
            if (source == null)
                return;

            for (int i = 0; i < source.Length; i++)
            {
                if (source[i].Price <= 0f || source[i].Size <= 0f)
                    continue;

                target.Add(new BookLevelSnapshot
                {
                    Price = source[i].Price,
                    Size = source[i].Size
                });
            }
        }

        /// <summary>
        /// Empties every target level, then copies as many saved levels as fit.
        /// </summary>
        private static void RestoreBookLevels(List<BookLevelSnapshot> source, BookLevel[] target)
        {
            if (target == null)
                return;

            for (int i = 0; i < target.Length; i++)
                target[i] = default(BookLevel);
            if (source == null)
                return;

            int count = Mathf.Min(source.Count, target.Length);
            for (int i = 0; i < count; i++)
                target[i] = new BookLevel(source[i].Price, source[i].Size);
        }

        /// <summary>
        /// Scoped paper keys are returned unchanged; anything else is trimmed and upper-cased, and
        /// null becomes an empty string.
        /// </summary>
        private static string NormalizeSymbol(string symbol)
        {
            return PaperInstrumentIdentity.IsScoped(symbol)
                ? symbol
            : (symbol ?? string.Empty).Trim().ToUpperInvariant();
        }
    }
}
