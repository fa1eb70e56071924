using Lynx.Trading;

namespace TickTerminalBench.BingX
{
    /// <summary>One open BingX position: native id, symbol, native position side and direction.</summary>
    public sealed class BingXPosition
    {
        public string Id, Symbol, Side;
        public PositionSide Direction;
        public decimal Quantity, Entry, Pnl;
        public decimal? StopLoss, TakeProfit;
    }
}
