/*
 * Runs queued file-writing actions one at a time, in enqueue order, on one background thread.
 * TryEnqueue counts each accepted action as pending and resets the drained event. The worker
 * retries a failing action every 250 ms until it succeeds, or until disposal has begun, and sets
 * drained when pending reaches zero. UnderPressure and Error let callers throttle or report while
 * writes lag.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace TickTerminalBench
{
    /// <summary>
    /// File publication is ordered and runs on exactly one named background
    /// thread, concurrent with bookkeeping.
    /// </summary>
    internal sealed class OrderedCacheWriter : IDisposable
    {
        /// <summary>
        /// Queue capacity; TryAdd fails at once when it is full rather than blocking.
        /// </summary>
        private const int Limit = 128;

        internal int Pending => Volatile.Read(ref pending);
        /// <summary>
        /// True at 96 or more pending actions, or while the latest attempt failed.
        /// </summary>
        internal bool UnderPressure => Pending >= Limit - 32 || error != null;
        internal Exception Error => error;

        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>(Limit);
        private readonly ManualResetEventSlim drained = new ManualResetEventSlim(true);
        private readonly Thread worker;
        private int pending;
        private volatile bool stopping;
        private volatile Exception error;

        internal OrderedCacheWriter()
        {
            worker = new Thread(Run) { IsBackground = true, Name = "Lynx cache writer" };
            worker.Start();
        }

        internal bool TryEnqueue(Action write)
        {
            if (stopping) return false;
            // The count and reset come before TryAdd, so the worker can never decrement for this
            // action before it was counted.
            Interlocked.Increment(ref pending);
            drained.Reset();
            if (queue.TryAdd(write)) return true;
            // A rejected action, whether the queue is full or adding has completed, is uncounted,
            // and drained is set again if nothing else is pending.
            if (Interlocked.Decrement(ref pending) == 0) drained.Set();
            return false;
        }

        private void Run()
        {
            foreach (var write in queue.GetConsumingEnumerable())
            {
                while (true)
                {
                    try
                    {
                        write();
                        // Cleared after any success, so Error reflects only the latest attempt.
                        error = null;
                        break;
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                        // During disposal a failing action ends the worker, leaving it and any
                        // later actions unrun and pending above zero, so Drain then times out.
                        if (stopping) return;
                        Thread.Sleep(250);
                    }
                }

                if (Interlocked.Decrement(ref pending) == 0) drained.Set();
            }
        }

        /// <summary>
        /// True if pending reached zero within the timeout.
        /// </summary>
        internal bool Drain(int milliseconds) => drained.Wait(milliseconds);

        public void Dispose()
        {
            stopping = true;
            // CompleteAdding lets the consuming loop finish once the queue is empty; Join waits at
            // most 10 seconds.
            queue.CompleteAdding();
            worker.Join(10000);
        }
    }
}
