/*
 * The market-wide signal scanner. About once a second it reads every linear ticker of its venue
 * (Bybit, or BingX after UseBingXSource), keeps a per-symbol price series and checks each enabled
 * detect against it. A Price Drop fires when the averaged price fell by the minimum percent within
 * the analysis window, the price is the lowest for the configured minutes, the day volume is large
 * enough and the scam-risk and dump-quality filters pass. A Dump Event fires once per impulse whose
 * drop from the recent high reaches the minimum depth within the maximum impulse seconds. Lists
 * (global and per detect) and the hot-universe filter decide which symbols may fire, the admission
 * callback may still refuse a hit, and an admitted hit is appended to the shared hit list with its
 * alert sound. The scanner also counts its own hits as the market activity figures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.TradingAdapters.Bybit;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// Each frame Update refreshes the activity figures and, when the detector is on, idle and due,
    /// starts one PollAsync. The polling flag keeps at most one read in flight. A poll turns the
    /// venue reply into rows of symbol, price and day volume in millions. It appends them to
    /// per-symbol series trimmed to three hours. It then runs Detect, but only once Configure has
    /// supplied both the detect list and the hit list. Cooldowns and dump gates are keyed by symbol
    /// and detect name, so two detects on one symbol never block each other.
    /// </summary>
    public sealed class SignalDetector : MonoBehaviour
    {
        /// <summary>
        /// A plain row filled by BuildSymbolStatsSnapshot; Allowed reflects only the global list
        /// and hot-universe checks, not any detect's own lists.
        /// </summary>
        public sealed class SymbolStatsSnapshot
        {
            public string Symbol;
            public bool Allowed;
            public float DayVolumeMln, Delta60Percent, Delta300Percent, DumpQualityPercent, ScamRiskPercent;
        }

        /// <summary>
        /// Field names match the JSON keys because JsonUtility maps public fields by name; prices
        /// and volumes arrive as strings and go through Parse.
        /// </summary>
        [Serializable] private sealed class BybitTicker { public string symbol, lastPrice, turnover24h; }
        [Serializable] private sealed class BybitTickerList { public BybitTicker[] list; }
        [Serializable] private sealed class BybitTickerReply { public int retCode; public BybitTickerList result; }
        [Serializable] private sealed class BingXTicker { public string symbol, lastPrice, quoteVolume; }
        [Serializable] private sealed class BingXTickerReply { public int code; public BingXTicker[] data; }

        /// <summary>
        /// Shared by every scanner instance; a read that outlasts five seconds throws, and
        /// PollAsync reports that in Status.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        private static readonly VenueKey BingXVenue = new VenueKey("BINGX", ExchangeEnvironment.Mainnet);

        /// <summary>Seconds between ticker reads.</summary>
        public float pollSeconds = 1f;
        /// <summary>Asked before a hit is added; false drops the hit.</summary>
        public Func<SignalDetectHit, bool> Admission;
        public bool BingXSource { get; private set; }
        public string Status { get; private set; } = "Scanner idle";
        public int LastTickerCount { get; private set; }
        public float MarketActivityPercent { get; private set; }
        public float MarketActivityPerHour { get; private set; }
        public string MarketActivityStatus { get; private set; } = "Idle";
        public int MarketActivityCurrentSignals { get; private set; }
        public int MarketActivityTrackedSymbols => series.Count;

        private List<SignalDetectConfig> detects;
        private List<SignalDetectHit> hits;
        /// <summary>
        /// Set by Configure; while false Update neither polls nor detects, though the activity
        /// figures keep updating.
        /// </summary>
        private bool enabled;
        private SignalListMode globalMode;
        /// <summary>
        /// The texts last parsed; Configure compares new texts against them so a set is rebuilt
        /// only when its text changes.
        /// </summary>
        private string globalBlackText, globalWhiteText;
        private HashSet<string> globalBlack = new HashSet<string>(), globalWhite = new HashSet<string>();
        private bool hotUniverseOnly;
        private HashSet<string> hotUniverse;
        private Dictionary<InstrumentKey, string> instrumentUniverse;
        private string[] alertSamples = Array.Empty<string>();
        /// <summary>
        /// Filled by PollAsync and never stripped of symbols; a symbol missing from later replies
        /// keeps its old samples but stops matching in Detect.
        /// </summary>
        private readonly Dictionary<string, SymbolSeries> series = new Dictionary<string, SymbolSeries>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the Unix second before which a symbol and detect pair may not fire again.
        /// </summary>
        private readonly Dictionary<string, long> cooldownUntil = new Dictionary<string, long>(StringComparer.Ordinal);
        private readonly Dictionary<string, DumpEventSignalGate> dumpGates = new Dictionary<string, DumpEventSignalGate>(StringComparer.Ordinal);
        /// <summary>
        /// Unix seconds of admitted hits, oldest first, used only for the activity figures.
        /// </summary>
        private readonly Queue<long> ownHits = new Queue<long>();
        private bool polling;
        private float nextPoll;
        private AudioSource alertSource;

        /// <summary>
        /// Switches reads, instrument keys and the hot-universe check to BingX; samples already
        /// gathered stay in series under their symbols.
        /// </summary>
        public void UseBingXSource() { BingXSource = true; Status = "BingX scanner waiting"; }

        /// <summary>
        /// Passes the stored list mode and texts back in; because the texts equal the stored ones,
        /// no list is parsed again.
        /// </summary>
        public void Configure(List<SignalDetectConfig> signalDetects, List<SignalDetectHit> signalHits, bool detectorEnabled)
            => Configure(signalDetects, signalHits, detectorEnabled, globalMode, globalBlackText, globalWhiteText);

        /// <summary>Called every frame; the list texts are parsed again only when they change.</summary>
        public void Configure(List<SignalDetectConfig> signalDetects, List<SignalDetectHit> signalHits, bool detectorEnabled,
            SignalListMode listMode, string blackList, string whiteList)
        {
            detects = signalDetects; hits = signalHits; enabled = detectorEnabled; globalMode = listMode;
            // On the first call the stored text is null, so a null argument leaves the initial
            // empty set in place.
            if (blackList != globalBlackText) { globalBlackText = blackList; globalBlack = ParseList(blackList); }
            if (whiteList != globalWhiteText) { globalWhiteText = whiteList; globalWhite = ParseList(whiteList); }
            // Status is only written here when off; turning the detector back on leaves this text
            // until the next poll finishes.
            if (!enabled) Status = "Detector OFF";
        }

        public void ConfigureHotUniverseFilter(bool hotOnly, Dictionary<string, string> universe)
        {
            hotUniverseOnly = hotOnly;
            // Symbols are stored normalized; a null universe leaves an empty set.
            hotUniverse = new HashSet<string>(StringComparer.Ordinal);
            if (universe != null) foreach (var symbol in universe.Keys) hotUniverse.Add(SignalUniverseGate.NormalizeSymbol(symbol));
        }

        /// <summary>BingX: only instruments of a fresh hot universe may fire while the filter is on.</summary>
        public void ConfigureInstrumentUniverse(bool hotOnly, Dictionary<InstrumentKey, string> eligible)
        {
            hotUniverseOnly = hotOnly;
            // Kept by reference, so the caller's later changes to the dictionary are seen on the
            // next check; hotUniverseOnly is shared with the Bybit filter.
            instrumentUniverse = eligible;
        }

        /// <summary>
        /// Null becomes an empty array, which makes PlayAlert silent.
        /// </summary>
        public void ConfigureAlertSamples(string[] samples) { alertSamples = samples ?? Array.Empty<string>(); }

        /// <summary>The lowest price between lookback and exclude seconds before now.</summary>
        public bool TryGetStructuralLow(string symbol, long nowSeconds, int lookbackSeconds, int excludeSeconds, out float low)
        {
            low = 0f;
            // Fails for an unknown or null symbol or when TryGetMinRange finds nothing, with low
            // left at 0. Example: now 1000, lookback 300 and exclude 30 ask for the range 700 to
            // 970.
            return series.TryGetValue(symbol ?? string.Empty, out var values) && values.TryGetMinRange(nowSeconds - lookbackSeconds, nowSeconds - excludeSeconds, out low);
        }

        /// <summary>Latest figures of up to maxSymbols scanned symbols: 1 and 5 minute moves, volume and the two risk scores.</summary>
        public List<SymbolStatsSnapshot> BuildSymbolStatsSnapshot(int maxSymbols)
        {
            var result = new List<SymbolStatsSnapshot>(Math.Min(maxSymbols, series.Count));
            foreach (var pair in series)
            {
                // The first maxSymbols series in dictionary enumeration order are taken, not the
                // most active ones; zero gives an empty list.
                if (result.Count >= maxSymbols) break;
                var values = pair.Value;
                if (values.Count == 0) continue;
                SymbolSample latest = values.Last;
                float delta60 = Delta(values, latest, 60), delta300 = Delta(values, latest, 300);
                // Metrics use a fixed 60 second window, a 20 second average and the one-minute
                // move, whatever any detect is set to.
                var metrics = SignalActivityMath.CalculateSignalMetrics(values, latest, latest.Time, 60f, 20f, delta60);
                result.Add(new SymbolStatsSnapshot
                {
                    Symbol = pair.Key, Allowed = AllowedGlobally(pair.Key, Instrument(pair.Key)), DayVolumeMln = latest.DayVolumeMln,
                    Delta60Percent = delta60, Delta300Percent = delta300, DumpQualityPercent = metrics.DumpQualityPercent, ScamRiskPercent = metrics.ScamRiskPercent
                });
            }
            return result;
        }

        private void Update()
        {
            // Runs every frame, even when off or mid-poll, so old hits age out of the hour.
            UpdateActivity(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            if (!enabled || polling || Time.unscaledTime < nextPoll) return;
            // The next read is timed from this start, at least half a second apart; a read that
            // outlasts the interval only delays the next one.
            nextPoll = Time.unscaledTime + Mathf.Max(0.5f, pollSeconds);
            // Not awaited; PollAsync catches its own exceptions, and its continuation resumes on
            // Unity's main thread, where series and hits are changed.
            _ = PollAsync();
        }

        private async Task PollAsync()
        {
            polling = true;
            try
            {
                var tickers = BingXSource ? await ReadBingXAsync() : await ReadBybitAsync();
                // One timestamp for the whole batch, taken after the read; Detect treats a series
                // as current only when its last sample carries exactly this second.
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                LastTickerCount = tickers.Count;
                foreach (var ticker in tickers)
                {
                    if (!series.TryGetValue(ticker.Item1, out var values)) series[ticker.Item1] = values = new SymbolSeries();
                    values.Add(now, ticker.Item2, ticker.Item3);
                    // Drops samples more than three hours (10800 seconds) older than this read.
                    values.Prune(now - 3 * 3600);
                }
                // The detector switch is checked again because Configure may have turned it off
                // while the read was awaited.
                if (enabled && detects != null && hits != null) Detect(now);
                Status = (BingXSource ? "BingX" : "Bybit") + " scanner · " + tickers.Count.ToString(CultureInfo.InvariantCulture) + " symbols";
            }
            catch (Exception exception)
            {
                // Series gathered before the failure are kept; only the status text shows the
                // error.
                Status = "Ticker read failed: " + exception.GetType().Name;
            }
            finally { polling = false; }
        }

        private static async Task<List<(string, float, float)>> ReadBybitAsync()
        {
            string json = await Http.GetStringAsync(new Uri(BybitNativeHttp.VenueOrigin(false), "/v5/market/tickers?category=linear"));
            var reply = JsonUtility.FromJson<BybitTickerReply>(json);
            var result = new List<(string, float, float)>();
            // A refused reply throws so PollAsync keeps its old data; rows with an unparsable or
            // non-positive price or unparsable turnover are skipped. Example: turnover 25000000
            // becomes 25.
            if (reply == null || reply.retCode != 0 || reply.result?.list == null) throw new InvalidOperationException("Ticker reply refused.");
            foreach (var item in reply.result.list)
                if (item != null && Parse(item.lastPrice, out float price) && price > 0f && Parse(item.turnover24h, out float turnover))
                    result.Add((item.symbol, price, turnover / 1_000_000f));
            return result;
        }

        private static async Task<List<(string, float, float)>> ReadBingXAsync()
        {
            // BingX reports quote volume, which takes the place of Bybit turnover in millions.
            string json = await Http.GetStringAsync(BingX.BingXProtocol.LiveUrl + "/openApi/swap/v2/quote/ticker");
            var reply = JsonUtility.FromJson<BingXTickerReply>(json);
            var result = new List<(string, float, float)>();
            if (reply == null || reply.code != 0 || reply.data == null) throw new InvalidOperationException("Ticker reply refused.");
            foreach (var item in reply.data)
                if (item != null && Parse(item.lastPrice, out float price) && price > 0f && Parse(item.quoteVolume, out float volume))
                    result.Add((item.symbol, price, volume / 1_000_000f));
            return result;
        }

        private void Detect(long now)
        {
            foreach (var config in detects)
            {
                if (config == null || !config.Enabled) continue;
                // Each enabled detect's lists are parsed again on every poll.
                HashSet<string> black = ParseList(config.BlackList), white = ParseList(config.WhiteList);
                foreach (var pair in series)
                {
                    SymbolSeries values = pair.Value;
                    // Needs two samples and one from this very poll.
                    if (values.Count < 2 || values.Last.Time != now) continue;
                    InstrumentKey instrument = Instrument(pair.Key);
                    // Global rules are checked first, then the detect's own list mode.
                    if (!AllowedGlobally(pair.Key, instrument) || !ListAllows(config.ListMode, black, white, pair.Key)) continue;
                    string cooldownKey = pair.Key + "|" + config.DetectName;
                    if (cooldownUntil.TryGetValue(cooldownKey, out long until) && now < until) continue;
                    SignalDetectHit? hit = config.Kind == SignalDetectKind.DumpEvent
                        ? DetectDumpEvent(config, pair.Key, instrument, values, now)
                        : DetectPriceDrop(config, pair.Key, instrument, values, now);
                    if (hit == null) continue;
                    // Set before admission, so a refused hit also waits out its cooldown. It lasts
                    // SampleSeconds truncated, at least one second: 45.7 gives now plus 45, and
                    // 0.3 gives now plus 1.
                    cooldownUntil[cooldownKey] = now + (long)Math.Max(1f, hit.Value.SampleSeconds);
                    if (Admission != null && !Admission(hit.Value)) continue;
                    hits.Add(hit.Value);
                    // Only admitted hits count toward market activity.
                    ownHits.Enqueue(now);
                    if (config.SoundAlert) PlayAlert(config.SoundKind);
                }
            }
        }

        private static SignalDetectHit? DetectPriceDrop(SignalDetectConfig config, string symbol, InstrumentKey instrument, SymbolSeries values, long now)
        {
            // Any unparsable required threshold silently stops this detect for the symbol; commas
            // are accepted as decimal points.
            if (!Parse(config.DropsMaxTime, out float window) || !Parse(config.DropsPriceMA, out float average) || !Parse(config.DropsPriceDelta, out float minimumDrop)
                || !Parse(config.DropsPriceLow, out float lowMinutes) || !Parse(config.MinDayVolume, out float minimumVolume)) return null;
            // A blank scam limit means 100 and a blank quality minimum means 0, so neither filter
            // refuses anything.
            Parse(string.IsNullOrWhiteSpace(config.ScamRiskMax) ? "100" : config.ScamRiskMax, out float scamMax);
            Parse(string.IsNullOrWhiteSpace(config.DumpQualityMin) ? "0" : config.DumpQualityMin, out float qualityMin);
            SymbolSample latest = values.Last;
            long lowFrom = now - (long)(lowMinutes * 60f);
            // History must reach back to both the window start and the low lookback start.
            // Example: now 10000, window 60 and lowMinutes 15 give lowFrom 9100, so the oldest
            // sample must be at or before 9100.
            if (latest.DayVolumeMln < minimumVolume || values.FirstTime > Math.Min(now - (long)window, lowFrom)) return null;
            // Both averages span DropsPriceMA seconds: one starts at the window start, the other
            // that many seconds (at least one) before now.
            if (!values.TryGetAverageRange(now - (long)window, average, out float startAverage) || startAverage <= 0f
                || !values.TryGetAverageRange(now - (long)Math.Max(1f, average), average, out float currentAverage)) return null;
            // Negative for a fall. Example: start 100 and current 97 give -3, which passes a
            // minimum of 2 because -3 is not above -2.
            float drop = (currentAverage - startAverage) / startAverage * 100f;
            if (drop > -minimumDrop || !values.IsLowestSince(latest.Price, lowFrom)) return null;
            var metrics = SignalActivityMath.CalculateSignalMetrics(values, latest, now, window, average, drop);
            if (metrics.ScamRiskPercent > scamMax || metrics.DumpQualityPercent < qualityMin) return null;
            Parse(config.AutoCloseSeconds, out float autoClose);
            return new SignalDetectHit(DateTime.Now, config.DetectName, symbol, drop, lowMinutes, latest.DayVolumeMln, latest.Price, config.NoCharts, autoClose,
                window, startAverage, latest.Price, values.CopySamples(now - (long)window, now, 64), config.RestoreOnSignal, config.MeasureDropHeight, null, instrument);
        }

        /// <summary>
        /// An impulse is the drop from the highest price of the last maximum-impulse seconds to
        /// the latest price; the gate lets one impulse fire once and the next only after a new high
        /// following its low.
        /// </summary>
        private SignalDetectHit? DetectDumpEvent(SignalDetectConfig config, string symbol, InstrumentKey instrument, SymbolSeries values, long now)
        {
            if (!DumpEventSignalGate.ReadSettings(config, out double depth, out double seconds) || !Parse(config.MinDayVolume, out float minimumVolume)) return null;
            SymbolSample latest = values.Last;
            string key = symbol + "|" + config.DetectName;
            if (!dumpGates.TryGetValue(key, out var gate)) dumpGates[key] = gate = new DumpEventSignalGate();
            // The gate sees each price before the volume check, so quiet stretches still count
            // toward its next high.
            gate.Observe(now * 1000L, latest.Price);
            if (latest.DayVolumeMln < minimumVolume) return null;
            long anchorTime = 0; float anchorPrice = 0f;
            // The anchor is the highest of up to 64 samples in the impulse span; among equal highs
            // the earliest stays, since only a strictly higher price replaces it.
            foreach (var sample in values.CopySamples(now - (long)seconds, now, 64))
                if (sample.Price > anchorPrice) { anchorPrice = sample.Price; anchorTime = sample.TimeMs; }
            // No positive anchor, or an anchor in this very second, leaves no fall to measure.
            if (anchorPrice <= 0f || anchorTime >= now * 1000L) return null;
            var estimate = new DynamicDumpDepth.Estimate
            {
                Anchor = new DynamicDumpDepth.Sample(anchorTime, anchorPrice), Low = new DynamicDumpDepth.Sample(now * 1000L, latest.Price),
                Confirmed = now * 1000L, Kind = "impulse"
            };
            if (estimate.Depth < depth || !gate.CanFire(estimate, now * 1000L)) return null;
            // Recorded only after the depth and gate checks pass, so the same impulse cannot fire
            // twice.
            gate.Commit(estimate);
            Parse(config.AutoCloseSeconds, out float autoClose);
            // The depth is negated to match the negative-for-falling sign of Price Drop hits; low
            // minutes is 0 because this detect has no low test.
            return new SignalDetectHit(DateTime.Now, config.DetectName, symbol, -(float)estimate.Depth, 0f, latest.DayVolumeMln, latest.Price, config.NoCharts, autoClose,
                (float)seconds, anchorPrice, latest.Price, values.CopySamples(now - (long)seconds, now, 64), config.RestoreOnSignal, config.MeasureDropHeight,
                new SignalDumpEvent(anchorTime, anchorPrice, now * 1000L, latest.Price, now * 1000L, "impulse"), instrument);
        }

        private void PlayAlert(int soundKind)
        {
            // Silent without samples; a soundKind outside the array is clamped to the first or
            // last sample.
            if (alertSamples.Length == 0) return;
            AudioClip clip = TerminalSoundLibrary.Load(alertSamples[Mathf.Clamp(soundKind, 0, alertSamples.Length - 1)]);
            if (clip == null) return;
            // The AudioSource is found or added once and then reused.
            if (alertSource == null) alertSource = GetComponent<AudioSource>();
            if (alertSource == null) alertSource = gameObject.AddComponent<AudioSource>();
            TerminalAudio.Play(alertSource, clip, 1f, "Detect");
        }

        /// <summary>Own hits of the last hour against the market's observed maximum rate.</summary>
        private void UpdateActivity(long now)
        {
            while (ownHits.Count > 0 && now - ownHits.Peek() >= 3600) ownHits.Dequeue();
            // Counts hits of the last 60 seconds; the hour rate is the whole queue once entries an
            // hour old are gone.
            int current = 0;
            foreach (long time in ownHits) if (now - time < 60) current++;
            MarketActivityCurrentSignals = current;
            MarketActivityPerHour = ownHits.Count;
            // Without a market client or a positive scale maximum, status falls back to Active or
            // Idle depending on whether any hit is in the hour.
            float maximum = MarketActivityClient.Instance != null ? MarketActivityClient.Instance.Live.scaleMaximum : 0f;
            MarketActivityPercent = ActivityScale.Percent(MarketActivityPerHour, maximum);
            MarketActivityStatus = maximum > 0f ? ActivityScale.Status(MarketActivityPerHour, maximum) : ownHits.Count > 0 ? "Active" : "Idle";
        }

        private InstrumentKey Instrument(string symbol)
            => BingXSource ? new InstrumentKey(BingXVenue, "LINEAR", symbol) : LegacyBybitMarket.Instrument(symbol);

        private bool AllowedGlobally(string symbol, InstrumentKey instrument)
        {
            // On BingX the hot filter matches instrument keys and refuses every symbol when no
            // universe was given; on Bybit the normalized symbol set is used.
            if (BingXSource && hotUniverseOnly && (instrumentUniverse == null || !instrumentUniverse.ContainsKey(instrument))) return false;
            if (!BingXSource && !SignalUniverseGate.Allows(symbol, hotUniverseOnly, hotUniverse)) return false;
            return ListAllows(globalMode, globalBlack, globalWhite, symbol);
        }

        /// <summary>A white list admits only its symbols; the black-list modes refuse theirs.</summary>
        private static bool ListAllows(SignalListMode mode, HashSet<string> black, HashSet<string> white, string symbol)
        {
            string normalized = SignalUniverseGate.NormalizeSymbol(symbol);
            // In WhiteList mode an empty white list refuses every symbol; any other mode admits
            // all but the black list.
            return mode == SignalListMode.WhiteList ? white.Contains(normalized) : !black.Contains(normalized);
        }

        private static HashSet<string> ParseList(string text)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            // Separators are commas, semicolons and whitespace; entries that normalize to nothing
            // are dropped.
            foreach (string item in (text ?? string.Empty).Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string normalized = SignalUniverseGate.NormalizeSymbol(item);
                if (normalized.Length > 0) result.Add(normalized);
            }
            return result;
        }

        private static float Delta(SymbolSeries values, SymbolSample latest, int seconds)
            => values.TryGetAverageRange(latest.Time - seconds, 1f, out float then) && then > 0f ? (latest.Price - then) / then * 100f : 0f;

        private static bool Parse(string text, out float value)
            => float.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
