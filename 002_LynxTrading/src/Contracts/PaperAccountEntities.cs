/*
 * Holds the rules for simulated trading: per-instrument quantity, price and notional limits, plus
 * account-wide balance, leverage, fee and position-mode settings, each checked on construction.
 */
using System;
namespace Lynx.Trading.Contracts;
public sealed class PaperInstrumentRules
{
    public InstrumentKey Instrument { get; }
    public decimal QuantityStep { get; }
    public decimal PriceTick { get; }
    public decimal MinimumQuantity { get; }
    public decimal MinimumNotional { get; }
    public decimal MaximumNotional { get; }
    /// <summary>
    /// Returns the same value as MaximumNotional.
    /// </summary>
    public decimal PaperMaximumNotional => MaximumNotional;
    public decimal? MaximumLimitQuantity { get; }
    public decimal? MaximumMarketQuantity { get; }
    public PaperInstrumentRules(InstrumentKey instrument, decimal quantityStep, decimal priceTick,
        decimal minimumQuantity, decimal minimumNotional, decimal maximumNotional,
        decimal? maximumLimitQuantity = null, decimal? maximumMarketQuantity = null)
    {
        // Steps and ticks must be positive, and the notional bounds must be ordered. The optional
        // quantity caps are checked only when given, because comparisons with null are false. A
        // given cap must be positive and at least the minimum quantity, so a cap of 0.5 with a
        // minimum of 1 throws.
        if (!instrument.IsValid || quantityStep <= 0 || priceTick <= 0
            || minimumQuantity < 0 || minimumNotional < 0 || maximumNotional <= 0
            || maximumNotional < minimumNotional || maximumLimitQuantity <= 0
            || maximumMarketQuantity <= 0
            || maximumLimitQuantity < minimumQuantity
            || maximumMarketQuantity < minimumQuantity)
            throw new ArgumentException("Invalid paper rules.");
        Instrument = instrument; QuantityStep = quantityStep; PriceTick = priceTick;
        MinimumQuantity = minimumQuantity; MinimumNotional = minimumNotional;
        MaximumNotional = maximumNotional;
        MaximumLimitQuantity = maximumLimitQuantity;
        MaximumMarketQuantity = maximumMarketQuantity;
    }
}
public sealed class PaperAccountSettings
{
    public decimal OpeningBalance { get; }
    public decimal Leverage { get; }
    public decimal MakerFeePercent { get; }
    public decimal TakerFeePercent { get; }
    public TradingPositionMode PositionMode { get; }
    public decimal? MaximumOrderNotional { get; }
    public PaperAccountSettings(decimal openingBalance, decimal leverage,
        decimal makerFeePercent, decimal takerFeePercent,
        TradingPositionMode positionMode = TradingPositionMode.OneWay,
        decimal? maximumOrderNotional = null)
    {
        // Leverage runs from 1 to 100 and each fee from 0 to 5 percent, both ends included. Only
        // one-way mode is accepted, so the default is the sole valid value, and a given order
        // notional cap must be positive.
        if (openingBalance <= 0 || leverage < 1 || leverage > 100
            || makerFeePercent < 0 || makerFeePercent > 5
            || takerFeePercent < 0 || takerFeePercent > 5
            || positionMode != TradingPositionMode.OneWay || maximumOrderNotional <= 0)
            throw new ArgumentException("Unsupported paper account settings.");
        OpeningBalance = openingBalance; Leverage = leverage;
        MakerFeePercent = makerFeePercent; TakerFeePercent = takerFeePercent;
        PositionMode = positionMode; MaximumOrderNotional = maximumOrderNotional;
    }
}
