/*
 * Converts a legacy inbound trade or a trade apply command into a MarketTradeEnvelope through one
 * shared path. The apply source must map to a known data origin, the symbol is trimmed and
 * upper-cased, and a trade key built from symbol, time, price, size, side and id must be valid
 * before the envelope factory runs. Any step that fails returns false with a short reason code and
 * a default envelope.
 */
using System;
using Lynx.ChartData.Contracts;
using Lynx.Trading;

namespace TickTerminalBench
{
    public static class LegacyMarketTradeContractAdapter
    {
        /// <summary>
        /// Takes the feed generation from the trade's own Generation, unlike the command overload.
        /// </summary>
        public static bool TryAdapt(MarketInboundTrade trade, string applySource, long receiveTimeMs, long ingestSequence,
            out MarketTradeEnvelope envelope, out string reason)
        {
            return TryAdaptCore(trade.Symbol, trade.Price, trade.Size, trade.IsBuy, trade.TimeMs, trade.TradeId,
                trade.ChartSessionId, trade.Generation, applySource, receiveTimeMs, ingestSequence, out envelope,
                out reason);
        }

        /// <summary>
        /// The command carries its own apply source, so the caller supplies only generation,
        /// receive time and sequence.
        /// </summary>
        public static bool TryAdapt(MarketTradeApplyCommand command, int feedGeneration, long receiveTimeMs, long ingestSequence,
            out MarketTradeEnvelope envelope, out string reason)
        {
            return TryAdaptCore(command.Symbol, command.Price, command.Size, command.IsBuy, command.TimeMs, command.TradeId,
                command.ChartSessionId, feedGeneration, command.ApplySource, receiveTimeMs, ingestSequence, out envelope,
                out reason);
        }

        private static bool TryAdaptCore(string symbol, float price, float size, bool isBuy, long eventTimeMs, string tradeId,
            int chartSessionId, int feedGeneration, string applySource, long receiveTimeMs, long ingestSequence,
            out MarketTradeEnvelope envelope, out string reason)
        {
            if (!TryMapOrigin(applySource, out MarketDataOrigin origin))
            {
                envelope = default;
                // The reason includes the normalized source text so the rejected value can be
                // seen.
                reason = "invalid_origin:" + MarketTradeApplySource.Normalize(applySource);
                return false;
            }
            string normalizedSymbol = NormalizeRoutingField(symbol);
            var key = MarketTradeKey.FromTrade(normalizedSymbol, eventTimeMs, price, size, isBuy, tradeId);
            if (!key.IsValid)
            {
                envelope = default;
                reason = "invalid_stable_key";
                return false;
            }
            // Final validation and its reason come from TryCreate; the side becomes Buy or Sell
            // from isBuy.
            return MarketTradeEnvelope.TryCreate(
                LegacyBybitMarket.Instrument(normalizedSymbol),
                BuildStableKey(key),
                tradeId,
                eventTimeMs,
                receiveTimeMs,
                price,
                size,
                isBuy ? TradeSide.Buy : TradeSide.Sell,
                origin,
                chartSessionId,
                feedGeneration,
                ingestSequence,
                out envelope,
                out reason);
        }

        /// <summary>
        /// Any source classified outside these eight canonical kinds is rejected.
        /// </summary>
        private static bool TryMapOrigin(string applySource, out MarketDataOrigin origin)
        {
            switch (CanonicalTradeSourceClassifier.FromApplySource(applySource))
            {
                case CanonicalTradeSource.Live: origin = MarketDataOrigin.Live; return true;
                case CanonicalTradeSource.LocalRepair: origin = MarketDataOrigin.LocalCache; return true;
                case CanonicalTradeSource.RemoteRepair: origin = MarketDataOrigin.RemoteCache; return true;
                case CanonicalTradeSource.ProgressiveHistory: origin = MarketDataOrigin.ProgressiveHistory; return true;
                case CanonicalTradeSource.InactiveHotSync: origin = MarketDataOrigin.InactiveHotSync; return true;
                case CanonicalTradeSource.HotPrefetch: origin = MarketDataOrigin.HotPrefetch; return true;
                case CanonicalTradeSource.Snapshot: origin = MarketDataOrigin.Snapshot; return true;
                case CanonicalTradeSource.LocalRestore: origin = MarketDataOrigin.LocalRestore; return true;
                default: origin = default; return false;
            }
        }

        private static string BuildStableKey(MarketTradeKey key)
        {
            return key.StableKey;
        }

        /// <summary>
        /// Null becomes empty, and the text is upper-cased only if it contains a lowercase letter;
        /// for example ' ethusdt ' gives 'ETHUSDT', while 'BTC' is returned as is.
        /// </summary>
        private static string NormalizeRoutingField(string value)
        {
            string text = (value ?? string.Empty).Trim();
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsLower(text[i])) return text.ToUpperInvariant();
            }
            return text;
        }
    }
}
