/*
 * Derives a deal scope as a SHA-256 hash of a trading context's venue, profile and mode plus the
 * instrument, checks a chart tab against a stored scope, and builds scoped storage keys.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Lynx.Trading;

namespace TickTerminalBench
{
    internal static class ContractDealIdentity
    {
        internal static string Scope(TradingContext context, InstrumentKey instrument)
        {
            // Throws for an invalid context or an instrument the context does not accept.
            if (!context.IsValid || !context.Accepts(instrument))
                throw new ArgumentException("Original deal scope required.");
            var text = new StringBuilder();
            var parts = new[] {
                context.Connection.Venue.Exchange,
                ((int)context.Connection.Venue.Environment).ToString(CultureInfo.InvariantCulture),
                context.Connection.ProfileId,
                ((int)context.Mode).ToString(CultureInfo.InvariantCulture),
                instrument.MarketType,
                instrument.Symbol
            };
            // Length prefixes keep part boundaries unambiguous: parts "ab","c" give "2:ab1:c"
            // while "a","bc" give "1:a2:bc".
            foreach (var part in parts)
                text.Append(part.Length.ToString(CultureInfo.InvariantCulture))
                    .Append(':').Append(part);
            using (var digest = SHA256.Create())
            {
                var bytes = digest.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()));
                // Yields the 32-byte hash as 64 uppercase hex characters.
                return BitConverter.ToString(bytes).Replace("-", "");
            }
        }

        /// <summary>
        /// An empty scope matches any tab, even null; otherwise the tab's trading context must
        /// accept its instrument and produce the same scope, compared ordinally.
        /// </summary>
        internal static bool Matches(
            string scope,
            ChartTabContext? tab) => string.IsNullOrEmpty(scope) ||
                                     (tab?.Trading is { } context &&
                                      context.Accepts(tab.Instrument) &&
                                      string.Equals(scope,
                                          Scope(context, tab.Instrument),
                                          StringComparison.Ordinal));

        /// <summary>
        /// Without a scope the legacy key comes back unchanged; otherwise the key becomes
        /// scope|LONG or SHORT|cycle|legacyKey.
        /// </summary>
        internal static string StoredKey(
            string scope,
            string cycle,
            bool isLong,
            string legacyKey) => string.IsNullOrEmpty(scope)
            ? legacyKey
            : scope + "|" + (isLong ? "LONG" : "SHORT") +
              "|" + cycle + "|" + legacyKey;
    }
}
