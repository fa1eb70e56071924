/*
 * Holds one observed open order in public fields, filled through the full constructor or field by
 * field after the parameterless one; the session turns it into account orders and matches it
 * against chase and protection rows.
 */
using System;

namespace TickTerminalBench.BingX
{
    /// <summary>
    /// One open BingX futures order as the session last observed it (REST open orders or the
    /// private stream). Side is BUY/SELL, PositionSide LONG/SHORT/BOTH, Type the native order type.
    /// </summary>
    [Serializable]
    public sealed class BingXOpenOrder
    {
        public string Id, Symbol, ClientId, Type, Side, PositionSide, Status, PositionId, TimeInForce, WorkingType, StopGuaranteed, ClosePosition;
        public decimal Quantity, Price;
        /// <summary>
        /// Null means no fill amount was read; ExactChaseChild counts it as zero, while
        /// ProjectOrder passes it on as null.
        /// </summary>
        public decimal? Filled;
        /// <summary>
        /// The recovery report shows Trigger instead of Price when it is set, and
        /// NextProtectionResize takes it as the stop or take-profit level.
        /// </summary>
        public decimal? Trigger, Increment, ProtectionStopLoss, ProtectionTakeProfit;
        public int? PrecisionPlaces;
        public bool? ReduceOnly;
        public DateTimeOffset Time;

        public BingXOpenOrder() { }

        /// <summary>
        /// Leaves Filled, Trigger, WorkingType, StopGuaranteed and ClosePosition at their defaults;
        /// a caller sets them afterwards if known.
        /// </summary>
        public BingXOpenOrder(string Id, string Symbol, string ClientId, string Type, string Side, string PositionSide,
            decimal Quantity, decimal Price, string Status, DateTimeOffset Time, decimal? Increment = null, int? PrecisionPlaces = null,
            bool? ReduceOnly = null, decimal? ProtectionStopLoss = null, decimal? ProtectionTakeProfit = null,
            string positionId = null, string timeInForce = null)
        {
            this.Id = Id; this.Symbol = Symbol; this.ClientId = ClientId; this.Type = Type; this.Side = Side;
            this.PositionSide = PositionSide; this.Quantity = Quantity; this.Price = Price; this.Status = Status; this.Time = Time;
            this.Increment = Increment; this.PrecisionPlaces = PrecisionPlaces; this.ReduceOnly = ReduceOnly;
            this.ProtectionStopLoss = ProtectionStopLoss; this.ProtectionTakeProfit = ProtectionTakeProfit;
            PositionId = positionId; TimeInForce = timeInForce;
        }
    }
}
