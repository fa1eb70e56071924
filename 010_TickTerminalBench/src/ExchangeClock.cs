/*
 * Keeps an estimate of the exchange's server time, tied to the local monotonic stopwatch.
 * MeasureOnceAsync times a request to the exchange's time endpoint and passes the reply to
 * Observe, which stores the tightest recent sample as an anchor. Readers project exchange time
 * forward from that anchor. The anchor counts as ready only while it is under 60 s old and the
 * wall clock has drifted less than 250 ms against the stopwatch since it was taken.
 * ExchangeDevelopment gates exchange use by roadmap status, and ExchangeLatencyMonitor repeats the
 * probe about once a second while enabled.
 */
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections;
using UnityEngine;
using Lynx.Trading;

namespace TickTerminalBench {
public static class ExchangeClock {
	/// <summary>
	/// Gate guards all four anchor fields as a unit, so readers never see a half-written anchor.
	/// </summary>
	static readonly object Gate=new object();
	static long anchorMono;
	static long anchorWall;
	static double anchorExchange;
	/// <summary>
	/// Half the round trip plus 2 ms for the accepted sample; infinity until the first one is
	/// accepted.
	/// </summary>
	static double uncertainty=double.PositiveInfinity;
	/// <summary>
	/// Adapter that exposes the static clock through IMarketClock, so ExecutionBook can take any
	/// clock as a dependency.
	/// </summary>
	internal static IMarketClock Source { get; } = new LegacyClockSource();
	sealed class LegacyClockSource:IMarketClock {
		public VenueKey Venue => LegacyBybitMarket.Venue;
		public bool IsReady => ExchangeClock.IsReady;
		public long MonotonicMs => ExchangeClock.MonotonicMs;
		public float ConservativeAgeSeconds(long exchangeMs,long receivedMono) => ExchangeClock.ConservativeAgeSeconds(exchangeMs,receivedMono);
	}
	/// <summary>
	/// Stopwatch milliseconds ignore wall-clock changes, so intervals measured with them stay
	/// valid.
	/// </summary>
	public static long MonotonicMs=>Stopwatch.GetTimestamp()*1000L/Stopwatch.Frequency;
	public static bool IsReady { get { lock(Gate) return ReadyUnsafe(); } }
	/// <summary>
	/// Callers must hold Gate. The last test compares wall time elapsed since the anchor with
	/// monotonic time elapsed: if the system clock jumps forward 1 s, they differ by about 1000 ms
	/// and the clock is not ready until a new sample arrives.
	/// </summary>
	static bool ReadyUnsafe() => anchorMono>0 && MonotonicMs-anchorMono<60000 && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-anchorWall-(MonotonicMs-anchorMono))<250;
	/// <summary>
	/// Exchange time now is the anchor's exchange time plus monotonic ms since the anchor; when not
	/// ready it falls back to local wall time.
	/// </summary>
	public static long UtcNowMs { get { lock(Gate) return ReadyUnsafe()?(long)(anchorExchange+MonotonicMs-anchorMono):DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }
	public static double UncertaintyMs { get { lock(Gate) return ReadyUnsafe()?uncertainty:double.PositiveInfinity; } }
	/// <summary>
	/// Positive when the local wall clock runs ahead of projected exchange time.
	/// </summary>
	public static double LocalAheadMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()-UtcNowMs;
	public static void Observe(long exchangeMs,long startMono,long endMono,long wallEnd){
		double rtt=endMono-startMono;
		// Drops replies without a server time and round trips that are negative or longer than 2
		// s.
		if(exchangeMs<=0||rtt<0||rtt>2000)return;
		lock(Gate){
			// A ready anchor under 15 s old is replaced only by a sample with no worse bound. For
			// example, with a current bound of 12 ms, a 30 ms round trip gives 17 ms and is
			// rejected. An older anchor is replaced by any sample.
			if(ReadyUnsafe()&&endMono-anchorMono<15000&&rtt/2+2>uncertainty)return;
			// Assumes the server stamped its reply halfway through the round trip.
			anchorMono=endMono;anchorWall=wallEnd;anchorExchange=exchangeMs+rtt/2;uncertainty=rtt/2+2;
		}
	}
	/// <summary>
	/// Infinity when uncalibrated or when the stamp is later than now plus uncertainty. Otherwise
	/// the age is the larger of local time since receipt and exchange-side age plus uncertainty.
	/// For example, a stamp 300 ms old with 20 ms uncertainty, received 100 ms ago, gives max(100,
	/// 320) = 0.32 s.
	/// </summary>
	public static float ConservativeAgeSeconds(long exchangeMs,long receivedMono){ if(!IsReady||exchangeMs<=0||exchangeMs>UtcNowMs+UncertaintyMs)return float.PositiveInfinity; return (float)Math.Max(Math.Max(0L,MonotonicMs-receivedMono),Math.Max(0L,UtcNowMs-exchangeMs)+UncertaintyMs)/1000f; }
}
public static class ExchangeDevelopment {
	static bool? localDevelopment;
	/// <summary>
	/// Exchanges missing from the roadmap count as Planned.
	/// </summary>
	public static ExchangeDevelopmentStatus Status(string exchange)=>ExchangeRoadmap.Find(exchange)?.DevelopmentStatus??ExchangeDevelopmentStatus.Planned;
	public static string Label(ExchangeDevelopmentStatus status)=>status==ExchangeDevelopmentStatus.InDevelopment?"In Development":status==ExchangeDevelopmentStatus.UpNext?"Up Next":status.ToString();
	public static bool PubliclyAvailable(ExchangeDevelopmentStatus status)=>status==ExchangeDevelopmentStatus.Beta||status==ExchangeDevelopmentStatus.Available;
	public static bool Allowed(ExchangeDevelopmentStatus status,bool localDevelopment)=>localDevelopment||PubliclyAvailable(status);
	/// <summary>
	/// Worked out once and cached: true in the editor or for a dev build identity.
	/// </summary>
	public static bool LocalDevelopment{get{
		if(localDevelopment==null){
			var identity=BuildIdentity.Current();
			localDevelopment=Application.isEditor||identity.IsDev;
		}
		return localDevelopment.Value;
	}}
	public static bool CanUse(string exchange)=>Allowed(Status(exchange),LocalDevelopment);
	/// <summary>
	/// Text shown when CanUse refuses an exchange.
	/// </summary>
	public static string Refusal(string exchange)=>exchange+" is "+Label(Status(exchange))+"; release access requires Beta or Available.";
}
public sealed class ExchangeLatencyMonitor : MonoBehaviour {
	float measuredAt=float.NegativeInfinity;
	float roundTripMs=-1;
	/// <summary>
	/// Returns -1 after a failed attempt, or once the last measurement is more than 3 s old.
	/// </summary>
	public float RoundTripMs=>Time.unscaledTime-measuredAt<=3?roundTripMs:-1;
	HttpClient client;
	System.Threading.CancellationTokenSource cancellation;
	void OnEnable() {
		// Under a training session nothing is created, and OnDisable's null-conditional cleanup
		// still works.
		if(TrainingSession.Enabled)return;
		if(GetComponent<WindowsTimePrompt>()==null)gameObject.AddComponent<WindowsTimePrompt>();
		client=new HttpClient{Timeout=TimeSpan.FromSeconds(2)};
		cancellation=new System.Threading.CancellationTokenSource();
		StartCoroutine(Measure());
	}
	void OnDisable() {
		StopAllCoroutines();
		cancellation?.Cancel(); cancellation?.Dispose(); cancellation=null;
		client?.Dispose(); client=null; roundTripMs=-1; measuredAt=float.NegativeInfinity;
	}
	IEnumerator Measure() {
		while(true) {
			var start=Time.unscaledTime;
			// The coroutine polls the task every frame and reads Result only once it has
			// completed, so the main thread never blocks.
			var attempt=MeasureOnceAsync(client,cancellation.Token);
			while(!attempt.IsCompleted)yield return null; roundTripMs=attempt.Result;measuredAt=Time.unscaledTime;
			// Waits out the rest of a one-second cycle; a probe that took longer starts the next
			// one at once.
			yield return new WaitForSecondsRealtime(Mathf.Max(0,1-(Time.unscaledTime-start)));
		}
	}
	/// <summary>
	/// Returns the milliseconds for the whole request, including the body read, or -1 on a
	/// non-success status, transport failure, cancellation or disposal. As a side effect it
	/// calibrates ExchangeClock.
	/// </summary>
	internal static async System.Threading.Tasks.Task<float> MeasureOnceAsync(HttpClient http,System.Threading.CancellationToken token){
		var wall=Stopwatch.StartNew();
		try {
			var start=ExchangeClock.MonotonicMs;
			using(var response=await http.GetAsync(new Uri(Lynx.TradingAdapters.Bybit.BybitNativeHttp.VenueOrigin(false),"/v5/market/time"),token).ConfigureAwait(false)) {
				if(!response.IsSuccessStatusCode)return -1;
				string body=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				long end=ExchangeClock.MonotonicMs;
				// The nanosecond string is extracted with a regex and divided by 1,000,000 to get
				// milliseconds.
				var match=Regex.Match(body,@"""timeNano""\s*:\s*""(\d+)""");
				if(match.Success&&long.TryParse(match.Groups[1].Value,out long nanos))ExchangeClock.Observe(nanos/1000000,start,end,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
				return (float)wall.Elapsed.TotalMilliseconds;
			}
		} catch(HttpRequestException){ return -1; } catch(OperationCanceledException){ return -1; } catch(ObjectDisposedException){ return -1; }
	}
}
}
