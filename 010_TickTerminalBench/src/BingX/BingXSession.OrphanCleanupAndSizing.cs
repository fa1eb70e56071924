/*
 * Cancels a leftover protective order, sizes a new entry, and builds a managed execution adapter,
 * each behind checks against live session state. Orphan cleanup matches the command to one stored
 * protection binding, then refreshes the clock and account and re-checks that no position or
 * exposure appeared. Only then does it record a pending operation and send the delete, disarming
 * the session if the outcome stays unconfirmed. Sizing refreshes rules, account and quote, caps
 * leverage by the exchange read, feeds verified closed positions to the risk calculator, and
 * checks the quantity against contract limits. Small matcher classes hold captured values so LINQ
 * predicates can compare orders, bindings, positions and strategies.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Globalization; using System.IO; using System.IO.Compression; using System.Linq; using System.Net.Http; using System.Net.WebSockets; using System.Reflection; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Xml.Linq; using Lynx.ChartData.Canonical; using Lynx.ChartData.Contracts; using Lynx.Trading; using Lynx.Trading.Contracts; using Lynx.TradingAdapters.Native; using Lynx.TradingAdapters.BingX; using UnityEngine;
namespace TickTerminalBench.BingX {
    public sealed partial class BingXSession:IDisposable {
        sealed partial class OrphanCleanupScope {
            /// <summary>
            /// Each await can change what it checked, so account and permission checks are repeated
            /// after the awaits and again just before the pending record is written.
            /// </summary>
            internal async Task CleanupOrphan(){
                var match=new CleanupMatch();match.cleanup=this;
                cancellation.ThrowIfCancellationRequested();
                var context=new TradingContext(session.Connection,TradingMode.Real);
                // The command must be a bare cancel: all amounts zero, a LINEAR instrument, a
                // context equal to this connection in Production mode, and an expected account
                // revision that is positive and equal to the current snapshot's revision.
                if(command.Kind!=TradingCommandKind.CancelOrder||!command.Intent.Context.Equals(context)||command.Intent.Instrument.MarketType!="LINEAR"||command.Quantity!=0M||command.Price!=0M||command.StopLoss!=0M||command.TakeProfit!=0M||command.ExpectedAccountRevision<=0||session.AccountSnapshot?.Revision!=command.ExpectedAccountRevision)throw new ArgumentException("Invalid orphan protection cleanup scope.");
                if(!session.Armed||session.Permission?.Invoke()!=true||session.Pending!=null)throw new InvalidOperationException("Enable the original account and reconcile operations first.");
                match.symbol=command.Intent.Instrument.Symbol;
                // SingleOrDefault throws if more than one binding matches, so an ambiguous binding
                // stops cleanup instead of choosing one.
                match.binding=session.ReadProtectionBindings().Items.SingleOrDefault(match.MatchesBinding);
                if(match.binding==null||!session.BindingMatchesMode(match.binding)||BingXSession.BindingDirection(match.binding)!=command.Side)throw new InvalidOperationException("Protection order has no verified original position binding.");
                // The position mode is captured before the refresh so that a mode change during
                // the account reload can be detected afterwards.
                var mode=session.ObservedPositionMode;
                await session.SyncClock();
                await session.Account(false,false,false);
                if(session.Hedge)await session.VerifyEntryMarginMode(match.symbol,false);
                // Cleanup stops if the mode changed, differs from the command's known mode, or the
                // binding now has exposure, because cancelling protection then could leave a
                // position unprotected.
                if(mode!=session.ObservedPositionMode||(command.ExpectedPositionMode!=TradingPositionMode.Unknown&&command.ExpectedPositionMode!=mode)||!session.BindingMatchesMode(match.binding)||session.HasBindingExposure(match.binding))throw new InvalidOperationException("Position or entry exposure appeared. Orphan cleanup stopped.");
                // An order that is already gone is not an error: the method returns with a notice
                // and sends nothing.
                var order=session.Orders.SingleOrDefault(match.MatchesOrder);if(order==null){session.Notice="Tracked protection is already absent; no cancellation sent.";return;}if(!session.MatchesProtectionBinding(match.binding,order))throw new InvalidOperationException("Protection metadata changed. Review the exact order before cancellation.");
                cancellation.ThrowIfCancellationRequested();if(!session.Armed||session.Permission?.Invoke()!=true||!session.AccountFresh)throw new InvalidOperationException("Account controls changed before cleanup.");
                // The pending record is saved before the delete is sent, so an unanswered or
                // failed request still leaves Pending set and triggers the disconnect in the
                // finally block.
                session.RememberIntent(intentId);session.SavePending(session.NewPending("protectionCleanup",match.symbol,command.Side,null,order.Id,match.binding.PositionId));
                try{var parameters=BingXSession.Params("symbol",match.symbol);parameters.Add("orderId",order.Id);
                    // callback is assigned from EnsureCleanupAllowed on first use and reused afterwards.
                    await session.Request(HttpMethod.Delete,"/openApi/swap/v2/trade/order",parameters,true,callback??(callback=EnsureCleanupAllowed));
                    await session.ReconcileProtectionCleanup();
                    // Reconciliation clears Pending only when the outcome is confirmed. If it is
                    // still set, the finally block marks the session disconnected and disarmed,
                    // even when the request threw.
                    session.Notice=session.Pending==null?"Tracked orphan protection is absent after cleanup; fills may have occurred.":"Cleanup outcome unconfirmed. Refresh status; do not resend.";
                }finally{if(session.Pending!=null){session.Connected=false;session.Armed=false;}}
            }
        }

        /// <summary>
        /// MatchesOrder reads binding, so binding must be assigned before that predicate is used.
        /// </summary>
        sealed class CleanupMatch {
            public string symbol;
            public ProtectionBinding binding;
            public OrphanCleanupScope cleanup;
            /// <summary>
            /// A binding matches only when its symbol, protection order id and position id all
            /// equal the command's values.
            /// </summary>
            internal bool MatchesBinding(BingXSession.ProtectionBinding b){return b.Symbol==symbol&&b.OrderId==cleanup.command.ProtectionOrderId&&b.PositionId==cleanup.command.ExchangeObjectId;}
            internal bool MatchesOrder(BingXOpenOrder o){return o.Id==binding.OrderId&&o.Symbol==symbol;}
        }

        sealed class ProtectionMoveCheck {
            public BingXSession session;
            public BingXPending p;
            internal bool PositionPresent(){return session.Positions.Any(MatchesPosition);}
            /// <summary>
            /// The position must keep the same id, symbol and direction, and its parsed quantity
            /// must equal the recorded protection quantity.
            /// </summary>
            internal bool MatchesPosition(BingXPosition position){return position.Id==p.PositionId&&position.Symbol==p.Symbol&&position.Direction==p.Direction&&BingXProtocol.Number(position.Quantity)==p.ProtectionQuantity;}
            /// <summary>
            /// Completion needs proof of both orders: the old one cancelled exactly and the
            /// replacement exactly as recorded. The later of the two Received values is used as the
            /// completion time.
            /// </summary>
            internal bool TryComplete(){if(session.ObservedPositionMode!=p.Mode||!PositionPresent()||!session.PrivateOrderProof(p.OldOrderId,out var cancelled)||!session.ExactProtectionCancellation(cancelled,p)||!session.PrivateOrderProof(p.OrderId,out var replacement)||!session.ExactProtectionReplacement(replacement,p))return false;session.CompleteProtectionMove(p,replacement,"WS",Math.Max(session.privateOrders[p.OldOrderId].Received,session.privateOrders[p.OrderId].Received));return true;}
        }

        sealed class ProtectionScope {
            public BingXPosition position;
            public BingXSession session;
        }

        sealed class ProtectionTypeMatch {
            public string type;
            public ProtectionScope scope;
            /// <summary>
            /// The type matches exactly or without its "_MARKET" part. For example, a wanted
            /// "STOP_MARKET" also accepts an order of type "STOP".
            /// </summary>
            internal bool Matches(BingXOpenOrder o){return o.Symbol==scope.position.Symbol&&scope.session.SameProtectionScope(o,scope.position)&&(o.Type==type||o.Type==type.Replace("_MARKET",""));}
        }

        sealed class ReplacementScope {
            public BingXPosition position;
            public BingXSession session;
        }

        sealed class ReplacementTypeMatch {
            public string type;
            public ReplacementScope scope;
            /// <summary>
            /// Uses the same rule as ProtectionTypeMatch, but is scoped by a ReplacementScope.
            /// </summary>
            internal bool Matches(BingXOpenOrder o){return o.Symbol==scope.position.Symbol&&scope.session.SameProtectionScope(o,scope.position)&&(o.Type==type||o.Type==type.Replace("_MARKET",""));}
        }

        sealed class BindingOrderMatch {
            public BingXOpenOrder order;
            internal bool Matches(ProtectionBinding b){return b.Symbol==order.Symbol&&b.OrderId==order.Id;}
        }

        sealed class OrderPositionMatch {
            public BingXOpenOrder order;
            public BingXSession session;
            internal bool MatchesBinding(BingXSession.ProtectionBinding b){return b.OrderId==order.Id&&b.Symbol==order.Symbol;}
            /// <summary>
            /// In one-way mode any position on the symbol matches. In Hedge mode the order's
            /// position side must also equal the position's side.
            /// </summary>
            internal bool MatchesPosition(BingXPosition p){return p.Symbol==order.Symbol&&(!session.Hedge||order.PositionSide==p.Side);}
        }

        sealed class StrategyBindingMatch {
            public ProtectionBinding binding;
            public Func<DynamicExitStrategy,bool> matcher;
            internal bool Matches(DynamicExitStrategy s){return s.Phase==DynamicExitPhase.Active&&s.Position.Instrument.Symbol==binding.Symbol&&s.ExchangeId==binding.PositionId&&s.Position.Side==BingXSession.BindingDirection(binding);}
        }

        sealed class SizingRequest {
            public CancellationToken cancellation;
            public BingXSession session;
            public InstrumentKey instrument;
            public Lynx.Trading.PositionSide? side;
            public RiskSizingSettings captured;
            public double stopPercent;
            public Func<ClosedAccountPosition,bool> verifiedClosed;
            public BingXSizingPreview preview;
            /// <summary>
            /// The refresh order is clock, rules, account, then quote, and the freshness check at
            /// the end rejects the result if any input went stale meanwhile.
            /// </summary>
            internal async Task Calculate(){
                cancellation.ThrowIfCancellationRequested();if(session.Pending!=null)throw new InvalidOperationException("Reconcile pending operations before sizing.");
                var symbol=BingXProtocol.Symbol(instrument.Symbol);
                await session.SyncClock();
                await session.Rules(symbol);
                await session.Account(true,false,false);
                await session.Quote(symbol,15000);
                // One-way mode defaults to Long, which is used only for exposure validation and
                // leverage field choice.
                if(session.Hedge&&!side.HasValue)throw new InvalidOperationException("Select LONG or SHORT for Hedge sizing.");
                var entrySide=side.HasValue?side.Value:Lynx.Trading.PositionSide.Long;EntryExposurePolicy.Validate(session.AccountSnapshot,instrument,session.ObservedPositionMode,entrySide);
                if(session.Hedge)await session.VerifyEntryMarginMode(symbol,false);
                var leverage=await session.Request(HttpMethod.Get,"/openApi/swap/v2/trade/leverage",BingXSession.Params("symbol",symbol),true);
                // Hedge mode reads the max leverage for the chosen side, while one-way mode takes
                // the lower of both sides. The (int) cast truncates, so a limit of 12.5 caps
                // captured.MaxLeverage at 12.
                BingXSession.ValidateLeverageRead(leverage);decimal maxLeverage=session.Hedge?BingXProtocol.Decimal(leverage,entrySide==Lynx.Trading.PositionSide.Long?"maxLongLeverage":"maxShortLeverage"):Math.Min(BingXProtocol.Decimal(leverage,"maxLongLeverage"),BingXProtocol.Decimal(leverage,"maxShortLeverage"));captured.MaxLeverage=Math.Min(captured.MaxLeverage,(int)maxLeverage);
                // The tick is 10 to the power of minus PricePrecision. With precision 2 and price
                // 100, tick is 0.01 and 200×0.01/100 adds 0.02 to stopPercent. Equity falls back
                // to Wallet, and is required to be positive while positions or orders exist.
                decimal tick=1M;for(int t=0;t<session.Contract.PricePrecision;t++)tick/=10M;double stop=stopPercent+(double)((200M*tick)/session.Price);AccountBalance balance=session.AccountSnapshot.Balances.Single();if((session.Positions.Count>0||session.Orders.Count>0)&&(balance.Equity==null||balance.Equity<=0M))throw new InvalidOperationException("Observed account equity is required while exposure uses margin.");double equity=(double)(balance.Equity??balance.Wallet);double available=(double)(balance.Available??0M);TradeStateSimulator.TradeRecord[] history=session.ClosedPositions.Where(verifiedClosed??(verifiedClosed=IsVerifiedClosed)).Select((p,i)=>new TradeStateSimulator.TradeRecord(i,p.Instrument.Symbol,p.IsLong,0f,0f,0f,(float)p.EntryNotional,1,(float)p.Net.Value,0f,(float)(p.FeeCost??0M),"RECONCILED_NET",DateTimeOffset.FromUnixTimeMilliseconds(p.Opened).UtcDateTime,DateTimeOffset.FromUnixTimeMilliseconds(p.Closed).UtcDateTime,0f,0f,0f,0f,0f,0f,0f,0f,0f,0f,true)).ToArray();
                // Only the Kelly shortage message is replaced, and only when Kelly is enabled.
                RiskSizingResult result=RiskSizing.Calculate(captured,equity,available,stop,history,true);if(captured.UseKelly&&(result.Message?.StartsWith("Kelly needs",StringComparison.Ordinal)??false))result.Message="Kelly needs this BingX account's closed net positions (30, including 5 wins and 5 losses). Unverified cycles and other accounts are excluded.";
                // Limit failures mark the result invalid instead of throwing. Both the long and
                // short stop prices are validated. A notional of 1000 needs at least 1020
                // permitted, and a missing MaximumNotional gives 0 permitted, which fails.
                decimal quantity=0M;if(result.Valid){try{quantity=session.Contract.QuantityForNotional((decimal)result.Notional,session.Price);if(session.Hedge&&quantity>BingXProtocol.Decimal(leverage,entrySide==Lynx.Trading.PositionSide.Long?"availableLongVol":"availableShortVol"))throw new ArgumentException("Selected-side available volume is insufficient; reduce the sizing plan.");decimal longStop=Math.Round(session.Price*(1M-(decimal)stopPercent/100M),session.Contract.PricePrecision,MidpointRounding.AwayFromZero),shortStop=Math.Round(session.Price*(1M+(decimal)stopPercent/100M),session.Contract.PricePrecision,MidpointRounding.AwayFromZero);decimal permitted=session.MaximumNotional?.Invoke()??0M;session.Contract.Validate(quantity,session.Price,longStop,0M,true,permitted);session.Contract.Validate(quantity,session.Price,shortStop,0M,false,permitted);if((decimal)result.Notional*1.02M>permitted)throw new ArgumentException("Leave 2% permitted-notional headroom for a market entry.");}catch(ArgumentException limit){result.Valid=false;result.Message="Exchange sizing limit: "+limit.Message;}catch(InvalidOperationException invalid){result.Valid=false;result.Message=invalid.Message;}}
                cancellation.ThrowIfCancellationRequested();if(!session.AccountFresh||!session.QuoteFresh)throw new InvalidOperationException("Sizing inputs became stale. Calculate again.");
                // The preview records the price, quantity, side and mode used, so later steps can
                // compare against them.
                preview=new BingXSizingPreview(new TradingContext(session.Connection,TradingMode.Real),instrument,result,session.Price,quantity,entrySide,session.ObservedPositionMode);
                session.Notice="Sizing checked; no settings or exchange orders changed.";
            }
            /// <summary>
            /// Only verified positions from this connection's Production context with a known net
            /// result and positive entry notional count as history.
            /// </summary>
            internal bool IsVerifiedClosed(ClosedAccountPosition p){return p.Verified&&p.Context.Equals(new TradingContext(session.Connection,TradingMode.Real))&&p.Net.HasValue&&p.EntryNotional>0M;}
        }

        sealed class NativeExecutionScope {
            public BingXSession session;
            public Func<bool> currentLease;
            public NativeAccountReadLease lease;
            public Func<bool> entitled;
            public TradingContext context;
            public long generation;
            public IExecutionClock clock;
            public NativeQuotaScheduler limiter;
            public string quota;
            /// <summary>
            /// Reads are allowed while connected, or while the native owner is both active and
            /// ready, and in either case only under the current lease.
            /// </summary>
            internal bool CanRead(){return !session.disposed&&(session.Connected||session.nativeExecutionOwnerActive&&session.nativeExecutionOwnerReady)&&currentLease();}
            /// <summary>
            /// The lease is cleared only if it is still this exact object, so a newer lease set
            /// meanwhile survives.
            /// </summary>
            internal void Release(){if(ReferenceEquals(session.accountReadLease,lease))session.accountReadLease=null;}
            internal bool LeaseCurrent(){return lease.IsCurrent;}
            internal bool OwnerEntitled(){return session.nativeExecutionOwnerActive&&session.nativeExecutionOwnerReady&&entitled();}
        }

        sealed partial class ContractAdapterFactory {
            public BingXNativeHttp transport;
            public BingXWarmService warm;
            public NativeExecutionScope scope;
            public Func<bool> ready;
            public Func<long> counter;
            internal NativeAdapterBase CreateAdapter(IExecutionObserver observer){if(!scope.lease.IsCurrent||!scope.session.ManagedExecutionLeaseCurrent||!scope.session.nativeExecutionOwnerActive||!scope.session.nativeExecutionOwnerReady)throw new InvalidOperationException("Explicit managed execution activation required.");
                // The readiness and counter delegates are created once and reused, and the adapter
                // is bound to warm before it is returned.
                var a=new BingXContractAdapter(scope.context,scope.generation,transport,scope.clock,scope.limiter,ready??(ready=AdapterReady),counter??(counter=VerifiedTimestamp),warm.ObservedPositionMode,observer,scope.quota);warm.BindAdapter(a);return a;}
            /// <summary>Server time from the warm service's verified clock.</summary>
            internal long VerifiedTimestamp(){return warm.VerifiedClock.Timestamp;}
            /// <summary>
            /// Readiness is re-evaluated on every call and also requires a ready verified clock, so
            /// a lost lease or owner disables an adapter that already exists.
            /// </summary>
            internal bool AdapterReady(){return scope.lease.IsCurrent&&scope.session.ManagedExecutionLeaseCurrent&&scope.session.nativeExecutionOwnerActive&&scope.session.nativeExecutionOwnerReady&&warm.VerifiedClock.Ready;}
        }
    }
}
