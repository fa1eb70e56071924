/*
 * Captures one native limit order as it stood when an amendment was decided, together with four
 * keys: the amendment, the original order, the cancel command and the replacement order. All
 * checks run in the constructor, so every instance's amounts and identities are consistent.
 * ExecutionCommand then ties its own quantity and price to DesiredTotalQuantity and DesiredPrice.
 */
using System;

namespace Lynx.Trading.Contracts;

/// <summary>Acknowledged-exposure amendment of one captured native limit.</summary>
public sealed class LimitAmendment
{
    public OrderKey Id { get; }
    public OrderKey OriginalTarget { get; }
    public OrderKey CancelCommandId { get; }
    public OrderKey ReplacementOrderId { get; }
    public string NativeOrderId { get; }
    public AmendRoute Route { get; }
    public ExecutionOrderOrigin Origin { get; }
    public ObservedOrderKind Kind { get; }
    public ObservedOrderRole Role { get; }
    public decimal OriginalQuantity { get; }
    public decimal OriginalPrice { get; }
    public decimal CapturedFilled { get; }
    public decimal DesiredTotalQuantity { get; }
    public decimal DesiredPrice { get; }
    public DateTimeOffset? SourceTimeFloor { get; }
    public ObservedOrderAdoption OriginalObservation { get; }

    public LimitAmendment(
        OrderKey id,
        OrderKey originalTarget,
        OrderKey cancelCommandId,
        OrderKey replacementOrderId,
        string nativeOrderId,
        AmendRoute route,
        ExecutionOrderOrigin origin,
        ObservedOrderKind kind,
        ObservedOrderRole role,
        decimal originalQuantity,
        decimal originalPrice,
        decimal capturedFilled,
        decimal desiredTotalQuantity,
        decimal desiredPrice,
        DateTimeOffset? sourceTimeFloor = null,
        ObservedOrderAdoption originalObservation = null)
    {
        // All four keys must share context and instrument yet be pairwise unequal. The amounts
        // must satisfy 0 <= CapturedFilled < OriginalQuantity and CapturedFilled <
        // DesiredTotalQuantity <= OriginalQuantity. For example, an original of 10 with 4 filled
        // allows a desired total above 4 up to 10, while 4 or 11 throws. Route None and undefined
        // enum values throw.
        if (!id.IsValid || !originalTarget.IsValid || !cancelCommandId.IsValid ||
            !replacementOrderId.IsValid || !id.Context.Equals(originalTarget.Context) ||
            !id.Instrument.Equals(originalTarget.Instrument) || !id.Context.Equals(cancelCommandId.Context) ||
            !id.Instrument.Equals(cancelCommandId.Instrument) ||
            !id.Context.Equals(replacementOrderId.Context) ||
            !id.Instrument.Equals(replacementOrderId.Instrument) || id.Equals(originalTarget) ||
            id.Equals(cancelCommandId) || id.Equals(replacementOrderId) ||
            originalTarget.Equals(cancelCommandId) || originalTarget.Equals(replacementOrderId) ||
            cancelCommandId.Equals(replacementOrderId) || route == AmendRoute.Unsupported ||
            !Enum.IsDefined(typeof(AmendRoute), route) || !Enum.IsDefined(typeof(ExecutionOrderOrigin), origin) ||
            !Enum.IsDefined(typeof(ObservedOrderKind), kind) || !Enum.IsDefined(typeof(ObservedOrderRole), role) ||
            originalQuantity <= 0m || originalPrice <= 0m || capturedFilled < 0m ||
            capturedFilled >= originalQuantity || desiredTotalQuantity <= capturedFilled ||
            desiredTotalQuantity > originalQuantity || desiredPrice <= 0m)
        {
            throw new ArgumentException("Invalid captured limit amendment.");
        }
        Id = id;
        OriginalTarget = originalTarget;
        CancelCommandId = cancelCommandId;
        ReplacementOrderId = replacementOrderId;
        // The check below compares the stored result of IdentityText.Required, not the raw
        // argument.
        NativeOrderId = IdentityText.Required(nativeOrderId, nameof(nativeOrderId));
        Route = route;
        Origin = origin;
        Kind = kind;
        Role = role;
        OriginalQuantity = originalQuantity;
        OriginalPrice = originalPrice;
        CapturedFilled = capturedFilled;
        DesiredTotalQuantity = desiredTotalQuantity;
        DesiredPrice = desiredPrice;
        SourceTimeFloor = sourceTimeFloor;
        // An original observation is allowed only for externally observed orders or for dispatched
        // native entry replacements. It must match the captured order's scope, native ID, kind,
        // role, quantity and price, with a known side and a fill no larger than CapturedFilled.
        if (originalObservation != null && (!(origin == ExecutionOrderOrigin.ExternalObserved ||
            (route == AmendRoute.NativeEntryReplace && origin == ExecutionOrderOrigin.TerminalCommand)) ||
            !originalObservation.Context.Equals(originalTarget.Context) ||
            !originalObservation.Instrument.Equals(originalTarget.Instrument) ||
            originalObservation.NativeOrderId != NativeOrderId || originalObservation.Kind != kind ||
            originalObservation.Role != role || originalObservation.Quantity != originalQuantity ||
            originalObservation.Price != originalPrice || originalObservation.Filled > capturedFilled ||
            originalObservation.Side == PositionSide.Unknown))
        {
            throw new ArgumentException("Changed original external amendment observation.");
        }
        OriginalObservation = originalObservation;
    }
}
