/*
 * Parses exchange instrument-rule responses, validates every row, and merges the results into a
 * lock-guarded in-memory cache keyed by instrument. The two venue entry points check the response
 * envelope and pass the item rows to the shared Publish. Publish builds a full candidate set
 * before it touches the cache, so one bad row throws and leaves the cache unchanged. Each write is
 * scoped by a start time: entries observed after that start are kept, and a complete publish also
 * removes the venue's older entries. Readers call TryGet with a time from the same clock, and it
 * returns only tradable entries inside their observed-to-deadline window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.TradingAdapters.Native;

namespace TickTerminalBench
{
    public sealed class PublicInstrumentRulesCache
    {
        /// <summary>
        /// Milliseconds since startup from Unity's real-time clock, which ignores wall-clock
        /// changes; start, deadline and now values are meant to come from this same clock.
        /// </summary>
        public static long MonotonicMilliseconds => (long)(UnityEngine.Time.realtimeSinceStartupAsDouble * 1000.0);
        private readonly object gate = new object();
        private readonly Dictionary<InstrumentKey, PublicDecimalInstrumentRules> rules = new Dictionary<InstrumentKey, PublicDecimalInstrumentRules>();
        /// <summary>
        /// Incremented once for each publish that passes the staleness check, and stamped into
        /// every entry that publish writes.
        /// </summary>
        private long revision;

        public bool TryGet(InstrumentKey instrument, long now, out PublicDecimalInstrumentRules value)
        {
            lock (gate)
            {
                // An entry counts only when trading is available and now lies in
                // [ObservedMilliseconds, DeadlineMilliseconds); with observed 1000 and deadline
                // 61000, now 61000 already misses. Non-trading entries stay stored but are never
                // returned.
                if (rules.TryGetValue(instrument, out value) && value.TradingAvailable && now >= value.ObservedMilliseconds && now < value.DeadlineMilliseconds) return true;
                value = null;
                return false;
            }
        }

        public void Clear() { lock (gate) rules.Clear(); }
        /// <summary>
        /// An absent or empty field means no upper limit (null); a present value must be positive
        /// or the whole publish fails.
        /// </summary>
        private static decimal? Maximum(XElement row, string field)
        {
            if (NativeJson.Text(row, field).Length == 0) return null;
            var value = NativeJson.Decimal(row, field);
            if (value <= 0m) throw new FormatException("Invalid public maximum");
            return value;
        }

        public void PublishBybit(string json, VenueKey venue, long start, long deadline, bool complete, InstrumentKey? exact = null)
        {
            if (venue.Exchange != "BYBIT") throw new ArgumentException("Foreign public venue");
            var root = NativeJson.Parse(json);
            // Requires retCode 0 and a result list marked as an array; any other shape throws
            // before any row is read.
            if (NativeJson.Integer(root, "retCode") != 0 || root.Element("result")?.Element("list")?.Attribute("type")?.Value != "array") throw new FormatException("Incomplete public rules");
            // A non-empty page cursor means further pages exist, so this page cannot stand for the
            // full set and is refused.
            if (NativeJson.Text(root.Element("result"), "nextPageCursor").Length != 0) throw new FormatException("Public rules pagination incomplete");
            // Passes bybit as true, which selects the plain symbol pattern and the filter-based
            // decimal fields in Publish.
            Publish(root.Element("result").Element("list").Elements("item"), venue, start, deadline, complete, exact, true);
        }

        public void PublishBingX(string json, VenueKey venue, long start, long deadline)
        {
            if (venue.Exchange != "BINGX") throw new ArgumentException("Foreign public venue");
            var root = NativeJson.Parse(json);
            if (NativeJson.Integer(root, "code") != 0 || root.Element("data")?.Attribute("type")?.Value != "array") throw new FormatException("Incomplete public contracts");
            var rows = root.Element("data").Elements("item").ToArray();
            // Every row is checked for a symbol before filtering, so one blank symbol rejects the
            // whole response instead of being skipped.
            if (rows.Any(row => string.IsNullOrWhiteSpace(NativeJson.Text(row, "symbol")))) throw new FormatException("Missing native contract symbol");
            // Only "-USDT" contracts are published, always as a complete set, so cached entries
            // for this venue observed at or before start are removed.
            Publish(rows.Where(row => NativeJson.Text(row, "symbol").EndsWith("-USDT", StringComparison.Ordinal)), venue, start, deadline, true, null, false);
        }

        private void Publish(IEnumerable<XElement> rows, VenueKey venue, long start, long deadline, bool complete, InstrumentKey? exact, bool bybit)
        {
            // Start must be non-negative and before deadline, a partial publish needs an exact
            // instrument, and an exact instrument must be on this venue with market type LINEAR.
            if (start < 0 || deadline <= start || (!complete && exact == null) || (exact != null && (!exact.Value.Venue.Equals(venue) || exact.Value.MarketType != "LINEAR"))) throw new ArgumentException("Invalid public scope/deadline");
            var parsed = new Dictionary<InstrumentKey, PublicDecimalInstrumentRules>();
            foreach (var row in rows)
            {
                var symbolText = NativeJson.Text(row, "symbol");
                // Bybit symbols are 1 to 40 uppercase letters or digits; BingX symbols are 1 to 24
                // such characters followed by "-USDT".
                if (!Regex.IsMatch(symbolText, bybit ? "^[A-Z0-9]{1,40}$" : "^[A-Z0-9]{1,24}-USDT$")) throw new FormatException("Invalid native symbol");
                var instrument = new InstrumentKey(venue, "LINEAR", symbolText);
                // In exact mode only rows for that instrument are accepted, and a symbol repeated
                // within one response throws instead of overwriting.
                if ((exact != null && !exact.Value.Equals(instrument)) || parsed.ContainsKey(instrument)) throw new FormatException("Foreign/duplicate public rule");
                var trading = bybit ? NativeJson.Text(row, "status") == "Trading" : NativeJson.Text(row, "status") == "1" && NativeJson.Text(row, "apiStateOpen") == "true";
                decimal step = 0, tick = 0, minimum = 0, notional = 0; decimal? maxLimit = null, maxMarket = null;
                // Non-trading rows skip decimal parsing and are stored with zeros, so a halted
                // instrument still replaces an older tradable entry.
                if (trading)
                {
                    if (bybit)
                    {
                        var limitRow = row.Element("lotSizeFilter"); var priceRow = row.Element("priceFilter");
                        step = NativeJson.Decimal(limitRow, "qtyStep"); tick = NativeJson.Decimal(priceRow, "tickSize"); minimum = NativeJson.Decimal(limitRow, "minOrderQty"); notional = NativeJson.Decimal(limitRow, "minNotionalValue");
                        maxLimit = Maximum(limitRow, "maxOrderQty"); maxMarket = Maximum(limitRow, "maxMktOrderQty");
                    }
                    else
                    {
                        var quantityPrecision = NativeJson.Integer(row, "quantityPrecision"); var pricePrecision = NativeJson.Integer(row, "pricePrecision");
                        if (quantityPrecision < 0 || quantityPrecision > 12 || pricePrecision < 0 || pricePrecision > 12) throw new FormatException("Invalid native precision");
                        // Precision n becomes 10^-n by repeated division: quantityPrecision 3
                        // gives step 1, then 0.1, 0.01, 0.001. The 0 to 12 bound above keeps the
                        // result exact in decimal.
                        step = tick = 1m; for (long i = 0; i < quantityPrecision; i++) step /= 10m; for (long i = 0; i < pricePrecision; i++) tick /= 10m;
                        minimum = NativeJson.Decimal(row, "tradeMinQuantity"); notional = NativeJson.Decimal(row, "tradeMinUSDT");
                    }
                    // Comparisons with a null maximum are false in C#, so a missing maximum
                    // passes, while a present maximum below the minimum quantity fails.
                    if (step <= 0m || tick <= 0m || minimum <= 0m || notional < 0m || maxLimit < minimum || maxMarket < minimum) throw new FormatException("Invalid public decimal rules");
                }
                // The cached copy is rebuilt under the lock with this publish's revision, so the 0
                // here is not kept.
                parsed.Add(instrument, new PublicDecimalInstrumentRules(instrument, step, tick, minimum, notional, maxLimit, maxMarket, trading, 0, start, deadline, bybit ? "bybit.public.instruments-info" : "bingx.public.quote.contracts"));
            }
            // Zero rows throw even for a full list, so an empty response can never wipe a venue's
            // cache; exact mode needs exactly one row.
            if (parsed.Count == 0 || (exact != null && parsed.Count != 1)) throw new FormatException("Empty public rules");
            lock (gate)
            {
                // A partial publish is dropped when the cache already holds that instrument
                // observed after this start, so an older, slower fetch cannot overwrite newer
                // data.
                if (!complete && rules.Values.Any(value => value.Instrument.Venue.Equals(venue) && value.Instrument.Equals(exact.Value) && value.ObservedMilliseconds > start)) return;
                var nextRevision = ++revision;
                // Keys are copied to an array first because removing entries while enumerating the
                // dictionary would throw; entries observed after start survive.
                if (complete) foreach (var stale in rules.Keys.Where(key => key.Venue.Equals(venue) && rules[key].ObservedMilliseconds <= start).ToArray()) rules.Remove(stale);
                foreach (var pair in parsed)
                {
                    // An entry observed strictly after start is left alone, and one with an equal
                    // timestamp is replaced.
                    if (!rules.TryGetValue(pair.Key, out var current) || current.ObservedMilliseconds <= start)
                    {
                        var value = pair.Value;
                        rules[pair.Key] = new PublicDecimalInstrumentRules(pair.Key, value.QuantityStep, value.PriceTick, value.MinimumQuantity, value.MinimumNotional, value.MaximumLimitQuantity, value.MaximumMarketQuantity, value.TradingAvailable, nextRevision, start, deadline, value.Source);
                    }
                }
            }
        }
    }
}
