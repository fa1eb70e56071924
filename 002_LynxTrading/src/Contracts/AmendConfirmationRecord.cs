/*
 * Holds the proof for one limit amendment: the command and target keys, an observation of the
 * original order, and optionally an observed replacement order with its protection and position
 * mode. The constructor rejects proof whose keys disagree on context or instrument. Replacement
 * terms are all-or-nothing. EntryReplaceRequest.MatchesConfirmation later compares the record
 * against its request.
 */
using System;

namespace Lynx.Trading.Contracts;

/// <summary>Bound original-order disappearance and native replacement proof.</summary>
public sealed class AmendConfirmationRecord
{
    public OrderKey CommandId { get; }
    public OrderKey Target { get; }
    public ObservedOrderAdoption Evidence { get; }
    public ObservedOrderAdoption ReplacementEvidence { get; }
    public ProtectionAttachment ReplacementProtection { get; }
    public TradingPositionMode ReplacementPositionMode { get; }

    public AmendConfirmationRecord(
        OrderKey commandId,
        OrderKey target,
        ObservedOrderAdoption evidence,
        ObservedOrderAdoption replacementEvidence = null,
        ProtectionAttachment replacementProtection = null,
        TradingPositionMode replacementPositionMode = TradingPositionMode.Unknown)
    {
        // The original evidence must carry both a quantity and a price, and must share scope with
        // the target.
        if (evidence == null || !commandId.IsValid || !target.IsValid || !commandId.Context.Equals(target.Context) ||
            !commandId.Instrument.Equals(target.Instrument) || !target.Context.Equals(evidence.Context) ||
            !target.Instrument.Equals(evidence.Instrument) || !evidence.Quantity.HasValue || !evidence.Price.HasValue)
        {
            throw new ArgumentException("Invalid positive amendment terms proof.");
        }
        CommandId = commandId;
        Target = target;
        Evidence = evidence;
        // A replacement must be a different native order from the original, so an equal native ID
        // throws even if everything else matches. It must also bring protection and one-way mode.
        if (replacementEvidence != null && (!target.Context.Equals(replacementEvidence.Context) ||
            !target.Instrument.Equals(replacementEvidence.Instrument) ||
            replacementEvidence.NativeOrderId == evidence.NativeOrderId ||
            replacementEvidence.Quantity == null || replacementEvidence.Price == null ||
            replacementProtection == null || replacementPositionMode != TradingPositionMode.OneWay))
        {
            throw new ArgumentException("Invalid paired replacement proof.");
        }
        // Without a replacement, only a null protection and Unknown mode are accepted. Passing
        // either one alone throws.
        if (replacementEvidence == null &&
            (replacementProtection != null || replacementPositionMode != TradingPositionMode.Unknown))
        {
            throw new ArgumentException("Orphan replacement terms.");
        }
        ReplacementEvidence = replacementEvidence;
        ReplacementProtection = replacementProtection;
        ReplacementPositionMode = replacementPositionMode;
    }
}
