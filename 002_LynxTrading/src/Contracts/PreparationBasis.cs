/*
 * Validates the local parameters a command is prepared against: leverage, position mode, quantity
 * step, price tick and margin headroom.
 */
using System;

namespace Lynx.Trading.Contracts;

/// <summary>Authoritative local basis used to validate one primitive.</summary>
public sealed class PreparationBasis
{
    public decimal Leverage { get; }
    public TradingPositionMode PositionMode { get; }
    public decimal QuantityStep { get; }
    public decimal PriceTick { get; }
    public decimal MarginHeadroom { get; }

    public PreparationBasis(
        decimal leverage,
        TradingPositionMode positionMode,
        decimal quantityStep,
        decimal priceTick,
        decimal marginHeadroom)
    {
        // Leverage, step and tick must be positive, and the mode must be defined and not Unknown.
        // Headroom must be at least 1, so 1 is accepted and 0.99 throws.
        if (leverage <= 0m ||
            positionMode == TradingPositionMode.Unknown ||
            !Enum.IsDefined(typeof(TradingPositionMode), positionMode) ||
            quantityStep <= 0m || priceTick <= 0m || marginHeadroom < 1m)
        {
            throw new ArgumentException("Invalid prepared basis.");
        }
        Leverage = leverage;
        PositionMode = positionMode;
        QuantityStep = quantityStep;
        PriceTick = priceTick;
        MarginHeadroom = marginHeadroom;
    }
}
