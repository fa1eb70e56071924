/*
 * Builds the cancel-and-replace request for a protected, unfilled long limit entry, and later
 * judges proof against it. The constructor admits only an AmendLimit parent on the
 * NativeEntryReplace route and derives the replacement Entry from it. MatchesConfirmation checks
 * an AmendConfirmationRecord and an optional EntryReplaceResult against that request.
 */
using System;

namespace Lynx.Trading.Contracts;

/// <summary>Native two-leg entry replacement descriptor; no fused amend route.</summary>
public sealed class EntryReplaceRequest
{
    public ExecutionCommand Parent { get; }
    public ExecutionCommand Replacement { get; }
    /// <summary>
    /// Both leg settings are fixed strings, the same for every request.
    /// </summary>
    public string CancelRestrictions => "ONLY_NEW";
    public string CancelReplaceMode => "STOP_ON_FAILURE";

    public EntryReplaceRequest(ExecutionCommand parent)
    {
        // A null parent fails the first test and throws. The venue, market type and symbol suffix
        // must match hard-coded values. The entry must be a protected one-way Long, on a
        // dispatched limit entry with nothing filled. AmendLimit already ties the quantity to
        // DesiredTotalQuantity, so the last test leaves only the price free to change.
        if (parent?.Primitive != ExecutionPrimitive.AmendLimit ||
            parent.Amend?.Route != AmendRoute.NativeEntryReplace ||
            parent.Id.Context.Connection.Venue.Exchange != "BINGX" ||
            parent.Id.Instrument.MarketType != "LINEAR" ||
            !parent.Id.Instrument.Symbol.EndsWith("-USDT", StringComparison.Ordinal) ||
            parent.Side != PositionSide.Long ||
            parent.Protection == null ||
            (parent.Protection.StopLoss == null && parent.Protection.TakeProfit == null) ||
            parent.Basis?.PositionMode != TradingPositionMode.OneWay ||
            parent.Amend.Origin != ExecutionOrderOrigin.TerminalCommand ||
            parent.Amend.Kind != ObservedOrderKind.Limit || parent.Amend.Role != ObservedOrderRole.Entry ||
            parent.Amend.CapturedFilled != 0m || parent.Quantity != parent.Amend.OriginalQuantity)
        {
            throw new ArgumentException("Invalid protected zero-fill entry replacement.");
        }
        Parent = parent;
        // Both keys are the replacement key, as an Entry requires. Passing the amendment makes
        // ExecutionCommand check that the replacement uses that key and DesiredPrice.
        Replacement = new ExecutionCommand(
            parent.Amend.ReplacementOrderId,
            parent.Amend.ReplacementOrderId,
            parent.Generation,
            ExecutionPrimitive.Limit,
            parent.Side,
            parent.Quantity,
            parent.Price,
            parent.ExpiresAt,
            parent.EvidenceRevision,
            parent.DeadlineMilliseconds,
            parent.Protection,
            parent.Basis,
            amend: parent.Amend,
            limitExecutionPolicy: parent.LimitExecutionPolicy);
    }

    /// <summary>
    /// Null on either side gives false, so two absent protections never match.
    /// </summary>
    public static bool SameProtection(ProtectionAttachment a, ProtectionAttachment b) =>
        a != null && b != null && a.StopLoss == b.StopLoss && a.TakeProfit == b.TakeProfit &&
        a.TriggerBasis == b.TriggerBasis;

    public bool MatchesConfirmation(AmendConfirmationRecord proof, EntryReplaceResult result)
    {
        var amendment = Parent.Amend;
        var original = proof?.Evidence;
        var replacement = proof?.ReplacementEvidence;
        var identity = amendment.OriginalObservation;
        // The original must be proven cancelled, with a final quantity and zero fill, and must
        // keep its captured identity, side, quantity, price and policy. A missing
        // OriginalObservation returns false rather than throwing.
        if (proof == null || !proof.CommandId.Equals(Parent.Id) || !proof.Target.Equals(Parent.Target) ||
            identity == null || original == null ||
            !original.Context.Equals(Parent.Id.Context) || !original.Instrument.Equals(Parent.Id.Instrument) ||
            original.NativeOrderId != amendment.NativeOrderId ||
            original.NativeClientOrderId != identity.NativeClientOrderId ||
            !ObservedOrderIdentity.Compatible(identity, original) ||
            original.Kind != ObservedOrderKind.Limit || original.Role != ObservedOrderRole.Entry ||
            original.Side != Parent.Side || original.Quantity != amendment.OriginalQuantity ||
            original.Price != amendment.OriginalPrice ||
            original.LimitExecutionPolicy != Parent.LimitExecutionPolicy ||
            original.Lifecycle != OrderLifecycle.Cancelled ||
            !original.FinalCumulativeQuantity || original.Filled != 0m ||
            (result?.OriginalNativeOrderId != null && result.OriginalNativeOrderId != original.NativeOrderId))
        {
            return false;
        }
        // With no replacement observed, a match means the cancel succeeded and the new order was
        // rejected or not attempted. A null result returns false.
        if (replacement == null)
        {
            return result?.CancelStatus == EntryReplaceLegStatus.Succeeded &&
                (result.NewOrderStatus == EntryReplaceLegStatus.Rejected ||
                 result.NewOrderStatus == EntryReplaceLegStatus.NotAttempted);
        }
        // With a replacement observed, a null result or Unknown statuses are tolerated, but a
        // reported ID must equal the observed one. The replacement must be a distinct limit entry
        // on the request's terms, with a client ID and either a creation token or a
        // lifetime-unique ID. Its lifecycle must be neither Unknown nor Rejected, and its
        // protection must match field by field.
        return (result == null || result.CancelStatus == EntryReplaceLegStatus.Unknown ||
                result.CancelStatus == EntryReplaceLegStatus.Succeeded) &&
            (result == null || result.NewOrderStatus == EntryReplaceLegStatus.Unknown ||
             result.NewOrderStatus == EntryReplaceLegStatus.Succeeded) &&
            (result?.ReplacementNativeOrderId == null || result.ReplacementNativeOrderId == replacement.NativeOrderId) &&
            replacement.Context.Equals(Parent.Id.Context) &&
            replacement.Instrument.Equals(Parent.Id.Instrument) &&
            replacement.NativeOrderId != original.NativeOrderId &&
            replacement.NativeClientOrderId != null &&
            (replacement.NativeCreationToken != null || replacement.NativeIdIsLifetimeUnique) &&
            replacement.Kind == ObservedOrderKind.Limit && replacement.Role == ObservedOrderRole.Entry &&
            replacement.Side == Parent.Side && replacement.Quantity == Parent.Quantity &&
            replacement.Price == Parent.Price &&
            replacement.LimitExecutionPolicy == Parent.LimitExecutionPolicy &&
            replacement.Filled <= Parent.Quantity && replacement.Lifecycle != OrderLifecycle.Pending &&
            replacement.Lifecycle != OrderLifecycle.Rejected &&
            (replacement.Lifecycle != OrderLifecycle.Cancelled || replacement.FinalCumulativeQuantity) &&
            proof.ReplacementPositionMode == TradingPositionMode.OneWay &&
            SameProtection(Parent.Protection, proof.ReplacementProtection);
    }
}
