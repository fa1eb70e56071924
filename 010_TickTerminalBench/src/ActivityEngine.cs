/*
 * Turns a per-second feed of ticker snapshots into drop-to-low signals, then into hourly and
 * weekly activity figures. ActivityEngine.Process must get strictly increasing timestamps. It
 * keeps per-symbol price series, checks each warmed symbol against Matches and any seeded lows,
 * and gates emission on feed health and a per-symbol cooldown. Each accepted call returns an
 * ActivityMinute and refreshes a rolling one-hour rate in Live. ActivityAggregation.Build groups
 * those records by local date and hour into a 14-day history grid and a 168-slot weekday-by-hour
 * profile. MarketActivityPreview, started by a command-line flag, feeds the window synthetic or
 * live data, captures two PNGs and quits with an exit code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TickTerminalBench
{
    public sealed class ActivityEngine
    {
        public const string Profile = "lynx-base-v3-drop1-100s-ma20-low15m-available-vol0.5";
        /// <summary>
        /// A series must span at least this many seconds and hold 90 samples before it counts
        /// toward fullWindow or is matched.
        /// </summary>
        public const int WarmupSeconds = 100;
        /// <summary>
        /// Fifteen minutes: the look-back for seeded lows, and (plus 20 s) the age at which series
        /// samples are pruned.
        /// </summary>
        public const int LowHistorySeconds = 900;
        private readonly Dictionary<string, SymbolSeries> series = new Dictionary<string, SymbolSeries>();
        /// <summary>
        /// Time of the last emitted signal per symbol. A suppressed repeat does not refresh it.
        /// </summary>
        private readonly Dictionary<string, long> cooldown = new Dictionary<string, long>();
        /// <summary>
        /// One row per accepted Process call: (utc, observed seconds, emitted events), trimmed to
        /// the last hour.
        /// </summary>
        private readonly Queue<Tuple<long, int, int>> rolling = new Queue<Tuple<long, int, int>>();
        private readonly Dictionary<string, List<ActivityLow>> cachedLows = new Dictionary<string, List<ActivityLow>>();
        public readonly ActivityLive Live = new ActivityLive();
        private long previous;
        private bool previousHealthy;

        /// <summary>
        /// Keeps only finite, positive lows dated from now-900 through now, sorted by time. An
        /// empty result leaves any existing cache entry untouched.
        /// </summary>
        public void SeedLowHistory(string symbol, IEnumerable<ActivityLow> lows, long now)
        {
            List<ActivityLow> x = lows.Where(l => l.Time >= now - LowHistorySeconds && l.Time <= now && l.Price > 0 && !float.IsNaN(l.Price) && !float.IsInfinity(l.Price)).OrderBy(l => l.Time).ToList();
            if (x.Count > 0) cachedLows[symbol] = x;
        }

        /// <summary>
        /// True when no seeded history remains. Entries older than 900 s are pruned on every call,
        /// and the symbol's entry is dropped once empty. A cached low equal to the price still lets
        /// the price count as a new low; only a strictly lower one blocks it.
        /// </summary>
        private bool IsCacheLow(string symbol, float price, long now)
        {
            List<ActivityLow> x;
            if (!cachedLows.TryGetValue(symbol, out x)) return true;
            x.RemoveAll(l => l.Time < now - LowHistorySeconds);
            if (x.Count == 0) { cachedLows.Remove(symbol); return true; }
            return !x.Any(l => l.Time <= now && l.Price < price);
        }

        public ActivityMinute Process(long utc, IList<ActivityTicker> tickers, ISet<string> universe)
        {
            // Duplicate or out-of-order timestamps return null and change no state.
            if (utc <= previous) return null;
            HashSet<string> fresh = new HashSet<string>(); List<string> raw = new List<string>();
            int tracked = 0, fullWindow = 0;
            foreach (ActivityTicker t in tickers)
            {
                // Within one snapshot the first valid ticker for a symbol wins; later duplicates
                // are skipped by the fresh set.
                if (!universe.Contains(t.Symbol) || t.Price <= 0 || float.IsNaN(t.Price) || float.IsInfinity(t.Price) || float.IsNaN(t.Turnover) || float.IsInfinity(t.Turnover) || !fresh.Add(t.Symbol)) continue;
                // A gap of more than 60 s since the last sample restarts the series, so warmup
                // begins again.
                SymbolSeries s; if (!series.TryGetValue(t.Symbol, out s) || utc - s.Last.Time > 60) series[t.Symbol] = s = new SymbolSeries();
                s.Add(utc, t.Price, t.Turnover / 1000000f); s.Prune(utc - LowHistorySeconds - 20);
                // Low-turnover symbols still update their series but are neither tracked nor
                // matched.
                if (t.Turnover < 500000f) continue;
                tracked++;
                if (utc - s.FirstTime < WarmupSeconds || s.Count < 90) continue;
                fullWindow++;
                // Fixed parameters: 100 s span, 20 s average, 1% drop, 15-minute low, 0.5 mln day
                // volume, scam risk at most 100, dump quality at least 0.
                if (Matches(s, utc, 100, 20, 1, 15, 0.5f, 100, 0) && IsCacheLow(t.Symbol, t.Price, utc)) raw.Add(t.Symbol);
            }
            // Symbols that left the universe lose their series, cooldown and cached lows.
            foreach (string key in series.Keys.Where(k => !universe.Contains(k)).ToArray()) { series.Remove(key); cooldown.Remove(key); cachedLows.Remove(key); }
            // A universe of 600 needs 570 valid tickers, and at least 95% of tracked symbols must
            // be past warmup.
            bool healthy = universe.Count > 0 && fresh.Count >= universe.Count * 0.95 && tracked > 0 && fullWindow >= tracked * 0.95;
            // Seconds are credited only when both this and the previous snapshot were healthy and
            // the gap is at most 3 s. For example, 1000 then 1002 credits 2; 1000 then 1005
            // credits 0.
            int observed = healthy && previousHealthy && utc - previous <= 3 ? (int)(utc - previous) : 0;
            List<string> emitted = new List<string>();
            // An emission at 1000 suppresses the symbol at 1059 and allows it at 1060. Unhealthy
            // seconds emit nothing and leave cooldowns unchanged.
            if (healthy) foreach (string s in raw) { long until; if (!cooldown.TryGetValue(s, out until) || utc - until >= 60) { cooldown[s] = utc; emitted.Add(s); } }
            rolling.Enqueue(Tuple.Create(utc, observed, emitted.Count));
            while (rolling.Count > 0 && rolling.Peek().Item1 <= utc - 3600) rolling.Dequeue();
            int sec = 0, ev = 0; foreach (var row in rolling) { sec += row.Item2; ev += row.Item3; }
            sec = Math.Min(3600, sec);
            // The rate is extrapolated from observed time: 6 events over 1800 s gives 12 per hour.
            // Fewer than 60 observed seconds reports 0.
            Live.updated = utc; Live.tracked = tracked; Live.currentSignals = healthy ? raw.Count : 0; Live.observedSeconds = sec; Live.coverage = sec / 3600f; Live.perHour = sec >= 60 ? ev * 3600f / sec : 0;
            // 3240 s is 90% of an hour; below it the status stays Partial whatever the rate.
            Live.status = !healthy || sec < 60 ? "Warming" : sec < 3240 ? "Partial" : RateStatus(Live.perHour);
            previous = utc; previousHealthy = healthy;
            // Carries only emitted symbols, one record per accepted call.
            return new ActivityMinute { utc = utc, events = emitted.Count, observedSeconds = observed, symbols = emitted.ToArray() };
        }

        /// <summary>
        /// Measures the drop by comparing the average over maSeconds starting at now-maxTime with
        /// the average of the last maSeconds. For example, 100 against 98.5 gives -1.5%, which
        /// passes a 1% threshold. If either average is unavailable, it falls back to the last price
        /// against the maximum since now-max(3, maxTime).
        /// </summary>
        internal static bool Matches(SymbolSeries series, long now, float maxTime, float maSeconds, float dropPercent, float lowMinutes, float minDayVolumeMln, float scamRiskMax, float dumpQualityMin)
        {
            if (series.Count < 2) return false;
            SymbolSample last = series.Last;
            if (last.DayVolumeMln < minDayVolumeMln) return false;
            float drop, oldAvg, currentAvg;
            if (series.TryGetAverageRange(now - (long)maxTime, maSeconds, out oldAvg) && series.TryGetAverageRange(now - (long)maSeconds, maSeconds, out currentAvg) && oldAvg > 0)
                drop = (currentAvg - oldAvg) / oldAvg * 100;
            else
            {
                float max;
                if (!series.TryGetMaxSince(now - (long)Math.Max(3, maxTime), out max) || max <= 0) return false;
                drop = (last.Price - max) / max * 100;
            }
            // The drop must reach -|dropPercent| or lower, and the last price must be the lowest
            // since lowMinutes ago, or since the series start if that is later.
            if (drop > -Math.Abs(dropPercent) || !series.IsLowestSince(last.Price, Math.Max(series.FirstTime, now - (long)Math.Max(1, lowMinutes * 60)))) return false;
            SignalMetricSnapshot m = SignalActivityMath.CalculateSignalMetrics(series, last, now, maxTime, maSeconds, drop);
            return m.ScamRiskPercent <= scamRiskMax && m.DumpQualityPercent >= dumpQualityMin;
        }

        public static string RateStatus(float rate)
        { return rate >= 60 ? "Extreme" : rate >= 30 ? "Busy" : rate >= 12 ? "Active" : rate >= 3 ? "Light" : "Idle"; }
    }

    public static class ActivityAggregation
    {
        /// <summary>
        /// Records dated after now are ignored. With weeks = 8 the window starts 55 local days
        /// before today's date, covering 56 days including today.
        /// </summary>
        public static ActivityMap Build(IEnumerable<ActivityMinute> minutes, long now, int weeks, TimeZoneInfo zone)
        {
            var todayOffset = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(now), zone);
            DateTime firstDay = todayOffset.Date.AddDays(1 - 7 * weeks);
            Dictionary<string, List<ActivityMinute>> groups = new Dictionary<string, List<ActivityMinute>>();
            foreach (ActivityMinute m in minutes)
            {
                if (m.utc > now) continue;
                var local = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeSeconds(m.utc), zone);
                if (local.Date < firstDay) continue;
                string key = local.ToString("yyyy-MM-dd") + "/" + local.Hour;
                List<ActivityMinute> items; if (!groups.TryGetValue(key, out items)) groups[key] = items = new List<ActivityMinute>(); items.Add(m);
            }
            // all holds one bucket per weekday-hour, Monday 00:00 first.
            List<ActivityCell> cells = new List<ActivityCell>(); List<ActivityCell>[] all = new List<ActivityCell>[168];
            for (int j = 0; j < all.Length; j++) all[j] = new List<ActivityCell>();
            for (DateTime day = firstDay; day <= todayOffset.Date; day = day.AddDays(1))
            {
                for (int hour = 0; hour < 24; hour++)
                {
                    DateTime local = DateTime.SpecifyKind(day.AddHours(hour), DateTimeKind.Unspecified);
                    bool current = day == todayOffset.Date && hour == todayOffset.Hour;
                    // row counts days from 13 days before today, so only rows 0..13 reach history;
                    // older days still feed the weekly buckets.
                    ActivityCell c = new ActivityCell { date = day.ToString("yyyy-MM-dd"), hour = hour, row = (int)(day - todayOffset.Date.AddDays(-13)).TotalDays, current = current };
                    // A local hour skipped by a clock change expects 0 seconds and yields no
                    // figures; a repeated hour expects 7200.
                    int expected = zone.IsInvalidTime(local) ? 0 : zone.IsAmbiguousTime(local) ? 7200 : 3600;
                    List<ActivityMinute> items;
                    if (groups.TryGetValue(c.date + "/" + hour, out items) && expected > 0)
                    {
                        // Each record contributes at most 60 seconds and never a negative amount.
                        int sec = items.Sum(m => Math.Max(0, Math.Min(60, m.observedSeconds)));
                        c.events = items.Sum(m => m.events); c.uniqueSymbols = items.SelectMany(m => m.symbols ?? Array.Empty<string>()).Distinct().Count();
                        c.coverage = Math.Min(1, sec / (float)expected); c.available = sec > 0;
                        // Only records with 57 or more observed seconds count as closed. The hour
                        // is partial if these cover less than 90% of expected, or if it is the
                        // current hour.
                        int closed = items.Where(m => m.observedSeconds >= 57).Sum(m => Math.Min(60, m.observedSeconds)); c.partial = current || closed < expected * 0.9;
                        // Events are scaled to an hour of expected time; a single cell has no
                        // spread, so its median equals its mean.
                        c.mean = c.events * 3600f / expected; c.median = c.mean;
                        // Only complete hours enter the profile. Sunday (DayOfWeek 0) maps to
                        // index 6, so Sunday 05:00 lands in slot 149.
                        if (c.available && !c.partial) all[((int)day.DayOfWeek + 6) % 7 * 24 + hour].Add(c);
                    }
                    if (c.row >= 0) cells.Add(c);
                }
            }
            ActivityCell[] weekly = new ActivityCell[168];
            for (int i = 0; i < weekly.Length; i++)
            {
                var v = all[i]; var a = v.Select(c => c.mean).OrderBy(x => x).ToArray();
                // Fewer than 4 samples marks a slot partial. activeSamples counts hours at or
                // above 12, the Active threshold in RateStatus.
                weekly[i] = new ActivityCell { row = i / 24, hour = i % 24, samples = v.Count, available = v.Count > 0, partial = v.Count < 4,
                    current = i / 24 == ((int)todayOffset.DayOfWeek + 6) % 7 && i % 24 == todayOffset.Hour, activeSamples = v.Count(c => c.mean >= 12), mean = v.Count > 0 ? a.Average() : 0,
                    median = Quantile(a, .5f), q25 = Quantile(a, .25f), q75 = Quantile(a, .75f), coverage = v.Count > 0 ? v.Average(c => c.coverage) : 0,
                    values = v.Select(c => c.mean).ToArray(), dates = v.Select(c => c.date).ToArray() };
            }
            return new ActivityMap { generated = now, weeks = weeks, timezone = zone.Id, weekly = weekly, history = cells.ToArray() };
        }
        /// <summary>
        /// Linear interpolation over sorted values: [2, 4, 10] at p = .25 gives x = 0.5, hence 3.
        /// An empty array yields 0.
        /// </summary>
        private static float Quantile(float[] a, float p) { if (a.Length == 0) return 0; float x = (a.Length - 1) * p; int i = (int)x; return a[i] + (a[Math.Min(a.Length - 1, i + 1)] - a[i]) * (x - i); }
    }

    public sealed class MarketActivityPreview : UnityEngine.MonoBehaviour
    {
        private UnityEngine.RenderTexture previewTarget;
        private string capturePath;
        private int guiFrames;
        /// <summary>
        /// Runs only with --activity-preview and deactivates every root object of the active scene
        /// before adding the preview object.
        /// </summary>
        public static bool TryBuild()
        {
            if (!Environment.GetCommandLineArgs().Contains("--activity-preview")) return false;
            foreach (UnityEngine.GameObject root in UnityEngine.SceneManagement.SceneManager.GetActiveScene().GetRootGameObjects()) root.SetActive(false);
            new UnityEngine.GameObject("Activity preview").AddComponent<MarketActivityPreview>();
            return true;
        }
        /// <summary>
        /// Coroutine that renders the window, requests a weekly capture, switches to history,
        /// requests a second capture, then quits.
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            UnityEngine.Application.runInBackground = true; UnityEngine.Application.targetFrameRate = 30;
            UnityEngine.Camera cam = new UnityEngine.GameObject("Preview camera").AddComponent<UnityEngine.Camera>();
            cam.tag = "MainCamera"; cam.backgroundColor = TerminalTheme.Background; cam.clearFlags = UnityEngine.CameraClearFlags.SolidColor;
            previewTarget = new UnityEngine.RenderTexture(UnityEngine.Screen.width, UnityEngine.Screen.height, 24);
            previewTarget.Create();
            MarketActivityClient client = gameObject.AddComponent<MarketActivityClient>();
            bool live = Environment.GetCommandLineArgs().Contains("--activity-live");
            if (!live)
            {
                // The client is disabled so it cannot replace the injected data. The outer counter
                // steps back one UTC day per iteration from today's UTC midnight.
                client.enabled = false; long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); List<ActivityMinute> minutes = new List<ActivityMinute>();
                for (int week = 0; week < 56; ++week)
                    for (int hour = 0; hour < 24; ++hour)
                        for (int minute = 0; minute < 60; ++minute)
                        {
                            if (week == 2 && hour < 12) continue; // at least one missing cell
                            long t = now / 86400 * 86400 - week * 86400 + hour * 3600 + minute * 60;
                            // && binds tighter than ||: hours 12-17 get an event on even minutes;
                            // other hours get one when hour < 5 and the minute is a multiple of
                            // 20, or when the minute is a multiple of 5.
                            minutes.Add(new ActivityMinute { utc = t, events = hour >= 12 && hour <= 17 && minute % 2 == 0 ? 1 : hour < 5 && minute % 20 == 0 || minute % 5 == 0 ? 1 : 0, observedSeconds = 60 });
                        }
                ActivityMap synthetic = ActivityAggregation.Build(minutes, now, 8, TimeZoneInfo.FindSystemTimeZoneById("Russian Standard Time"));
                // Map and Live are set through reflection on the client.
                typeof(MarketActivityClient).GetProperty("Map").SetValue(client, synthetic, null);
                typeof(MarketActivityClient).GetProperty("Live").SetValue(client, new ActivityLive { updated = now, perHour = 24, observedSeconds = 3600, coverage = 1, tracked = 620, status = "Active" }, null);
            }
            MarketActivityWindow.Open();
            yield return new UnityEngine.WaitForSecondsRealtime(live ? 12 : 2);
            string[] args = Environment.GetCommandLineArgs(); int outputArgument = Array.IndexOf(args, "--output");
            // The argument after --output is used as a path prefix; the default prefix sits in the
            // temporary cache folder.
            string path = outputArgument >= 0 && outputArgument + 1 < args.Length ? args[outputArgument + 1] : System.IO.Path.Combine(UnityEngine.Application.temporaryCachePath, "activity-preview");
            string directory = System.IO.Path.GetDirectoryName(path); if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
            // A non-null capturePath makes the next repaint in OnGUI write this file.
            capturePath = path + "-weekly.png";
            yield return new UnityEngine.WaitForSecondsRealtime(1);
            // Flips the window's private static history flag so the next capture shows the history
            // view.
            typeof(MarketActivityWindow).GetField("history", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, true);
            yield return new UnityEngine.WaitForSecondsRealtime(1);
            capturePath = path + "-history.png";
            yield return new UnityEngine.WaitForSecondsRealtime(1);
            UnityEngine.Debug.Log("ACTIVITY_PREVIEW_COMPLETE live=" + live + " map=" + (client.Map != null) + " status=" + client.Status + " guiFrames=" + guiFrames);
            // Exit code 3 means no repaint ever reached the render target; 2 means live mode
            // without a map; otherwise 0.
            UnityEngine.Application.Quit(guiFrames == 0 ? 3 : live && client.Map == null ? 2 : 0);
        }
        private void OnGUI()
        {
            // Repaints are redirected into previewTarget so ReadPixels reads from it; the previous
            // target is restored at the end of every event.
            UnityEngine.RenderTexture previousTarget = UnityEngine.RenderTexture.active;
            if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint && previewTarget != null)
            {
                UnityEngine.RenderTexture.active = previewTarget;
                guiFrames++;
            }
            MarketActivityWindow.Draw(UnityEngine.Screen.width, UnityEngine.Screen.height); UnityEngine.GUI.Label(new UnityEngine.Rect(8, 0, 450, 20), "ACTIVITY UI TEST · " + (Environment.GetCommandLineArgs().Contains("--activity-live") ? "LIVE SERVER" : "SYNTHETIC DATA"));
            if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint && capturePath != null && previewTarget != null)
            {
                UnityEngine.Texture2D image = new UnityEngine.Texture2D(UnityEngine.Screen.width, UnityEngine.Screen.height, UnityEngine.TextureFormat.RGB24, false);
                image.ReadPixels(new UnityEngine.Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height), 0, 0); image.Apply();
                // Clearing capturePath limits each request to a single PNG.
                System.IO.File.WriteAllBytes(capturePath, image.EncodeToPNG()); UnityEngine.Object.Destroy(image); capturePath = null;
            }
            UnityEngine.RenderTexture.active = previousTarget;
        }
    }
}
