/*
 * Moves disk writes for diagnostic lines off the caller's thread. TelemetryAsyncWriter.TryEnqueue
 * normalizes the path, starts the worker thread if needed and pushes the line into one shared
 * bounded TelemetryWriteQueue. It signals the worker only when the queue goes from empty to
 * non-empty. The worker drains up to 2048 entries at a time, groups them by file, appends each
 * group with a single open of that file, and updates per-file counters kept under a separate lock.
 * Flush and Shutdown watch both the queue depth and an in-flight flag, so a batch that has left
 * the queue but is not yet on disk still counts as pending.
 */
namespace TickTerminalBench
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using UnityEngine;

    /// <summary>
    /// Bounded append-only telemetry queue owned by one writer thread.
    /// The hot path copies a preformatted line and enqueues it; it does not format,
    /// lock on file-system state, or flush the UI thread for diagnostics.
    /// </summary>
    public readonly struct TelemetryWriteEntry
    {
        /// <summary>
        /// Pairs a target path with one complete line. The writer groups entries by Path, so
        /// different spellings of one file only merge after TryNormalizePath.
        /// </summary>
        public TelemetryWriteEntry(string path, string line)
        {
            Path = path;
            Line = line;
        }

        public string Path { get; }

        public string Line { get; }
    }

    /// <summary>
    /// FIFO of pending entries guarded by one lock: producers add with TryEnqueue and the single
    /// consumer removes batches with DrainTo.
    /// </summary>
    public sealed class TelemetryWriteQueue
    {
        private readonly Queue<TelemetryWriteEntry> entries;
        /// <summary>
        /// Hard limit on queued entries. Once it is reached, new lines are rejected and counted in
        /// droppedCount instead of blocking the caller.
        /// </summary>
        private readonly int capacity;
        private readonly object sync = new object();
        private long droppedCount;
        private int maxObservedDepth;

        public TelemetryWriteQueue(int capacity)
        {
            if (capacity <= 0)
                throw new ArgumentOutOfRangeException(nameof(capacity));

            this.capacity = capacity;
            // The initial allocation is capped at 4096 slots so a capacity such as 65536 is not
            // preallocated; the Queue grows on demand up to capacity.
            entries = new Queue<TelemetryWriteEntry>(Math.Min(capacity, 4096));
        }

        public int PendingCount { get { lock (sync) return entries.Count; } }

        public long DroppedCount { get { lock (sync) return droppedCount; } }

        public int MaxObservedDepth { get { lock (sync) return maxObservedDepth; } }

        public bool TryEnqueue(string path, string line)
        {
            return TryEnqueue(path, line, out _);
        }

        /// <summary>
        /// signalRequired is true only when this entry made the queue non-empty, because the
        /// consumer keeps draining while anything is pending and needs waking only at that edge.
        /// Blank paths and null lines return false without counting as drops.
        /// </summary>
        public bool TryEnqueue(string path, string line, out bool signalRequired)
        {
            signalRequired = false;
            if (string.IsNullOrWhiteSpace(path) || line == null)
                return false;

            lock (sync)
            {
                // A full queue rejects the newest line and keeps the older ones. For example, with
                // capacity 2 and two pending entries, a third call returns false and droppedCount
                // becomes 1.
                if (entries.Count >= capacity)
                {
                    droppedCount++;
                    return false;
                }

                signalRequired = entries.Count == 0;
                entries.Enqueue(new TelemetryWriteEntry(path, line));
                if (entries.Count > maxObservedDepth)
                    maxObservedDepth = entries.Count;
                return true;
            }
        }

        /// <summary>
        /// Appends up to maxCount entries to destination in FIFO order without clearing it, and
        /// returns how many were moved. An empty queue or a non-positive maxCount yields 0.
        /// </summary>
        public int DrainTo(List<TelemetryWriteEntry> destination, int maxCount)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));
            if (maxCount <= 0)
                return 0;

            lock (sync)
            {
                int count = Math.Min(maxCount, entries.Count);
                for (int i = 0; i < count; i++)
                    destination.Add(entries.Dequeue());
                return count;
            }
        }
    }

    /// <summary>
    /// Single in-process writer for hot-path diagnostics. Many stores may enqueue;
    /// the dedicated worker remains the only writer.
    /// </summary>
    public static class TelemetryAsyncWriter
    {
        /// <summary>
        /// Also used as the FileStream and StreamWriter buffer size in WriteBatch.
        /// </summary>
        private const int QueueCapacity = 65536;
        private const int MaxBatchSize = 2048;
        /// <summary>
        /// Bounds both the final Flush wait and the Join wait in Shutdown, so shutdown can take up
        /// to about twice this long.
        /// </summary>
        private const int ShutdownFlushMs = 3000;
        private static readonly object lifecycleSync = new object();
        private static readonly object fileStateSync = new object();
        private static readonly TelemetryWriteQueue queue = new TelemetryWriteQueue(QueueCapacity);
        private static readonly Dictionary<string, FileWriterState> fileStates =
            new Dictionary<string, FileWriterState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Auto-reset, so several Set calls made while the worker is busy collapse into a single
        /// wake-up.
        /// </summary>
        private static readonly AutoResetEvent wakeSignal = new AutoResetEvent(false);
        private static Thread worker;
        private static volatile bool stopping;
        /// <summary>
        /// Holds 1 while the worker owns a drained batch and 0 otherwise; Flush reads it with
        /// CompareExchange as an atomic load.
        /// </summary>
        private static int inFlight;
        private static long writtenCount;
        private static long batchCount;
        private static long errorCount;
        private static long lastBatchMicroseconds;

        /// <summary>
        /// Both hooks call Shutdown, which returns at once when no worker exists, so calls after
        /// the first have no effect.
        /// </summary>
        static TelemetryAsyncWriter()
        {
            AppDomain.CurrentDomain.DomainUnload += (_, __) => Shutdown();
            AppDomain.CurrentDomain.ProcessExit += (_, __) => Shutdown();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InstallUnityShutdownHook()
        {
            // Removing before adding keeps exactly one subscription if this runs more than once in
            // the same domain.
            Application.quitting -= Shutdown;
            Application.quitting += Shutdown;
        }

        /// <summary>
        /// Returns false for blank or unresolvable paths and when the queue is full. On success,
        /// the per-file Enqueued counter is raised before the worker is woken.
        /// </summary>
        public static bool TryEnqueue(string path, string line)
        {
            if (!TryNormalizePath(path, out string normalizedPath))
                return false;

            EnsureWorker();
            bool enqueued = queue.TryEnqueue(normalizedPath, line, out bool signalRequired);
            if (enqueued)
                RecordEnqueued(normalizedPath);
            if (enqueued && signalRequired)
                wakeSignal.Set();
            return enqueued;
        }

        /// <summary>
        /// For a path not yet enqueued in this process, reports the file's current length and write
        /// time with zero counters, and creates no state entry. An unusable path gives length -1
        /// and DateTime.MinValue.
        /// </summary>
        public static TelemetryFileWriterSnapshot SnapshotFile(string path)
        {
            if (!TryNormalizePath(path, out string normalizedPath))
                return new TelemetryFileWriterSnapshot(0, 0, 0, -1, DateTime.MinValue);

            lock (fileStateSync)
            {
                if (!fileStates.TryGetValue(normalizedPath, out FileWriterState state))
                    return ReadExistingFileSnapshot(normalizedPath);

                return new TelemetryFileWriterSnapshot(
                    state.Enqueued,
                    state.Written,
                    state.Errors,
                    state.FileLength,
                    state.LastWriteUtc);
            }
        }

        public static TelemetryWriterSnapshot Snapshot()
        {
            return new TelemetryWriterSnapshot(
                queue.PendingCount,
                queue.MaxObservedDepth,
                queue.DroppedCount,
                Interlocked.Read(ref writtenCount),
                Interlocked.Read(ref batchCount),
                Interlocked.Read(ref errorCount),
                Interlocked.Read(ref lastBatchMicroseconds) / 1000.0);
        }

        /// <summary>
        /// Polls every millisecond until the queue is empty and no batch is in flight, and returns
        /// false if the deadline passes first. The timeout is converted to Stopwatch ticks: 3000 ms
        /// at a frequency of 10,000,000 gives 30,000,000 ticks. A negative timeout becomes 0, so
        /// the call then succeeds only if everything is already written.
        /// </summary>
        public static bool Flush(int timeoutMs)
        {
            EnsureWorker();
            long deadline = Stopwatch.GetTimestamp() +
                (long)(Math.Max(0, timeoutMs) * (double)Stopwatch.Frequency / 1000.0);
            // Wakes the worker immediately instead of waiting out its 100 ms poll.
            wakeSignal.Set();
            while (queue.PendingCount > 0 || Interlocked.CompareExchange(ref inFlight, 0, 0) != 0)
            {
                if (Stopwatch.GetTimestamp() >= deadline)
                    return false;
                Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>
        /// The unlocked test keeps the common path lock-free, and the second test under
        /// lifecycleSync stops two callers from starting two workers. Resetting stopping lets a
        /// writer that was shut down start again.
        /// </summary>
        private static void EnsureWorker()
        {
            if (worker != null && worker.IsAlive)
                return;

            lock (lifecycleSync)
            {
                if (worker != null && worker.IsAlive)
                    return;

                stopping = false;
                worker = new Thread(WriterLoop)
                {
                    IsBackground = true,
                    Name = "Lynx.TelemetryWriter"
                };
                worker.Start();
            }
        }

        private static void WriterLoop()
        {
            var batch = new List<TelemetryWriteEntry>(MaxBatchSize);
            // Keeps looping after stopping is set until the queue is empty, so lines enqueued
            // before shutdown are still written.
            while (!stopping || queue.PendingCount > 0)
            {
                // The 100 ms timeout means a skipped signal delays writing by at most that long.
                wakeSignal.WaitOne(100);

                while (queue.PendingCount > 0)
                {
                    batch.Clear();
                    // Set before DrainTo removes anything, so every unwritten line is always
                    // covered by PendingCount or by inFlight, and Flush cannot see both at zero
                    // too early.
                    Interlocked.Exchange(ref inFlight, 1);
                    try
                    {
                        if (queue.DrainTo(batch, MaxBatchSize) > 0)
                            WriteBatch(batch);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref inFlight, 0);
                    }

                }
            }
        }

        /// <summary>
        /// Groups the batch by path while keeping each file's line order, then opens each file once
        /// in append mode. A failure on one file is charged to that file's lines and does not stop
        /// the other files.
        /// </summary>
        private static void WriteBatch(List<TelemetryWriteEntry> batch)
        {
            long started = Stopwatch.GetTimestamp();
            var byPath = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < batch.Count; i++)
            {
                TelemetryWriteEntry entry = batch[i];
                if (!byPath.TryGetValue(entry.Path, out List<string> lines))
                {
                    lines = new List<string>();
                    byPath.Add(entry.Path, lines);
                }
                lines.Add(entry.Line);
            }

            foreach (KeyValuePair<string, List<string>> pair in byPath)
            {
                try
                {
                    string directory = Path.GetDirectoryName(pair.Key);
                    if (!string.IsNullOrEmpty(directory))
                        Directory.CreateDirectory(directory);

                    // FileShare.ReadWrite lets other handles, such as
                    // TelemetrySchemaFile.AppendLineShared, read or append to the file while it is
                    // open here.
                    using (var stream = new FileStream(pair.Key, FileMode.Append,
                        FileAccess.Write, FileShare.ReadWrite, QueueCapacity))
                    using (var writer = new StreamWriter(stream, System.Text.Encoding.UTF8, QueueCapacity))
                    {
                        for (int i = 0; i < pair.Value.Count; i++)
                            writer.WriteLine(pair.Value[i]);
                    }

                    // Counted only after the using blocks dispose, so a failure during the final
                    // flush lands in the catch instead.
                    Interlocked.Add(ref writtenCount, pair.Value.Count);
                    RecordWriteSuccess(pair.Key, pair.Value.Count);
                }
                catch
                {
                    // Telemetry failure must never influence live trading or chart rendering.
                    Interlocked.Increment(ref errorCount);
                    // Errors rises by the number of lines lost, while errorCount rises once per
                    // failed file.
                    RecordWriteFailure(pair.Key, pair.Value.Count);
                }
            }

            Interlocked.Increment(ref batchCount);
            // Converts ticks to microseconds: 25,000 ticks at 10,000,000 per second is stored as
            // 2500, and Snapshot reports it as 2.5 ms.
            double elapsedUs = (Stopwatch.GetTimestamp() - started) * 1000000.0 / Stopwatch.Frequency;
            Interlocked.Exchange(ref lastBatchMicroseconds, (long)elapsedUs);
        }

        private static void RecordEnqueued(string normalizedPath)
        {
            lock (fileStateSync)
                GetOrCreateFileState(normalizedPath).Enqueued++;
        }

        private static void RecordWriteSuccess(string normalizedPath, int count)
        {
            var info = new FileInfo(normalizedPath);
            lock (fileStateSync)
            {
                FileWriterState state = GetOrCreateFileState(normalizedPath);
                state.Written += count;
                state.FileLength = info.Exists ? info.Length : -1L;
                state.LastWriteUtc = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
            }
        }

        private static void RecordWriteFailure(string normalizedPath, int count)
        {
            lock (fileStateSync)
                GetOrCreateFileState(normalizedPath).Errors += count;
        }

        /// <summary>
        /// Callers hold fileStateSync. A new entry starts from the file's current length and time,
        /// so a file that existed before this process shows its real size.
        /// </summary>
        private static FileWriterState GetOrCreateFileState(string normalizedPath)
        {
            if (!fileStates.TryGetValue(normalizedPath, out FileWriterState state))
            {
                TelemetryFileWriterSnapshot existing = ReadExistingFileSnapshot(normalizedPath);
                state = new FileWriterState
                {
                    FileLength = existing.FileLength,
                    LastWriteUtc = existing.LastWriteUtc
                };
                fileStates.Add(normalizedPath, state);
            }
            return state;
        }

        private static TelemetryFileWriterSnapshot ReadExistingFileSnapshot(string normalizedPath)
        {
            if (string.IsNullOrEmpty(normalizedPath))
                return new TelemetryFileWriterSnapshot(0, 0, 0, -1, DateTime.MinValue);

            var info = new FileInfo(normalizedPath);
            return new TelemetryFileWriterSnapshot(
                0,
                0,
                0,
                info.Exists ? info.Length : -1L,
                info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue);
        }

        /// <summary>
        /// GetFullPath maps relative and absolute spellings to one key; with the case-insensitive
        /// dictionaries, they share state and batches. Paths it rejects yield false.
        /// </summary>
        private static bool TryNormalizePath(string path, out string normalizedPath)
        {
            normalizedPath = string.Empty;
            if (string.IsNullOrWhiteSpace(path))
                return false;
            try
            {
                normalizedPath = Path.GetFullPath(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Holds lifecycleSync throughout so EnsureWorker cannot start a new worker mid-shutdown.
        /// Flush runs before stopping is set, so the worker drains in its normal loop.
        /// </summary>
        private static void Shutdown()
        {
            lock (lifecycleSync)
            {
                if (worker == null)
                    return;
                Flush(ShutdownFlushMs);
                stopping = true;
                wakeSignal.Set();
                // Skips Join when Shutdown runs on the worker itself, since a thread cannot wait
                // for its own exit.
                if (!ReferenceEquals(Thread.CurrentThread, worker))
                    worker.Join(ShutdownFlushMs);
                worker = null;
            }
        }

        /// <summary>
        /// Per-file counters, changed only under fileStateSync. A FileLength of -1 means the file
        /// did not exist when last checked.
        /// </summary>
        private sealed class FileWriterState
        {
            public long Enqueued;
            public long Written;
            public long Errors;
            public long FileLength = -1;
            public DateTime LastWriteUtc = DateTime.MinValue;
        }
    }
}
