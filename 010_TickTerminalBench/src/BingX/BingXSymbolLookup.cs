using System;
using System.Collections.Generic;
using System.Linq;

namespace TickTerminalBench.BingX
{
    /// <summary>
    /// Resolves a typed query against the listed BingX symbols: an exact symbol wins; otherwise the
    /// symbols whose base asset starts with the query's base are candidates, and more than one of
    /// them is ambiguous.
    /// </summary>
    internal static class BingXSymbolLookup
    {
        public static string Resolve(string query, IEnumerable<string> symbols, out bool ambiguous)
        {
            ambiguous = false;
            var list = (symbols ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.Ordinal).ToList();
            string normalized;
            try { normalized = BingXPublicFeed.NormalizeQuery(query); }
            catch (ArgumentException) { return null; }
            if (list.Contains(normalized, StringComparer.OrdinalIgnoreCase)) return list.First(s => string.Equals(s, normalized, StringComparison.OrdinalIgnoreCase));
            string baseAsset = normalized.Substring(0, normalized.Length - "-USDT".Length);
            var matches = list.Where(s => s.EndsWith("-USDT", StringComparison.OrdinalIgnoreCase) && s.StartsWith(baseAsset, StringComparison.OrdinalIgnoreCase)).ToList();
            ambiguous = matches.Count > 1;
            return matches.Count == 1 ? matches[0] : null;
        }
    }
}
