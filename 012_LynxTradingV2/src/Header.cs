/*
 * Keeps an order's live, changeable fields in A02Operation and copies them into A02Projection, a
 * read-only snapshot taken at a given time that also derives total, remaining quantity and wait
 * time. A02Hash formats decimals the same way in every culture and builds lowercase SHA-256 hex
 * digests over length-prefixed fields. IA02Sources declares the async read and query calls and the
 * step that signs a create request. The enums list order states, receipt kinds, price bases and
 * reconciliation outcomes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
namespace Lynx.TradingV2 {
 public sealed class A02Projection {
  public readonly CapturedRequest Capture; public readonly PreparedTerms Terms;
  public readonly A02State State; public readonly A02ReceiptKind Receipt; public readonly string Message;
  public readonly string NativeOrderId; public readonly string BundleId; public readonly long Revision;
  public readonly bool PossibleSend; public readonly bool Stale; public readonly bool Committed;
  public readonly A02Reconciliation Reconciliation;
  public readonly decimal Filled,AveragePrice,PositionQuantity,PositionAveragePrice,TpCovered,SlCovered,Reservation;
  /// <summary>
  /// Total is zero when Terms is null, so a snapshot without terms reports zero remaining.
  /// </summary>
  public decimal Total { get { return Terms?.Quantity ?? decimal.Zero; } }
  /// <summary>
  /// Clamped at zero, so an overfill never goes negative: total 5 with 6 filled gives 0, not -1.
  /// </summary>
  public decimal Remaining { get { return Math.Max(decimal.Zero, Total-Filled); } }
  public string QuantityText { get { return "total "+A02Hash.Number(Total)+" / executed "+A02Hash.Number(Filled)+" / remaining "+A02Hash.Number(Remaining); } }
  public readonly double WaitLeft;
  /// <summary>
  /// WaitLeft counts down only while Waiting and never drops below 0. With deadline 100 and now
  /// 97.5 it is 2.5; in any other state it is 0.
  /// </summary>
  internal A02Projection(A02Operation o, double now, bool committed=false) { Capture=o.Capture;Terms=o.Terms;State=o.State;Receipt=o.Receipt;Message=o.Message;NativeOrderId=o.NativeOrderId;BundleId=o.BundleId;Revision=o.Revision;PossibleSend=o.PossibleSend;Stale=o.Stale;Committed=committed;Reconciliation=o.Reconciliation;Filled=o.Filled;AveragePrice=o.AveragePrice;PositionQuantity=o.PositionQuantity;PositionAveragePrice=o.PositionAveragePrice;TpCovered=o.TpCovered;SlCovered=o.SlCovered;Reservation=o.Reservation;WaitLeft=o.State==A02State.Waiting?Math.Max(0d,o.Capture.Deadline-now):0d; }
  public bool Matches(A02Scope scope){ return Capture.Scope.Equals(scope); }
  /// <summary>
  /// A stale snapshot never shows a working line, even when its state is Working or
  /// PartiallyFilled.
  /// </summary>
  public bool ShowWorkingLine { get { return !Stale && (State==A02State.Working || State==A02State.PartiallyFilled); } }
 }

 /// <summary>
 /// Starts out Waiting, with no receipt, Pending reconciliation and empty strings; A02Projection
 /// copies it field by field.
 /// </summary>
 internal sealed class A02Operation {
  internal CapturedRequest Capture; internal PreparedTerms Terms; internal A02State State=A02State.Waiting; internal A02ReceiptKind Receipt=A02ReceiptKind.None;
  internal long Revision,SourceRevision; internal bool PossibleSend,Stale,Released; internal string Message="",NativeOrderId="",BundleId=""; internal string PolicyVersion="";
  internal string SourceFence=""; internal decimal Filled,AveragePrice,PositionQuantity,PositionAveragePrice,TpCovered,SlCovered,Reservation; internal A02Reconciliation Reconciliation=A02Reconciliation.Pending;
  internal int TerminalReads; internal double AdmittedAt;
 }
 internal static class A02Hash {
  /// <summary>
  /// Prints up to 28 decimals with no trailing zeros and always uses '.', so 1.500 becomes "1.5".
  /// </summary>
  internal static string Number(decimal n) { return n.ToString("0.############################", CultureInfo.InvariantCulture); }
  /// <summary>
  /// Each field gets its character count and ':' in front, so ("ab","c") and ("a","bc") hash
  /// differently. Null is hashed like an empty string.
  /// </summary>
  internal static string Fields(string version, params string[] fields){ var b=new StringBuilder(version+":"); foreach(var s in fields){ var n=s??""; b.Append(n.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(n);} return Hex(Bytes(Encoding.UTF8.GetBytes(b.ToString()))); }
  internal static byte[] Bytes(byte[] input){ using(var d=SHA256.Create()) return d.ComputeHash(input); }
  /// <summary>
  /// BitConverter gives "AB-CD"; removing the dashes and lowercasing gives 64 characters for a
  /// SHA-256 digest.
  /// </summary>
  internal static string Hex(byte[] b){ return BitConverter.ToString(b).Replace("-","").ToLowerInvariant(); }
 }
 public interface IA02Sources { Task<A02Facts> ReadAsync(A02Scope original,CancellationToken cancellation); Task<A02Observation> QueryAsync(PreparedTerms original,string nativeOrderId,CancellationToken cancellation); A02CreateRequest SignRequest(PreparedTerms original,long verifiedTimestampMs); }
 public enum A02Basis{Unspecified,LastPrice,MarkPrice,IndexPrice} public enum A02ReceiptKind{None,Accepted,Rejected,Unknown,HardDisabled} public enum A02Reconciliation{Pending,Complete,Unverified}
 public enum A02State{Waiting,NotSent,PossibleSend,Unknown,Working,PartiallyFilled,Filled,Cancelled,Rejected,Refused}
}
