/*
 * The rest of TabBatchScope: one tab's batch scope on the BingX account, holding the root that
 * dispatches its commands, the tab and the plan, and noting each step in the command trace.
 */
using System;
using Lynx.Trading;

namespace TickTerminalBench
{
    public sealed partial class TerminalExchangeSessions
    {
        private sealed partial class TabBatchScope
        {
            private readonly TerminalExchangeSessions bingx;
            private readonly ChartTabContext tab;
            private readonly BatchPlan plan;
            private bool dispatching;

            public TabBatchScope(TerminalExchangeSessions root, ChartTabContext tab, BatchPlan plan)
            {
                bingx = root ?? throw new ArgumentNullException(nameof(root));
                this.tab = tab ?? throw new ArgumentNullException(nameof(tab));
                this.plan = plan ?? throw new ArgumentNullException(nameof(plan));
            }

            /// <summary>The tab's fresh account view on the plan's account, or an exception.</summary>
            private TabAccountView RequireTabAccount()
            {
                if (!bingx.TryReadTabAccount(tab, out var view, out var fresh) || !fresh ||
                    !view.Snapshot.Context.Equals(plan.Scope.Context))
                    throw new InvalidOperationException("The tab account is no longer fresh; review it.");
                return view;
            }

            private void Note(string phase, bool final, string commandId, string target) =>
                OrderCommandTrace.Note("batch_step", "batch=" + plan.Id + " phase=" + phase + " final=" + final
                    + " command=" + commandId + " target=" + target + " dispatching=" + dispatching);
        }
    }
}
