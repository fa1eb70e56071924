using System;

namespace TickTerminalBench.BingX
{
    /// <summary>
    /// A client intent id that was already journaled: the order may exist at the venue, so the
    /// command must be reconciled, never sent again.
    /// </summary>
    internal sealed class BingXDuplicateIntentException : InvalidOperationException
    {
        public BingXDuplicateIntentException() : base("This BingX intent was already sent. Reconcile the original order; do not resend.") { }
    }
}
