/*
 * Keeps per-symbol trades and candles in memory, buffers each new record as a text line, and hands
 * those lines to a background writer that appends them to per-symbol hourly .tsv files under a day
 * folder. Instruments are mapped to a storage key first, and the same normalized key names both
 * the in-memory SymbolCache and the directory on disk. The disk loaders read those files back into
 * the same SymbolCache, filtered by time window and by the remembered trade keys or the candles
 * already held.
 * Update drives a flush about every two seconds and a memory census every minute. The merge
 * helpers compare fetched history against cached trades by a time, price, size and side
 * fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Lynx.ChartData.Contracts;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class MarketDataCache : MonoBehaviour
    {
        /// <summary>
        /// Hours of trades and candles kept in memory, counted back from the wall clock when
        /// pruning; values below 1 are treated as 1.
        /// </summary>
        public int retentionHours = 6;
        /// <summary>
        /// Per-symbol trade slots, raised to at least 1000 when a SymbolCache is created, so
        /// changing it only affects symbols seen afterwards.
        /// </summary>
        public int tradeCapacityPerSymbol = DefaultTradeCapacityPerSymbol;
        /// <summary>
        /// Per-symbol candle slots, raised to at least 60 when a SymbolCache is created.
        /// </summary>
        public int candleCapacityPerSymbol = DefaultCandleCapacityPerSymbol;

        private const int DefaultTradeCapacityPerSymbol = 500000;
        private const int DefaultCandleCapacityPerSymbol = 12000;
        /// <summary>
        /// A symbol whose pending trade or candle lines reach this count is flushed at once instead
        /// of waiting for the next timed flush.
        /// </summary>
        private const int MaxBufferedLinesPerSymbol = 2048;
        /// <summary>
        /// Size of the first-in, first-out window of trade keys used to reject duplicates; a key
        /// older than this many newer keys is forgotten and would be accepted again.
        /// </summary>
        private const int MaxTradeKeysPerSymbol = 600000;
        /// <summary>
        /// Upper bound on the live-only trade buffer, which is also never larger than the main
        /// trade capacity.
        /// </summary>
        private const int SignalHotTradeCapacityPerSymbol = 50000;
        private const float FlushIntervalSeconds = 2f;
        /// <summary>
        /// Files are deleted by last write time after this many hours, two more than the default
        /// in-memory retention.
        /// </summary>
        private const int DiskRetentionHours = 8;
        /// <summary>
        /// Total read attempts; the sleeps between them are 5, 10 and 20 ms (5 &lt;&lt; attempt),
        /// and a fourth failure propagates.
        /// </summary>
        private const int DiskIoRetryCount = 4;

        /// <summary>
        /// Keyed by normalized symbol or storage key; each SymbolCache object also serves as the
        /// lock for its own trade data.
        /// </summary>
        private readonly Dictionary<string, SymbolCache> caches = new Dictionary<string, SymbolCache>(128);
        /// <summary>
        /// Reused by PruneMemory to avoid a new list on every prune.
        /// </summary>
        private readonly List<CachedMarketTrade> scratch = new List<CachedMarketTrade>(8192);
        /// <summary>
        /// Reused by PruneCandles in the same way as scratch.
        /// </summary>
        private readonly List<CachedMarketCandle> candleScratch = new List<CachedMarketCandle>(2048);
        private string rootDirectory;
        private string candleRootDirectory;
        private float nextFlushTime;
        private float nextMemoryCensusTime;
        private OrderedCacheWriter diskWriter;
        private int lastDiskLoadCount;
        private int lastCandleDiskLoadCount;

        /// <summary>
        /// Legacy instruments keep the bare symbol as their key, so their directories are named by
        /// symbol alone. Every other instrument gets "VENUE_" plus hex-encoded exchange, the
        /// numeric environment, and hex-encoded market type and symbol. Because hex digits,
        /// underscores and digits are unchanged by NormalizeSymbol, this key survives the later
        /// trim and upper-casing intact.
        /// </summary>
        internal static string InstrumentStorageKey(InstrumentKey instrument)
        {
            if (!instrument.IsValid) throw new ArgumentException("Invalid cache instrument.");
            if (instrument.Equals(LegacyBybitMarket.Instrument(instrument.Symbol))) return instrument.Symbol;
            return "VENUE_" + Encode(instrument.Venue.Exchange) + "_" +
                   ((int)instrument.Venue.Environment).ToString(CultureInfo.InvariantCulture) + "_" +
                   Encode(instrument.MarketType) + "_" + Encode(instrument.Symbol);
        }

        /// <summary>
        /// Each UTF-8 byte becomes two uppercase hex digits with the dashes removed, so the result
        /// holds only 0-9 and A-F and cannot contain path separators or underscores that would blur
        /// field boundaries.
        /// </summary>
        private static string Encode(string value) { return BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(value)).Replace("-", string.Empty); }

        /// <summary>
        /// Converts a validated envelope into the string-keyed path below; price and size narrow to
        /// float, and the exchange trade id is preferred as the dedupe id, falling back to
        /// StableKey when it is empty.
        /// </summary>
        public void RecordTrade(MarketTradeEnvelope trade)
        {
            if (!trade.IsValid) throw new ArgumentException("Invalid cached trade.");
            RecordTrade(InstrumentStorageKey(trade.Instrument), trade.EventTimeMs, (float)trade.Price, (float)trade.Size, trade.Side == TradeSide.Buy, string.IsNullOrEmpty(trade.ExchangeTradeId) ? trade.StableKey : trade.ExchangeTradeId);
        }

        /// <summary>
        /// Loads the window from disk into the cache, copies it sorted by time, and rebuilds
        /// envelopes for the scope's instrument and session; the cached TradeId fills both id
        /// arguments, and rows that TryCreate rejects are dropped without error.
        /// </summary>
        public async Task<MarketTradeEnvelope[]> LoadInstrumentHistoryAsync(ChartSessionScope scope, long startMs, long endMs, CancellationToken token)
        {
            if (!scope.IsValid) throw new ArgumentException("Invalid restore scope.");
            var raw = new List<CachedMarketTrade>();
            await LoadAndCopyRecentAsync(InstrumentStorageKey(scope.Instrument), startMs, endMs, raw, token);
            token.ThrowIfCancellationRequested();
            var output = new List<MarketTradeEnvelope>(raw.Count);
            foreach (var item in raw)
                if (MarketTradeEnvelope.TryCreate(scope.Instrument, item.TradeId, item.TradeId, item.TimeMs, endMs, item.Price, item.Size, item.IsBuy ? TradeSide.Buy : TradeSide.Sell, MarketDataOrigin.Snapshot, scope.ChartSessionId, scope.FeedGeneration, 0, out var envelope, out _)) output.Add(envelope);
            return output.ToArray();
        }

        /// <summary>
        /// Takes a snapshot of cached trades in the window first, then returns only the snapshot
        /// entries the cache does not already hold.
        /// </summary>
        public MarketTradeEnvelope[] MissingHistory(InstrumentKey instrument, MarketTradeEnvelope[] snapshot, long afterMs, long beforeMs)
        {
            var existing = new List<CachedMarketTrade>(); CopyRecentTrades(InstrumentStorageKey(instrument), afterMs, beforeMs, existing);
            return MergeHistory(instrument, snapshot, existing, afterMs, beforeMs);
        }

        /// <summary>
        /// Captures the cached trades once at call time; the returned function filters later pages
        /// against that capture, not against trades recorded afterwards.
        /// </summary>
        public Func<MarketTradeEnvelope[], MarketTradeEnvelope[]> BeginArchiveMerge(InstrumentKey instrument, long startMs, long endMs)
        { var existing = new List<CachedMarketTrade>(); CopyRecentTrades(InstrumentStorageKey(instrument), startMs, endMs, existing); return ArchiveMerger(instrument, existing); }

        /// <summary>
        /// Builds a stateful filter: ids and counts live in the closure and change with every page,
        /// so an id already returned by one page is dropped from later pages, and each cached
        /// direct row absorbs at most one matching archive row.
        /// </summary>
        internal static Func<MarketTradeEnvelope[], MarketTradeEnvelope[]> ArchiveMerger(InstrumentKey instrument, IEnumerable<CachedMarketTrade> existing)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var directCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            // Direct exchange rows outrank legacy prefixed duplicates of the same economic print.
            foreach (var item in existing)
            {
                // Cached rows whose id carries the "archive:" prefix are matched by id; all other
                // cached rows are matched by fingerprint count.
                if ((item.TradeId ?? string.Empty).StartsWith("archive:", StringComparison.Ordinal)) ids.Add(item.TradeId);
                else { var key = Fingerprint(item.TimeMs, item.Price, item.Size, item.IsBuy); directCounts.TryGetValue(key, out var count); directCounts[key] = count + 1; }
            }
            return page => {
                var output = new List<MarketTradeEnvelope>();
                foreach (var envelope in page)
                {
                    if (!envelope.Instrument.Equals(instrument)) throw new ArgumentException("History instrument mismatch.");
                    // HashSet.Add returns false for an id already seen in the cache or an earlier
                    // page, which skips the row.
                    if (ids.Add(envelope.ExchangeTradeId))
                    {
                        var key = Fingerprint(envelope.EventTimeMs, (float)envelope.Price, (float)envelope.Size, envelope.Side == TradeSide.Buy);
                        // A matching direct row is consumed: with two identical direct prints
                        // cached and three matching archive rows, the first two are absorbed and
                        // the third is returned.
                        if (directCounts.TryGetValue(key, out var count) && count > 0) directCounts[key] = count - 1; else output.Add(envelope);
                    }
                }
                return output.ToArray();
            };
        }

        /// <summary>
        /// Multiset difference by fingerprint, restricted to the inclusive window [afterMs,
        /// beforeMs] on both sides. If the cache holds one print "1000|1.5|2|True" and the snapshot
        /// holds two, one is returned.
        /// </summary>
        internal static MarketTradeEnvelope[] MergeHistory(InstrumentKey instrument, MarketTradeEnvelope[] snapshot, IEnumerable<CachedMarketTrade> existing, long afterMs, long beforeMs)
        {
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var item in existing)
            {
                // Cached trades outside the window are not counted, so they cannot hide snapshot
                // entries.
                if (item.TimeMs < afterMs || item.TimeMs > beforeMs) continue;
                var key = Fingerprint(item.TimeMs, item.Price, item.Size, item.IsBuy);
                counts.TryGetValue(key, out var count);
                counts[key] = count + 1;
            }
            var output = new List<MarketTradeEnvelope>();
            foreach (var envelope in snapshot)
            {
                // The instrument is checked before the window test, so a foreign entry throws even
                // when its time lies outside the window.
                if (!envelope.Instrument.Equals(instrument)) throw new ArgumentException("History instrument mismatch.");
                if (envelope.EventTimeMs < afterMs || envelope.EventTimeMs > beforeMs) continue;
                var key = Fingerprint(envelope.EventTimeMs, (float)envelope.Price, (float)envelope.Size, envelope.Side == TradeSide.Buy);
                if (counts.TryGetValue(key, out var matches) && matches > 0) counts[key] = matches - 1; else output.Add(envelope);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Uses round-trip ("R") float text so equal floats give equal keys. Envelope values are
        /// cast to float before this call to match how cached trades store them. Example: time
        /// 1000, price 1.5, size 2, buy gives "1000|1.5|2|True".
        /// </summary>
        private static string Fingerprint(long time, float price, float size, bool buy)
        { return time.ToString(CultureInfo.InvariantCulture) + "|" + price.ToString("R", CultureInfo.InvariantCulture) + "|" + size.ToString("R", CultureInfo.InvariantCulture) + "|" + buy.ToString(); }

        /// <summary>
        /// False when no writer has been created yet.
        /// </summary>
        public bool HasWritePressure { get { return diskWriter != null && diskWriter.UnderPressure; } }
        /// <summary>
        /// Returns true at once when no writer exists; otherwise waits up to the given milliseconds
        /// for queued writes.
        /// </summary>
        internal bool DrainWrites(int milliseconds = 10000) { return diskWriter == null || diskWriter.Drain(milliseconds); }
        /// <summary>
        /// Created lazily, so the first flush after OnDisable clears it builds a new one.
        /// </summary>
        private OrderedCacheWriter Writer { get { return diskWriter ?? (diskWriter = new OrderedCacheWriter()); } }

        public int SymbolCount { get { return caches.Count; } }
        public int LastDiskLoadCount { get { return lastDiskLoadCount; } }
        public int LastCandleDiskLoadCount { get { return lastCandleDiskLoadCount; } }
        public string RootDirectory { get { return rootDirectory; } }
        public string CandleRootDirectory { get { return candleRootDirectory; } }

        /// <summary>
        /// Only allowed before any cache exists, since data already in memory would otherwise be
        /// flushed to a different root than it came from.
        /// </summary>
        internal void ConfigureBenchmarkStorage(string directory)
        {
            if (caches.Count != 0) throw new InvalidOperationException("Storage cannot move after ingestion");
            rootDirectory = Path.Combine(directory, "market_ticks");
            candleRootDirectory = Path.Combine(directory, "market_candles");
            Directory.CreateDirectory(rootDirectory);
            Directory.CreateDirectory(candleRootDirectory);
        }

        /// <summary>
        /// The default storage lives under Unity's persistent data path; timers are seeded so the
        /// first flush comes two seconds and the first census sixty seconds after Awake.
        /// </summary>
        private void Awake()
        {
            rootDirectory = Path.Combine(Application.persistentDataPath, "TickTerminalBench", "market_ticks");
            candleRootDirectory = Path.Combine(Application.persistentDataPath, "TickTerminalBench", "market_candles");
            Directory.CreateDirectory(rootDirectory);
            Directory.CreateDirectory(candleRootDirectory);
            nextFlushTime = Time.unscaledTime + FlushIntervalSeconds;
            nextMemoryCensusTime = Time.unscaledTime + 60f;
        }

        /// <summary>
        /// Uses unscaled time so flushing keeps its pace when the game time scale is changed or
        /// zero. Each deadline is moved forward before the work runs.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime >= nextMemoryCensusTime)
            {
                nextMemoryCensusTime = Time.unscaledTime + 60f;
                RecordMemoryCensus();
            }
            if (Time.unscaledTime >= nextFlushTime)
            {
                nextFlushTime = Time.unscaledTime + FlushIntervalSeconds;
                FlushAll();
            }
        }

        /// <summary>
        /// Sums counts and capacities across all symbols, locking each cache while it is read, and
        /// logs one telemetry line with the managed heap size.
        /// </summary>
        private void RecordMemoryCensus()
        {
            long tradeCount = 0, tradeCapacity = 0, hotTradeCount = 0, hotTradeCapacity = 0, candleCount = 0, candleCapacity = 0, keys = 0, buffered = 0;
            foreach (var pair in caches) lock (pair.Value) {
                tradeCount += pair.Value.Trades.Count; tradeCapacity += pair.Value.Trades.Capacity;
                hotTradeCount += pair.Value.SignalHotTrades.Count; hotTradeCapacity += pair.Value.SignalHotTrades.Capacity;
                candleCount += pair.Value.Candles.Count; candleCapacity += pair.Value.Candles.Capacity;
                keys += pair.Value.TradeKeys.Count; buffered += pair.Value.BufferedLines.Count + pair.Value.BufferedCandleLines.Count;
            }
            ChartTelemetry.Log("memory_cache_census", "-", "symbols=" + caches.Count + " trades=" + tradeCount + " tradeSlots=" + tradeCapacity + " hotTrades=" + hotTradeCount + " hotSlots=" + hotTradeCapacity + " candles=" + candleCount + " candleSlots=" + candleCapacity + " keys=" + keys + " buffered=" + buffered + " managedBytes=" + GC.GetTotalMemory(false));
        }

        /// <summary>
        /// Flushes pending lines, waits for the writer up to the default 10 seconds, then disposes
        /// it. A timeout is only logged, so lines still queued at that point may not reach disk.
        /// </summary>
        private void OnDisable()
        {
            FlushAll();
            if (!DrainWrites()) Debug.LogError("Market cache writer did not drain before shutdown; source cache may be needed for recovery.");
            diskWriter?.Dispose();
            diskWriter = null;
        }

        /// <summary>
        /// Entry point for live trades. Rejects empty symbols and non-positive time, price or size,
        /// drops duplicates by key, and appends to both the main and the live-only buffer. The line
        /// is also queued for disk.
        /// </summary>
        public void RecordTrade(string symbol, long timeMs, float price, float size, bool isBuy, string tradeId = "")
        {
            var normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized) || timeMs <= 0 || price <= 0f || size <= 0f) return;

            var cache = GetOrCreateCache(normalized);
            var trade = new CachedMarketTrade(normalized, timeMs, price, size, isBuy, tradeId);
            lock (cache)
            {
                // RememberTradeKey returns false for a repeated key, which ends the method before
                // anything is stored or buffered.
                if (!RememberTradeKey(cache, BuildTradeKey(trade))) return;
                cache.Trades.Add(trade);
                cache.SignalHotTrades.Add(trade);
                cache.LastTradeTimeMs = Math.Max(cache.LastTradeTimeMs, timeMs);
                cache.BufferedLines.Add(FormatLine(trade));

                // Pruning is paced by trade time, at most once per 30 s of market time, while the
                // cutoff itself comes from the wall clock.
                if (timeMs >= cache.NextPruneTimeMs)
                {
                    PruneMemory(cache, RetentionStartMs());
                    cache.NextPruneTimeMs = timeMs + 30000L;
                }

                // The flush runs while the cache lock is held, so the buffered lines cannot change
                // between copy and clear.
                if (cache.BufferedLines.Count >= MaxBufferedLinesPerSymbol) FlushSymbol(normalized, cache);
            }
        }

        /// <summary>
        /// Rejects empty symbols and non-positive time or prices. It widens high and low to contain
        /// open and close, and clamps negative volume to zero.
        /// </summary>
        public void RecordCandle(string symbol, long timeMs, float open, float high, float low, float close, float volume)
        {
            var normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized) || timeMs <= 0 || open <= 0f || high <= 0f || low <= 0f || close <= 0f)
                return;

            // Example: open 10, close 12, high 11, low 9 becomes high 12, low 9.
            high = Mathf.Max(high, Mathf.Max(open, close));
            low = Mathf.Min(low, Mathf.Min(open, close));
            var cache = GetOrCreateCache(normalized);
            var candle = new CachedMarketCandle(normalized, timeMs, open, high, low, close, Mathf.Max(0f, volume));
            lock (cache)
            {
                cache.Candles.Add(candle);
                cache.LastCandleTimeMs = Math.Max(cache.LastCandleTimeMs, timeMs);
                cache.BufferedCandleLines.Add(FormatLine(candle));

                // Candle pruning runs at most once per 60 s of candle time.
                if (timeMs >= cache.NextCandlePruneTimeMs)
                {
                    PruneCandles(cache, RetentionStartMs());
                    cache.NextCandlePruneTimeMs = timeMs + 60000L;
                }

                if (cache.BufferedCandleLines.Count >= MaxBufferedLinesPerSymbol)
                    FlushSymbolCandles(normalized, cache);
            }
        }

        /// <summary>
        /// A non-positive time means now; the cache is created if the symbol is new.
        /// </summary>
        public void MarkGap(string symbol, long timeMs)
        {
            var normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized)) return;
            GetOrCreateCache(normalized).LastGapTimeMs = timeMs > 0 ? timeMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Returns 0 for symbols with no cache; a null symbol normalizes to the empty string and
        /// also yields 0.
        /// </summary>
        public long GetLastTradeTimeMs(string symbol)
        {
            var normalized = NormalizeSymbol(symbol);
            SymbolCache cache;
            return caches.TryGetValue(normalized, out cache) ? cache.LastTradeTimeMs : 0L;
        }

        public long GetLastGapTimeMs(string symbol)
        {
            var normalized = NormalizeSymbol(symbol);
            SymbolCache cache;
            return caches.TryGetValue(normalized, out cache) ? cache.LastGapTimeMs : 0L;
        }

        /// <summary>
        /// Reports the times of the first and last stored entries and the count. It returns false
        /// with zeros when the symbol is unknown or empty. It also returns false when the first
        /// time is non-positive or the last is earlier than the first.
        /// </summary>
        public bool TryGetTradeCoverage(string symbol, out long firstTimeMs, out long lastTimeMs, out int tradeCount)
        {
            firstTimeMs = 0; lastTimeMs = 0; tradeCount = 0;
            var normalized = NormalizeSymbol(symbol);
            SymbolCache cache;
            if (string.IsNullOrEmpty(normalized) || !caches.TryGetValue(normalized, out cache)) return false;
            lock (cache)
            {
                tradeCount = cache.Trades.Count;
                if (tradeCount <= 0) return false;
                firstTimeMs = cache.Trades[0].TimeMs;
                lastTimeMs = cache.Trades[tradeCount - 1].TimeMs;
                return firstTimeMs > 0 && lastTimeMs >= firstTimeMs;
            }
        }

        public long GetLastCandleTimeMs(string symbol)
        {
            var normalized = NormalizeSymbol(symbol);
            SymbolCache cache;
            return caches.TryGetValue(normalized, out cache) ? cache.LastCandleTimeMs : 0L;
        }

        /// <summary>
        /// Clears the output, then fills it with trades in the inclusive window, sorted by time.
        /// </summary>
        public int CopyRecentTrades(string symbol, long startMs, long endMs, List<CachedMarketTrade> output)
        {
            output.Clear();
            var normalized = NormalizeSymbol(symbol);
            SymbolCache cache;
            if (string.IsNullOrEmpty(normalized) || !caches.TryGetValue(normalized, out cache)) return 0;
            return CopyTradesWindow(cache, startMs, endMs, output);
        }

        /// <summary>
        /// Copies under the cache lock but sorts after releasing it, keeping the lock short. The
        /// output is appended to, so callers clear it first.
        /// </summary>
        private static int CopyTradesWindow(SymbolCache cache, long startMs, long endMs, List<CachedMarketTrade> output)
        {
            lock (cache)
            {
                for (var index = 0; index < cache.Trades.Count; index++)
                {
                    var trade = cache.Trades[index];
                    if (trade.TimeMs >= startMs && trade.TimeMs <= endMs)
                        output.Add(trade);
                }
            }
            output.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
            return output.Count;
        }

        /// <summary>
        /// Reads only the live-only buffer, which the disk loaders never fill.
        /// </summary>
        public int CopySignalHotTrades(string symbol, long startMs, long endMs, List<CachedMarketTrade> output)
        {
            output.Clear();
            var normalized = NormalizeSymbol(symbol);
            SymbolCache cache;
            if (string.IsNullOrEmpty(normalized) || !caches.TryGetValue(normalized, out cache)) return 0;
            lock (cache)
            {
                // This intentionally skips historical disk IO: after a restart
                // the detector must not treat old prints as an active wall.
                for (var index = 0; index < cache.SignalHotTrades.Count; index++)
                {
                    var trade = cache.SignalHotTrades[index];
                    if (trade.TimeMs >= startMs && trade.TimeMs <= endMs) output.Add(trade);
                }
            }
            output.Sort((left, right) => left.TimeMs.CompareTo(right.TimeMs));
            return output.Count;
        }

        /// <summary>
        /// Same inclusive window and time sort as the trade copy, over candles.
        /// </summary>
        public int CopyRecentCandles(string symbol, long startMs, long endMs, List<CachedMarketCandle> output)
        {
            output.Clear();
            var normalized = NormalizeSymbol(symbol);
            SymbolCache cache;
            if (string.IsNullOrEmpty(normalized) || !caches.TryGetValue(normalized, out cache)) return 0;

            lock (cache)
            {
                for (var index = 0; index < cache.Candles.Count; index++)
                {
                    var candle = cache.Candles[index];
                    if (candle.TimeMs >= startMs && candle.TimeMs <= endMs)
                        output.Add(candle);
                }
            }
            output.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
            return output.Count;
        }

        /// <summary>
        /// Reads every .tsv under the symbol's directory on a worker thread and adds trades in the
        /// inclusive window whose keys are new. Returns the count added and records it in
        /// LastDiskLoadCount. The cache entry is created even when the directory does not exist.
        /// </summary>
        public async Task<int> LoadRecentFromDiskAsync(string symbol, long startMs, long endMs, CancellationToken token)
        {
            var normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized)) return 0;

            var cache = GetOrCreateCache(normalized);
            var loaded = 0;
            var symbolDirectory = Path.Combine(rootDirectory, normalized);
            if (!Directory.Exists(symbolDirectory))
            {
                lastDiskLoadCount = 0;
                return 0;
            }

            // Ordinal sort on the day/hour path puts files in chronological order, since both
            // parts are fixed-width digits.
            var files = Directory.GetFiles(symbolDirectory, "*.tsv", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            // Cancellation before the task starts throws; cancellation during the loop only stops
            // reading, and the partial count is kept.
            var pending = new List<CachedMarketTrade>();
            await Task.Run(() =>
            {
                for (var fileIndex = 0; fileIndex < files.Length && !token.IsCancellationRequested; fileIndex++)
                {
                    var path = files[fileIndex];
                    if (!MightContainRange(path, startMs, endMs)) continue;

                    var lines = ReadAllLinesShared(path, token);
                    for (var i = 0; i < lines.Count; i++)
                    {
                        if (token.IsCancellationRequested) break;
                        if (!TryParseLine(normalized, lines[i], out var trade)) continue;
                        if (trade.TimeMs < startMs || trade.TimeMs > endMs) continue;

                        lock (cache)
                        {
                            // Trades already held, live or from an earlier load, are skipped by
                            // key, so loading the same window twice adds nothing for keyed trades.
                            if (!RememberTradeKey(cache, BuildTradeKey(trade))) continue;
                            // Loaded trades are not added to BufferedLines, so reloading never
                            // writes them to disk again.
                            pending.Add(trade);
                            cache.LastTradeTimeMs = Math.Max(cache.LastTradeTimeMs, trade.TimeMs);
                        }
                        loaded++;
                    }
                }
                lock (cache) MergeLoadedTrades(cache, pending);
            }, token);

            // Drops anything older than the memory retention, even when the requested window
            // reaches further back.
            lock (cache) PruneMemory(cache, RetentionStartMs());
            lastDiskLoadCount = loaded;
            return loaded;
        }

        /// <summary>
        /// Loads first, then copies the window on the thread pool; the output is cleared even when
        /// the load found nothing.
        /// </summary>
        public async Task<int> LoadAndCopyRecentAsync(string symbol, long startMs, long endMs, List<CachedMarketTrade> output, CancellationToken token)
        {
            await LoadRecentFromDiskAsync(symbol, startMs, endMs, token);
            output.Clear();
            SymbolCache cache;
            if (!caches.TryGetValue(NormalizeSymbol(symbol), out cache)) return 0;
            return await Task.Run(() => CopyTradesWindow(cache, startMs, endMs, output), token);
        }

        /// <summary>
        /// Candle counterpart of the trade loader, reading from the candle root and recording
        /// LastCandleDiskLoadCount; candles are keyed by their open time.
        /// </summary>
        public async Task<int> LoadRecentCandlesFromDiskAsync(string symbol, long startMs, long endMs, CancellationToken token)
        {
            var normalized = NormalizeSymbol(symbol);
            if (string.IsNullOrEmpty(normalized)) return 0;

            var cache = GetOrCreateCache(normalized);
            var loaded = 0;
            var symbolDirectory = Path.Combine(candleRootDirectory, normalized);
            if (!Directory.Exists(symbolDirectory))
            {
                lastCandleDiskLoadCount = 0;
                return 0;
            }

            var files = Directory.GetFiles(symbolDirectory, "*.tsv", SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.Ordinal);
            await Task.Run(() =>
            {
                for (var fileIndex = 0; fileIndex < files.Length && !token.IsCancellationRequested; fileIndex++)
                {
                    var path = files[fileIndex];
                    if (!MightContainRange(path, startMs, endMs)) continue;

                    var lines = ReadAllLinesShared(path, token);
                    for (var i = 0; i < lines.Count; i++)
                    {
                        if (token.IsCancellationRequested) break;
                        if (!TryParseCandleLine(normalized, lines[i], out var candle)) continue;
                        if (candle.TimeMs < startMs || candle.TimeMs > endMs) continue;

                        lock (cache)
                        {
                            // Candles already held, live or from an earlier load, are skipped by
                            // open time, so loading the same window twice adds nothing.
                            if (HoldsCandle(cache, candle.TimeMs)) continue;
                            cache.Candles.Add(candle);
                            cache.LastCandleTimeMs = Math.Max(cache.LastCandleTimeMs, candle.TimeMs);
                        }
                        loaded++;
                    }
                }
            }, token);

            lock (cache) PruneCandles(cache, RetentionStartMs());
            lastCandleDiskLoadCount = loaded;
            return loaded;
        }

        /// <summary>
        /// Loads from disk, then copies the window with CopyRecentCandles.
        /// </summary>
        public async Task<int> LoadAndCopyRecentCandlesAsync(string symbol, long startMs, long endMs, List<CachedMarketCandle> output, CancellationToken token)
        {
            await LoadRecentCandlesFromDiskAsync(symbol, startMs, endMs, token);
            return CopyRecentCandles(symbol, startMs, endMs, output);
        }

        /// <summary>
        /// Queues pending trade and candle lines for every symbol, then queues old-file deletion on
        /// the same writer instead of running it on this thread.
        /// </summary>
        public void FlushAll()
        {
            foreach (var pair in caches)
            {
                FlushSymbol(pair.Key, pair.Value);
                FlushSymbolCandles(pair.Key, pair.Value);
            }

            Writer.TryEnqueue(DeleteOldDiskFiles);
        }

        /// <summary>
        /// New caches take the configured capacities, floored at 1000 trades and 60 candles.
        /// </summary>
        private SymbolCache GetOrCreateCache(string symbol)
        {
            SymbolCache cache;
            if (!caches.TryGetValue(symbol, out cache))
            {
                cache = new SymbolCache(Mathf.Max(1000, tradeCapacityPerSymbol), Mathf.Max(60, candleCapacityPerSymbol));
                caches[symbol] = cache;
            }
            return cache;
        }

        /// <summary>
        /// Appends a whole batch or nothing. The file length is recorded first, and any failure
        /// truncates the file back to it before rethrowing. Readers may open the file while it is
        /// being written.
        /// </summary>
        private static void AppendBatchAtomicallyWithRetry(string path, string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            var originalLength = stream.Length;
            stream.Position = originalLength;
            try
            {
                // UTF-8 without a byte-order mark, so appending to an existing file never inserts
                // a marker in mid-file. leaveOpen keeps the stream usable for the truncation in
                // the catch block.
                using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false), 64 * 1024, leaveOpen: true);
                for (var i = 0; i < lines.Length; i++)
                    writer.WriteLine(lines[i]);
                writer.Flush();
            }
            catch
            {
                stream.SetLength(originalLength);
                throw;
            }
        }

        /// <summary>
        /// Sends the pending trade lines as one batch to a single hour file. The lines are cleared
        /// only if the writer accepts the job; otherwise they stay and are retried on the next
        /// flush.
        /// </summary>
        private void FlushSymbol(string symbol, SymbolCache cache)
        {
            if (cache.BufferedLines.Count == 0) return;
            try
            {
                // The file is chosen by the latest trade time, so a batch holding trades from
                // 09:59:58 and 10:00:01 goes entirely into the hour-10 file.
                var timeMs = cache.LastTradeTimeMs > 0 ? cache.LastTradeTimeMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var path = BuildChunkPath(symbol, timeMs);
                // The lines are copied to an array so clearing the list cannot change the queued
                // write.
                var batch = cache.BufferedLines.ToArray();
                if (Writer.TryEnqueue(() => AppendBatchAtomicallyWithRetry(path, batch)))
                    cache.BufferedLines.Clear();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("MarketDataCache flush failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Same batching, path choice and retry behavior as FlushSymbol, for candle lines.
        /// </summary>
        private void FlushSymbolCandles(string symbol, SymbolCache cache)
        {
            if (cache.BufferedCandleLines.Count == 0) return;
            try
            {
                var timeMs = cache.LastCandleTimeMs > 0 ? cache.LastCandleTimeMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var path = BuildCandleChunkPath(symbol, timeMs);
                var batch = cache.BufferedCandleLines.ToArray();
                if (Writer.TryEnqueue(() => AppendBatchAtomicallyWithRetry(path, batch)))
                    cache.BufferedCandleLines.Clear();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("MarketDataCache candle flush failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void AppendAllLinesShared(string path, List<string> lines)
        {
            for (var attempt = 0; attempt < DiskIoRetryCount; attempt++)
            {
                try
                {
                    using var file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, bufferSize: 64 * 1024);
                    using var writer = new StreamWriter(file);
                    for (var i = 0; i < lines.Count; i++)
                        writer.WriteLine(lines[i]);
                    return;
                }
                catch (IOException) when (attempt + 1 < DiskIoRetryCount)
                {
                    Thread.Sleep(5 << attempt);
                }
            }

            using (var file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, bufferSize: 64 * 1024))
            using (var writer = new StreamWriter(file))
                for (var i = 0; i < lines.Count; i++)
                    writer.WriteLine(lines[i]);
        }

        /// <summary>
        /// Reads all lines while other writers may still append, because the file is opened with
        /// ReadWrite sharing. Cancellation stops reading and returns the lines read so far.
        /// </summary>
        private static List<string> ReadAllLinesShared(string path, CancellationToken token)
        {
            for (var attempt = 0; attempt < DiskIoRetryCount; attempt++)
            {
                try
                {
                    var lines = new List<string>(MaxBufferedLinesPerSymbol);
                    using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 64 * 1024))
                    using (var reader = new StreamReader(file))
                    {
                        while (!reader.EndOfStream && !token.IsCancellationRequested)
                            lines.Add(reader.ReadLine());
                    }
                    return lines;
                }
                catch (FileNotFoundException)
                {
                    // Chunk rotation or eviction can remove a candidate file after
                    // enumeration. Treat that race as an empty range result so other
                    // visible panels still receive their bounded work slice.
                    return new List<string>(0);
                }
                catch (IOException) when (attempt + 1 < DiskIoRetryCount)
                {
                    Thread.Sleep(5 << attempt);
                }
            }

            var fallback = new List<string>(MaxBufferedLinesPerSymbol);
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, bufferSize: 64 * 1024))
            using (var reader = new StreamReader(file))
                while (!reader.EndOfStream && !token.IsCancellationRequested)
                    fallback.Add(reader.ReadLine());
            return fallback;
        }

        /// <summary>
        /// Keeps only trades at or after minTimeMs, preserving their order. When nothing is older,
        /// the buffer is left untouched, avoiding a rebuild.
        /// </summary>
        private void PruneMemory(SymbolCache cache, long minTimeMs)
        {
            scratch.Clear();
            for (var i = 0; i < cache.Trades.Count; i++)
            {
                var trade = cache.Trades[i];
                if (trade.TimeMs >= minTimeMs) scratch.Add(trade);
            }
            if (scratch.Count == cache.Trades.Count) return;
            cache.Trades.Clear();
            for (var i = 0; i < scratch.Count; i++)
                cache.Trades.Add(scratch[i]);
        }

        /// <summary>
        /// Merges loaded trades into the trade buffer in time order; callers hold the cache lock.
        /// </summary>
        private static void MergeLoadedTrades(SymbolCache cache, List<CachedMarketTrade> loadedTrades)
        {
            if (loadedTrades.Count == 0) return;
            loadedTrades.Sort((a, b) => a.TimeMs.CompareTo(b.TimeMs));
            var existing = new List<CachedMarketTrade>(cache.Trades.Count);
            for (var i = 0; i < cache.Trades.Count; i++)
                existing.Add(cache.Trades[i]);
            cache.Trades.Clear();
            int e = 0, l = 0;
            while (e < existing.Count || l < loadedTrades.Count)
            {
                if (l >= loadedTrades.Count || (e < existing.Count && existing[e].TimeMs <= loadedTrades[l].TimeMs))
                    cache.Trades.Add(existing[e++]);
                else
                    cache.Trades.Add(loadedTrades[l++]);
            }
        }

        /// <summary>
        /// Candle counterpart of PruneMemory, with the same order and early return.
        /// </summary>
        private void PruneCandles(SymbolCache cache, long minTimeMs)
        {
            candleScratch.Clear();
            for (var i = 0; i < cache.Candles.Count; i++)
            {
                var candle = cache.Candles[i];
                if (candle.TimeMs >= minTimeMs) candleScratch.Add(candle);
            }
            if (candleScratch.Count == cache.Candles.Count) return;
            cache.Candles.Clear();
            for (var i = 0; i < candleScratch.Count; i++)
                cache.Candles.Add(candleScratch[i]);
        }

        /// <summary>
        /// Runs on the writer. Deletes .tsv files under both roots whose last write is older than
        /// DiskRetentionHours. Any exception ends this sweep silently, and the next flush queues
        /// another.
        /// </summary>
        private void DeleteOldDiskFiles()
        {
            try
            {
                if (!Directory.Exists(rootDirectory)) return;
                var cutoffUtc = DateTime.UtcNow.AddHours(-DiskRetentionHours);
                foreach (var file in Directory.GetFiles(rootDirectory, "*.tsv", SearchOption.AllDirectories))
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoffUtc)
                        File.Delete(file);
                }
                if (!Directory.Exists(candleRootDirectory)) return;
                foreach (var file in Directory.GetFiles(candleRootDirectory, "*.tsv", SearchOption.AllDirectories))
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoffUtc)
                        File.Delete(file);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Example: with retentionHours 6 the cutoff is now minus six hours; 0 or negative values
        /// act as 1.
        /// </summary>
        private long RetentionStartMs()
        {
            return DateTimeOffset.UtcNow.AddHours(-Mathf.Max(1, retentionHours)).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Produces root/symbol/yyyyMMdd/HH.tsv in UTC; the loaders and MightContainRange depend on
        /// this exact layout.
        /// </summary>
        private string BuildChunkPath(string symbol, long timeMs)
        {
            var date = DateTimeOffset.FromUnixTimeMilliseconds(timeMs).ToUniversalTime();
            return Path.Combine(rootDirectory, symbol, date.ToString("yyyyMMdd", CultureInfo.InvariantCulture), date.ToString("HH", CultureInfo.InvariantCulture) + ".tsv");
        }

        private string BuildCandleChunkPath(string symbol, long timeMs)
        {
            var date = DateTimeOffset.FromUnixTimeMilliseconds(timeMs).ToUniversalTime();
            return Path.Combine(candleRootDirectory, symbol, date.ToString("yyyyMMdd", CultureInfo.InvariantCulture), date.ToString("HH", CultureInfo.InvariantCulture) + ".tsv");
        }

        /// <summary>
        /// An empty key is always accepted, so trades without a key are never deduplicated.
        /// Otherwise the key enters a set and a FIFO queue, and the oldest keys are removed once
        /// the queue exceeds MaxTradeKeysPerSymbol.
        /// </summary>
        private static bool RememberTradeKey(SymbolCache cache, string key)
        {
            if (string.IsNullOrEmpty(key)) return true;
            if (!cache.TradeKeys.Add(key)) return false;
            cache.TradeKeyOrder.Enqueue(key);
            while (cache.TradeKeyOrder.Count > MaxTradeKeysPerSymbol)
                cache.TradeKeys.Remove(cache.TradeKeyOrder.Dequeue());
            return true;
        }

        /// <summary>
        /// True when a candle with this open time is already held.
        /// </summary>
        private static bool HoldsCandle(SymbolCache cache, long timeMs)
        {
            for (var i = 0; i < cache.Candles.Count; i++)
                if (cache.Candles[i].TimeMs == timeMs) return true;
            return false;
        }

        /// <summary>
        /// Expects tab-separated time, price, size, side and an optional trade id. Only "B" marks a
        /// buy; any other side text is read as a sell. Rows with fewer than four fields or
        /// unparseable numbers are rejected.
        /// </summary>
        private static bool TryParseLine(string symbol, string line, out CachedMarketTrade trade)
        {
            trade = default(CachedMarketTrade);
            if (string.IsNullOrEmpty(line)) return false;
            var parts = line.Split('\t');
            if (parts.Length < 4) return false;
            long timeMs;
            float price;
            float size;
            if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out timeMs)) return false;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out price)) return false;
            if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out size)) return false;
            var tradeId = parts.Length >= 5 ? parts[4] : string.Empty;
            trade = new CachedMarketTrade(symbol, timeMs, price, size, parts[3] == "B", tradeId);
            return true;
        }

        /// <summary>
        /// Expects at least six tab-separated fields: time, open, high, low, close and volume, all
        /// in invariant culture.
        /// </summary>
        private static bool TryParseCandleLine(string symbol, string line, out CachedMarketCandle candle)
        {
            candle = default(CachedMarketCandle);
            if (string.IsNullOrEmpty(line)) return false;
            var parts = line.Split('\t');
            if (parts.Length < 6) return false;
            long timeMs;
            float open, high, low, close, volume;
            if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out timeMs)) return false;
            if (!float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out open)) return false;
            if (!float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out high)) return false;
            if (!float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out low)) return false;
            if (!float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out close)) return false;
            if (!float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out volume)) return false;
            candle = new CachedMarketCandle(symbol, timeMs, open, high, low, close, volume);
            return true;
        }

        /// <summary>
        /// Rebuilds the hour from the day folder and file name. If they do not parse as yyyyMMddHH
        /// the file is read anyway. Otherwise the hour span [start, start + 3,599,999 ms] must
        /// overlap the inclusive window, so a window starting exactly one hour after the file's
        /// start skips it.
        /// </summary>
        private static bool MightContainRange(string path, long startMs, long endMs)
        {
            var hourToken = Path.GetFileNameWithoutExtension(path);
            var dayToken = Path.GetFileName(Path.GetDirectoryName(path));
            if (!DateTime.TryParseExact(dayToken + hourToken, "yyyyMMddHH", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var hourUtc)) return true;
            var hourStartMs = new DateTimeOffset(DateTime.SpecifyKind(hourUtc, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            return hourStartMs + 3600000L - 1L >= startMs && hourStartMs <= endMs;
        }

        /// <summary>
        /// Null becomes empty; trimming and invariant upper-casing make "btcusdt " and "BTCUSDT"
        /// share one cache and directory.
        /// </summary>
        private static string NormalizeSymbol(string symbol)
        {
            return (symbol ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Per-symbol state: the time-ordered buffers, last-seen times, prune deadlines, the dedupe
        /// window and the lines waiting to be written.
        /// </summary>
        private sealed class SymbolCache
        {
            public readonly RingBuffer<CachedMarketTrade> Trades;
            public readonly RingBuffer<CachedMarketTrade> SignalHotTrades;
            public readonly RingBuffer<CachedMarketCandle> Candles;
            public long LastTradeTimeMs;
            public long LastCandleTimeMs;
            public long LastGapTimeMs;
            /// <summary>
            /// Trade time after which the next prune runs; zero means the first recorded trade
            /// prunes at once.
            /// </summary>
            public long NextPruneTimeMs;
            public long NextCandlePruneTimeMs;
            public readonly HashSet<string> TradeKeys = new HashSet<string>(StringComparer.Ordinal);
            public readonly Queue<string> TradeKeyOrder = new Queue<string>(2048);
            /// <summary>
            /// Sized a little above the flush threshold so reaching it does not force a resize.
            /// </summary>
            public readonly List<string> BufferedLines = new List<string>(MaxBufferedLinesPerSymbol + 64);
            public readonly List<string> BufferedCandleLines = new List<string>(MaxBufferedLinesPerSymbol + 64);

            public SymbolCache(int tradeCapacity, int candleCapacity)
            {
                Trades = new RingBuffer<CachedMarketTrade>(tradeCapacity);
                // The live-only buffer holds at most 50,000 trades and never more than the main
                // buffer, with a floor of 1.
                SignalHotTrades = new RingBuffer<CachedMarketTrade>(Math.Max(1, Math.Min(tradeCapacity, SignalHotTradeCapacityPerSymbol)));
                Candles = new RingBuffer<CachedMarketCandle>(candleCapacity);
            }
        }
    }
}
