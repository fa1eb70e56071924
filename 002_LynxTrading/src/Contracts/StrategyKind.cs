/*
 * Kinds of strategy, numbered from zero in declaration order, EntryPreset first.
 */
namespace Lynx.Trading.Contracts;

public enum StrategyKind
{
    EntryPreset,
    Chase,
    DynamicExit
}
