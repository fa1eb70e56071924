/*
 * Switches chart tabs to a paper trading context and back to the context they had before. For each
 * tab id it records the prior context and the paper context it applied. RestoreReal undoes the
 * switch only if the tab still holds that paper context, and drops its records in every case.
 */
using System;
using System.Collections.Generic;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using UnityEngine;

namespace TickTerminalBench
{
    internal sealed class TerminalExecutionModeBindings
    {
        /// <summary>
        /// Context a tab had before BindPaper; a null value means the tab had none.
        /// </summary>
        private readonly Dictionary<long, TradingContext?> original =
            new Dictionary<long, TradingContext?>();
        /// <summary>
        /// Paper context this class bound to each tab, used to check that the tab has not been
        /// rebound since.
        /// </summary>
        private readonly Dictionary<long, TradingContext> applied =
            new Dictionary<long, TradingContext>();

        public bool BindPaper(ChartTabContext tab, TradingContext paper)
        {
            // Refuses a missing tab, a context that is not in paper mode, or one that does not
            // accept the tab's instrument.
            if (tab == null || paper.Mode != TradingMode.Emulation || !paper.Accepts(tab.Instrument))
                return false;
            if (tab.Trading.HasValue)
            {
                // A tab already in paper mode is left unchanged. This returns true only if it is
                // the same paper context this class bound and the tab still holds it, so a paper
                // binding made elsewhere is never recorded or replaced.
                if (tab.Trading.Value.Mode == TradingMode.Emulation)
                    return applied.TryGetValue(tab.Id, out TradingContext previous)
                        && previous.Equals(paper) && tab.Trading.Value.Equals(previous);
                original[tab.Id] = tab.Trading;
            }
            else
            {
                original[tab.Id] = default;
            }
            applied[tab.Id] = paper;
            // The selected position side is saved and put back after rebinding.
            PositionSide? side = tab.SelectedPositionSide;
            tab.BindTrading(paper);
            tab.SelectPositionSide(side);
            return true;
        }

        public void RestoreReal(ChartTabContext tab)
        {
            if (tab == null || !original.TryGetValue(tab.Id, out TradingContext? prior)) return;
            // If the tab has been rebound or cleared since BindPaper, the records are dropped and
            // the tab is left as it is.
            if (!tab.Trading.HasValue || !applied.TryGetValue(tab.Id, out TradingContext owned)
                || !tab.Trading.Value.Equals(owned))
            {
                original.Remove(tab.Id);
                applied.Remove(tab.Id);
                return;
            }
            PositionSide? side = tab.SelectedPositionSide;
            // A tab that had no context before is cleared rather than bound.
            if (prior.HasValue) tab.BindTrading(prior.Value); else tab.ClearTrading();
            tab.SelectPositionSide(side);
            original.Remove(tab.Id);
            applied.Remove(tab.Id);
        }
    }
}
