/*
 * Picks the symbol an empty chart slot previews. A non-blank locked symbol wins for its own slot,
 * then a non-blank dynamic symbol, otherwise an empty string; any chosen symbol is trimmed and
 * upper-cased.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Networking;
using Lynx.Trading;

namespace TickTerminalBench
{
    public static class EmptySlotPreviewPolicy
    {
        public static string ResolvePreviewSymbol(
            int slotIndex,
            string dynamicPreviewSymbol,
            int lockedSlotIndex,
            string lockedSymbol)
        {
            if (slotIndex == lockedSlotIndex && !string.IsNullOrWhiteSpace(lockedSymbol))
                return lockedSymbol.Trim().ToUpperInvariant();

            if (!string.IsNullOrWhiteSpace(dynamicPreviewSymbol))
                return dynamicPreviewSymbol.Trim().ToUpperInvariant();

            return string.Empty;
        }
    }
}
