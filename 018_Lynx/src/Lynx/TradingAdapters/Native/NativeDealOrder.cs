/*
 * One captured order of a trading cycle: its logical command key (null for an order the terminal
 * did not send), its native order and client ids, and the quantity it is expected to have
 * executed. Equal when all four values are equal, so captures rebuilt from the same orders compare
 * and hash alike.
 */
using System;
using Lynx.Trading;

namespace Lynx.TradingAdapters.Native
{
 public sealed class NativeDealOrder : IEquatable<NativeDealOrder> {
  public OrderKey? LogicalId { get; }
  public string NativeOrderId { get; }
  public string NativeClientOrderId { get; }
  public decimal ExpectedExecutedQuantity { get; }
  public NativeDealOrder(OrderKey? logicalId, string nativeOrderId, string nativeClientOrderId, decimal expectedExecutedQuantity)
  { LogicalId = logicalId; NativeOrderId = nativeOrderId; NativeClientOrderId = nativeClientOrderId; ExpectedExecutedQuantity = expectedExecutedQuantity; }
  public bool Equals(NativeDealOrder other) => other != null && Nullable.Equals(LogicalId, other.LogicalId) && NativeOrderId == other.NativeOrderId && NativeClientOrderId == other.NativeClientOrderId && ExpectedExecutedQuantity == other.ExpectedExecutedQuantity;
  public override bool Equals(object value) => Equals(value as NativeDealOrder);
  public override int GetHashCode() => (LogicalId?.GetHashCode() ?? 0) ^ (NativeOrderId?.GetHashCode() ?? 0) ^ (NativeClientOrderId?.GetHashCode() ?? 0) ^ ExpectedExecutedQuantity.GetHashCode();
 }
}
