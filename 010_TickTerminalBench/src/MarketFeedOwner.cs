/*
 * Tracks the public feed of one venue and market type as an immutable value: the connection flag,
 * socket generation, active instrument and the set of instruments with trade subscriptions.
 * Connect, EnsureChart and ReleaseChart each return a new owner, and EnsureChart also reports
 * which socket and subscription actions lead to it. AcceptsTrade uses the generation and the set
 * to drop ticks that arrive after a reconnect or a release. String-symbol overloads work only for
 * the legacy Bybit linear namespace, and MarketFeedOwnerDrift names the first difference between a
 * predicted owner and one rebuilt from runtime state.
 */
using System;
using System.Collections.Generic;
using Lynx.Trading;

namespace TickTerminalBench
{
    /// <summary>
    /// Deterministic public-market subscription owner.
    ///
    /// Every mutation of the public feed identity flows through this value object:
    /// generation changes invalidate late ticks in one place and the trade subscription
    /// diff is derived from the old -> new set.
    /// </summary>
    public sealed class MarketFeedOwner
    {
        /// <summary>
        /// Only ever filled in the constructor; every change builds a new set, so an existing owner
        /// is never altered.
        /// </summary>
        private readonly HashSet<InstrumentKey> tradeSubscriptions;

        public VenueKey Venue { get; }
        public string MarketType { get; }

        public bool IsConnected { get; }
        public int SocketGeneration { get; }
        public InstrumentKey ActiveInstrument { get; }
        public string ActiveMarketSymbol => ActiveInstrument.Symbol ?? string.Empty;
        public int TradeSubscriptionCount => tradeSubscriptions.Count;

        private MarketFeedOwner(
            VenueKey venue,
            string marketType,
            bool connected,
            int generation,
            InstrumentKey active,
            IEnumerable<InstrumentKey> subscriptions)
        {
            var identity = new InstrumentKey(venue, marketType, "validation");
            Venue = identity.Venue; MarketType = identity.MarketType;
            IsConnected = connected;
            SocketGeneration = Math.Max(0, generation);
            // An active instrument whose IsValid is false skips the ownership check, while a valid
            // one from another venue or market type throws.
            if (active.IsValid && !Owns(active)) throw new ArgumentException("Foreign active instrument.", nameof(active));
            ActiveInstrument = active;
            // The set is filled from the passed sequence, so later changes to that sequence do not
            // reach this owner; duplicates collapse and any foreign entry throws.
            tradeSubscriptions = new HashSet<InstrumentKey>();
            if (subscriptions == null) return;
            foreach (var entry in subscriptions)
            {
                if (!Owns(entry)) throw new ArgumentException("Foreign subscription.", nameof(subscriptions));
                tradeSubscriptions.Add(entry);
            }
        }

        public bool Owns(InstrumentKey instrument) => instrument.IsValid && Venue.Equals(instrument.Venue) && MarketType == instrument.MarketType;

        private InstrumentKey LegacySymbol(string symbol)
        {
            // String overloads map symbols through LegacyBybitMarket, so on any other namespace
            // they throw InvalidOperationException.
            if (!Venue.Equals(LegacyBybitMarket.Venue) || MarketType != "LINEAR") throw new InvalidOperationException("Use InstrumentKey for non-legacy subscriptions.");
            return LegacyBybitMarket.Instrument(symbol);
        }

        public static MarketFeedOwner Disconnected()
            => Disconnected(LegacyBybitMarket.Venue, "LINEAR");

        /// <summary>
        /// A new owner starts disconnected with generation 0, no active instrument and no
        /// subscriptions, so AcceptsTrade is false for everything.
        /// </summary>
        public static MarketFeedOwner Disconnected(VenueKey venue, string marketType)
            => new MarketFeedOwner(venue, marketType, false, 0, default, null);

