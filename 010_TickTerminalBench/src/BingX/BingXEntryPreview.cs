using Lynx.Trading;

namespace TickTerminalBench.BingX
{
    /// <summary>A checked BingX entry: the prepared command, the price it used and where its stop came from.</summary>
    public sealed class BingXEntryPreview
    {
        public BingXEntryPreview(TradingCommand command, decimal price, string stopSource, decimal requestedNotional = 0M)
        {
            Command = command; Price = price; StopSource = stopSource; RequestedNotional = requestedNotional;
        }
        public TradingCommand Command { get; }
        public decimal Price { get; }
        public string StopSource { get; }
        public decimal RequestedNotional { get; }
    }
}
