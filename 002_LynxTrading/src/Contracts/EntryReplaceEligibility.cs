/*
 * Bundles the facts for admitting a native entry replacement: the observed original order, its
 * native status text, protection, position mode and deadline. Only the original is checked, and
 * only for null. The other values are stored as given.
 */
using System;

namespace Lynx.Trading.Contracts;

/// <summary>Source-order-bound native entry-replacement admission facts.</summary>
public sealed class EntryReplaceEligibility
{
    public ObservedOrderAdoption Original { get; }
    public string NativeStatus { get; }
    public ProtectionAttachment Protection { get; }
    public TradingPositionMode PositionMode { get; }
    public long DeadlineMilliseconds { get; }

    public EntryReplaceEligibility(
        ObservedOrderAdoption original,
        string nativeStatus,
        ProtectionAttachment protection,
        TradingPositionMode positionMode,
        long deadlineMilliseconds)
    {
        Original = original ?? throw new ArgumentNullException(nameof(original));
        NativeStatus = nativeStatus;
        Protection = protection;
        PositionMode = positionMode;
        DeadlineMilliseconds = deadlineMilliseconds;
    }
}
