/*
 * Actions a strategy may take; None is zero, the value when nothing is set.
 */
namespace Lynx.Trading.Contracts;

public enum StrategyAction
{
    None,
    Entry,
    Reprice,
    StopEntry,
    TrailStop,
    DecayTake,
    CrossedExit,
    EnableTrailingPreset,
    EnableDecayPreset,
}