        public static MarketFeedOwner FromRuntimeSnapshot(
            bool isConnected,
            int socketGeneration,
            string activeMarketSymbol,
            IEnumerable<string> tradeSubscriptions)
        {
            // Subscription strings that do not map to a valid instrument are dropped, while the
            // active symbol is passed through as is.
            var legacy = new List<InstrumentKey>();
            if (tradeSubscriptions != null)
                foreach (var entry in tradeSubscriptions)
                {
                    var instrument = LegacyBybitMarket.Instrument(entry);
                    if (instrument.IsValid) legacy.Add(instrument);
                }
            return FromRuntimeSnapshot(
                LegacyBybitMarket.Venue,
                "LINEAR",
                isConnected,
                socketGeneration,
                LegacyBybitMarket.Instrument(activeMarketSymbol),
                legacy);
        }

        public static MarketFeedOwner FromRuntimeSnapshot(
            VenueKey venue,
            string marketType,
            bool isConnected,
            int socketGeneration,
            InstrumentKey active,
            IEnumerable<InstrumentKey> subscriptions)
            => new MarketFeedOwner(venue, marketType, isConnected, socketGeneration, active, subscriptions);

        public MarketFeedOwner Connect(int generation)
        {
            // Connecting keeps the active instrument and the subscriptions but replaces the
            // generation, so AcceptsTrade rejects ticks tagged with the old one; negative
            // generations become 0.
            return new MarketFeedOwner(Venue, MarketType, true, generation, ActiveInstrument, tradeSubscriptions);
        }

        /// <summary>
        /// Result of EnsureChart: the new owner, the socket, trade-topic and active-market actions
        /// needed to reach it, and the active symbol before the change.
        /// </summary>
        public readonly struct EnsureResult
        {
            public readonly MarketFeedOwner Owner;
            public readonly bool RequiresSocketStart;
            public readonly bool RequiresTradeSubscribe;
            public readonly bool RequiresActiveMarketSwitch;
            public readonly string PreviousActiveMarketSymbol;

            public EnsureResult(
                MarketFeedOwner owner,
                bool requiresSocketStart,
                bool requiresTradeSubscribe,
                bool requiresActiveMarketSwitch,
                string previousActiveMarketSymbol)
            {
                Owner = owner;
                RequiresSocketStart = requiresSocketStart;
                RequiresTradeSubscribe = requiresTradeSubscribe;
                RequiresActiveMarketSwitch = requiresActiveMarketSwitch;
                PreviousActiveMarketSymbol = previousActiveMarketSymbol ?? string.Empty;
            }
        }

        public EnsureResult EnsureChart(string symbol, bool includeActiveMarket)
        {
            return EnsureChart(symbol, true, includeActiveMarket);
        }

        public EnsureResult EnsureChart(string symbol, bool includeTrades, bool includeActiveMarket)
            => EnsureChart(LegacySymbol(symbol), includeTrades, includeActiveMarket);

        public EnsureResult EnsureChart(InstrumentKey instrument, bool includeTrades, bool includeActiveMarket)
        {
            // A foreign instrument leaves the owner unchanged and requests nothing.
            if (!Owns(instrument)) return new EnsureResult(this, false, false, false, ActiveMarketSymbol);
            // Example: from a disconnected owner with BTCUSDT subscribed and active, EnsureChart
            // for ETHUSDT with trades and active market gives subscriptions {BTCUSDT, ETHUSDT},
            // active ETHUSDT, all three flags set and previous symbol BTCUSDT. Switching the
            // active market alone adds no trade subscription.
            bool requiresTrade = includeTrades && !tradeSubscriptions.Contains(instrument);
            bool requiresActiveSwitch = includeActiveMarket && !ActiveInstrument.Equals(instrument);
            var nextTrades = new HashSet<InstrumentKey>(tradeSubscriptions);
            if (includeTrades) nextTrades.Add(instrument);
            var owner = new MarketFeedOwner(
                Venue,
                MarketType,
                IsConnected,
                SocketGeneration,
                requiresActiveSwitch ? instrument : ActiveInstrument,
                nextTrades);
            // The new owner keeps the current connection state, so RequiresSocketStart stays true
            // until Connect is applied.
            return new EnsureResult(
                owner,
                !IsConnected,
                requiresTrade,
                requiresActiveSwitch,
                ActiveMarketSymbol);
        }

