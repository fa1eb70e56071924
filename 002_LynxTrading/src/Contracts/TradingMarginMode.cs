/*
 * Margin modes; Unknown is zero, so an unset mode reads as Unknown.
 */
namespace Lynx.Trading.Contracts;

public enum TradingMarginMode
{
    Unknown,
    Cross,
    Isolated
}
