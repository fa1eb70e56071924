/*
 * Tracks trade state for a terminal and, in this part, runs several tasks that are polled on
 * timers. These are position reconciliation for live trades, result checks for closed live
 * positions that are still pending, and paper chase entries. A paper chase moves a paper limit
 * order toward the best bid once per second until it fills, expires or the bid runs past its
 * ceiling. Live chases are handed to the private client. Each paper chase is kept in paperChases
 * under the same id as its PaperOrder in pendingLimits. Chart-close checks combine local trades,
 * orders and placement visuals with the client's order state, and closed venue positions and entry
 * commands are written into history and deal lifetimes, saving open state after each change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using Lynx.Trading;
using Lynx.Trading.Execution;

namespace TickTerminalBench
{
    public sealed partial class TradeStateSimulator : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time before which MaintainPositionReconciliation does nothing; it moves 3 s
        /// ahead only when a reconcile request is actually sent.
        /// </summary>
        float nextPositionReconciliation;
        /// <summary>
        /// While non-empty, this text is the first block reason for every pending result check, and
        /// MaintainPendingAccounting retries SaveOpenTradeState every 5 s.
        /// </summary>
        string openTradeStateSaveError;
        /// <summary>
        /// Throttle for that save retry, in unscaled seconds.
        /// </summary>
        float nextAccountingSaveRetry;
        bool entryCleanupRequired, entryCleanupRunning, hadRealPosition;
        float nextEntryCleanup, nextRulePrewarm;
        string preparedChartSymbol;
        MarketSimulator makerMarket;
        const float MaxTradableMarkAgeSeconds = 5f;

        int limitPlacementGeneration;
        float nextRewardFeeRefresh;
        double realRewardFeeRate;
        int realRewardFeeSamples;
        string sizingFingerprint;
        DateTime sizingTime;
        public Func<string, float> ManualTakeProfitTarget;
        float ordinaryEmulationBalance;
        public Func<string, string, float, bool> TrainingSettlement;
        string orderFeedbackValue;
        /// <summary>
        /// Unscaled time until which orderFeedback stays current; this part sets it 8 or 10 s
        /// ahead.
        /// </summary>
        float orderFeedbackUntil;
        public MarketSimulator market;
        public BybitPrivateClient bybitPrivate;
        public bool trailingStopEnabled;
        public bool tpDecayEnabled;
        public bool smartStopLossEnabled;
        bool? realExecutionSelection;
        AudioSource audioSource;
        AudioClip openClip;
        AudioClip takeProfitClip;
        AudioClip stopLossClip;
        AudioClip placeLimitClip;
        AudioClip cancelLimitClip;
        string storageDirectory;
        string tradeHistoryPath;
        string operationLogPath;
        string tradeChartSnapshotDirectory;
        UserDataStore dataStore;
        DateTime sessionStartedAt;
        bool soundOrderBaseline;
        string configuredWinSample;
        string configuredLoseSample;
        /// <summary>
        /// Sends at most one request per 3 s, and only for the first live trade in activeTrades.
        /// With no live trade the timer is not advanced, so the scan runs again on the next call.
        /// </summary>
        void MaintainPositionReconciliation()
        {
            if (Time.unscaledTime < nextPositionReconciliation || bybitPrivate == null) return;
            foreach (var trade in activeTrades)
                if (trade.IsReal)
                {
                    nextPositionReconciliation = Time.unscaledTime + 3f;
                    // The returned task is not awaited, so this loop never waits on the exchange.
                    bybitPrivate.ReconcilePositionAsync(trade.Symbol);
                    return;
                }
        }
        /// <summary>
        /// Only the first queued pending trade is shown; empty when the queue is empty.
        /// </summary>
        public string PendingAccountingSymbol => pendingAccountingTrades.Count > 0
            ? pendingAccountingTrades[0].Symbol : string.Empty;
        /// <summary>
        /// A snapshot passes only with a pending flag, a position snapshot, a matching non-empty
        /// symbol and positive times where the position time is not before the cycle start. For
        /// example, cycle start 1000 with position time 900 is rejected.
        /// </summary>
        internal static bool IsValidPendingAccountingSnapshot(
            RealOrderStateManager.RealPositionState snapshot, string symbol)
        {
            return snapshot != null && snapshot.AccountingPending
                && snapshot.HasPositionSnapshot
                && !string.IsNullOrEmpty(snapshot.Symbol)
                && snapshot.Symbol == symbol
                && snapshot.PositionTimeMs > 0 && snapshot.CycleStartMs > 0
                && snapshot.PositionTimeMs >= snapshot.CycleStartMs;
        }
        /// <summary>
        /// The first check that fails wins, in this order: save error, credentials, missing account
        /// identity, account mismatch, connection, missing snapshot. Otherwise the snapshot's own
        /// AccountingError is returned, and an empty value means nothing blocks.
        /// </summary>
        string AccountingBlockReason(PaperTrade pending)
        {
            if (!string.IsNullOrEmpty(openTradeStateSaveError)) return openTradeStateSaveError;
            if (bybitPrivate == null || !bybitPrivate.HasCredentials)
                return "Connection credentials unavailable";
            if (string.IsNullOrEmpty(pending.AccountingAccount))
                return "Legacy result has no account identity; verification required";
            if (pending.AccountingAccount != bybitPrivate.AccountingAccountId)
                return "Result belongs to another API account";
            if (!bybitPrivate.IsConnected) return "Waiting for account connection";
            if (pending.PendingAccountingSnapshot == null) return "Saved execution snapshot is missing";
            return pending.PendingAccountingSnapshot.AccountingError;
        }
        public string PendingAccountingDetail
        {
            get
            {
                // Empty text when nothing is pending; the attempt count shows 0 when the snapshot
                // is missing.
                if (pendingAccountingTrades.Count == 0) return "";
                var pending = pendingAccountingTrades[0];
                var snapshot = pending.PendingAccountingSnapshot;
                var blockedReason = AccountingBlockReason(pending);
                return "Position closed. " + (string.IsNullOrEmpty(blockedReason)
                    ? "Waiting for confirmed execution history." : blockedReason) +
                    " Attempts: " + (snapshot != null ? snapshot.AccountingAttempts : 0) +
                    ". Click Retry to request another check. PnL is not final until verified.";
            }
        }
        public string PendingAccountingNotice
        {
            get
            {
                if (pendingAccountingTrades.Count == 0) return "";
                var pending = pendingAccountingTrades[0];
                var snapshot = pending.PendingAccountingSnapshot;
                // A check is stale once it has been queued for more than 30 000 ms. For example,
                // queued 40 s ago shows SYNC FAILED even with no block reason. A queued time of 0
                // never counts as stale.
                var stale = snapshot != null && snapshot.AccountingQueuedUtcMs > 0 &&
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - snapshot.AccountingQueuedUtcMs > 30000;
                var blocked = !string.IsNullOrEmpty(AccountingBlockReason(pending));
                return "POSITION CLOSED | " + ((blocked || stale) ? "RESULT SYNC FAILED"
                    : "RESULT SYNCING") + " | " + pending.Symbol;
            }
        }
        public void RetryPendingAccounting()
        {
            // A retry is sent only when the first pending trade belongs to the currently connected
            // API account.
            if (pendingAccountingTrades.Count == 0 || bybitPrivate == null) return;
            var pending = pendingAccountingTrades[0];
            if (pending.AccountingAccount != bybitPrivate.AccountingAccountId) return;
            bybitPrivate.RetryAccounting(pending.PendingAccountingSnapshot);
        }
        void MaintainPendingAccounting()
        {
            // The save retry runs before the credential check, so a save error keeps being retried
            // even without a connection.
            if (!string.IsNullOrEmpty(openTradeStateSaveError)
                && Time.unscaledTime >= nextAccountingSaveRetry)
            {
                nextAccountingSaveRetry = Time.unscaledTime + 5f;
                SaveOpenTradeState();
            }
            if (bybitPrivate?.orderState == null || !bybitPrivate.HasCredentials) return;
            // Runs backward because the list itself goes to RemoveRealTradeForSymbol, so removing
            // the current entry leaves the lower indices still to be visited in place.
            for (int i = pendingAccountingTrades.Count - 1; i >= 0; i--)
            {
                var pending = pendingAccountingTrades[i];
                if (pending.AccountingAccount != bybitPrivate.AccountingAccountId
                    || pending.PendingAccountingSnapshot == null) continue;
                var saved = pending.PendingAccountingSnapshot;
                // After the restore, the reference check confirms that order state now tracks this
                // exact snapshot object. If another position object holds the symbol, the trade is
                // kept and the error explains the deferral.
                bybitPrivate.orderState.RestoreAccountingSnapshot(saved);
                bool belongsToOpenPosition = false;
                foreach (var position in bybitPrivate.orderState.Positions)
                    if (ReferenceEquals(position, saved)) { belongsToOpenPosition = true; break; }
                if (!belongsToOpenPosition)
                {
                    saved.AccountingError = "Another position is active for this symbol; reconciliation deferred";
                    continue;
                }
                float execution;
                // Removal needs both a confirmed flat position and a known closed execution price;
                // otherwise the trade stays queued for the next call.
                if (saved.ConfirmedFlat && saved.TryGetClosedExecutionPrice(out execution))
                    RemoveRealTradeForSymbol(pending.Symbol, saved, pendingAccountingTrades);
            }
        }
        /// <summary>
        /// Every outcome, including an exception, becomes feedback shown for 10 s and a log line.
        /// Because the exception is caught, the task never faults, and only the exception type name
        /// is logged.
        /// </summary>
        async Task ReportLimitCloseAsync(string symbol, float price)
        {
            try
            {
                var accepted = await bybitPrivate.PlaceReduceOnlyLimitCloseAsync(symbol, price, 1f);
                orderFeedback = (accepted ? "LIMIT CLOSE ACCEPTED | " : "LIMIT CLOSE NOT ACCEPTED | ") + symbol + " | " + bybitPrivate.Status;
                orderFeedbackUntil = Time.unscaledTime + 10f;
                LogOperation("LIVE_LIMIT_CLOSE_RESULT symbol=" + symbol + " accepted=" + accepted + " reason=" + bybitPrivate.Status);
            }
            catch (Exception ex)
            {
                orderFeedback = "LIMIT CLOSE UNCONFIRMED | " + symbol + " | " + ex.GetType().Name;
                orderFeedbackUntil = Time.unscaledTime + 10f;
                LogOperation("LIVE_LIMIT_CLOSE_EXCEPTION symbol=" + symbol + " type=" + ex.GetType().Name);
            }
        }
        internal void ImportBingXHistory(Lynx.Trading.TradingContext context,
            IReadOnlyList<ClosedAccountPosition> closed, IReadOnlyList<AccountExecution> executions)
        {
            // Runs only with a data store and when the context's venue is BINGX.
            if (dataStore == null || context.Connection.Venue.Exchange != "BINGX") return;
            // Positions without a contract scope are skipped, and the rest are processed in order
            // of close time so that trade ids rise with closing order.
            foreach (var group in System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(closed, item => UnifiedStatsHistory.NativeScope(item) != null),
                item => item.Closed))
            {
                var scope = UnifiedStatsHistory.NativeScope(group);
                // The archive lookup builds a record with id 0 and no executions only to identify
                // it, so archived positions are never brought back.
                if (dataStore.IsTradeRecordArchived(
                    UnifiedStatsHistory.NativeRecord(group, 0, null))) continue;
                var existing = System.Linq.Enumerable.FirstOrDefault(tradeHistory,
                    item => item.ContractScope == scope);
                // A position that is already in history only gets a chart snapshot if it has none.
                if (existing.ContractScope == scope)
                {
                    if (!HasTradeChartSnapshot(existing)) SaveTradeChartSnapshot(existing, group.Instrument);
                    continue;
                }
                var record = UnifiedStatsHistory.NativeRecord(group, nextTradeId, executions);
                // The bar indices stay NaN when there is no market or the time lookup fails.
                float entryBar = float.NaN, exitBar = float.NaN;
                market?.TryGetVisualIndexForSymbolTime(group.Instrument, group.Opened, out entryBar);
                market?.TryGetVisualIndexForSymbolTime(group.Instrument, group.Closed, out exitBar);
                // Rebuilds the record to add the entry and exit bar indices, copying the other
                // record values across.
                var visible = new TradeRecord(record.Id, record.Symbol, record.IsLong,
                    record.EntryPrice, record.ExitPrice, record.MarginUsd, record.NotionalUsd,
                    record.Leverage, record.PnlUsd, record.PnlPercent, record.FeeUsd,
                    record.Reason, record.OpenedAt, record.ClosedAt, entryBar, exitBar, 0, 0, 0, 0, 0, 0, 0, 0, true,
                    record.EntryOrderKind, record.ExitOrderKind,
                    record.ContractScope, record.ContractCycle,
                    record.ContractExchange);
                // The store insert gates everything else: if it is refused, no id is used and
                // nothing is added to memory or the log.
                if (!dataStore.TryInsertTradeRecord(visible)) continue;
                nextTradeId++;
                tradeHistory.Add(visible);
                // A failure in the CSV mirror only logs a warning, because the record is already
                // stored.
                try { PersistTradeRecord(visible); }
                catch (Exception e) { Debug.LogWarning("Native history CSV mirror: " + e.GetType().Name); }
                SaveTradeChartSnapshot(visible, group.Instrument);
                LogOperation("NATIVE_HISTORY_IMPORTED id=" + visible.Id +
                    " venue=BINGX symbol=" + visible.Symbol +
                    " cycle=" + visible.ContractCycle);
            }
            // Sorts the whole history by close time, so imported and existing records mix in
            // closing order.
            tradeHistory.Sort((left, right) => DateTime.Compare(left.ClosedAt, right.ClosedAt));
        }

        public string BackgroundOrderSymbol
        {
            get
            {
                // This getter changes state: symbols whose chart is open again leave the
                // background set before the first one still exposed is returned.
                detachedOrderCharts.RemoveWhere(HasChartForSymbol);
                foreach (var symbol in detachedOrderCharts)
                    if (HasOpenExposureForSymbol(symbol)) return symbol;
                return string.Empty;
            }
        }

        public string BackgroundOrderNotice
        {
            get
            {
                // Empty when no detached symbol has exposure; otherwise the text depends on
                // whether that symbol still blocks a chart close.
                var symbol = BackgroundOrderSymbol;
                if (symbol.Length == 0) return "";
                return (HasChartCloseBlocker(symbol) ?
                    "ORDER / POSITION ACTIVE | " : "ORDER CHECK IN BACKGROUND | ") + symbol;
            }
        }
        public static bool OrderBlocksChartClose(RealOrderStateManager.RealOrderState order)
        {
            // Only working orders block, and not when they are in error, already cancel-requested,
            // or of unknown status.
            if (!IsWorkingOrder(order)) return false;
            if (order.Status == RealOrderStateManager.RealOrderStatus.Error ||
                order.Status == RealOrderStateManager.RealOrderStatus.CancelRequested) return false;
            return !BybitPrivateClient.OrderStatusUnknown(order);
        }

        public static bool ChaseBlocksChartClose(ChaseEntry entry)
        {
            // An entry blocks only while it needs attention and either has an unprotected fill or
            // is in a live phase with no stop requested. For example, Stopping with nothing
            // executed does not block.
            return entry != null && entry.NeedsAttention &&
                ((entry.ExecutedQuantity > 0f && !entry.Protected) ||
                 (entry.Phase != ChasePhase.Unknown && entry.Phase != ChasePhase.Stopping &&
                  !entry.StopRequested));
        }

        public bool HasChartCloseBlocker(string symbol)
        {
            // Local state is checked before the client's state, and without a client only local
            // state counts. The symbol is normalized first so the comparisons match stored
            // symbols.
            symbol = NormalizeSymbol(symbol);
            foreach (var trade in activeTrades) if (trade.Symbol == symbol) return true;
            foreach (var order in pendingLimits) if (order.Symbol == symbol) return true;
            if (marketEntryRequests.Contains(symbol)) return true;
            foreach (var visual in placementVisuals) if (visual.Symbol == symbol) return true;
            if (bybitPrivate == null) return false;
            if (bybitPrivate.orderState != null)
            {
                foreach (var position in bybitPrivate.orderState.Positions)
                    if (position.Symbol == symbol && position.HasExposure) return true;
                foreach (var order in bybitPrivate.orderState.Orders)
                    if (order.Symbol == symbol && OrderBlocksChartClose(order)) return true;
            }
            foreach (var chase in bybitPrivate.ChaseEntries)
                if (chase.Symbol == symbol && ChaseBlocksChartClose(chase)) return true;
            return false;
        }

        public void NotifyUncertainChartClosed(string symbol)
        {
            symbol = NormalizeSymbol(symbol);
            // Symbols without exposure are dropped at once. Exposed ones go to the background
            // watch set and get an order reconcile.
            if (!HasOpenExposureForSymbol(symbol)) return;
            detachedOrderCharts.Add(symbol);
            bybitPrivate?.ReconcileChartOrders(symbol);
            ChartTelemetry.Log("chart_close_background_order", symbol,
                "tab_closed=true order_state_preserved=true recovery=background");
        }
        public bool IsPaperChase(int id) => paperChases.ContainsKey(id);
        public IReadOnlyList<ChaseEntry> RealChases => bybitPrivate != null ? bybitPrivate.ChaseEntries : Array.Empty<ChaseEntry>();
        /// <summary>
        /// An entry limit counts as a chase child only during live trading when the client reports
        /// chase exposure on its symbol.
        /// </summary>
        public bool IsChaseChild(RealOrderStateManager.RealOrderState o) => RealTradingEnabled && IsEntryLimit(o) && bybitPrivate.HasChaseExposure(o.Symbol);
        /// <summary>
        /// Training uses its own clock, so paper chase deadlines and polls follow simulated time
        /// there.
        /// </summary>
        long ChaseNow => TrainingSession.Enabled ? TrainingSession.ClockMs : ExchangeClock.UtcNowMs;
        public string ChaseStatus
        {
            get
            {
                // Live chases that need attention take priority. A paper chase otherwise shows its
                // countdown, for example 2500 ms left shows 2.5s, and it is clamped at 0.0 once
                // past the deadline.
                if (RealTradingEnabled)
                    foreach (var c in RealChases) if (c.Symbol == CurrentSymbol() && c.NeedsAttention) return "CHASE | " + c.Message;
                foreach (var c in paperChases.Values) if (c.Symbol == CurrentSymbol())
                    return "CHASE | BID1 | " + Mathf.Max(0, (c.DeadlineMs - ChaseNow) / 1000f).ToString("0.0") + "s";
                return "";
            }
        }
        public void SetChaseSettings(float offset, float rise, float seconds)
        {
            // CommonPolicy is kept from the current settings. Invalid values are ignored, and
            // values that are approximately unchanged skip the save.
            var candidate = new ChaseSettings { OffsetPercent = offset, MaxRisePercent = rise, TimeoutSeconds = seconds,
                CommonPolicy = chaseSettings.CommonPolicy };
            if (!candidate.Valid) return;
            if (Mathf.Approximately(chaseSettings.OffsetPercent, offset) && Mathf.Approximately(chaseSettings.MaxRisePercent, rise) &&
                Mathf.Approximately(chaseSettings.TimeoutSeconds, seconds)) return;
            chaseSettings = candidate;
            SaveTradeSettings();
        }
        public void OpenChase(bool smartStop)
        {
            using (new OrderCommandTrace("chase_input", CurrentSymbol()))
            {
                OrderCommandTrace.Note("entry_intent", "smartStop=" + smartStop + " real=" + RealTradingEnabled +
                    " margin=" + defaultOrderMarginUsd.ToString(CultureInfo.InvariantCulture) + " leverage=" + defaultLeverage);
                if (market == null || !market.HasActiveSymbol) { OrderCommandTrace.Reject("no_active_symbol"); return; }
                // Each guard rejects the order with a reason in the command trace, except this one
                // and the one-chase rule below, which report their own way.
                if (BlockAdditionalEntry()) return;
                if (TerminalUpdateManager.InstallationRequested || WindowsTimePrompt.BlocksInput)
                {
                    OrderCommandTrace.Reject("update=" + TerminalUpdateManager.InstallationRequested +
                        " timePrompt=" + WindowsTimePrompt.BlocksInput);
                    return;
                }
                // Only one chase may exist at a time, counting both paper and live.
                if (paperChases.Count > 0 || (RealTradingEnabled && bybitPrivate.HasChaseExposure(null)))
                { orderFeedback = "CHASE NOT SENT | previous strategy unresolved"; orderFeedbackUntil = Time.unscaledTime + 8f; return; }
                var symbol = CurrentSymbol(); float bid, ask; float sl;
                // With an execution book the bid is its best bid after QuoteBook allows a buy;
                // otherwise it is a fresh paper mark.
                if (UsesExecutionBook)
                {
                    if (!QuoteBook(symbol, buy: true, 0, false, false, out _, out _))
                    { orderFeedback = "CHASE NOT SENT | " + ExecutionBlockReason; orderFeedbackUntil = Time.unscaledTime + 8f; return; }
                    bid = market.GetExecutionBook(symbol).Bids[0].Price;
                }
                else if (!TryGetFreshPaperMark(symbol, out bid, out _)) { OrderCommandTrace.Reject("paper_mark_unavailable_or_stale"); return; }
                sl = smartStop ? ResolveStopLossPercent(true, bid, true) : ResolveLimitStopLossPercent();
                // The live path returns before the chart and settings checks. Discarding its task
                // is contained because SubmitChaseEntryAsync catches exceptions.
                if (RealTradingEnabled) { _ = SubmitChaseEntryAsync(symbol, bid, sl); return; }
                if (!HasChartForSymbol(symbol) || !chaseSettings.Valid)
                { OrderCommandTrace.Reject("paper_chart_or_settings_invalid"); return; }
                // The chase id is taken from the trade id counter, and the same id keys both
                // paperChases and its paper order.
                var id = nextTradeId++;
                // Example: bid 100 with offset 0.2 gives price 99.8, max rise 1 gives max 101, and
                // a 30 s timeout sets the deadline 30 000 ms ahead, with the first poll 1 s in.
                var paperChase = new ChaseEntry { LocalId = id.ToString(), Symbol = symbol, InitialBid = bid,
                    Price = bid * (1f - chaseSettings.OffsetPercent * .01f), MaxPrice = bid * (1f + chaseSettings.MaxRisePercent * .01f),
                    StartedMs = ChaseNow, DeadlineMs = ChaseNow + (long)(chaseSettings.TimeoutSeconds * 1000f),
                    Settings = chaseSettings.Copy(), Phase = ChasePhase.Active,
                    NextPoll = ChaseNow + 1000L, SlPercent = sl };
                // QuoteMs stores the mark quote time, replaced by the book time when an execution
                // book is used. It is the baseline for PaperChaseHasNewQuote.
                market.TryGetTradableMarkPriceForSymbol(symbol, out ask, out paperChase.QuoteMs, out _);
                if (UsesExecutionBook)
                    paperChase.QuoteMs = market.GetExecutionBook(symbol).ExchangeMs;
                paperChases.Add(id, paperChase);
                pendingLimits.Add(CreatePaperOrder(id, symbol, true, paperChase.Price, defaultOrderMarginUsd, defaultLeverage,
                    market.GetChartLifetimeId(symbol), smartStop, sl));
                PlayClip(placeLimitClip, 0.3f, "Entry");
                LogOperation("PAPER_CHASE_START symbol=" + symbol + " bid=" + bid + " max=" + paperChase.MaxPrice);
            }
        }
        async Task SubmitChaseEntryAsync(string symbol, float bid, float sl)
        {
            // The sound plays only when the client accepts. The client status, or the exception
            // type, is then shown for 10 s.
            orderFeedback = symbol + " | CHASE SENDING"; orderFeedbackUntil = Time.unscaledTime + 10f;
            try
            {
                if (await bybitPrivate.PlaceChaseAsync(symbol, bid, defaultOrderMarginUsd, defaultLeverage, defaultTakeProfitPercent, sl, chaseSettings,
                    ManualTP(symbol, bid, true))) PlayClip(placeLimitClip, 0.3f, "Entry");
                orderFeedback = bybitPrivate.Status;
            }
            catch (Exception e) { orderFeedback = "CHASE FAILED | " + e.GetType().Name; }
            orderFeedbackUntil = Time.unscaledTime + 10f;
        }
        bool PaperChaseHasNewQuote(PaperOrder order)
        {
            // Orders with no chase entry report true, so only chase orders wait for the quote time
            // to advance. A missing book gives time 0.
            if (!paperChases.TryGetValue(order.Id, out var entry)) return true;
            long exchangeQuoteMs;
            if (UsesExecutionBook)
                exchangeQuoteMs = market.GetExecutionBook(order.Symbol)?.ExchangeMs ?? 0;
            else market.TryGetTradableMarkPriceForSymbol(order.Symbol, out _, out exchangeQuoteMs, out _);
            return exchangeQuoteMs > entry.QuoteMs;
        }
        bool PaperChaseExpired(PaperOrder order)
        {
            if (!paperChases.TryGetValue(order.Id, out var entry)) return false;
            // An expired entry is removed here with the cancel sound, and true is returned to the
            // caller.
            if (!entry.Expired(ChaseNow)) return false;
            paperChases.Remove(order.Id); PlayClip(cancelLimitClip, 0.3f, "Entry");
            LogOperation("PAPER_CHASE_EXPIRED symbol=" + order.Symbol); return true; }
        void MaintainPaperChase()
        {
            var seen = new HashSet<int>();
            for (int i = 0; i < pendingLimits.Count; i++)
            {
                // Each chase is polled at most once per second. A missing quote, or a bid above
                // MaxPrice, leaves the order at its last price.
                var o = pendingLimits[i]; if (!paperChases.TryGetValue(o.Id, out var c)) continue;
                seen.Add(o.Id); if (ChaseNow < c.NextPoll) continue; c.NextPoll = ChaseNow + 1000L; float bid, ask;
                if (UsesExecutionBook) { if (!QuoteBook(o.Symbol, buy: true, 0, false, false, out _, out _)) continue;
                    bid = market.GetExecutionBook(o.Symbol).Bids[0].Price; }
                else if (!TryGetFreshPaperMark(o.Symbol, out bid, out _)) continue;
                if (bid > c.MaxPrice) continue;
                if (UsesExecutionBook) c.QuoteMs = market.GetExecutionBook(o.Symbol).ExchangeMs;
                else market.TryGetTradableMarkPriceForSymbol(o.Symbol, out _, out c.QuoteMs, out _);
                // The new price comes from ManagedChasePolicy using the bid, offset and MaxPrice,
                // and the order is replaced with a new PaperOrder carrying the same settings.
                c.Price = (float)Lynx.Trading.ManagedChasePolicy.Price((decimal)bid, (decimal)c.Settings.OffsetPercent, (decimal)c.MaxPrice, 8, Lynx.Trading.PositionSide.Long);
                pendingLimits[i] = CreatePaperOrder(o.Id, o.Symbol, true, c.Price, o.MarginUsd, o.Leverage,
                    o.ChartLifetimeId, o.UseSmartStopLoss, o.StopLossPercent);
            }
            // Chase entries whose order is no longer in pendingLimits are dropped.
            var stale = new List<int>(); foreach (var id in paperChases.Keys) if (!seen.Contains(id)) stale.Add(id);
            foreach (var id in stale) paperChases.Remove(id);
        }

        internal void CaptureContractDealInput(
            Lynx.Trading.Contracts.ExecutionCommand command, DateTimeOffset anchor)
        {
            // Only entry commands are tracked. Each key is scope plus client order id, recorded as
            // an input of this process.
            if (!command.IsEntry) return;
            var scope = ContractDealIdentity.Scope(command.Id.Context, command.Id.Instrument);
            var key = scope + "|" + command.Id.ClientOrderId;
            currentProcessDealInputs.Add(key);
            // A lifetime is added only once per scope and logical id, so repeated commands keep
            // the first query anchor; a new one is saved at once.
            if (contractDealLifetimes.Any(item => item.Scope == scope &&
                item.Entries.Any(order => order.Logical == command.Id.ClientOrderId))) return;
            contractDealLifetimes.Add(new ContractDealLifetime
            {
                Scope = scope, Cycle = command.Id.ClientOrderId,
                IsLong = command.Side == Lynx.Trading.PositionSide.Long,
                QueryAnchor = anchor.ToString("O", CultureInfo.InvariantCulture),
                Entries = new List<ContractDealStoredOrder> {
                    new ContractDealStoredOrder { Logical = command.Id.ClientOrderId, Filled = "0" } }
            });
            SaveOpenTradeState();
        }
        internal ContractDealLifetime FindContractDealLifetime(
            PositionKey target, string logical)
        {
            // A match needs the same scope, the same side and an entry with this logical id; null
            // when none.
            var scope = ContractDealIdentity.Scope(target.Context, target.Instrument);
            return contractDealLifetimes.FirstOrDefault(item => item.Scope == scope &&
                item.IsLong == (target.Side == Lynx.Trading.PositionSide.Long) &&
                item.Entries.Any(order => order.Logical == logical));
        }
        internal bool IsCurrentProcessDealInput(PositionKey target, string logical)
        {
            // True only for keys that CaptureContractDealInput added to currentProcessDealInputs.
            return currentProcessDealInputs.Contains(ContractDealIdentity.Scope(
                target.Context, target.Instrument) + "|" + logical);
        }
        internal void StoreContractExposureEnd(
            PositionKey target, string cycle, DateTimeOffset queryEnd)
        {
            var scope = ContractDealIdentity.Scope(target.Context, target.Instrument);
            var item = contractDealLifetimes.FirstOrDefault(x => x.Scope == scope &&
                x.Cycle == cycle && x.IsLong == (target.Side == Lynx.Trading.PositionSide.Long));
            // The end is recorded once: later calls, or calls with no matching lifetime, change
            // nothing, so the first queryEnd stays.
            if (item == null || item.ExposureEnded) return;
            item.ExposureEnded = true;
            item.QueryEnd = queryEnd.ToString("O", CultureInfo.InvariantCulture);
            SaveOpenTradeState();
        }
    }
}
