/*
 * Tracks a perpetual-futures account session: it confirms market position closes, keeps an income
 * journal on disk, and creates lease-gated execution adapters. A close is confirmed first from
 * private-stream order events and then, if none match, by one REST order query. Income rows are
 * fetched for a window of at most seven days, matched to known executions, merged into the journal
 * with the window's coverage, and used to rebuild closed-position results. Native execution
 * activation waits for the managed lease and drains other REST readers, and every adapter it
 * creates checks lease, activation and clock state before use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.TradingAdapters.BingX;
using UnityEngine;

namespace TickTerminalBench.BingX
{
	public sealed partial class BingXSession : IDisposable
	{
		public IReadOnlyList<DynamicExitStrategy> DynamicExits => dynamicExits.AsReadOnly();
		/// <summary>
		/// The dynamic-exit file sits beside the journal, so it moves with journalPath.
		/// </summary>
		string DynamicExitPath => journalPath + ".dynamic-exits.json";
		/// <summary>
		/// Call this when the close is requested: it sets the zero point for latency and clears the
		/// previous close's results.
		/// </summary>
		internal void SetMarketCloseInput(long at) { closeInputAt = at; LastMarketCloseFillLatencyMs = null; LastMarketCloseObservationSource = null; }
		public long LastMarketCloseCommandLatencyMs { get; private set; }
		public long? LastMarketCloseFillLatencyMs { get; private set; }
		public string LastMarketCloseObservationSource { get; private set; }
		/// <summary>
		/// A row counts only if it is the very order sent for this close: same id and symbol, a
		/// FILLED MARKET order on the closing side (SELL for long, BUY for short), LONG/SHORT
		/// position side in hedge mode or BOTH otherwise, and a filled quantity whose Number text
		/// equals ExitQuantity with a positive average price.
		/// </summary>
		bool ExactMarketClose(BingXPending p, XElement row) =>
			p.Action == "close" && !string.IsNullOrEmpty(p.PositionId) && !string.IsNullOrEmpty(p.OrderId) &&
			OrderId(row) == p.OrderId && BingXProtocol.Text(row, "symbol") == p.Symbol &&
			BingXProtocol.Text(row, "type") == "MARKET" && BingXProtocol.Text(row, "status") == "FILLED" &&
			BingXProtocol.Text(row, "side") == (p.Direction == PositionSide.Long ? "SELL" : "BUY") &&
			BingXProtocol.Text(row, "positionSide") == (p.Mode == TradingPositionMode.Hedge ? p.Direction == PositionSide.Long ? "LONG" : "SHORT" : "BOTH") &&
			BingXProtocol.Decimal(row, "executedQty") > 0 && BingXProtocol.Number(BingXProtocol.Decimal(row, "executedQty")) == p.ExitQuantity &&
			BingXProtocol.Decimal(row, "avgPrice") > 0;
		void CompleteMarketClose(BingXPending p, XElement row, string source, long received)
		{
			// Fill latency is set only for stream observations; a REST confirmation leaves it
			// null, while the trace below always logs elapsed time.
			LastMarketCloseObservationSource = source; LastMarketCloseFillLatencyMs = source == "WS" ? Math.Max(0, received - closeInputAt) : null;
			OrderCommandTrace.Note("market_close_filled", "venue=BINGX source=" + source + " received_elapsed_ms=" + Math.Max(0, received - closeInputAt) + " native_id=" + p.OrderId);
			ResolveMarketResult(p, "Exact original native market close FILLED via " + source + "; account/protection reconciliation deferred.", p.OrderId);
			// The outcome is marked account-confirmed now, even though balance and protection
			// reconciliation happen later.
			reconciledOutcome = TradingCommandOutcome.Confirmed;
			Notice = "Market close filled; account state synchronizing.";
		}
		bool TryObserveMarketClose(BingXPending p)
		{
			// Stream events with a sequence at or below privateWriteFence are ignored, so only
			// events received after the fence can confirm the close.
			if (string.IsNullOrEmpty(p.OrderId) || !privateOrders.TryGetValue(p.OrderId, out var e) || e.Sequence <= privateWriteFence || e.FillOrder == null || !ExactMarketClose(p, e.FillOrder)) return false;
			CompleteMarketClose(p, e.FillOrder, "WS", e.Received); return true;
		}
		/// <summary>
		/// Tries the stream first, then the REST order query; returns false if neither shows the
		/// exact fill.
		/// </summary>
		async Task<bool> ObserveMarketClose(BingXPending p)
		{
			DrainPrivateState();
			if (TryObserveMarketClose(p)) return true;
			if (privateStream?.IsReady == true)
			{
				// While the stream stays ready, polls about every 10 ms for up to 1200 ms;
				// cancelling the session lifetime ends the wait with an exception.
				for (long until = clock.ElapsedMilliseconds + 1200; clock.ElapsedMilliseconds < until;)
				{
					DrainPrivateState();
					if (TryObserveMarketClose(p)) return true;
					if (privateStream?.IsReady != true) break;
					await Task.Delay(10, lifetime.Token);
				}
			}
			// Without an order id there is nothing to query over REST.
			if (string.IsNullOrEmpty(p.OrderId)) return false;
			var row = await Request(HttpMethod.Get, "/openApi/swap/v2/trade/order", new(){
				["symbol"] = p.Symbol, ["orderId"] = p.OrderId
			}, true);
			// Accepts the order either wrapped in an order element or as the response root.
			XElement e = row.Element("order") ?? row;
			if (!ExactMarketClose(p, e)) return false;
			CompleteMarketClose(p, e, "REST_FALLBACK", clock.ElapsedMilliseconds); return true;
		}
		async Task<AccountCashFlow[]> ReadAccountingRows(long from, long through)
		{
			var rows = await Request(HttpMethod.Get, "/openApi/swap/v2/user/income", new(){
				["startTime"] = from.ToString(CultureInfo.InvariantCulture),
				["endTime"] = through.ToString(CultureInfo.InvariantCulture),
				["limit"] = "1000"
			}, true);
			// A null-typed response means no income in the window and yields an empty array.
			if (rows.Attribute("type")?.Value == "null") return Array.Empty<AccountCashFlow>();
			if (rows.Attribute("type")?.Value != "array") throw new FormatException("Income array missing.");
			var parsed = BingXProtocol.Rows(rows).Select(r => new AccountCashFlow(new(Connection, TradingMode.Real),
				BingXProtocol.Text(r, "tranId"), BingXProtocol.Text(r, "symbol"), BingXProtocol.Text(r, "tradeId"),
				BingXProtocol.Text(r, "incomeType"), BingXProtocol.Text(r, "asset"), (long)BingXProtocol.Decimal(r, "time"),
				BingXProtocol.Decimal(r, "income"), ParsePositionAssociation(BingXProtocol.Text(r, "positionSide"), BingXProtocol.Text(r, "positionId")))).ToArray();
			// A full page of 1000 rows is treated as possibly cut off, so the whole read fails
			// rather than keeping a partial window.
			if (parsed.Length >= 1000) throw new FormatException("Income may be truncated; narrow the window.");
			return parsed;
		}
		/// <summary>
		/// Attaches each income row to exactly one execution when it can, and returns the
		/// executions with fees taken from matching fee rows.
		/// </summary>
		internal static AccountExecution[] BindNativeAccounting(AccountExecution[] executions, AccountCashFlow[] income, out AccountCashFlow[] bound)
		{
			var exchanges = executions.ToArray(); var rows = new List<AccountCashFlow>();
			foreach (var flow in income)
			{
				// Fee rows match when the negated fee and the income amount agree after rounding
				// to six places, e.g. fee 0.0123456 and income -0.0123459 both give 0.012346; PnL
				// rows need exact equality.
				var matches = exchanges.Where(e => e.Context.Equals(flow.Context) && e.Instrument.Symbol == flow.Symbol && e.Time == flow.Time &&
					(flow.Position.Scope == PositionScope.Unknown || flow.Position.Scope == e.Position.Scope) &&
					(flow.Type == "TRADING_FEE" && e.FeeAsset == flow.Asset && e.FeeCost is decimal f && decimal.Round(-f, 6) == decimal.Round(flow.Amount, 6) ||
					 flow.Type == "REALIZED_PNL" && e.ReportedRealizedPnl == flow.Amount)).ToArray();
				// No match or several matches leave the row unattributed as received.
				if (matches.Length != 1) { rows.Add(flow); continue; }
				var e = matches[0];
				rows.Add(new(flow.Context, flow.Id, flow.Symbol, e.Id, flow.Type, flow.Asset, flow.Time, flow.Amount, e.Position));
				// The execution's fee is replaced by the income value, e.g. income -0.05 becomes
				// fee 0.05 in flow.Asset.
				if (flow.Type == "TRADING_FEE") exchanges[Array.IndexOf(exchanges, e)] = new(e.Context, e.Instrument, e.Id, e.OrderId, e.Side, e.Time, e.Price, e.Quantity, -flow.Amount, flow.Asset, e.ReportedRealizedPnl, e.Position);
			}
			bound = rows.ToArray(); return exchanges;
		}
		public string AccountingNotice { get; private set; }
		public IReadOnlyList<AccountCashFlow> UnattributedFunding { get; private set; }
		public IReadOnlyList<ClosedAccountPosition> ClosedPositions { get; private set; }
		AccountCashFlow Income(IncomeRow r) => new(new(Connection, TradingMode.Real), r.Id, r.Symbol, r.TradeId, r.Type, r.Asset, r.Time, RequiredNumber(r.Amount), new(r.Scope, r.PositionId));
		void SaveAccounting(AccountingJournal data)
		{
			var json = Encoding.UTF8.GetBytes(JsonUtility.ToJson(data));
			// Oversized journals are refused before anything is written, so the existing file
			// stays intact.
			if (json.Length > 16 * 1024 * 1024 || data.Rows.Count > 50000 || data.Flat.Count > 5000 || data.Windows.Count > 5000)
				throw new IOException("Accounting journal needs archiving.");
			var final = journalPath + ".accounting"; var staging = final + ".tmp";
			// Writes a temporary file and flushes it to disk before swapping, so the final file is
			// always either the old or the new complete journal.
			using (var file = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None)) { file.Write(json, 0, json.Length); file.Flush(true); }
			// The in-memory journal changes only after the file is in place.
			if (File.Exists(final)) File.Replace(staging, final, null); else File.Move(staging, final); accounting = data;
		}
		internal void ObserveAccountingFlat(long time)
		{
			try
			{
				var current = LoadAccounting();
				// A flat time already recorded is not saved again.
				if (current.Flat.Contains(time)) return;
				// Lists are copied so the loaded journal is unchanged if saving fails.
				var next = new AccountingJournal { Account = current.Account, Rows = new(current.Rows), Windows = new(current.Windows), Flat = new(current.Flat) };
				next.Flat.Add(time); SaveAccounting(next);
			}
			catch (Exception) { AccountingNotice = "Flat-boundary journal needs review; no verified PnL is inferred."; }
		}
		void RebuildClosedPositions()
		{
			var data = LoadAccounting();
			// Single throws unless the snapshot has exactly one balance; without a snapshot the
			// asset is VST in demo and USDT otherwise.
			var asset = AccountSnapshot?.Balances.Single().Asset ?? (Demo ? "VST" : "USDT");
			// Funding rows with neither a long nor a short leg are kept apart as unattributed.
			UnattributedFunding = data.Rows.Select(Income).Where(f => f.Type == "FUNDING_FEE" && f.Position.Scope != PositionScope.Long && f.Position.Scope != PositionScope.Short).ToArray();
			// A span is covered only when one journal window contains it; a cycle start is bounded
			// when an earlier flat time lies in a window that reaches that start.
			ClosedPositions = ClosedPositionAccounting.Build(new(Connection, TradingMode.Real), Executions, data.Rows.Select(Income),
				(from, to) => data.Windows.Any(w => w.From <= from && w.Through >= to),
				start => data.Flat.Any(t => t < start && data.Windows.Any(w => w.From <= t && w.Through >= start)),
				asset);
			AccountingNotice = "Closed cycles: " + ClosedPositions.Count + "; reconciled net: " + ClosedPositions.Count(p => p.Verified) + ". Native funding without explicit side: " + UnattributedFunding.Count + ". Others excluded from Kelly.";
		}
		internal void CommitAccounting(IEnumerable<AccountCashFlow> rows, long from, long through)
		{
			// Rows are keyed by type and id; ToDictionary throws if the stored journal already
			// holds a duplicate key.
			var current = LoadAccounting(); var byId = current.Rows.ToDictionary(r => r.Type + ":" + r.Id);
			foreach (var flow in rows)
			{
				// One row from another account or outside the window aborts the whole commit
				// before anything is saved.
				if (!flow.Context.Equals(new(Connection, TradingMode.Real)) || flow.Time < from || flow.Time > through) throw new FormatException("Cashflow account or window mismatch.");
				var stored = new IncomeRow { Id = flow.Id, Symbol = flow.Symbol, TradeId = flow.TradeId, Type = flow.Type, Asset = flow.Asset, Time = flow.Time, Amount = BingXProtocol.Number(flow.Amount), Scope = flow.Position.Scope, PositionId = flow.Position.ExchangeId };
				var key = flow.Type + ":" + flow.Id;
				if (byId.TryGetValue(key, out var old))
				{
					// Only the position association may differ from the stored row; the rows are
					// compared with the old association, then the merged association is kept.
					var merged = Income(old).Position.Merge(flow.Position); stored.Scope = old.Scope; stored.PositionId = old.PositionId;
					if (JsonUtility.ToJson(old) != JsonUtility.ToJson(stored)) throw new FormatException("Cashflow ID changed.");
					stored.Scope = merged.Scope; stored.PositionId = merged.ExchangeId;
				}
				byId[key] = stored;
			}
			var next = new AccountingJournal { Account = current.Account, Rows = byId.Values.ToList(), Flat = new(current.Flat), Windows = current.Windows.Select(w => new IncomeWindow { From = w.From, Through = w.Through }).ToList() };
			// The new window joins the copied ones before they are coalesced.
			var windows = next.Windows.Select(w => new IncomeWindow { From = w.From, Through = w.Through }).ToList(); windows.Add(new() { From = from, Through = through });
			next.Windows = new();
			// Sorted by start, a window starting at or before the last window's end extends it:
			// [0,10], [5,20], [25,30] become [0,20], [25,30], while [0,10] and [11,20] stay
			// separate.
			foreach (var window in windows.OrderBy(w => w.From))
			{
				var last = next.Windows.LastOrDefault();
				if (last != null && window.From <= last.Through) last.Through = Math.Max(last.Through, window.Through);
				else next.Windows.Add(window);
			}
			SaveAccounting(next); RebuildClosedPositions();
		}
		/// <summary>
		/// Returns false without work when the session is disposed or busy.
		/// </summary>
		public async Task<bool> RefreshClosedAccounting(long from, long through)
		{
			if (disposed || Busy) return false;
			Busy = true;
			try
			{
				// 604800000 ms is seven days.
				if (from <= 0 || through < from || through - from > 604800000L) throw new ArgumentException("Accounting window must be at most seven days.");
				// Income cached for exactly this window is committed without a network read, and
				// the cache is then cleared.
				if (cachedIncome != null && cachedIncomeFrom == from && cachedIncomeThrough == through) { CommitAccounting(cachedIncome, from, through); cachedIncome = null; return true; }
				await SyncClock();
				var income = await ReadAccountingRows(from, through);
				// Only the bound income is kept; the returned executions are not used here.
				BindNativeAccounting(Executions.ToArray(), income, out income);
				// A disposal during the read stops the commit.
				lifetime.Token.ThrowIfCancellationRequested();
				CommitAccounting(income, from, through); return true;
			}
			catch (Exception e)
			{
				Debug.LogWarning("BingX accounting reconciliation: " + e.GetType().Name + ": " + e.Message);
				AccountingNotice = "PnL reconciliation failed/incomplete; previous accounting preserved and Kelly history withheld.";
				// On any failure the journal file is untouched, but closed positions are cleared
				// until a later rebuild.
				ClosedPositions = Array.Empty<ClosedAccountPosition>(); return false;
			}
			finally { Busy = false; if (disposed) { accountLease?.Dispose(); accountLease = null; } }
		}
		internal bool ManagedExecutionLeaseCurrent => managedExecutionLease?.Invoke() == true;
		/// <summary>
		/// Accepts a new lease only if it is valid now and the previous one no longer is.
		/// </summary>
		internal void BindManagedExecutionLease(Func<bool> current)
		{
			if (current == null || !current()) throw new InvalidOperationException("Current managed BingX lease required.");
			if (managedExecutionLease?.Invoke() == true) throw new InvalidOperationException("The original managed BingX lease must drain before replacement.");
			managedExecutionLease = current;
		}
		internal BingXNativeSession CreateNativePrivateSession(HttpClient nativeHttp, Lynx.TradingAdapters.Native.NativeQuotaScheduler limiter, Lynx.Trading.Contracts.IExecutionClock clock, string nativeUid) =>
			new BingXNativeSession(nativeHttp, key, Demo, nativeUid, limiter, clock);
		internal bool NativeExecutionOwnerActive => nativeExecutionOwnerActive;
		/// <summary>
		/// Activation has two phases: under the transport gate the owner is marked active but not
		/// ready, then, outside the gate, external reads drain and the lease is checked again.
		/// </summary>
		internal async Task ActivateNativeExecutionOwnerAsync(CancellationToken token, Func<CancellationToken, Task> drainExternalReads)
		{
			if (drainExternalReads == null) throw new ArgumentException("Other REST owners must stop and drain before activation");
			if (!ManagedExecutionLeaseCurrent) throw new InvalidOperationException("Managed BingX writer lease required before activation.");
			await transportGate.WaitAsync(token);
			bool retainedExclusive;
			try
			{
				retainedExclusive = nativeExecutionOwnerActive;
				// An unreconciled pending intent blocks activation.
				if (Pending != null) throw new InvalidOperationException("Legacy intent must reconcile before native activation");
				nativeExecutionOwnerReady = false;
				nativeExecutionOwnerActive = true;
			}
			finally { transportGate.Release(); }
			// The gate is already released, so draining reads are not blocked by it.
			try
			{
				await drainExternalReads(token);
				if (disposed) throw new ObjectDisposedException(nameof(BingXSession));
				if (!ManagedExecutionLeaseCurrent) throw new InvalidOperationException("Managed BingX writer lease changed during activation.");
				nativeExecutionOwnerReady = true;
			}
			catch
			{
				// On failure readiness is cleared and the earlier active flag restored.
				nativeExecutionOwnerReady = false;
				nativeExecutionOwnerActive = retainedExclusive;
				throw;
			}
		}
		internal void DeactivateNativeExecutionOwner()
		{
			nativeExecutionOwnerReady = false;
			nativeExecutionOwnerActive = false;
		}
		internal (BingXContractAdapter Adapter, BingXWarmService Warm) CreateNativeExecutionOwner(long leaseGeneration, HttpClient nativeHttp,
			Lynx.Trading.Contracts.IExecutionClock clock, Lynx.TradingAdapters.Native.NativeQuotaScheduler limiter, string nativeUid, Func<bool> currentLease,
			Func<bool> entitled, Func<bool> recoveryReady, Lynx.Trading.Contracts.IExecutionObserver observer)
		{
			TradingContext context = new(Connection, TradingMode.Real);
			BingXNativeHttp http = new(nativeHttp, BingXNativeHttp.VenueOrigin(Demo), key, secret);
			// Shared by the warm service and adapter, so any change to the lease, activation or
			// disposal disables both at once.
			Func<bool> current = () => ManagedExecutionLeaseCurrent && nativeExecutionOwnerActive && nativeExecutionOwnerReady && !disposed && currentLease();
			BingXWarmService warm = new(context, leaseGeneration, http, clock, limiter, nativeUid, current, entitled, recoveryReady);
			// The adapter also needs a verified clock from the warm service and takes its
			// timestamps from it.
			BingXContractAdapter adapter = new(context, leaseGeneration, http, clock, limiter,
				() => current() && warm.VerifiedClock.Ready, () => warm.VerifiedClock.Timestamp, warm.ObservedPositionMode, observer, nativeUid);
			// The warm service gets the adapter only after both exist.
			warm.BindAdapter(adapter);
			return (adapter, warm);
		}
		internal BingXContractAdapter CreateContractAdapter(long leaseGeneration, Lynx.Trading.Contracts.IExecutionClock executionClock,
			Lynx.TradingAdapters.Native.NativeQuotaScheduler limiter, Func<bool> currentLease, Func<InstrumentKey, TradingPositionMode> positionMode,
			Lynx.Trading.Contracts.IExecutionObserver observer, string nativeQuotaIdentity)
		{
			TradingContext context = new(Connection, TradingMode.Real);
			// A blank quota identity is refused before any client is built.
			if (string.IsNullOrWhiteSpace(nativeQuotaIdentity)) throw new ArgumentException("Resolved venue UID quota identity required");
			BingXNativeHttp frozen = new(http, BingXNativeHttp.VenueOrigin(Demo), key, secret);
			// The adapter works only while connected, armed, permitted and synced within 120000
			// ms; the timestamp is serverAnchor plus elapsed minus localAnchor, e.g. 1000000 +
			// 2500 - 500 = 1002000.
			return new(context, leaseGeneration, frozen, executionClock, limiter,
				() => ManagedExecutionLeaseCurrent && !disposed && Connected && Armed && currentLease() &&
					(Permission?.Invoke() ?? false) && serverAnchor > 0 && clock.ElapsedMilliseconds - lastClockSync < 120000L,
				() => serverAnchor + clock.ElapsedMilliseconds - localAnchor, positionMode, observer, nativeQuotaIdentity);
		}
	}
}