        public MarketFeedOwner ReleaseChart(string symbol)
            => ReleaseChart(LegacySymbol(symbol));

        public MarketFeedOwner ReleaseChart(InstrumentKey instrument)
        {
            // Releasing an instrument without a trade subscription returns the same owner even if
            // it is active; releasing the active one also resets the active instrument to default.
            if (!Owns(instrument) || !tradeSubscriptions.Contains(instrument)) return this;
            var nextTrades = new HashSet<InstrumentKey>(tradeSubscriptions);
            nextTrades.Remove(instrument);
            return new MarketFeedOwner(Venue, MarketType, IsConnected, SocketGeneration, ActiveInstrument.Equals(instrument) ? default : ActiveInstrument, nextTrades);
        }

        public bool HasTradeSubscription(string symbol)
            => HasTradeSubscription(LegacySymbol(symbol));

        public bool HasTradeSubscription(InstrumentKey instrument)
            => Owns(instrument) && tradeSubscriptions.Contains(instrument);

        public bool AcceptsTrade(string symbol, int generation)
            => AcceptsTrade(LegacySymbol(symbol), generation);

        /// <summary>
        /// Requires a connection and an exact, positive generation match, so generation 0 never
        /// passes and a tick from before a reconnect is dropped.
        /// </summary>
        public bool AcceptsTrade(InstrumentKey instrument, int generation)
            => IsConnected && generation > 0 && generation == SocketGeneration && HasTradeSubscription(instrument);

        public bool HasSameTradeSubscriptionsAs(MarketFeedOwner other)
        {
            if (other == null || !Venue.Equals(other.Venue) || MarketType != other.MarketType) return false;
            return tradeSubscriptions.SetEquals(other.tradeSubscriptions);
        }
    }

    /// <summary>
    /// Runtime wiring guard. Host/runtime state is not deterministic enough to mutate inside
    /// the pure reducer, but we can still assert that every successful effect left the runtime
    /// owner in the same deterministic state predicted by MarketFeedOwner.
    /// </summary>
    public static class MarketFeedOwnerDrift
    {
        public readonly struct DriftResult
        {
            public readonly bool IsAligned;
            public readonly string Reason;
            public DriftResult(bool isAligned, string reason)
            {
                IsAligned = isAligned;
                Reason = reason ?? string.Empty;
            }
        }

        /// <summary>
        /// Checks run from namespace to subscriptions and stop at the first difference. A
        /// subscription mismatch reports counts, which can be equal when the sets differ only in
        /// membership.
        /// </summary>
        public static DriftResult Compare(MarketFeedOwner expected, MarketFeedOwner actual)
        {
            if (expected == null || actual == null) return new DriftResult(false, "missing_owner");
            if (!expected.Venue.Equals(actual.Venue) || expected.MarketType != actual.MarketType)
                return new DriftResult(false, "instrument_namespace_mismatch");
            if (expected.IsConnected != actual.IsConnected)
                return new DriftResult(false, "connected expected=" + expected.IsConnected + " actual=" + actual.IsConnected);
            if (expected.SocketGeneration != actual.SocketGeneration)
                return new DriftResult(false, "generation expected=" + expected.SocketGeneration + " actual=" + actual.SocketGeneration);
            if (!string.Equals(expected.ActiveMarketSymbol, actual.ActiveMarketSymbol, StringComparison.Ordinal))
                return new DriftResult(false, "active expected=" + expected.ActiveMarketSymbol + " actual=" + actual.ActiveMarketSymbol);
            if (!expected.HasSameTradeSubscriptionsAs(actual))
                return new DriftResult(false, "tradeSubs expected=" + expected.TradeSubscriptionCount + " actual=" + actual.TradeSubscriptionCount);
            return new DriftResult(true, string.Empty);
        }
    }
}
