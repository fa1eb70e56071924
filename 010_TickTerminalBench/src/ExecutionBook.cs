/*
 * Holds a validated, immutable snapshot of one symbol's order book and quotes average fill prices
 * by walking depth from the best level. It can remember filled quantity so later simulated orders
 * do not reuse it. Decode builds a snapshot from a binary message whose length must match exactly.
 * Each frame, ExecutionBookFeed gathers the needed symbols and asks the scheduler which are due:
 * round-robin, at most 8 in flight, each at most every 0.2 s. It fetches each over HTTP and hands
 * decoded books to MarketSimulator, dropping results whose chart session changed or whose feed was
 * disabled.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using UnityEngine;
using Lynx.Trading;

namespace TickTerminalBench {
public sealed class ExecutionBook {
	public readonly string Symbol; public InstrumentKey Instrument { get; } public VenueKey Venue => clock.Venue;
	public readonly long ExchangeMs,ReceiveMs,UpdateId,Sequence,ObservedMono;
	public readonly BookLevel[] Bids,Asks;
	public const float MaxAgeSeconds=1.5f;
	readonly IMarketClock clock;
	/// <summary>
	/// Uses the moment of construction as the receipt time.
	/// </summary>
	public float Age=>clock.ConservativeAgeSeconds(ExchangeMs,ObservedMono);
	/// <summary>
	/// For a trade stamp the receipt time is now, so the exchange-side age dominates.
	/// </summary>
	public float TradeAgeSeconds(long exchangeMs)=>clock.ConservativeAgeSeconds(exchangeMs,clock.MonotonicMs);
	/// <summary>
	/// Quantity already consumed on each side by quotes with consume set; it lasts only for this
	/// snapshot.
	/// </summary>
	double bought,sold;
	/// <summary>
	/// Defaults to ExchangeClock.Source and a LINEAR instrument on the clock's venue; a given
	/// instrument must match the symbol and venue. Levels are cloned so later edits by the caller
	/// do not change the snapshot. Throws unless the ids are positive, both sides are valid and the
	/// best bid is strictly below the best ask.
	/// </summary>
	public ExecutionBook(string symbol,long exchange,long receive,long update,long sequence,BookLevel[] bids,BookLevel[] asks,IMarketClock clock=null,InstrumentKey? instrument=null){ this.clock=clock??ExchangeClock.Source; Instrument=instrument??new InstrumentKey(this.clock.Venue,"LINEAR",symbol); if(!Instrument.IsValid||Instrument.Symbol!=symbol||!Instrument.Venue.Equals(this.clock.Venue))throw new ArgumentException("Execution book source mismatch."); Symbol=symbol;ExchangeMs=exchange;ReceiveMs=receive;UpdateId=update;Sequence=sequence;ObservedMono=this.clock.MonotonicMs;Bids=(BookLevel[])bids.Clone();Asks=(BookLevel[])asks.Clone(); if(exchange<=0||update<=0||sequence<=0||!ValidSide(Bids,true)||!ValidSide(Asks,false)||Bids[0].Price>=Asks[0].Price)throw new ArgumentException("Invalid or crossed execution book");}
	/// <summary>
	/// Each side must be non-empty, with finite positive prices and sizes, bids strictly descending
	/// and asks strictly ascending.
	/// </summary>
	static bool ValidSide(BookLevel[] rows,bool bids){if(rows.Length==0)return false;for(int i=0;i<rows.Length;i++){if(!float.IsFinite(rows[i].Price)||!float.IsFinite(rows[i].Size)||rows[i].Price<=0||rows[i].Size<=0||i>0&&(bids?rows[i].Price>=rows[i-1].Price:rows[i].Price<=rows[i-1].Price))return false;}return true;}
	/// <summary>
	/// amount is a base quantity, or a quote-currency amount when notional is set. A limit above
	/// zero stops the walk at worse prices.
	/// </summary>
	public bool Quote(bool buy,double amount,bool notional,bool consume,out float price,out float quantity,out string reason,float limit=0){
		price=quantity=0;reason="";
		if(!clock.IsReady){reason="Exchange clock not calibrated";return false;}
		if(Age>MaxAgeSeconds){reason="Order book stale";return false;}
		if(double.IsNaN(amount)||double.IsInfinity(amount)||amount<0){reason="Invalid order size";return false;}
		var rows=buy?Asks:Bids; double skip=buy?bought:sold,remaining=amount,cost=0,qty=0;
		// Consumed quantity is taken from the best levels first, which hides them. An amount of
		// zero returns the best remaining price. For example, buying 150 notional against asks
		// 100×1 and 101×2 takes 1 at 100, then 50/101 ≈ 0.495, for an average of 150/1.495 ≈
		// 100.33.
		foreach(var level in rows){ if(limit>0&&(buy?level.Price>limit:level.Price<limit))break; double available=Math.Max(0,(double)level.Size-skip); skip=Math.Max(0,skip-level.Size); if(available<=0)continue; if(amount==0){price=level.Price;reason="Ready";return true;} double take=Math.Min(available,notional?remaining/level.Price:remaining);qty+=take;cost+=take*level.Price;remaining-=notional?take*level.Price:take; if(remaining<=Math.Max(1e-8,amount*1e-7))break;}
		// The tolerance max(1e-8, amount·1e-7) absorbs rounding; anything left beyond it means the
		// depth or the limit ran out.
		if(remaining>Math.Max(1e-8,amount*1e-7)||qty<=0){reason="Insufficient visible depth";return false;}
		price=(float)(cost/qty);quantity=(float)qty;
		// Only successful quotes consume depth.
		if(consume){if(buy)bought+=qty;else sold+=qty;}
		reason="Ready";return true;
	}
	public static ExecutionBook Decode(byte[] data,string expectedSymbol){
		// The 44-byte header starts with ASCII "LOB2" followed by version byte 1.
		if(data==null||data.Length<44||Encoding.ASCII.GetString(data,0,4)!="LOB2"||data[4]!=1)throw new ArgumentException("Book protocol");
		int len=BitConverter.ToUInt16(data,6),count=BitConverter.ToUInt16(data,40),askCount=BitConverter.ToUInt16(data,42);
		// The total must equal header plus symbol plus 16 bytes per level exactly, and each side
		// is capped at 200 levels.
		if(len<=0||count>200||askCount>200||44+len+(count+askCount)*16!=data.Length)throw new ArgumentException("Book length");
		string sym=Encoding.ASCII.GetString(data,44,len);if(sym!=expectedSymbol)throw new ArgumentException("Book symbol mismatch");
		int offset=44+len;
		// Each level is two doubles, price then size, narrowed to float. Read advances the shared
		// offset, so bids must be read before asks.
		BookLevel[] Read(int n){var r=new BookLevel[n];for(int i=0;i<n;i++){float p=(float)BitConverter.ToDouble(data,offset),s=(float)BitConverter.ToDouble(data,offset+8);offset+=16;r[i]=new BookLevel(p,s);}return r;}
		// Arguments are evaluated left to right, so Read(count) reads the bids before
		// Read(askCount) reads the asks. Header longs are exchange ms at 16, receive ms at 8,
		// update id at 24 and sequence at 32.
		return new ExecutionBook(sym,BitConverter.ToInt64(data,16),BitConverter.ToInt64(data,8),BitConverter.ToInt64(data,24),BitConverter.ToInt64(data,32),Read(count),Read(askCount));
	}
}
internal sealed class ExecutionBookPollScheduler {
	readonly Dictionary<string,float> due=new Dictionary<string,float>();
	readonly HashSet<string> inFlight=new HashSet<string>();
	readonly List<string> ordered=new List<string>(),selected=new List<string>(),released=new List<string>();
	int cursor;
	internal IReadOnlyList<string> Take(ISet<string> required,float now){
		selected.Clear();ordered.Clear();ordered.AddRange(required);ordered.Sort(StringComparer.Ordinal);
		released.Clear();
		// Forgets due times for symbols that are no longer required, unless they are still in
		// flight.
		foreach(var symbol in due.Keys)if(!required.Contains(symbol)&&!inFlight.Contains(symbol))released.Add(symbol);
		foreach(var symbol in released)due.Remove(symbol);
		if(ordered.Count==0){cursor=0;return selected;}
		// The cursor carries over between calls, so rotation resumes where it stopped and the 8
		// slots are shared fairly.
		cursor%=ordered.Count;
		for(int attempt=0;attempt<ordered.Count&&inFlight.Count<8;attempt++){
			var symbol=ordered[cursor];cursor=(cursor+1)%ordered.Count;
			// Skips symbols that are being fetched or whose 0.2 s interval has not passed.
			if(inFlight.Contains(symbol)||due.TryGetValue(symbol,out var next)&&now<next)continue;
			due[symbol]=now+.2f;inFlight.Add(symbol);selected.Add(symbol);
		}
		return selected;
	}
	/// <summary>
	/// Must be called for every symbol Take returned; otherwise it stays in flight and keeps its
	/// slot.
	/// </summary>
	internal void Complete(string symbol)=>inFlight.Remove(symbol);
}
public sealed class ExecutionBookFeed : MonoBehaviour {
	public MarketSimulator Market; public TradeStateSimulator Trade; public BybitPublicFeed Feed;
	readonly ExecutionBookPollScheduler scheduler=new ExecutionBookPollScheduler();
	readonly HashSet<string> targets=new HashSet<string>();
	readonly HttpClient http=new HttpClient{ Timeout=TimeSpan.FromMilliseconds(900)};
	System.Threading.CancellationTokenSource stop;
	void OnEnable(){ stop=new System.Threading.CancellationTokenSource(); }
	void OnDisable(){ stop?.Cancel(); }
	void OnDestroy(){ http.Dispose(); stop?.Dispose(); }
	/// <summary>
	/// Runs only when the backend flag is set. Poll is fire-and-forget and handles its own errors.
	/// </summary>
	void Update(){ if(TrainingSession.Enabled||Market==null||Feed==null||!Feed.useGoCacheV2Backend)return; targets.Clear();CollectTargets(targets);foreach(var symbol in scheduler.Take(targets,Time.unscaledTime))_=Poll(symbol,Market.GetChartSessionId(symbol),stop.Token); }
	internal void CollectTargets(ISet<string> destination){
		if(Market==null)return;
		if(Market.HasActiveSymbol&&Market.IsLegacyBybitChart)destination.Add(Market.CurrentSymbol);
		// Trade symbols are added only when the destination is a HashSet.
		Market.CollectLegacyExecutionBookSymbols(destination);if(destination is HashSet<string> raw)Trade?.CollectExecutionSymbols(raw);
}
	async System.Threading.Tasks.Task Poll(string symbol,int session,System.Threading.CancellationToken token){
		try {
			string baseUrl=Feed.goCacheV2Url.Trim().TrimEnd('/');
			// Requests a 50-level binary book. On any failure the book is invalidated only if
			// still current, and finally always frees the scheduler slot.
			using(var r=await http.GetAsync(baseUrl+"/api/orderbook-bin?symbol="+Uri.EscapeDataString(symbol)+"&depth=50",token))await ApplyResponseAsync(r,symbol,session,token);
	}catch(Exception e){if(IsCurrent(symbol,session,token)){Market.InvalidateExecutionBook(symbol);ChartTelemetry.Log("execution_book_unavailable",symbol,"stage=transport error="+e.GetType().Name);}} finally{scheduler.Complete(symbol);
	}}
	internal async System.Threading.Tasks.Task ApplyResponseAsync(HttpResponseMessage response,string symbol,int session,System.Threading.CancellationToken token){
		if(!IsCurrent(symbol,session,token))return;string stage="http";
		try{
			// A 204 response means no book exists, so the current one is invalidated.
			if((int)response.StatusCode==204){Market.InvalidateExecutionBook(symbol);ChartTelemetry.Log("execution_book_absent",symbol,"stage=http status=204 bytes=0");return;}
			// stage records progress so telemetry shows where a failure happened; whether the
			// result is current is checked again after the await.
			response.EnsureSuccessStatusCode();stage="body";var data=await response.Content.ReadAsByteArrayAsync();if(!IsCurrent(symbol,session,token))return;stage="decode";var book=ExecutionBook.Decode(data,symbol);
			// The book Market returns after SetExecutionBook, not the decoded one, drives the
			// displayed order book.
			if(IsCurrent(symbol,session,token)){Market.SetExecutionBook(book);var current=Market.GetExecutionBook(symbol);if(current!=null)Market.ApplyExternalOrderBookForSymbol(symbol,current.Bids,current.Asks);}
		}catch(Exception e){ if(IsCurrent(symbol,session,token)){Market.InvalidateExecutionBook(symbol);ChartTelemetry.Log("execution_book_unavailable",symbol,"stage="+stage+" status="+(int)response.StatusCode+" error="+e.GetType().Name+(e is ArgumentException?" reason="+e.Message:""));}}
	}
	/// <summary>
	/// A result applies only if the feed is not cancelled and the symbol's chart session id still
	/// matches the one captured at dispatch.
	/// </summary>
	bool IsCurrent(string symbol,int session,System.Threading.CancellationToken token)=>!token.IsCancellationRequested&&Market!=null&&Market.GetChartSessionId(symbol)==session;
}
/// <summary>
/// Immutable record of a command reaching a trace stage at a monotonic time in milliseconds.
/// </summary>
public readonly struct ExecutionTraceSample{public OrderKey CommandId{get;}public long Generation{get;}public Lynx.Trading.Contracts.ExecutionTraceStage Stage{get;}public long MonotonicMilliseconds{get;}public ExecutionTraceSample(OrderKey commandId,long generation,Lynx.Trading.Contracts.ExecutionTraceStage stage,long at){CommandId=commandId;Generation=generation;Stage=stage;MonotonicMilliseconds=at;}}}
