using System;
using Lynx.Trading;

namespace TickTerminalBench.BingX
{
    /// <summary>
    /// The one BingX operation the session has in flight, journaled with JsonUtility before the
    /// write so that an uncertain outcome can be reconciled against exchange state after a restart.
    /// Version 2 rows carry the position mode and direction; numbers are kept as exchange text.
    /// </summary>
    [Serializable]
    public sealed class BingXPending
    {
        public int Version;
        public string Connection, Account;
        public TradingPositionMode Mode;
        public PositionSide Direction;
        public OperationJournalPhase Phase;
        /// <summary>submit, close, protection, protectionCleanup, leverage, cancel or moveLimit.</summary>
        public string Action;
        public string Symbol, ClientId, IntentId, OrderId, OldOrderId, OldClientId, PositionId, Status, Command;
        public long Created;
        public bool Entry, Exit;
        public string EntryType, EntryQuantity, EntryPrice, EntryStop, EntryTake;
        public string ExitType, ExitQuantity, ExitPrice;
        public string ProtectionType, ProtectionSide, ProtectionPrice, ProtectionQuantity, ProtectionBasis;
        public bool ProtectionResize;
        public string MoveSide, MovePrice, MoveQuantity, MoveReduce;
        public int Leverage, OtherLeverage;
    }
}
