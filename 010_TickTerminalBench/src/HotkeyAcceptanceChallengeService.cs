/*
 * Declares plain enums with no behavior; each enum's first member has value zero and is therefore
 * its default.
 */
namespace TickTerminalBench;

public enum HotkeyScenario
{
    Mixed,
    Entry,
    Exit
}

public enum HotkeyPreparation
{
    None,
    ClearPosition,
    OpenPosition
}

public enum HotkeyMode
{
    Guided,
    Recall
}

/// <summary>
/// Values are set explicitly, so reordering these members leaves each action's integer value
/// unchanged.
/// </summary>
public enum HotkeyAction
{
    MarketSmart = 0,
    MarketStandard = 1,
    ChaseSmart = 2,
    ChaseStandard = 3,
    PlaceLimit = 4,
    CancelLimits = 5,
    CloseMarket = 6,
    CloseLimit = 7,
    HalfLimit = 8,
    Trailing = 9,
    Decay = 10
}
