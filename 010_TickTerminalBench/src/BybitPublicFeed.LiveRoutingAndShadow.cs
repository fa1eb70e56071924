/*
 * Routes live market data into the chart simulator and keeps a canonical shadow store beside the
 * simulator's own trade store. Each external trade goes to both stores. Each symbol and chart
 * session gets a one-time bootstrap of the shadow from the simulator's recent tail, disagreements
 * are counted, and a full parity comparison is logged at most every 5 seconds. Inactive symbols
 * are refreshed from a cache backend with at most one HTTP request in flight, and their parsed
 * trades wait on a concurrent queue. Spot trades, liquidations and top-of-book mid ticks are
 * mapped from exchange time to a visual index through per-symbol timebases, then added to the
 * simulator within per-frame count and time budgets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Lynx.ChartData.Canonical;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class BybitPublicFeed : MonoBehaviour
    {
        /// <summary>
        /// Returns only the simulator's accept/reject result; the shadow outcome never changes it
        /// and only feeds the mismatch counters and the periodic comparison log.
        /// </summary>
        private bool ApplyExternalTradeWithCanonicalShadow(MarketTradeApplyCommand command, int feedGeneration)
        {
            // The observer wraps canonicalMarketStore and is created on the first trade, so the
            // bootstrap below always has an observer to seed.
            if (canonicalContractShadow == null)
            {
                canonicalContractShadow = new CanonicalMarketStoreShadowObserver(canonicalMarketStore);
            }

            // Runs before Observe so the canonical store already holds the simulator's existing
            // tail for this symbol and session when the new trade is judged.
            CanonicalBootstrapCoverage coverage = EnsureCanonicalBootstrap(command, feedGeneration);
            // All trades observed in the same Unity frame share one receive timestamp (see
            // GetCanonicalContractReceiveTimeMs).
            CanonicalIngestOutcome shadowOutcome = canonicalContractShadow.Observe(
                command,
                feedGeneration,
                GetCanonicalContractReceiveTimeMs());
            bool accepted = simulator.ApplyExternalTrade(command);
            // Commands without a session (id <= 0) are always compared; tagged commands only while
            // their session is still the simulator's current one for that symbol.
            bool commandCanBeCompared = command.ChartSessionId <= 0 ||
                command.ChartSessionId == simulator.GetChartSessionId(command.Symbol);
            if (commandCanBeCompared && command.IsValid)
            {
                // Canonical saw a new trade but the simulator rejected it; counted only when the
                // bootstrap coverage agrees this symbol, session and trade time are comparable.
                if (shadowOutcome == CanonicalIngestOutcome.AcceptedNew && !accepted &&
                    coverage.ShouldCompareRejectedNew(
                        command.Symbol,
                        command.ChartSessionId,
                        command.TimeMs))
                {
                    legacyRejectedCanonicalNew++;
                }
                else if (shadowOutcome == CanonicalIngestOutcome.MergedDuplicate && accepted)
                {
                    legacyAcceptedCanonicalDuplicate++;
                }
            }

            // The next log time is pushed from now, not from the previous deadline, so a quiet
            // period followed by many trades still yields one log per 5 seconds.
            if (Time.unscaledTime >= nextCanonicalShadowLogTime)
            {
                nextCanonicalShadowLogTime = Time.unscaledTime + 5f;
                LogCanonicalShadowComparison(command.Symbol, command.ChartSessionId, feedGeneration);
            }

            return accepted;
        }

        /// <summary>
        /// Bootstraps the shadow at most once per normalized symbol and session. The cached
        /// coverage is reused while WasAttemptedFor matches; a new session id for the same symbol
        /// builds a fresh bootstrap and replaces the map entry. A command without a session falls
        /// back to the simulator's current session for the symbol.
        /// </summary>
        private CanonicalBootstrapCoverage EnsureCanonicalBootstrap(
            MarketTradeApplyCommand command,
            int feedGeneration)
        {
            string symbol = NormalizeSymbolQuery(command.Symbol);
            int sessionId = command.ChartSessionId > 0
                ? command.ChartSessionId
                : simulator.GetChartSessionId(symbol);
            CanonicalBootstrapCoverage existing;
            if (canonicalBootstrapCoverageBySymbol.TryGetValue(symbol, out existing) &&
                existing.WasAttemptedFor(symbol, sessionId))
            {
                return existing;
            }

            Stopwatch sw = Stopwatch.StartNew();
            // The bootstrap tail is requested with a size of 512 commands.
            MarketTradeApplyCommand[] bootstrapCommands = simulator.BuildCanonicalBootstrapTailForSymbol(
                symbol,
                512);
            CanonicalBootstrapResult bootstrap = canonicalContractShadow.Bootstrap(
                bootstrapCommands,
                feedGeneration,
                GetCanonicalContractReceiveTimeMs());
            CanonicalBootstrapCoverage coverage = CanonicalBootstrapCoverage.FromBootstrap(
                symbol,
                sessionId,
                feedGeneration,
                bootstrap);
            // Stored before logging, so the next trade for the same symbol and session returns
            // early above.
            canonicalBootstrapCoverageBySymbol[symbol] = coverage;
            sw.Stop();
            ChartTelemetry.LogCanonicalBootstrap(
                symbol,
                sessionId,
                feedGeneration,
                bootstrap,
                sw.Elapsed.TotalMilliseconds);
            return coverage;
        }

        /// <summary>
        /// Caches the wall clock once per Unity frame. For example, three calls during frame 10 all
        /// return the value read on the first call, and the first call in frame 11 reads the clock
        /// again.
        /// </summary>
        private long GetCanonicalContractReceiveTimeMs()
        {
            int frame = Time.frameCount;
            if (canonicalContractReceiveFrame != frame)
            {
                canonicalContractReceiveFrame = frame;
                canonicalContractReceiveTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }

            return canonicalContractReceiveTimeMs;
        }

        /// <summary>
        /// Builds a chart scope for the symbol, session and generation, and takes two canonical
        /// tail snapshots. It converts the session tail into projection values and publishes them
        /// against the simulator's visual timebase. When the published projection is valid and
        /// non-empty, it compares trade identity and visual position against the simulator's
        /// matching render snapshot. Every outcome, including the reasons why a step was skipped,
        /// goes into one telemetry call.
        /// </summary>
        private void LogCanonicalShadowComparison(string requestedSymbol, int requestedSessionId, int requestedGeneration)
        {
            string symbol = NormalizeSymbolQuery(requestedSymbol);
            // Session id falls back to the simulator's current session for the symbol, or 0 when
            // there is no simulator.
            int requestedChartSessionId = requestedSessionId > 0
                ? requestedSessionId
                : simulator != null ? simulator.GetChartSessionId(symbol) : 0;
            CanonicalMarketStoreStats canonical = canonicalMarketStore.Stats;
            CanonicalMarketStoreShadowStats adapter = canonicalContractShadow != null
                ? canonicalContractShadow.Stats
                : default;
            Stopwatch canonicalCoverageStopwatch = Stopwatch.StartNew();
            // An invalid scope leaves both snapshots empty and makes the reason "invalid_scope:"
            // followed by the scope's own reason.
            bool scopeValid = Lynx.ChartData.Contracts.ChartSessionScope.TryCreate(
                Lynx.Trading.LegacyBybitMarket.Instrument(symbol),
                requestedChartSessionId,
                requestedGeneration,
                out var chartScope,
                out var scopeReason);
            // canonicalValues is limited by the full scope, including the generation.
            // preCutoffCanonicalValues is selected by instrument and session only, and it is the
            // one that feeds the projection.
            var canonicalValues = scopeValid
                ? canonicalMarketStore.GetTailValueSnapshot(chartScope, CanonicalShadowProjectionMaxTrades)
                : Array.Empty<Lynx.ChartData.Canonical.CanonicalTradeValue>();
            var preCutoffCanonicalValues = scopeValid
                ? canonicalMarketStore.GetSessionTailValueSnapshot(
                    Lynx.Trading.LegacyBybitMarket.Instrument(symbol),
                    requestedChartSessionId,
                    CanonicalShadowProjectionMaxTrades)
                : Array.Empty<Lynx.ChartData.Canonical.CanonicalTradeValue>();
            IReadOnlyList<CanonicalTradeValue> projectionValues = ConvertCanonicalProjectionValues(
                preCutoffCanonicalValues);
            bool identityCompared = false;
            bool projectionPublished = false;
            // Default reason used when no projection is published: values exist but there was no
            // timebase, or the session tail was empty. A publish attempt overwrites it.
            string projectionPublicationReason = !scopeValid
                ? "invalid_scope:" + scopeReason
                : preCutoffCanonicalValues.Count > 0 ? "missing_timebase" : "empty_session_canonical_tail";
            // All comparison figures start at zero so the telemetry line is complete even when no
            // comparison runs.
            long projectionRevision = 0L;
            int projectionCount = 0;
            int comparisonLegacyCount = 0;
            int comparisonMatched = 0;
            int comparisonMissingInLegacy = 0;
            int comparisonExtraInLegacy = 0;
            int comparisonPayloadConflicts = 0;
            int comparisonVisualCompared = 0;
            int comparisonVisualDrifted = 0;
            float comparisonMaxVisualDrift = 0f;
            string identityReason = projectionPublicationReason;
            // Publishing needs a timebase anchor (time and visual index) from the simulator;
            // without one the default reasons above stay.
            if (projectionValues.Count > 0 && simulator != null &&
                simulator.TryGetSymbolVisualTimebase(symbol, out long anchorMs, out float anchorIndex))
            {
                // Clamped so a zero or negative speed still gives a scale of at least 1 tick per
                // second.
                float ticksPerSecond = Mathf.Max(1f, simulator.ExternalVisualTicksPerSecond);
                ChartProjectionSnapshot projectionSnapshot = canonicalProjectionStore.Publish(
                    symbol,
                    projectionValues,
                    new MarketVisualTimebase(anchorMs, anchorIndex),
                    ticksPerSecond,
                    requestedChartSessionId);
                projectionPublished = projectionSnapshot.IsValid;
                projectionRevision = projectionSnapshot.Revision;
                projectionCount = projectionSnapshot.Count;
                projectionPublicationReason = projectionSnapshot.IsValid
                    ? "ok"
                    : projectionSnapshot.InvalidReason;
                // Identity and visual comparison run only against a valid, non-empty projection.
                if (projectionSnapshot.IsValid && projectionSnapshot.Count > 0)
                {
                    MarketTickRenderSnapshot legacyRender =
                        simulator.BuildMatchingTickRenderSnapshotForSymbol(symbol, projectionSnapshot);
                    // Counts the simulator's rendered trades inside the projection's own time
                    // window, so both sides are measured over the same span.
                    int renderedLegacyCountForCutoff =
                        simulator.CountRenderTradesInTimeRange(
                            symbol,
                            projectionSnapshot.MinTimeMs,
                            projectionSnapshot.MaxTimeMs);
                    CanonicalIdentityComparison identityComparison =
                        CanonicalLegacyParityComparer.CompareIdentity(
                            symbol,
                            projectionSnapshot,
                            legacyRender,
                            renderedLegacyCountForCutoff);
                    // The drift tolerance is 1.5 times the same-timestamp spread spacing at this
                    // speed.
                    CanonicalProjectionParity projectionParity =
                        CanonicalLegacyParityComparer.CompareProjection(
                            symbol,
                            projectionSnapshot,
                            legacyRender,
                            MarketTimestampVisualSpread.Spacing(ticksPerSecond) * 1.5f);
                    identityCompared = true;
                    comparisonLegacyCount = identityComparison.LegacyCount;
                    comparisonMatched = identityComparison.Matched;
                    comparisonMissingInLegacy = identityComparison.MissingInLegacy;
                    comparisonExtraInLegacy = identityComparison.ExtraInLegacy;
                    comparisonPayloadConflicts = identityComparison.PayloadConflicts;
                    comparisonVisualCompared = projectionParity.VisualCompared;
                    comparisonVisualDrifted = projectionParity.VisualDrifted;
                    comparisonMaxVisualDrift = projectionParity.MaxVisualDrift;
                    // identityReason ends as "ok" only when the identity comparison reports
                    // equivalence.
                    identityReason = identityComparison.IsEquivalent
                        ? "ok"
                        : "identity_mismatch";
                }
            }

            // The timing covers scope creation, snapshots, projection and comparison, but not the
            // telemetry call itself.
            canonicalCoverageStopwatch.Stop();
            // The two disagreement counters are not reset here, so each log shows running totals.
            ChartTelemetry.LogCanonicalShadowStats(
                symbol,
                canonicalMarketStore.GetCount(symbol),
                canonical.AcceptedNew,
                canonical.MergedDuplicate,
                canonical.MergedByStableIdentity,
                canonical.MergedByMarketFingerprint,
                canonical.RejectedInvalid + canonical.RejectedConflict,
                canonical.Evicted,
                adapter.Adapted,
                adapter.Rejected,
                adapter.LastRejectReason,
                adapter.Conflicts,
                requestedChartSessionId,
                requestedGeneration,
                scopeValid,
                canonicalValues.Count,
                preCutoffCanonicalValues.Count,
                legacyRejectedCanonicalNew,
                legacyAcceptedCanonicalDuplicate,
                identityCompared,
                identityReason,
                comparisonPayloadConflicts,
                projectionPublished,
                projectionPublicationReason,
                projectionRevision,
                projectionCount,
                comparisonLegacyCount,
                comparisonMatched,
                comparisonMissingInLegacy,
                comparisonExtraInLegacy,
                comparisonVisualCompared,
                comparisonVisualDrifted,
                comparisonMaxVisualDrift,
                canonicalCoverageStopwatch.Elapsed.TotalMilliseconds);
        }

        /// <summary>
        /// Maps contract envelopes into the CanonicalTradeValue type used by the projection store.
        /// The unqualified name resolves to the type in this file's namespace, which takes
        /// precedence over the imported one. Price and size are cast to float. Any side other than
        /// Buy becomes isBuy false, the origin is stored as its enum name, the ingest sequence is
        /// kept, and provenance is always Unknown. Null or empty input returns a shared empty
        /// array.
        /// </summary>
        private static IReadOnlyList<CanonicalTradeValue> ConvertCanonicalProjectionValues(
            IReadOnlyList<Lynx.ChartData.Canonical.CanonicalTradeValue> values)
        {
            if (values == null || values.Count == 0)
            {
                return Array.Empty<CanonicalTradeValue>();
            }

            var projected = new CanonicalTradeValue[values.Count];
            for (int i = 0; i < values.Count; i++)
            {
                Lynx.ChartData.Contracts.MarketTradeEnvelope trade = values[i].Trade;
                projected[i] = new CanonicalTradeValue(
                    new MarketTradeEvent(
                        trade.Symbol,
                        trade.EventTimeMs,
                        (float)trade.Price,
                        (float)trade.Size,
                        trade.Side == Lynx.ChartData.Contracts.TradeSide.Buy,
                        trade.ExchangeTradeId,
                        trade.Origin.ToString()),
                    trade.IngestSequence,
                    CanonicalTradeProvenance.Unknown);
            }

            return projected;
        }

        /// <summary>
        /// Runs only when one of the two cache backends is enabled with a URL, the simulator
        /// exists, a visual anchor is set, and more than one symbol is loaded. It walks the symbols
        /// and skips the active one. Each symbol is requested at most once per second, and at most
        /// one request is in flight at any time.
        /// </summary>
        private void PumpInactiveChartHotSync()
        {
            // The URL checked is the one belonging to whichever backend is enabled; the Go cache
            // backend wins when both are enabled.
            if ((!useGoCacheV2Backend && !useExternalMarketCacheService) ||
                simulator == null ||
                visualAnchorMs <= 0 ||
                string.IsNullOrWhiteSpace(useGoCacheV2Backend ? goCacheV2Url : marketCacheServiceUrl))
            {
                return;
            }

            string activeSymbol = NormalizeSymbolQuery(simulator.CurrentSymbol);
            int count = simulator.SymbolCount;
            // With a single symbol, that symbol is the active one, so there is nothing inactive to
            // sync.
            if (count <= 1)
            {
                return;
            }

            float now = Time.unscaledTime;
            const int maxInactiveSnapshotRequestsPerPump = InactiveChartHotSyncMaxInFlight;

            // The loop condition reads the counter without the lock only as a quick exit; the
            // locked check below decides.
            for (int i = 0; i < count && inactiveHotSyncActiveRequests < maxInactiveSnapshotRequestsPerPump; i++)
            {
                string symbol = NormalizeSymbolQuery(simulator.GetSymbol(i));
                if (string.IsNullOrEmpty(symbol) || symbol == activeSymbol)
                {
                    continue;
                }

                float nextTime;
                if (inactiveHotSyncNextTime.TryGetValue(symbol, out nextTime) && now < nextTime)
                {
                    continue;
                }

                // The in-flight set and counter are also changed in the request's finally block,
                // so both the check and the reservation happen under the same lock.
                lock (inactiveHotSyncLock)
                {
                    if (inactiveHotSyncInFlight.Contains(symbol) ||
                        inactiveHotSyncActiveRequests >= maxInactiveSnapshotRequestsPerPump)
                    {
                        continue;
                    }
                    inactiveHotSyncInFlight.Add(symbol);
                    inactiveHotSyncActiveRequests++;
                }

                // Set when the request starts, not when it finishes. For example, a start at
                // now=10.0 blocks that symbol until 11.0 even if the request fails at once.
                inactiveHotSyncNextTime[symbol] = now + InactiveChartHotSyncIntervalSeconds;
                // Not awaited: the request reports through the inactive queue, telemetry and its
                // finally block.
                FetchInactiveChartHotSyncAsync(symbol);
            }
        }

        /// <summary>
        /// Captures the session id and backend choice at the start, so a backend switch mid-request
        /// cannot mix URL and parser formats. A 1200 ms timeout covers the request, the body read
        /// and the queueing. Timeouts and other errors are only logged. The finally block always
        /// frees the in-flight slot, then logs how many trades were queued, if any.
        /// </summary>
        private async Task FetchInactiveChartHotSyncAsync(string symbol)
        {
            int queued = 0;
            int chartSessionId = simulator != null ? simulator.GetChartSessionId(symbol) : 0;
            bool goBackend = useGoCacheV2Backend;
            try
            {
                // Whitespace and trailing slashes are removed so the base URL joins the path with
                // exactly one slash.
                string baseUrl = (goBackend ? goCacheV2Url : marketCacheServiceUrl).Trim().TrimEnd('/');
                string path = goBackend ? "/api/hot-snapshot?symbol=" : "/api/open-fast?symbol=";
                string uri = baseUrl +
                             path + Uri.EscapeDataString(symbol) +
                             "&seconds=" + InactiveChartHotSyncSeconds.ToString(CultureInfo.InvariantCulture) +
                             "&maxTrades=" + InactiveChartHotSyncMaxTrades.ToString(CultureInfo.InvariantCulture) +
                             "&tradesOnly=1";
                using (var timeout = new System.Threading.CancellationTokenSource(1200))
                using (var response = await CacheBackgroundHttp.GetAsync(uri, timeout.Token))
                {
                    string content = await ReadSnapshotContentAsStringAsync(response);
                    // The same timeout token is passed in, so queueing stops once the 1200 ms have
                    // passed.
                    queued = QueueSnapshotTradesForInactiveHotSync(symbol, content, timeout.Token, chartSessionId, goBackend);
                }
            }
            catch (OperationCanceledException)
            {
                ChartTelemetry.Log("inactive_hot_sync_timeout", symbol, "");
            }
            catch (Exception ex)
            {
                ChartTelemetry.Log("inactive_hot_sync_failed", symbol, "error=" + ex.GetType().Name);
            }
            finally
            {
                lock (inactiveHotSyncLock)
                {
                    inactiveHotSyncInFlight.Remove(symbol);
                    // Clamped so the counter cannot go below zero.
                    inactiveHotSyncActiveRequests = Mathf.Max(0, inactiveHotSyncActiveRequests - 1);
                }
                if (queued > 0)
                {
                    ChartTelemetry.Log("inactive_hot_sync_enqueued", symbol, "trades=" + queued.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Parses every snapshot trade and enqueues only the last 1200. For example, 1500 parsed
        /// trades enqueue indices 300 to 1499. On cancellation it returns the number already
        /// queued, and those trades stay on the queue.
        /// </summary>
        private int QueueSnapshotTradesForInactiveHotSync(string symbol, string json, System.Threading.CancellationToken token,
            int chartSessionId, bool goBackend)
        {
            var parsedTrades = new List<BybitPublicTradeParser.Trade>(GoCacheV2LiquidationMaxEventsPerPoll);
            BybitPublicTradeParser.ParseSnapshotTrades(json, parsedTrades, goBackend);
            int queued = 0;
            for (int i = Math.Max(0, parsedTrades.Count - InactiveChartHotSyncMaxTrades); i < parsedTrades.Count; i++)
            {
                if (token.IsCancellationRequested)
                {
                    return queued;
                }

                BybitPublicTradeParser.Trade trade = parsedTrades[i];
                // Each trade carries the session id captured when the request started, not the
                // session current when it is dequeued.
                inactiveHotTrades.Enqueue(new MarketInboundTrade(symbol, trade.Price, trade.Size, trade.IsBuy, 
                    trade.TimeMs, chartSessionId: chartSessionId, tradeId: trade.TradeId));
                queued++;
            }
            return queued;
        }

        /// <summary>
        /// Requests a history rebuild for the progressive-history symbol when one is pending. A
        /// session that is no longer active cancels the pending rebuild and resets the applied
        /// count. ProgressiveHistoryRebuildPolicy decides whether to rebuild now. A successful
        /// request clears the pending flag and schedules the next allowed rebuild 40 ms later. The
        /// default frameStart of -1 skips the frame-budget check.
        /// </summary>
        private void TryRebuildProgressiveHistory(float frameStart = -1f, int processedInFrame = 0)
        {
            if (progressiveHistoryRebuildPending == false || simulator == null || string.IsNullOrEmpty(progressiveHistorySymbol))
            {
                return;
            }

            bool active = IsActiveFeedSession(progressiveHistorySymbol, progressiveHistoryGeneration);
            if (!active)
            {
                progressiveHistoryRebuildPending = false;
                progressiveHistoryAppliedSinceRebuild = 0;
                return;
            }

            int pendingHistoryTrades = progressiveHistoryTrades.Count;
            bool frameBudgetAvailable = frameStart < 0f || !IsTradeApplyFrameBudgetExhausted(frameStart, processedInFrame, -1f, 0);
            if (!ProgressiveHistoryRebuildPolicy.ShouldRebuild(
                    progressiveHistoryRebuildPending,
                    pendingHistoryTrades,
                    active,
                    frameBudgetAvailable))
            {
                // The 40 ms retry delay is set only when nothing is queued and the budget is
                // spent; other refusals leave the schedule unchanged.
                if (pendingHistoryTrades <= 0 && !frameBudgetAvailable)
                {
                    progressiveHistoryNextRebuildTime = Time.unscaledTime + ProgressiveHistoryRebuildMinIntervalSeconds;
                }
                return;
            }

            float rebuildStarted = UnityEngine.Time.realtimeSinceStartup;
            // If the simulator refuses the request, the pending flag stays set and a later call
            // tries again.
            if (!simulator.RequestHistoryRebuild(progressiveHistorySymbol))
            {
                return;
            }
            ChartTelemetry.Log("history_pull_rebuild_request", progressiveHistorySymbol,
                "rebuildMs=" + ChartTelemetry.Ms(rebuildStarted) +
                " appliedSinceRebuild=" + progressiveHistoryAppliedSinceRebuild.ToString(CultureInfo.InvariantCulture) +
                " pending=0");
            progressiveHistoryRebuildPending = false;
            progressiveHistoryAppliedSinceRebuild = 0;
            progressiveHistoryNextRebuildTime = Time.unscaledTime + ProgressiveHistoryRebuildMinIntervalSeconds;
        }

        /// <summary>
        /// Dequeues at most budget spot trades and stops early when the frame budget runs out.
        /// Trades for any symbol other than the subscribed spot symbol are discarded. The rest
        /// become markers at their time-mapped visual index.
        /// </summary>
        private void ApplySpotTrades(int budget, float frameStart, ref int processedInFrame)
        {
            if (!EnableSpotTradeMarkers || simulator == null || !simulator.UseExternalFeed || visualAnchorMs <= 0)
            {
                return;
            }

            if (spotTrades.Count <= 0 || budget <= 0)
            {
                return;
            }

            int applied = 0;
            for (int i = 0; i < budget && !IsTradeApplyFrameBudgetExhausted(frameStart, processedInFrame); i++)
            {
                if (!spotTrades.TryDequeue(out MarketInboundTrade trade))
                {
                    break;
                }

                // Counted before the symbol check, so discarded trades still use up the frame
                // budget.
                processedInFrame++;
                if (!IsCurrentTradeSymbol(trade.Symbol, subscribedSpotSymbol))
                {
                    continue;
                }

                float visualIndex = VisualIndexFromTime(trade.Symbol, trade.TimeMs);
                simulator.AddExternalTradeMarkerForSymbol(trade.Symbol, trade.Price, trade.Size, trade.IsBuy, visualIndex, true);
                applied++;
            }

        }

        /// <summary>
        /// Keeps one spot websocket matching SpotTradeSymbol, which defaults to the simulator's
        /// current symbol. It reconnects when the socket is missing or not open, the symbol
        /// changed, or a restart was requested. It does nothing while a connect is already running.
        /// </summary>
        private void EnsureSpotTradeStream()
        {
            if (!EnableSpotTradeMarkers)
            {
                return;
            }

            if (string.IsNullOrEmpty(SpotTradeSymbol) && simulator != null)
            {
                ConfigureSpotTradeMarkers(true, simulator.CurrentSymbol);
            }

            if (spotSocket != null &&
                spotSocket.State == WebSocketState.Open &&
                subscribedSpotSymbol == SpotTradeSymbol &&
                !spotRestartRequested)
            {
                return;
            }

            if (spotConnecting)
            {
                return;
            }

            // Cleared before connecting, so a restart requested during the connect triggers
            // another reconnect on a later call.
            spotRestartRequested = false;
            ConnectSpotAsync();
        }

        /// <summary>
        /// Marks a connect as running, drops the old socket, and creates a new token source and
        /// socket. The subscribed symbol is recorded before connecting, so EnsureSpotTradeStream
        /// compares against the target. After the subscribe is sent, the receive and ping loops
        /// start without being awaited and share the token. Cancellation exceptions are not caught,
        /// but the finally block still clears spotConnecting. Other errors set an error status and
        /// drop the socket, so a later Ensure call can retry.
        /// </summary>
        private async Task ConnectSpotAsync()
        {
            if (spotConnecting || string.IsNullOrEmpty(SpotTradeSymbol))
            {
                return;
            }

            spotConnecting = true;
            DisconnectSpotSocketOnly();
            spotCts = new System.Threading.CancellationTokenSource();
            spotSocket = new ClientWebSocket();
            subscribedSpotSymbol = SpotTradeSymbol;
            SpotStatus = "SPOT CONNECTING " + subscribedSpotSymbol;

            try
            {
                await spotSocket.ConnectAsync(new Uri(SpotEndpoint), spotCts.Token);
                // Subscribes to the public trade topic for the symbol; the symbol is inserted into
                // the JSON text as is.
                string subscribe = "{\"op\":\"subscribe\",\"args\":[\"publicTrade." + subscribedSpotSymbol + "\"]}";
                await SendAsync(spotSocket, subscribe, spotCts.Token);
                SpotStatus = "SPOT LIVE " + subscribedSpotSymbol;
                ReceiveSpotLoopAsync(spotCts.Token);
                PingSpotLoopAsync(spotCts.Token);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                SpotStatus = "SPOT ERROR " + ex.GetType().Name;
                DisconnectSpotSocketOnly();
            }
            finally
            {
                spotConnecting = false;
            }
        }
        /// <summary>
        /// With no trade time or no timebase for the symbol, the trade goes at the symbol's current
        /// cursor. Otherwise LiveTradeVisualProjection chooses between the time-mapped index and
        /// the cursor, depending on whether the trade belongs to the visible subscribed symbol.
        /// </summary>
        private float GetLiveTradeVisualIndex(MarketInboundTrade trade)
        {
            if (trade.TimeMs <= 0 || !TryGetSymbolTimebase(trade.Symbol, out MarketVisualTimebase timebase))
            {
                return simulator != null ? simulator.GetExternalVisualCursorForSymbol(trade.Symbol) : visualCursor;
            }

            // Unclamped, and it takes a same-timestamp slot for this trade id from the symbol's
            // spread allocator.
            float timeMappedVisualIndex = GetTradeVisualIndex(trade, false);
            bool isVisibleSelectedSymbol = NormalizeSymbolQuery(trade.Symbol) == NormalizeSymbolQuery(subscribedSymbol);
            float currentCursor = simulator != null ? simulator.GetExternalVisualCursorForSymbol(trade.Symbol) : visualCursor;
            return LiveTradeVisualProjection.Select(
                isVisibleSelectedSymbol,
                timeMappedVisualIndex,
                currentCursor,
                CanonicalVisualSpeed);
        }

        private float GetTradeVisualIndex(MarketInboundTrade trade, bool clampToLiveCursor)
        {
            return GetTradeVisualIndex(trade.Symbol, trade.TimeMs, clampToLiveCursor, trade.TradeId);
        }

        /// <summary>
        /// Without a trade time or timebase, the clamped path returns the global visualCursor and
        /// the unclamped path returns the plain time mapping. Otherwise each normalized symbol gets
        /// its own lazily created allocator. It numbers trades that share a timestamp, and
        /// MarketTimestampVisualSpread offsets them by that number at the current speed.
        /// </summary>
        private float GetTradeVisualIndex(string tradeSymbol, long tradeTimeMs, bool clampToLiveCursor, string tradeId = "")
        {
            if (tradeTimeMs <= 0 || !TryGetSymbolTimebase(tradeSymbol, out MarketVisualTimebase timebase))
            {
                return clampToLiveCursor ? visualCursor : VisualIndexFromTime(tradeSymbol, tradeTimeMs);
            }

            string normalizedSymbol = NormalizeSymbolQuery(tradeSymbol);
            if (!sameTimestampTradeStates.TryGetValue(normalizedSymbol, out MarketTimestampVisualSpreadAllocator timestampState))
            {
                timestampState = new MarketTimestampVisualSpreadAllocator();
                sameTimestampTradeStates[normalizedSymbol] = timestampState;
            }
            // The spread uses CanonicalVisualSpeed as is; only the live-cursor path below clamps
            // it to at least 1.
            float ticksPerSecond = CanonicalVisualSpeed;
            int sameTimestampSequence = timestampState.GetIndex(tradeTimeMs, tradeId);
            float timeMappedVisualIndex = MarketTimestampVisualSpread.Apply(
                VisualIndexFromTime(tradeSymbol, tradeTimeMs),
                sameTimestampSequence,
                ticksPerSecond);

            if (!clampToLiveCursor)
            {
                return timeMappedVisualIndex;
            }

            float currentCursor = simulator != null ? simulator.GetExternalVisualCursorForSymbol(tradeSymbol) : visualCursor;
            return ComputeLiveTradeVisualIndex(timeMappedVisualIndex, currentCursor, Mathf.Max(1f, ticksPerSecond));
        }

        /// <summary>
        /// Static entry point that always treats the trade as belonging to the visible selected
        /// symbol.
        /// </summary>
        internal static float ComputeLiveTradeVisualIndex(float timeMappedVisualIndex, float currentCursor, float canvasTicksPerSecond)
        {
            return LiveTradeVisualProjection.Select(
                true,
                timeMappedVisualIndex,
                currentCursor,
                canvasTicksPerSecond);
        }

        /// <summary>
        /// Advances the cursor by speed times elapsed time. For example, cursor 100, deltaTime 0.5
        /// and 20 ticks/s give 110. A speed of 0 is raised to 1, giving 100.5. A negative deltaTime
        /// counts as 0, giving 100.
        /// </summary>
        internal static float ComputeLiveCursorTarget(float currentCursor, float deltaTime, float canvasTicksPerSecond)
        {
            float safeCanvasTicksPerSecond = Mathf.Max(1f, canvasTicksPerSecond);
            return currentCursor + safeCanvasTicksPerSecond * Mathf.Max(0f, deltaTime);
        }

        /// <summary>
        /// Divides by the real elapsed time, not by exactly one second. For example, 330 trades
        /// over 1.1 s report 300 per second. Counts and timer then restart from zero.
        /// </summary>
        private void UpdateTradeStats()
        {
            statsSecondTimer += Time.unscaledDeltaTime;
            if (statsSecondTimer < 1f)
            {
                return;
            }

            TradesReceivedPerSecond = Mathf.RoundToInt(receivedTradesThisSecond / statsSecondTimer);
            TradesRenderedPerSecond = Mathf.RoundToInt(renderedTradesThisSecond / statsSecondTimer);
            receivedTradesThisSecond = 0;
            renderedTradesThisSecond = 0;
            statsSecondTimer = 0f;
        }

		/// <summary>
		/// Takes the symbol from the message topic, falling back to the subscribed symbol, and
		/// drops the whole message if that session is no longer active. Every brace pair with no
		/// braces inside is treated as one event. It needs float "p" and "v" fields; "T" is
		/// optional and "S" equal to "Buy" marks the buy side. Events are queued with their
		/// generation so ApplyLiquidations can check the session again.
		/// </summary>
		private void ParseLiquidations(string json, int generation)
		{
            string topicSymbol = ExtractTopicSymbol(json);
            string eventSymbol = string.IsNullOrEmpty(topicSymbol) ? subscribedSymbol : topicSymbol;
            if (!IsActiveFeedSession(eventSymbol, generation))
            {
                return;
            }

			// The pattern matches only innermost brace pairs, so an object that contains nested
			// braces is never matched as a whole.
			var matches = Regex.Matches(json, "\\{[^{}]*\\}");
			foreach (Match match in matches)
			{
				string obj = match.Value;
				float price;
				float size;
				if (!TryParseFloat(ExtractStringValue(obj, "p"), out price) ||
                    !TryParseFloat(ExtractStringValue(obj, "v"), out size))
                {
                    continue;
                }

				long timeMs = 0;
				// A missing or unparsable time leaves 0, which ApplyLiquidations places at the
				// visual cursor.
				long.TryParse(ExtractNumberValue(obj, "T"), NumberStyles.Integer, CultureInfo.InvariantCulture, out timeMs);
				bool isBuy = ExtractStringValue(obj, "S") == "Buy";
				liquidations.Enqueue(new LiveLiquidation(eventSymbol, price, size, isBuy, timeMs, generation));
			}
		}

		/// <summary>
		/// Applies at most 128 queued liquidations per call and stops once about 1.5 ms have
		/// passed, leaving the rest queued in order. Each one is checked against the active session
		/// again, and a stale one is dropped but still counted as examined. A liquidation with a
		/// time goes at its time-mapped index when a history start is set, otherwise at the current
		/// visual cursor.
		/// </summary>
		private void ApplyLiquidations()
		{
            long pumpStarted = Stopwatch.GetTimestamp();
            int examined = 0;
            int applied = 0;
			while (examined < 128 && liquidations.TryDequeue(out LiveLiquidation liquidation))
			{
                examined++;
                if (IsActiveFeedSession(liquidation.Symbol, liquidation.Generation))
                {
                    float visualIndex = liquidation.TimeMs > 0 && historyStartMs > 0
                        ? VisualIndexFromTime(liquidation.Symbol, liquidation.TimeMs)
                        : visualCursor;
                    simulator.AddExternalLiquidationForSymbol(liquidation.Symbol, liquidation.Price, liquidation.Size, liquidation.IsLongLiquidated, visualIndex);
                    applied++;
                }
                // Stopwatch ticks are converted to milliseconds: ticks × 1000 / Frequency.
                double elapsed = (Stopwatch.GetTimestamp() - pumpStarted) * 1000.0 / Stopwatch.Frequency;
                if (elapsed >= 1.5)
                {
                    // Fairness: never monopolize one expensive liquidation response while
                    // historical and live trades still wait. Preserve ordering in the
                    // concurrent queue and continue on the next Unity frame.
                    break;
                }
			}
            double totalElapsed = (Stopwatch.GetTimestamp() - pumpStarted) * 1000.0 / Stopwatch.Frequency;
            // Logs, throttled to once per second, only when this call used the whole 1.5 ms time
            // budget.
            if (examined > 0 && totalElapsed >= 1.5)
            {
                ChartTelemetry.LogThrottled(
                    "liquidations_apply_budget",
                    "apply",
                    "examined=" + examined.ToString(CultureInfo.InvariantCulture) +
                    " applied=" + applied.ToString(CultureInfo.InvariantCulture) +
                    " pending=" + liquidations.Count.ToString(CultureInfo.InvariantCulture) +
                    " ms=" + totalElapsed.ToString("F2", CultureInfo.InvariantCulture),
                    1f);
            }
		}

        /// <summary>
        /// Adds a mid-price tick from the best bid and ask when the mid has changed. It requires a
        /// live trade price no older than MaxQuoteTickTradeAgeSeconds and a mid within
        /// MaxQuoteTickTradeDivergencePercent of that price. The tick is placed at the later of the
        /// cursor and the last live trade's index, and at least 0.04 visual units after the
        /// previous quote tick.
        /// </summary>
        private void AddQuoteTickFromTopOfBook()
        {
            if (!enableQuoteTickCapture)
            {
                return;
            }

            if (simulator == null || bidLevels.Count == 0 || askLevels.Count == 0)
            {
                return;
            }

            float bid = bidLevels[0].Price;
            float ask = askLevels[0].Price;
            if (bid <= 0f || ask <= 0f)
            {
                return;
            }

            float mid = (bid + ask) * 0.5f;
            if (mid <= 0f || Mathf.Approximately(mid, lastQuoteMidPrice))
            {
                return;
            }

            // Falls back to the simulator's last price, but the age check still uses the last live
            // trade's time.
            float referenceTradePrice = lastLiveTradePrice > 0f ? lastLiveTradePrice : simulator.LastPrice;
            if (referenceTradePrice <= 0f || (Time.unscaledTime - lastLiveTradeRealtime) > MaxQuoteTickTradeAgeSeconds)
            {
                ChartTelemetry.Log("quote_tick_skip_no_fresh_trade", subscribedSymbol, "mid=" + mid.ToString("0.########", CultureInfo.InvariantCulture));
                return;
            }

            // For example, bid 99.9 and ask 100.1 give mid 100. Against a trade price of 99 the
            // divergence is 1/99 × 100 ≈ 1.01%.
            float divergencePercent = Mathf.Abs(mid - referenceTradePrice) / referenceTradePrice * 100f;
            if (divergencePercent > MaxQuoteTickTradeDivergencePercent)
            {
                ChartTelemetry.Log("quote_tick_skip_divergence", subscribedSymbol,
                    "mid=" + mid.ToString("0.########", CultureInfo.InvariantCulture) +
                    " trade=" + referenceTradePrice.ToString("0.########", CultureInfo.InvariantCulture) +
                    " deltaPct=" + divergencePercent.ToString("0.###", CultureInfo.InvariantCulture));
                return;
            }

            // Uses the feed's own cursor once a visual anchor exists, otherwise the simulator's
            // external cursor.
            float referenceVisualIndex = visualAnchorMs > 0 ? visualCursor : simulator.ExternalVisualCursor;
            if (lastLiveTradeVisualIndex > 0f)
            {
                referenceVisualIndex = Mathf.Max(referenceVisualIndex, lastLiveTradeVisualIndex);
            }

            // For example, a previous quote at 10.00 and a reference of 10.03 is skipped; 10.04 is
            // accepted.
            if (referenceVisualIndex - lastQuoteVisualIndex < MinQuoteTickVisualSpacing)
            {
                return;
            }

            // The last mid and index change only when a tick is actually added, so skipped mids
            // are compared again next time.
            lastQuoteMidPrice = mid;
            lastQuoteVisualIndex = referenceVisualIndex;
            simulator.AddExternalQuoteTickForSymbol(subscribedSymbol, mid, referenceVisualIndex);
        }

        /// <summary>
        /// Re-anchors the symbol's timebase at the current wall-clock time, with a history window
        /// starting 6 hours earlier. If the simulator already holds cached data, that history and
        /// its cursor are kept. Otherwise the history and seen-trade keys are cleared and a new
        /// timebase is forced. It then seeds and repairs priority signals and logs the first paint.
        /// </summary>
        private void PreparePriorityChartSurface(string symbol, int generation, bool seedHistory)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            bool retainedReadyHistory = simulator.HasCachedExternalData(symbol);
            // Six hours in milliseconds is 21,600,000.
            historyStartMs = now - TimeSpan.FromHours(TickCacheHours).Ticks / TimeSpan.TicksPerMillisecond;
            visualAnchorMs = now;
            visualAnchorCursor = retainedReadyHistory
                ? simulator.GetExternalVisualCursorForSymbol(symbol)
                : 0f;
            if (retainedReadyHistory)
            {
                ChartTelemetry.Log(
                    "feed_priority_chart_retained",
                    symbol,
                    "generation=" + generation.ToString(CultureInfo.InvariantCulture));
            }
            if (!retainedReadyHistory)
            {
                simulator.ClearExternalHistoryForSymbol(symbol);
                ResetSeenTradeKeysForSymbol(symbol);
            }
            // Forced only when history was cleared; this must run before VisualIndexFromTime below
            // so the new anchor is used.
            SetSymbolTimebase(symbol, visualAnchorMs, visualAnchorCursor, overwrite: !retainedReadyHistory);
            visualCursor = retainedReadyHistory
                ? simulator.GetExternalVisualCursorForSymbol(symbol)
                : VisualIndexFromTime(symbol, now);
            bool setupHydrationDue = DetectSetupHydrationPolicy.ShouldHydrate(
                seedHistory,
                TryGetPrioritySignalSeed(symbol, out _));
            // Signals are seeded only when DetectSetupHydrationPolicy agrees, with a start time of
            // Time.time minus 10 seconds on the scaled clock; otherwise the sample count stays 0.
            int seededSignals = setupHydrationDue
                ? ApplyPrioritySignalSeed(symbol, generation, Time.time - 10f, System.Threading.CancellationToken.None)
                : 0;
            RequestPrioritySignalSetupRepair(symbol, generation, setupHydrationDue);
            simulator.SetExternalVisualCursorForSymbol(symbol, visualCursor);
            ChartTelemetry.Log("feed_priority_first_paint", symbol,
                "generation=" + generation.ToString(CultureInfo.InvariantCulture) +
                " seedHistory=" + seedHistory.ToString(CultureInfo.InvariantCulture) +
                " preserved=" + retainedReadyHistory.ToString(CultureInfo.InvariantCulture) +
                " samples=" + seededSignals.ToString(CultureInfo.InvariantCulture));
        }
    }
}
