/*
 * Execution policies for chasing a price; NonCrossingGtc is zero, the default.
 */
namespace Lynx.Trading.Contracts;

public enum StrategyChaseExecutionPolicy
{
    NonCrossingGtc,
    MakerOnly
}
