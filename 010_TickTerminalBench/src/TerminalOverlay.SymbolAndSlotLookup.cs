/*
 * Resolves futures symbols typed into the overlay's search and picks symbols to fill empty chart
 * slots. Each outcome goes to the symbolLookupResults or slotLookupResults queue rather than being
 * applied from the async code. Two in-flight flags, each stamped with Time.unscaledTime, gate the
 * entry points: a new request is ignored while the current one is at most 6 seconds old and forced
 * through after that, and RecoverStuckUiLookups clears a flag left set past 8 seconds. Slot
 * filling tries a prewarmed symbol first, then a cached candidate with a fresh hot snapshot, then
 * a pending open that waits for warmup, and only then the async paths: the cache service's
 * top-active query, exchange tickers, and the universe map. The async tasks clear their flag in
 * finally, so every exit releases the gate, and hover prefetch and a short preview lock steer
 * which symbol the next slot open prefers.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TickTerminalBench.BingX;
using Lynx.Trading;
using Lynx.TradingV2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TickTerminalBench
{
public sealed partial class TerminalOverlay : MonoBehaviour
{
    /// <summary>
    /// Starts at most one search lookup at a time and never awaits it; the answer arrives later
    /// through symbolLookupResults.
    /// </summary>
    private void StartSymbolLookup(string query, bool explicitRequest)
    {
        if (symbolLookupInFlight)
        {
            // A lookup older than 6 seconds is treated as abandoned and its flag is cleared so
            // this request can run. For example, a lookup started at 10.0 with now at 16.5 has age
            // 6.5 and is reset, while at 15.0 (age 5.0) the new request is dropped.
            if (Time.unscaledTime - symbolLookupStartedAt > 6f)
            {
                ChartTelemetry.Log("symbol_lookup_stale_reset", query ?? string.Empty, "age=" + (Time.unscaledTime - symbolLookupStartedAt).ToString("0.###", CultureInfo.InvariantCulture));
                symbolLookupInFlight = false;
            }
            else
            {
                ChartTelemetry.Log("symbol_lookup_ignored_inflight", query ?? string.Empty, "age=" + (Time.unscaledTime - symbolLookupStartedAt).ToString("0.###", CultureInfo.InvariantCulture));
                return;
            }
        }
        if (symbolLookupInFlight) return;
        // A null query counts as empty, and trimming turns "  btc " into "btc".
        var text = (query ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(text) || simulator == null) return;
        // Implicit requests need at least 2 characters, so "b" is skipped unless the request is
        // explicit.
        if (!explicitRequest && text.Length < 2) return;
        // The feed reference is found lazily and kept in the field, so the scene scan only runs
        // while the field is still null.
        if (bybitFeed == null) bybitFeed = FindObjectOfType<BybitPublicFeed>();
        if (bybitFeed == null)
        {
            symbolSearchStatus = "BYBIT FEED NOT FOUND";
            return;
        }
        // The flag and start time are set before the task starts, so a second call in the same
        // frame sees the lookup as in flight, and the 6 and 8 second ages are measured from here.
        symbolLookupInFlight = true;
        symbolLookupStartedAt = Time.unscaledTime;
        symbolSearchStatus = "LOOKUP " + text.ToUpperInvariant();
        ChartTelemetry.Log("symbol_lookup_start_ui", text, "explicit=" + explicitRequest.ToString(CultureInfo.InvariantCulture));
        // The task is discarded, so AddSymbolFromSearchAsync must catch its own exceptions.
        // wasLive is captured now and is true if the feed is connected or connecting, or if the
        // simulator uses an external feed; searchBingX picks the venue handed to the router.
        _ = AddSymbolFromSearchAsync(text, explicitRequest, bybitFeed.IsConnected || bybitFeed.IsConnecting || simulator.UseExternalFeed, searchBingX ? BingXPublicFeed.Venue : LegacyBybitMarket.Venue);
    }

    /// <summary>
    /// Enqueues at most one result: the resolved symbol, a not-found status (explicit requests
    /// only), or an error status. An implicit miss is only logged.
    /// </summary>
    private async Task AddSymbolFromSearchAsync(string requested, bool explicitRequest, bool wasLive, VenueKey venue)
    {
        try
        {
            var lookup = MarketRouter.ResolveAsync(venue, requested);
            // The router call races SymbolResolveTimeoutMs. If the delay wins, a TimeoutException
            // is thrown and reported below as "LOOKUP ERROR TimeoutException", while the lookup
            // task keeps running and its result is dropped.
            if (await Task.WhenAny(lookup, Task.Delay(SymbolResolveTimeoutMs)) != lookup) throw new TimeoutException();
            // The lookup has already completed here, so this await only unwraps its result or
            // rethrows its fault.
            var resolved = await lookup;
            var found = resolved.Symbol;
            if (string.IsNullOrEmpty(found))
            {
                if (explicitRequest)
                {
                    // For BingX with DurableTrades, the router's own LookupStatus is shown;
                    // otherwise a miss on "foo" shows "NOT FOUND FOO".
                    var status = venue.Equals(BingXPublicFeed.Venue) && MarketRouter.BingX.DurableTrades ? MarketRouter.BingX.LookupStatus : "NOT FOUND " + requested.ToUpperInvariant();
                    symbolLookupResults.Enqueue(new SymbolLookupResult(string.Empty, status, false));
                }
                ChartTelemetry.Log("symbol_lookup_not_found", requested, "explicit=" + explicitRequest.ToString(CultureInfo.InvariantCulture));
                return;
            }
            ChartTelemetry.Log("symbol_lookup_resolved", found, "requested=" + requested);
            symbolLookupResults.Enqueue(new SymbolLookupResult(resolved, wasLive));
        }
        catch (Exception ex)
        {
            symbolLookupResults.Enqueue(new SymbolLookupResult(string.Empty, "LOOKUP ERROR " + ex.GetType().Name, false));
        }
        finally
        {
            // Clearing the flag in finally releases the gate on success, miss, timeout and
            // exception alike.
            symbolLookupInFlight = false;
        }
    }

    /// <summary>
    /// Races the feed's resolve against a delay of at least 100 ms (a timeoutMs of 50 waits 100 ms)
    /// and returns an empty string on timeout instead of throwing, so a timeout looks like a miss.
    /// The null-forgiving operator means the caller must ensure bybitFeed is set.
    /// </summary>
    private async Task<string?> ResolveLinearSymbolWithTimeoutAsync(string requested, int timeoutMs)
    {
        var resolveTask = bybitFeed!.ResolveLinearSymbolAsync(requested);
        var timeoutTask = Task.Delay(Mathf.Max(100, timeoutMs));
        if (await Task.WhenAny(resolveTask, timeoutTask) != resolveTask)
        {
            ChartTelemetry.Log("symbol_lookup_timeout", requested, "timeoutMs=" + timeoutMs.ToString(CultureInfo.InvariantCulture));
            return string.Empty;
        }
        // A faulted resolveTask rethrows here, unlike the timeout case.
        return await resolveTask;
    }

    /// <summary>
    /// Chooses between the BingX pick, a synchronous cached open, waiting on an existing pending
    /// open, or the async pick. Only the async branches set slotLookupInFlight.
    /// </summary>
    private void StartSlotSymbolLookup(SlotPickMode mode)
    {
        if (slotLookupInFlight)
        {
            // This uses the same 6 second stale rule as the search lookup but its own flag, so a
            // slot pick and a search can run at the same time.
            if (Time.unscaledTime - slotLookupStartedAt > 6f)
            {
                // emptySlotModeLabels is indexed by the mode's integer value, so it needs an entry
                // for every SlotPickMode used.
                ChartTelemetry.Log("slot_lookup_stale_reset", string.Empty, "mode=" + emptySlotModeLabels[(int)mode] + " age=" + (Time.unscaledTime - slotLookupStartedAt).ToString("0.###", CultureInfo.InvariantCulture));
                slotLookupInFlight = false;
            }
            else
            {
                ChartTelemetry.Log("slot_lookup_ignored_inflight", string.Empty, "mode=" + emptySlotModeLabels[(int)mode] + " age=" + (Time.unscaledTime - slotLookupStartedAt).ToString("0.###", CultureInfo.InvariantCulture));
                return;
            }
        }
        if (simulator == null)
        {
            ChartTelemetry.Log("slot_lookup_no_simulator", string.Empty, "mode=" + emptySlotModeLabels[(int)mode]);
            return;
        }
        // BingX skips the Bybit caches and the pending-open path entirely.
        if (searchBingX)
        {
            slotLookupInFlight = true;
            slotLookupStartedAt = Time.unscaledTime;
            symbolSearchStatus = "BINGX ACTIVE LOOKUP";
            var excludedBingX = new HashSet<InstrumentKey>();
            // Every open tab's instrument is excluded, so the pick never repeats a chart already
            // shown.
            for (var i = 0; i < simulator.SymbolCount; i++) excludedBingX.Add(simulator.GetTabContext(i).Instrument);
            // The symbol held by the preview lock, if any, is passed as the preferred pick.
            _ = PickBingXSlotSymbolAsync(excludedBingX, lockedEmptySlotPreviewSymbol);
            return;
        }
        // The cached path is synchronous and needs no flag; a true result means OpenSlotSymbol
        // opened a chart.
        if (TryOpenCachedSlotCandidate(mode))
        {
            ChartTelemetry.Log("slot_lookup_cached_open", string.Empty, "mode=" + emptySlotModeLabels[(int)mode]);
            return;
        }
        // TryOpenCachedSlotCandidate may have just started a pending open for this mode, and this
        // check then stops a network pick from racing it.
        if (HasPendingSlotOpenForMode(mode))
        {
            ChartTelemetry.Log("slot_lookup_wait_existing_pending", pendingSlotOpenSymbol, "mode=" + emptySlotModeLabels[(int)mode]);
            return;
        }
        slotLookupInFlight = true;
        slotLookupStartedAt = Time.unscaledTime;
        symbolSearchStatus = "SLOT " + emptySlotModeLabels[(int)mode] + " LOOKUP";
        // With no Bybit feed, wasLive is simply false; unlike the search path, the slot pick still
        // proceeds.
        var wasLive = bybitFeed != null && (bybitFeed.IsConnected || bybitFeed.IsConnecting || simulator.UseExternalFeed);
        ChartTelemetry.Log("slot_lookup_start_ui", string.Empty, "mode=" + emptySlotModeLabels[(int)mode] + " wasLive=" + wasLive.ToString(CultureInfo.InvariantCulture));
        _ = PickSlotSymbolAsync(mode, wasLive);
    }

    /// <summary>
    /// Clears either flag once it has been set for more than 8 seconds, beyond the 6 second point
    /// where a new request may already override it, and posts a timeout status. It acts only when
    /// called, so it has to be invoked repeatedly.
    /// </summary>
    private void RecoverStuckUiLookups()
    {
        if (symbolLookupInFlight && Time.unscaledTime - symbolLookupStartedAt > 8f)
        {
            ChartTelemetry.Log("symbol_lookup_watchdog_reset", symbolSearch, "age=" + (Time.unscaledTime - symbolLookupStartedAt).ToString("0.###", CultureInfo.InvariantCulture));
            symbolLookupInFlight = false;
            symbolSearchStatus = "LOOKUP TIMEOUT";
        }
        if (slotLookupInFlight && Time.unscaledTime - slotLookupStartedAt > 8f)
        {
            ChartTelemetry.Log("slot_lookup_watchdog_reset", string.Empty, "age=" + (Time.unscaledTime - slotLookupStartedAt).ToString("0.###", CultureInfo.InvariantCulture));
            slotLookupInFlight = false;
            symbolSearchStatus = "SLOT LOOKUP TIMEOUT";
        }
    }

    /// <summary>
    /// Opens what finished search lookups found, on the frame after they finished; a miss or an
    /// error only shows its status.
    /// </summary>
    private void ApplyPendingSymbolLookup()
    {
        while (symbolLookupResults.TryDequeue(out SymbolLookupResult result))
            ApplyLookupResult(result, "SEARCH ");
    }

    /// <summary>
    /// The same for empty-slot picks, whose status names the slot mode they were picked for.
    /// </summary>
    private void ApplyPendingSlotLookup()
    {
        while (slotLookupResults.TryDequeue(out SymbolLookupResult result))
            ApplyLookupResult(result, result.HasSlotMode ? "SLOT " + emptySlotModeLabels[(int)result.SlotMode] + " " : "SLOT ");
    }

    /// <summary>
    /// Bybit symbols open through OpenSlotSymbol (chart limit, hot snapshot, feed restart). Other
    /// venues open their tab through the market router, within the same chart limit.
    /// </summary>
    private void ApplyLookupResult(SymbolLookupResult result, string statusPrefix)
    {
        if (string.IsNullOrEmpty(result.Symbol) || !result.Instrument.IsValid)
        {
            if (!string.IsNullOrEmpty(result.Status)) symbolSearchStatus = result.Status;
            return;
        }
        if (result.Instrument.Venue.Equals(LegacyBybitMarket.Venue))
        {
            OpenSlotSymbol(result.Symbol, result.RestartFeed, statusPrefix);
            return;
        }
        if (simulator == null || MarketRouter == null) return;
        string key = PaperInstrumentIdentity.Key(result.Instrument);
        if (simulator.SymbolCount >= Mathf.Clamp(maxOpenCharts, 1, 24) && FindSymbolTab(key) < 0)
        {
            symbolSearchStatus = "SLOT LIMIT " + result.Symbol;
            return;
        }
        MarketRouter.Open(result.Instrument);
        ApplyOpenChartAutoFit(false);
        trade?.ResetTrade(true);
        symbolSearchStatus = statusPrefix + result.Symbol;
        EnsureFeedForCurrentSymbol(result.RestartFeed);
    }

    /// <summary>
    /// Picks from the hot BingX universe, refreshing it when no candidate is left and it is missing
    /// or stale. The preferred symbol wins, then the first candidate, then the router's active pick
    /// as a last resort.
    /// </summary>
    private async Task PickBingXSlotSymbolAsync(HashSet<InstrumentKey> excluded, string? preferred)
    {
        try
        {
            var candidates = BingXSlotCandidates(excluded);
            // With no candidates and a missing or stale universe, the code polls every 20 ms while
            // another refresh is pending (cancelled when the component is destroyed), refreshes
            // itself only if the universe is still not fresh, and rebuilds the list.
            if (candidates.Count == 0 && (bingxUniverse == null || !bingxUniverse.IsFresh(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))) {
                while (bingxUniversePending) await Task.Delay(20, destroyCancellationToken);
                if (bingxUniverse == null || !bingxUniverse.IsFresh(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())) await RefreshBingXUniverse();
                candidates = BingXSlotCandidates(excluded);
            }
            var selected = default(InstrumentKey);
            // A candidate whose Symbol equals preferred is taken; otherwise the first candidate is
            // used.
            foreach (var c in candidates) if (c.Symbol == preferred) { selected = c; break; }
            if (!selected.IsValid && candidates.Count > 0) selected = candidates[0];
            // The router fallback runs only when nothing was chosen and the universe is still not
            // fresh, so a fresh universe whose symbols are all excluded yields "NO NEW ACTIVE
            // BINGX SYMBOL".
            if (!selected.IsValid && (bingxUniverse == null || !bingxUniverse.IsFresh(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))) selected = await MarketRouter.BingX.PickActiveAsync(excluded);
            // The source label re-checks freshness at log time, so it reflects the universe after
            // any refresh above.
            ChartTelemetry.Log("bingx_slot_candidate", selected.Symbol ?? string.Empty, "source=" + (bingxUniverse == null || !bingxUniverse.IsFresh(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) ? "active-fallback" : "hot-universe"));
            slotLookupResults.Enqueue(selected.IsValid ? new SymbolLookupResult(selected, true) : new SymbolLookupResult(string.Empty, "NO NEW ACTIVE BINGX SYMBOL", false));
        }
        catch (Exception ex)
        {
            slotLookupResults.Enqueue(new SymbolLookupResult(string.Empty, "BINGX ACTIVE LOOKUP ERROR " + ex.GetType().Name, false));
        }
        finally { slotLookupInFlight = false; }
    }

    /// <summary>
    /// Tries the cache service's top-active symbol (ActiveSymbol mode only), then the best exchange
    /// ticker, then the universe map, and enqueues exactly one result, including on failure.
    /// </summary>
    private async Task PickSlotSymbolAsync(SlotPickMode mode, bool wasLive)
    {
        var startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        try
        {
            ChartTelemetry.Log("slot_lookup_start", string.Empty, "mode=" + emptySlotModeLabels[(int)mode]);
            if (mode == SlotPickMode.Active)
            {
                // An empty answer here (an error, a symbol already open, or low activity) falls
                // through to the ticker request.
                var goCacheTopSymbol = await PickGoCacheV2TopActiveSymbolAsync();
                if (!string.IsNullOrEmpty(goCacheTopSymbol))
                {
                    slotLookupResults.Enqueue(new SymbolLookupResult(goCacheTopSymbol, string.Empty, wasLive, mode));
                    ChartTelemetry.Log("slot_lookup_gocache_top_active", goCacheTopSymbol, "elapsedMs=" + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAt).ToString(CultureInfo.InvariantCulture));
                    return;
                }
            }
            // A timeout or failed request throws into the catch below, which still tries the
            // universe.
            var body = await GetMarketStringWithTimeoutAsync("/v5/market/tickers?category=linear", SlotTickerRequestTimeoutMs);
            var tickers = ParseSlotTickers(body);
            var best = default(SlotTicker);
            var found = false;
            // This is a linear scan that keeps the best qualifying ticker. The first candidate
            // seeds best because the default SlotTicker is not a real ticker. With A, B, C where
            // only B and C qualify, B seeds best and C replaces it only if IsBetterSlotTicker
            // prefers it for this mode.
            for (var i = 0; i < tickers.Count; i++)
            {
                var ticker = tickers[i];
                if (!IsSlotCandidate(ticker)) continue;
                if (!found || IsBetterSlotTicker(ticker, best, mode))
                {
                    best = ticker;
                    found = true;
                }
            }
            // The universe is queried only when no ticker qualified.
            var universeCandidate = found ? string.Empty : await PickUniverseSlotCandidateAsync(mode);
            if (!found && !string.IsNullOrEmpty(universeCandidate))
            {
                slotLookupResults.Enqueue(new SymbolLookupResult(universeCandidate, string.Empty, wasLive, mode));
                ChartTelemetry.Log("slot_lookup_universe_fallback", universeCandidate, "mode=" + emptySlotModeLabels[(int)mode] + " reason=ticker-empty elapsedMs=" + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAt).ToString(CultureInfo.InvariantCulture));
                return;
            }
            // A miss is enqueued with wasLive false and still carries the mode.
            slotLookupResults.Enqueue(found ? new SymbolLookupResult(best.Symbol, string.Empty, wasLive, mode) : new SymbolLookupResult(string.Empty, "SLOT " + emptySlotModeLabels[(int)mode] + " NOT FOUND", false, mode));
            ChartTelemetry.Log("slot_lookup_done", found ? best.Symbol : string.Empty, "mode=" + emptySlotModeLabels[(int)mode] + " elapsedMs=" + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAt).ToString(CultureInfo.InvariantCulture) + " found=" + found.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            // Any failure on the ticker path, timeouts included, still gets the universe fallback
            // before an error is reported.
            var fallback = await PickUniverseSlotCandidateAsync(mode);
            if (!string.IsNullOrEmpty(fallback))
            {
                slotLookupResults.Enqueue(new SymbolLookupResult(fallback, string.Empty, wasLive, mode));
                ChartTelemetry.Log("slot_lookup_universe_fallback", fallback, "mode=" + emptySlotModeLabels[(int)mode] + " reason=" + ex.GetType().Name + " elapsedMs=" + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAt).ToString(CultureInfo.InvariantCulture));
                return;
            }
            slotLookupResults.Enqueue(new SymbolLookupResult(string.Empty, "SLOT LOOKUP ERROR " + ex.GetType().Name, false, mode));
            ChartTelemetry.Log("slot_lookup_error", string.Empty, "mode=" + emptySlotModeLabels[(int)mode] + " elapsedMs=" + (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - startedAt).ToString(CultureInfo.InvariantCulture) + " error=" + ex.GetType().Name);
        }
        finally
        {
            slotLookupInFlight = false;
        }
    }

    /// <summary>
    /// Tries the in-memory universe first. Only on a miss does it fetch /api/universe with a 1500
    /// ms timeout, replace the map, reseed the slot cache and pick again. It returns an empty
    /// string when both attempts find nothing.
    /// </summary>
    private async Task<string> PickUniverseSlotCandidateAsync(SlotPickMode mode)
    {
        var cached = PickUniverseSlotCandidate(mode);
        if (!string.IsNullOrEmpty(cached)) return cached;

        try
        {
            var cacheBaseUrl = cacheServiceUrl.Trim().TrimEnd('/');
            var body = await GetStringWithTimeoutAsync(cacheBaseUrl + "/api/universe", 1500);
            var parsed = ParseUniverseMap(body);
            // An empty parse leaves the current universe untouched, so a bad response cannot wipe
            // it.
            if (parsed.Count > 0)
            {
                // Clearing and copying replaces the map rather than merging it, so symbols the
                // service dropped disappear; the revision rises once per replacement.
                symbolUniverse.Clear();
                foreach (var item in parsed) symbolUniverse[item.Key] = item.Value;
                symbolUniverseRevision++;
                ApplyUniverseReadiness(body);
                SeedSlotCandidateCacheFromUniverse();
                var thousandCount = CountUniverse("TU");
                var tenThousandCount = CountUniverse("WU");
                // The status shows the CountUniverse results for "TU" and "WU" as they stand.
                universeStatus = "TU " + thousandCount.ToString(CultureInfo.InvariantCulture) + " / WU " + tenThousandCount.ToString(CultureInfo.InvariantCulture);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so the second pick below still runs on whatever
            // universe is present.
            ChartTelemetry.Log("slot_lookup_universe_fallback_error", string.Empty, "mode=" + emptySlotModeLabels[(int)mode] + " error=" + ex.GetType().Name);
        }
        return PickUniverseSlotCandidate(mode);
    }

    /// <summary>
    /// Asks the cache service for one top-active symbol with open symbols excluded. It returns an
    /// empty string on failure, on an empty or already-open symbol, or when a tps30s value is
    /// present and at most 1.
    /// </summary>
    private async Task<string> PickGoCacheV2TopActiveSymbolAsync()
    {
        try
        {
            var cacheBaseUrl = ResolveGoCacheV2BaseUrl();
            var excludeQuery = BuildOpenSymbolExcludeQuery();
            var url = cacheBaseUrl + "/api/top-active-symbol?limit=1";
            // The comma-joined list is escaped as one value, so "BTCUSDT,ETHUSDT" is sent as
            // "BTCUSDT%2CETHUSDT".
            if (!string.IsNullOrEmpty(excludeQuery)) url += "&exclude=" + Uri.EscapeDataString(excludeQuery);
            var body = await GetStringWithTimeoutAsync(url, 1800);
            var symbol = NormalizeSymbol(ExtractJsonStringValue(body, "symbol"));
            // The tab check is repeated locally, so an open symbol is refused even if the response
            // contains it.
            if (string.IsNullOrEmpty(symbol) || FindSymbolTab(symbol) >= 0) return string.Empty;
            // A missing tps30s does not reject the symbol; only a parsed value at or below 1, such
            // as 0.8, does.
            if (TryExtractJsonFloatValue(body, "tps30s", out var tps30s) && tps30s <= 1f) return string.Empty;
            return symbol;
        }
        catch (Exception ex)
        {
            ChartTelemetry.Log("slot_lookup_gocache_top_active_error", string.Empty, "error=" + ex.GetType().Name);
            return string.Empty;
        }
    }

    /// <summary>
    /// Uses the feed's V2 URL when the feed has that backend enabled and a non-blank URL, otherwise
    /// cacheServiceUrl. Both are trimmed of whitespace and trailing slashes, so "base/ " becomes
    /// "base".
    /// </summary>
    private string ResolveGoCacheV2BaseUrl()
    {
        if (bybitFeed != null && bybitFeed.useGoCacheV2Backend && !string.IsNullOrWhiteSpace(bybitFeed.goCacheV2Url))
            return bybitFeed.goCacheV2Url.Trim().TrimEnd('/');
        return cacheServiceUrl.Trim().TrimEnd('/');
    }

    /// <summary>
    /// Returns the normalized open symbols, deduplicated and in tab order, joined by commas; it is
    /// empty when there is no simulator or no tab.
    /// </summary>
    private string BuildOpenSymbolExcludeQuery()
    {
        if (simulator == null || simulator.SymbolCount <= 0) return string.Empty;
        var symbols = new List<string>(simulator.SymbolCount);
        for (var i = 0; i < simulator.SymbolCount; i++)
        {
            var symbol = NormalizeSymbol(simulator.GetSymbol(i));
            if (!string.IsNullOrEmpty(symbol) && !symbols.Contains(symbol)) symbols.Add(symbol);
        }
        return string.Join(",", symbols);
    }

    /// <summary>
    /// Returns true only when a chart was opened. Starting a pending open also returns false, and
    /// the caller then detects it through HasPendingSlotOpenForMode.
    /// </summary>
    private bool TryOpenCachedSlotCandidate(SlotPickMode mode)
    {
        var index = (int)mode;
        // Modes beyond the candidate cache do nothing, and a prewarm array shorter than the cache
        // counts as having no prewarm for that mode.
        if (index < 0 || index >= slotPickCandidateCache.Length) return false;
        var prewarmed = index < slotPrewarmSymbols.Length ? slotPrewarmSymbols[index] : string.Empty;
        // A prewarmed symbol takes precedence when it is in the slot universe and not already open
        // in a tab.
        if (!string.IsNullOrEmpty(prewarmed) && IsSlotUniverseCandidate(prewarmed) && FindSymbolTab(prewarmed) < 0)
        {
            var hotTrades = 0;
            var hotAgeMs = 0L;
            var isLive = bybitFeed != null && (bybitFeed.IsConnected || bybitFeed.IsConnecting || simulator.UseExternalFeed);
            var hotReady = bybitFeed != null && bybitFeed.HasFreshHotSnapshot(prewarmed, out hotTrades, out hotAgeMs);
            // Opening at once needs a fresh hot snapshot with at least one trade.
            if (hotReady && hotTrades > 0)
            {
                ChartTelemetry.Log("slot_fast_open_prewarmed", prewarmed, "mode=" + emptySlotModeLabels[index] + " hotTrades=" + hotTrades.ToString(CultureInfo.InvariantCulture) + " hotAgeMs=" + hotAgeMs.ToString(CultureInfo.InvariantCulture));
                return OpenSlotSymbol(prewarmed, isLive, "SLOT FAST ");
            }
            // Otherwise another cached candidate that is already hot is opened, with the prewarmed
            // symbol excluded, so a ready alternative beats waiting.
            if (TryOpenFreshHotSlotCandidate(mode, index, prewarmed)) return true;
            var wasLive = bybitFeed != null && (bybitFeed.IsConnected || bybitFeed.IsConnecting || simulator.UseExternalFeed);
            // Failing that, the prewarmed symbol becomes the pending open and the method reports
            // no chart opened.
            BeginPendingSlotOpen(prewarmed, wasLive, mode, "prewarm-not-ready");
            ChartTelemetry.Log("slot_fast_open_wait_prewarm", prewarmed, "mode=" + emptySlotModeLabels[index] + " hotReady=" + hotReady.ToString(CultureInfo.InvariantCulture) + " hotTrades=" + hotTrades.ToString(CultureInfo.InvariantCulture) + " hotAgeMs=" + hotAgeMs.ToString(CultureInfo.InvariantCulture));
            return false;
        }
        var candidates = slotPickCandidateCache[index];
        // With no usable prewarm, a hot cached candidate is opened directly; otherwise the first
        // eligible candidate in rank order becomes pending.
        if (TryOpenFreshHotSlotCandidate(mode, index, string.Empty)) return true;
        for (var rank = 0; rank < candidates.Count; rank++)
        {
            var candidate = candidates[rank];
            if (string.IsNullOrEmpty(candidate) || !IsSlotUniverseCandidate(candidate) || FindSymbolTab(candidate) >= 0) continue;
            var wasLive = bybitFeed != null && (bybitFeed.IsConnected || bybitFeed.IsConnecting || simulator.UseExternalFeed);
            BeginPendingSlotOpen(candidate, wasLive, mode, "candidate");
            ChartTelemetry.Log("slot_fast_open_wait_candidate", candidate, "mode=" + emptySlotModeLabels[index] + " rank=" + rank.ToString(CultureInfo.InvariantCulture));
            return false;
        }
        // When nothing is eligible, the status says why: the slot cache is warming, the universe
        // is empty, or the cache's own status.
        symbolSearchStatus = slotPickCacheInFlight ? "SLOT CACHE WARMING" : symbolUniverse.Count <= 0 ? "UNIVERSE WARMING" : slotPickCacheStatus;
        return false;
    }

    /// <summary>
    /// Scans the mode's cached candidates in rank order and opens the first one that is normalized,
    /// not excluded, in the universe, not open, and has a fresh hot snapshot with trades. With
    /// ranks A (open), B (no snapshot) and C (hot, 12 trades), C opens.
    /// </summary>
    private bool TryOpenFreshHotSlotCandidate(SlotPickMode mode, int index, string excludedSymbol)
    {
        if (bybitFeed == null || index < 0 || index >= slotPickCandidateCache.Length)
            return false;
        // An empty excludedSymbol excludes nothing, because empty candidates are skipped anyway.
        var excluded = NormalizeSymbol(excludedSymbol);
        var candidates = slotPickCandidateCache[index];
        for (var rank = 0; rank < candidates.Count; rank++)
        {
            var candidate = NormalizeSymbol(candidates[rank]);
            if (string.IsNullOrEmpty(candidate) || candidate == excluded || !IsSlotUniverseCandidate(candidate) || FindSymbolTab(candidate) >= 0)
                continue;
            if (!bybitFeed.HasFreshHotSnapshot(candidate, out var hotTrades, out var hotAgeMs) || hotTrades <= 0)
                continue;
            var isLive = bybitFeed.IsConnected || bybitFeed.IsConnecting || simulator.UseExternalFeed;
            ChartTelemetry.Log("slot_fast_open_cached_hot_candidate", candidate, "mode=" + emptySlotModeLabels[index] + " rank=" + rank.ToString(CultureInfo.InvariantCulture) + " hotTrades=" + hotTrades.ToString(CultureInfo.InvariantCulture) + " hotAgeMs=" + hotAgeMs.ToString(CultureInfo.InvariantCulture));
            return OpenSlotSymbol(candidate, isLive, "SLOT FAST ");
        }
        return false;
    }

    /// <summary>
    /// Returns the eligible symbol at the given rank from index 0 of the prewarm and candidate
    /// caches, counting the prewarm first and skipping open tabs and the pending open. A negative
    /// rank counts as 0. With a valid prewarm P and candidates [P, X, Y], rank 0 is P and rank 1 is
    /// X.
    /// </summary>
    private string PickActiveSlotCandidateByRank(int rank)
    {
        var safeRank = Mathf.Max(0, rank);
        var seen = 0;
        if (slotPrewarmSymbols.Length > 0)
        {
            var prewarmed = NormalizeSymbol(slotPrewarmSymbols[0]);
            if (!string.IsNullOrEmpty(prewarmed) && IsSlotUniverseCandidate(prewarmed) && FindSymbolTab(prewarmed) < 0 && !string.Equals(prewarmed, pendingSlotOpenSymbol, StringComparison.Ordinal))
            {
                if (seen == safeRank) return prewarmed;
                seen++;
            }
        }
        var candidates = slotPickCandidateCache[0];
        for (var i = 0; i < candidates.Count; i++)
        {
            var candidate = NormalizeSymbol(candidates[i]);
            // The prewarmed symbol is always skipped in the list, so it is never counted twice,
            // and it is not counted at all when it failed the checks above.
            if (string.IsNullOrEmpty(candidate) || candidate == NormalizeSymbol(slotPrewarmSymbols.Length > 0 ? slotPrewarmSymbols[0] : string.Empty)) continue;
            if (!IsSlotUniverseCandidate(candidate) || FindSymbolTab(candidate) >= 0 || string.Equals(candidate, pendingSlotOpenSymbol, StringComparison.Ordinal)) continue;
            if (seen == safeRank) return candidate;
            seen++;
        }
        return string.Empty;
    }

    /// <summary>
    /// Prefetch is throttled per slot and symbol pair by SlotHoverPrefetchRefreshSeconds, so moving
    /// to another slot or symbol fires at once. An empty symbol or a missing feed clears the hover
    /// state.
    /// </summary>
    private void RequestHoveredEmptySlotPrefetch(int slotIndex, string symbol, bool hotReady, int hotTrades, long hotAgeMs)
    {
        var normalizedSymbol = NormalizeSymbol(symbol);
        if (string.IsNullOrEmpty(normalizedSymbol) || bybitFeed == null)
        {
            hoveredEmptySlotIndex = -1;
            hoveredEmptySlotSymbol = string.Empty;
            return;
        }
        var now = Time.unscaledTime;
        if (hoveredEmptySlotIndex == slotIndex && hoveredEmptySlotSymbol == normalizedSymbol && now < nextHoveredSlotPrefetchTime)
        {
            return;
        }
        hoveredEmptySlotIndex = slotIndex;
        hoveredEmptySlotSymbol = normalizedSymbol;
        nextHoveredSlotPrefetchTime = now + SlotHoverPrefetchRefreshSeconds;
        // Both a trade warmup subscription and a hot snapshot prefetch are requested, so a later
        // open may find the fresh hot snapshot that TryOpenFreshHotSlotCandidate checks for.
        bybitFeed.RequestTradeWarmupSubscription(normalizedSymbol);
        bybitFeed.RequestHotSnapshotPrefetch(normalizedSymbol, SlotHoverHotPriority);
        // The trade count shown comes from the caller's arguments, not from a fresh query.
        symbolSearchStatus = hotReady
            ? "NEXT " + FormatTabSymbol(normalizedSymbol) + " HOT " + hotTrades.ToString(CultureInfo.InvariantCulture)
            : "NEXT " + FormatTabSymbol(normalizedSymbol) + " PREFETCH";
        ChartTelemetry.Log("empty_slot_hover_prefetch", normalizedSymbol, "slot=" + slotIndex.ToString(CultureInfo.InvariantCulture) + " hotReady=" + hotReady.ToString(CultureInfo.InvariantCulture) + " hotTrades=" + hotTrades.ToString(CultureInfo.InvariantCulture) + " hotAgeMs=" + hotAgeMs.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Records the slot, symbol and time of the preview lock. An empty symbol is ignored and leaves
    /// any existing lock in place.
    /// </summary>
    private void LockEmptySlotPreview(int slotIndex, string symbol, string reason)
    {
        var normalizedSymbol = NormalizeSymbol(symbol);
        if (string.IsNullOrEmpty(normalizedSymbol))
        {
            return;
        }
        lockedEmptySlotPreviewIndex = slotIndex;
        lockedEmptySlotPreviewSymbol = normalizedSymbol;
        lockedEmptySlotPreviewStartedAt = Time.unscaledTime;
        ChartTelemetry.Log("empty_slot_preview_lock", normalizedSymbol, "slot=" + slotIndex.ToString(CultureInfo.InvariantCulture) + " reason=" + reason);
    }

    /// <summary>
    /// The lock lasts only while its age is at most 2 seconds; one set at 30.0 still holds at 32.0
    /// and is cleared at 32.1.
    /// </summary>
    private void ClearExpiredEmptySlotPreviewLock()
    {
        if (lockedEmptySlotPreviewIndex < 0 || string.IsNullOrEmpty(lockedEmptySlotPreviewSymbol))
        {
            return;
        }
        if (Time.unscaledTime - lockedEmptySlotPreviewStartedAt <= LockedEmptySlotPreviewMaxSeconds)
        {
            return;
        }
        ClearEmptySlotPreviewLock(lockedEmptySlotPreviewSymbol, "expired");
    }

    /// <summary>
    /// Clears the lock whatever symbol is passed, since the symbol is used only in the log. The
    /// start time of -999 makes any later age check see the lock as long expired.
    /// </summary>
    private void ClearEmptySlotPreviewLock(string symbol, string reason)
    {
        // This returns early only when both the index and the symbol are unset.
        if (lockedEmptySlotPreviewIndex < 0 && string.IsNullOrEmpty(lockedEmptySlotPreviewSymbol))
        {
            return;
        }
        var normalizedSymbol = NormalizeSymbol(symbol);
        ChartTelemetry.Log("empty_slot_preview_unlock", normalizedSymbol, "slot=" + lockedEmptySlotPreviewIndex.ToString(CultureInfo.InvariantCulture) + " reason=" + reason);
        lockedEmptySlotPreviewIndex = -1;
        lockedEmptySlotPreviewSymbol = string.Empty;
        lockedEmptySlotPreviewStartedAt = -999f;
    }

    private bool HasPendingSlotOpenForMode(SlotPickMode mode)
    {
        // A pending open for a different mode does not count, so it does not block this mode's
        // lookup.
        return !string.IsNullOrEmpty(pendingSlotOpenSymbol) && pendingSlotOpenMode == mode;
    }

    /// <summary>
    /// Turns a symbol into this mode's pending open after the symbol, mode and chart-limit checks,
    /// makes it the mode's prewarm symbol, and starts its warmup.
    /// </summary>
    private void BeginPendingSlotOpen(string symbol, bool restartFeed, SlotPickMode mode, string reason)
    {
        var normalizedSymbol = NormalizeSymbol(symbol);
        var index = (int)mode;
        if (string.IsNullOrEmpty(normalizedSymbol) || index < 0 || index >= slotPrewarmSymbols.Length)
        {
            return;
        }
        // maxOpenCharts is clamped to 1 through 24 (30 acts as 24, 0 as 1), and a symbol that is
        // already open bypasses the limit.
        if (simulator != null && simulator.SymbolCount >= Mathf.Clamp(maxOpenCharts, 1, 24) && FindSymbolTab(normalizedSymbol) < 0)
        {
            symbolSearchStatus = "SLOT LIMIT " + normalizedSymbol;
            ChartTelemetry.Log("slot_open_pending_blocked_limit", normalizedSymbol, "mode=" + emptySlotModeLabels[index]);
            return;
        }
        pendingSlotOpenMode = mode;
        pendingSlotOpenSymbol = normalizedSymbol;
        pendingSlotOpenRestartFeed = restartFeed;
        pendingSlotOpenStartedAt = Time.unscaledTime;
        // Zeroing the next-request time, and the hot-snapshot time below, puts them at or behind
        // Time.unscaledTime, which is never negative.
        nextPendingSlotOpenRequestTime = 0f;
        // The pending symbol also becomes the mode's prewarm symbol, which
        // TryOpenCachedSlotCandidate checks first on the next call.
        slotPrewarmSymbols[index] = normalizedSymbol;
        nextSlotPrewarmRefreshTimes[index] = Time.unscaledTime + SlotPrewarmRefreshSeconds;
        nextSlotPrewarmHotSnapshotTimes[index] = 0f;
        RequestPendingSlotOpenWarmup("slot_open_pending_start", reason);
    }
}
}
