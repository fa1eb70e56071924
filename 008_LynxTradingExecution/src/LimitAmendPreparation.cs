/*
 * Decides whether a resting order may be amended over one of three routes (native atomic amend,
 * cancel-replace or native replace) and builds the amend command. Supports checks only venue
 * capabilities against the order's origin, kind, role and protection. SupportsTarget adds, for
 * externally observed orders, a match between the adopted observation and the tracked view, plus a
 * fresh ordinary-limit proof. Prepare runs both checks, then Fresh on the cached facts, rounds to
 * the venue grid, checks limits and extra margin through DeltaMargin, and narrows the deadline and
 * expiry to the earliest of every input.
 */
using System;
using Lynx.Trading.Contracts;
namespace Lynx.Trading.Execution
{
/// <summary>Pure explicit-route preparation/gating; venue adapter executes later.</summary>
public static class LimitAmendPreparation
{
/// <summary>
/// Strategy-owned orders pass on capabilities alone. External orders must also be verified,
/// confirmed, live, unprotected limit entries, with an observation whose identity, side, kind,
/// quantity and price equal the view's and whose fill is not ahead of it. A post-only policy needs
/// PostOnlyLimit, and the result finally rests on the proof being fresh at both clocks.
/// </summary>
static public bool SupportsTarget(ExecutionCapabilities? caps, AmendRoute route,
ExecutionOrderView? target, DateTimeOffset now, long monotonicNow)
{
if(target==null || !Supports(caps,route,target.Origin,target.OrderKind,target.Role,target.AttachedProtection)) return false;
if(target.Origin!=ExecutionOrderOrigin.ExternalObserved) return true;
var observed=target.Observation;if(target.IdentityVerified && target.TermsConfirmed && !target.Terminal && !target.RecoveryRequired && target.Lifecycle!=OrderLifecycle.Pending && target.OrderKind==ObservedOrderKind.Limit && target.Role==ObservedOrderRole.Entry && target.AttachedProtection==null && observed!=null && observed.Context.Equals(target.Target.Context) && observed.Instrument.Equals(target.Target.Instrument) && observed.Generation==target.Generation && observed.NativeOrderId==target.NativeOrderId && observed.NativeCreationToken!=null && observed.Side==target.Side && observed.Kind==ObservedOrderKind.Limit && observed.Role==ObservedOrderRole.Entry && observed.Quantity==target.KnownQuantity && observed.Price==target.NativePrice && observed.Filled<=target.Filled && observed.LimitExecutionPolicy is {} policy && (policy==LimitExecutionPolicy.Gtc || caps!.PostOnlyLimit) && (observed.OrdinaryLimitProof?.Ordinary??false))return observed.OrdinaryLimitProof.Fresh(now,monotonicNow);
return false;
}
/// <summary>
/// True only when both adoptions name the same order, client id and creation token in one context
/// and instrument, and both are limit entries with equal side, policy and proof category. A null
/// creation token or a null policy on the original gives false.
/// </summary>
static internal bool SameExternalCategory(ObservedOrderAdoption? original, ObservedOrderAdoption? current)
    => original!=null&&current!=null&&original.NativeCreationToken!=null &&
       original.Context.Equals(current.Context)&&original.Instrument.Equals(current.Instrument)&&
       original.NativeOrderId==current.NativeOrderId&&original.NativeClientOrderId==current.NativeClientOrderId&&
       original.NativeCreationToken==current.NativeCreationToken&&
       original.Kind==ObservedOrderKind.Limit&&current.Kind==ObservedOrderKind.Limit&&
       original.Role==ObservedOrderRole.Entry&&current.Role==ObservedOrderRole.Entry&&
       original.Side==current.Side&&
       original.LimitExecutionPolicy is {} originalPolicy&&
       originalPolicy==current.LimitExecutionPolicy&&
       (original.OrdinaryLimitProof?.SameCategory(current.OrdinaryLimitProof)??false);
static public bool Supports(ExecutionCapabilities? caps,AmendRoute route,ExecutionOrderOrigin origin,
    ObservedOrderKind kind,ObservedOrderRole role,ProtectionAttachment? protection)
{
// These are shared gates: capabilities with entry rules, a limit or stop-limit kind, and
// AmendExternal for external orders.
if(caps==null||!caps.HasEntryRules||((kind!=ObservedOrderKind.Limit&&kind!=ObservedOrderKind.ConditionalLimit)||(origin==ExecutionOrderOrigin.ExternalObserved&&!caps.AmendExternal))) return false;
if(route==AmendRoute.NativeEntryReplace){
// Native replace ends here; only a strategy-owned limit entry carrying a stop-loss or take-profit
// that the venue can attach qualifies.
return caps.NativeEntryReplace&&origin==ExecutionOrderOrigin.TerminalCommand&&kind==ObservedOrderKind.Limit&&role==ObservedOrderRole.Entry&&protection is {} p&&(p.StopLoss!=null||p.TakeProfit!=null)&&caps.SupportsProtection(p);
}
// NativeAtomic needs only NativeAtomicAmend. Any other route must be CancelReplace with cancel,
// limit and final-cancellation-quantity support, so an unknown route fails.
if(route==AmendRoute.NativeAtomic?!caps.NativeAtomicAmend:(route!=AmendRoute.CancelReplace||!caps.CancelReplace|| !caps.FinalCancellationQuantity|| !caps.Cancel||!caps.Limit))return false;
if(protection!=null){if(!caps.AmendAttachedProtection||(route==AmendRoute.CancelReplace&&!caps.SupportsProtection(protection)))return false;}
// An entry stop-limit is amendable only atomically and with AmendProtection.
if(role==ObservedOrderRole.Entry)return kind==ObservedOrderKind.Limit||(route==AmendRoute.NativeAtomic&&caps.AmendProtection);
if(role==ObservedOrderRole.Unknown)return false; // exact executable role required
// Non-entry roles are amended only atomically on a venue with some reduction guarantee; stop-loss
// then needs AmendReducing and any other role needs AmendProtection.
if(route!=AmendRoute.NativeAtomic||caps.ReductionGuarantee==ReductionGuarantee.Unsupported)return false;
return role==ObservedOrderRole.ReduceOnlyClose?caps.AmendReducing:caps.AmendProtection;
}
/// <summary>
/// Failures throw instead of returning false, so the exception type shows which gate failed.
/// </summary>
static public ExecutionCommand Prepare(OrderKey id,long generation,ExecutionOrderView target,decimal quantity,decimal price,
 DateTimeOffset expiry,long deadline,PreparationFacts facts,ExecutionCapabilities caps,long monotonicNow,
ObservedOrderRole? expectedRole=null,AmendRoute? requestedRoute=null,IExecutionClock? clock=null)
{
if(target==null||target.Generation!=generation||!id.Context.Equals(target.Target.Context)||!id.Instrument.Equals(target.Target.Instrument)||target.Terminal||target.RecoveryRequired||!target.TermsConfirmed||target.Lifecycle==OrderLifecycle.Pending||target.NativeOrderId==null||target.KnownQuantity==null||target.NativePrice==null||target.Side==PositionSide.Unknown)throw new InvalidOperationException("Amend target identity/terms unavailable.");
// With no requested route, a protected order uses native replace if the venue offers it; otherwise
// native atomic is preferred, then cancel-replace.
AmendRoute route=requestedRoute??(caps?.NativeEntryReplace==true&&target.AttachedProtection!=null?AmendRoute.NativeEntryReplace:caps?.NativeAtomicAmend==true?AmendRoute.NativeAtomic:AmendRoute.CancelReplace);
if(!Supports(caps,route,target.Origin,target.OrderKind,target.Role,target.AttachedProtection))throw new NotSupportedException("Explicit amend route/category capability unavailable.");
if(target.Origin==ExecutionOrderOrigin.ExternalObserved)
{
if(clock==null||!SupportsTarget(caps,route,target,clock.UtcNow,monotonicNow)||facts?.PositionMode!=TradingPositionMode.OneWay)throw new NotSupportedException("Fresh actual external ordinary OneWay LIMIT proof unavailable.");
// The proof's own deadline and validity cap the command's deadline and expiry.
deadline=Math.Min(deadline,target.OrdinaryLimitProof!.DeadlineMilliseconds);if(target.OrdinaryLimitProof.ValidUntil<expiry)expiry=target.OrdinaryLimitProof.ValidUntil;
}
if(target.LimitExecutionPolicy==LimitExecutionPolicy.PostOnly&&!caps.PostOnlyLimit)throw new NotSupportedException("Native post-only amendment preservation unavailable.");
// A role must be passed whenever the order is not a plain limit entry, and any role that is passed
// must equal the view's.
if((target.Role!=ObservedOrderRole.Entry||target.OrderKind!=ObservedOrderKind.Limit||expectedRole.HasValue)&&expectedRole!=target.Role)throw new ArgumentException("Explicit original order role required.");
if(!Fresh(facts,id,generation,monotonicNow)||deadline<=monotonicNow)throw new InvalidOperationException("Cached amendment basis unavailable/stale.");
// Quantity always rounds down to the step. Price rounds down for a long and up otherwise, so with
// tick 0.5 a price of 100.7 becomes 100.5 long and 101.0 short.
quantity=decimal.Floor(quantity/caps.QuantityStep)*caps.QuantityStep;price=(target.Side==PositionSide.Long?decimal.Floor(price/caps.PriceTick):decimal.Ceiling(price/caps.PriceTick))*caps.PriceTick;
if(route==AmendRoute.NativeEntryReplace&&(target.Side!=PositionSide.Long||facts!.PositionMode!=TradingPositionMode.OneWay||target.Filled!=0m||quantity!=target.KnownQuantity!.Value||target.Target.Context.Connection.Venue.Exchange!="BINGX"||target.Target.Instrument.MarketType!="LINEAR"||!target.Target.Instrument.Symbol.EndsWith("-USDT",StringComparison.Ordinal)))throw new NotSupportedException("Protected replacement supports own LONG USDT OneWay native NEW with zero fill and unchanged quantity only.");
// The new quantity must exceed the filled part without exceeding the known quantity; with known
// 10, filled 3 and step 1, 3 fails and 4 through 10 pass.
if(quantity<=target.Filled||quantity>target.KnownQuantity!.Value||quantity<caps.MinimumQuantity||price<=0m||quantity*price<caps.MinimumNotional||quantity*price>caps.MaximumNotional)throw new ArgumentException("Amend cannot increase total quantity or violate rules.");
var basis=new PreparationBasis(facts.Leverage,facts.PositionMode,caps.QuantityStep,caps.PriceTick,1.05m);
// Only entries are checked for extra margin, and a missing AvailableMargin counts as zero.
if(target.Role==ObservedOrderRole.Entry&&DeltaMargin(quantity,price,target.KnownQuantity.Value,target.NativePrice.Value,target.Filled,basis)>facts.AvailableMargin.GetValueOrDefault())throw new InvalidOperationException("Additional amendment margin unavailable.");
foreach(var f in new[]{facts.Market,facts.Positions,facts.Balance,facts.Configuration}){deadline=Math.Min(deadline,f!.DeadlineMilliseconds);if(f.ExpiresAt<expiry)expiry=f.ExpiresAt;}
// The cancel and replacement keys come from the client order id plus fixed suffixes, so repeated
// preparation yields the same keys.
OrderKey replacement=new OrderKey(id.Context,id.Instrument,id.ClientOrderId+"-replacement");
var amend=new LimitAmendment(id,target.Target,new OrderKey(id.Context,id.Instrument,id.ClientOrderId+"-cancel"),replacement,target.NativeOrderId!,route,target.Origin,target.OrderKind,target.Role,target.KnownQuantity!.Value,target.NativePrice!.Value,target.Filled,quantity,price,target.LatestSourceTime,target.Origin==ExecutionOrderOrigin.ExternalObserved?target.Observation:null);
return new ExecutionCommand(id,target.Target,generation,ExecutionPrimitive.AmendLimit,target.Side,quantity,price,expiry,facts.Revision,deadline,target.AttachedProtection,basis,null,expectedRole,amend,target.LimitExecutionPolicy.GetValueOrDefault());
}
/// <summary>
/// A missing snapshot counts as stale, as does an unknown position mode.
/// </summary>
static internal bool Fresh(PreparationFacts? f,OrderKey i,long g,long now)=>f!=null&&f.Context.Equals(i.Context)&&f.Instrument.Equals(i.Instrument)&&f.Generation==g&&f.Entitled&&f.TransportReady&&f.RecoveryReady&&(f.Market?.Fresh(now)??false)&&(f.Positions?.Fresh(now)??false)&&(f.Balance?.Fresh(now)??false)&&(f.Configuration?.Fresh(now)??false)&&f.PositionMode!=TradingPositionMode.Unknown;
/// <summary>
/// Margin is charged only on growth in unfilled notional, floored at zero and divided by leverage
/// times headroom. With filled 2, old 10 at 90, new 10 at 100, leverage 10 and headroom 1.05, the
/// result is (800−720)/10×1.05 = 8.4.
/// </summary>
static internal decimal DeltaMargin(decimal quantity,decimal price,decimal oldQuantity,decimal oldPrice,decimal filled,PreparationBasis b)
    =>Math.Max(0m,Math.Max(0m,quantity-filled)*price-Math.Max(0m,oldQuantity-filled)*oldPrice)/b.Leverage*b.MarginHeadroom;
}
}
