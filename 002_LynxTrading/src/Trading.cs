/*
 * Shared enums for venue environment, journal phase, position scope and side, trading mode and
 * position mode; each puts Unknown first, so a default value is Unknown.
 */
namespace Lynx.Trading;

public enum ExchangeEnvironment
{
    Unknown,
    Mainnet,
    Testnet,
}

public enum OperationJournalPhase
{
    Unknown,
    Prepared,
    Executing,
    Resolved,
}

public enum PositionScope
{
    Unknown,
    Net,
    Long,
    Short,
}

public enum PositionSide
{
    Unknown,
    Long,
    Short,
}

public enum TradingMode
{
    Unknown,
    Real,
    Emulation,
}

public enum TradingPositionMode
{
    Unknown,
    OneWay,
    Hedge,
}
