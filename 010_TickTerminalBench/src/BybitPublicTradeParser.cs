/*
 * Extracts trades from exchange and cache JSON by scanning raw text instead of building a document
 * tree. Each entry point finds a keyed array, walks the balanced objects inside it one by one, and
 * reads each field by searching for its quoted key within that object's character range, so field
 * order and unknown fields do not matter. ParseTrades reads short exchange keys,
 * ParseSnapshotTrades picks one of two cache layouts per object, and ExtractTopicSymbol compacts a
 * topic's last dotted segment into a symbol.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TickTerminalBench
{
    /// <summary>
    /// Parses the small subset of Bybit public trade fields used by playback.
    /// </summary>
    public static class BybitPublicTradeParser
    {
        public readonly struct Trade
        {
            public readonly float Price;
            public readonly float Size;
            public readonly bool IsBuy;
            public readonly long TimeMs;
            public readonly string TradeId;

            public Trade(float price, float size, bool isBuy, long timeMs, string tradeId)
            {
                Price = price;
                Size = size;
                IsBuy = isBuy;
                TimeMs = timeMs;
                // A null id becomes an empty string, though a default(Trade), as left by a failed
                // parse, still has a null TradeId.
                TradeId = tradeId ?? string.Empty;
            }
        }

        /// <summary>
        /// Clears target first, so a null or empty message still empties a reused list; returns how
        /// many trades were added.
        /// </summary>
        public static int ParseTrades(string json, List<Trade> target)
        {
            target?.Clear();
            if (string.IsNullOrEmpty(json) || target == null) return 0;
            if (!TryFindArray(json, "\"data\"", out int arrayStart, out int arrayEnd)) return 0;

            int count = 0;
            int cursor = arrayStart + 1;
            while (TryFindObject(json, cursor, arrayEnd, out int objectStart, out int objectEnd))
            {
                // Moving past the closing brace before parsing ensures progress even when the
                // object is rejected, so one bad entry does not stop the rest.
                cursor = objectEnd + 1;
                if (TryParseTradeObject(json, objectStart, objectEnd, out var trade))
                {
                    target.Add(trade);
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// The layout is chosen per object: goCacheV2 forces the Go layout for all of them,
        /// otherwise only objects containing an ExchangeTime key use it, so one array may mix both
        /// layouts.
        /// </summary>
        public static int ParseSnapshotTrades(
            string json, List<Trade> target, bool goCacheV2 = false)
        {
            target?.Clear();
            if (string.IsNullOrEmpty(json) || target == null) return 0;
            if (!TryFindArray(json, "\"trades\"", out int arrayStart, out int arrayEnd)) return 0;

            int count = 0;
            int cursor = arrayStart + 1;
            while (TryFindObject(json, cursor, arrayEnd, out int objectStart, out int objectEnd))
            {
                cursor = objectEnd + 1;
                Trade trade;
                // The conditional operator binds looser than ||, so this reads (goCacheV2 ||
                // hasExchangeTime) ? Go parser : snapshot parser.
                bool parsed = goCacheV2
                    || TryFindFieldValue(json, objectStart, objectEnd, "ExchangeTime",
                        out _, out _)
                    ? TryParseGoSnapshotTradeObject(json, objectStart, objectEnd, out trade)
                    : TryParseSnapshotTradeObject(json, objectStart, objectEnd, out trade);
                if (parsed)
                {
                    target.Add(trade);
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Counts every object without validating it, so the result can exceed what
        /// ParseSnapshotTrades returns for the same text.
        /// </summary>
        public static int CountSnapshotTrades(string json)
        {
            if (string.IsNullOrEmpty(json)
                || !TryFindArray(json, "\"trades\"", out int arrayStart, out int arrayEnd))
            {
                return 0;
            }
            int count = 0;
            int cursor = arrayStart + 1;
            while (TryFindObject(json, cursor, arrayEnd, out _, out int objectEnd))
            {
                cursor = objectEnd + 1;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Example: a topic of trade.btc-usdt yields BTCUSDT. A null json gives length 0, which
        /// TryFindFieldValue rejects, so null input, a missing topic, no dot or a trailing dot all
        /// return an empty string.
        /// </summary>
        public static string ExtractTopicSymbol(string json)
        {
            if (!TryFindFieldValue(
                    json, 0, json?.Length ?? 0, "topic", out int start, out int length))
            {
                return string.Empty;
            }

            ReadOnlySpan<char> topic = json.AsSpan(start, length);
            int split = topic.LastIndexOf('.');
            if (split < 0 || split + 1 >= topic.Length) return string.Empty;
            return NormalizeSymbol(topic.Slice(split + 1));
        }

        /// <summary>
        /// Price (p) and size (v) are required; time (T) stays 0 when absent or unparseable, only
        /// the exact text Buy in S marks a buy, and a missing id (i) becomes empty.
        /// </summary>
        private static bool TryParseTradeObject(string json, int start, int end, out Trade trade)
        {
            trade = default;
            if (!TryReadFloat(json, start, end, "p", out float price)
                || !TryReadFloat(json, start, end, "v", out float size))
            {
                return false;
            }

            TryReadLong(json, start, end, "T", out long timeMs);
            bool isBuy = TryFindFieldValue(json, start, end, "S", out int sideStart, out int sideLength)
                && json.AsSpan(sideStart, sideLength).SequenceEqual("Buy".AsSpan());
            string id = TryFindFieldValue(json, start, end, "i", out int idStart, out int idLength)
                ? new string(json.AsSpan(idStart, idLength))
                : string.Empty;
            trade = new Trade(price, size, isBuy, timeMs, id);
            return true;
        }

        /// <summary>
        /// Every field is mandatory: ExchangeTime, Price and Size must be positive, ID non-empty
        /// and Side exactly 66 or 83, with 66 mapping to IsBuy true.
        /// </summary>
        private static bool TryParseGoSnapshotTradeObject(
            string json, int start, int end, out Trade trade)
        {
            trade = default;
            if (!TryReadLong(json, start, end, "ExchangeTime", out long timeMs)
                || timeMs <= 0L
                || !TryReadFloat(json, start, end, "Price", out float price) || price <= 0f
                || !TryReadFloat(json, start, end, "Size", out float size) || size <= 0f
                || !TryReadLong(json, start, end, "Side", out long side)
                || side != 66L && side != 83L
                || !TryFindFieldValue(json, start, end, "ID", out int idStart, out int idLength)
                || idLength == 0)
            {
                return false;
            }

            trade = new Trade(
                price, size, side == 66L, timeMs,
                new string(json.AsSpan(idStart, idLength)));
            return true;
        }

        /// <summary>
        /// timeMs, price and size must parse but are not range-checked; isBuy counts only when
        /// present and true.
        /// </summary>
        private static bool TryParseSnapshotTradeObject(
            string json, int start, int end, out Trade trade)
        {
            trade = default;
            if (!TryReadLong(json, start, end, "timeMs", out long timeMs)
                || !TryReadFloat(json, start, end, "price", out float price)
                || !TryReadFloat(json, start, end, "size", out float size))
            {
                return false;
            }
            bool isBuy = TryReadBool(json, start, end, "isBuy", out bool side) && side;
            string id = TryFindFieldValue(json, start, end, "tradeId",
                out int idStart, out int idLength)
                ? new string(json.AsSpan(idStart, idLength))
                : string.Empty;
            trade = new Trade(price, size, isBuy, timeMs, id);
            return true;
        }

        /// <summary>
        /// Quoted and bare numbers both work because TryFindFieldValue strips quotes; the invariant
        /// culture keeps '.' as the decimal separator on any device locale.
        /// </summary>
        private static bool TryReadFloat(string json, int start, int end, string key, out float value)
        {
            value = 0f;
            return TryFindFieldValue(json, start, end, key, out int valueStart, out int valueLength)
                && float.TryParse(json.AsSpan(valueStart, valueLength), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// A value written with a fraction or exponent fails instead of truncating.
        /// </summary>
        private static bool TryReadLong(string json, int start, int end, string key, out long value)
        {
            value = 0L;
            return TryFindFieldValue(json, start, end, key, out int valueStart, out int valueLength)
                && long.TryParse(json.AsSpan(valueStart, valueLength), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Only true, True, false and False are recognised; anything else, such as 1, reports
        /// failure so callers keep their default.
        /// </summary>
        private static bool TryReadBool(string json, int start, int end, string key, out bool value)
        {
            value = false;
            if (!TryFindFieldValue(json, start, end, key, out int valueStart, out int valueLength))
            {
                return false;
            }
            var text = json.AsSpan(valueStart, valueLength).TrimEnd();
            if (text.SequenceEqual("true".AsSpan()) || text.SequenceEqual("True".AsSpan()))
            {
                value = true;
                return true;
            }
            if (text.SequenceEqual("false".AsSpan()) || text.SequenceEqual("False".AsSpan()))
            {
                value = false;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the raw value of the first occurrence of the quoted key inside [start, end) that
        /// is followed by a colon. Quoted values come back without quotes and with escapes
        /// untouched; bare values run to the next comma, brace or bracket. The search is textual,
        /// so a key inside a nested object within the range can match first.
        /// </summary>
        private static bool TryFindFieldValue(
            string json, int start, int end, string key,
            out int valueStart, out int valueLength)
        {
            valueStart = 0;
            valueLength = 0;
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key) || start < 0
                || end > json.Length || start >= end)
            {
                return false;
            }

            string needle = "\"" + key + "\"";
            int search = start;
            while (search < end)
            {
                int keyStart = json.IndexOf(needle, search, end - search, StringComparison.Ordinal);
                if (keyStart < 0) return false;

                int cursor = keyStart + needle.Length;
                while (cursor < end && char.IsWhiteSpace(json[cursor])) cursor++;
                // The match was not a key, such as a string value equal to the key name, so resume
                // just after it.
                if (cursor >= end || json[cursor] != ':')
                {
                    search = keyStart + needle.Length;
                    continue;
                }

                cursor++;
                while (cursor < end && char.IsWhiteSpace(json[cursor])) cursor++;
                if (cursor >= end) return false;

                if (json[cursor] == '"')
                {
                    int quoteEnd = cursor + 1;
                    while (quoteEnd < end && (json[quoteEnd] != '"' || json[quoteEnd - 1] == '\\')) quoteEnd++;
                    // An unterminated string inside the range counts as no value rather than
                    // reading past end.
                    if (quoteEnd >= end) return false;
                    valueStart = cursor + 1;
                    valueLength = quoteEnd - valueStart;
                    return true;
                }

                int valueEnd = cursor;
                while (valueEnd < end && json[valueEnd] != ',' && json[valueEnd] != '}' && json[valueEnd] != ']') valueEnd++;
                valueStart = cursor;
                valueLength = valueEnd - valueStart;
                return valueLength > 0;
            }

            return false;
        }

        /// <summary>
        /// Takes the first place the key text appears anywhere in json and the first '[' after it,
        /// without checking for a colon between them; start and end are the bracket indices
        /// themselves.
        /// </summary>
        private static bool TryFindArray(string json, string key, out int start, out int end)
        {
            start = 0;
            end = 0;
            int keyIndex = json.IndexOf(key, StringComparison.Ordinal);
            if (keyIndex < 0) return false;
            int openIndex = json.IndexOf('[', keyIndex + key.Length);
            if (openIndex < 0) return false;
            return TryFindBalanced(json, openIndex, '[', ']', out start, out end);
        }

        /// <summary>
        /// Only the opening brace is searched for within maxEnd, which stops the walk at the
        /// array's closing bracket; TryFindBalanced finds the matching close without that bound.
        /// </summary>
        private static bool TryFindObject(string json, int start, int maxEnd, out int objectStart, out int objectEnd)
        {
            objectStart = 0;
            objectEnd = 0;
            int openIndex = json.IndexOf('{', start, maxEnd - start);
            if (openIndex < 0) return false;
            return TryFindBalanced(json, openIndex, '{', '}', out objectStart, out objectEnd);
        }

        /// <summary>
        /// Brackets inside double-quoted strings are skipped. Example: for [{"a":[1]}] from index
        /// 0, depth goes 1, then 2 at the inner '[', back to 1, and 0 at the final ']', so end is
        /// 10. Truncated text never returns to zero and yields false.
        /// </summary>
        private static bool TryFindBalanced(
            string json, int openIndex, char openChar, char closeChar,
            out int start, out int end)
        {
            start = openIndex;
            end = 0;
            int depth = 0;
            bool insideString = false;
            for (int i = openIndex; i < json.Length; i++)
            {
                char ch = json[i];
                if (ch == '"' && (i == 0 || json[i - 1] != '\\')) insideString = !insideString;
                if (insideString) continue;
                if (ch == openChar) depth++;
                else if (ch == closeChar)
                {
                    depth--;
                    if (depth != 0) continue;
                    end = i;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops slashes, hyphens, underscores and whitespace and upper-cases the rest, so btc/usdt
        /// becomes BTCUSDT; up to 64 characters use a stack buffer, longer values a heap array.
        /// </summary>
        private static string NormalizeSymbol(ReadOnlySpan<char> value)
        {
            Span<char> buffer = value.Length <= 64
                ? stackalloc char[value.Length]
                : new char[value.Length];
            int length = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch == '/' || ch == '-' || ch == '_' || char.IsWhiteSpace(ch)) continue;
                buffer[length++] = char.ToUpperInvariant(ch);
            }
            return new string(buffer[..length]);
        }
    }
}
