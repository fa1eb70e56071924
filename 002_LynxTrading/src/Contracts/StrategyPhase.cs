/*
 * Strategy lifecycle phases; WaitingEntry is zero, so a default-initialised phase reads as
 * waiting.
 */
namespace Lynx.Trading.Contracts;

public enum StrategyPhase
{
    WaitingEntry,
    Chasing,
    AwaitingPrimitiveEvidence,
    Active,
    ReviewRequired,
    Unknown,
    Stopped,
    Completed
}
