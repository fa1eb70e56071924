/*
 * Holds at most one pending request until it becomes ready, turns invalid, expires or is
 * cancelled, reporting each drop through a notice callback.
 */
using System;

namespace TickTerminalBench
{
    /// <summary>Single-slot contract input/result holder.</summary>
    internal sealed class PendingContractInput<T>
        where T:class
    {
        internal T Value { get; private set; }
        internal long Deadline { get; private set; }
        /// <summary>Retain an unsubmitted request only while its originating context is unchanged.</summary>
        internal static bool CanRetainUnsent(bool prepared,bool readinessUnavailable,bool originalCurrent,long now,long originalDeadline)
        { return !prepared && readinessUnavailable && originalCurrent && now<originalDeadline; }
        /// <summary>
        /// An occupied slot is checked first, so offering null while a value is pending returns
        /// false instead of throwing.
        /// </summary>
        internal bool Offer(T value,long deadline) { if (Value!=null) return false; if (value==null) throw new ArgumentNullException("value"); Value=value; Deadline=deadline; return true; }
        internal bool Cancel(Func<T,bool> matches,Action<string> notice,string reason)
        { if (Value==null || !matches(Value)) return false; Value=null; notice(reason); return true; }
        internal void Tick(long now,Func<T,string> invalid,Func<T,bool> ready,Action<T> dispatch,Action<string> notice)
        {
            if (Value==null) return;
            // Expiry is checked before the invalid callback, so an expired value is always dropped
            // with the expiry notice.
            string stale = now>=Deadline ? "Entry expired before account data became ready. No order was sent." : invalid(Value);
            if (stale!=null) { Value=null; notice(stale); return; }
            if (!ready(Value)) return; // Remains unsent under its original identity, generation, and deadline.
            // The slot is emptied before dispatch, so dispatch may offer a new value and a
            // throwing dispatch does not leave the old one pending.
            T result=Value; Value=null; dispatch(result);
        }
    }
}
