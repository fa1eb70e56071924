/*
 * Manages a local market-cache helper process, sound choices per trade event, saved runtime mode
 * settings and a few IMGUI panels for the overlay. The cache path probes a loopback health
 * endpoint first and launches the bundled executable only when that probe fails; any process it
 * launches is tracked so StopOwnedCacheService can kill it later. Sound and mode settings are JSON
 * files under persistentDataPath: loading replaces the in-memory store, and every change in the
 * sound panel saves and then reapplies at once. ApplySoundSettings pushes the chosen samples to
 * the trade simulator and the signal detectors. A background task counts cached candle history as
 * one minute per line of each per-symbol TSV file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    public sealed partial class TerminalOverlay : MonoBehaviour
    {
        /// <summary>
        /// Counts history off the main thread, where each subfolder of market_candles is one symbol
        /// and each line in its .tsv files, searched recursively, is one minute. For example,
        /// folders holding 120 lines and 0 lines give 120 minutes and 1 symbol. A missing root
        /// gives the default metric.
        /// </summary>
        private static async Task<CacheHistoryMetric> CountLocalCacheHistoryMinutesAsync()
        {
            string root = Path.Combine(Application.persistentDataPath, "TickTerminalBench", "market_candles");
            return await Task.Run(() =>
            {
                if (!Directory.Exists(root))
                    return default(CacheHistoryMetric);
                int minutes = 0;
                int symbols = 0;
                foreach (string directory in Directory.GetDirectories(root))
                {
                    int symbolMinutes = 0;
                    foreach (string file in Directory.GetFiles(directory, "*.tsv", SearchOption.AllDirectories))
                        symbolMinutes += CountFileLines(file);
                    // Folders with no lines are left out of the symbol count, so empty or
                    // unreadable caches do not inflate it.
                    if (symbolMinutes > 0)
                    {
                        symbols++;
                        minutes += symbolMinutes;
                    }
                }
                return new CacheHistoryMetric(minutes, symbols);
            });
        }

        /// <summary>
        /// Counts lines by streaming the file rather than loading it whole. An IO or permission
        /// error makes the file count as 0, so one locked file does not fail the whole scan.
        /// </summary>
        private static int CountFileLines(string path)
        {
            try
            {
                int count = 0;
                foreach (string line in File.ReadLines(path))
                {
                    count++;
                }
                return count;
            }
            catch (IOException)
            {
                return 0;
            }
            catch (UnauthorizedAccessException)
            {
                return 0;
            }
        }

        /// <summary>
        /// cacheServiceStarting blocks overlapping start attempts and is cleared only in the
        /// finally block of StartCacheServiceAsync. The returned task is not awaited, so all errors
        /// are handled inside that method. Only loopback URLs are ever started locally.
        /// </summary>
        private void StartCacheServiceIfNeeded()
        {
            if (cacheServiceStarting)
                return;
            if (!IsLocalCacheServiceUrl(cacheServiceUrl))
                return;
            cacheServiceStarting = true;
            StartCacheServiceAsync();
        }

        private async Task StartCacheServiceAsync()
        {
            try
            {
                // The URL is checked again because it can change between the call and this point.
                if (!IsLocalCacheServiceUrl(cacheServiceUrl))
                    return;
                string health = cacheServiceUrl.Trim().TrimEnd('/') + "/api/health-fast";
                try
                {
                    // A health response within 1800 ms means a service is already listening, so
                    // nothing is launched and ownedCacheServiceProcess stays unset.
                    await GetStringWithTimeoutAsync(health, CacheServiceHealthTimeoutMs);
                    cacheServiceStatus = "READY";
                    cacheServiceReady = true;
                    return;
                }
                catch (Exception)
                {
                    // Start below.
                }
                string serviceExe = GetMarketCacheServiceV2Path();
                if (!File.Exists(serviceExe))
                {
                    cacheServiceStatus = "NO GO CACHE";
                    symbolSearchStatus = "CACHE SERVICE V2 NOT FOUND";
                    return;
                }
                // The process is kept so StopOwnedCacheService can kill only a service this
                // overlay started.
                ProcessStartInfo psi = BuildCacheServiceStartInfo(serviceExe);
                ownedCacheServiceProcess = Process.Start(psi);
                cacheServiceStatus = "STARTING";
                // Gives the new process 900 ms to bind its port before the first health check.
                await Task.Delay(900);
                await RefreshCacheServiceHealthAsync();
            }
            catch (Exception ex)
            {
                cacheServiceReady = false;
                cacheServiceStatus = "ERR " + ex.GetType().Name;
                symbolSearchStatus = "CACHE SERVICE START ERROR " + ex.GetType().Name;
            }
            finally
            {
                cacheServiceStarting = false;
            }
        }

        private static bool IsLocalCacheServiceUrl(string url)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri))
                return false;
            string host = uri.Host;
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase);
        }

        private static async Task<string> GetStringWithTimeoutAsync(string url, int timeoutMs)
        {
            // The timeout has a floor of 100 ms, so 50 becomes 100. On timeout the token cancels
            // the request and the call throws, and callers treat that as not ready.
            // EnsureSuccessStatusCode also throws on any non-2xx status.
            using (CancellationTokenSource cts = new CancellationTokenSource(Mathf.Max(100, timeoutMs)))
            using (HttpResponseMessage response = await MarketHttp.GetAsync(url, cts.Token))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        private static async Task<string> GetMarketStringWithTimeoutAsync(string path, int timeoutMs)
        {
            using (CancellationTokenSource cts = new CancellationTokenSource(Mathf.Max(100, timeoutMs)))
            using (HttpResponseMessage response = await MarketHttp.GetAsync(path, cts.Token))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }


        /// <summary>
        /// The listen address always uses the loopback host with the port from cacheServiceUrl.
        /// Both values are quoted, and the working directory is the executable's folder. Shell
        /// execution is off and no window is created, so the service runs hidden.
        /// </summary>
        private ProcessStartInfo BuildCacheServiceStartInfo(string serviceExe)
        {
            return new ProcessStartInfo
            {
                FileName = serviceExe,
                Arguments = "--bybit --addr " + QuoteArg("127.0.0.1:" + GetCacheServicePort().ToString(System.Globalization.CultureInfo.InvariantCulture)) + " --symbol-list " + QuoteArg(BuildCacheServiceSymbolList()),
                WorkingDirectory = Path.GetDirectoryName(serviceExe),
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }

        private void StopOwnedCacheService()
        {
            try
            {
                // HasExited and Kill can throw if the process is already gone, and cleanup ignores
                // that.
                if (ownedCacheServiceProcess != null && !ownedCacheServiceProcess.HasExited)
                    ownedCacheServiceProcess.Kill();
            }
            catch (Exception)
            {
                // Best-effort local cleanup.
            }
            finally
            {
                // Cleared whether or not Kill succeeded, so a later stop never acts on a stale
                // handle.
                ownedCacheServiceProcess = null;
            }
        }

        /// <summary>
        /// The comma-joined list puts five fixed symbols first, then every symbol the simulator has
        /// when one is present, then pinned tabs, in that order. The capacity of 32 is only the
        /// initial list size.
        /// </summary>
        private string BuildCacheServiceSymbolList()
        {
            List<string> symbols = new List<string>(32);
            AddSymbol("BTCUSDT", symbols);
            AddSymbol("ETHUSDT", symbols);
            AddSymbol("SOLUSDT", symbols);
            AddSymbol("DOGEUSDT", symbols);
            AddSymbol("LINKUSDT", symbols);
            if (simulator != null)
            {
                for (int i = 0; i < simulator.SymbolCount; i++)
                    AddSymbol(simulator.GetSymbol(i), symbols);
            }
            foreach (string symbol in pinnedTabs)
                AddSymbol(symbol, symbols);
            return string.Join(",", symbols);
        }

        /// <summary>
        /// Adds a plain exchange symbol, trimmed and upper-cased, once; blanks and scoped paper
        /// keys of other venues are left out.
        /// </summary>
        private static void AddSymbol(string symbol, List<string> symbols)
        {
            string normalized = (symbol ?? string.Empty).Trim().ToUpperInvariant();
            if (normalized.Length == 0 || Lynx.Trading.PaperInstrumentIdentity.IsScoped(symbol) || symbols.Contains(normalized)) return;
            symbols.Add(normalized);
        }

        private string GetMarketCacheServiceV2Path()
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Path.Combine(documents, "Trading", "cache-service-v2", "bin", "cache-service-v2.exe");
        }

        /// <summary>
        /// Uri supplies the scheme default port when none is written, for example 80 for plain
        /// http. The fallback 4181 applies only when the port is not positive or the URL cannot be
        /// parsed.
        /// </summary>
        private int GetCacheServicePort()
        {
            try
            {
                Uri uri = new Uri(cacheServiceUrl);
                return uri.Port > 0 ? uri.Port : 4181;
            }
            catch (Exception)
            {
                return 4181;
            }
        }

        /// <summary>
        /// Wraps the value in double quotes and escapes embedded quotes with a backslash. Null
        /// becomes an empty quoted argument.
        /// </summary>
        private static string QuoteArg(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Uppercases the name and strips slashes, dashes, underscores and spaces, then adds USDT
        /// if it is missing. For example, "btc/usdt" becomes BTCUSDT and "eth" becomes ETHUSDT.
        /// Blank input stays empty.
        /// </summary>
        private static string NormalizeSymbolName(string value)
        {
            string s = (value ?? string.Empty).Trim().ToUpperInvariant().Replace("/", string.Empty).Replace("-", string.Empty).Replace("_", string.Empty).Replace(" ", string.Empty);
            if (s.Length == 0)
                return string.Empty;
            if (!s.EndsWith("USDT", StringComparison.Ordinal))
                return s + "USDT";
            return s;
        }

        private void DrawSoundSettingsWindow(float width, float height)
        {
            if (!showSoundSettings)
                return;
            RefreshAvailableSoundSamples();
            float w = 520f;
            float h = 382f;
            // Places the panel so its right edge sits 210 px in from the screen's right edge,
            // clear of a 198 px right-hand strip plus a 12 px gap.
            float x = width - 198f - w - 12f;
            float y = 190f;
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, darkPanelStatic);
            GUI.Label(new Rect(x + 14f, y + 10f, 240f, 22f), "SOUND SETTINGS", header);
            if (GUI.Button(new Rect(x + w - 72f, y + 10f, 54f, 24f), "CLOSE", tabInactive))
                showSoundSettings = false;
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x + 16f, y + 42f, w - 32f, 24f), "Samples from Sounds/NewSounds. Changes are saved immediately.", muted);
            GUI.color = Color.white;

            // The seven rows are 34 px apart starting 76 px down, so the last row ends near 310 of
            // the panel's 382 px height.
            DrawSevenSoundRows(x + 16f, y + 76f, w - 32f);
        }

        /// <summary>
        /// sampleName is passed by ref to a field of soundSettings, so the arrows change the stored
        /// choice directly. Each step saves first and then reapplies, so the file and the live
        /// audio stay in step.
        /// </summary>
        private void DrawSoundSampleRow(float x, float y, float width, string labelText, string eventKey, ref string sampleName)
        {
            GUI.color = TerminalTheme.Muted;
            GUI.Label(new Rect(x, y + 5f, 94f, 20f), labelText, muted);
            GUI.color = Color.white;
            if (GUI.Button(new Rect(x + 98f, y, 28f, 24f), "<", tabInactive))
            {
                sampleName = StepSoundSample(sampleName, eventKey, -1);
                SaveSoundSettings();
                ApplySoundSettings();
            }
            // A non-empty name that is not among the samples for this event is still shown, marked
            // "(missing)", and the full name goes into the tooltip.
            bool missing = !string.IsNullOrEmpty(sampleName) && Array.IndexOf(GetSoundSamplesForEvent(eventKey), sampleName) < 0;
            GUI.Label(new Rect(x + 134f, y + 2f, width - 226f, 22f), new GUIContent(FormatSoundSampleName(sampleName) + (missing ? " (missing)" : ""), sampleName), label);
            if (GUI.Button(new Rect(x + width - 86f, y, 28f, 24f), ">", tabInactive))
            {
                sampleName = StepSoundSample(sampleName, eventKey, 1);
                SaveSoundSettings();
                ApplySoundSettings();
            }
            if (GUI.Button(new Rect(x + width - 52f, y, 52f, 24f), "TEST", panel))
                PlayUiSoundSample(sampleName);
        }

        private void RefreshAvailableSoundSamples()
        {
            // Asks the library for each event's samples once per draw and discards the result.
            foreach (string eventKey in TerminalSoundLibrary.Events)
            {
                TerminalSoundLibrary.Samples(eventKey);
            }
        }

        private void DrawSevenSoundRows(float x, float y, float width)
        {
            DrawSoundSampleRow(x, y, width, "ENTRY", "Entry", ref soundSettings.Entry);
            DrawSoundSampleRow(x, y + 34f, width, "WIN", "Win", ref soundSettings.Win);
            DrawSoundSampleRow(x, y + 68f, width, "LOSE", "Lose", ref soundSettings.Lose);
            DrawSoundSampleRow(x, y + 102f, width, "DETECT", "Detect", ref soundSettings.Detect);
            DrawSoundSampleRow(x, y + 136f, width, "OPEN CHART", "OpenChart", ref soundSettings.OpenChart);
            DrawSoundSampleRow(x, y + 170f, width, "PLACE LIMIT", "PlaceLimit", ref soundSettings.PlaceLimit);
            DrawSoundSampleRow(x, y + 204f, width, "CANCEL LIMIT", "CancelLimit", ref soundSettings.CancelLimit);
        }

        /// <summary>
        /// Finds the current sample's index and moves one step with wrap-around. With 3 samples,
        /// stepping -1 from index 0 gives -1 % 3 = -1, then +3 = 2, the last one. If the current
        /// name is not found, the index starts at 0, so "&gt;" lands on index 1.
        /// </summary>
        private string StepSoundSample(string current, string eventKey, int direction)
        {
            string[] samples = GetSoundSamplesForEvent(eventKey);
            int index = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                if (samples[i] == current)
                {
                    index = i;
                    break;
                }
            }
            int next = (index + direction) % samples.Length;
            if (next < 0)
                next += samples.Length;
            return samples[next];
        }

        private string[] GetSoundSamplesForEvent(string eventKey)
        {
            return TerminalSoundLibrary.Samples(eventKey);
        }

        private string NormalizeSoundSampleForEvent(string sampleName, string eventKey)
        {
            return TerminalSoundLibrary.Normalize(sampleName, eventKey);
        }

        /// <summary>
        /// Shows only the file stem, so "Sounds/Entry.wav" shows as Entry. Null or blank names show
        /// as Tone.
        /// </summary>
        private static string FormatSoundSampleName(string sampleName)
        {
            string name = Path.GetFileNameWithoutExtension((sampleName ?? string.Empty).Trim());
            return !string.IsNullOrEmpty(name) ? name : "Tone";
        }

        private void PlayUiSoundSample(string sampleName)
        {
            AudioClip clip = LoadSoundSample(sampleName);
            // The synthetic tone is a fallback only when the name formats as Tone. A named sample
            // that fails to load plays nothing.
            if (clip == null && FormatSoundSampleName(sampleName) == "Tone")
            {
                // Casting to object compares the raw reference and skips UnityEngine.Object's
                // overloaded equality, so the tone is built once and then reused.
                if ((object)uiToneClip == null)
                    uiToneClip = BuildTone("UI sound settings tone", 520f, 0.12f, 0.05f);
                clip = uiToneClip;
            }
            if (clip != null && uiAudioSource != null)
            {
                PrepareClip(clip);
                // Plays at 45% volume as a one-shot, so overlapping tests do not cut each other
                // off.
                uiAudioSource.PlayOneShot(clip, 0.45f);
            }
        }

        private void LoadSoundSettings()
        {
            string path = GetSoundSettingsPath();
            // On first run the current in-memory defaults are written out to create the file.
            if (!File.Exists(path))
            {
                SaveSoundSettings();
                soundSettingsApplied = false;
                return;
            }
            try
            {
                SoundSettingsStore loaded = JsonUtility.FromJson<SoundSettingsStore>(File.ReadAllText(path));
                // A null parse result or a read error leaves the current settings in place. The
                // error only sets the status text.
                if (loaded != null)
                {
                    soundSettings = loaded;
                    EnsureDetectAlertSampleSlots();
                }
            }
            catch (Exception ex)
            {
                symbolSearchStatus = "SOUND SETTINGS LOAD ERROR " + ex.GetType().Name;
            }
            // Clearing the flag makes ApplySoundSettingsIfNeeded push the loaded choices out on
            // its next call.
            soundSettingsApplied = false;
        }

        private void SaveSoundSettings()
        {
            try
            {
                EnsureDetectAlertSampleSlots();
                string path = GetSoundSettingsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                AtomicUserFile.Write(path, JsonUtility.ToJson(soundSettings, true));
            }
            catch (Exception ex)
            {
                symbolSearchStatus = "SOUND SETTINGS SAVE ERROR " + ex.GetType().Name;
            }
        }

        private string GetSoundSettingsPath()
        {
            return Path.Combine(Application.persistentDataPath, "TickTerminalBench", "sound_settings.json");
        }

        private void LoadRuntimeModeSettings()
        {
            string path = GetRuntimeModeSettingsPath();
            if (!File.Exists(path))
            {
                // When the file is missing, this returns before the URL normalization and hot-mode
                // assignments below, so those run only after a file was read.
                SaveRuntimeModeSettings();
                return;
            }
            try
            {
                RuntimeModeSettingsStore loaded = JsonUtility.FromJson<RuntimeModeSettingsStore>(File.ReadAllText(path));
                if (loaded != null)
                    runtimeModeSettings = loaded;
            }
            catch (Exception ex)
            {
                symbolSearchStatus = "MODE SETTINGS LOAD ERROR " + ex.GetType().Name;
            }

            // The normalized URL is written back into the store and saved, so the file always
            // holds the normalized form.
            cacheServiceUrl = NormalizeCacheServiceUrl(runtimeModeSettings.CacheServiceUrl);
            runtimeModeSettings.CacheServiceUrl = cacheServiceUrl;
            SaveRuntimeModeSettings();
            defaultHotCacheMode = true;
            hotCacheMode = true;
        }

        private void SaveRuntimeModeSettings()
        {
            try
            {
                if (runtimeModeSettings == null)
                    runtimeModeSettings = new RuntimeModeSettingsStore();
                // DefaultHotMode is always saved as true, whatever value was loaded.
                runtimeModeSettings.DefaultHotMode = true;
                runtimeModeSettings.CacheServiceUrl = NormalizeCacheServiceUrl(cacheServiceUrl);
                string path = GetRuntimeModeSettingsPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonUtility.ToJson(runtimeModeSettings, true));
            }
            catch (Exception ex)
            {
                symbolSearchStatus = "MODE SETTINGS SAVE ERROR " + ex.GetType().Name;
            }
        }

        private string GetRuntimeModeSettingsPath()
        {
            return Path.Combine(Application.persistentDataPath, "TickTerminalBench", "runtime_mode_settings.json");
        }

        /// <summary>
        /// Blank input becomes the default URL, and so does any value containing one of three fixed
        /// host:port forms. Anything else is kept, trimmed.
        /// </summary>
        private static string NormalizeCacheServiceUrl(string url)
        {
            string value = string.IsNullOrWhiteSpace(url) ? DefaultMarketCacheServiceUrl : url.Trim();
            if (value.Contains("127.0.0.1:4181") || value.Contains("localhost:4181") || value.Contains("203.0.113.10:4181"))
                return DefaultMarketCacheServiceUrl;
            return value;
        }

        /// <summary>
        /// Makes sure soundSettings is never null before it is read or serialized.
        /// </summary>
        private void EnsureDetectAlertSampleSlots()
        {
            if (soundSettings == null)
                soundSettings = new SoundSettingsStore();
        }

        private void NormalizeSoundSettingsByEvent()
        {
            EnsureDetectAlertSampleSlots();
            soundSettings.Entry = NormalizeSoundSampleForEvent(soundSettings.Entry, "Entry");
            soundSettings.Win = NormalizeSoundSampleForEvent(soundSettings.Win, "Win");
            soundSettings.Lose = NormalizeSoundSampleForEvent(soundSettings.Lose, "Lose");
            soundSettings.Detect = NormalizeSoundSampleForEvent(soundSettings.Detect, "Detect");
            soundSettings.OpenChart = NormalizeSoundSampleForEvent(soundSettings.OpenChart, "OpenChart");
            soundSettings.PlaceLimit = NormalizeSoundSampleForEvent(soundSettings.PlaceLimit, "PlaceLimit");
            soundSettings.CancelLimit = NormalizeSoundSampleForEvent(soundSettings.CancelLimit, "CancelLimit");
        }

        /// <summary>
        /// A pending dashboard save runs once soundsGlobalSaveAt is positive and that time has
        /// passed. Settings are reapplied when not yet applied or when the sound library's revision
        /// has changed since the last apply.
        /// </summary>
        private void ApplySoundSettingsIfNeeded()
        {
            if (soundsGlobalSaveAt > 0d && Time.realtimeSinceStartupAsDouble >= soundsGlobalSaveAt)
                SaveSoundDashboard();
            if (!soundSettingsApplied || soundLibraryRevision != TerminalSoundLibrary.Revision)
                ApplySoundSettings();
        }

        /// <summary>
        /// The applied flag and revision are recorded first. Names are then normalized per event
        /// before any sample is loaded or handed out.
        /// </summary>
        private void ApplySoundSettings()
        {
            soundSettingsApplied = true;
            soundLibraryRevision = TerminalSoundLibrary.Revision;
            EnsureDetectAlertSampleSlots();
            NormalizeSoundSettingsByEvent();
            TerminalAudio.Configure(soundSettings.Audio);
            detectChartOpenClip = LoadSoundSample(soundSettings.OpenChart);
            PrepareClip(detectChartOpenClip);
            // The trade simulator and signal detector are looked up only when their fields are
            // null, then kept for later applies.
            if (trade == null)
                trade = FindObjectOfType<TradeStateSimulator>();
            if (trade != null)
                trade.ConfigureSoundSamples(soundSettings.Entry, soundSettings.Win, soundSettings.Lose, soundSettings.PlaceLimit, soundSettings.CancelLimit);
            if (signalDetector == null)
                signalDetector = FindLegacySignalDetector();
            if (signalDetector != null)
                signalDetector.ConfigureAlertSamples(new string[] { soundSettings.Detect });
            if (bingxSignalDetector != null)
                bingxSignalDetector.ConfigureAlertSamples(new string[] { soundSettings.Detect });
        }

        private static AudioClip LoadSoundSample(string sampleName)
        {
            return TerminalSoundLibrary.Load(sampleName);
        }

        /// <summary>
        /// Builds a mono sine clip at 44100 Hz scaled to 0.28. For the UI tone, 0.12 s gives 5292
        /// samples with a fade-out over the last 2205 samples (0.05 s). Fade-in runs over about 353
        /// samples (0.008 s), and the two envelopes multiply.
        /// </summary>
        private static AudioClip BuildTone(string name, float frequency, float seconds, float fadeSeconds)
        {
            int sampleRate = 44100;
            // Lengths are clamped to at least one sample, so a zero duration still makes a valid
            // clip and never divides by zero.
            int sampleCount = Mathf.Max(1, Mathf.RoundToInt(sampleRate * seconds));
            float[] samples = new float[sampleCount];
            int fadeSamples = Mathf.Max(1, Mathf.RoundToInt(sampleRate * fadeSeconds));
            for (int i = 0; i < sampleCount; i++)
            {
                float t = i / (float)sampleRate;
                float fadeOut = Mathf.Clamp01((sampleCount - i) / (float)fadeSamples);
                float fadeIn = Mathf.Clamp01(i / (sampleRate * 0.008f));
                float env = fadeIn * fadeOut;
                samples[i] = Mathf.Sin(t * frequency * Mathf.PI * 2f) * env * 0.28f;
            }
            AudioClip clip = AudioClip.Create(name, sampleCount, 1, sampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
        /// <summary>
        /// The invisible button is drawn first to catch the click, so the box and the check mark
        /// drawn after it already show the toggled value in the same frame.
        /// </summary>
        private void DrawCheckbox(Rect rect, ref bool value)
        {
            if (GUI.Button(rect, GUIContent.none, panel))
                value = !value;
            GUI.color = TerminalTheme.Rgb(6, 9, 10, 0.96f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = value ? TerminalTheme.Rgb(72, 58, 12, 1f) : TerminalTheme.Rgb(34, 39, 42, 1f);
            GUI.DrawTexture(new Rect(rect.x + 3f, rect.y + 3f, rect.width - 6f, rect.height - 6f), Texture2D.whiteTexture);
            if (value)
                DrawCheckMark(rect);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws a tick as two bars rotated -42 and +42 degrees. RotateAroundPivot builds on
        /// GUI.matrix, so the matrix is restored between and after the bars, and the caller's color
        /// is restored too.
        /// </summary>
        private void DrawCheckMark(Rect rect)
        {
            Color oldColor = GUI.color;
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.color = TerminalTheme.Rgb(255, 210, 38, 1f);
            GUIUtility.RotateAroundPivot(-42f, new Vector2(rect.x + rect.width * 0.38f, rect.y + rect.height * 0.62f));
            GUI.DrawTexture(new Rect(rect.x + rect.width * 0.27f, rect.y + rect.height * 0.56f, rect.width * 0.34f, 3f), Texture2D.whiteTexture);
            GUI.matrix = oldMatrix;
            GUIUtility.RotateAroundPivot(42f, new Vector2(rect.x + rect.width * 0.58f, rect.y + rect.height * 0.54f));
            GUI.DrawTexture(new Rect(rect.x + rect.width * 0.46f, rect.y + rect.height * 0.43f, rect.width * 0.48f, 3f), Texture2D.whiteTexture);
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
        }

        private void DrawHotKeysWindow(float width, float height)
        {
            if (!showHotKeys)
                return;
            float w = 360f;
            float h = 596f;
            float x = width - 198f - w - 12f;
            float y = 92f;
            GUI.Box(new Rect(x, y, w, h), GUIContent.none, darkPanelStatic);
            GUI.Label(new Rect(x + 14f, y + 10f, 220f, 22f), "HOTKEYS", header);
            if (GUI.Button(new Rect(x + w - 72f, y + 10f, 54f, 24f), "CLOSE", tabInactive))
                showHotKeys = false;
            // Rows start 46 px down at 26 px each, so the 21 rows end near 592 of the panel's 596
            // px height.
            float row = y + 46f;
            DrawHotKeyList(x + 16f, ref row, 26f);
        }

        /// <summary>
        /// Rows are only labels, and adding one means also making the panel height bigger.
        /// </summary>
        private void DrawHotKeyList(float x, ref float row, float step)
        {
            DrawHotKeyRow(x, row, "Tab", "Auto Fit active chart");
            row += step;
            DrawHotKeyRow(x, row, "Alt + Left click", "Set / clear dump depth and reward/risk x");
            row += step;
            DrawHotKeyRow(x, row, "Alt + 1", "Chase LONG with smart stop");
            row += step;
            DrawHotKeyRow(x, row, "Alt + 3", "Chase LONG with standard SL");
            row += step;
            DrawHotKeyRow(x, row, "F1 / Alt + X", "Exit current position MARKET");
            row += step;
            DrawHotKeyRow(x, row, "F3 / Alt + Z", "Place current position LIMIT exit");
            row += step;
            DrawHotKeyRow(x, row, "F5", "Close 50% with LIMIT");
            row += step;
            DrawHotKeyRow(x, row, "F8", "Enable preset trailing stop");
            row += step;
            DrawHotKeyRow(x, row, "F10", "Enable preset TP decay");
            row += step;
            DrawHotKeyRow(x, row, "Ctrl + C", "Cancel all LIMIT orders");
            row += step;
            DrawHotKeyRow(x, row, "Space", "Return chart to live edge");
            row += step;
            DrawHotKeyRow(x, row, "Shift + Space", "Toggle Hold Chart");
            row += step;
            DrawHotKeyRow(x, row, "Esc", "Close active chart");
            row += step;
            DrawHotKeyRow(x, row, "Enter", "Open symbol from search");
            row += step;
            DrawHotKeyRow(x, row, "Mouse wheel", "Time zoom at cursor");
            row += step;
            DrawHotKeyRow(x, row, "Ctrl + wheel", "Price scale at cursor");
            row += step;
            DrawHotKeyRow(x, row, "Left drag chart", "Pan time and price");
            row += step;
            DrawHotKeyRow(x, row, "Double click depth", "Place limit LONG");
            row += step;
            DrawHotKeyRow(x, row, "Drag depth order", "Move limit / TP / SL");
            row += step;
            DrawHotKeyRow(x, row, "Double click tab", "Pin or unpin chart");
            row += step;
            DrawHotKeyRow(x, row, "Right click tab", "Close chart tab");
        }

        private void DrawHotKeyRow(float x, float y, string key, string description)
        {
            GUI.color = TerminalTheme.Amber;
            GUI.Label(new Rect(x, y, 118f, 20f), key, header);
            GUI.color = TerminalTheme.Text;
            GUI.Label(new Rect(x + 126f, y, 200f, 20f), description, label);
            GUI.color = Color.white;
        }

        public void OpenA02BybitAccountSettings()
        {
            // Clears bybitApiInitialized before the API window is shown again.
            bybitApiInitialized = false;
            showApiWindow = true;
        }

        public void OpenA02LicenseSettings()
        {
            // License settings open the getting-started view.
            OpenGettingStarted();
        }
    }
}
