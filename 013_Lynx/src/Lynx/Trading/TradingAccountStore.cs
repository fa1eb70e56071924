/*
 * Snapshots of balances, positions and open orders for one trading context are checked when they
 * are built. TradingAccountStore then holds one entry per context, each tied to the session lease
 * that published it. Publish takes a snapshot only from a current lease on the same connection,
 * only if it is not observed ahead of the clock, and only if it is newer than an entry whose lease
 * is still current. TryRead returns the stored snapshot with a fresh flag that combines
 * invalidation, session currency, REST authentication and age. TabAccountView narrows a snapshot
 * to one instrument, and BatchScope keeps the context, instrument and revision that a batch was
 * read from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Collections.ObjectModel;

namespace Lynx.Trading
{
    public sealed class AccountFundsView
    {
        public string Asset { get; }
        public decimal? Wallet { get; }
        public decimal? Equity { get; }
        public decimal? Available { get; }
        /// <summary>The balance asset providing Available; may be a USD cross-margin bucket.</summary>
        public string AvailableAsset { get; }
        public AccountFundsView(string asset, decimal? wallet, decimal? equity, decimal? available, string availableAsset = null)
        {
            Asset = IdentityText.Required(asset, "asset");
            Wallet = wallet;
            Equity = equity;
            Available = available;
            // When no separate asset is given, Available is taken to come from Asset itself. A
            // given asset must pass the same required-text check.
            AvailableAsset = availableAsset == null ? Asset : IdentityText.Required(availableAsset, "availableAsset");
        }
    }

    /// <summary>One instrument-scoped projection of the current validated account snapshot.</summary>
    public sealed class TabAccountView
    {
        public TradingAccountSnapshot Snapshot { get; }
        public AccountFundsView Funds { get; }
        public bool PositionsObserved { get; }
        public bool OrdersObserved { get; }
        public InstrumentKey Instrument { get; }
        public IReadOnlyList<AccountPosition> Positions { get; }
        public IReadOnlyList<AccountOrder> Orders { get; }
        /// <summary>
        /// Returns the limit price for LIMIT and the trigger price for the four stop and
        /// take-profit types. Any other or missing order type gives null, so callers must handle
        /// orders with no level.
        /// </summary>
        public static decimal? OrderLevelPrice(AccountOrder order)
        {
            if (order.OrderType == "LIMIT") return order.Price;
            return order.OrderType == "STOP" || order.OrderType == "STOP_MARKET" || order.OrderType == "TAKE_PROFIT" || order.OrderType == "TAKE_PROFIT_MARKET" ? order.TriggerPrice : null;
        }

        public TabAccountView(TradingContext context, InstrumentKey instrument, TradingAccountSnapshot snapshot,
                              bool positionsObserved = true, bool ordersObserved = true,
                              AccountFundsView funds = null)
        {
            // The snapshot must belong to the same context, and that context must accept the
            // instrument. A null snapshot is rejected here.
            if (snapshot == null || !snapshot.Context.Equals(context) || !context.Accepts(instrument))
                throw new ArgumentException("Account and chart identities do not match.");
            Snapshot = snapshot; Funds = funds; Instrument = instrument; PositionsObserved = positionsObserved; OrdersObserved = ordersObserved;
            var positions = new List<AccountPosition>();
            var orders = new List<AccountOrder>();

            // Only positions with a positive quantity are kept, so a zero-quantity row in the
            // snapshot is hidden from the tab. Orders on the instrument are kept whatever their
            // quantity.
            foreach (var position in snapshot.Positions)
                if (position.Key.Instrument.Equals(instrument) && position.Quantity > 0m) positions.Add(position);
            foreach (var order in snapshot.Orders)
                if (order.Instrument.Equals(instrument)) orders.Add(order);

            Positions = positions.AsReadOnly();
            Orders = orders.AsReadOnly();
        }
    }

    public sealed class AccountBalance
    {
        public string Asset { get; }
        public decimal Wallet { get; }
        public decimal? Equity { get; }
        public decimal? Available { get; }

        /// <summary>
        /// Unlike AccountFundsView, Wallet is required here, and no sign check is made on any
        /// amount.
        /// </summary>
        public AccountBalance(string asset, decimal wallet, decimal? equity = null, decimal? available = null)
        {
            Asset = IdentityText.Required(asset, "asset"); Wallet = wallet; Equity = equity; Available = available;
        }
    }

    public sealed class AccountPosition
    {
        public PositionKey Key { get; }
        public string ExchangeId { get; }
        public decimal Quantity { get; }
        public decimal? EntryPrice { get; }
        public decimal? UnrealizedPnl { get; }
        public decimal? StopLoss { get; }
        public decimal? TakeProfit { get; }
        public long? OpenedAt { get; }

        public AccountPosition(PositionKey key, string exchangeId, decimal quantity, decimal? entryPrice, decimal? unrealizedPnl,
                               decimal? stopLoss = null, decimal? takeProfit = null, long? openedAt = null)
        {
            // Zero quantity is allowed, so a flat position can still be recorded; only a negative
            // value throws.
            if (!key.IsValid || quantity < 0m)
                throw new ArgumentException("Invalid position observation.");
            Key = key; ExchangeId = exchangeId; Quantity = quantity; EntryPrice = entryPrice; UnrealizedPnl = unrealizedPnl;
            // A comparison with a null value is false, so a missing openedAt, stop or take-profit
            // passes. Only negative known values throw.
            if ((stopLoss != null && stopLoss < 0m) || (takeProfit != null && takeProfit < 0m) || openedAt < 0)
                throw new ArgumentException("Invalid protection observation.");
            StopLoss = stopLoss; TakeProfit = takeProfit; OpenedAt = openedAt;
        }
    }

    /// <summary>Observed open-order identity plus copied native order class and returned limit or trigger level.</summary>
    public sealed class AccountOrder
    {
        public InstrumentKey Instrument { get; }
        public string ExchangeId { get; }
        public string ClientId { get; }
        public string NativeStatus { get; }
        public string Side { get; }          // copied native BUY/SELL or another Binance value
        public decimal Quantity { get; }
        public decimal? FilledQuantity { get; }
        public decimal? Price { get; }
        public string OrderType { get; }      // copied: LIMIT, TRIGGER, STOP_MARKET, etc.
        public bool? ReduceOnly { get; }
        public decimal? StopLoss { get; }
        public decimal? TakeProfit { get; }
        public decimal? TriggerPrice { get; }
        public string TriggerBy { get; }
        public string StopOrderType { get; }
        public PositionAssociation Position { get; }
        public bool MatchesHedgePosition(TradingContext context, AccountPosition position)
        {
            // The context must accept this order's instrument, and the position must share the
            // same context and instrument. Only then does the association compare side and the
            // position's exchange id. A null position gives false.
            return context.Accepts(Instrument) && position != null && context.Equals(position.Key.Context) &&
                Instrument.Equals(position.Key.Instrument) && Position.MatchesHedgePosition(position.Key.Side, position.ExchangeId);
        }

        public AccountOrder(InstrumentKey instrument, string exchangeId, string clientId, string nativeStatus,
                            string side, decimal quantity, decimal? filledQuantity, decimal? price, string orderType = null,
                            bool? reduceOnly = null, decimal? stopLoss = null, decimal? takeProfit = null, decimal? triggerPrice = null,
                            string triggerBy = null, string stopOrderType = null, PositionAssociation position = default)
        {
            // A null filledQuantity compares false and passes. A known fill must lie within 0 to
            // quantity: for example, 3 of 5 passes and 6 of 5 throws.
            if (!instrument.IsValid || quantity < 0m || filledQuantity < 0m || filledQuantity > quantity)
                throw new ArgumentException("Invalid order observation.");
            if (string.IsNullOrEmpty(exchangeId) && string.IsNullOrEmpty(clientId))
                throw new ArgumentException("An exchange or client order ID is required.");
            // An empty exchange id is stored as null, so duplicate checks fall back to ClientId.
            // ClientId is stored as given.
            Instrument = instrument; ExchangeId = string.IsNullOrEmpty(exchangeId) ? null : IdentityText.Required(exchangeId, "exchangeId"); ClientId = clientId;
            NativeStatus = nativeStatus; Side = side; Quantity = quantity; FilledQuantity = filledQuantity; Price = price;
            OrderType = orderType; ReduceOnly = reduceOnly; StopLoss = stopLoss; TakeProfit = takeProfit; TriggerPrice = triggerPrice; TriggerBy = triggerBy; StopOrderType = stopOrderType; Position = position;
        }
    }

    public sealed class TradingAccountSnapshot
    {
        public TradingContext Context { get; }
        public long Revision { get; }
        public double ObservedAt { get; }
        public AccountSnapshotCoverage Coverage { get; }
        public IReadOnlyList<AccountBalance> Balances { get; }
        public IReadOnlyList<AccountPosition> Positions { get; }
        public IReadOnlyList<AccountOrder> Orders { get; }

        public TradingAccountSnapshot(TradingContext context, long revision, double observedAt, AccountSnapshotCoverage coverage,
                                      IEnumerable<AccountBalance> balances, IEnumerable<AccountPosition> positions,
                                      IEnumerable<AccountOrder> orders)
        {
            // Revision must be positive so the store can compare revisions strictly. ObservedAt
            // must be a finite, non-negative reading, because Publish and TryRead compare it with
            // the store's clock.
            if (!context.IsValid || revision <= 0 || double.IsNaN(observedAt) || double.IsInfinity(observedAt) || observedAt < 0) throw new ArgumentException("Invalid account observation.");
            // Only the two REST coverage values are accepted.
            if (coverage != AccountSnapshotCoverage.Observed && coverage != AccountSnapshotCoverage.RestAccount) throw new ArgumentOutOfRangeException("coverage");
            Context = context; Revision = revision; ObservedAt = observedAt; Coverage = coverage;
            // Each row list is copied before the checks below, so later changes to the caller's
            // collections cannot alter what was checked.
            Balances = Copy(balances); Positions = Copy(positions); Orders = Copy(orders);
            var assets = new HashSet<string>(StringComparer.Ordinal);
            // Asset names must be unique under ordinal comparison, so names that differ only in
            // letter case count as different assets.
            foreach (var balance in Balances) if (!assets.Add(balance.Asset)) throw new ArgumentException("Duplicate balance.");
            var keys = new HashSet<PositionKey>();
            // Every position must belong to this context, and each PositionKey may appear only
            // once.
            foreach (var position in Positions) if (!position.Key.Context.Equals(context) || !keys.Add(position.Key)) throw new ArgumentException("Foreign or duplicate position.");
            var orderKeys = new HashSet<Tuple<InstrumentKey, string>>();
            // Orders are keyed by instrument plus exchange id, or by client id when there is no
            // exchange id. The prefixes stop an exchange id and a client id with the same text
            // from colliding.
            foreach (var order in Orders)
                if (!context.Accepts(order.Instrument) || !orderKeys.Add(Tuple.Create(order.Instrument, order.ExchangeId == null ? "client:" + order.ClientId : "exchange:" + order.ExchangeId)))
                    throw new ArgumentException("Foreign or duplicate order.");
        }

        /// <summary>
        /// Stopwatch ticks divided by ticks per second give seconds from an arbitrary start. These
        /// values are only meaningful as differences.
        /// </summary>
        public static double MonotonicSeconds { get { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; } }

        /// <summary>
        /// Null rows throw, and so do more than 10,000 rows. The limit is checked before each add,
        /// so the 10,001st row throws.
        /// </summary>
        private static ReadOnlyCollection<T> Copy<T>(IEnumerable<T> rows) where T : class
        {
            if (rows == null) throw new ArgumentNullException("rows");
            var copy = new List<T>();
            foreach (var row in rows) { if (row == null || copy.Count >= 10000) throw new ArgumentException("Invalid or oversized account observation."); copy.Add(row); }
            return copy.AsReadOnly();
        }
    }

    /// <summary>In-memory selected-account truth. Every replacement and read is bound to the current session generation.</summary>
    public sealed class TradingAccountStore
    {
        private readonly ExchangeSessionRegistry sessions;
        private readonly Func<double> now;
        /// <summary>
        /// Each entry keeps the lease that published it. Invalidated marks a snapshot as not fresh
        /// without removing it, so it can still be read.
        /// </summary>
        private sealed class Entry { public SessionLease Lease; public TradingAccountSnapshot Snapshot; public bool Invalidated; }
        private readonly Dictionary<TradingContext, Entry> entries = new Dictionary<TradingContext, Entry>();

        public TradingAccountStore(ExchangeSessionRegistry sessions, Func<double> now = null)
        {
            this.sessions = sessions ?? throw new ArgumentNullException("sessions");
            // Without an injected clock, monotonic seconds are used, so ObservedAt must come from
            // the same kind of clock.
            this.now = now ?? (() => TradingAccountSnapshot.MonotonicSeconds);
        }

        public bool Publish(SessionLease lease, TradingAccountSnapshot snapshot)
        {
            // Every rejection returns false rather than throwing. The lease must be current and on
            // the snapshot's connection, and ObservedAt may not be later than now().
            if (snapshot == null || !sessions.IsCurrent(lease) || !lease.Connection.Equals(snapshot.Context.Connection) ||
                snapshot.ObservedAt > now()) return false;
            Entry existing;
            if (entries.TryGetValue(snapshot.Context, out existing))
            {
                // Against an entry whose lease is still current, a new snapshot needs a strictly
                // higher revision and an observation time no earlier. For example, revision 7
                // observed at 100.0 rejects another revision 7, and also rejects revision 8
                // observed at 99.5. Once the old lease is no longer current, any snapshot from a
                // current lease replaces it, even one with a lower revision.
                if (sessions.IsCurrent(existing.Lease) && (snapshot.Revision <= existing.Snapshot.Revision ||
                    snapshot.ObservedAt < existing.Snapshot.ObservedAt)) return false;
            }
            else if (entries.Count >= 128) return false;
            // A fresh Entry is stored, so any earlier Invalidated flag is cleared.
            entries[snapshot.Context] = new Entry { Lease = lease, Snapshot = snapshot };
            return true;
        }

        /// <summary>Returns whether the exact latest same-session context snapshot can authorize a mutation.</summary>
        public bool TryRead(TradingContext context, double maxAgeSeconds, out TradingAccountSnapshot snapshot, out bool fresh)
        {
            // Unlike Publish, a bad maximum age throws rather than returning false.
            if (double.IsNaN(maxAgeSeconds) || double.IsInfinity(maxAgeSeconds) || maxAgeSeconds <= 0) throw new ArgumentOutOfRangeException("maxAgeSeconds");
            snapshot = null; fresh = false;
            Entry entry;
            if (!entries.TryGetValue(context, out entry)) return false;
            // The snapshot is returned whenever an entry exists, even if it is stale or
            // invalidated, so callers must check fresh before acting on it.
            snapshot = entry.Snapshot;
            var age = now() - snapshot.ObservedAt;
            // Fresh needs four things: the entry is not invalidated, its lease is current, the
            // session reports REST authentication, and the age is from 0 to maxAge inclusive. For
            // example, a snapshot observed at 100.0 with max 5 is fresh at 102.0 and stale at
            // 106.0. A negative age is never fresh.
            fresh = !entry.Invalidated && sessions.IsCurrent(entry.Lease) && entry.Lease.Session.Observation.RestAuthenticated && age >= 0 && age <= maxAgeSeconds;
            return true;
        }

        public void Invalidate(SessionLease lease, TradingContext context)
        {
            Entry entry;
            // Only the same session object at the same generation as the publishing lease can
            // invalidate an entry. An unknown context or any other lease does nothing.
            if (entries.TryGetValue(context, out entry) && ReferenceEquals(lease.Session, entry.Lease.Session) &&
                lease.Generation == entry.Lease.Generation)
                entry.Invalidated = true;
        }

        /// <summary>
        /// Removal ignores leases entirely, and a missing context has no effect.
        /// </summary>
        public void Remove(TradingContext context) { entries.Remove(context); }
    }

    /// <summary>
    /// Immutable identity shared by every authoritative read and the resulting write.
    /// This prevents a later visible account revision from borrowing an earlier batch prompt.
    /// </summary>
    public sealed class BatchScope
    {
        public BatchScope(TabAccountView view, TradingPositionMode mode, PositionSide? side)
        {
            // The identities are copied from the view now, so the scope keeps this revision even
            // after the store holds a newer snapshot. Side may be null.
            Context = view.Snapshot.Context; Instrument = view.Instrument; Revision = view.Snapshot.Revision;
            Mode = mode; Side = side;
        }
        public TradingContext Context { get; } public InstrumentKey Instrument { get; } public long Revision { get; }
        public TradingPositionMode Mode { get; } public PositionSide? Side { get; }
    }
}
