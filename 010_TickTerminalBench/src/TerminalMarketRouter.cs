/*
 * Sends instrument lookups to the exchange feed that matches the venue: the legacy Bybit linear
 * market or the BingX public feed. Opening a tab registers it with the MarketSimulator and then
 * starts BingX public data when the instrument is on BingX.
 */
using System;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using TickTerminalBench.BingX;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed class TerminalMarketRouter : MonoBehaviour
    {
        public MarketSimulator Market;
        public BybitPublicFeed Bybit;
        private BingXPublicFeed bingx;
        /// <summary>
        /// Reuses a BingXPublicFeed already on this GameObject or adds one, and caches it for later
        /// calls.
        /// </summary>
        public BingXPublicFeed BingX => bingx ? bingx : (bingx = gameObject.GetComponent<BingXPublicFeed>())
            ? bingx : bingx = gameObject.AddComponent<BingXPublicFeed>();

        public async Task<InstrumentKey> ResolveAsync(VenueKey venue, string query)
        {
            // Exchanges that may not be used are refused before any lookup is sent.
            if (!ExchangeDevelopment.CanUse(venue.Exchange))
                throw new InvalidOperationException(ExchangeDevelopment.Refusal(venue.Exchange));
            if (venue.Equals(LegacyBybitMarket.Venue))
            {
                string symbol = await Bybit.ResolveLinearSymbolAsync(query);
                // An empty or null symbol from Bybit yields a default InstrumentKey rather than an
                // exception.
                return string.IsNullOrEmpty(symbol) ? default : LegacyBybitMarket.Instrument(symbol);
            }
            if (venue.Equals(BingXPublicFeed.Venue)) return await BingX.ResolveAsync(query);
            throw new NotSupportedException("Unsupported chart venue.");
        }

        /// <summary>Opens the tab and starts public candles. No private exchange side effect.</summary>
        public int Open(InstrumentKey instrument)
        {
            int id = Market.OpenInstrumentTab(instrument);
            Ensure(instrument);
            return id;
        }

        public void Ensure(InstrumentKey instrument)
        {
            // Only BingX instruments need a feed started here; any other venue returns without
            // doing anything.
            if (instrument.Venue.Equals(BingXPublicFeed.Venue))
            {
                BingX.Market = Market;
                // BingX shares Bybit's data cache when one exists; otherwise its own cache is
                // kept.
                if (Bybit != null && Bybit.dataCache != null) BingX.DataCache = Bybit.dataCache;
                BingX.Ensure(instrument);
            }
        }
    }
}
