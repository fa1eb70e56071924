/*
 * Talks to an archive service over HTTP and to a streaming cache client, and turns what they
 * return into chart trade envelopes. Every HTTP call follows the same pattern. It normalises the
 * endpoint, sends one request under a timeout linked to the caller's token, and reads the body
 * into memory with a 2 MiB cap. It then deserialises the JSON and rejects any response that breaks
 * version, identity or size rules. LoadRangeAsync pins the first page's store, instance and anchor
 * sequence and requires every later page to match them. The catalog, market and universe readers
 * share the same instrument rules, and the picking helpers rank the instruments those readers
 * return.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Cache.Streaming;
using Lynx.ChartData.Contracts;
using Lynx.Trading;

namespace TickTerminalBench
{
    /// <summary>
    /// All members are static except the async readers, and the class keeps no fields, so one
    /// instance can serve any number of endpoints. An HttpClient passed as transport is used but
    /// never disposed here. A client created inside a call is disposed before that call returns.
    /// </summary>
    public sealed class CacheStreamHistorySource
    {
        /// <summary>
        /// A list of instruments served under one store, and the form in which that list is cached
        /// on disk. endpoint is set by this code, never taken from the server, so a saved file
        /// records which normalised endpoint it came from.
        /// </summary>
        [DataContract]
        public sealed class ArchiveCatalog
        {
            [DataMember] public int version;
            [DataMember] public string storeId;
            [DataMember] public CatalogInstrument[] instruments;
            [DataMember(EmitDefaultValue = false)] public string endpoint;
            /// <summary>
            /// Builds a fresh key for every entry and compares it, so the cost grows with the list
            /// length. It relies on instruments being non-null, which ValidateCatalog ensures for
            /// any catalog this class produced.
            /// </summary>
            public bool Contains(InstrumentKey key)
            {
                foreach (CatalogInstrument item in instruments) if (item.Key.Equals(key)) return true;
                return false;
            }
        }
        [DataContract]
        public sealed class CatalogInstrument
        {
            [DataMember] public string exchange;
            [DataMember] public string market;
            [DataMember] public string symbol;
            [DataMember] public int environment;
            /// <summary>
            /// The key is built anew on every access. The integer environment is cast straight to
            /// ExchangeEnvironment, so its range is checked only through the key's IsValid.
            /// </summary>
            public InstrumentKey Key { get { return new InstrumentKey(new VenueKey(exchange, (ExchangeEnvironment)environment), market, symbol); } }
        }
        /// <summary>
        /// Rules for a catalog: version 3, a storeId of 1 to 128 characters, and a non-null list of
        /// at most 4096 entries. Every entry must be non-null, have a valid key and be unique. An
        /// empty list passes. Any failure throws InvalidDataException, so callers never receive a
        /// partly valid catalog.
        /// </summary>
        private static void ValidateCatalog(ArchiveCatalog value)
        {
            if (value == null || value.version != 3 || string.IsNullOrEmpty(value.storeId) || value.storeId.Length > 128 ||
                value.instruments == null || value.instruments.Length > 4096) throw new InvalidDataException("Invalid archive catalog.");
            HashSet<InstrumentKey> unique = new HashSet<InstrumentKey>();
            foreach (CatalogInstrument item in value.instruments)
                if (item == null || !item.Key.IsValid || !unique.Add(item.Key)) throw new InvalidDataException("Invalid archive catalog instrument.");
        }
        private static string EndpointIdentity(Uri endpoint)
        {
            UriBuilder builder = new UriBuilder(endpoint); builder.Query = ""; builder.Fragment = "";
            if (builder.Scheme == "ws") builder.Scheme = "http"; if (builder.Scheme == "wss") builder.Scheme = "https";
            return builder.Uri.AbsoluteUri.TrimEnd('/');
        }
        private static string CatalogPath(string directory, Uri endpoint)
        {
            // The file name is the uppercase hex SHA-256 of the normalised endpoint identity, so
            // every form of the endpoint that normalises to the same text shares one file. Hashing
            // also keeps host and path characters out of the file name.
            using (var sha = SHA256.Create()) return Path.Combine(directory, "archive-catalog-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(EndpointIdentity(endpoint)))).Replace("-", "") + ".json");
        }
        /// <summary>
        /// Validates before touching the disk, so a bad catalog is never saved. The caller's object
        /// is changed: its endpoint field is overwritten with the normalised identity.
        /// </summary>
        public static void SaveCatalog(string directory, Uri endpoint, ArchiveCatalog catalog)
        {
            ValidateCatalog(catalog); catalog.endpoint = EndpointIdentity(endpoint); Directory.CreateDirectory(directory);
            string path = CatalogPath(directory, endpoint); string tmp = path + ".tmp";
            // The JSON is written in full to a ".tmp" sibling file first, so the real path never
            // holds a half-written catalog.
            using (var file = File.Create(tmp)) new DataContractJsonSerializer(typeof(ArchiveCatalog)).WriteObject(file, catalog);
            // File.Replace needs an existing target, so the first save moves the temporary file
            // into place instead.
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }
        /// <summary>
        /// Returns null only when no file exists for this endpoint. A file that is oversized, fails
        /// validation or was written for a different endpoint identity throws, so callers must
        /// treat an exception as different from "nothing cached".
        /// </summary>
        public static ArchiveCatalog LoadSavedCatalog(string directory, Uri endpoint)
        {
            string path = CatalogPath(directory, endpoint); if (!File.Exists(path)) return null;
            // The size is checked before parsing, using the same 2 MiB limit that the network
            // readers apply.
            if (new FileInfo(path).Length > 2097152L) throw new InvalidDataException("Catalog too large.");
            // Checking the stored endpoint against the identity asked for rejects a file whose
            // contents belong to another endpoint, even though it sits at this endpoint's hashed
            // path.
            using (var file = File.OpenRead(path)) { ArchiveCatalog value = (ArchiveCatalog)new DataContractJsonSerializer(typeof(ArchiveCatalog)).ReadObject(file); ValidateCatalog(value); if (value.endpoint != EndpointIdentity(endpoint)) throw new InvalidDataException("Catalog endpoint mismatch."); return value; }
        }
        public async Task<ArchiveCatalog> ReadCatalogAsync(Uri endpoint, CancellationToken token, HttpClient transport = null)
        {
            // Only the endpoint's scheme, host and port survive. Any path on the endpoint is
            // replaced by the fixed instruments path.
            UriBuilder builder = new UriBuilder(EndpointIdentity(endpoint)); builder.Path = "/api/v3/history/instruments"; builder.Query = ""; builder.Fragment = "";
            // The client is disposed in the finally block only if it was created here. A
            // caller-supplied transport is left open.
            HttpClient client = transport ?? new HttpClient();
            try
            {
                // deterministic timeout + io to keep work bounded and cancellable
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    // Five seconds covers the whole exchange, headers and body together. The
                    // linked source also ends early if the caller's token is cancelled.
                    timeout.CancelAfter(5000);
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, builder.Uri))
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                    {
                        // A non-success status throws HttpRequestException before any of the body
                        // is read.
                        response.EnsureSuccessStatusCode();
                        using (Stream input = await response.Content.ReadAsStreamAsync())
                        using (MemoryStream body = new MemoryStream())
                        {
                            byte[] buffer = new byte[8192]; int r;
                            while ((r = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
                            {
                                // The size is checked before each chunk is written, so memory
                                // never goes past 2 MiB plus nothing. A body of 2,097,152 bytes is
                                // accepted and one byte more throws.
                                if (body.Length + r > 2097152L) throw new InvalidDataException("Catalog too large.");
                                body.Write(buffer, 0, r);
                            }
                            // Catches a timeout that fired just as the stream ended, so the body
                            // is not parsed once the time budget has run out.
                            timeout.Token.ThrowIfCancellationRequested();
                            body.Position = 0; ArchiveCatalog value = (ArchiveCatalog)new DataContractJsonSerializer(typeof(ArchiveCatalog)).ReadObject(body); ValidateCatalog(value);
                            // The endpoint field is always set from the requested endpoint, which
                            // overrides any value that came in the JSON.
                            value.endpoint = EndpointIdentity(endpoint); return value;
                        }
                    }
                }
            }
            finally { if (transport == null) client.Dispose(); }
        }
        /// <summary>
        /// Builds the chart id for a durable row. The store id's length prefix keeps ids apart that
        /// would otherwise read the same: store "a:b" with row "c" gives "archive:3:a:b:c", while
        /// store "a" with row "b:c" gives "archive:1:a:b:c".
        /// </summary>
        public static string ArchiveIdentity(string storeId, string observationId)
        {
            if (string.IsNullOrEmpty(storeId) || string.IsNullOrEmpty(observationId)) throw new ArgumentException("Missing durable observation identity.");
            return "archive:" + storeId.Length.ToString() + ":" + storeId + ":" + observationId;
        }
        [DataContract] private sealed class IdentityDto { [DataMember] public string exchange; [DataMember] public string market; [DataMember] public string symbol; [DataMember] public int environment; }
        /// <summary>
        /// The request body for one page of trades. startMs, endMs and continuation travel as
        /// strings, and version and limit always keep their set values of 3 and 1000.
        /// </summary>
        [DataContract] private sealed class RequestDto
        {
            [DataMember] public IdentityDto instrument;
            [DataMember] public string startMs;
            [DataMember] public string endMs;
            [DataMember] public string continuation;
            [DataMember] public int version = 3;
            [DataMember] public int limit = 1000;
        }
        /// <summary>
        /// archiveSequence is parsed with Counter, so it must be a plain digit string. A missing
        /// value throws and does not default to zero.
        /// </summary>
        [DataContract] private sealed class AnchorDto { [DataMember] public string archiveSequence; }
        /// <summary>
        /// exchangeCompleteness and basis must equal fixed strings wherever this is checked.
        /// lastDurableReceiveMs is parsed with Millis in ReadStatusAsync, so a missing or non-digit
        /// value makes that call throw.
        /// </summary>
        [DataContract] private sealed class CoverageDto
        {
            [DataMember] public string exchangeCompleteness; [DataMember] public string basis;
            [DataMember] public bool writerFailed; [DataMember] public bool gapsCoalesced; [DataMember] public GapDto[] gaps;
            [DataMember] public string lastDurableReceiveMs;
        }
        [DataContract] private sealed class StatusDto
        {
            [DataMember] public int version; [DataMember] public string storeId; [DataMember] public string instance;
            [DataMember] public bool writerFailed; [DataMember] public PartitionDto[] partitions;
        }
        [DataContract] private sealed class PartitionDto { [DataMember] public IdentityDto instrument; [DataMember] public CoverageDto coverage; }
        /// <summary>
        /// Flags gathered by ReadStatusAsync for one instrument. Present stays false when no
        /// partition matches, and then only WriterFailed, taken from the store as a whole, can be
        /// true.
        /// </summary>
        public sealed class ArchiveHealth
        {
            public bool Present; public bool WriterFailed; public bool SourceGap; public bool ActiveSourceGap; public long LastDurableReceiveMs;
        }
        [DataContract] private sealed class GapDto { [DataMember] public string reason; [DataMember] public string endMs; }
        /// <summary>
        /// price and size come in as JSON numbers. Sequence and times come in as digit strings and
        /// are parsed with Counter and Millis.
        /// </summary>
        [DataContract] private sealed class RowDto
        {
            [DataMember] public string id; [DataMember] public string sourceId; [DataMember] public string sequence; [DataMember] public string exchangeMs;
            [DataMember] public string receiveMs; [DataMember] public string side; [DataMember] public double price; [DataMember] public double size;
        }
        /// <summary>
        /// next is the continuation token for the following page. done means no further page
        /// follows, and LoadRangeAsync then requires next to be empty.
        /// </summary>
        [DataContract] private sealed class PageDto
        {
            [DataMember] public int version; [DataMember] public string storeId; [DataMember] public string instance; [DataMember] public string startMs;
            [DataMember] public string endMs; [DataMember] public string order; [DataMember] public string next; [DataMember] public IdentityDto instrument;
            [DataMember] public AnchorDto anchor; [DataMember] public CoverageDto coverage; [DataMember] public RowDto[] rows; [DataMember] public bool done;
            [DataMember] public bool retentionTruncated;
        }
        /// <summary>
        /// Running totals for one LoadRangeAsync walk. The same instance is passed to every apply
        /// and observe callback, so its counters show progress so far rather than final values.
        /// </summary>
        public sealed class RangeResult { public int Rows; public int Pages; public int Restarts; public bool SourceGap; public bool RetentionTruncated; public bool WriterFailed; public string StoreId; }
        /// <summary>
        /// The raw row fields behind a delivered trade. Id is the archive's own row id, not the
        /// "archive:" chart id.
        /// </summary>
        public sealed class RangeObservation { public string Id; public string StoreId; public ulong Sequence; public long ExchangeMs; public long ReceiveMs; public double Price; public double Size; public bool Buy; }

        /// <summary>
        /// The service's list of collectable instruments. ReadMarketCatalogAsync checks the
        /// identity fields only, and state and error are passed through without checks.
        /// </summary>
        [DataContract]
        public sealed class MarketCatalog
        {
            [DataMember] public int version;
            [DataMember] public string storeId;
            [DataMember] public string updatedMs;
            [DataMember] public string error;
            [DataMember] public bool stale;
            [DataMember] public MarketInstrument[] instruments;
        }

        [DataContract]
        public sealed class MarketInstrument
        {
            [DataMember] public CatalogInstrument instrument;
            [DataMember] public bool background;
            [DataMember] public bool desired;
            [DataMember] public bool archive;
            [DataMember] public string state;
            [DataMember] public string error;
        }

        /// <summary>
        /// Instruments ranked by tps30s. A stale set is ignored by PickActiveInstrument and
        /// HotSlotCandidates.
        /// </summary>
        [DataContract]
        public sealed class ActiveMarket
        {
            [DataMember] public int version;
            [DataMember] public string storeId;
            [DataMember] public string updatedMs;
            [DataMember] public bool stale;
            [DataMember] public ActiveInstrument[] instruments;
        }

        [DataContract]
        public sealed class ActiveInstrument
        {
            [DataMember] public CatalogInstrument instrument;
            [DataMember] public double tps30s;
        }

        /// <summary>
        /// Accepts only main-environment "LINEAR" instruments whose key is valid. The exchange text
        /// must come back unchanged through the built key, so any spelling the key would change is
        /// rejected.
        /// </summary>
        private static bool IsCollectionInstrument(CatalogInstrument item)
        {
            return item != null && item.Key.IsValid && item.exchange == item.Key.Venue.Exchange && item.environment == (int)ExchangeEnvironment.Mainnet && item.market == "LINEAR";
        }
        /// <summary>
        /// Hyphens are stripped before the symbols are compared, so "BTC-USDT" is excluded just as
        /// "BTCUSDT" is. A null symbol is treated as empty and is not excluded.
        /// </summary>
        private static bool IsCollectionUniverseExcluded(CatalogInstrument item)
        {
            string compact = (item.symbol ?? "").Replace("-", "");
            return compact == "BTCUSDT" || compact == "ETHUSDT";
        }

        /// <summary>
        /// A single bad row, whether null, not a collection instrument or a duplicate key, rejects
        /// the whole catalog rather than being skipped.
        /// </summary>
        public async Task<MarketCatalog> ReadMarketCatalogAsync(Uri endpoint, CancellationToken token, HttpClient transport = null)
        {
            MarketCatalog catalog = await SymbolRequest<MarketCatalog>(endpoint, "/api/v3/market/instruments", HttpMethod.Get, null, token, transport);
            if (catalog == null || catalog.version != 3 || string.IsNullOrEmpty(catalog.storeId) || catalog.storeId.Length > 128 ||
                catalog.instruments == null || catalog.instruments.Length > 4096) throw new InvalidDataException("Invalid market catalog.");
            HashSet<InstrumentKey> seen = new HashSet<InstrumentKey>();
            foreach (MarketInstrument row in catalog.instruments)
                if (row == null || !IsCollectionInstrument(row.instrument) || !seen.Add(row.instrument.Key)) throw new InvalidDataException("Invalid market instrument.");
            return catalog;
        }

        /// <summary>
        /// Stricter than the market catalog. There are at most 512 rows, updatedMs must parse as a
        /// non-negative number, and every tps30s must be finite and above 1.0. Excluded symbols
        /// must not appear at all, and any failure rejects the whole response.
        /// </summary>
        public async Task<ActiveMarket> ReadActiveMarketAsync(Uri endpoint, CancellationToken token, HttpClient transport = null)
        {
            ActiveMarket active = await SymbolRequest<ActiveMarket>(endpoint, "/api/v3/market/active", HttpMethod.Get, null, token, transport);
            long updated;
            if (active == null || active.version != 3 || string.IsNullOrEmpty(active.storeId) || active.storeId.Length > 128 ||
                !long.TryParse(active.updatedMs, out updated) || updated < 0 || active.instruments == null || active.instruments.Length > 512)
                throw new InvalidDataException("Invalid active market.");
            HashSet<InstrumentKey> seen = new HashSet<InstrumentKey>();
            foreach (ActiveInstrument row in active.instruments)
            {
                if (row == null || !IsCollectionInstrument(row.instrument) || !seen.Add(row.instrument.Key) || double.IsNaN(row.tps30s) || double.IsInfinity(row.tps30s) || row.tps30s <= 1.0 || IsCollectionUniverseExcluded(row.instrument))
                    throw new InvalidDataException("Invalid active instrument.");
            }
            return active;
        }

        /// <summary>
        /// Returns the default key when the set is stale or every row is excluded. The highest
        /// tps30s wins, and on equal rates the ordinally smaller symbol wins, so with rows (XUSDT,
        /// 5.0) and (AUSDT, 5.0) the pick is AUSDT. The market's freshness time is not checked
        /// here.
        /// </summary>
        public static InstrumentKey PickActiveInstrument(ActiveMarket market, ISet<InstrumentKey> excluded)
        {
            if (market.stale) return default(InstrumentKey);
            ActiveInstrument pick = null;
            foreach (ActiveInstrument row in market.instruments)
                if (excluded == null || !excluded.Contains(row.instrument.Key))
                    if (pick == null || row.tps30s > pick.tps30s || (row.tps30s == pick.tps30s && string.CompareOrdinal(row.instrument.symbol, pick.instrument.symbol) < 0)) pick = row;
            return pick == null ? default(InstrumentKey) : pick.instrument.Key;
        }

        /// <summary>
        /// The body for both claiming and releasing collection. DemandAsync chooses POST or DELETE,
        /// and the body is the same either way.
        /// </summary>
        [DataContract]
        public sealed class DemandRequest
        {
            [DataMember] public int version = 3;
            [DataMember] public string consumerId;
            [DataMember] public CatalogInstrument instrument;
        }

        [DataContract]
        public sealed class DemandState
        {
            [DataMember] public int version;
            [DataMember] public string storeId;
            [DataMember] public string consumerId;
            [DataMember] public string state;
            [DataMember] public string error;
            [DataMember] public string leaseExpiresMs;
            [DataMember] public CatalogInstrument instrument;
            [DataMember] public bool ready;
        }

        /// <summary>
        /// The instrument must pass the collection rules and the consumer id must be 1 to 128
        /// characters of letters, digits, '_' or '-', or ArgumentException is thrown before any
        /// request goes out. With release set, the call sends DELETE and the reply must be in the
        /// "released" state.
        /// </summary>
        public async Task<DemandState> DemandAsync(Uri endpoint, InstrumentKey key, string consumer, bool release, CancellationToken token, HttpClient transport = null)
        {
            CatalogInstrument instrument = new CatalogInstrument { exchange = key.Venue.Exchange, environment = (int)key.Venue.Environment, market = key.MarketType, symbol = key.Symbol };
            if (!IsCollectionInstrument(instrument) || !Regex.IsMatch(consumer ?? "", "^[A-Za-z0-9_-]{1,128}$")) throw new ArgumentException("Invalid demand identity.");
            DemandRequest request = new DemandRequest { consumerId = consumer, instrument = instrument };
            DemandState state = await SymbolRequest<DemandState>(endpoint, "/api/v3/history/demand", release ? HttpMethod.Delete : HttpMethod.Post, request, token, transport);
            // The reply must echo the consumer id and the instrument key exactly and give one of
            // five known states. ready must be true exactly when the state is "ready". A
            // non-release call that gets back "released" is rejected, just as a release call that
            // gets back any other state is.
            if (state == null || state.version != 3 || string.IsNullOrEmpty(state.storeId) || state.storeId.Length > 128 || state.consumerId != consumer ||
                !IsCollectionInstrument(state.instrument) || !state.instrument.Key.Equals(key) ||
                (state.state != "connecting" && state.state != "subscribed" && state.state != "ready" && state.state != "error" && state.state != "released") ||
                state.ready != (state.state == "ready") || (release && state.state != "released") || (!release && state.state == "released"))
                throw new InvalidDataException("Invalid demand response.");
            return state;
        }

        [DataContract] private sealed class SymbolError { [DataMember] public string error; }
        /// <summary>
        /// Derives from IOException, so callers that catch IOException also catch service-reported
        /// errors. Code holds the server's error string or the default
        /// "symbol_service_unavailable".
        /// </summary>
        public sealed class SymbolServiceException : IOException
        {
            public readonly string Code;
            public readonly System.Net.HttpStatusCode Status;
            public SymbolServiceException(System.Net.HttpStatusCode status, string code)
                : base(code) { Status = status; Code = code; }
        }
        /// <summary>
        /// The shared GET/POST/DELETE path for the market, demand and universe endpoints. Unlike
        /// ReadCatalogAsync it reads the body even on an error status so it can pull out the error
        /// code. The body cap and timeout apply to error replies too, and only DemandRequest can be
        /// sent as a payload.
        /// </summary>
        private static async Task<T> SymbolRequest<T>(Uri endpoint, string path, HttpMethod method, DemandRequest payload, CancellationToken token, HttpClient transport)
        {
            UriBuilder builder = new UriBuilder(EndpointIdentity(endpoint)); builder.Path = path; builder.Query = ""; builder.Fragment = "";
            HttpClient client = transport ?? new HttpClient();
            try
            {
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                using (HttpRequestMessage request = new HttpRequestMessage(method, builder.Uri))
                {
                    // The 5-second limit starts after the request object is built, and it covers
                    // sending, headers and the full body.
                    timeout.CancelAfter(5000);
                    if (payload != null)
                    {
                        using (MemoryStream content = new MemoryStream()) { new DataContractJsonSerializer(typeof(DemandRequest)).WriteObject(content, payload);
                            // The payload is serialised into a byte array up front, so the content
                            // length is known and the request needs no streaming.
                            request.Content = new ByteArrayContent(content.ToArray()); request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"); }
                    }
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                    using (Stream input = await response.Content.ReadAsStreamAsync())
                    using (MemoryStream body = new MemoryStream())
                    {
                        byte[] buffer = new byte[8192]; int count;
                        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
                        { if (body.Length + count > 2097152L) throw new InvalidDataException("Symbol response too large."); body.Write(buffer, 0, count); }
                        timeout.Token.ThrowIfCancellationRequested();
                        // The buffer is rewound once here and read only once, either as an error
                        // body or as the success type, never both.
                        body.Position = 0;
                        if (!response.IsSuccessStatusCode)
                        {
                            string code = "symbol_service_unavailable";
                            // A body that is not JSON, or that has no error field, leaves the
                            // default code in place. Only SerializationException is caught, so
                            // other failures while parsing still surface.
                            try { code = ((SymbolError)new DataContractJsonSerializer(typeof(SymbolError)).ReadObject(body))?.error ?? code; }
                            catch (SerializationException) { }
                            throw new SymbolServiceException(response.StatusCode, code);
                        }
                        // No checks are made here. Each caller validates the returned object
                        // against its own rules.
                        return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(body);
                    }
                }
            }
            finally { if (transport == null) client.Dispose(); }
        }

        /// <summary>
        /// Assigns instruments to "TU", "WU" or "DU" groups under a single expected policy string.
        /// Read validates the data and yields roles only while the data is fresh.
        /// </summary>
        [DataContract]
        public sealed class SignalUniverse
        {
            [DataMember] public int version;
            [DataMember] public string storeId;
            [DataMember] public string updatedMs;
            [DataMember] public string policy;
            [DataMember] public bool stale;
            [DataMember] public SignalUniverseRow[] instruments;
            /// <summary>
            /// Fresh means not stale, updatedMs above zero, not in the future and at most 60
            /// seconds old. With updated 1000, a now of 61000 is fresh but a now of 61001 is not.
            /// </summary>
            public bool IsFresh(long now)
            {
                long updated;
                return !stale && long.TryParse(updatedMs, out updated) && updated > 0 && now >= updated && now - updated <= 60000;
            }
            /// <summary>
            /// Validation always runs first, so bad data throws even when it is stale. Only after
            /// every check passes are the roles cleared for stale data, which means an empty result
            /// stands for "valid but not fresh".
            /// </summary>
            public Dictionary<InstrumentKey,string> Read(long now)
            {
                long updated;
                if (version != 3 || string.IsNullOrEmpty(storeId) || storeId.Length > 128 || policy != "bybit-go-5m-v1" || !long.TryParse(updatedMs, out updated) || updated < 0 || instruments == null || instruments.Length > 4096)
                    throw new InvalidDataException("Invalid signal universe");
                Dictionary<InstrumentKey,string> roles = new Dictionary<InstrumentKey,string>();
                int testUniverseCount = 0, wildUniverseCount = 0;
                foreach (SignalUniverseRow row in instruments)
                {
                    // Each row needs a collection instrument, one of the three group codes and a
                    // key not seen earlier. A duplicate key throws rather than overwriting the
                    // earlier entry.
                    if (row == null || !IsCollectionInstrument(row.instrument) || (row.universe != "TU" && row.universe != "WU" && row.universe != "DU") || roles.ContainsKey(row.instrument.Key))
                        throw new InvalidDataException("Invalid signal universe row");
                    if (row.universe == "TU") testUniverseCount++;
                    if (row.universe == "WU") wildUniverseCount++;
                    // The excluded symbols may appear, but only in the "DU" group.
                    if (IsCollectionUniverseExcluded(row.instrument) && row.universe != "DU")
                        throw new InvalidDataException("Excluded signal universe instrument");
                    roles.Add(row.instrument.Key, row.universe);
                }
                // The counts are checked after the whole list has been read. With 31 "TU" rows the
                // whole universe is rejected, not cut down.
                if (testUniverseCount > 30 || wildUniverseCount > 100) throw new InvalidDataException("Signal universe exceeds policy limits");
                if (!IsFresh(now)) roles.Clear();
                return roles;
            }
        }

        [DataContract]
        public sealed class SignalUniverseRow
        {
            [DataMember] public CatalogInstrument instrument;
            [DataMember] public string universe;
        }

        /// <summary>
        /// Lists fresh "TU" and "WU" instruments on the given venue, leaving out excluded keys and
        /// ordering the busiest first. Rates come from the active market only when it is not stale
        /// and is at most 60 seconds old. Otherwise every rate counts as 0 and the order is purely
        /// by symbol.
        /// </summary>
        public static List<InstrumentKey> HotSlotCandidates(SignalUniverse universe, ActiveMarket active, VenueKey venue, ISet<InstrumentKey> excluded, long now)
        {
            List<InstrumentKey> result = new List<InstrumentKey>();
            // A missing or stale universe yields an empty list before Read is called, so stale
            // data can't throw here. Fresh but invalid data still throws from Read.
            if (universe == null || !universe.IsFresh(now)) return result;
            Dictionary<InstrumentKey,double> rates = new Dictionary<InstrumentKey,double>();
            long activeUpdated;
            if (active != null && !active.stale && long.TryParse(active.updatedMs, out activeUpdated) && now >= activeUpdated && now - activeUpdated <= 60000)
                foreach (ActiveInstrument row in active.instruments) rates[row.instrument.Key] = row.tps30s;
            foreach (KeyValuePair<InstrumentKey,string> role in universe.Read(now))
                if (role.Key.Venue.Equals(venue) && (role.Value == "TU" || role.Value == "WU") && (excluded == null || !excluded.Contains(role.Key))) result.Add(role.Key);
            // Sorts by rate, highest first, and an instrument with no rate counts as 0. Equal
            // rates fall back to ordinal symbol order, so instruments with rates 3.0 and missing
            // come out as the 3.0 one first, followed by the rest from A to Z.
            result.Sort((a,b)=>{ double left = rates.TryGetValue(a, out left) ? left : 0; double right = rates.TryGetValue(b, out right) ? right : 0; int order = right.CompareTo(left); return order == 0 ? string.CompareOrdinal(a.Symbol, b.Symbol) : order; });
            return result;
        }

        public async Task<SignalUniverse> ReadSignalUniverseAsync(Uri endpoint, CancellationToken token, HttpClient transport = null)
        {
            SignalUniverse result = await SymbolRequest<SignalUniverse>(endpoint, "/api/v3/market/universe", HttpMethod.Get, null, token, transport);
            if (result == null) throw new InvalidDataException("Missing signal universe");
            // Read is called only so that its checks run. Its roles are thrown away, and the
            // universe is returned even when it is stale.
            result.Read(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return result;
        }

        /// <summary>
        /// Reports archive health for the scope's instrument in one store. The reply's storeId must
        /// equal the storeId passed in, and a non-empty instance is required.
        /// </summary>
        public async Task<ArchiveHealth> ReadStatusAsync(Uri endpoint, ChartSessionScope scope, string storeId, CancellationToken token, HttpClient transport = null)
        {
            if (!scope.IsValid || string.IsNullOrEmpty(storeId)) throw new ArgumentException("Invalid archive status scope.");
            // The endpoint is used as given, with only the scheme mapped below. Its path and query
            // are replaced but no trailing slash is trimmed.
            UriBuilder builder = new UriBuilder(endpoint); builder.Path = "/api/v3/history/status"; builder.Query = ""; builder.Fragment = "";
            if (builder.Scheme == "ws") builder.Scheme = "http"; if (builder.Scheme == "wss") builder.Scheme = "https";
            HttpClient client = transport ?? new HttpClient();
            try
            {
                using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    timeout.CancelAfter(5000);
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, builder.Uri))
                    using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                    {
                        // A non-success status throws at once, so no SymbolServiceException-style
                        // error code is read here.
                        response.EnsureSuccessStatusCode();
                        using (Stream input = await response.Content.ReadAsStreamAsync())
                        using (MemoryStream body = new MemoryStream())
                        {
                            byte[] buffer = new byte[8192]; int r;
                            while ((r = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
                            {
                                // Going over the cap throws IOException here, where the catalog
                                // reader throws InvalidDataException.
                                if (body.Length + r > 2097152L) throw new IOException("Archive status byte budget exceeded.");
                                body.Write(buffer, 0, r);
                            }
                            timeout.Token.ThrowIfCancellationRequested();
                            body.Position = 0; StatusDto status = (StatusDto)new DataContractJsonSerializer(typeof(StatusDto)).ReadObject(body);
                            if (status == null || status.version != 3 || status.storeId != storeId || string.IsNullOrEmpty(status.instance) || status.partitions == null)
                                throw new InvalidDataException("Archive status identity mismatch.");
                            ArchiveHealth health = new ArchiveHealth { WriterFailed = status.writerFailed };
                            // Partitions for other instruments are skipped, but each one must
                            // still carry an instrument identity or the whole status is rejected.
                            foreach (PartitionDto partition in status.partitions)
                            {
                                IdentityDto pid = partition != null ? partition.instrument : null;
                                if (pid == null) throw new InvalidDataException("Invalid archive status partition.");
                                if (pid.exchange != scope.Instrument.Venue.Exchange || pid.environment != (int)scope.Instrument.Venue.Environment ||
                                    pid.market != scope.Instrument.MarketType || pid.symbol != scope.Instrument.Symbol) continue;
                                CoverageDto coverage = partition.coverage;
                                // A second matching partition throws, because health.Present is
                                // already set. The coverage of the match must also carry the fixed
                                // completeness and basis strings.
                                if (health.Present || coverage == null || coverage.exchangeCompleteness != "unverified" || coverage.basis != "collector_receive_utc")
                                    throw new InvalidDataException("Invalid archive status coverage.");
                                health.Present = true; health.WriterFailed |= coverage.writerFailed;
                                // Any reported gap, or a flag saying gaps were coalesced, counts
                                // as a source gap even if every gap has ended.
                                health.SourceGap = coverage.gapsCoalesced || (coverage.gaps != null && coverage.gaps.Length != 0);
                                if (coverage.gaps != null)
                                    foreach (GapDto gap in coverage.gaps)
                                        if (gap == null || string.IsNullOrEmpty(gap.endMs) || Millis(gap.endMs) == 0) health.ActiveSourceGap = true;
                                // The value must be a plain digit string. A missing value throws
                                // rather than giving zero.
                                health.LastDurableReceiveMs = Millis(coverage.lastDurableReceiveMs);
                            }
                            return health;
                        }
                    }
                }
            }
            finally { if (transport == null) client.Dispose(); }
        }

        /// <summary>Walk archive-owned physical anchors; no historical row can consume any live caller ledger.</summary>
        public async Task<RangeResult> LoadRangeAsync(Uri endpoint, ChartSessionScope scope, long startMs, long endMs, Func<MarketTradeEnvelope[], RangeResult, Task> apply, CancellationToken token, HttpClient transport = null, Action<RangeObservation, RangeResult> observe = null)
        {
            // The window is half-open, [startMs, endMs), with a start of zero or more and a span
            // of at most 604,800,000 ms, which is seven days. Pages are delivered to apply one at
            // a time, in ascending archive sequence, and the result is returned once a page marks
            // done.
            if (!scope.IsValid || startMs < 0 || endMs <= startMs || endMs - startMs > 604800000L || apply == null) throw new ArgumentException("Invalid archive history range/scope.");
            // Scheme mapping comes first and the path is replaced after it. The endpoint's host
            // and port are kept as given.
            UriBuilder builder = new UriBuilder(endpoint); if (builder.Scheme == "ws") builder.Scheme = "http"; if (builder.Scheme == "wss") builder.Scheme = "https";
            builder.Path = "/api/v3/history/trades"; builder.Query = ""; builder.Fragment = "";
            HttpClient client = transport ?? new HttpClient();
            try
            {
                // currentStore, currentInstance and currentSequence pin the archive snapshot from
                // the first page. lastSequence holds the highest row sequence delivered so far.
                RangeResult result = new RangeResult(); string continuation = null; string currentStore = null, currentInstance = null;
                ulong currentSequence = 0, lastSequence = 0;
                // Holds every chart id passed to apply during the whole walk. It is not cleared on
                // restart, so rows sent before a restart are not sent again afterwards.
                HashSet<string> seenNewestFirst = new HashSet<string>(StringComparer.Ordinal);
                // The limit of 1024 counts restart passes as well as pages. Using it all up throws
                // rather than returning a partial result.
                for (int guard = 0; guard < 1024; guard++)
                {
                    token.ThrowIfCancellationRequested();
                    RequestDto request = new RequestDto { instrument = new IdentityDto { exchange = scope.Instrument.Venue.Exchange, environment = (int)scope.Instrument.Venue.Environment, market = scope.Instrument.MarketType, symbol = scope.Instrument.Symbol },
                        startMs = startMs.ToString(CultureInfo.InvariantCulture), endMs = endMs.ToString(CultureInfo.InvariantCulture), continuation = continuation };
                    PageDto page;
                    using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                    {
                        // Each page gets its own 15-second budget, linked to the caller's token,
                        // so a slow page can't use up time meant for later ones.
                        timeout.CancelAfter(15000);
                        using (MemoryStream req = new MemoryStream())
                        {
                            new DataContractJsonSerializer(typeof(RequestDto)).WriteObject(req, request);
                            using (ByteArrayContent content = new ByteArrayContent(req.ToArray()))
                            {
                                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                                using (HttpRequestMessage http = new HttpRequestMessage(HttpMethod.Post, builder.Uri) { Content = content })
                                using (HttpResponseMessage response = await client.SendAsync(http, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                                {
                                    // 409 or 410 means the archive changed under the walk, so the
                                    // walk starts again from the first page with a fresh snapshot.
                                    // 410 also marks retention as truncated.
                                    if ((int)response.StatusCode == 409 || (int)response.StatusCode == 410)
                                    {
                                        result.RetentionTruncated |= (int)response.StatusCode == 410;
                                        // The post-increment allows two restarts. The third 409 or
                                        // 410 throws, and Restarts ends up at 3 when it does.
                                        if (result.Restarts++ >= 2) throw new IOException("Archive changed repeatedly; retry history.");
                                        continuation = null; currentStore = null; currentInstance = null; lastSequence = 0; continue;
                                    }
                                    response.EnsureSuccessStatusCode();
                                    using (Stream input = await response.Content.ReadAsStreamAsync())
                                    using (MemoryStream body = new MemoryStream())
                                    {
                                        byte[] buffer = new byte[16384]; int r;
                                        while ((r = await input.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
                                        {
                                            if (body.Length + r > 2097152L) throw new IOException("Archive page byte budget exceeded.");
                                            body.Write(buffer, 0, r);
                                        }
                                        timeout.Token.ThrowIfCancellationRequested(); body.Position = 0;
                                        page = (PageDto)new DataContractJsonSerializer(typeof(PageDto)).ReadObject(body);
                                    }
                                }
                            }
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    IdentityDto pid = page.instrument;
                    // The page must echo the request's instrument and, after parsing, its exact
                    // startMs and endMs, as well as the ascending order and a store and instance.
                    RequireRange(page.version == 3 && page.order == "archive_sequence_ascending" && pid != null && pid.exchange == request.instrument.exchange &&
                        pid.environment == request.instrument.environment && pid.market == request.instrument.market && pid.symbol == request.instrument.symbol &&
                        Millis(page.startMs) == startMs && Millis(page.endMs) == endMs && page.anchor != null && !string.IsNullOrEmpty(page.storeId) && !string.IsNullOrEmpty(page.instance));
                    ulong anchor = Counter(page.anchor.archiveSequence);
                    // Only the first page after a start or restart fixes the snapshot. Its anchor
                    // sequence becomes the ceiling for every later row.
                    if (currentStore == null) { currentStore = page.storeId; currentInstance = page.instance; currentSequence = anchor; }
                    result.StoreId = currentStore;
                    // A page from a different store, instance or anchor than the first one is
                    // rejected, as is one with more than the 1000 rows the request allows.
                    RequireRange(currentStore == page.storeId && currentInstance == page.instance && currentSequence == anchor && page.coverage != null && page.coverage.exchangeCompleteness == "unverified" && page.coverage.basis == "collector_receive_utc" && page.rows != null && page.rows.Length <= 1000);
                    // A page that is not done must carry a next token that differs from the one
                    // just sent. This stops the walk from fetching the same page forever.
                    RequireRange(page.done ? string.IsNullOrEmpty(page.next) : (!string.IsNullOrEmpty(page.next) && page.next != continuation));
                    // These flags only ever go from false to true over the walk. Once one page
                    // reports a gap, the result keeps it.
                    result.SourceGap |= page.coverage.gapsCoalesced || (page.coverage.gaps != null && page.coverage.gaps.Length != 0); result.WriterFailed |= page.coverage.writerFailed; result.RetentionTruncated |= page.retentionTruncated;
                    List<MarketTradeEnvelope> trades = new List<MarketTradeEnvelope>(page.rows.Length);
                    foreach (RowDto row in page.rows)
                    {
                        ulong sequence = Counter(row.sequence); long exchange = Millis(row.exchangeMs);
                        // Sequences must rise strictly across all pages and stay at or below the
                        // anchor. With anchor 500 and lastSequence 120, a row numbered 120 or 501
                        // fails. Sequence 0 always fails because lastSequence starts at 0.
                        RequireRange(sequence > lastSequence && sequence <= currentSequence && exchange >= startMs && exchange < endMs && !string.IsNullOrEmpty(row.id) && row.id.Length <= 1024 && !string.IsNullOrEmpty(row.sourceId));
                        // This is set before the side and envelope checks. A row that fails those
                        // checks throws the whole walk, so the early update is never seen.
                        lastSequence = sequence;
                        if (row.side != "B" && row.side != "S") throw new FormatException("Unknown archive trade side.");
                        // The id is built from the pinned store id, so it has the same form that
                        // ConvertDurableTrade produces for the same store and row.
                        string id = ArchiveIdentity(currentStore, row.id); MarketTradeEnvelope item; string reason;
                        // The chart id is used for both id arguments. The receive time must also
                        // be a plain digit string, or Millis throws.
                        if (!MarketTradeEnvelope.TryCreate(scope.Instrument, id, id, exchange, Millis(row.receiveMs), row.price, row.size, row.side=="B"?TradeSide.Buy:TradeSide.Sell, MarketDataOrigin.ProgressiveHistory, scope.ChartSessionId, scope.FeedGeneration, 0, out item, out reason))
                            throw new FormatException("Invalid archive trade.");
                        // A duplicate id is dropped without a callback, and Rows counts only
                        // trades that were added.
                        if (seenNewestFirst.Add(id))
                        {
                            trades.Add(item);
                            if (observe != null) observe(new RangeObservation { Id = row.id, StoreId = currentStore, Sequence = sequence, ExchangeMs = exchange, ReceiveMs = Millis(row.receiveMs), Price = row.price, Size = row.size, Buy = row.side == "B" }, result);
                        }
                        // The limit counts distinct ids kept over the whole walk, so it can be
                        // reached even though each page is capped at 1000 rows.
                        if (seenNewestFirst.Count > 500000) throw new IOException("Archive history row budget exceeded.");
                    }
                    // The totals are updated before apply runs, so apply sees counts that include
                    // the page it has just been given.
                    result.Rows += trades.Count; result.Pages++;
                    // apply runs even for a page whose rows were all duplicates, and then gets an
                    // empty array. The next request waits until apply finishes.
                    await apply(trades.ToArray(), result);
                    token.ThrowIfCancellationRequested();
                    if (page.done) return result;
                    continuation = page.next;
                }
                throw new IOException("Archive history page budget exceeded.");
            }
            finally { if (transport == null) client.Dispose(); }
        }
        private static void RequireRange(bool valid) { if (!valid) throw new InvalidDataException("Invalid archive history page."); }
        /// <summary>
        /// NumberStyles.None accepts only digits, with no sign, spaces or separators. So "-1" and "
        /// 5" throw FormatException, a null value throws ArgumentNullException and a value past the
        /// range throws OverflowException.
        /// </summary>
        private static long Millis(string value) { return long.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture); }
        private static ulong Counter(string value) { return ulong.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Converts one cache row with the same "archive:" id form as LoadRangeAsync. live picks
        /// the LiveFeed origin over RestBackfill, and the receive time is taken from receivedMs
        /// rather than from the row.
        /// </summary>
        public static MarketTradeEnvelope ConvertDurableTrade(Lynx.Cache.Streaming.CacheTrade row, string storeId, ChartSessionScope scope, bool live, long receivedMs)
        {
            if (!scope.IsValid) throw new ArgumentException("Invalid live scope.");
            // Only side codes 66 and 83 are accepted, with 66 mapping to Buy and 83 to Sell. Any
            // other code throws rather than guessing a side.
            if (row.Side != 66 && row.Side != 83) throw new FormatException("Unknown durable trade side.");
            string id = ArchiveIdentity(storeId, row.Id); MarketTradeEnvelope item; string reason;
            if (!MarketTradeEnvelope.TryCreate(scope.Instrument, id, id, row.ExchangeTimeMs, receivedMs, row.Price, row.Size, row.Side == 66 ? TradeSide.Buy : TradeSide.Sell, live ? MarketDataOrigin.Live : MarketDataOrigin.ProgressiveHistory, scope.ChartSessionId, scope.FeedGeneration, 0, out item, out reason)) throw new FormatException("Invalid durable trade.");
            return item;
        }

        /// <summary>
        /// Trades holds the converted rows in event-time order. The two flags are copied from the
        /// cache view.
        /// </summary>
        public sealed class Result
        {
            public MarketTradeEnvelope[] Trades; public bool SourceGap; public bool RetentionTruncated;
        }

        /// <summary>
        /// Gets one snapshot through the streaming cache client rather than HTTP. It connects, then
        /// polls the session until delivery is ready, all inside a 10-second budget that also ends
        /// on the caller's token.
        /// </summary>
        public async Task<Result> LoadAsync(Uri endpoint, ChartSessionScope scope, CancellationToken token)
        {
            if (!scope.IsValid) throw new ArgumentException("Invalid history scope.");
            using(var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            using(var client = new CacheStreamClient(new CacheStreamSession(8192,256,2097152),true))
            {
                timeout.CancelAfter(10000);
                // durable ids are not required and at most 8192 rows are asked for. Any failure to connect
                // surfaces here before polling starts.
                await client.ConnectAsync(endpoint, scope.Instrument, false, timeout.Token, maxRows:8192,requireDurableIds:false);
                for(;;)
                {
                    timeout.Token.ThrowIfCancellationRequested();
                    // Each pass pumps the session once and then reads a view of the store. Reading
                    // before pumping could miss frames that have already arrived.
                    client.Session.Pump(1,2.0);
                    CacheStoreView view=client.Session.Read();
                    if(view.DeliveryReady) return Convert(view,scope,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    // Only the awaiting status means "keep waiting". Any other status that is not
                    // ready throws with that status in the message.
                    if(view.Status!="awaiting_snapshot_or_resume") throw new IOException("Cache history: "+view.Status);
                    // The 10 ms pause between polls is cancellable, so a timeout ends the wait at
                    // once.
                    await Task.Delay(10,timeout.Token);
                }
            }
        }

        /// <summary>
        /// The view must be ready, match the scope's instrument and have a cursor, or
        /// ArgumentException is thrown. Every row receives the same receivedMs.
        /// </summary>
        public static Result Convert(CacheStoreView view, ChartSessionScope scope, long receivedMs)
        {
            if (view == null || !view.DeliveryReady || !scope.IsValid || !view.Instrument.Equals(scope.Instrument) || !view.Cursor.HasValue)
                throw new ArgumentException("Cache history identity/readiness mismatch.");
            MarketTradeEnvelope[] rows=new MarketTradeEnvelope[view.Rows.Count];
            for(int i=0;i<rows.Length;i++)
            {
                CacheTrade row=view.Rows[i]; if(row.Side!=66 && row.Side!=83) throw new FormatException("Unknown trade side cannot enter chart history.");
                // Archive store cursors/ordering are intentionally not forwarded as chart identity.
                string id="cache-"+row.Id; MarketTradeEnvelope item; string reason;
                if(!MarketTradeEnvelope.TryCreate(scope.Instrument,id,id,row.ExchangeTimeMs,receivedMs,row.Price,row.Size,row.Side==66?TradeSide.Buy:TradeSide.Sell,MarketDataOrigin.ProgressiveHistory,scope.ChartSessionId,scope.FeedGeneration,0,out item,out reason))
                    throw new FormatException("Invalid cache history trade.");
                rows[i]=item;
            }
            // Sorts by event time only, since the ids carry no order. Array.Sort keeps no fixed
            // order among trades with equal times.
            Array.Sort(rows,delegate(MarketTradeEnvelope a,MarketTradeEnvelope b){return a.EventTimeMs.CompareTo(b.EventTimeMs);});
            return new Result{Trades=rows,SourceGap=view.SourceGap,RetentionTruncated=view.RetentionTruncated};
        }
    }
}
