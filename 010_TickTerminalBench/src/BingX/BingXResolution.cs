using System;
using Lynx.Trading;

namespace TickTerminalBench.BingX
{
    /// <summary>
    /// One resolved BingX operation, appended as a JSON line to the journal's ".resolutions" file:
    /// what was done, on which order, and the evidence that resolved it.
    /// </summary>
    [Serializable]
    public sealed class BingXResolution
    {
        public int Version;
        public TradingPositionMode Mode;
        public PositionSide Direction;
        public OperationJournalPhase Phase;
        public string Action, Symbol, ClientId, OrderId, Evidence, CloseReason;
        public long Time;
    }
}
