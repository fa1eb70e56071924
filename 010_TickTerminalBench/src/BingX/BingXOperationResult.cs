using Lynx.Trading;

namespace TickTerminalBench.BingX
{
    /// <summary>Outcome of one BingXSession operation and the notice that explains it.</summary>
    public sealed class BingXOperationResult
    {
        public BingXOperationResult(TradingCommandOutcome outcome, string message) { Outcome = outcome; Message = message; }
        public TradingCommandOutcome Outcome { get; }
        public string Message { get; }
    }
}
