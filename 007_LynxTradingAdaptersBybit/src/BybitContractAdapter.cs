/*
 * Turns engine intents into signed REST bodies for the exchange's linear category and reads the
 * replies back as receipts, order facts and configuration evidence, while folding private stream
 * rows into the same facts. Order commands and protection writes go through SendCommandAsync and
 * SendNativeProtectionAsync. Reads go through ReadOrderAsync and ProtectionRead, which gate on
 * quotas and session readiness. Position-mode changes must follow a fixed order:
 * RefreshPositionModeConfigurationAsync reads and caches a ModeCapture,
 * GetAccountConfigurationCapabilities hands it out only while it is still tied to the current
 * metadata, and any invalidation empties the cache. Per-instrument quantity limits and settlement
 * currencies filled by ObserveNativeRules are shared under nativeRulesGate and checked while
 * bodies are built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;

namespace Lynx.TradingAdapters.Bybit
{
    public sealed partial class BybitContractAdapter : NativeAdapterBase, INativeDealEvidenceFactory, IAccountConfigurationCapabilitiesRefresh
    {
        /// <summary>
        /// Settlement currency per instrument, read by DealSettlementCurrency and written next to
        /// the rules, always under nativeRulesGate.
        /// </summary>
        private readonly Dictionary<Lynx.Trading.InstrumentKey, string> dealSettlementCurrencies = new Dictionary<Lynx.Trading.InstrumentKey, string>();
        /// <summary>
        /// Transport for every REST call; the constructor rejects it unless its origin host matches
        /// the context's environment on the default port.
        /// </summary>
        private readonly BybitNativeHttp http;
        /// <summary>
        /// Guards modeCaptures, which both the async refresh path and the invalidation callback
        /// touch.
        /// </summary>
        private readonly object modeCaptureGate = new object();
        /// <summary>
        /// Mode-switch readiness cached per instrument by RefreshPositionModeConfigurationAsync; an
        /// entry is only valid while its Metadata is the same object CurrentModeMetadata returns.
        /// </summary>
        private readonly Dictionary<Lynx.Trading.InstrumentKey, ModeCapture> modeCaptures = new Dictionary<Lynx.Trading.InstrumentKey, ModeCapture>();
        /// <summary>
        /// Upper quantity bound for limit and amend orders per instrument; an instrument with no
        /// entry is not checked by CommandBody.
        /// </summary>
        private readonly Dictionary<Lynx.Trading.InstrumentKey, decimal> nativeMaximumQuantity = new Dictionary<Lynx.Trading.InstrumentKey, decimal>();
        /// <summary>
        /// Separate upper bound used for Market and CloseMarket; same no-entry rule as
        /// above.
        /// </summary>
        private readonly Dictionary<Lynx.Trading.InstrumentKey, decimal> nativeMaximumMarketQuantity = new Dictionary<Lynx.Trading.InstrumentKey, decimal>();
        /// <summary>
        /// Guards both limit maps and the settlement-currency map so a rules update is seen as a
        /// whole.
        /// </summary>
        private readonly object nativeRulesGate = new object();

        /// <summary>
        /// Maps the account-info marginMode: REGULAR_MARGIN becomes Cross, ISOLATED_MARGIN becomes
        /// Isolated, and any other value or a missing one throws, so no caller ever proceeds on a
        /// guessed margin mode.
        /// </summary>
        private static Lynx.Trading.Contracts.TradingMarginMode ConfigurationMargin(XElement account)
        {
            string observed = NativeJson.Text(account.Element("result"), "marginMode");
            if (observed == "REGULAR_MARGIN") return Lynx.Trading.Contracts.TradingMarginMode.Cross;
            if (observed == "ISOLATED_MARGIN") return Lynx.Trading.Contracts.TradingMarginMode.Isolated;
            throw new NotSupportedException("Unsupported or unknown actual margin mode");
        }
        /// <summary>
        /// Classifies the per-symbol position rows into a mode. One row with positionIdx 0 gives
        /// OneWay with a shared leverage. Exactly two rows, one with idx 1 and one with idx 2, give
        /// Hedge with buy and sell leverage. Any other shape throws. Example: rows {idx 1, leverage
        /// 10} and {idx 2, leverage 5} give Hedge with buy 10 and sell 5.
        /// </summary>
        private static void ConfigurationSettings(XElement root, string symbol, out Lynx.Trading.TradingPositionMode mode, out decimal? shared, out decimal? buy, out decimal? sell)
        {
            mode = default; shared = buy = sell = null;
            XElement list = root.Element("result")?.Element("list");
            // A missing list or a list not typed as an array is treated as malformed rather than
            // as "no positions".
            if (list?.Attribute("type")?.Value != "array") throw new FormatException("Missing actual settings array");
            XElement[] rows = list.Elements("item").ToArray();
            // Every row must belong to the requested symbol; one foreign row fails the whole read.
            if (rows.Any(row => NativeJson.Text(row, "symbol") != symbol)) throw new FormatException("Foreign configuration setting");
            // Zero or negative shared leverage counts as not observed and throws.
            if (rows.Length == 1 && NativeJson.Text(rows[0], "positionIdx") == "0") { shared = NativeJson.Decimal(rows[0], "leverage"); if (shared <= 0m) throw new FormatException("Shared leverage unobserved"); mode = Lynx.Trading.TradingPositionMode.OneWay; }
            else if (rows.Length == 2 && rows.Count(row => NativeJson.Text(row, "positionIdx") == "1") == 1 && rows.Count(row => NativeJson.Text(row, "positionIdx") == "2") == 1)
            {
                buy = NativeJson.Decimal(rows.Single(row => NativeJson.Text(row, "positionIdx") == "1"), "leverage"); sell = NativeJson.Decimal(rows.Single(row => NativeJson.Text(row, "positionIdx") == "2"), "leverage");
                if (buy <= 0m || sell <= 0m) throw new FormatException("Actual hedge leverage unobserved"); mode = Lynx.Trading.TradingPositionMode.Hedge;
            }
            else throw new FormatException("Actual hedge settings incomplete");
        }
        /// <summary>
        /// Rebuilds leverage limits for one instrument from three raw JSON replies. The old limits
        /// are forgotten first, so every early return leaves the instrument with no limits at all.
        /// </summary>
        public void ObserveNativeAccountConfiguration(Lynx.Trading.Contracts.PreparationFacts metadata, string rulesJson, string positionsJson, string accountJson, long? observedMilliseconds = null, DateTimeOffset? observedTime = null)
        {
            ForgetAccountConfigurationLimits(metadata.Instrument);
            XElement rules = NativeJson.Parse(rulesJson);
            // Exactly one instrument row with a leverageFilter is required; zero, duplicate or
            // filterless rows return quietly before the retCode checks run.
            XElement[] instruments = rules.Element("result")?.Element("list")?.Elements("item").Where(row => NativeJson.Text(row, "symbol") == metadata.Instrument.Symbol).ToArray();
            if (instruments == null || instruments.Length != 1 || instruments[0].Element("leverageFilter") == null) return;
            XElement leverage = instruments[0].Element("leverageFilter"), account = NativeJson.Parse(accountJson), positions = NativeJson.Parse(positionsJson);
            if (NativeJson.Integer(rules, "retCode") != 0 || NativeJson.Integer(account, "retCode") != 0 || NativeJson.Integer(positions, "retCode") != 0) throw new FormatException("Configuration source rejected");
            ConfigurationSettings(positions, metadata.Instrument.Symbol, out var mode, out var shared, out var buy, out var sell);
            // The observed mode must equal the mode the metadata was prepared for, otherwise the
            // limits would be recorded against the wrong layout.
            if (mode != metadata.PositionMode) throw new FormatException("Configuration and position mode conflict");
            // Min, max and step come from leverageFilter, and the margin mode from account info; a
            // margin value other than the two known ones throws here.
            ObserveAccountConfigurationLimits(metadata, NativeJson.Decimal(leverage, "minLeverage"), NativeJson.Decimal(leverage, "maxLeverage"), NativeJson.Decimal(leverage, "leverageStep"), ConfigurationMargin(account), observedMilliseconds, observedTime);
        }
        /// <summary>
        /// Builds the JSON body for the two supported mutations, checking that the capabilities'
        /// scope and binding match the request before any text is produced.
        /// </summary>
        public string AccountConfigurationBody(AccountConfigurationIntent intent)
        {
            if (intent.Operation == AccountConfigurationOperation.SetPositionMode)
            {
                // A mode switch is only built for the InstrumentPositionMode scope bound to
                // "symbol:<symbol>", when the operation is supported and the target mode is OneWay
                // or Hedge.
                if (!(intent.Capabilities.Scope == AccountConfigurationScope.InstrumentPositionMode && intent.Capabilities.NativeBinding == "symbol:" + intent.Target.Instrument.Symbol &&
                    intent.Capabilities.Supports(intent.Operation) && intent.RequestedPositionMode is Lynx.Trading.TradingPositionMode.OneWay or Lynx.Trading.TradingPositionMode.Hedge)) throw new NotSupportedException("Only explicit original symbol mode switch supported");
                // Hedge is sent as mode 3 and OneWay as mode 0.
                return "{\"category\":\"linear\",\"symbol\":" + NativeJson.Quote(intent.Target.Instrument.Symbol) + ",\"mode\":" + (intent.RequestedPositionMode == Lynx.Trading.TradingPositionMode.Hedge ? "3" : "0") + "}";
            }
            // Leverage needs InstrumentShared with binding "0" in OneWay, or InstrumentBothLegs with
            // binding "1+2" in any other mode; any mismatch, or any other operation, throws.
            if (intent.Operation != AccountConfigurationOperation.SetLeverage || (intent.PositionMode == Lynx.Trading.TradingPositionMode.OneWay
                ? intent.Capabilities.Scope != AccountConfigurationScope.InstrumentShared || intent.Capabilities.NativeBinding != "0"
                : intent.Capabilities.Scope != AccountConfigurationScope.InstrumentBothLegs || intent.Capabilities.NativeBinding != "1+2")) throw new NotSupportedException("Explicit shared/paired leverage only");
            // The same value goes into buyLeverage and sellLeverage, so in Hedge both sides always
            // receive one common leverage.
            string value = BybitNativeSigning.Number(intent.RequestedLeverage.Value);
            return "{\"category\":\"linear\",\"symbol\":" + NativeJson.Quote(intent.Target.Instrument.Symbol) + ",\"buyLeverage\":" + NativeJson.Quote(value) + ",\"sellLeverage\":" + NativeJson.Quote(value) + "}";
        }
        /// <summary>
        /// The endpoint is chosen by operation: switch-mode for position mode, set-leverage for
        /// everything else that AccountConfigurationBody accepts.
        /// </summary>
        protected override Task<HttpResponseMessage> SendNativeConfigurationAsync(AccountConfigurationIntent intent, CancellationToken token, Action sending) => http.SendAsync(HttpMethod.Post, intent.Operation == AccountConfigurationOperation.SetPositionMode ? "/v5/position/switch-mode" : "/v5/position/set-leverage", AccountConfigurationBody(intent), ServerTimestamp(), token, sending);
        /// <summary>
        /// Reads back the settings after a mutation and packs them as evidence whose binding and
        /// scope mirror what AccountConfigurationBody demands.
        /// </summary>
        protected override async Task<AccountConfigurationEvidence> ReadNativeConfigurationAsync(AccountConfigurationIntent intent, CancellationToken token)
        {
            // Margin is read first because it decides the settings endpoint: symbol-info for
            // Isolated, position/list for Cross.
            XElement account = await ProtectionRead("/v5/account/info", string.Empty, token).ConfigureAwait(false); var margin = ConfigurationMargin(account);
            string query = "category=linear&symbol=" + Uri.EscapeDataString(intent.Target.Instrument.Symbol);
            ConfigurationSettings(await ProtectionRead(margin == Lynx.Trading.Contracts.TradingMarginMode.Isolated ? "/v5/position/symbol-info" : "/v5/position/list", query, token).ConfigureAwait(false), intent.Target.Instrument.Symbol, out var modeValue, out var shared, out var buy, out var sell);
            var extent = intent.Operation == AccountConfigurationOperation.SetPositionMode ? AccountConfigurationScope.InstrumentPositionMode : modeValue == Lynx.Trading.TradingPositionMode.OneWay ? AccountConfigurationScope.InstrumentShared : AccountConfigurationScope.InstrumentBothLegs;
            // The evidence expires 15,000 ms after the current monotonic time.
            return new AccountConfigurationEvidence(intent.Id, intent.Target, Generation, NextConfigurationEvidenceRevision(), Clock.MonotonicMilliseconds + 15_000, modeValue, extent,
intent.Operation == AccountConfigurationOperation.SetPositionMode ? "symbol:" + intent.Target.Instrument.Symbol : modeValue == Lynx.Trading.TradingPositionMode.OneWay ? "0" : "1+2", null, buy, sell, margin, "bybit.rest.configuration.query", Lynx.Trading.Contracts.OrderEvidenceAuthority.AuthoritativeQuery, null, Clock.UtcNow, shared);
        }
        /// <summary>
        /// Lookup delegate handed to the deal evidence source; it returns null for an instrument
        /// with no recorded currency.
        /// </summary>
        private string DealSettlementCurrency(InstrumentKey instrument)
        {
            lock (nativeRulesGate)
                return dealSettlementCurrencies.TryGetValue(instrument, out var currency) ? currency : null;
        }
        /// <summary>
        /// Only a BybitWarmService of this adapter's context and generation, with a non-blank uid,
        /// may own a deal evidence source; the source reads currencies live through
        /// DealSettlementCurrency.
        /// </summary>
        public INativeDealEvidenceSource CreateDealEvidenceSource(NativeWarmService warm, string nativeUid, Func<NativeDealCapture, bool> currentCapture)
        {
            if (!(warm is BybitWarmService) || !warm.Context.Equals(Context) || warm.Generation != Generation || string.IsNullOrWhiteSpace(nativeUid)) throw new ArgumentException("Original managed Bybit warm owner required");
            return new BybitDealEvidenceSource(this, warm, http, Clock, Scheduler, nativeUid, SessionReady, currentCapture, DealSettlementCurrency);
        }
        /// <summary>
        /// Leverage defers to the base version. A mode switch reports the captured readiness's
        /// OrderRevision only when the intent still carries that exact readiness object, and 0
        /// otherwise.
        /// </summary>
        protected override long ConfigurationAuthorityVersion(AccountConfigurationIntent intent)
        {
            if (intent.Operation == AccountConfigurationOperation.SetLeverage) return base.ConfigurationAuthorityVersion(intent);
            lock (modeCaptureGate) return intent.Operation == AccountConfigurationOperation.SetPositionMode && modeCaptures.TryGetValue(intent.Target.Instrument, out var capturedMode) && ReferenceEquals(capturedMode.Readiness, intent.Capabilities.MutationReadiness)
                ? capturedMode.Readiness.OrderRevision : 0L;
        }
        /// <summary>
        /// Invalidating one instrument drops its capture; a null extent drops every capture.
        /// </summary>
        protected override void NativeConfigurationInvalidated(InstrumentKey? extent, long epoch) { lock (modeCaptureGate) { if (extent.HasValue) modeCaptures.Remove(extent.Value); else modeCaptures.Clear(); } }
        /// <summary>
        /// Dispatches capability refreshes: mode switches need a fresh remote read, while leverage
        /// is answered synchronously by the base class.
        /// </summary>
        public Task<AccountConfigurationCapabilities> RefreshAccountConfigurationCapabilitiesAsync(Lynx.Trading.PositionKey target, Lynx.Trading.TradingPositionMode currentMode, AccountConfigurationOperation operation, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (operation == AccountConfigurationOperation.SetPositionMode) return RefreshPositionModeConfigurationAsync(target, currentMode, token);
            if (operation == AccountConfigurationOperation.SetLeverage) return Task.FromResult(base.GetAccountConfigurationCapabilities(target, currentMode));
            throw new NotSupportedException("Native mutation extent unsupported");
        }
        /// <summary>
        /// Returns the warm position observation only when the target belongs to this context and
        /// is LINEAR, the session is ready, the observed mode equals the expected one and the
        /// configuration is still fresh; otherwise it throws.
        /// </summary>
        private Lynx.Trading.Contracts.PreparationFacts CurrentModeMetadata(Lynx.Trading.PositionKey target, Lynx.Trading.TradingPositionMode mode)
        {
            if (target.Context.Equals(Context) && Context.Accepts(target.Instrument) && target.Instrument.MarketType == "LINEAR" && SessionReady() && ConfigurationWarm != null && ConfigurationWarm.TryGetPositionObservation(target.Instrument, out var metadata, out _) && metadata.PositionMode == mode && metadata.Configuration.Fresh(Clock.MonotonicMilliseconds)) return metadata;
            throw new NotSupportedException("Current original position-mode metadata unavailable");
        }
        /// <summary>
        /// Mode-switch capabilities are only issued from a cached capture, so
        /// RefreshPositionModeConfigurationAsync must run first.
        /// </summary>
        public override Lynx.Trading.Contracts.AccountConfigurationCapabilities GetAccountConfigurationCapabilities(Lynx.Trading.PositionKey target, Lynx.Trading.TradingPositionMode currentMode, AccountConfigurationOperation operation)
        {
            if (operation == AccountConfigurationOperation.SetLeverage) return base.GetAccountConfigurationCapabilities(target, currentMode, operation);
            // Every operation other than leverage and position mode is refused.
            if (operation != AccountConfigurationOperation.SetPositionMode) throw new NotSupportedException("UTA margin mutation is account-global and unsupported");
            var metadata = CurrentModeMetadata(target, currentMode);
            ModeCapture capture;
            lock (modeCaptureGate)
                if (!(modeCaptures.TryGetValue(target.Instrument, out capture) && ReferenceEquals(metadata, capture.Metadata) && capture.Readiness.Ready(Clock.MonotonicMilliseconds))) throw new NotSupportedException("Explicit background mode readiness not observed");
            // The capability deadline is the earliest of the configuration, position-observation
            // and order-observation deadlines. Example: deadlines 9,000, 7,000 and 8,000 give
            // 7,000.
            return new Lynx.Trading.Contracts.AccountConfigurationCapabilities(target, currentMode, AccountConfigurationScope.InstrumentPositionMode, "symbol:" + target.Instrument.Symbol, Generation,
              metadata.Configuration.Revision, Math.Min(metadata.Configuration.DeadlineMilliseconds, Math.Min(capture.Readiness.PositionDeadlineMilliseconds, capture.Readiness.OrderDeadlineMilliseconds)), "bybit.rest.symbol-position-mode", false, 1m, 1m, 1m, false,
              true, capture.Readiness, capture.Margin);
        }
        /// <summary>
        /// Reads a fresh capture and publishes it only if nothing changed during the read, then
        /// issues capabilities from it.
        /// </summary>
        public async Task<Lynx.Trading.Contracts.AccountConfigurationCapabilities> RefreshPositionModeConfigurationAsync(Lynx.Trading.PositionKey target, Lynx.Trading.TradingPositionMode currentMode, CancellationToken token)
        {
            // The epoch is taken before any read so that an invalidation arriving during the read
            // makes the later publish fail.
            long epoch = NativeConfigurationEpoch;
            var metadata = CurrentModeMetadata(target, currentMode);
            // The old capture is dropped up front; a failed refresh therefore leaves no capture,
            // and GetAccountConfigurationCapabilities refuses.
            lock (modeCaptureGate) modeCaptures.Remove(target.Instrument);
            // The reads are capped at 10,000 ms through a linked source, and a timeout surfaces as
            // cancellation even if the read finished late.
            ModeCapture capture; using (var bounded = CancellationTokenSource.CreateLinkedTokenSource(token)) { bounded.CancelAfter(10_000); capture = await ReadModeCaptureAsync(target, currentMode, metadata, bounded.Token).ConfigureAwait(false); bounded.Token.ThrowIfCancellationRequested(); }
            token.ThrowIfCancellationRequested();
            // If the warm metadata was replaced while reading, the capture would refer to stale
            // facts, so it is discarded.
            if (!ReferenceEquals(CurrentModeMetadata(target, currentMode), metadata)) throw new InvalidOperationException("Mode preparation changed while reading");
            if (!TryPublishConfigurationAuthority(epoch, () => { lock (modeCaptureGate) modeCaptures[target.Instrument] = capture; })) throw new InvalidOperationException("Mode preparation invalidated during read");
            return GetAccountConfigurationCapabilities(target, currentMode, AccountConfigurationOperation.SetPositionMode);
        }
        /// <summary>
        /// Takes the mode-switch snapshot in a fixed sequence: account and instrument provenance,
        /// then positions, then open orders. The actual mode must still be currentMode, and each
        /// observation must stay valid for 5,000 ms.
        /// </summary>
        private async Task<ModeCapture> ReadModeCaptureAsync(Lynx.Trading.PositionKey target, Lynx.Trading.TradingPositionMode currentMode, Lynx.Trading.Contracts.PreparationFacts metadata, CancellationToken token)
        {
            string query = "category=linear&symbol=" + Uri.EscapeDataString(target.Instrument.Symbol);
            XElement account = await ProtectionRead("/v5/account/info", string.Empty, token).ConfigureAwait(false), instrument = await ProtectionRead("/v5/market/instruments-info", query, token).ConfigureAwait(false);
            // positionAt is stamped before the position request, so the 5,000 ms window counts
            // from before the data was fetched, not after.
            BybitModeConfigurationSource.ValidateProvenance(account, instrument, target.Instrument.Symbol); long positionAt = Clock.MonotonicMilliseconds;
            XElement positions = await ProtectionRead("/v5/position/list", query, token).ConfigureAwait(false);
            bool flat = BybitModeConfigurationSource.FlatPositions(positions, target.Instrument.Symbol); ConfigurationSettings(positions, target.Instrument.Symbol, out var actual, out _, out _, out _);
            if (actual != currentMode) throw new InvalidOperationException("Actual mode changed before mutation");
            // orderAt is stamped just before the order query for the same reason.
            long orderAt = Clock.MonotonicMilliseconds;
            XElement orders = await ProtectionRead("/v5/order/realtime", query + "&openOnly=0&limit=50", token).ConfigureAwait(false);
            bool noOrders = BybitModeConfigurationSource.NoOpenOrders(orders, target.Instrument.Symbol);
            var readiness = new Lynx.Trading.Contracts.AccountConfigurationMutationReadiness(Context, AccountConfigurationScope.InstrumentPositionMode, target.Instrument, Generation,
NextConfigurationEvidenceRevision(), positionAt + 5_000, positionAt, "bybit.rest.position/list.symbol", true, flat, NextConfigurationEvidenceRevision(), orderAt + 5_000, orderAt, "bybit.rest.order/realtime.symbol",
true, noOrders, 5_000, "UTA2", "linear.USDT.LinearPerpetual", Lynx.Trading.Contracts.AccountConfigurationAdmissionBasis.RejectAffectedPositionsOrOrders);
            // The readiness must already pass its own check, which is meant to fail when positions
            // or open orders remain or the windows have lapsed.
            if (!readiness.Ready(Clock.MonotonicMilliseconds)) throw new InvalidOperationException("Affected mode scope is occupied or observations expired");
            return new ModeCapture { Metadata = metadata, Readiness = readiness, Margin = ConfigurationMargin(account) };
        }
        /// <summary>
        /// Re-reads readiness just before a mode mutation without touching the cache, and only for
        /// original-symbol mode switches.
        /// </summary>
        protected override async Task<Lynx.Trading.Contracts.AccountConfigurationMutationReadiness> RefreshConfigurationMutationReadinessAsync(AccountConfigurationIntent intent, CancellationToken token)
        {
            if (intent.Operation != AccountConfigurationOperation.SetPositionMode || intent.Capabilities.Scope != AccountConfigurationScope.InstrumentPositionMode) throw new NotSupportedException("Only original symbol position-mode admission proven");
            return (await ReadModeCaptureAsync(intent.Target, intent.PositionMode, CurrentModeMetadata(intent.Target, intent.PositionMode), token).ConfigureAwait(false)).Readiness;
        }
        /// <summary>
        /// Builds a trading-stop body for a whole-position stop-loss or take-profit. Removal sends
        /// the price "0". positionIdx is 0 in OneWay, otherwise 1 for Long and 2 for Short.
        /// </summary>
        public string ProtectionBody(PositionProtectionIntent intent)
        {
            // Only the native position-slot route, covering the whole position that the venue closes,
            // is built; anything else throws.
            if (intent.Route != PositionProtectionRoute.NativePositionSlot || intent.Coverage != PositionProtectionCoverage.NativeWholePosition || intent.Guarantee != ReductionGuarantee.NativeLegClose) throw new NotSupportedException("Bybit Full position slot required");
            string price = intent.Role == PositionProtectionRole.StopLoss ? "stopLoss" : "takeProfit", trigger = intent.Role == PositionProtectionRole.StopLoss ? "sl" : "tp";
            // Any basis other than LastPrice or MarkPrice is sent as IndexPrice.
            string basis = intent.Basis == ProtectionTriggerBasis.Last ? "LastPrice" : intent.Basis == ProtectionTriggerBasis.Mark ? "MarkPrice" : "IndexPrice";
            string value = intent.Action == PositionProtectionAction.Remove ? "0" : BybitNativeSigning.Number(intent.Trigger.Value);
            int idx = intent.PositionMode == Lynx.Trading.TradingPositionMode.OneWay ? 0 : intent.Target.Side == Lynx.Trading.PositionSide.Long ? 1 : 2;
            return "{\"category\":\"linear\",\"symbol\":" + NativeJson.Quote(intent.Target.Instrument.Symbol) + ",\"tpslMode\":\"Full\",\"positionIdx\":" + idx + ",\"" + price + "\":" + NativeJson.Quote(value) + ",\"" + trigger + "TriggerBy\":" + NativeJson.Quote(basis) + ",\"" + trigger + "OrderType\":\"Market\"}";
        }
        protected override Task<HttpResponseMessage> SendNativeProtectionAsync(PositionProtectionIntent intent, CancellationToken cancellation, Action sending)
        {
            // Cancelling an orphaned child goes to order/cancel by its exact native id instead of
            // to trading-stop.
            if (intent.Purpose == ProtectionCommandPurpose.RemoveFlatOrphan)
            {
                if (string.IsNullOrWhiteSpace(intent.PreviousNativeId)) throw new NotSupportedException("Exact orphan child ID required");
                string body = "{\"category\":\"linear\",\"symbol\":" + NativeJson.Quote(intent.Target.Instrument.Symbol) + ",\"orderId\":" + NativeJson.Quote(intent.PreviousNativeId) + "}";
                return http.SendAsync(HttpMethod.Post, "/v5/order/cancel", body, ServerTimestamp(), cancellation, sending);
            }
            return http.SendAsync(HttpMethod.Post, "/v5/position/trading-stop", ProtectionBody(intent), ServerTimestamp(), cancellation, sending);
        }
        /// <summary>
        /// Shared read path for configuration and protection queries: it waits for quota admission,
        /// then checks cancellation and the session both before sending and after the reply, and
        /// treats a nonzero retCode as a failure.
        /// </summary>
        private async Task<XElement> ProtectionRead(string path, string query, CancellationToken token)
        {
            await AdmitProtectionRead(path, token).ConfigureAwait(false); token.ThrowIfCancellationRequested();
            if (!SessionReady()) throw new InvalidOperationException("Stale protection read");
            using (var response = await http.SendAsync(HttpMethod.Get, path, query, ServerTimestamp(), token).ConfigureAwait(false))
            {
                // Headers are observed before EnsureSuccessStatusCode so that a 403 or an
                // exhausted limit still suspends quotas when the call then throws.
                ObserveHeaders(response, true, false); response.EnsureSuccessStatusCode();
                token.ThrowIfCancellationRequested(); if (!SessionReady()) throw new InvalidOperationException("Stale protection response");
                XElement document = NativeJson.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (NativeJson.Integer(document, "retCode") != 0) throw new InvalidOperationException("Protection query rejected");
                return document;
            }
        }

        protected override Task<XElement> ReadNativeProtectionAsync(PositionProtectionIntent intent, string nativeId, CancellationToken token) =>
            ReadProtectionScope(intent.Target.Instrument, nativeId, intent.Action == PositionProtectionAction.Remove, token);

        protected override Task<XElement> ReadProtectionDiscoveryAsync(PositionProtectionDiscoveryScope scope, CancellationToken token) =>
            ReadProtectionScope(scope.Target.Instrument, scope.ExactIdentity?.NativeOrderId, scope.ExactIdentity != null, token);

        /// <summary>
        /// Returns a snapshot element holding copies of the symbol's position rows and of its
        /// realtime order rows gathered across cursor pages. A removal with a known id narrows the
        /// order query to that orderId.
        /// </summary>
        private async Task<XElement> ReadProtectionScope(InstrumentKey instrument, string nativeId, bool removal, CancellationToken token)
        {
            if (!Context.Accepts(instrument) || instrument.MarketType != "LINEAR") throw new NotSupportedException("Scoped linear protection required");
            var query = "category=linear&symbol=" + Uri.EscapeDataString(instrument.Symbol);
            var positions = await ProtectionRead("/v5/position/list", query, token).ConfigureAwait(false);
            if (positions.Element("result")?.Element("list")?.Attribute("type")?.Value != "array") throw new FormatException("Missing native position array");
            // The rows are copied into the snapshot rather than moved, which leaves the response
            // documents untouched.
            var snapshot = new XElement("snapshot", new XElement("positions", positions.Element("result")?.Element("list")?.Elements("item").Select(row => new XElement(row))), new XElement("orders"));
            var cursor = ""; var cursors = new HashSet<string>();
            // At most 20 pages are read. A cursor seen twice, or a 20th page that still reports a
            // next cursor, throws rather than returning a partial list.
            for (int page = 1; page <= 20; page++)
            {
                var realtimeQuery = query + (!removal || string.IsNullOrEmpty(nativeId) ? "&openOnly=0&limit=50" : "&orderId=" + Uri.EscapeDataString(nativeId)) + (cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(cursor));
                var document = await ProtectionRead("/v5/order/realtime", realtimeQuery, token).ConfigureAwait(false);
                var result = document.Element("result");
                if (result?.Element("list")?.Attribute("type")?.Value != "array") throw new FormatException("Missing native protection array");
                foreach (var row in result.Element("list").Elements("item")) snapshot.Element("orders").Add(new XElement(row));
                cursor = NativeJson.Text(result, "nextPageCursor");
                if (cursor.Length == 0) break;
                if (!cursors.Add(cursor)) throw new FormatException("Repeated protection cursor");
                if (page == 20) throw new FormatException("Protection query pagination bound");
            }
            return snapshot;
        }

        /// <summary>
        /// Parses instrument rules and stores both quantity limits, the base rules and the
        /// settlement currency under one lock, so readers never see a half-updated instrument.
        /// </summary>
        public void ObserveNativeRules(Lynx.Trading.InstrumentKey instrument, string instrumentsJson)
        {
            var observed = BybitReadinessMapping.Rules(instrumentsJson, instrument, out decimal maximumQuantity, out decimal marketMaximumQuantity);
            lock (nativeRulesGate)
            {
                nativeMaximumQuantity[instrument] = maximumQuantity; nativeMaximumMarketQuantity[instrument] = marketMaximumQuantity; base.ObserveRules(instrument, observed);
                ObserveDealSettlementCurrency(instrument, instrumentsJson);
            }
        }
        public BybitContractAdapter(Lynx.Trading.TradingContext context, long generation, BybitNativeHttp http,
            IExecutionClock clock, NativeQuotaScheduler scheduler, Func<bool> sessionReady,
            Func<long> serverTimestamp, Func<Lynx.Trading.InstrumentKey, Lynx.Trading.TradingPositionMode> positionMode, IExecutionObserver observer = null, string nativeQuotaIdentity = null)
            : base(context, generation, clock, scheduler, sessionReady, serverTimestamp, positionMode, observer, nativeQuotaIdentity)
        {
            // The context must name this exchange, and the transport must point at the testnet or
            // main host that matches the context's environment.
            if (context.Connection.Venue.Exchange != "BYBIT") throw new ArgumentException("Bybit context required");
            this.http = http ?? throw new ArgumentNullException(nameof(http));
            if (!BybitNativeHttp.IsVenueOrigin(http.Origin, context.Connection.Venue.Environment == Lynx.Trading.ExchangeEnvironment.Testnet))
                throw new ArgumentException("Transport origin does not match captured Bybit environment");
            // Defines one shared bybit:ip quota and four per-account quotas (create, cancel,
            // query, amend) with fixed numeric limits; index 1 of every quota array below is
            // always the per-account one.
            scheduler.Define("bybit:ip", 600, 5000);
            foreach (string name in new[] { "create", "cancel", "query", "amend" })
                scheduler.Define("bybit:" + AccountQuota + ":" + name, 10, 1000);
        }
        protected override string[] CommandQuotas(ExecutionCommand command)
        {
            // Amendments draw from the amend quota; every other command primitive keeps the base
            // selection.
            return command.Primitive == ExecutionPrimitive.AmendLimit
                ? new[] { "bybit:ip", "bybit:" + AccountQuota + ":amend" }
                : base.CommandQuotas(command);
        }
        /// <summary>
        /// After an amend reply shows a remaining limit of "0", the amend quota is suspended until
        /// the reported reset, and for at least 1,000 ms. Example: a reset 2,500 ms ahead suspends
        /// it for 2,500 ms, and a reset already passed suspends it for 1,000 ms.
        /// </summary>
        protected override void ObserveCommandHeaders(HttpResponseMessage response, ExecutionCommand command)
        {
            base.ObserveCommandHeaders(response, command);
            if (command.Primitive != ExecutionPrimitive.AmendLimit) return;
            if (response.Headers.TryGetValues("X-Bapi-Limit-Status", out var remaining) && remaining.FirstOrDefault() == "0")
            {
                long wait = 1000;
                if (response.Headers.TryGetValues("X-Bapi-Limit-Reset-Timestamp", out var reset) && long.TryParse(reset.FirstOrDefault(), out long timestamp))
                    wait = Math.Max(wait, timestamp - ServerTimestamp());
                Scheduler.Suspend(CommandQuotas(command)[1], Clock.MonotonicMilliseconds + wait);
            }
        }
        /// <summary>
        /// A query uses the query quota; otherwise cancel picks the cancel quota and anything else
        /// the create quota.
        /// </summary>
        protected override string[] Quotas(bool query, bool cancel) => new[] { "bybit:ip", "bybit:" + AccountQuota + ":" + (query ? "query" : cancel ? "cancel" : "create") };
        protected override void ObserveHeaders(HttpResponseMessage response, bool query, bool cancel)
        {
            // HTTP 403 suspends the shared bybit:ip quota for 600,000 ms.
            if ((int)response.StatusCode == 403) Scheduler.Suspend("bybit:ip", Clock.MonotonicMilliseconds + 600_000);
            // A remaining limit of "0" suspends the per-account quota picked by Quotas, using the
            // same at-least-1,000 ms rule as amendments.
            if (response.Headers.TryGetValues("X-Bapi-Limit-Status", out var remaining) && remaining.FirstOrDefault() == "0")
            {
                long wait = 1000;
                if (response.Headers.TryGetValues("X-Bapi-Limit-Reset-Timestamp", out var reset) && long.TryParse(reset.FirstOrDefault(), out long timestamp))
                    wait = Math.Max(1000, timestamp - ServerTimestamp());
                Scheduler.Suspend(Quotas(query, cancel)[1], Clock.MonotonicMilliseconds + wait);
            }
        }
        /// <summary>
        /// Only LINEAR targets whose symbol is 1 to 40 characters of upper-case letters and digits
        /// are accepted, which keeps symbols safe to place unescaped into query strings and quoted
        /// bodies.
        /// </summary>
        protected override void ValidateNativeTarget(OrderKey target) { if (target.Instrument.MarketType != "LINEAR" || target.Instrument.Symbol != target.Instrument.Symbol.ToUpperInvariant() || !Regex.IsMatch(target.Instrument.Symbol, "^[A-Z0-9]{1,40}$")) throw new ArgumentException("Unsupported native Bybit identity"); }
        /// <summary>
        /// Builds the order body for create, amend or cancel. For a create, positionIdx comes from
        /// the position being affected: an order reducing a Long in Hedge is sent as side Sell with
        /// positionIdx 1 and reduceOnly true, while a new Long opens as Buy with positionIdx 1.
        /// </summary>
        public string CommandBody(ExecutionCommand command, string nativeTargetId)
        {
            var values = new List<string> { "\"category\":\"linear\"", "\"symbol\":" + NativeJson.Quote(command.Target.Instrument.Symbol) };
            if (command.Primitive == ExecutionPrimitive.AmendLimit)
            {
                // An amend needs a NativeAtomic route and a target id equal to the amend's own native
                // id.
                if (command.Amend == null || command.Amend.Route != AmendRoute.NativeAtomic || nativeTargetId != command.Amend.NativeOrderId) throw new ArgumentException("Unsupported native amendment identity/route");
                // Amendments are checked against the limit-order maximum only.
                lock (nativeRulesGate) if (nativeMaximumQuantity.TryGetValue(command.Target.Instrument, out var maximum) && command.Quantity > maximum) throw new ArgumentException("Quantity exceeds native limit");
                values.Add("\"orderId\":" + NativeJson.Quote(nativeTargetId)); values.Add("\"qty\":" + NativeJson.Quote(BybitNativeSigning.Number(command.Quantity))); values.Add("\"price\":" + NativeJson.Quote(BybitNativeSigning.Number(command.Price)));
            }
            else if (command.Primitive == ExecutionPrimitive.Cancel) values.Add(string.IsNullOrEmpty(nativeTargetId) ? "\"orderLinkId\":" + NativeJson.Quote(NativeClientId(command.Target)) : "\"orderId\":" + NativeJson.Quote(nativeTargetId));
            else
            {
                // Market primitives are checked against the market maximum and all others against
                // the general maximum; with no stored limit nothing is checked.
                lock (nativeRulesGate) { var limits = command.Primitive == ExecutionPrimitive.Market || command.Primitive == ExecutionPrimitive.CloseMarket ? nativeMaximumMarketQuantity : nativeMaximumQuantity; if (limits.TryGetValue(command.Id.Instrument, out var maximum) && command.Quantity > maximum) throw new ArgumentException("Quantity exceeds native limit"); }
                // Without an observed OneWay or Hedge mode no positionIdx can be chosen, so the
                // command is refused.
                var mode = PositionMode(command.Id.Instrument); if (mode is not Lynx.Trading.TradingPositionMode.OneWay and not Lynx.Trading.TradingPositionMode.Hedge) throw new ArgumentException("Position mode not observed");
                values.Add("\"orderLinkId\":" + NativeJson.Quote(NativeClientId(command.Id))); values.Add("\"side\":\"" + (command.Side == Lynx.Trading.PositionSide.Long ? "Buy" : "Sell") + "\"");
                values.Add("\"orderType\":\"" + (command.Primitive == ExecutionPrimitive.Market || command.Primitive == ExecutionPrimitive.CloseMarket ? "Market" : "Limit") + "\"");
                // Passive orders become PostOnly when the policy is PostOnly and GTC otherwise;
                // market orders carry neither time-in-force nor price.
                if (command.Primitive == ExecutionPrimitive.Limit || command.Primitive == ExecutionPrimitive.CloseLimit) values.Add("\"timeInForce\":\"" + (command.LimitExecutionPolicy == LimitExecutionPolicy.PostOnly ? "PostOnly" : "GTC") + "\"");
                values.Add("\"qty\":" + NativeJson.Quote(BybitNativeSigning.Number(command.Quantity))); if (command.Primitive == ExecutionPrimitive.Limit || command.Primitive == ExecutionPrimitive.CloseLimit) values.Add("\"price\":" + NativeJson.Quote(BybitNativeSigning.Number(command.Price)));
                var positionSide = command.IsReducing ? command.Reduction.Target.Side : command.Side;
                values.Add("\"positionIdx\":" + (mode == Lynx.Trading.TradingPositionMode.OneWay ? "0" : positionSide == Lynx.Trading.PositionSide.Long ? "1" : "2"));
                if (command.IsReducing) values.Add("\"reduceOnly\":true");
                if (command.Protection != null)
                {
                    // Protection triggers default to LastPrice when the basis is neither mark nor
                    // index, and both legs share one basis.
                    string basis = command.Protection.TriggerBasis == ProtectionTriggerBasis.Mark ? "MarkPrice" : command.Protection.TriggerBasis == ProtectionTriggerBasis.Index ? "IndexPrice" : "LastPrice";
                    if (command.Protection.StopLoss != null) { values.Add("\"stopLoss\":" + NativeJson.Quote(BybitNativeSigning.Number(command.Protection.StopLoss.Value))); values.Add("\"slTriggerBy\":\"" + basis + "\""); }
                    if (command.Protection.TakeProfit != null) { values.Add("\"takeProfit\":" + NativeJson.Quote(BybitNativeSigning.Number(command.Protection.TakeProfit.Value))); values.Add("\"tpTriggerBy\":\"" + basis + "\""); }
                }
            }
            return "{" + string.Join(",", values) + "}";
        }
        /// <summary>
        /// Cancel, amend and create each go to their own endpoint with the body built above.
        /// </summary>
        protected override Task<HttpResponseMessage> SendCommandAsync(ExecutionCommand command, string nativeTargetId, CancellationToken cancellation, Action sending)
        {
            return http.SendAsync(HttpMethod.Post, command.Primitive == ExecutionPrimitive.Cancel ? "/v5/order/cancel" : command.Primitive == ExecutionPrimitive.AmendLimit ? "/v5/order/amend" : "/v5/order/create", CommandBody(command, nativeTargetId), ServerTimestamp(), cancellation, sending);
        }
        /// <summary>
        /// Queries the realtime order by native id, or by client id when none is observed. Only a
        /// successful reply with retCode 0 and an existing but empty list falls through to
        /// order/history, which needs a second query-quota admission.
        /// </summary>
        protected override async Task<HttpResponseMessage> ReadOrderAsync(OrderKey target, CancellationToken cancellation)
        {
            string nativeId = ObservedNativeId(target);
            var query = "category=linear&symbol=" + Uri.EscapeDataString(target.Instrument.Symbol) + (nativeId == null ? "&orderLinkId=" + Uri.EscapeDataString(NativeClientId(target)) : "&orderId=" + Uri.EscapeDataString(nativeId));
            HttpResponseMessage current = await http.SendAsync(HttpMethod.Get, "/v5/order/realtime", query, ServerTimestamp(), cancellation).ConfigureAwait(false);
            try
            {
                if (!current.IsSuccessStatusCode) return current;
                ObserveHeaders(current, true, false);
                string currentBody = await current.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!SessionReady()) throw new InvalidOperationException("Stale native recovery lease");
                XElement currentDocument = NativeJson.Parse(currentBody);
                // A missing list makes the null-conditional chain yield null, and ?? true then
                // keeps the realtime reply; only an empty list triggers the history lookup.
                if (NativeJson.Integer(currentDocument, "retCode") != 0 || (currentDocument.Element("result")?.Element("list")?.Elements("item")?.Any() ?? true)) return current;
                // The first reply is disposed before the second request, and the catch disposes it
                // again on any failure so it is never leaked.
                current.Dispose();
                await Scheduler.AcquireAsync(Quotas(true, false), 10, cancellation).ConfigureAwait(false);
                if (!SessionReady()) throw new InvalidOperationException("Stale native recovery lease");
                return await http.SendAsync(HttpMethod.Get, "/v5/order/history", query, ServerTimestamp(), cancellation).ConfigureAwait(false);
            }
            catch { current.Dispose(); throw; }
        }
        /// <summary>
        /// Turns a reply into a receipt. A nonzero code on a Market order is only a definite
        /// rejection for the listed codes; any other such code becomes an indeterminate, suspended
        /// receipt, because a market open may already have been placed.
        /// </summary>
        protected override DispatchReceipt ParseReceipt(ExecutionCommand command, string nativeTargetId, XElement root)
        {
            long code = NativeJson.Integer(root, "retCode");
            if (code != 0)
            {
                // Code 10006 also suspends the command's per-account quota for 1,000 ms.
                if (code == 10006) Scheduler.Suspend(CommandQuotas(command)[1], Clock.MonotonicMilliseconds + 1_000L);
                if (command.Primitive == ExecutionPrimitive.Market && !DefinitiveMarketCreateRejection(code))
                    return new DispatchReceipt(command.Id, ReceiptStatus.Unknown, ExecutionError.TransportAmbiguous, "Bybit code " + code, null);
                return new DispatchReceipt(command.Id, ReceiptStatus.Rejected, ExecutionError.NativeRejected, "Bybit code " + code, null);
            }
            XElement result = root.Element("result"); string nativeId = NativeJson.Text(result, "orderId"), clientId = NativeJson.Text(result, "orderLinkId");
            // An acknowledgement must carry a native id that matches this order's identity and
            // symbol, and for amend or cancel it must equal the id that was targeted.
            if (string.IsNullOrEmpty(nativeId) || !MatchesNative(command.Target, nativeId, clientId, command.Target.Instrument.Symbol) || (!string.IsNullOrEmpty(nativeTargetId) && nativeId != nativeTargetId)) throw new FormatException("Uncorrelated Bybit acknowledgement");
            return new DispatchReceipt(command.Id, ReceiptStatus.Accepted, ExecutionError.None, null, nativeId);
        }
        private static bool DefinitiveMarketCreateRejection(long code)
        {
            return code == 10001 || code == 110004 || code == 110007;
        }
        /// <summary>
        /// Builds recovery events from a query reply. More than one row matching the order is
        /// ambiguous and throws; matching rows must also agree on creation time before they yield
        /// facts.
        /// </summary>
        protected override IReadOnlyList<ExecutionEvent> ParseQuery(OrderKey target, XElement root, long strategySourceEpoch)
        {
            if (NativeJson.Integer(root, "retCode") != 0) throw new FormatException("Bybit recovery rejected");
            List<ExecutionEvent> events = new List<ExecutionEvent>();
            if ((root.Element("result")?.Element("list")?.Elements("item") ?? Enumerable.Empty<XElement>()).Count(row => MatchesNative(target, NativeJson.Text(row, "orderId"), NativeJson.Text(row, "orderLinkId"), NativeJson.Text(row, "symbol"))) > 1) throw new FormatException("Ambiguous native entry query");
            foreach (XElement row in root.Element("result")?.Element("list")?.Elements("item") ?? Enumerable.Empty<XElement>())
                if (MatchesNative(target, NativeJson.Text(row, "orderId"), NativeJson.Text(row, "orderLinkId"), NativeJson.Text(row, "symbol")) && MatchesCreation(target, row, "createdTime"))
                {
                    ObserveStrategyEntryRow(target, row, false, "bybit.rest.order.strategy", OrderEvidenceAuthority.AuthoritativeQuery, 0, strategySourceEpoch);
                    events.AddRange(OrderFacts(target, row, "bybit.rest.order"));
                }
            return events;
        }
        /// <summary>
        /// Yields up to two facts per order row. When the cumulative fill is positive, an
        /// CumulativeFillObservation comes first, with ":aggregate" added to the signature so the two facts
        /// never collide. The signature joins orderId, updatedTime, status and cumulative quantity,
        /// so a row repeated unchanged produces the same signature.
        /// </summary>
        private IEnumerable<ExecutionEvent> OrderFacts(OrderKey target, XElement row, string source)
        {
            string nativeId = NativeJson.Text(row, "orderId"), status = NativeJson.Text(row, "orderStatus"); long updated = NativeJson.Integer(row, "updatedTime");
            decimal cumulative = NativeJson.Decimal(row, "cumExecQty");
            string signaturePrefix = nativeId + ":" + updated.ToString(CultureInfo.InvariantCulture) + ":" + status + ":" + BybitNativeSigning.Number(cumulative);
            if (cumulative > 0) yield return Fact(target, nativeId, signaturePrefix + ":aggregate", source, ExecutionEventKind.CumulativeFillObservation, cumulative, updated, null, false);
            ExecutionEventKind kind;
            switch (status)
            {
                case "New": case "PartiallyFilled": case "Filled": kind = ExecutionEventKind.Acknowledged; break;
                case "Cancelled": case "PartiallyFilledCanceled": case "Deactivated": kind = ExecutionEventKind.Cancelled; break;
                case "Rejected": kind = ExecutionEventKind.Rejected; break;
                // An unknown status yields only the aggregate fill, if any.
                default: yield break;
            }
            bool canceled = status == "Cancelled" || status == "PartiallyFilledCanceled";
            decimal? orderedQuantity = row.Element("qty") != null ? NativeJson.Decimal(row, "qty") : (decimal?)null;
            // residualZero is set only for Cancelled or PartiallyFilledCanceled rows with a
            // positive qty and a cumulative fill between 0 and that qty; Deactivated maps to
            // Canceled but always leaves it false.
            bool residualZero = canceled && orderedQuantity != null && orderedQuantity > 0m && cumulative >= 0m && cumulative <= orderedQuantity.Value;
            yield return Fact(target, nativeId, signaturePrefix, source, kind, cumulative, updated, null, residualZero);
        }
        /// <summary>
        /// Handles one private stream message. Messages from another generation, or arriving while
        /// the session is not ready, are dropped; any exception marks a stream gap and abandons the
        /// rest of the message's rows.
        /// </summary>
        public override void ReceivePrivateJson(string json, long generation)
        {
            if (generation != Generation || !SessionReady()) return;
            string topic = null;
            try
            {
                XElement message = NativeJson.Parse(json);
                topic = NativeJson.Text(message, "topic");
                foreach (XElement row in message.Element("data")?.Elements("item") ?? Enumerable.Empty<XElement>())
                {
                    // Resolution uses the row's orderId, orderLinkId and symbol; unresolved rows
                    // are still checked as protection orders below.
                    bool order = topic == "order" || topic == "order.linear", resolved = ResolveObserved(NativeJson.Text(row, "orderId"), NativeJson.Text(row, "orderLinkId"), NativeJson.Text(row, "symbol"), out var target);
                    // A resolved row whose creation time disagrees belongs to another order
                    // instance and is skipped entirely.
                    if (resolved && !MatchesPrivateCreation(target, order ? NativeJson.Text(row, "createdTime") : null)) continue;
                    if (order) ReceiveProtectionOrder(row);
                    if (resolved)
                    {
                        if (topic == "order" || topic == "order.linear") { ObserveStrategyEntryRow(target, row, false, "bybit.ws.order.strategy", OrderEvidenceAuthority.AuthoritativePrivateEvent, 0, null); foreach (ExecutionEvent fact in OrderFacts(target, row, "bybit.ws.order")) Enqueue(fact);
                            // With a known native id and full terms, the row is wrapped into the
                            // root/result/list/item shape of a REST reply so the query-terms path
                            // can read it. Otherwise the terms are published only when the row's
                            // orderLinkId equals the client id this adapter owns for the target.
                            if (ObservedNativeId(target) != null && row.Element("qty") != null && row.Element("price") != null && row.Element("orderType") != null && row.Element("side") != null) PublishQueryTerms(target, new XElement("root", new XElement("result", new XElement("list", new XElement("item", row.Attributes(), row.Elements())))), Clock.UtcNow, Clock.MonotonicMilliseconds, OrderEvidenceAuthority.AuthoritativePrivateEvent);
                            else if (row.Element("qty") != null && row.Element("price") != null && row.Element("orderType") != null && row.Element("side") != null && TryGetNativeClientOrderId(target, out var owned) && owned == NativeJson.Text(row, "orderLinkId")) PublishPrivateObservation(NativeObservedOrderMapping.Bybit(Context, Generation, NextPrivateObservationRevision(), "bybit.ws.order.terms", Clock.UtcNow, row, "LINEAR", OrderEvidenceAuthority.AuthoritativePrivateEvent)); }
                        else if (topic == "execution" || topic == "execution.linear")
                        {
                            // Only execType Trade rows produce trade facts, keyed by execId so
                            // duplicates share a signature.
                            if (NativeJson.Text(row, "execType") == "Trade")
                            {
                                string executionId = NativeJson.Text(row, "execId");
                                if (string.IsNullOrEmpty(executionId)) throw new FormatException("Missing execution ID");
                                // The quantity is orderQty minus leavesQty. Example: orderQty 5
                                // and leavesQty 2 give 3.
                                decimal filled = NativeJson.Decimal(row, "orderQty") - NativeJson.Decimal(row, "leavesQty");
                                long? sequence = row.Element("seq") != null ? NativeJson.Integer(row, "seq") : (long?)null;
                                Enqueue(Fact(target, NativeJson.Text(row, "orderId"), executionId, "bybit.ws.execution", ExecutionEventKind.Fill, filled, NativeJson.Integer(row, "execTime"), sequence, false));
                            }
                        }
                    }
                }
            }
            catch { MarkStreamGap(); }
        }
        /// <summary>
        /// Binds a readiness snapshot and margin mode to the metadata object it was read against;
        /// reference comparison on Metadata and Readiness decides whether it may still be used.
        /// </summary>
        private sealed class ModeCapture
        {
            public Lynx.Trading.Contracts.PreparationFacts Metadata;
            public Lynx.Trading.Contracts.AccountConfigurationMutationReadiness Readiness;
            public Lynx.Trading.Contracts.TradingMarginMode Margin;
        }
    }
}
