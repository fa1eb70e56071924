/*
 * Buffers recent live trades per instrument and, when a detection is reported, turns that buffer
 * plus the next few minutes of trades into a clip that a per-venue capture source fills and that
 * is then written to disk on a worker task. Trades come in through RememberLiveFrame or
 * RememberDurableTrade. Indicators come in through the two ObserveIndicator overloads. Everything
 * then meets in the static pre-roll and history tables and in the one recorder instance's capture
 * list, which Update polls every frame. A separate client keeps a server-held training balance for
 * the signed-in account. It stores trade results per account until each one is settled and tracks
 * one credit purchase through checkout and claim.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TickTerminalBench
{
    /// <summary>
    /// Static entry points share one lazily created instance, whose captures and writers lists are
    /// only touched from Unity's main thread, apart from the writer tasks themselves.
    /// </summary>
    public sealed class TrainingRecorder : MonoBehaviour
    {
        public static string Status = "Ready to record detections";
        public static bool AutoRecord
        {
            // The setting is read once and cached. Any stored value other than "false", including
            // a missing one, means auto-record is on.
            get { if (autoRecord == null) autoRecord = UserDataStore.Instance.GetSetting("training_auto_record", "true") != "false"; return autoRecord.Value; }
            // Reads through the getter first, so setting the current value neither rewrites the
            // setting nor loads it twice.
            set { if (AutoRecord == value) return; autoRecord = value; UserDataStore.Instance.SetSetting("training_auto_record", value ? "true" : "false"); }
        }
        public static string Library => System.IO.Path.Combine(Application.persistentDataPath, "TickTerminalBench", "training_clips");
        private static readonly System.Collections.Generic.Dictionary<Lynx.Trading.InstrumentKey, Preroll> livePreroll = new System.Collections.Generic.Dictionary<Lynx.Trading.InstrumentKey, Preroll>();
        private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<TrainingIndicator>> indicatorHistory = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<TrainingIndicator>>();
        private static readonly TrainingIndicatorBuffer typedIndicators = new TrainingIndicatorBuffer();
        /// <summary>
        /// Appends one tick to the instrument's rolling pre-roll queue. At most 8 instruments are
        /// tracked, and each queue is capped by row count, estimated bytes and age.
        /// </summary>
        private static void Remember(Lynx.Trading.InstrumentKey instrument, TrainingTick tick)
        {
            // Ticks without a terminal receive time are dropped because the age trim below is
            // measured against that time.
            if (TrainingSession.Enabled || !AutoRecord || tick.TerminalReceiveMs <= 0) return;
            if (!livePreroll.TryGetValue(instrument, out Preroll preroll))
            {
                if (livePreroll.Count >= 8)
                {
                    var evict = default(Lynx.Trading.InstrumentKey); long oldest = long.MaxValue;
                    // Picks the instrument whose front row arrived earliest. An empty queue scores
                    // 0 and so is evicted first.
                    foreach (var row in livePreroll) if (row.Value.Rows.Count == 0 || row.Value.Rows.Peek().ArrivalMs < oldest) { evict = row.Key; oldest = row.Value.Rows.Count == 0 ? 0 : row.Value.Rows.Peek().ArrivalMs; }
                    // If nothing was picked, evict keeps its default value and IsValid keeps that
                    // default from being removed.
                    if (evict.IsValid) livePreroll.Remove(evict);
                }
                livePreroll[instrument] = preroll = new Preroll();
            }
            // The byte count is an estimate of 160 bytes plus 4 per id character. A 10-character
            // id adds 200. The same formula is subtracted on dequeue, so Bytes stays the sum over
            // queued rows.
            preroll.Rows.Enqueue(tick); preroll.Bytes += 160L + (tick.Id?.Length ?? 0) * 4L;
            // The queue is trimmed to 60000 rows and 8 MiB, and rows older than 70 s before the
            // new tick are dropped. For a tick at 1000000 ms, a front row at 929999 ms is removed.
            // Both producers set ArrivalMs equal to TerminalReceiveMs, so the two clocks match.
            while (preroll.Rows.Count > 60000 || preroll.Bytes > 8388608L || preroll.Rows.Count > 0 &&
                   preroll.Rows.Peek().ArrivalMs < tick.TerminalReceiveMs - 70000L)
            {
                var removed = preroll.Rows.Dequeue();
                preroll.Bytes -= 160L + (removed.Id?.Length ?? 0) * 4L;
            }
        }

        public static void RememberLiveFrame(GoCacheV2Frame frame)
        {
            // Only delta frames that carry an observed receive time are buffered. Every trade in
            // one frame gets the frame's receive time.
            if (frame == null || frame.Type != GoCacheV2FrameType.Delta || frame.ObservedReceiveMs <= 0) return;
            var instrument = Lynx.Trading.LegacyBybitMarket.Instrument(frame.Symbol);
            foreach (var trade in frame.Trades)
                Remember(instrument, new TrainingTick
                {
                    Id = !string.IsNullOrEmpty(trade.TradeId) ? trade.TradeId : trade.Sequence.ToString(),
                    Source = "bybit-cache-v2", StoreId = "legacy-cache-no-store-id",
                    Timing = "terminal-live",
                    ExchangeMs = trade.ExchangeTimeMs, ReceiveMs = trade.ReceiveTimeMs,
                    TerminalReceiveMs = frame.ObservedReceiveMs, ArrivalMs = frame.ObservedReceiveMs, Sequence = trade.Sequence,
                    Price = trade.Price, Size = trade.Size, Buy = trade.IsBuy
                });
        }

        public static void RememberDurableTrade(Lynx.Trading.InstrumentKey instrument, string store, Lynx.Cache.Streaming.CacheTrade row, bool live)
        {
            // Only live rows are kept. Sides other than 66 and 83 are ignored, and 66 is recorded
            // as a buy.
            if (!live || row.Side != 66 && row.Side != 83) return;
            Remember(instrument, new TrainingTick {
                Id = row.Id, Source = "durable-trades-v1", StoreId = store, Timing = "terminal-live",
                ExchangeMs = row.ExchangeTimeMs, ReceiveMs = row.ReceiveTimeMs, TerminalReceiveMs = row.TerminalReceiveMs,
                ArrivalMs = row.TerminalReceiveMs, Sequence = row.Sequence, Price = (float)row.Price,
                Size = (float)row.Size, Buy = row.Side == 66
            });
        }

        /// <summary>
        /// Typed indicators go to the shared buffer. They are attached to open captures only when
        /// Observe accepts the item.
        /// </summary>
        public static void ObserveIndicator(Lynx.Trading.InstrumentKey instrument, TrainingIndicator item)
        {
            if (TrainingSession.Enabled || !AutoRecord
                || !typedIndicators.Observe(instrument, item, System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
                return;
            if (instance != null)
                foreach (var capture in instance.captures)
                    typedIndicators.Attach(capture.Clip, item.TimeMs);
        }

        /// <summary>
        /// Keeps up to a minute of string-keyed indicators per symbol and kind. New detections look
        /// back into this history, and open captures on that exchange also get each new entry as it
        /// arrives.
        /// </summary>
        public static void ObserveIndicator(string symbol, string kind, float score, string status)
        {
            if (TrainingSession.Enabled || !AutoRecord || string.IsNullOrEmpty(symbol)) return;
            long now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string key = symbol + "|" + kind;
            // Once more than 200 keys exist, the whole history is cleared before a new key is
            // added, not trimmed.
            if (!indicatorHistory.TryGetValue(key, out var rows)) { if (indicatorHistory.Count > 200) indicatorHistory.Clear(); indicatorHistory[key] = rows = new System.Collections.Generic.List<TrainingIndicator>(); }
            // Throttles each symbol and kind to one entry per 250 ms. A second call 100 ms after
            // the last entry is dropped.
            if (rows.Count > 0 && now - rows[rows.Count - 1].TimeMs < 250) return;
            var entry = new TrainingIndicator { TimeMs = now, Kind = kind, Score = score, Status = status };
            // Trims entries older than 60 s only when a new entry is added to that key.
            rows.Add(entry); rows.RemoveAll(row => row.TimeMs < now - 60000);
            // The symbol "*" reaches every open capture on the "BYBIT" exchange. Entries after a
            // clip's EndMs are not added.
            if (instance != null) foreach (var capture in instance.captures) if (capture.Clip.Exchange == "BYBIT" && (capture.Clip.Symbol == symbol || symbol == "*") && now <= capture.Clip.EndMs) capture.Clip.Indicators.Add(entry);
        }

        private sealed class Preroll { public readonly System.Collections.Generic.Queue<TrainingTick> Rows = new System.Collections.Generic.Queue<TrainingTick>(); public long Bytes; }
        /// <summary>
        /// Pairs a clip buffer with the source that fills it. Clip is read through the buffer so
        /// both always refer to the same clip.
        /// </summary>
        private sealed class Capture
        {
            public TrainingCaptureBuffer Buffer; public ITrainingCaptureSource Source;
            public TrainingClip Clip => Buffer.Clip;
        }
        /// <summary>
        /// Open captures that Update still pumps. Finished ones move to writers until their save
        /// task completes.
        /// </summary>
        private readonly System.Collections.Generic.List<Capture> captures = new System.Collections.Generic.List<Capture>();
        /// <summary>
        /// Save tasks still running. They count against the capture limit and the storage
        /// reservation in Begin.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Threading.Tasks.Task> writers = new System.Collections.Generic.List<System.Threading.Tasks.Task>();
        /// <summary>
        /// Symbol overload. It maps the symbol to an instrument with LegacyBybitMarket and
        /// forwards.
        /// </summary>
        public static void RecordDetection(string symbol, string signal, long triggerMs,
            float sampleSeconds = 0f, float startPrice = 0f, float endPrice = 0f)
        {
            RecordDetection(Lynx.Trading.LegacyBybitMarket.Instrument(symbol), signal, triggerMs,
                sampleSeconds, startPrice, endPrice);
        }

        public static void RecordDetection(Lynx.Trading.InstrumentKey instrument, string signal, long triggerMs,
            float sampleSeconds = 0f, float startPrice = 0f, float endPrice = 0f)
        {
            if (!AutoRecord || TrainingSession.Enabled) return;
            // Creates the recorder GameObject on first use and keeps it across scene loads. Any
            // exception from Begin, such as an unsupported venue, is turned into a status message.
            try { if (instance == null) { instance = new GameObject("Training recorder").AddComponent<TrainingRecorder>(); DontDestroyOnLoad(instance.gameObject); } instance.Begin(instrument, signal, triggerMs, sampleSeconds, startPrice, endPrice); }
            catch (Exception) { Status = "Recording could not start: source or instrument unavailable"; }
        }
        /// <summary>
        /// Order matters: the capacity check, the duplicate check and the count limit all come
        /// before any buffer or source is created. A capture is listed only after its source is
        /// built.
        /// </summary>
        private void Begin(Lynx.Trading.InstrumentKey instrument, string signal, long triggerMs,
            float sampleSeconds, float startPrice, float endPrice)
        {
            System.IO.Directory.CreateDirectory(Library);
            // Only finished .lynxclip files are counted toward used storage.
            long storageBytes = 0; foreach (string path in System.IO.Directory.GetFiles(Library, "*.lynxclip")) storageBytes += new System.IO.FileInfo(path).Length;
            // Reserves 256 MiB for each open capture, each writer and the new one, and allows at
            // most 2 GiB in total. With 1.5 GiB stored and one capture open, 1.5 GiB + 2 × 256 MiB
            // is exactly 2 GiB, which is still allowed.
            if (storageBytes + (captures.Count + writers.Count + 1L) * 256 * 1024 * 1024 > 2147483648L)
            { Status = "Training library capacity reached. Move old clips before recording more."; return; }
            // A detection for an instrument that already has a clip running past the trigger is
            // dropped silently, without a status change.
            foreach (var capture in captures)
                if (capture.Buffer.Instrument.Equals(instrument) && triggerMs < capture.Clip.EndMs) return;
            if (captures.Count + writers.Count >= 4) { Status = "Recording limit: 4 captures/writers; detection skipped"; return; }
            var buffer = new TrainingCaptureBuffer(instrument, signal, triggerMs, 500000);
            // Attaches typed indicators up to the trigger time before the pre-roll is copied in.
            typedIndicators.Attach(buffer.Clip, triggerMs);
            buffer.Clip.DetectSampleSeconds = sampleSeconds; buffer.Clip.DetectStartPrice = startPrice; buffer.Clip.DetectEndPrice = endPrice;
            // Seeds the clip with buffered ticks from StartMs through the trigger. Later ticks
            // come from the capture source.
            if (livePreroll.TryGetValue(instrument, out var recent))
                foreach (var tick in recent.Rows)
                    if (tick.ArrivalMs >= buffer.Clip.StartMs && tick.ArrivalMs <= triggerMs) buffer.Add(instrument, tick);
            ITrainingCaptureSource source;
            if (instrument.Venue.Equals(Lynx.Trading.LegacyBybitMarket.Venue))
            {
                // History keys are "symbol|kind", so the prefix test picks this symbol's
                // indicators plus the wildcard ones.
                foreach (var row in indicatorHistory)
                    if (row.Key.StartsWith(instrument.Symbol + "|", StringComparison.Ordinal) || row.Key.StartsWith("*|", StringComparison.Ordinal))
                        foreach (var item in row.Value)
                            if (item.TimeMs >= buffer.Clip.StartMs && item.TimeMs <= triggerMs) buffer.Clip.Indicators.Add(item);
                var endpoint = UnityEngine.Object.FindObjectOfType<BybitPublicFeed>();
                // When no feed object is in the scene, a fixed loopback address is used.
                source = new BybitTrainingCaptureSource(buffer, endpoint != null
                    ? endpoint.goCacheV2Url : "http://127.0.0.1:4191");
            }
            else if (instrument.Venue.Equals(BingX.BingXPublicFeed.Venue))
            {
                // BingX is a narrow durable-store consumer, not an Go Cache v2 substitute.
                var feed = UnityEngine.Object.FindObjectOfType<BingX.BingXPublicFeed>();
                // The exception is caught in RecordDetection and shown as the status.
                if (feed == null || string.IsNullOrWhiteSpace(feed.HistoryCacheUrl))
                    throw new System.InvalidOperationException("Durable endpoint unavailable.");
                source = new BingXTrainingCaptureSource(buffer, feed.HistoryCacheUrl);
            }
            else throw new System.InvalidOperationException("Unsupported capture venue.");
            captures.Add(new Capture { Buffer = buffer, Source = source });
            Status = "Recording " + instrument + " · 60 s before + 5 min after";
        }
        /// <summary>
        /// Runs once per frame. It prunes finished writers, pumps each open capture and finishes
        /// those that are done.
        /// </summary>
        private void Update()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            writers.RemoveAll(task => task.IsCompleted);
            // Walks backward so RemoveAt does not skip entries. A capture ends 15 s after EndMs,
            // or at once if its source failed or the buffer reports issues. Only the timed-out
            // case passes elapsed as true. The capture is removed before Finish so a throwing
            // Finish is not retried.
            for (int i = captures.Count - 1; i >= 0; i--) { var capture = captures[i]; capture.Source.Pump(); if (now >= capture.Clip.EndMs + 15000 || capture.Source.Failed || capture.Buffer.HasIssues) { captures.RemoveAt(i); try { Finish(capture, now >= capture.Clip.EndMs + 15000); } catch (Exception) { Status = "Recording save failed"; capture.Source.Dispose(); } } }
        }
        private void Finish(Capture capture, bool elapsed)
        {
            // One last pump collects data that arrived since the last Update before the buffer is
            // closed.
            capture.Source.Pump();
            capture.Buffer.Finish(elapsed, capture.Source.Pending);
            capture.Source.Dispose();
            // Clips with no trades are never written. The source is already disposed at this
            // point.
            if (capture.Clip.Ticks.Count == 0) { Status = "No trades captured for " + capture.Clip.IdentityLabel; return; }
            string folder = Library;
            System.IO.Directory.CreateDirectory(folder);
            // The file name starts with the trigger time in UTC, such as 20240101-093000.
            string stamp = DateTimeOffset.FromUnixTimeMilliseconds(capture.Clip.TriggerMs).UtcDateTime.ToString("yyyyMMdd-HHmmss");
            string path = System.IO.Path.Combine(folder, stamp + "-" + capture.Clip.Exchange + "-" + capture.Clip.Id + ".lynxclip");
            // The write runs on a worker task. A clip over 256 MiB of UTF-8 is rejected, which
            // matches the per-capture reservation in Begin. Writing to .partial and then moving
            // means a .lynxclip file only appears once it is fully written. Status is set from the
            // worker thread.
            writers.Add(System.Threading.Tasks.Task.Run(() => { try { capture.Clip.Validate(); string json = JsonUtility.ToJson(capture.Clip); if (Encoding.UTF8.GetByteCount(json) > 268435456L) throw new System.IO.InvalidDataException("Clip byte budget exceeded."); System.IO.File.WriteAllText(path + ".partial", json); System.IO.File.Move(path + ".partial", path); Status = "Saved " + capture.Clip.IdentityLabel + " · " + capture.Clip.Ticks.Count + " trades · " + (capture.Clip.Complete ? "captured" : "incomplete"); } catch (Exception) { Status = "Recording save failed"; } }));
        }
        /// <summary>
        /// On quit, open captures are saved as not elapsed, and the method waits up to 5 s for all
        /// writers.
        /// </summary>
        private void OnApplicationQuit() { foreach (var capture in captures) { try { Finish(capture, false); } catch (Exception) { capture.Source.Dispose(); } } captures.Clear(); System.Threading.Tasks.Task.WaitAll(writers.ToArray(), 5000); }
        private static TrainingRecorder instance;
        /// <summary>
        /// Null until AutoRecord is first read.
        /// </summary>
        private static bool? autoRecord;
    }

    /// <summary>Always disabled in the trading executable.</summary>
    public static class TrainingSession
    {
        /// <summary>
        /// Constant false, so the TrainingSession.Enabled checks in the recorder never block
        /// recording.
        /// </summary>
        public static bool Enabled => false;
        public static long ClockMs => 0L;
        public static string StorageRoot => System.IO.Path.Combine(Application.persistentDataPath, "TickTerminalBench");
        internal static bool HasTrainingArguments(string[] args)
        {
            // True as soon as any argument starts with "--training-" or "--trainer-". Null entries
            // are skipped.
            foreach (string arg in args) if (arg != null && (arg.StartsWith("--training-", StringComparison.Ordinal) || arg.StartsWith("--trainer-", StringComparison.Ordinal))) return true;
            return false;
        }
    }

    /// <summary>Server-authoritative, instance-local Training Stack.</summary>
    public sealed class TrainingStackClient : IDisposable
    {
        /// <summary>
        /// The JSON DTOs are read with JsonUtility, so field names must match the server's keys
        /// exactly.
        /// </summary>
        [Serializable] public sealed class Account { public bool eligible, paymentAvailable; public string accountId, balance; }
        [Serializable] public sealed class Order { public string id, status, qr; public long expiresAt; }
        [Serializable] public sealed class Settlement { public string eventId, delta; }
        /// <summary>
        /// Holds pending settlements plus the current checkout key and order id. It is stored under
        /// storageKey, and the settlements also under a per-account result key.
        /// </summary>
        [Serializable] private sealed class Journal { public string checkoutKey, orderId; public System.Collections.Generic.List<Settlement> items = new System.Collections.Generic.List<Settlement>(); }
        [Serializable] private sealed class Claim { public string ID, ReceiptID, PayerUID; }
        [Serializable] private sealed class MembershipEnvelope { public Membership member; }
        [Serializable] private sealed class Membership { public string membershipStatus; }

        /// <summary>Founding Members and Testers are always unrestricted.</summary>
        public string MembershipStatus { get; private set; }
        public bool RequiresStack => RequiresTrainingStack(MembershipStatus, Snapshot);
        /// <summary>
        /// Founding and tester statuses never need the stack. A member needs it unless an account
        /// is loaded and marked ineligible. A null or unknown status always needs it.
        /// </summary>
        public static bool RequiresTrainingStack(string membership, Account account)
        {
            if (membership == "FOUNDING_MEMBER" || membership == "LYNX_TESTER") return false;
            return membership != "LYNX_MEMBER" || account == null || account.eligible;
        }
        public static string ParseMembership(string json)
        {
            // Any status outside the three known values, including a missing member object, throws
            // so the UI shows a verify-again error.
            Membership member = UnityEngine.JsonUtility.FromJson<MembershipEnvelope>(json)?.member;
            string status = member?.membershipStatus;
            if (status != "LYNX_MEMBER" && status != "FOUNDING_MEMBER" && status != "LYNX_TESTER")
                throw new InvalidOperationException("Cannot verify Training Stack membership. Retry account sync.");
            return status;
        }
        public Account Snapshot { get; private set; }
        public Order Purchase { get; private set; }
        public bool Busy { get; private set; }
        public string Error { get; private set; }
        public bool Settled => journal.items.Count == 0;
        /// <summary>
        /// A snapshot counts as fresh for 30 s after the last successful refresh.
        /// </summary>
        public bool Fresh => Snapshot != null && DateTime.UtcNow - updated < TimeSpan.FromSeconds(30);

        /// <summary>
        /// An explicit Error takes priority. Otherwise the reason follows the first step that is
        /// still missing.
        /// </summary>
        public string EntryBlockReason => Error
            ?? (MembershipStatus == null ? "Waiting for account verification. Retrying automatically."
                : !Settled ? "Previous trade result is syncing. Retrying automatically."
                : "Training balance is syncing. Retrying automatically.");
        private readonly HttpClient http;
        private Journal journal = new Journal();
        private string identity, root, token, device, storageKey;
        /// <summary>
        /// Incremented on every identity change and on Dispose. Each async call remembers its value
        /// and drops its results if it has changed.
        /// </summary>
        private int generation;
        private DateTime next, updated;

        /// <summary>
        /// Redirects are off, requests time out after 12 s, and responses are buffered up to 1 MiB.
        /// </summary>
        public TrainingStackClient(System.Net.Http.HttpMessageHandler handler = null)
        {
            var messageHandler = handler ?? new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false };
            http = new HttpClient(messageHandler) { Timeout = TimeSpan.FromSeconds(12), MaxResponseContentBufferSize = 1 << 20 };
        }
        /// <summary>
        /// Call this regularly. It resets state when the signed-in identity changes and starts a
        /// refresh when one is due.
        /// </summary>
        public void Tick(LicenseClient auth, bool force = false)
        {
            // The account part of the key is the trimmed, lower-cased email plus the service URL.
            // A null auth still gives a non-null string.
            string account = auth?.AuthEmail?.Trim().ToLowerInvariant() + "|" + auth?.AuthServiceUrl;
            string itemIdentity = account + "|" + auth?.AuthToken + "|" + auth?.DeviceId;
            if (itemIdentity != identity)
            {
                // Any change in email, URL, token or device clears all server-derived state and
                // schedules an immediate refresh.
                generation++; identity = itemIdentity; Busy = false; Snapshot = null; Purchase = null; MembershipStatus = null; Error = null; next = DateTime.MinValue;
                // The local storage key is the lower-case hex SHA-256 of the account string.
                using (SHA256 digest = SHA256.Create()) storageKey = "training_stack_" + BitConverter.ToString(digest.ComputeHash(
                    Encoding.UTF8.GetBytes(account ?? ""))).Replace("-", "").ToLowerInvariant();
                string saved = UserDataStore.Instance.GetSetting(storageKey, "");
                journal = string.IsNullOrEmpty(saved) ? new Journal() : UnityEngine.JsonUtility.FromJson<Journal>(saved) ?? new Journal();
                // JsonUtility can leave the list null, so it is always replaced with an empty
                // list.
                journal.items = journal.items ?? new System.Collections.Generic.List<Settlement>();
            }
            token = auth?.AuthToken; device = auth?.DeviceId;
            if (string.IsNullOrEmpty(token)) return;
            root = MyLynxBilling.Root(auth.AuthServiceUrl);
            // Refresh is started without awaiting. Busy keeps a second refresh from overlapping
            // it.
            if (!Busy && (force || DateTime.UtcNow >= next)) _ = Refresh();
        }
        private void Save() { UserDataStore.Instance.WriteSettingAtomic(storageKey, UnityEngine.JsonUtility.ToJson(journal)); }
        /// <summary>
        /// Records a trade result durably before any upload. It returns false without saving for
        /// non-finite PnL or an empty account.
        /// </summary>
        public bool Enqueue(string accountId, string eventId, float pnl)
        {
            if (!float.IsFinite(pnl) || string.IsNullOrEmpty(accountId)) return false;
            try
            {
                // The settlement journal belongs to the server account that owns the training balance.
                string key = ResultKey(accountId);
                Journal item = ReadJournal(key);
                // Event ids are deduplicated, so enqueuing the same result twice keeps one
                // settlement.
                if (!item.items.Exists(row => row.eventId == eventId))
                    item.items.Add(new Settlement { eventId = eventId, delta = pnl.ToString("0.00000000", System.Globalization.CultureInfo.InvariantCulture) });
                UserDataStore.Instance.WriteSettingAtomic(key, UnityEngine.JsonUtility.ToJson(item));
                // The in-memory journal picks up the new list only when it belongs to the account
                // being shown.
                if (Snapshot?.accountId == accountId) journal.items = item.items;
                // Clearing next makes the following Tick refresh and settle right away.
                next = DateTime.MinValue; return true;
            }
            catch (Exception) { Error = "Training result could not be saved. Trading paused."; return false; }
        }
        private static string ResultKey(string accountId)
        { using var digest = SHA256.Create(); return "training_results_" + BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(accountId))).Replace("-", ""); }
        private static Journal ReadJournal(string key)
        {
            string saved = UserDataStore.Instance.GetSetting(key, "");
            // A missing or unreadable entry becomes an empty journal.
            Journal item = string.IsNullOrEmpty(saved) ? new Journal() : UnityEngine.JsonUtility.FromJson<Journal>(saved) ?? new Journal();
            item.items = item.items ?? new System.Collections.Generic.List<Settlement>(); return item;
        }
        private async System.Threading.Tasks.Task<string> Request(string path, string body = null, string key = null, string endpoint = "/api/billing/training")
        {
            // A request with no body is a GET, and any body makes it a POST.
            using var req = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, root + endpoint + path);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Device-ID", device);
            // The idempotency key is sent only when given. Checkout passes its stored key here.
            if (key != null) req.Headers.Add("Idempotency-Key", key);
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using HttpResponseMessage res = await http.SendAsync(req);
            // Every non-success status becomes an InvalidOperationException, and Refresh shows its
            // message to the user. 404 gets its own message.
            if (!res.IsSuccessStatusCode) throw new InvalidOperationException((int)res.StatusCode == 404
                ? "Training Stack requires the updated billing server."
                : "Training Stack unavailable (" + (int)res.StatusCode + "). Retry or check payment configuration.");
            return await res.Content.ReadAsStringAsync();
        }
        /// <summary>
        /// Loads membership, then the account, then uploads pending results one at a time, then
        /// reloads the balance and polls the saved order. After each await it stops if the
        /// generation has changed.
        /// </summary>
        private async System.Threading.Tasks.Task Refresh()
        {
            int request = generation; Busy = true;
            try
            {
                string membershipJson = await Request("", null, null, "/api/billing/me");
                if (request != generation) return;
                string membership = ParseMembership(membershipJson); MembershipStatus = membership;
                // Unrestricted members skip the account, the settlements and the order entirely.
                if (membership == "FOUNDING_MEMBER" || membership == "LYNX_TESTER") { Snapshot = null; Purchase = null; Error = null; return; }
                string json = await Request("", null, null, "/api/billing/training");
                Account account = UnityEngine.JsonUtility.FromJson<Account>(json);
                if (request != generation) return;
                // The account must have an id and a non-negative invariant-culture decimal
                // balance. For example, "12.50" passes and "-1" is rejected.
                if (account == null || string.IsNullOrEmpty(account.accountId)
                    || !decimal.TryParse(account.balance, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal value) || value < 0)
                    throw new InvalidOperationException("Invalid Training Stack account.");
                string resultKey = ResultKey(account.accountId);
                // Pending results are loaded from the account's result key, which replaces
                // whatever the storageKey journal held.
                journal.items = ReadJournal(resultKey).items;
                bool hadPending = journal.items.Count > 0;
                // Preserve offline results durably.
                foreach (Settlement item in journal.items.ToArray())
                {
                    // A failed settle throws out of the loop, so that item and the ones after it
                    // stay stored for the next refresh.
                    await Request("/settle", UnityEngine.JsonUtility.ToJson(item), null, "/api/billing/training"); if (request != generation) return;
                    // Re-reads the stored journal and removes only the settled event id, so
                    // results enqueued during the await are kept.
                    Journal updated = ReadJournal(resultKey);
                    updated.items.RemoveAll(row => row.eventId == item.eventId);
                    UserDataStore.Instance.WriteSettingAtomic(resultKey, UnityEngine.JsonUtility.ToJson(updated));
                    journal.items = updated.items;
                }
                if (hadPending && journal.items.Count == 0)
                {
                    // The balance was still from the server-computed read started before the durable journal drained.
                    // Re-read current authority before optional order state, while this request generation remains busy.
                    json = await Request("", null, null, "/api/billing/training");
                    account = UnityEngine.JsonUtility.FromJson<Account>(json);
                }
                if (request != generation) return;
                // updated marks when the snapshot was taken, which Fresh measures from.
                Snapshot = account; updated = DateTime.UtcNow;
                if (!string.IsNullOrEmpty(journal.orderId))
                {
                    Order order = UnityEngine.JsonUtility.FromJson<Order>(await Request("/order?id=" + Uri.EscapeDataString(journal.orderId), null, null, "/api/billing/training"));
                    if (request != generation) return;
                    Purchase = order;
                }
                Error = null;
            }
            catch (Exception exception) { if (request == generation) Error = exception is InvalidOperationException ? exception.Message : "Cannot connect to Training Stack. Retry shortly."; }
            finally { if (request == generation) { Busy = false; next = DateTime.UtcNow.AddSeconds(MembershipStatus == "FOUNDING_MEMBER" ? 60 : 5); } }
        }
        /// <summary>
        /// Starts or resumes a credit purchase. It is async void, so failures show up only through
        /// Error.
        /// </summary>
        public async void Checkout()
        {
            if (Busy || Snapshot == null || !Snapshot.eligible) return;
            int request = generation; Busy = true;
            try
            {
                // A paid purchase, or an expired one not under review, is discarded along with its
                // key, so a fresh order is created.
                if (Purchase != null && (Purchase.status == "PAID" || (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > Purchase.expiresAt && Purchase.status != "REVIEW"))) { journal.checkoutKey = journal.orderId = null; Purchase = null; }
                // The key is reused across retries of the same purchase and is sent as the
                // Idempotency-Key.
                if (string.IsNullOrEmpty(journal.checkoutKey)) journal.checkoutKey = Guid.NewGuid().ToString("N");
                // The key is saved before the request, so it outlives a crash during checkout.
                Save();
                Order order = UnityEngine.JsonUtility.FromJson<Order>(await Request("/checkout", "{}", journal.checkoutKey, "/api/billing/training"));
                if (request != generation) return;
                // The order id is persisted so Refresh can poll its status later.
                Purchase = order; journal.orderId = order.id; Save(); Error = null;
            }
            catch (Exception exception) { if (request == generation) Error = exception.Message; }
            finally { if (request == generation) { Busy = false; next = DateTime.MinValue; } }
        }
        /// <summary>
        /// Posts the receipt and payer for the current order. On success the order is marked REVIEW
        /// locally, which keeps Checkout from discarding it after expiry.
        /// </summary>
        public async void SubmitClaim(string receipt, string payer)
        {
            if (Busy || Purchase == null) return;
            int request = generation; Busy = true;
            try
            {
                await Request("/claim", UnityEngine.JsonUtility.ToJson(new Claim { ID = Purchase.id, ReceiptID = receipt, PayerUID = payer }), null, "/api/billing/training");
                if (request == generation) { Purchase.status = "REVIEW"; Error = null; }
            }
            catch (Exception exception) { if (request == generation) Error = exception.Message; }
            finally { if (request == generation) { Busy = false; next = DateTime.MinValue; } }
        }
        /// <summary>
        /// Bumping the generation makes any call still running drop its results after the client is
        /// disposed.
        /// </summary>
        public void Dispose() { generation++; http.Dispose(); }
    }
}
