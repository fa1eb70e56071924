/*
 * Position mode enum; Unknown is zero, so unset values default to it.
 */
namespace TickTerminalBench.BingX
{
    public enum BingXPositionMode
    {
        Unknown = 0,
        OneWay = 1,
        Hedge = 2
    }
}
