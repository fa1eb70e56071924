/*
 * Converts the detector settings store to and from a versioned JSON preset and limits what a
 * preset may hold. Encode validates by default and wraps the store with a format tag, schema
 * version 1 and a UTC creation time. Decode checks size, parses, checks tag and version,
 * validates, then marks every detector saved and clean. ReadBounded gives Decode file text under
 * the same cap. Every failure is an InvalidDataException whose message is shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TickTerminalBench
{
    [Serializable]
    public sealed class SignalDetectConfigStore
    {
        public bool DetectorEnabled, BingXEnabled, BingXHotUniverseOnly;
        public List<SignalDetectConfig> Detects = new List<SignalDetectConfig>();
        public SignalListMode GlobalListMode;
        public string GlobalBlackList = "";
        public string GlobalWhiteList = "";
        public bool RestoreOnSignal;
        public int RestoreSettingVersion;
        public bool HotUniverseOnly = true;
    }

    public static class SignalPresetFile
    {
        public const string Format = "lynx-signal-preset";
        public const int MaxBytes = 1024 * 1024;
        /// <summary>
        /// With validate false, the store is written even when Validate would reject it, so the
        /// output may not load back.
        /// </summary>
        public static string Encode(SignalDetectConfigStore settings, bool validate = true)
        {
            if (validate) Validate(settings);
            var document = new Document
            {
                Format = Format,
                SchemaVersion = 1,
                CreatedUtc = DateTime.UtcNow.ToString("O"),
                Settings = settings
            };
            var serializer = new DataContractJsonSerializer(typeof(Document));
            using (var stream = new MemoryStream())
            {
                // The writer does not own the stream, so the MemoryStream stays readable after the
                // writer is disposed; output is indented with two spaces.
                using (var writer = JsonReaderWriterFactory.CreateJsonWriter(stream, Encoding.UTF8, false, true, "  "))
                {
                    serializer.WriteObject(writer, document);
                    writer.Flush();
                }
                // Read only after the writer block closes, so all JSON has been written.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static SignalDetectConfigStore Decode(string json)
        {
            // The limit counts UTF-8 bytes, not characters, so multi-byte text reaches the 1 MB
            // cap sooner.
            if (string.IsNullOrWhiteSpace(json) || Encoding.UTF8.GetByteCount(json) > MaxBytes)
                throw new InvalidDataException("Preset is empty or exceeds 1 MB.");
            Document document;
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    document = (Document)new DataContractJsonSerializer(typeof(Document)).ReadObject(stream);
            }
            catch { throw new InvalidDataException("Invalid or incomplete preset JSON."); }
            // The tag must match exactly, and only schema version 1 loads.
            if (document == null || document.Format != Format || document.SchemaVersion != 1)
                throw new InvalidDataException("Unsupported signal preset format or version.");
            Validate(document.Settings);
            foreach (SignalDetectConfig detect in document.Settings.Detects)
            {
                // Loaded detectors count as saved and unedited, whatever the file says.
                detect.Saved = true;
                detect.Dirty = false;
            }
            // Forced to 1, whatever the file holds.
            document.Settings.RestoreSettingVersion = 1;
            return document.Settings;
        }

        public static string ReadBounded(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Rejects on the on-disk length before reading anything.
                if (stream.Length > MaxBytes) throw new InvalidDataException("Preset exceeds 1 MB.");
                // The encoding throws on invalid UTF-8 bytes; a byte order mark, if present,
                // chooses the decoding.
                using (var reader = new StreamReader(stream, new UTF8Encoding(false, true), true))
                    return reader.ReadToEnd();
            }
        }

        public static void Validate(SignalDetectConfigStore settings)
        {
            // A null store, a null list, an empty list or more than 100 detectors all fail here.
            if (settings?.Detects == null || settings.Detects.Count < 1 || settings.Detects.Count > 100)
                throw new InvalidDataException("A preset must contain 1–100 signals.");
            if (!Enum.IsDefined(typeof(SignalListMode), settings.GlobalListMode))
                throw new InvalidDataException("Invalid global list mode.");
            Text(settings.GlobalBlackList, 8192, "Global blacklist");
            Text(settings.GlobalWhiteList, 8192, "Global whitelist");
            // Names are trimmed and compared ignoring case, so "Drop 1" and " drop 1" collide; the
            // length check uses the untrimmed name.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (SignalDetectConfig detect in settings.Detects)
            {
                if (detect == null || string.IsNullOrWhiteSpace(detect.DetectName)) throw new InvalidDataException("Signal name is required.");
                Text(detect.DetectName, 128, "Signal name");
                if (!names.Add(detect.DetectName.Trim())) throw new InvalidDataException("Duplicate signal name: " + detect.DetectName);
                if (!Enum.IsDefined(typeof(SignalDetectKind), detect.Kind)) throw new InvalidDataException("Invalid signal type.");
                // Dump Event settings are judged by DumpEventSignalGate.ReadSettings; a false
                // return rejects the preset.
                if (detect.Kind == SignalDetectKind.DumpEvent && !DumpEventSignalGate.ReadSettings(detect, out _, out _))
                    throw new InvalidDataException("Dump Event: depth 0.3–100%, duration 1–20 seconds.");
                // The four drop parameters must parse as strictly positive numbers; other kinds
                // skip them.
                if (detect.Kind == SignalDetectKind.PriceDrop)
                {
                    Positive(detect.DropsMaxTime, detect.DetectName + ": max analysis time");
                    Positive(detect.DropsPriceMA, detect.DetectName + ": price MA");
                    Positive(detect.DropsPriceDelta, detect.DetectName + ": drop percent");
                    Positive(detect.DropsPriceLow, detect.DetectName + ": low lookback");
                }
                // Auto close must lie between 0 and 86400 seconds inclusive.
                Number(detect.AutoCloseSeconds, 0f, 86400f, detect.DetectName + ": auto close");
                Number(detect.MinDayVolume, 0f, float.MaxValue, detect.DetectName + ": day volume");
                Number(string.IsNullOrWhiteSpace(detect.ScamRiskMax) ? "100" : detect.ScamRiskMax, 0f, 100f, detect.DetectName + ": scam risk");
                Number(string.IsNullOrWhiteSpace(detect.DumpQualityMin) ? "0" : detect.DumpQualityMin, 0f, 100f, detect.DetectName + ": dump quality");
                // SoundKind must be 0 to 100 inclusive.
                if (!Enum.IsDefined(typeof(SignalListMode), detect.ListMode) || detect.SoundKind < 0 || detect.SoundKind > 100)
                    throw new InvalidDataException("Invalid signal options.");
                Text(detect.BlackList, 8192, "Blacklist"); Text(detect.WhiteList, 8192, "Whitelist");
                Text(detect.LastEditDate, 100, "Edit date");
            }
        }

        [Serializable]
        private sealed class Document { public string Format; public string CreatedUtc; public int SchemaVersion; public SignalDetectConfigStore Settings; }
        /// <summary>
        /// Null counts as length 0 and passes; a value longer than max or containing a NUL
        /// character fails.
        /// </summary>
        private static void Text(string value, int max, string field)
        { if ((value?.Length ?? 0) > max || (value ?? "").IndexOf('\0') >= 0) throw new InvalidDataException(field + " is too long or invalid."); }
        /// <summary>
        /// float.Epsilon is the smallest positive float, so 0 fails and any positive value passes.
        /// </summary>
        private static void Positive(string text, string field) => Number(text, float.Epsilon, float.MaxValue, field);
        /// <summary>
        /// Text over 64 characters fails before parsing. A comma is read as a decimal point, so
        /// "3,0" is 3, but "1,000.5" becomes "1.000.5" and fails. Values that overflow either fail
        /// to parse or parse as infinity, and both are rejected.
        /// </summary>
        private static void Number(string text, float min, float max, string field)
        {
            if ((text?.Length ?? 0) > 64 || !float.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ||
                float.IsNaN(value) || float.IsInfinity(value) || value < min || value > max)
                throw new InvalidDataException("Check " + field + ".");
        }
    }
}
