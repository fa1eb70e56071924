/*
 * Records the outcome of the two legs of an entry replacement, a cancel followed by a new order,
 * and refuses status and ID combinations that contradict each other.
 */
using System;

namespace Lynx.Trading.Contracts;

/// <summary>Two-leg result; NOT_ATTEMPTED only proves the second leg did not run.</summary>
public sealed class EntryReplaceResult
{
    public EntryReplaceLegStatus CancelStatus { get; }
    public EntryReplaceLegStatus NewOrderStatus { get; }
    public string OriginalNativeOrderId { get; }
    public string ReplacementNativeOrderId { get; }

    public EntryReplaceResult(
        EntryReplaceLegStatus cancelStatus,
        EntryReplaceLegStatus newOrderStatus,
        string originalNativeOrderId = null,
        string replacementNativeOrderId = null)
    {
        // Both statuses must be defined values. A succeeded cancel needs the original ID. A
        // succeeded new order needs a succeeded cancel and a non-blank replacement ID that differs
        // from the original. A rejected or not-attempted new order must carry no replacement ID.
        // For example, (Unknown, Succeeded, "A", "B") throws, while (Succeeded, Rejected, "A",
        // null) is accepted.
        if (!Enum.IsDefined(typeof(EntryReplaceLegStatus), cancelStatus) ||
            !Enum.IsDefined(typeof(EntryReplaceLegStatus), newOrderStatus) ||
            (cancelStatus == EntryReplaceLegStatus.Succeeded && string.IsNullOrWhiteSpace(originalNativeOrderId)) ||
            (newOrderStatus == EntryReplaceLegStatus.Succeeded &&
             (string.IsNullOrWhiteSpace(replacementNativeOrderId) ||
              replacementNativeOrderId == originalNativeOrderId)) ||
            ((newOrderStatus == EntryReplaceLegStatus.Rejected ||
              newOrderStatus == EntryReplaceLegStatus.NotAttempted) && replacementNativeOrderId != null) ||
            (newOrderStatus == EntryReplaceLegStatus.Succeeded &&
             cancelStatus != EntryReplaceLegStatus.Succeeded))
        {
            throw new ArgumentException("Invalid STOP_ON_FAILURE two-leg result.");
        }
        CancelStatus = cancelStatus;
        NewOrderStatus = newOrderStatus;
        OriginalNativeOrderId = originalNativeOrderId;
        ReplacementNativeOrderId = replacementNativeOrderId;
    }
}
