/*
 * Builds an instrument key on the fixed real venue and the LINEAR category from a trimmed,
 * upper-cased symbol. A null or blank symbol gives the default key.
 */
using System;

namespace Lynx.Trading
{
    /// <summary>
    /// Maps only the platform's canonical linear convention.
    /// </summary>
    public static class LegacyBybitMarket
    {
        public static readonly VenueKey Venue = new VenueKey("BYBIT", ExchangeEnvironment.Mainnet);
        public static InstrumentKey Instrument(string symbol)
        {
            var s = (symbol ?? string.Empty).Trim();
            // Upper-cases the symbol only when a lowercase character is present.
            foreach (var c in s) if (char.IsLower(c)) { s = s.ToUpperInvariant(); break; }
            return string.IsNullOrEmpty(s) ? default(InstrumentKey) : new InstrumentKey(Venue, "LINEAR", s);
        }
    }
}
