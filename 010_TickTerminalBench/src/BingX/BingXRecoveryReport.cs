using System.Collections.Generic;
using Lynx.Trading;

namespace TickTerminalBench.BingX
{
    /// <summary>
    /// What the session found on the original account at one snapshot revision: one line per
    /// position, order, pending operation and saved strategy. Blocked means execution may not be
    /// re-armed at all; ReviewRequired means the user must confirm the restored account first.
    /// </summary>
    public sealed class BingXRecoveryReport
    {
        public BingXRecoveryReport(TradingContext context, long revision, bool blocked, bool reviewRequired, IReadOnlyList<string> items)
        {
            Context = context; Revision = revision; Blocked = blocked; ReviewRequired = reviewRequired; Items = items;
        }
        public TradingContext Context { get; }
        public long Revision { get; }
        public bool Blocked { get; }
        public bool ReviewRequired { get; }
        public IReadOnlyList<string> Items { get; }
        /// <summary>One line for the recovery screen: what blocks, or what waits for review.</summary>
        public string Summary
        {
            get
            {
                return Blocked ? "Recovery blocked: " + (Items.Count > 0 ? Items[0] : "account not read") + ". Trading stays disabled."
                    : ReviewRequired ? Items.Count + " restored item(s) need review at revision " + Revision + ". Trading stays disabled until reviewed."
                    : "Restored account reviewed at revision " + Revision + ".";
            }
        }
    }
}
