/*
 * Builds a bounded cancel plan over an account snapshot's working limit orders. Models immutable
 * execution and cash-flow records, with a strict merge for two observations of one execution.
 * Formats an eleven-slot account footer from a tab's account view. Reference-counts market-data
 * demand through disposable leases: ChartTabCollection keeps at most one tab per instrument, each
 * tab holds a lease from the shared MarketSubscriptionDemand, and closing a tab clears its trading
 * binding before disposing the lease, which decrements or removes that instrument's count. Every
 * change to a tab's binding or selected side bumps TradingRevision, and CaptureIntent succeeds
 * only after a context is bound.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace Lynx.Trading
{
    /// <summary>Bounded cancellation scope from the account already loaded.</summary>
    public sealed class AccountCancelPlan
    {
        /// <summary>
        /// MaxSymbols caps how many per-instrument BatchPlans are built; MaxOrders caps the sum of
        /// their order counts and can only be checked after the plans exist.
        /// </summary>
        public const int MaxSymbols = 8, MaxOrders = 128;
        public string Id { get; }
        public TradingContext Context { get; }
        public ReadOnlyCollection<BatchPlan> Plans { get; }
        public string Label => string.Join(", ", Plans.Select(p => p.Scope.Instrument.Symbol));
        /// <summary>
        /// Recomputed on every access by summing each plan's Orders count.
        /// </summary>
        public int OrderCount => Plans.Sum(p => p.Orders.Count);
        /// <summary>Command identity of the whole cancel, keyed on the first plan's instrument.</summary>
        public OrderKey Intent => new OrderKey(Context, Plans[0].Scope.Instrument, Id);

        public AccountCancelPlan(TradingAccountSnapshot snapshot, InstrumentKey fallback,
            TradingPositionMode mode = TradingPositionMode.OneWay)
        {
            // The "N" format gives 32 hex digits without hyphens, and a new GUID is drawn each
            // time, so two plans built from the same snapshot never share an Id.
            Id = Guid.NewGuid().ToString("N");
            // Construction is refused unless the snapshot exists, its context accepts the fallback
            // instrument, the mode is Real and coverage is RestAccount.
            if (snapshot == null || !snapshot.Context.Accepts(fallback) ||
                snapshot.Context.Mode != TradingMode.Real ||
                snapshot.Coverage != AccountSnapshotCoverage.RestAccount)
                throw new ArgumentException("A complete original account is required.");
            Context = snapshot.Context;
            // Only LIMIT orders in NEW, PENDING or PARTIALLY_FILLED status count; their
            // instruments are deduplicated and sorted by ordinal string form so plan order and
            // Label are deterministic.
            var instruments = snapshot.Orders
                .Where(o => o.OrderType == "LIMIT" && (o.NativeStatus == "NEW" ||
                    o.NativeStatus == "PENDING" || o.NativeStatus == "PARTIALLY_FILLED"))
                .Select(o => o.Instrument).Distinct().OrderBy(k => k.ToString(), StringComparer.Ordinal).ToArray();
            // With no working limit orders the plan still targets the fallback instrument, so
            // Plans is never empty.
            if (instruments.Length == 0)
                instruments = new[] { fallback };
            // Checked before any BatchPlan is created, so nine distinct instruments throw without
            // building anything.
            if (instruments.Length > MaxSymbols)
                throw new InvalidOperationException("Cancel scope exceeds 8 symbols; use explicit symbol operations.");
            // One BatchPlan per instrument, each over a view of the same snapshot and using the
            // requested position mode.
            Plans = Array.AsReadOnly(instruments.Select(k => new BatchPlan(
                new TabAccountView(Context, k, snapshot, true, true), false, mode)).ToArray());
            // For example, three symbols holding 50, 50 and 29 orders give 129, which throws even
            // though each symbol alone is small.
            if (OrderCount > MaxOrders)
                throw new InvalidOperationException("Cancel scope exceeds 128 orders; use explicit symbol operations.");
        }
    }

    /// <summary>Immutable execution observation; broker-reported PnL supplements rather than substitutes fills.</summary>
    public sealed class AccountExecution
    {
        public TradingContext Context { get; }
        public InstrumentKey Instrument { get; }
        public string Id { get; }
        public string OrderId { get; }
        public string Side { get; }
        public PositionAssociation Position { get; }
        public long Time { get; }
        public decimal Price { get; }
        public decimal Quantity { get; }
        public decimal? FeeCost { get; }
        public string FeeAsset { get; }
        public decimal? ReportedRealizedPnl { get; }

        public AccountExecution(TradingContext context, InstrumentKey instrument, string id, string orderId, string side,
            long time, decimal price, decimal quantity, decimal? feeCost, string feeAsset, decimal? reportedRealizedPnl = null,
            PositionAssociation position = default(PositionAssociation))
        {
            // Side must be exactly "BUY" or "SELL" (case-sensitive), and time, price and quantity
            // must be strictly positive; fee, fee asset and reported PnL may be null.
            if (!context.Accepts(instrument) || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(orderId) ||
                (side != "BUY" && side != "SELL") || time <= 0 || price <= 0 || quantity <= 0)
                throw new ArgumentException("Invalid execution identity, quantity or fee currency.");
            Context = context; Instrument = instrument; Id = id; OrderId = orderId; Side = side;
            Time = time; Price = price; Quantity = quantity; FeeCost = feeCost; FeeAsset = feeAsset;
            ReportedRealizedPnl = reportedRealizedPnl; Position = position;
        }
        /// <summary>
        /// Exact equality over every field, including the nullable fee and PnL, so an observation
        /// lacking a fee is not the same as one carrying it; MergeObservation combines such pairs.
        /// </summary>
        public bool SameObservation(AccountExecution other)
        {
            return other != null && Context.Equals(other.Context) && Instrument.Equals(other.Instrument) &&
                Id == other.Id && OrderId == other.OrderId && Position.Equals(other.Position) && Side == other.Side && Time == other.Time &&
                Price == other.Price && Quantity == other.Quantity &&
                FeeCost == other.FeeCost && FeeAsset == other.FeeAsset && ReportedRealizedPnl == other.ReportedRealizedPnl;
        }
        /// <summary>
        /// Context and instrument must match the position key; the PositionAssociation then decides
        /// using the position's side and exchange id.
        /// </summary>
        public bool MatchesHedgePosition(AccountPosition position)
        {
            return position != null && Context.Equals(position.Key.Context) && Instrument.Equals(position.Key.Instrument) &&
                Position.MatchesHedgePosition(position.Key.Side, position.ExchangeId);
        }
        /// <summary>
        /// Needs both an amount and a non-blank asset; a zero fee with an asset counts as complete.
        /// </summary>
        public bool FeeComplete => FeeCost.HasValue && !string.IsNullOrWhiteSpace(FeeAsset);
        /// <summary>Combines two observations of one execution without discarding better exchange-sourced facts.</summary>
        public AccountExecution MergeObservation(AccountExecution other)
        {
            // Identity fields must match exactly, while fee, fee asset and reported PnL may differ
            // only when one side lacks them: fee 0.1 against null merges, 0.1 against 0.2 throws.
            // Position is not compared here and is left to Position.Merge.
            if (other == null || !Context.Equals(other.Context) || !Instrument.Equals(other.Instrument) ||
                Id != other.Id || OrderId != other.OrderId || Side != other.Side || Time != other.Time ||
                Price != other.Price || Quantity != other.Quantity ||
                (FeeCost.HasValue && other.FeeCost.HasValue && FeeCost.Value != other.FeeCost.Value) ||
                (!string.IsNullOrEmpty(FeeAsset) && !string.IsNullOrEmpty(other.FeeAsset) && FeeAsset != other.FeeAsset) ||
                (ReportedRealizedPnl.HasValue && other.ReportedRealizedPnl.HasValue &&
                    ReportedRealizedPnl.Value != other.ReportedRealizedPnl.Value))
                throw new InvalidOperationException("Execution identity or financial facts changed.");
            // Known values on this instance win and gaps are filled from the other; the
            // constructor re-runs its validation on the merged result.
            return new AccountExecution(Context, Instrument, Id, OrderId, Side, Time, Price, Quantity,
                FeeCost ?? other.FeeCost, string.IsNullOrEmpty(FeeAsset) ? other.FeeAsset : FeeAsset,
                ReportedRealizedPnl ?? other.ReportedRealizedPnl, Position.Merge(other.Position));
        }
    }

    /// <summary>Immutable account display state; stale views expose only context and freshness.</summary>
    public sealed class AccountFooterView
    {
        /// <summary>
        /// Index-aligned with Values: 0 BAL, 1 EQ, 2 SIDE, 3 VOL, 4 ENTRY, 5 TP, 6 SL, 7 PNL, 8 PNL
        /// %, 9 R, 10 LMT.
        /// </summary>
        public static readonly string[] Labels =
        {
            "BAL", "EQ", "SIDE", "VOL", "ENTRY", "TP", "SL", "PNL", "PNL %", "R", "LMT"
        };
        public string[] Values { get; }
        public bool Fresh { get; }
        public bool PnlUsesLast { get; }

        public AccountFooterView(TabAccountView view, bool fresh, bool hidden,
            decimal? currentPrice, bool calculateMissingLinearPnl = false,
            bool preferLinearLastPnl = false, decimal? initialRiskUsd = null)
        {
            Fresh = view != null && fresh;
            // Every slot starts as a dash; SIDE reads UNBOUND with no view and STALE when a view
            // exists but is not fresh.
            Values = new[] { "—", "—", view == null ? "UNBOUND" : "STALE", "—", "—", "—", "—", "—", "—", "—", "—" };
            // Masking applies even to stale views, and the balance branches below skip these slots
            // while hidden.
            if (hidden) { Values[0] = Values[1] = "••••"; }
            if (!Fresh) return;
            AccountBalance single = null;
            int assetCount = 0;
            // Counts USDT and VST balances; a single match serves as a fallback source, while one
            // of each is ambiguous and clears the fallback.
            foreach (var balance in view.Snapshot.Balances)
                if (balance.Asset == "USDT" || balance.Asset == "VST") { single = balance; assetCount++; }
            if (assetCount != 1) single = null;
            // Funds takes precedence over the single-asset balance.
            if (!hidden && view.Funds != null) { Values[0] = Number(view.Funds.Wallet); Values[1] = Number(view.Funds.Equity); }
            else if (!hidden && single != null) { Values[0] = Number(single.Wallet); Values[1] = Number(single.Equity); }
            int positions = view.Positions.Count;
            int limits = 0;
            if (view.OrdersObserved)
                foreach (var order in view.Orders)
                    if (order.OrderType == "LIMIT" && IsWorkingLimit(order.NativeStatus)) limits++;
            // LMT shows working limits over positions, each a dash when unobserved, e.g. "3/1".
            Values[10] = (view.OrdersObserved ? limits.ToString(CultureInfo.InvariantCulture) : "—") + "/" +
                (view.PositionsObserved ? positions.ToString(CultureInfo.InvariantCulture) : "—");
            // Without observed positions the remaining slots keep their dashes, though LMT has
            // already been filled.
            if (!view.PositionsObserved) { Values[2] = "—"; return; }
            // One position shows its side, e.g. "LONG"; two or more show MULTI.
            Values[2] = positions == 0 ? "NONE" : positions == 1 ? view.Positions[0].Key.Side.ToString().ToUpperInvariant() : "MULTI";
            decimal quantity = 0, pnl = 0, entryNotional = 0, maximumLoss = 0;
            bool pnlAvailable = true, entryAvailable = true, riskAvailable = true, missingPnlCalculated = false, quotePnlMissing = false;
            foreach (var position in view.Positions)
            {
                quantity += position.Quantity;
                // A single position without a positive entry makes entry notional unavailable for
                // the whole view.
                entryAvailable &= position.EntryPrice.GetValueOrDefault() > 0;
                entryNotional += position.EntryPrice.GetValueOrDefault() * position.Quantity;
                riskAvailable &= position.EntryPrice.GetValueOrDefault() > 0 && position.StopLoss.GetValueOrDefault() > 0;
                // Loss if the stop is hit: long entry 100, stop 90, quantity 2 adds 20; a short
                // with the same numbers adds max(0, -10) = 0, because a stop on the profit side
                // contributes no loss.
                if (position.EntryPrice.GetValueOrDefault() > 0 && position.StopLoss.GetValueOrDefault() > 0)
                    maximumLoss += Math.Max(0m, (position.EntryPrice.Value - position.StopLoss.Value) *
                        (position.Key.Side == PositionSide.Long ? 1m : -1m)) * position.Quantity;
                decimal? rowPnl = position.UnrealizedPnl;
                bool rowCalculated = false;
                // Price-based PnL replaces a missing broker value, or any value when
                // preferLinearLastPnl is set, but only for LINEAR instruments with positive price
                // and entry.
                if (!rowPnl.HasValue || preferLinearLastPnl)
                {
                    if (calculateMissingLinearPnl && view.Instrument.MarketType == "LINEAR" &&
                        currentPrice.GetValueOrDefault() > 0 && position.EntryPrice.GetValueOrDefault() > 0 &&
                        (position.Key.Side == PositionSide.Long || position.Key.Side == PositionSide.Short))
                    {
                        // Long quantity 2, entry 100, price 105 gives 10; the same short gives
                        // -10.
                        rowPnl = position.Quantity * (currentPrice.Value - position.EntryPrice.Value) *
                            (position.Key.Side == PositionSide.Long ? 1m : -1m);
                        missingPnlCalculated = true;
                        rowCalculated = true;
                    }
                }
                // Flags any row whose PnL came from the position itself rather than from the
                // current price.
                quotePnlMissing |= rowPnl != null && !rowCalculated;
                pnlAvailable &= rowPnl != null;
                pnl += rowPnl.GetValueOrDefault();
            }
            // VOL is "0" without positions; in calculation mode it is entry notional (dash if any
            // entry is missing), otherwise quantity times current price (dash without a positive
            // price).
            Values[3] = positions == 0 ? "0" : calculateMissingLinearPnl ? Number(entryAvailable ? entryNotional : (decimal?)null) : Number(currentPrice.GetValueOrDefault() > 0 ? quantity * currentPrice.Value : (decimal?)null);
            // A total mixing price-computed rows with position-reported rows is not shown.
            if (missingPnlCalculated && quotePnlMissing) pnlAvailable = false;
            Values[7] = pnlAvailable ? Number(pnl) : "—";
            // True only when a total is shown and at least one row was computed from the current
            // price.
            PnlUsesLast = pnlAvailable && missingPnlCalculated;
            if (calculateMissingLinearPnl && pnlAvailable)
            {
                // PNL 10 over entry notional 200 shows "5%"; zero notional shows "0%".
                Values[8] = Number(entryNotional > 0 ? 100m * pnl / entryNotional : 0) + "%";
                // R divides PnL by the stop-based maximum loss: 10 over 20 gives 0.5; zero maximum
                // loss shows 0, and any position without entry and stop shows a dash.
                Values[9] = riskAvailable ? Number(maximumLoss > 0 ? pnl / maximumLoss : 0) : "—";
            }
            // Entry, take-profit and stop-loss are only shown for exactly one position.
            if (positions != 1) return;
            var only = view.Positions[0];
            Values[4] = Number(only.EntryPrice);
            Values[5] = Number(only.TakeProfit);
            Values[6] = Number(only.StopLoss);
        }
        /// <summary>
        /// Accepts both upper snake case and Pascal case status spellings; unlike the cancel plan's
        /// filter, PENDING is not counted.
        /// </summary>
        static bool IsWorkingLimit(string status)
        {
            return status == "NEW" || status == "PARTIALLY_FILLED" || status == "Working" ||
                status == "PartiallyFilled" || status == "Partial" || status == "New";
        }
        static string Number(decimal? value)
        {
            // Up to eight decimals without trailing zeros in invariant culture: 1.50 becomes
            // "1.5", 2 becomes "2".
            return value.HasValue ? value.Value.ToString("0.########", CultureInfo.InvariantCulture) : "—";
        }
    }

    /// <summary>Reference-counted market subscription demand leased by the UI.</summary>
    public sealed class MarketSubscriptionDemand
    {
        /// <summary>
        /// Holds only positive counts; an entry is removed when it reaches zero, so HasDemand and
        /// CollectRequired see only leased instruments.
        /// </summary>
        readonly Dictionary<InstrumentKey, int> counts = new Dictionary<InstrumentKey, int>();
        public bool HasDemand { get { return counts.Count > 0; } }
        public int Count(InstrumentKey instrument)
        {
            int count;
            return counts.TryGetValue(instrument, out count) ? count : 0;
        }
        public bool IsRequired(InstrumentKey instrument) { return Count(instrument) > 0; }
        /// <summary>
        /// Adds to the destination without clearing it, so results from several sources can be
        /// gathered into one set.
        /// </summary>
        public void CollectRequired(System.Collections.Generic.ISet<InstrumentKey> destination)
        {
            if (destination == null) throw new ArgumentNullException("destination");
            foreach (var instrument in counts.Keys) destination.Add(instrument);
        }
        public sealed class Lease : IDisposable
        {
            /// <summary>
            /// Cleared after the first Dispose, so disposing a lease more than once releases its
            /// count only once.
            /// </summary>
            MarketSubscriptionDemand owner;
            internal Lease(MarketSubscriptionDemand owner, InstrumentKey instrument, MarketDataUse use)
            {
                this.owner = owner; Instrument = instrument; Use = use;
            }
            public InstrumentKey Instrument { get; private set; }
            public MarketDataUse Use { get; private set; }
            public void Dispose()
            {
                if (owner == null) return;
                owner.Release(Instrument);
                owner = null;
            }
        }
        public Lease Acquire(InstrumentKey instrument, MarketDataUse use)
        {
            if (!instrument.IsValid) throw new ArgumentException("Invalid instrument.", "instrument");
            // The range check relies on the enum ordering between Chart and Prefetch; use is kept
            // on the lease but does not affect the count.
            if (use < MarketDataUse.Chart || use > MarketDataUse.Prefetch)
                throw new ArgumentOutOfRangeException("use");
            // Checked arithmetic throws rather than wrapping past int.MaxValue leases.
            counts[instrument] = checked(Count(instrument) + 1);
            return new Lease(this, instrument, use);
        }
        void Release(InstrumentKey instrument)
        {
            // Reached only from a live lease, so the key is present; a count of 1 removes the
            // instrument entirely.
            int count = counts[instrument];
            if (count == 1) counts.Remove(instrument);
            else counts[instrument] = count - 1;
        }
    }

    /// <summary>One independently closable chart tab and subscription lease.</summary>
    public sealed class ChartTabContext
    {
        /// <summary>
        /// Acquired by the collection when the tab opens and disposed by it when the tab closes.
        /// </summary>
        internal readonly MarketSubscriptionDemand.Lease Subscription;
        public long Id { get; private set; }
        public InstrumentKey Instrument { get; private set; }
        /// <summary>Immutable account/symbol binding for execution; absent until explicitly connected.</summary>
        public TradingContext? Trading { get; private set; }
        /// <summary>
        /// Increments on every binding change and on every actual change of selected side.
        /// </summary>
        public long TradingRevision { get; private set; }
        public PositionSide? SelectedPositionSide { get; private set; }
        public void SelectPositionSide(PositionSide? side)
        {
            // Only Long, Short or null are accepted; reselecting the current side returns without
            // bumping the revision.
            if (side != null && side != PositionSide.Long && side != PositionSide.Short)
                throw new ArgumentException("Select LONG or SHORT.");
            if (SelectedPositionSide == side) return;
            SelectedPositionSide = side;
            TradingRevision = checked(TradingRevision + 1);
        }
        /// <summary>
        /// Rebinding, even to the same context, resets the selected side and bumps the revision.
        /// </summary>
        public void BindTrading(TradingContext context)
        {
            if (!context.Accepts(Instrument))
                throw new ArgumentException("Trading account must belong to the tab's exchange and environment.", "context");
            SelectedPositionSide = null;
            Trading = context;
            TradingRevision = checked(TradingRevision + 1);
        }
        /// <summary>
        /// Always bumps the revision, even when already unbound; the collection calls this on
        /// close.
        /// </summary>
        public void ClearTrading()
        {
            SelectedPositionSide = null;
            Trading = null;
            TradingRevision = checked(TradingRevision + 1);
        }

        /// <summary>Creates an order key from the tab's trading context.</summary>
        public OrderKey CaptureIntent(string clientOrderId)
        {
            // The key combines the bound context with the tab's own instrument, so an unbound tab
            // cannot produce one.
            if (Trading == null)
                throw new InvalidOperationException("Connect a trading account for this tab first.");
            return new OrderKey(Trading.Value, Instrument, clientOrderId);
        }
        /// <summary>
        /// Internal, so tabs are created by the collection, which supplies the id and lease.
        /// </summary>
        internal ChartTabContext(long id, InstrumentKey instrument, MarketSubscriptionDemand.Lease subscription)
        { Id = id; Instrument = instrument; Subscription = subscription; }
        /// <summary>
        /// Appends " TEST" for testnet venues, e.g. the exchange name followed by " TEST".
        /// </summary>
        public string ExchangeCaption { get { return Instrument.Venue.Exchange +
            (Instrument.Venue.Environment == ExchangeEnvironment.Testnet ? " TEST" : string.Empty); } }
    }

    /// <summary>Owns tab/subscription lifetimes; indexing supports presentation strip order.</summary>
    public sealed class ChartTabCollection : IReadOnlyList<ChartTabContext>, IDisposable
    {
        readonly MarketSubscriptionDemand demand;
        readonly System.Collections.Generic.List<ChartTabContext> tabs = new System.Collections.Generic.List<ChartTabContext>();
        /// <summary>
        /// Pre-incremented, so the first tab gets id 1; ids are never reused after removal.
        /// </summary>
        long nextId;
        public ChartTabCollection(MarketSubscriptionDemand demand)
        {
            if (demand == null) throw new ArgumentNullException("demand");
            this.demand = demand;
        }
        public int Count { get { return tabs.Count; } }
        public ChartTabContext this[int index] { get { return tabs[index]; } }
        public int IndexOf(InstrumentKey instrument)
        {
            for (int index = 0; index < tabs.Count; index++)
                if (tabs[index].Instrument.Equals(instrument)) return index;
            return -1;
        }
        public bool Contains(InstrumentKey instrument) { return IndexOf(instrument) >= 0; }
        /// <summary>
        /// An already open instrument returns its index without acquiring another lease, so each
        /// instrument holds at most one chart lease per collection.
        /// </summary>
        public int Open(InstrumentKey instrument)
        {
            if (!instrument.IsValid) throw new ArgumentException("Invalid instrument.", "instrument");
            int existing = IndexOf(instrument);
            if (existing >= 0) return existing;
            tabs.Add(new ChartTabContext(checked(++nextId), instrument,
                demand.Acquire(instrument, MarketDataUse.Chart)));
            return tabs.Count - 1;
        }
        /// <summary>
        /// Later tabs shift down one index; the removed tab is unbound and its lease released after
        /// leaving the list.
        /// </summary>
        public void RemoveAt(int index)
        {
            var tab = tabs[index];
            tabs.RemoveAt(index);
            tab.ClearTrading();
            tab.Subscription.Dispose();
        }
        public void Dispose()
        {
            // Releases every tab's lease, then empties the list.
            foreach (var tab in tabs) { tab.ClearTrading(); tab.Subscription.Dispose(); }
            tabs.Clear();
        }
        public System.Collections.Generic.IEnumerator<ChartTabContext> GetEnumerator()
        { return tabs.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        { return GetEnumerator(); }
    }

    /// <summary>Immutable account cashflow record.</summary>
    public sealed class AccountCashFlow
    {
        public TradingContext Context { get; }
        public string Id { get; }
        public string Symbol { get; }
        public string TradeId { get; }
        public string Type { get; }
        public string Asset { get; }
        public long Time { get; }
        public decimal Amount { get; }
        public PositionAssociation Position { get; }
        public AccountCashFlow(TradingContext context, string id, string symbol, string tradeId,
            string type, string asset, long time, decimal amount,
            PositionAssociation position = default(PositionAssociation))
        {
            // Symbol and trade id may be null or empty, and amount may have any sign, including
            // zero.
            if (!context.IsValid || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(type) ||
                string.IsNullOrEmpty(asset) || time <= 0) throw new ArgumentException("Invalid cashflow.");
            Context = context; Id = id; Symbol = symbol; TradeId = tradeId;
            Type = type; Asset = asset; Time = time; Amount = amount; Position = position;
        }
    }

    /// <summary>One reconstructed futures lifecycle; unknown components stay null.</summary>
    public sealed class ClosedAccountPosition
    {
        /// <summary>
        /// Setters are internal, so only code in this assembly fills these; Gross and EntryNotional
        /// are always present, while FeeCost, Funding and Net may be null.
        /// </summary>
        public TradingContext Context { get; internal set; }
        public InstrumentKey Instrument { get; internal set; }
        public string Id { get; internal set; }
        public bool IsLong { get; internal set; }
        public long Opened { get; internal set; }
        public long Closed { get; internal set; }
        public decimal EntryNotional { get; internal set; }
        public decimal Gross { get; internal set; }
        public decimal? FeeCost { get; internal set; }
        public decimal? Funding { get; internal set; }
        public decimal? Net { get; internal set; }
        public bool Verified { get; internal set; }
        public string Reason { get; internal set; }
    }
}
