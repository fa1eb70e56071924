/*
 * Cancels one explicitly selected working order, or market-closes one selected position, with a
 * guard before each write that re-checks the armed flag, the permission callback, account
 * freshness and the observed position mode. Both operations run inside Run and follow the same
 * path: refresh state, find the exact row again, save a pending command, send one REST request
 * whose pre-send delegate repeats the guards, then reconcile. An outcome that stays uncertain
 * remains pending and is not retried. Nested serializable records hold chase, income, fill,
 * limit-plan, protection-binding and dynamic-exit data. Fields marked NonSerialized are
 * runtime-only and come back as defaults after a load.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Globalization;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using UnityEngine;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.BingX;
namespace TickTerminalBench.BingX
{
    /// <summary>
    /// Native BingX V2 adapter session: REST order cancellation and close plus
    /// locally serialized records for chases, fills, income, protection
    /// bindings, and managed exits.
    /// </summary>
    public sealed partial class BingXSession : IDisposable
    {
		/// <summary>
		/// UtcNow reads the wall clock, while MonotonicMilliseconds counts from this instance's
		/// creation through a Stopwatch, so it ignores wall-clock changes and only compares with
		/// readings from the same instance.
		/// </summary>
		private sealed class PrivateClock:IExecutionClock
		{
			private readonly Stopwatch timer=Stopwatch.StartNew();

			public DateTimeOffset UtcNow {get{return DateTimeOffset.UtcNow;}}

			public long MonotonicMilliseconds {get{return timer.ElapsedMilliseconds;}}
		}

        private sealed class PrivateFrame
        {
            public string Json;
            public long Sequence;
            public long Received;
        }

        /// <summary>
        /// Pairs an order row with its sequence, event time and receive time, plus an optional fill
        /// element.
        /// </summary>
        private sealed class OrderObservation
        {
            public BingXOpenOrder Row;
            public long Sequence;
            public long EventTime;
            public long Received;
            public XElement FillOrder;
        }

        /// <summary>
        /// Cancel treats a chase as authorizing a vanished order only when Phase is "Executing",
        /// Command is "cancel", OrderId matches, and BindingCurrent exists and returns true. After
        /// a load, BindingCurrent is null, so a restored chase cannot pass that test on its own.
        /// Amounts and prices are kept as strings.
        /// </summary>
        [Serializable]
        internal sealed class ManagedChase
        {
            public string Phase="Submitting";
            public string Reason="Preparing Chase";
            public TradingPositionMode Mode;
            public PositionSide Side;
            public string Symbol;
			public string ClientId;
			public string OrderId;
			public string PreviousClient;
			public string PreviousOrder;
			public string Run;
			public string Command;
			public string Quantity;
			public string Price;
			public string PreviousPrice;
			public string Ceiling;
			public string Stop;
			public string Take;
			public string Budget;
			public float Offset;
			public float Timeout;
			public long Started;
            public long Deadline;
            /// <summary>
            /// Not persisted. After a load this reads 0, and Filled, Average and Terminal read
            /// their defaults, while Deadline keeps its saved value.
            /// </summary>
            [NonSerialized]internal long DeadlineMono;
            [NonSerialized]internal decimal Filled;
            [NonSerialized]internal decimal Average;
            [NonSerialized]internal bool Terminal;
            [NonSerialized]internal Func<bool> BindingCurrent;
            public bool StopRequested;
        }

        /// <summary>
        /// Persists at most one chase, tagged with its account and demo flag, under format version
        /// 2.
        /// </summary>
        [Serializable]
        private sealed class ChaseStore
        {
            public int Version=2;
            public string Account;
            public bool Demo;
            public ManagedChase Entry;
        }

        [Serializable]
        private sealed class IncomeRow
        {
            public PositionScope Scope;
            public string PositionId;
            public string Id;
            public string Symbol;
            public string TradeId;
            public string Type;
            public string Asset;
            public string Amount;
            public long Time;
        }

        [Serializable]
        private sealed class IncomeWindow
        {
            public long From;
            public long Through;
        }

        /// <summary>
        /// Rows, Windows and Flat are separate lists with no link between them enforced here. Each
        /// window covers a From..Through range.
        /// </summary>
        [Serializable]
        private sealed class AccountingJournal
        {
            public int Version=1;
            public string Account;
            public List<IncomeRow> Rows=new List<IncomeRow>();
            public List<IncomeWindow> Windows=new List<IncomeWindow>();
            public List<long> Flat=new List<long>();
        }

        /// <summary>
        /// Keeps active exit rows and waiting entry presets together for one account and demo flag,
        /// under version 2.
        /// </summary>
        [Serializable]
        private sealed class DynamicExitStore
        {
            public int Version=2;
            public string Account;
            public bool Demo;
            public List<DynamicExitRow> Items=new List<DynamicExitRow>();
            public List<EntryPreset> Entries=new List<EntryPreset>();
        }

        [Serializable]
		private sealed class DynamicExitRow
		{
			public string Symbol;
			public string PositionId;
			public string Quantity;
			public string Entry;
			public string Stop;
            public string Take;
			public string InitialTake;
			public string Best;
			public string Run;
			public DynamicExitPriceBasis StopBasis;
			public DynamicExitPriceBasis TakeBasis;
			public TradingPositionMode Mode;
			public PositionSide Side;
			public long Started;
			public DynamicExitPhase Phase;
			public bool Trailing;
			public bool Decay;
			public float Activation;
			public float Distance;
			public float Delay;
			public float Target;
			public float Duration;
		}

        /// <summary>
        /// Derives from InvalidOperationException, so handlers that catch that type also catch this
        /// one.
        /// </summary>
        internal sealed class EntryLeverageMismatchException:InvalidOperationException
        {
            internal EntryLeverageMismatchException(string message):base(message){}
        }

        /// <summary>
        /// Phase and Reason start at "Waiting". VerifiedPosition is runtime-only and is null after
        /// a load.
        /// </summary>
        [Serializable]
        internal sealed class EntryPreset
        {
            public string ClientId;
            public string OrderId;
            public string Symbol;
            public string Run;
            [NonSerialized]internal AccountPosition VerifiedPosition;
            public TradingPositionMode Mode;
            public PositionSide Side;
            public string Quantity;
            public string Stop;
            public string Take;
            public bool Trailing;
            public bool Decay;
            public float Activation;
            public float Distance;
            public float Delay;
            public float Target;
            public float Duration;
            public string Phase="Waiting";
            public string Reason="Waiting for original entry fill and protection.";
            /// <summary>
            /// Builds a new settings object on every read. Its argument order (Trailing,
            /// Activation, Distance, Decay, Delay, Target, Duration) differs from the field order,
            /// so keep it aligned with the constructor when changing either.
            /// </summary>
            internal DynamicExitSettings Settings {
                get{
                    return new DynamicExitSettings(
                        Trailing,Activation,Distance,Decay,Delay,Target,Duration);
                }
            }
        }

        [Serializable]
        private sealed class FillRow
        {
            public string Symbol;
            public string Id;
            public string OrderId;
            public string Side;
            public string PositionSide;
            public string PositionId;
            public string Price;
            public string Quantity;
            public string Fee;
            public string Asset;
            public string Pnl;
            public long Time;
        }

        /// <summary>
        /// Through records a single bound for the stored fill rows.
        /// </summary>
        [Serializable]
        private sealed class FillJournal
        {
            public int Version=1;
            public string Account;
            public long Through;
            public List<FillRow> Rows=new List<FillRow>();
        }

        /// <summary>
        /// Public, unlike the other records. Version has no default and starts at 0.
        /// </summary>
        [Serializable]
        public sealed class LimitPlan
        {
            public int Version;
            public TradingPositionMode Mode;
            public PositionSide Direction;
            public string ClientId;
			public string Symbol;
			public string Side;
            public string Stop;
            public string Take;
            public string Budget;
            public string QuantityCeiling;
        }

        [Serializable]
        private sealed class LimitPlans{public List<LimitPlan> Items=new List<LimitPlan>();}

        /// <summary>
        /// Links one protection order, by OrderId and Symbol, to a position. ProtectionOrderGone
        /// uses exactly that pair.
        /// </summary>
        [Serializable]
        private sealed class ProtectionBinding
        {
            public int Version;
            public TradingPositionMode Mode;
            public PositionSide Direction;
            public string OrderId;
            public string Symbol;
            public string PositionId;
            public string Type;
            public string Side;
            public string Trigger;
            public string Basis;
        }

        [Serializable]
        private sealed class ProtectionBindings
        {
            public string Account;
            public List<ProtectionBinding> Items=new List<ProtectionBinding>();
        }

	/// <summary>
	/// Cancels Lynx's exact exchange order.  Caller must have explicitly
	/// selected the row; this never infers intent from size or timing.
	/// </summary>
	public Task<BingXOperationResult> Cancel(BingXOpenOrder order,
		string intentId=null,
		CancellationToken cancellation=default(CancellationToken),
		TradingPositionMode expectedMode=TradingPositionMode.Unknown)
	{
		return Run(async delegate{
		cancellation.ThrowIfCancellationRequested();
		// A null order leaves both values null, so it falls into the ArgumentException below.
		string id=order==null?null:order.Id,symbol=order==null?null:order.Symbol;
		if(string.IsNullOrEmpty(id)||string.IsNullOrEmpty(symbol)) throw new ArgumentException("Select a BingX order first.");
		// Checked in this order so a missing Permission callback is never invoked.
		if(!Armed||Permission==null||!Permission()) throw new InvalidOperationException("Enable trading with valid account permission first.");
		// Only one pending command may exist at a time. An unresolved one blocks every new cancel.
		if(Pending!=null) throw new InvalidOperationException("Resolve the previous operation first.");
		// Captured before the refresh so any mode change during the refresh is detected below.
		TradingPositionMode mode=ObservedPositionMode;
		// Snapshot taken before the refresh, used to detect changes to side, type or position
		// association. SingleOrDefault throws if two rows share the id and symbol.
		var original=Orders.SingleOrDefault(x=>x.Id==id&&x.Symbol==symbol);
        // Runs before the readiness test on the next line, so that test sees whatever this
        // updates.
        DrainPrivateState();
        // When private state is ready and the account is fresh, only the entry clock is refreshed.
        // Otherwise the clock is resynced and the account is fully reloaded.
        if(PrivateStateReady&&AccountFresh) await EntryClock();
        else{await SyncClock();await Account(false,false,false);}
		// For example, if the mode captured before the refresh differs from the refreshed
		// ObservedPositionMode, the cancel aborts. An expectedMode of Unknown skips only the
		// caller comparison.
		if(mode!=ObservedPositionMode||(expectedMode!=TradingPositionMode.Unknown&&mode!=expectedMode)) throw new InvalidOperationException("Position mode changed before cancel.");
		var row=Orders.SingleOrDefault(x=>x.Id==id&&x.Symbol==symbol);
		if(row==null){
			// The order may vanish after the refresh only when a live managed chase is already
			// canceling that same id. In that case a pending cancel is recorded from the caller's
			// row and reconciled, and no request is sent.
			if(managedChase!=null&&managedChase.Phase=="Executing"&&managedChase.Command=="cancel"&&
					managedChase.OrderId==id&&managedChase.BindingCurrent!=null&&managedChase.BindingCurrent())
			{
				RememberIntent(intentId);
				SavePending(NewPending("cancel",symbol,ObservedOrderDirection(order),null,id));
				await Reconcile();
				return;
			}
			throw new InvalidOperationException("Order state changed. Review the refreshed list.");
		}
		// Skipped when the order was absent before the refresh. Otherwise any change in position
		// side, position id, side or type aborts.
		if(original!=null&&(original.PositionSide!=row.PositionSide||original.PositionId!=row.PositionId||
				original.Side!=row.Side||original.Type!=row.Type))
			throw new InvalidOperationException("Original order association changed before cancellation.");
		// The hook runs before the final guard, so that guard sees any state the hook changes.
		if(BatchBeforeSend!=null) BatchBeforeSend(AccountSnapshot);
		if(!Armed||Permission==null||!Permission()||!AccountFresh) throw new InvalidOperationException("Trading permission or account state changed.");
		cancellation.ThrowIfCancellationRequested();
		// When no intent is supplied, it becomes "lynx" followed by a 32-digit hex GUID.
		string intent=intentId??"lynx"+Guid.NewGuid().ToString("N");
		RememberIntent(intent);
		// Saved before the request so an interrupted send still leaves a record for Reconcile to
		// resolve.
		SavePending(NewPending("cancel",symbol,ObservedOrderDirection(row),null,id,row.PositionId));
		try{
			await Request(HttpMethod.Delete,"/openApi/swap/v2/trade/order",
				new Dictionary<string,string>{{"symbol",symbol},{"orderId",id}},true,delegate{
					// Runs just before the DELETE is sent and repeats the chase, permission and
					// freshness checks at the last moment.
					cancellation.ThrowIfCancellationRequested();
					ValidateChaseWrite("cancel",null,id,0,0);
					if(!Armed||Permission==null||!Permission()||!AccountFresh)
						throw new InvalidOperationException("Cancel permission/account changed before send.");
					if(BatchBeforeSend!=null)BatchBeforeSend(AccountSnapshot);
				},false,false);
		}catch(BingXRejectedException) {await Reconcile();throw;}
		// Cancellation has successful cleanup semantics when the order is no
		// longer working. A partially filled then canceled order is terminal and
		// its fills appear in account state. An unknown timeout remains pending.
		await Reconcile();
		// A Pending cleared by Reconcile means the order is terminal. Otherwise the outcome is
		// unconfirmed and must not be resent.
		Notice=Pending==null?"Order is terminal after cancellation request; fills may have occurred. Review positions and remaining protection.":"Cancellation pending confirmation. Do not retry automatically.";
		},false,false);
	}


		/// <summary>
		/// Disarms first so any guard still running fails. The HTTP client is disposed only when
		/// owned, and the account lease is kept while an operation is busy.
		/// </summary>
		public void Dispose()
		{
			disposed=true;
			Armed=false;
			lifetime.Cancel();
			if(privateStream!=null)privateStream.Dispose();
			if(ownsHttp)http.Dispose();
			if(!Busy){
				if(accountLease!=null)accountLease.Dispose();
				accountLease=null;
			}
		}

		/// <summary>
		/// True when no order matches the binding's id and symbol, so an empty Orders list makes
		/// every binding gone.
		/// </summary>
		private bool ProtectionOrderGone(ProtectionBinding b)
		{
			return !Orders.Any(o=>o.Id==b.OrderId&&o.Symbol==b.Symbol);
		}
    }
}
