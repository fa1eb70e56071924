/*
 * Turns a request to show a symbol into Bybit topic lists. It asks MarketFeedOwner.EnsureChart for
 * the next owner and flags, then unsubscribes the previous active market's order book and
 * liquidation topics and subscribes the trade, order book and liquidation topics those flags call
 * for. The plan only describes the change, and OwnerAfter is the owner EnsureChart produced.
 */
using System;
using System.Collections.Generic;
using Lynx.Trading;

namespace TickTerminalBench
{
    public static class MarketFeedSubscriptionPlanner
    {
        public readonly struct PlanResult
        {
            public readonly string Symbol;
            public readonly MarketFeedOwner OwnerAfter;
            public readonly string[] SubscribeArgs;
            public readonly string[] UnsubscribeArgs;
            public readonly bool TradeWasMissing;
            public readonly bool ActiveChanged;
            public readonly string PreviousActiveMarketSymbol;

            public bool HasSubscribeArgs => SubscribeArgs != null && SubscribeArgs.Length > 0;
            public bool HasUnsubscribeArgs => UnsubscribeArgs != null && UnsubscribeArgs.Length > 0;

            public PlanResult(
                string symbol,
                MarketFeedOwner ownerAfter,
                string[] subscribeArgs,
                string[] unsubscribeArgs,
                bool tradeWasMissing,
                bool activeChanged,
                string previousActiveMarketSymbol)
            {
                Symbol = symbol;
                OwnerAfter = ownerAfter;
                // Null arrays become empty, so the topic arrays are never null.
                SubscribeArgs = subscribeArgs ?? Array.Empty<string>();
                UnsubscribeArgs = unsubscribeArgs ?? Array.Empty<string>();
                TradeWasMissing = tradeWasMissing;
                ActiveChanged = activeChanged;
                PreviousActiveMarketSymbol = NormalizeSymbol(previousActiveMarketSymbol);
            }

            /// <summary>
            /// Used for a blank symbol: no topics, no flags, and the owner passed in.
            /// </summary>
            public static PlanResult Empty(MarketFeedOwner ownerAfter, string symbol)
            {
                return new PlanResult(
                    symbol,
                    ownerAfter,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    false,
                    false,
                    string.Empty);
            }
        }

        public static PlanResult Plan(
            MarketFeedOwner owner,
            string symbol,
            bool includeTrades,
            bool includeActiveMarket)
        {
            // This planner deliberately emits Bybit wire topics. Non-Bybit namespaces
            // must be resolved by the venue adapter before reaching this wire boundary.
            if (owner == null || !owner.Venue.Equals(LegacyBybitMarket.Venue) ||
                owner.MarketType != "LINEAR")
                throw new ArgumentException("Bybit wire-topic planner requires the legacy public feed owner.", nameof(owner));
            string normalized = NormalizeSymbol(symbol);
            // A null or blank symbol yields an empty plan and an unchanged owner rather than an
            // exception.
            if (string.IsNullOrEmpty(normalized))
                return PlanResult.Empty(owner, normalized);

            MarketFeedOwner.EnsureResult ensure = owner.EnsureChart(normalized, includeTrades, includeActiveMarket);
            string previousActive = ensure.PreviousActiveMarketSymbol;

            // The old active market's topics are dropped only on a real switch and only when there
            // was an active symbol; its publicTrade topic stays.
            string[] unsubscribe = ensure.RequiresActiveMarketSwitch && previousActive.Length > 0
                ? new[] { "orderbook.50." + previousActive, "allLiquidation." + previousActive }
                : Array.Empty<string>();

            // Example: with active BTCUSDT and only BTCUSDT trades subscribed, planning " ethusdt
            // " with trades and active market subscribes publicTrade.ETHUSDT, orderbook.50.ETHUSDT
            // and allLiquidation.ETHUSDT, and unsubscribes orderbook.50.BTCUSDT and
            // allLiquidation.BTCUSDT.
            var subscribe = new List<string>(3);
            if (ensure.RequiresTradeSubscribe)
                subscribe.Add("publicTrade." + normalized);
            if (includeActiveMarket && ensure.RequiresActiveMarketSwitch)
            {
                subscribe.Add("orderbook.50." + normalized);
                subscribe.Add("allLiquidation." + normalized);
            }

            return new PlanResult(
                normalized,
                ensure.Owner,
                subscribe.ToArray(),
                unsubscribe,
                ensure.RequiresTradeSubscribe,
                ensure.RequiresActiveMarketSwitch,
                previousActive);
        }

        private static string NormalizeSymbol(string symbol)
        {
            return (symbol ?? string.Empty).Trim().ToUpperInvariant();
        }
    }
}
