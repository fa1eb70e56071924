/*
 * Binds real-account reads to one captured account generation. NativeAccountReadLease holds a
 * TradingContext and a generation, asks its current callback whether that generation still holds,
 * and calls release once when disposed. NativeAccountReadOwner pairs a lease with a
 * NativeWarmService for the same context and generation. It lets an execution adapter attach only
 * after the warm service's passive account reads have been stopped and drained without fault. The
 * adapter must report the same context and generation, and is then reused.
 */
using System;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;

namespace TickTerminalBench
{
    /// <summary>
    /// One proven generational read capability per real account. No global or
    /// mutable connection singletons are transferred into this type.
    /// </summary>
    internal sealed class NativeAccountReadLease : IDisposable
    {
        /// <summary>
        /// Guards disposed and revoked, so IsCurrent and Dispose never act on a half-updated state.
        /// </summary>
        private readonly object gate = new object();
        private readonly Func<bool> current;
        private readonly Action release;
        private bool disposed;
        private bool revoked;
        public TradingContext Context { get; }
        public long Generation { get; }

        public NativeAccountReadLease(TradingContext context, long generation, Func<bool> current,
            Action release)
        {
            // Rejects an invalid context, any mode other than Real, and a generation of zero or
            // less.
            if (!context.IsValid || context.Mode != TradingMode.Real || generation <= 0)
                throw new ArgumentException("Captured real read lease required.");
            Context = context;
            Generation = generation;
            this.current = current ?? throw new ArgumentNullException(nameof(current));
            this.release = release ?? throw new ArgumentNullException(nameof(release));
        }

        /// <summary>
        /// Revocation is sticky: once current returns false, the lease stays not current even if
        /// the callback later returns true. Disposal also makes it false. The callback runs under
        /// the lock.
        /// </summary>
        public bool IsCurrent
        {
            get
            {
                lock (gate)
                {
                    if (disposed || revoked) return false;
                    if (current()) return true;
                    revoked = true;
                    return false;
                }
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
            }
            // release runs outside the lock and at most once, because disposed is set under the
            // lock first.
            release();
        }
    }

    internal sealed class NativeAccountReadOwner
    {
        private readonly object gate = new object();
        private readonly Func<IExecutionObserver, NativeAdapterBase> attach;
        /// <summary>
        /// Holds the task from the first stop request; every later caller shares it.
        /// </summary>
        private System.Threading.Tasks.Task passiveDrain;
        private NativeAdapterBase adapter;
        public NativeAccountReadLease Lease { get; }
        public NativeWarmService Warm { get; }

        public NativeAccountReadOwner(NativeAccountReadLease lease, NativeWarmService warm,
            Func<IExecutionObserver, NativeAdapterBase> attach)
        {
            Lease = lease ?? throw new ArgumentNullException(nameof(lease));
            Warm = warm ?? throw new ArgumentNullException(nameof(warm));
            if (!warm.Context.Equals(lease.Context) || warm.Generation != lease.Generation)
                throw new ArgumentException("Foreign account read owner.");
            this.attach = attach ?? throw new ArgumentNullException(nameof(attach));
        }

        /// <summary>
        /// The first call starts the drain and later calls return the same task, so
        /// StopAndDrainAccountReadsAsync runs at most once per owner.
        /// </summary>
        public System.Threading.Tasks.Task StopPassiveReadsForPromotionAsync()
        {
            lock (gate)
                return passiveDrain ?? (passiveDrain = Warm.StopAndDrainAccountReadsAsync());
        }

        public NativeAdapterBase AttachExecutionAdapter(IExecutionObserver observer)
        {
            lock (gate)
            {
                // Requires a prior StopPassiveReadsForPromotionAsync whose task completed
                // successfully. A lease that is no longer current blocks the call even when an
                // adapter is already attached.
                if (!Lease.IsCurrent || passiveDrain == null || !passiveDrain.IsCompleted ||
                    passiveDrain.IsFaulted || passiveDrain.IsCanceled)
                    throw new InvalidOperationException("Captured passive reads must drain before execution attachment.");
                if (adapter != null) return adapter;
                var attached = attach(observer);
                // A mismatched adapter is not stored, so the next call invokes attach again.
                if (attached == null || !attached.Context.Equals(Lease.Context) ||
                    attached.Generation != Lease.Generation)
                    throw new InvalidOperationException("Adapter must retain the captured account generation.");
                adapter = attached;
                return adapter;
            }
        }
    }
}
