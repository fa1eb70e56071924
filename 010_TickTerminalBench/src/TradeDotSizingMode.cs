/*
 * Trade dot sizing enum; Large is zero, so unset values default to Large.
 */
namespace TickTerminalBench
{
    public enum TradeDotSizingMode
    {
        Large = 0,
        Volume = 1,
        RelativeVolume = 2
    }
}
