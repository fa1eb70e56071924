/*
 * Judges market-data freshness against venue time and shares event processing fairly between
 * venues. VenueClock anchors local monotonic time to a venue timestamp taken from one timed round
 * trip. It uses the wall clock only to notice when wall and monotonic time drift apart, and it
 * reports a conservative age, or infinity when the age cannot be judged. VenueEventScheduler keeps
 * separate per-venue queues and drains them round-robin, one event per venue per turn. Enqueue may
 * be called from any thread, while Register, Remove and Drain must run on the thread that built
 * the scheduler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Lynx.Trading
{
    public enum MarketDataUse { Chart, Trading, Prefetch }

    /// <summary>Canonical monotonic venue time. Wall clocks never determine freshness.</summary>
    public interface IMarketClock
    {
        VenueKey Venue { get; }
        bool IsReady { get; }
        long MonotonicMs { get; }
        /// <summary>
        /// Returns seconds; positive infinity means the age cannot be trusted.
        /// </summary>
        float ConservativeAgeSeconds(long exchangeMs, long receivedMono);
    }

    public sealed class VenueClock : IMarketClock
    {
        public VenueKey Venue { get; }
        private readonly Func<long> monotonic;
        private readonly Func<long> wall;
        private readonly object gate = new object();
        /// <summary>
        /// The anchor holds the monotonic and wall milliseconds at the end of the calibrating round
        /// trip and the venue time estimated for that instant. The uncertainty is half the round
        /// trip plus 2 ms.
        /// </summary>
        private long anchorMono, anchorWall;
        private double anchorExchange, uncertainty;
        private bool calibrated;

        public VenueClock(VenueKey venue, Func<long> monotonic = null, Func<long> wall = null)
        {
            if (!venue.IsValid) throw new ArgumentException("Invalid clock venue.");
            Venue = venue;
            // Converts Stopwatch ticks to milliseconds using its frequency.
            this.monotonic = monotonic ?? (() => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency)));
            this.wall = wall ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        public long MonotonicMs { get { return monotonic(); } }
        /// <summary>
        /// Calibration counts for under 60 s of monotonic time. Wall and monotonic elapsed time
        /// must also agree within 250 ms: with 10000 ms monotonic but 10300 ms wall since the
        /// anchor, it is not ready.
        /// </summary>
        private bool Ready(long now, long utc)
        {
            return calibrated && now >= anchorMono && now - anchorMono < 60000
                && Math.Abs((double)(utc - anchorWall) - (now - anchorMono)) < 250;
        }
        public bool IsReady { get { lock (gate) return Ready(monotonic(), wall()); } }
        /// <summary>
        /// Forces not-ready until a later Observe succeeds.
        /// </summary>
        public void Invalidate() { lock (gate) calibrated = false; }
        /// <summary>
        /// Takes a venue timestamp from a request sent at startMono and answered at endMono, with
        /// wallEnd the wall time at the end. It rejects non-positive timestamps, inverted intervals
        /// and round trips over 2 s.
        /// </summary>
        public bool Observe(long exchangeMs, long startMono, long endMono, long wallEnd)
        {
            if (exchangeMs <= 0 || endMono < startMono || endMono - startMono > 2000) return false;
            lock (gate)
            {
                // Rejects samples from the future or older than the current anchor.
                if (endMono > monotonic() || (calibrated && endMono < anchorMono)) return false;
                // A 40 ms round trip gives 20 + 2 = 22 ms uncertainty.
                double candidate = (endMono - startMono) / 2.0 + 2;
                // While the clock is ready and the anchor is under 15 s old, only a sample at
                // least as tight replaces it; after that, any acceptable sample does.
                if (Ready(endMono, wallEnd) && endMono - anchorMono < 15000 && candidate > uncertainty) return false;
                anchorMono = endMono; anchorWall = wallEnd;
                // Assumes the venue stamped the response at the midpoint of the round trip.
                anchorExchange = exchangeMs + (endMono - startMono) / 2.0;
                uncertainty = candidate; calibrated = true; return true;
            }
        }
        public float ConservativeAgeSeconds(long exchangeMs, long receivedMono)
        {
            lock (gate)
            {
                long now = monotonic();
                if (!Ready(now, wall()) || receivedMono > now || exchangeMs <= 0) return float.PositiveInfinity;
                // Estimates current venue time by adding the monotonic time elapsed since the
                // anchor.
                double remote = anchorExchange + now - anchorMono;
                // A timestamp beyond the estimate plus its uncertainty cannot be placed, so its
                // age counts as unknown.
                if (exchangeMs > remote + uncertainty) return float.PositiveInfinity;
                // Takes the larger of the local wait and the venue lag plus uncertainty. With an
                // anchor of 1000000 at mono 500, now 1500, exchangeMs 1000800, uncertainty 22 and
                // received 1400, this gives max(100, 222) = 0.222 s.
                return (float)(Math.Max(now - receivedMono, Math.Max(0, remote - exchangeMs) + uncertainty) / 1000.0);
            }
        }
    }

    public enum MarketEventPriority { Background, ActiveChart }
    /// <summary>
    /// StaleSession means the lease no longer matches a registered stream.
    /// </summary>
    public enum MarketEnqueueResult { Accepted, StaleSession, CapacityExceeded }

    /// <summary>Per-venue FIFO with no global FIFO: one hot venue cannot delay another venue.</summary>
    public sealed class VenueEventScheduler<T>
    {
        /// <summary>
        /// Holds one venue's queues. ActiveStreak counts consecutive active-chart dequeues, capped
        /// at 3.
        /// </summary>
        internal sealed class Stream
        {
            internal readonly VenueKey Venue;
            internal readonly Queue<T> Active = new Queue<T>();
            internal readonly Queue<T> Background = new Queue<T>();
            internal int ActiveStreak;
            internal Stream(VenueKey venue) { Venue = venue; }
            internal int Count { get { return Active.Count + Background.Count; } }
        }
        private readonly object gate = new object();
        private readonly Dictionary<VenueKey, Stream> streams = new Dictionary<VenueKey, Stream>();
        private readonly List<Stream> rotation = new List<Stream>();
        private readonly int capacityPerVenue, maximumVenues, ownerThread;
        /// <summary>
        /// Index in rotation of the next stream Drain examines.
        /// </summary>
        private int cursor;
        /// <summary>
        /// Binds callers to one registration: after Remove and a new Register for the same venue,
        /// old leases fail the reference check and become stale.
        /// </summary>
        public readonly struct Lease
        {
            internal readonly Stream Stream;
            internal Lease(Stream stream) { Stream = stream; }
            public VenueKey Venue { get { return Stream == null ? default(VenueKey) : Stream.Venue; } }
        }
        public readonly struct DrainResult
        {
            public readonly int Applied, Failed;
            public readonly IReadOnlyList<VenueKey> NeedsResync;
            public DrainResult(int applied, int failed, IReadOnlyList<VenueKey> needsResync)
            { Applied = applied; Failed = failed; NeedsResync = needsResync; }
        }

        public VenueEventScheduler(int capacityPerVenue = 2048, int maximumVenues = 64)
        {
            if (capacityPerVenue <= 0 || maximumVenues <= 0) throw new ArgumentOutOfRangeException();
            this.capacityPerVenue = capacityPerVenue; this.maximumVenues = maximumVenues;
            ownerThread = Thread.CurrentThread.ManagedThreadId;
        }
        private void RequireOwner()
        {
            if (Thread.CurrentThread.ManagedThreadId != ownerThread)
                throw new InvalidOperationException("Only enqueue is permitted off the scheduler's owner thread.");
        }
        public Lease Register(VenueKey venue)
        {
            RequireOwner();
            if (!venue.IsValid) throw new ArgumentException("Invalid venue.", "venue");
            lock (gate)
            {
                if (streams.ContainsKey(venue)) throw new InvalidOperationException("Venue stream already registered.");
                if (streams.Count == maximumVenues) throw new InvalidOperationException("Maximum venue streams reached.");
                Stream stream = new Stream(venue);
                streams.Add(venue, stream); rotation.Add(stream);
                return new Lease(stream);
            }
        }
        private bool IsCurrent(Lease lease)
        {
            return lease.Stream != null && streams.TryGetValue(lease.Venue, out Stream current)
                && ReferenceEquals(current, lease.Stream);
        }
        /// <summary>
        /// Returns how many queued events were discarded, and shifts the cursor so rotation resumes
        /// at the stream that followed.
        /// </summary>
        public int Remove(Lease lease)
        {
            RequireOwner();
            lock (gate)
            {
                if (!IsCurrent(lease)) return 0;
                int removed = lease.Stream.Count, index = rotation.IndexOf(lease.Stream);
                streams.Remove(lease.Venue); rotation.RemoveAt(index);
                lease.Stream.Active.Clear(); lease.Stream.Background.Clear();
                // In rotation [A, B, C] with the cursor on C (2), removing A (index 0) moves the
                // cursor to 1, still on C.
                if (index < cursor) cursor--;
                if (cursor >= rotation.Count) cursor = 0;
                return removed;
            }
        }
        public MarketEnqueueResult Enqueue(Lease lease, T item,
            MarketEventPriority priority = MarketEventPriority.Background)
        {
            if (priority != MarketEventPriority.Background && priority != MarketEventPriority.ActiveChart)
                throw new ArgumentOutOfRangeException("priority");
            lock (gate)
            {
                if (!IsCurrent(lease)) return MarketEnqueueResult.StaleSession;
                // Capacity counts both queues together; a full venue rejects new items and keeps
                // the queued ones.
                if (lease.Stream.Count >= capacityPerVenue) return MarketEnqueueResult.CapacityExceeded;
                (priority == MarketEventPriority.ActiveChart ? lease.Stream.Active
                    : lease.Stream.Background).Enqueue(item);
                return MarketEnqueueResult.Accepted;
            }
        }
        public int Pending(Lease lease) { lock (gate) return IsCurrent(lease) ? lease.Stream.Count : 0; }
        /// <summary>
        /// Stops at maximumEvents, when the budget runs out, or when every queue is empty. The
        /// budget is checked only between events, so a slow apply can overrun it.
        /// </summary>
        public DrainResult Drain(int maximumEvents, TimeSpan budget, Action<VenueKey, T> apply)
        {
            RequireOwner();
            if (maximumEvents <= 0 || budget <= TimeSpan.Zero) throw new ArgumentOutOfRangeException();
            if (apply == null) throw new ArgumentNullException("apply");
            Stopwatch watch = Stopwatch.StartNew();
            int applied = 0, failed = 0; var resync = new List<VenueKey>();
            while (applied + failed < maximumEvents && watch.Elapsed < budget)
            {
                Stream stream = null; T item = default(T);
                lock (gate)
                {
                    // Makes at most one pass over the rotation, taking one event from the first
                    // non-empty stream, so no venue gets two events before the others have had a
                    // turn.
                    for (int attempts = 0; attempts < rotation.Count; attempts++)
                    {
                        Stream candidate = rotation[cursor];
                        cursor = (cursor + 1) % rotation.Count;
                        if (candidate.Count == 0) continue;
                        stream = candidate;
                        // When both queues hold items, three active events go first, then one
                        // background event resets the streak; with no background items, active
                        // events continue.
                        if (stream.Active.Count > 0 && (stream.ActiveStreak < 3 || stream.Background.Count == 0))
                        { item = stream.Active.Dequeue(); stream.ActiveStreak = Math.Min(3, stream.ActiveStreak + 1); }
                        else { item = stream.Background.Dequeue(); stream.ActiveStreak = 0; }
                        break;
                    }
                }
                if (stream == null) break;
                // apply runs outside the lock, so Enqueue from other threads is not blocked by the
                // callback. A failure is counted, its venue is listed once for resync, and
                // draining goes on.
                try { apply(stream.Venue, item); applied++; }
                catch (Exception)
                {
                    failed++;
                    if (!resync.Contains(stream.Venue)) resync.Add(stream.Venue);
                }
            }
            return new DrainResult(applied, failed, resync.AsReadOnly());
        }
    }
}
