/*
 * Polls an HTTP server every 5 seconds for live market-activity figures, and every 30 seconds for
 * an hourly heatmap while its window is open. Responses are deserialized with JsonUtility into the
 * serializable classes here. A response whose profile string differs from the expected constant is
 * treated as a failure. Changing the weeks or timezone selection bumps a generation counter and
 * cancels the running heatmap request, so results for an older selection are discarded.
 * ActivityScale turns a rate and a maximum into a percent, a 0–4 level and a status word.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// JsonUtility fills public fields of [Serializable] classes by name, so field names have to
    /// match the JSON keys.
    /// </summary>
    [Serializable]
    public sealed class ActivityLive
    {
        public long updated;
        public float perHour;
        public float coverage;
        public float scaleMaximum;
        public int currentSignals;
        public int tracked;
        public int observedSeconds;
        /// <summary>
        /// Defaults apply when the response omits a field; FetchLive rejects any profile other than
        /// this one.
        /// </summary>
        public string profile = "lynx-base-v3-drop1-100s-ma20-low15m-available-vol0.5";
        public string profileName = "Lynx Base v3";
        public string status = "Warming";
    }

    [Serializable]
    public sealed class ActivityMinute
    {
        public long utc;
        public int events;
        public int observedSeconds;
        public string[] symbols = Array.Empty<string>();
    }

    [Serializable]
    public sealed class ActivityCell
    {
        public int row;
        public int hour;
        public int samples;
        public int activeSamples;
        public int events;
        public int uniqueSymbols;
        public float mean;
        public float median;
        public float q25;
        public float q75;
        public float coverage;
        public bool available;
        public bool partial;
        public bool current;
        public string date = "";
        public float[] values = Array.Empty<float>();
        public string[] dates = Array.Empty<string>();
    }

    [Serializable]
    public sealed class ActivityMap
    {
        public long generated;
        public int weeks;
        public string profile = "lynx-base-v3-drop1-100s-ma20-low15m-available-vol0.5";
        public string timezone = "Europe/Moscow";
        public ActivityCell[] weekly = Array.Empty<ActivityCell>();
        public ActivityCell[] history = Array.Empty<ActivityCell>();
    }

    public readonly struct ActivityTicker
    {
        public readonly string Symbol;
        public readonly float Price;
        public readonly float Turnover;
        public ActivityTicker(string symbol, float price, float turnover)
        { Symbol = symbol; Price = price; Turnover = turnover; }
    }

    public readonly struct ActivityLow
    {
        public readonly long Time;
        public readonly float Price;
        public ActivityLow(long time, float price) { Time = time; Price = price; }
    }

    internal static class ActivityMath
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static float Abs(float a) { return Math.Abs(a); }
        public static float Log10(float a) { return (float)Math.Log10(a); }
        public static int CeilToInt(float a) { return (int)Math.Ceiling(a); }
        /// <summary>
        /// If lo exceeds hi the result is lo, since the lower bound is applied last.
        /// </summary>
        public static float Clamp(float a, float lo, float hi) { return Math.Max(lo, Math.Min(hi, a)); }
        public static float Clamp01(float a) { return Clamp(a, 0f, 1f); }
    }

    public static class ActivityScale
    {
        /// <summary>
        /// Returns 0 for a non-positive, infinite or NaN maximum, or for a NaN rate; otherwise the
        /// ratio is clamped, so rates above the maximum show 100.
        /// </summary>
        public static float Percent(float rate, float maximum)
        {
            if (maximum <= 0 || Single.IsInfinity(maximum) || Single.IsNaN(maximum) || Single.IsNaN(rate)) return 0;
            return ActivityMath.Clamp01(rate / maximum) * 100f;
        }

        public static int Level(float percent)
        {
            // Buckets of 20 percent: 45 gives 2, 99 gives 4, and exactly 100 gives 5, which is
            // clamped to 4.
            return Math.Min(4, Math.Max(0, (int)(percent / 20f)));
        }

        public static string Status(float rate, float maximum)
        {
            switch (Level(Percent(rate, maximum)))
            {
                case 0: return "Cold";
                case 1: return "Cool";
                case 2: return "Moderate";
                case 3: return "Warm";
                default: return "Hot";
            }
        }
    }

    public sealed class MarketActivityClient : MonoBehaviour
    {
        /// <summary>The market activity server: LYNX_MARKET_ACTIVITY_URL, else the address the code names.</summary>
        public static string DefaultUrl => string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("LYNX_MARKET_ACTIVITY_URL"))
            ? "http://203.0.113.10/api/market-activity" : Environment.GetEnvironmentVariable("LYNX_MARKET_ACTIVITY_URL").Trim().TrimEnd('/');
        /// <summary>
        /// Each request times out after 8 seconds; the client is disposed in OnDestroy.
        /// </summary>
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        private CancellationTokenSource lifetime;
        /// <summary>
        /// Set only while a heatmap request runs, so Select can cancel it.
        /// </summary>
        private CancellationTokenSource mapRequest;
        private bool liveBusy, mapBusy;
        private float nextLive, nextMap;
        /// <summary>
        /// Select increments it, and a heatmap response is applied only if it has not changed since
        /// that request started.
        /// </summary>
        private int generation;

        public static MarketActivityClient Instance { get; private set; }
        public ActivityLive Live { get; private set; } = new ActivityLive { status = "Connecting" };
        public ActivityMap Map { get; private set; }
        public string MapError { get; private set; } = "";
        public int Weeks { get; private set; } = 8;
        public string Timezone { get; private set; } = "Europe/Moscow";
        /// <summary>
        /// Returns the reported status while the last update is at most 15 seconds old. After that
        /// it returns Stale once any update has arrived, and otherwise the local status, such as
        /// Connecting or Unavailable.
        /// </summary>
        public string Status
        {
            get
            {
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return now - Live.updated <= 15 ? Live.status :
                    Live.updated != 0 ? "Stale" : Live.status;
            }
        }
        /// <summary>
        /// True only for a non-failed status with an update time within the last 15 seconds.
        /// </summary>
        public bool Fresh
        {
            get
            {
                return Live.status != "Unavailable" && Live.status != "Stale" && Live.updated > 0 &&
                    DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Live.updated <= 15;
            }
        }
        public bool MapLoading { get { return mapBusy; } }

        private void Awake()
        {
            Instance = this;
            lifetime = new CancellationTokenSource();
        }

        /// <summary>
        /// Cancels outstanding requests before disposing the client, so their handlers see
        /// cancellation and leave the state alone.
        /// </summary>
        private void OnDestroy()
        {
            lifetime.Cancel();
            lifetime.Dispose();
            http.Dispose();
            if (Instance == this) Instance = null;
            MarketActivityWindow.Close();
        }

        /// <summary>
        /// Does nothing when the selection is unchanged. Otherwise it clears the old map and sets
        /// nextMap to 0, so the next Update fetches again if the window is open.
        /// </summary>
        public void Select(int weeks, string timezone)
        {
            if (Weeks == weeks && Timezone == timezone) return;
            Weeks = weeks;
            Timezone = timezone;
            generation++;
            mapRequest?.Cancel();
            Map = null;
            MapError = "";
            nextMap = 0;
        }

        public void RefreshMap() { nextMap = 0; }

        private void Update()
        {
            // The next time is set before the request starts, so a failed request is retried only
            // after the full interval, and the busy flags keep requests from overlapping. The
            // tasks are not awaited because each fetch catches its own exceptions.
            if (!liveBusy && Time.unscaledTime >= nextLive)
            {
                nextLive = Time.unscaledTime + 5f;
                _ = FetchLive();
            }
            if (MarketActivityWindow.IsOpen && !mapBusy && Time.unscaledTime >= nextMap)
            {
                nextMap = Time.unscaledTime + 30f;
                _ = FetchMap(generation);
            }
        }

        private async Task<string> Get(string suffix, CancellationToken token)
        {
            // Throws for non-success status codes, which the callers turn into an error state.
            using (HttpResponseMessage response = await http.GetAsync(DefaultUrl + suffix, token))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        private async Task FetchLive()
        {
            liveBusy = true;
            try
            {
                var value = JsonUtility.FromJson<ActivityLive>(
                    await Get("/live", lifetime.Token));
                if (value.profile != "lynx-base-v3-drop1-100s-ma20-low15m-available-vol0.5")
                    throw new InvalidOperationException("Profile mismatch");
                // After a failure the existing Live object keeps its last figures, and only its
                // status becomes Unavailable.
                if (!lifetime.IsCancellationRequested) Live = value;
            }
            catch (Exception) { if (!lifetime.IsCancellationRequested) Live.status = "Unavailable"; }
            finally { liveBusy = false; }
        }

        private async Task FetchMap(int requestGeneration)
        {
            mapBusy = true;
            // Linked to the lifetime token, so either Select or OnDestroy cancels the request.
            mapRequest = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try
            {
                var requested = JsonUtility.FromJson<ActivityMap>(await Get("/heatmap?weeks=" + Weeks + "&timezone=" +
                    Uri.EscapeDataString(Timezone), mapRequest.Token));
                // The profile check runs only for the current generation; an outdated response is
                // dropped without an error.
                if (!lifetime.IsCancellationRequested && requestGeneration == generation)
                {
                    if (requested.profile != "lynx-base-v3-drop1-100s-ma20-low15m-available-vol0.5")
                        throw new InvalidOperationException("Profile mismatch");
                    Map = requested;
                    MapError = "";
                }
            }
            catch (Exception)
            {
                // Errors from a superseded selection or after destruction leave MapError
                // untouched; otherwise a message is shown and any previous map remains.
                if (!lifetime.IsCancellationRequested && requestGeneration == generation)
                    MapError = "Сервер истории недоступен. Повторяем подключение…";
            }
            finally { mapRequest.Dispose(); mapRequest = null; mapBusy = false; }
        }
    }
}
