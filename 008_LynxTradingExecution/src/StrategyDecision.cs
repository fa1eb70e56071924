/*
 * Carries a strategy's chosen action with its price, trigger basis, protection identity, entry
 * order view and error; market and position evidence are settable only within the assembly.
 */
using Lynx.Trading.Contracts;
namespace Lynx.Trading.Execution;
public sealed class StrategyDecision
{
    internal StrategyMarketEvidence Market;
    internal StrategyPositionEvidence Position;
    public StrategyView View{get;internal set;}
    public StrategyAction Action{get;internal set;}
    public decimal Price{get;internal set;}
    public ProtectionTriggerBasis Basis{get;internal set;}
    public NativeProtectionIdentity Identity{get;internal set;}
    public ExecutionOrderView Entry{get;internal set;}
    public ExecutionError Error{get;internal set;}
}
