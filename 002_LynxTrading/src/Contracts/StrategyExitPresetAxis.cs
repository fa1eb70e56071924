/*
 * Axes an exit preset applies to, either trailing or decay, numbered from zero.
 */
namespace Lynx.Trading.Contracts;

public enum StrategyExitPresetAxis
{
    Trailing,
    Decay
}
