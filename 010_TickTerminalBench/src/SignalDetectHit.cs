/*
 * Defines the detector's data: a price sample, per-detector settings kept as editable text, a
 * symbol gate for the hot-universe filter, a dump event record, and the immutable hit raised when
 * a detector fires. SignalPresetFile.Validate parses and range-checks the text settings. The hit
 * constructor rejects an instrument that does not match the hit's symbol.
 */
using System;
using Lynx.Trading;

namespace TickTerminalBench
{
    public readonly struct SignalDetectSample
    {
        public readonly long TimeMs;
        public readonly float Price;
        public readonly float DayVolumeMln;

        public SignalDetectSample(long timeMs, float price, float dayVolumeMln)
        {
            TimeMs = timeMs;
            Price = price;
            DayVolumeMln = dayVolumeMln;
        }
    }

    /// <summary>
    /// Numeric settings are strings, so editor text is stored as typed; validation accepts a blank
    /// ScamRiskMax as 100 and a blank DumpQualityMin as 0.
    /// </summary>
    [Serializable]
    public sealed class SignalDetectConfig
    {
        public SignalDetectKind Kind;
        public bool Enabled;
        public bool Dirty;
        public int SoundKind;
        public bool NoCharts;
        public bool MeasureDropHeight;
        public bool RestoreOnSignal;
        public SignalListMode ListMode;
        public string EventMinDepth = "0.7";
        public string EventMaxSeconds = "20";
        public string DetectName = "Drop 1";
        /// <summary>
        /// Local time at construction, formatted with the invariant culture so the text is the same
        /// under any system locale.
        /// </summary>
        public string LastEditDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss",
            System.Globalization.CultureInfo.InvariantCulture);
        public bool Saved = true;
        public bool SoundAlert = true;
        public string AutoCloseSeconds = "180";
        public string DropsMaxTime = "100";
        public string DropsPriceMA = "20";
        public string DropsPriceDelta = "3.0";
        public string DropsPriceLow = "60";
        public string MinDayVolume = "0.5";
        public string ScamRiskMax = "100";
        public string ScamRiskMin = string.Empty;
        public string DumpQualityMin = "0";
        public string BlackList = string.Empty;
        public string WhiteList = string.Empty;
    }

    public static class SignalUniverseGate
    {
        /// <summary>
        /// With the filter off, every symbol passes, even null. With it on, the normalized symbol
        /// must be in the set, and a null set or a blank symbol is rejected.
        /// </summary>
        public static bool Allows(string symbol, bool hotUniverseOnly, System.Collections.Generic.ISet<string> hotUniverseSymbols)
        {
            if (!hotUniverseOnly) return true;
            string normalized = NormalizeSymbol(symbol);
            return !string.IsNullOrEmpty(normalized) && hotUniverseSymbols != null &&
                hotUniverseSymbols.Contains(normalized);
        }

        /// <summary>
        /// Upper-cases the symbol, drops slashes, dashes, underscores and spaces, then appends USDT
        /// unless it is already there. So "btc/usdt" gives BTCUSDT, "eth" gives ETHUSDT and
        /// "eth-usd" gives ETHUSDUSDT; null or blank gives an empty string.
        /// </summary>
        public static string NormalizeSymbol(string symbol)
        {
            string value = (symbol ?? string.Empty).Trim().ToUpperInvariant()
                .Replace("/", string.Empty).Replace("-", string.Empty)
                .Replace("_", string.Empty).Replace(" ", string.Empty);
            return string.IsNullOrEmpty(value) ? string.Empty
                : value.EndsWith("USDT", StringComparison.Ordinal) ? value : value + "USDT";
        }
    }

    public sealed class SignalDumpEvent
    {
        public readonly long StartTime;
        public readonly long LowTime;
        public readonly long Confirmed;
        public readonly double StartPrice;
        public readonly double LowPrice;
        public readonly string Kind;
        /// <summary>
        /// Arguments come in a different order from the fields: start time and price, low time and
        /// price, then the confirmation and kind.
        /// </summary>
        public SignalDumpEvent(long startTime, double startPrice, long lowTime, double lowPrice, long confirmed, string kind)
        { StartTime = startTime; StartPrice = startPrice; LowTime = lowTime; LowPrice = lowPrice; Confirmed = confirmed; Kind = kind; }
    }

    public readonly struct SignalDetectHit
    {
        public readonly InstrumentKey Instrument;
        public readonly SignalDumpEvent DumpEvent;
        public readonly DateTime Time;
        public readonly string DetectName;
        public readonly string Symbol;
        public readonly float PriceDeltaPercent;
        public readonly float LowMinutes;
        public readonly float DayVolumeMln;
        public readonly float LastPrice;
        public readonly bool NoCharts;
        public readonly bool MeasureDropHeight;
        public readonly bool RestoreOnSignal;
        public readonly float AutoCloseSeconds;
        public readonly float SampleSeconds;
        public readonly float SampleStartPrice;
        public readonly float SampleEndPrice;
        public readonly SignalDetectSample[] SetupSamples;

        public SignalDetectHit(DateTime time, string detectName,
                               string symbol, float priceDeltaPercent,
                               float lowMinutes, float dayVolumeMln,
                               float lastPrice, bool noCharts,
                               float autoCloseSeconds,
                               float sampleSeconds = 0f, float sampleStartPrice = 0f,
                               float sampleEndPrice = 0f,
                               SignalDetectSample[] setupSamples = null,
                               bool restoreOnSignal = false,
                               bool measureDropHeight = false,
                               SignalDumpEvent dumpEvent = null,
                               InstrumentKey? instrument = null)
        {
            // Without an explicit instrument, the one LegacyBybitMarket.Instrument builds from the
            // symbol is used.
            Instrument = instrument ?? LegacyBybitMarket.Instrument(symbol);
            // The instrument must be valid and its Symbol must equal symbol exactly, case
            // included, otherwise the constructor throws.
            if (!Instrument.IsValid || !string.Equals(Instrument.Symbol, symbol, StringComparison.Ordinal))
                throw new ArgumentException("Signal instrument must match its native symbol.", nameof(instrument));
            DumpEvent = dumpEvent;
            Time = time;
            DetectName = detectName;
            Symbol = symbol;
            PriceDeltaPercent = priceDeltaPercent;
            LowMinutes = lowMinutes;
            DayVolumeMln = dayVolumeMln;
            LastPrice = lastPrice;
            NoCharts = noCharts;
            MeasureDropHeight = measureDropHeight;
            RestoreOnSignal = restoreOnSignal;
            AutoCloseSeconds = autoCloseSeconds;
            SampleSeconds = sampleSeconds;
            SampleStartPrice = sampleStartPrice;
            SampleEndPrice = sampleEndPrice;
            // Null setup samples become the shared empty array, so readers never see null here.
            SetupSamples = setupSamples ?? Array.Empty<SignalDetectSample>();
        }
    }
}
