/*
 * Tracks one session per connection and a generation number that changes when that connection
 * restarts. A lease is current only while its session object is still registered and the
 * generation it captured is unchanged. Restart or removal therefore invalidates every earlier
 * lease. LegacyConnectionObserver turns a producer's stream of connection ids and generation
 * numbers into register, restart and observe calls on the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lynx.Trading
{
    /// <summary>
    /// Immutable observations from the current natural account instances.
    /// REST credentials and the private socket describe authority; Real mode is a separate switch.
    /// </summary>
    public readonly struct ConnectionObservation
    {
        public bool RestAuthenticated { get; }
        public bool PrivateSocketOpen { get; }
        public bool RealModeSelected { get; }
        public ConnectionObservation(bool restAuthenticated, bool privateSocketOpen, bool realModeSelected)
        {
            RestAuthenticated = restAuthenticated;
            PrivateSocketOpen = privateSocketOpen;
            RealModeSelected = realModeSelected;
        }
    }

    /// <summary>
    /// Owner-local connection session. Generation spans automatic authentication, Real, and private socket state.
    /// </summary>
    public sealed class ExchangeSession
    {
        public ConnectionId Connection { get; }
        /// <summary>
        /// Starts at 1 and is raised only by TryRestart.
        /// </summary>
        public long Generation { get; internal set; }
        public ConnectionObservation Observation { get; internal set; }
        internal ExchangeSession(ConnectionId connection) { Connection = connection; Generation = 1; }
    }

    /// <summary>
    /// A successfully registered observation only.
    /// Denied registrations return an invalid lease and retain any same-connection generation.
    /// </summary>
    public readonly struct SessionLease
    {
        internal ExchangeSession Session { get; }
        public ConnectionId Connection => Session == null ? default(ConnectionId) : Session.Connection;
        public long Generation { get; }
        /// <summary>
        /// A default lease has no session and is never valid.
        /// </summary>
        public bool IsValid => Session != null && Generation > 0;
        /// <summary>
        /// Captures the generation at creation, so later restarts make this lease stale.
        /// </summary>
        internal SessionLease(ExchangeSession session) { Session = session; Generation = session.Generation; }
    }

    /// <summary>
    /// Monotonic per-connection identity. Starting trade after startup refresh advances Generation but keeps Connection.
    /// </summary>
    public sealed class ExchangeSessionRegistry
    {
        readonly Dictionary<ConnectionId, ExchangeSession> sessions = new Dictionary<ConnectionId, ExchangeSession>();
        public int Count => sessions.Count;
        public bool TryRegister(ConnectionId connection, out SessionLease lease)
        {
            lease = default(SessionLease);
            // A connection registered by another holder is denied, and the caller gets an invalid
            // lease.
            if (!connection.IsValid || sessions.ContainsKey(connection)) return false;
            var session = new ExchangeSession(connection);
            sessions.Add(connection, session);
            lease = new SessionLease(session);
            return true;
        }
        public bool TryGet(ConnectionId connection, out ExchangeSession session) => sessions.TryGetValue(connection, out session);
        public bool IsCurrent(SessionLease lease)
        {
            ExchangeSession current;
            // Reference equality stops a lease for a removed and re-registered connection from
            // matching its new session.
            return lease.IsValid && sessions.TryGetValue(lease.Connection, out current) && ReferenceEquals(current, lease.Session) && current.Generation == lease.Generation;
        }
        public bool TryObserve(SessionLease lease, ConnectionObservation observation)
        {
            if (!IsCurrent(lease)) return false;
            lease.Session.Observation = observation;
            return true;
        }
        public bool TryRestart(SessionLease lease, out SessionLease next)
        {
            next = default(SessionLease);
            if (!IsCurrent(lease)) return false;
            // checked throws on long overflow instead of wrapping back to an older generation. The
            // observation is reset, so nothing seen before the restart carries over.
            lease.Session.Generation = checked(lease.Session.Generation + 1);
            lease.Session.Observation = default(ConnectionObservation);
            next = new SessionLease(lease.Session);
            return true;
        }
        public bool TryRemove(SessionLease lease)
        {
            if (!IsCurrent(lease)) return false;
            lease.Session.Observation = default(ConnectionObservation);
            // The observation is cleared first, so anyone still holding the session object sees
            // the default state.
            return sessions.Remove(lease.Connection);
        }
    }

    /// <summary>
    /// Single-thread adapter for the framework loop.
    /// It mutates only its appointed registry/lease and retains the lease when that edge is denied.
    /// </summary>
    public sealed class LegacyConnectionObserver : IDisposable
    {
        readonly ExchangeSessionRegistry registry;
        SessionLease lease;
        long producerGeneration;
        bool hasProducerGeneration, disposed;
        public SessionLease Lease => lease;
        public LegacyConnectionObserver(ExchangeSessionRegistry registry)
        {
            this.registry = registry ?? throw new ArgumentNullException("registry");
        }
        /// <summary>
        /// Example: producer generations 3, 3, 4 on one connection register a session at generation
        /// 1, observe it again, then restart it to generation 2.
        /// </summary>
        public bool Observe(ConnectionId connection, long generation, ConnectionObservation observation)
        {
            if (disposed) return false;
            if (generation < 0) return false;
            // Older producer generations are ignored. The first call never counts as a restart.
            if (hasProducerGeneration && generation < producerGeneration) return false;
            bool restart = hasProducerGeneration && generation != producerGeneration;
            // Recorded before the connection checks, so a denied call still advances the producer
            // generation.
            producerGeneration = generation;
            hasProducerGeneration = true;
            if (!connection.IsValid) { Clear(); return false; }
            // A different connection removes the old session before the new one is registered.
            if (!lease.Connection.Equals(connection)) Clear();
            if (!lease.IsValid)
            {
                // Registration happens when there is no valid lease. Any generation change before
                // that is absorbed here rather than treated as a restart.
                if (!registry.TryRegister(connection, out lease)) return false;
            }
            else if (restart)
            {
                SessionLease next;
                if (!registry.TryRestart(lease, out next)) return false;
                lease = next;
            }
            return registry.TryObserve(lease, observation);
        }
        /// <summary>
        /// TryRemove simply returns false for an invalid or stale lease, so Clear can be called at
        /// any time.
        /// </summary>
        public void Clear() { registry.TryRemove(lease); lease = default(SessionLease); }
        public void Dispose() { Clear(); disposed = true; }
    }
}
