/*
 * Settles exchange-closed live positions into closed-trade history, filters pending orders and
 * open trades to the chart's current instrument, prices orders, plays outcome sounds and restores
 * history from disk. A close goes through RemoveRealTradeForSymbol. While the exit execution is
 * unknown, the trade is parked in pendingAccountingTrades, linked to its exact position object.
 * Once the exit is known, the trade becomes a TradeRecord that is added to tradeHistory (capped at
 * 300), persisted, and followed by exchange fee and chart-order reconciliation. Pricing goes
 * through the local execution book when UsesExecutionBook is true and through a tradable mark
 * price otherwise. InitializeStorage must run first, because loading, snapshot recovery and
 * ReplaceTradeHistory all share tradeHistory and nextTradeId.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Lynx.Trading;

namespace TickTerminalBench
{
    /// <summary>
    /// Simulated terminal account layer layered on top of runtime market datafeed.
    /// Place orders and maintain pending/active/closed trade states, persistent balance,
    /// and operation history while keeping the trainer tied to the visible chart cursor.
    /// </summary>
    public sealed partial class TradeStateSimulator : MonoBehaviour
    {
        /// <summary>
        /// Settles every real trade for the symbol in source (activeTrades when null) against one
        /// exchange position. Each trade either waits for its exit execution or is committed to
        /// history and removed from source.
        /// </summary>
        private void RemoveRealTradeForSymbol(
            string symbol,
            RealOrderStateManager.RealPositionState position,
            List<PaperTrade> source = null)
        {
            source ??= activeTrades;
            var normalizedSymbol = NormalizeSymbol(symbol);
            // Iterates backwards so RemoveAt(i) on either list never skips the next element.
            for (var i = source.Count - 1; i >= 0; i--)
            {
                var trade = source[i];
                // Paper trades and other symbols are left untouched; the symbol argument is
                // normalized first, so an untrimmed lowercase name still matches.
                if (!trade.IsReal || trade.Symbol != normalizedSymbol)
                {
                    continue;
                }

                // Pending exchange-history accounting refers to one exact queued
                // position. A closing request may have started when the chart
                // emulator lost track of that position, so a symbol-only cleanup
                // would otherwise remove that later accounting instead of moving
                // the visible close into it.
                if (ReferenceEquals(source, pendingAccountingTrades) &&
                    !ReferenceEquals(trade.PendingAccountingSnapshot, position))
                {
                    continue;
                }

                float exitPrice;
                float exactNetPnl;
                // A null position, or one without a closed execution price, means the exit is not
                // settled yet, so the trade is deferred instead of written to history.
                if (position == null ||
                    !position.TryGetClosedExecutionPrice(out exitPrice))
                {
                    // Logs only on the first transition into waiting, so repeated calls for the
                    // same trade don't flood the operation log.
                    if (!trade.WaitingExitExecution)
                    {
                        LogOperation(
                            "LIVE_CLOSE_WAIT_EXECUTION id=" + trade.Id +
                            " symbol=" + trade.Symbol);
                    }

                    trade.WaitingExitExecution = true;
                    if (position != null)
                    {
                        position.AccountingPending = true;
                        // The queue time is stamped only once, so repeated deferrals keep the
                        // first queued moment.
                        if (position.AccountingQueuedUtcMs <= 0L)
                        {
                            position.AccountingQueuedUtcMs =
                                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        }
                        if (position.CycleStartMs <= 0L)
                        {
                            // Cycle start is placed 1000 ms before the trade's UTC open time; for
                            // example, an open at 5,000,000 ms gives 4,999,000. The expected entry
                            // values are recorded only on this first initialization.
                            position.CycleStartMs =
                                new DateTimeOffset(trade.OpenedAt.ToUniversalTime()).
                                    ToUnixTimeMilliseconds() - 1000L;
                            position.AccountingExpectedEntryPrice = trade.EntryPrice;
                            position.AccountingExpectedEntryQty = trade.PositionSize;
                        }
                        // PeakSize only grows, so a smaller local size never shrinks the largest
                        // size seen for the position.
                        position.PeakSize = Math.Max(position.PeakSize, trade.PositionSize);
                        // Linking this exact position object is what lets a later call on
                        // pendingAccountingTrades pass the ReferenceEquals filter above.
                        trade.PendingAccountingSnapshot = position;
                        trade.AccountingAccount =
                            bybitPrivate != null ? bybitPrivate.AccountingAccountId : null;
                    }
                    // Only trades still in activeTrades move to the pending list; a trade already
                    // in pendingAccountingTrades stays there and is just re-flagged.
                    if (ReferenceEquals(source, activeTrades))
                    {
                        activeTrades.RemoveAt(i);
                        pendingAccountingTrades.Add(trade);
                        SaveOpenTradeState();
                    }
                    continue;
                }

                // Keep the display notional as a live-position field, but write
                // only the settled execution result to persistent history.
                trade.NotionalUsd = RealTradeEntryNotional(
                    position,
                    trade.NotionalUsd,
                    trade.EntryPrice);
                // Leverage is floored at 1 so zero or negative leverage cannot divide by zero; for
                // example, 500 notional at 10x gives 50 margin.
                trade.MarginUsd = trade.NotionalUsd / Mathf.Max(1, trade.Leverage);
                // Size is the larger of the opened and closed execution quantities; for example,
                // opened 2.0 and closed 1.5 records 2.0.
                trade.PositionSize = (float)Math.Max(
                    position.OpenExecutionQty,
                    position.CloseExecutionQty);
                // Entry price becomes the average open execution price, such as value 30000 over
                // quantity 0.5 giving 60000; without recorded executions the existing entry price
                // is kept.
                if (position.OpenExecutionValue > 0d && position.OpenExecutionQty > 0d)
                {
                    trade.EntryPrice = (float)(position.OpenExecutionValue / position.OpenExecutionQty);
                }
                trade.FeeUsd = position != null ? position.CumulativeFeeUsd : trade.FeeUsd;
                UpdateTradeMetrics(trade, exitPrice);
                // First sets an estimate: the price-move PnL computed by UpdateTradeMetrics minus
                // funding. The exact exchange net PnL then overwrites it when available, so the
                // order of these two calls decides which value wins.
                ApplyExchangePnl(
                    trade,
                    trade.UnrealizedPnl - (float)position.FundingFeeUsd);
                if (position != null && position.TryGetClosedNetPnl(out exactNetPnl))
                {
                    ApplyExchangePnl(trade, exactNetPnl);
                }
                float historyPnl;
                // The label re-queries TryGetClosedNetPnl only to name the source; historyPnl is
                // discarded.
                LogOperation(
                    "LIVE_CLOSE_PNL_SOURCE id=" + trade.Id.ToString(CultureInfo.InvariantCulture) +
                    " source=" + (position != null &&
                                  position.TryGetClosedNetPnl(out historyPnl)
                        ? "exchange-cumulative-delta"
                        : "price-fee-estimate") +
                    " net=" + FormatFloat(trade.UnrealizedPnl));
                // The sound and outcome log use the final net value, after any exchange override.
                PlayOutcome(trade.UnrealizedPnl);
                LogOperation(
                    "LIVE_CLOSE_OUTCOME id=" + trade.Id + " symbol=" + trade.Symbol +
                    " outcome=" + TerminalSoundLibrary.Outcome(trade.UnrealizedPnl) +
                    " net=" + FormatFloat(trade.UnrealizedPnl));

                // Exit visual index, key metrics and tilt score are captured at commit time, not
                // at the exchange execution time.
                var exitVisualIndex = CurrentVisualIndex();
                float exitDumpRebound;
                float exitScamRisk;
                float exitDumpQualityV2;
                CaptureKeyMetrics(trade.Symbol, out exitDumpRebound, out exitScamRisk, out exitDumpQualityV2);
                var tiltSnapshot = CalculateTiltRiskSnapshot();
                // The close reason is always "REAL". The close time comes from the position's
                // exchange time when it is positive and from TradingNow otherwise.
                var record = new TradeRecord(
                        trade.Id,
                        trade.Symbol,
                        trade.IsLong,
                        trade.EntryPrice,
                        exitPrice,
                        trade.MarginUsd,
                        trade.NotionalUsd,
                        trade.Leverage,
                        trade.UnrealizedPnl,
                        trade.UnrealizedPnlPercent,
                        trade.FeeUsd,
                        "REAL",
                        trade.OpenedAt,
                        position.PositionTimeMs > 0L
                            ? DateTimeOffset.FromUnixTimeMilliseconds(position.PositionTimeMs).LocalDateTime
                            : TradingNow,
                        trade.EntryVisualIndex,
                        exitVisualIndex,
                        trade.EntryDumpRebound,
                        trade.EntryScamRisk,
                        trade.EntryDumpQualityV2,
                        exitDumpRebound,
                        exitScamRisk,
                        exitDumpQualityV2,
                        trade.EntryTiltRisk,
                        tiltSnapshot.ScorePercent,
                        trade.IsReal,
                        position.EntryOrderKind,
                        position.ExitOrderKind,
                        null,
                        null,
                        null);
                tradeHistory.Add(record);
                RegisterRuntimeTradeTrace(record);
                // Keeps at most 300 records in memory by dropping index 0, the earliest inserted
                // record.
                if (tradeHistory.Count > 300)
                {
                    tradeHistory.RemoveAt(0);
                }

                // Removed from source before SaveOpenTradeState, so the saved open state no longer
                // contains the closed trade.
                source.RemoveAt(i);
                SaveOpenTradeState();
                // The BEGIN and DONE entries bracket persistence and reconciliation, so a BEGIN
                // without a matching DONE in the log marks a commit that did not finish.
                LogOperation(
                    "LIVE_CLOSE_COMMIT_BEGIN id=" + trade.Id.ToString(CultureInfo.InvariantCulture) +
                    " symbol=" + trade.Symbol +
                    " exit=" + FormatFloat(exitPrice) +
                    " pnl=" + FormatFloat(trade.UnrealizedPnl) +
                    " fee=" + FormatFloat(trade.FeeUsd));
                PersistClosedTradeRecord(record);
                if (bybitPrivate != null)
                {
                    // Uses the raw symbol argument, not the normalized one, for the fee reset and
                    // chart-order reconciliation.
                    bybitPrivate.orderState?.ResetPositionFees(symbol);
                    bybitPrivate.ReconcileChartOrders(symbol);
                }
                LogOperation(
                    "LIVE_CLOSE_COMMIT_DONE id=" + trade.Id.ToString(CultureInfo.InvariantCulture) +
                    " symbol=" + trade.Symbol +
                    " exit=" + FormatFloat(exitPrice) +
                    " pnl=" + FormatFloat(trade.UnrealizedPnl) +
                    " fee=" + FormatFloat(trade.FeeUsd) +
                    " activeAfter=" + activeTrades.Count.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Rebuilds both visible lists from scratch. Pending limits are filtered only by symbol,
        /// while active trades must also match the selected tab's contract.
        /// </summary>
        private void RefreshVisibleState()
        {
            visiblePendingLimits.Clear();
            visibleActiveTrades.Clear();

            var currentSymbol = CurrentSymbol();
            for (var i = 0; i < pendingLimits.Count; i++)
            {
                if (pendingLimits[i].Symbol == currentSymbol)
                {
                    visiblePendingLimits.Add(pendingLimits[i]);
                }
            }

            for (var i = 0; i < activeTrades.Count; i++)
            {
                if (activeTrades[i].Symbol != currentSymbol)
                {
                    continue;
                }

                // The selected contract is looked up once per matching trade, and null is passed
                // to Matches when there is no market.
                var selectedContract = market == null
                    ? null
                    : market.GetTabContext(market.SelectedSymbolIndex);
                if (ContractDealIdentity.Matches(
                    activeTrades[i].ContractScope,
                    selectedContract))
                {
                    visibleActiveTrades.Add(activeTrades[i]);
                }
            }
        }

        public string PaperSymbolForChart(string symbol)
        {
            // In emulation, when the chart shows this exact symbol, returns the scoped paper key
            // of the current instrument; otherwise returns the normalized symbol.
            return market != null && market.HasActiveSymbol &&
                symbol == market.CurrentInstrument.Symbol && EmulationEnabled
                    ? Lynx.Trading.PaperInstrumentIdentity.Key(market.CurrentInstrument)
                    : NormalizeSymbol(symbol);
        }

        public bool IsCurrentTradingSymbol(string symbol)
        {
            // Exact, case-sensitive comparison; the argument is not normalized before matching.
            return symbol == CurrentSymbol();
        }

        private bool IsCurrentSymbol(string symbol)
        {
            return symbol == CurrentSymbol();
        }

        /// <summary>
        /// Keys returned here must equal trade.Symbol values for visibility filtering and quoting
        /// to find anything.
        /// </summary>
        private string CurrentSymbol()
        {
            // Without a market, returns an empty string, which matches only trades whose symbol is
            // also empty.
            if (market == null)
            {
                return string.Empty;
            }
            // The scoped paper key is used only when emulating outside offline training with a
            // valid instrument; otherwise the market's plain symbol is used.
            return EmulationEnabled && !market.IsOfflineTraining &&
                market.CurrentInstrument.IsValid
                    ? Lynx.Trading.PaperInstrumentIdentity.Key(market.CurrentInstrument)
                    : market.CurrentSymbol;
        }

        private bool TryGetFreshTradableMarkPrice(out float price, out float ageSeconds)
        {
            return TryGetFreshPaperMark(CurrentSymbol(), out price, out ageSeconds);
        }

        /// <summary>
        /// The local book is used only for an external feed outside training sessions and trade
        /// replay; every other mode prices from the mark.
        /// </summary>
        public bool UsesExecutionBook =>
            market != null && market.UseExternalFeed && !TrainingSession.Enabled &&
            !market.IsTradeReplay;

        /// <summary>
        /// Only unscoped symbols are added, so scoped paper keys never reach the caller's set, and
        /// the set collapses duplicates.
        /// </summary>
        public void CollectExecutionSymbols(HashSet<string> symbols)
        {
            foreach (var trade in activeTrades)
            {
                if (!Lynx.Trading.PaperInstrumentIdentity.IsScoped(trade.Symbol))
                    symbols.Add(trade.Symbol);
            }
            foreach (var order in pendingLimits)
            {
                if (!Lynx.Trading.PaperInstrumentIdentity.IsScoped(order.Symbol))
                    symbols.Add(order.Symbol);
            }
        }

        /// <summary>
        /// Outputs are reset to price 0 and infinite age before any return, so a caller always sees
        /// defined values on failure. ExecutionBlockReason is overwritten on every path, including
        /// success.
        /// </summary>
        private bool QuoteBook(
            string symbol, bool buy, double amount, bool notional, bool consume,
            out float price, out float age, float limit = 0f)
        {
            price = 0f;
            age = float.PositiveInfinity;
            var book = market != null ? market.GetExecutionBook(symbol) : null;
            if (OrderCommandTrace.IsActive)
                OrderCommandTrace.Note(
                    "book_gate",
                    "clockReady=" + ExchangeClock.IsReady +
                    " uncertaintyMs=" +
                    ExchangeClock.UncertaintyMs.ToString(CultureInfo.InvariantCulture) +
                    " bookPresent=" + (book != null) +
                    " ageSec=" + (book != null ? book.Age : float.PositiveInfinity)
                        .ToString(CultureInfo.InvariantCulture) +
                    " maxAgeSec=" + 1.5f
                        .ToString(CultureInfo.InvariantCulture) +
                    " exchangeMs=" + (book?.ExchangeMs ?? 0L) +
                    " receiveMs=" + (book?.ReceiveMs ?? 0L) +
                    " sequence=" + (book?.Sequence ?? 0L) +
                    " amount=" + amount.ToString(CultureInfo.InvariantCulture));
            if (book == null)
            {
                // A missing book is a hard rejection that is reported both to the trace and
                // through ExecutionBlockReason.
                ExecutionBlockReason = "Waiting for a valid order book for this instrument";
                OrderCommandTrace.Reject(ExecutionBlockReason);
                return false;
            }
            age = book.Age;
            // Side, the amount as a notional or a quantity, consumption and the optional limit are
            // passed straight to the book, which supplies the reason text.
            var ok = book.Quote(buy, amount, notional, consume, out price,
                out _, out var reason, limit);
            ExecutionBlockReason = reason;
            OrderCommandTrace.Note(ok ? "book_gate_pass" : "local_rejected", reason);
            return ok;
        }

        /// <summary>
        /// Entry, non-consuming, against the local order book.
        /// </summary>
        public bool TryGetEntryQuote(out float price, out float age)
        {
            // Outside book mode, the entry quote falls back to the current symbol's mark price.
            if (!UsesExecutionBook)
            {
                return TryGetExecutionMark(CurrentSymbol(), out price, out age);
            }
            // Quoted notional is margin clamped to [0.01, max(0.01, balance)] times leverage
            // clamped to [1, 20]. For example, margin 50, balance 30 and leverage 25 gives 30 × 20
            // = 600, quoted as a non-consuming buy.
            var notional = Mathf.Clamp(defaultOrderMarginUsd, 0.01f,
                Mathf.Max(0.01f, balanceUsd)) *
                Mathf.Clamp(defaultLeverage, 1, 20);
            return QuoteBook(CurrentSymbol(), true, notional, true, false,
                out price, out age);
        }

        public bool TryGetExecutionMark(string symbol, out float price, out float ageSeconds)
        {
            price = 0f;
            ageSeconds = float.PositiveInfinity;
            if (market == null)
            {
                return false;
            }

            if (UsesExecutionBook)
            {
                // Sums the size of all active trades on the symbol and quotes the sell side by
                // quantity, whatever each trade's direction. With no trades the amount is 0.
                double needed = 0;
                foreach (var t in activeTrades)
                {
                    if (t.Symbol == symbol)
                        needed += t.PositionSize;
                }
                return QuoteBook(symbol, false, needed, false, false,
                    out price, out ageSeconds);
            }
            // In mark mode, the price must both exist and pass FeedQuality's tradability check for
            // its age.
            if (!market.TryGetTradableMarkPriceForSymbol(
                symbol,
                out var markPrice,
                out _,
                out var markAge) ||
                !FeedQuality.IsTradablePrice(markPrice, markAge))
            {
                return false;
            }
            price = markPrice;
            ageSeconds = markAge;
            return true;
        }

        private bool TryGetFreshPaperMark(string symbol, out float price, out float ageSeconds) =>
            TryGetExecutionMark(symbol, out price, out ageSeconds);

        /// <summary>
        /// Only an internal feed falls back to LastPrice; an external feed without a quote yields
        /// 0, which callers must treat as no price.
        /// </summary>
        private float ResolveOrderReferencePrice()
        {
            if (TryGetEntryQuote(out var quote, out _))
                return quote;
            return market != null && !market.UseExternalFeed
                ? market.LastPrice : 0f;
        }

        /// <summary>
        /// Scoped paper keys pass through unchanged; anything else is trimmed and upper-cased, and
        /// null becomes an empty string.
        /// </summary>
        private static string NormalizeSymbol(string symbol)
        {
            return Lynx.Trading.PaperInstrumentIdentity.IsScoped(symbol)
                ? symbol
                : (symbol ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Tries, in order: the book's exchange timestamp mapped to a visual index, then the
        /// mark-price time, then the symbol's live cursor.
        /// </summary>
        private float ExecutionVisualIndex(string symbol)
        {
            if (UsesExecutionBook)
            {
                var book = market.GetExecutionBook(symbol);
                if (book != null && market.TryGetVisualIndexForSymbolTime(
                        symbol, book.ExchangeMs, out var bookIndex))
                    return bookIndex;
            }
            if (market != null &&
                market.TryGetTradableMarkPriceForSymbol(
                    symbol, out _, out var markTime, out _) &&
                market.TryGetVisualIndexForSymbolTime(symbol, markTime, out var index))
            {
                return index;
            }
            return SymbolVisualIndex(symbol);
        }

        /// <summary>
        /// Returns 0 without a market; an internal feed uses its generated tick count.
        /// </summary>
        private float CurrentVisualIndex()
        {
            if (market == null)
            {
                return 0f;
            }

            // External feed replay runs on server time; the trading visual index must follow
            // the loaded axis rather than the runtime's internal tick counter.
            if (market.UseExternalFeed)
            {
                return market.SynchronizeLiveCursor(CurrentSymbol(), TradingClockMs);
            }

            return market.TotalTicksGenerated;
        }

        /// <summary>
        /// Non-current symbols synchronize their own cursor against the trading clock instead of
        /// reading the chart's.
        /// </summary>
        private float SymbolVisualIndex(string symbol)
        {
            if (!IsCurrentSymbol(symbol))
            {
                return market != null ? market.SynchronizeLiveCursor(symbol, TradingClockMs) : 0f;
            }

            return CurrentVisualIndex();
        }

        /// <summary>
        /// Reuses an existing AudioSource or adds one. It is set to 2D, full volume and priority 0,
        /// and plays even while the listener is paused.
        /// </summary>
        private void InitializeAudio()
        {
            audioSource = GetComponent<AudioSource>();
            if (audioSource == null)
            {
                audioSource = gameObject.AddComponent<AudioSource>();
            }

            audioSource.playOnAwake = false;
            audioSource.spatialBlend = 0f;
            audioSource.volume = 1f;
            audioSource.priority = 0;
            audioSource.ignoreListenerPause = true;
        }

        /// <summary>
        /// Win and lose sample names are kept only for the outcome log; all five clips are loaded
        /// immediately on every call.
        /// </summary>
        public void ConfigureSoundSamples(
            string entry,
            string win,
            string lose,
            string placeLimit,
            string cancelLimit)
        {
            configuredWinSample = win;
            configuredLoseSample = lose;
            openClip = LoadSoundSample(entry);
            takeProfitClip = LoadSoundSample(win);
            stopLossClip = LoadSoundSample(lose);
            placeLimitClip = LoadSoundSample(placeLimit);
            cancelLimitClip = LoadSoundSample(cancelLimit);
        }

        private void PlayOutcome(float netPnl)
        {
            // A flat outcome is logged with the lose sample's name but plays nothing; the "ready"
            // flag reports whether a clip and a source exist.
            var outcome = TerminalSoundLibrary.Outcome(netPnl);
            var clip = outcome > 0 ? takeProfitClip : stopLossClip;
            LogOperation(
                "OUTCOME_AUDIO outcome=" + (outcome > 0 ? "Win"
                    : outcome < 0 ? "Lose" : "Flat") +
                " net=" + FormatFloat(netPnl) +
                " sample=" + (outcome > 0 ? configuredWinSample : configuredLoseSample) +
                " ready=" + (clip != null && audioSource != null));
            if (outcome != 0)
                PlayClip(clip, 0.38f, outcome > 0 ? "Win" : "Lose");
        }

        /// <summary>
        /// Previews are always tagged "Entry" whatever sample is played.
        /// </summary>
        public void PreviewSoundSample(string sampleName, float volume = 0.35f)
        {
            PlayClip(LoadSoundSample(sampleName), volume, "Entry");
        }

        /// <summary>
        /// Directories and the data store are prepared before settings and open trades are loaded.
        /// The CSV is created with a header or migrated, and history loads last.
        /// </summary>
        private void InitializeStorage()
        {
            sessionStartedAt = TradingNow;
            storageDirectory = TrainingSession.StorageRoot;
            Directory.CreateDirectory(storageDirectory);
            tradeChartSnapshotDirectory = Path.Combine(storageDirectory, "trade_chart_snapshots");
            Directory.CreateDirectory(tradeChartSnapshotDirectory);
            dataStore = UserDataStore.Instance;
            dataStore.EnsureInitialized();
            LoadTradeSettings();
            LoadOpenTradeState();
            tradeHistoryPath = Path.Combine(storageDirectory, "paper_trades.csv");
            operationLogPath = Path.Combine(storageDirectory, "operations.log");

            if (!File.Exists(tradeHistoryPath))
            {
                File.AppendAllText(tradeHistoryPath, TradeCsvHeader() + "\n");
            }
            else
            {
                MigrateTradeHistoryCsv();
            }

            LoadPersistedTradeHistory();
            LogOperation("SESSION_START");
        }

        /// <summary>
        /// Loads at most 300 records and raises nextTradeId past the highest loaded id, so new ids
        /// don't collide with history.
        /// </summary>
        private void LoadPersistedTradeHistory()
        {
            tradeHistory.Clear();
            var loaded = dataStore != null ? dataStore.LoadTradeRecords(300) : new List<TradeRecord>();
            for (int i = 0; i < loaded.Count; i++)
            {
                tradeHistory.Add(loaded[i]);
                nextTradeId = Mathf.Max(nextTradeId, loaded[i].Id + 1);
            }

            // Recovery runs after loading so its duplicate check sees every loaded record; the
            // store is rewritten only when something was recovered.
            int recovered = RecoverMissingTradeHistoryFromSnapshots();
            if (loaded.Count > 0)
            {
                LogOperation("TRADE_HISTORY_LOADED count=" + loaded.Count.ToString(CultureInfo.InvariantCulture));
            }

            if (recovered > 0)
            {
                LogOperation("TRADE_HISTORY_RECOVERED_FROM_SNAPSHOTS count=" + recovered.ToString(CultureInfo.InvariantCulture));
                dataStore?.ReplaceTradeRecords(tradeHistory);
            }
        }

        /// <summary>
        /// Adds closed trades found in chart snapshots that are missing from history. Records are
        /// matched by the id|symbol key, and the number added is returned.
        /// </summary>
        private int RecoverMissingTradeHistoryFromSnapshots()
        {
            if (string.IsNullOrEmpty(tradeChartSnapshotDirectory) || !Directory.Exists(tradeChartSnapshotDirectory))
            {
                return 0;
            }

            var existingKeys = new HashSet<string>();
            for (int i = 0; i < tradeHistory.Count; i++)
            {
                existingKeys.Add(BuildTradeIdentityKey(tradeHistory[i].Id, tradeHistory[i].Symbol));
            }

            int recovered = 0;
            string[] files;
            try
            {
                files = Directory.GetFiles(tradeChartSnapshotDirectory, "*.json");
            }
            catch
            {
                return 0;
            }
            // Ordinal sorting makes the scan order deterministic, so the first file with a given
            // key always wins.
            Array.Sort(files, StringComparer.Ordinal);

            for (int i = 0; i < files.Length; i++)
            {
                TradeRecord record;
                if (!TryBuildTradeRecordFromSnapshot(files[i], out record))
                {
                    continue;
                }

                var key = BuildTradeIdentityKey(record.Id, record.Symbol);
                // Add returns false for a key already present, so duplicates of loaded or earlier
                // recovered trades are skipped.
                if (!existingKeys.Add(key))
                {
                    continue;
                }

                if (dataStore != null && dataStore.IsTradeRecordArchived(record))
                {
                    // Archived records are not restored, and their key is released so a later file
                    // with the same key is checked again.
                    existingKeys.Remove(key);
                    continue;
                }

                tradeHistory.Add(record);
                nextTradeId = Mathf.Max(nextTradeId, record.Id + 1);
                recovered++;
            }

            if (tradeHistory.Count > 300)
            {
                // Only over the cap is history sorted by close time and trimmed to the 300 most
                // recently closed records.
                tradeHistory.Sort((left, right) => left.ClosedAt.CompareTo(right.ClosedAt));
                tradeHistory.RemoveRange(0, tradeHistory.Count - 300);
            }

            return recovered;
        }

        private bool TryBuildTradeRecordFromSnapshot(string path, out TradeRecord record)
        {
            // Missing ids, blank symbols and non-positive prices reject the file; any read or
            // parse exception logs a warning and returns false.
            record = default(TradeRecord);
            try
            {
                var snapshot = JsonUtility.FromJson<MarketSimulator.ChartReplaySnapshot>(File.ReadAllText(path));
                if (snapshot == null ||
                    snapshot.TradeId <= 0 ||
                    string.IsNullOrWhiteSpace(snapshot.Symbol) ||
                    snapshot.EntryPrice <= 0f ||
                    snapshot.ExitPrice <= 0f)
                {
                    return false;
                }

                var closedAt = ParseSnapshotDate(snapshot.ClosedAtIso, path, true);
                var openedAt = ParseSnapshotDate(snapshot.OpenedAtIso, path, false);
                // An open time later than the close time is clamped to the close time.
                if (openedAt > closedAt)
                {
                    openedAt = closedAt;
                }

                // Missing values fall back to current defaults, and notional is derived from them;
                // for example, margin 20 at leverage 5 gives 100.
                float margin = snapshot.MarginUsd > 0f ? snapshot.MarginUsd : defaultOrderMarginUsd;
                int leverage = snapshot.Leverage > 0 ? snapshot.Leverage : defaultLeverage;
                float notional = snapshot.NotionalUsd > 0f ? snapshot.NotionalUsd : margin * leverage;
                float pnl = snapshot.PnlUsd;
                // PnL is rebuilt only when both stored PnL and percent are zero. For example, a
                // short with notional 100, entry 50 and exit 45 gives size 2 and (45 − 50) × 2 ×
                // −1 = 10; fees are not subtracted.
                if (Mathf.Approximately(pnl, 0f) && snapshot.PnlPercent == 0f)
                {
                    float sign = snapshot.IsLong ? 1f : -1f;
                    float positionSize = notional / snapshot.EntryPrice;
                    pnl = (snapshot.ExitPrice - snapshot.EntryPrice) * positionSize * sign;
                }

                // The percent is always recomputed from the nominal price move, ignoring the
                // snapshot's stored percent.
                float pnlPercent = CalculateNominalPriceMovePercent(
                    snapshot.IsLong,
                    snapshot.EntryPrice,
                    snapshot.ExitPrice);
                string reason = string.IsNullOrWhiteSpace(snapshot.Reason)
                    ? InferSnapshotCloseReason(snapshot.IsLong, snapshot.EntryPrice, snapshot.ExitPrice)
                    : snapshot.Reason.Trim().ToUpperInvariant();

                record = new TradeRecord(
                    snapshot.TradeId,
                    NormalizeSymbol(snapshot.Symbol),
                    snapshot.IsLong,
                    snapshot.EntryPrice,
                    snapshot.ExitPrice,
                    margin,
                    notional,
                    leverage,
                    pnl,
                    pnlPercent,
                    snapshot.FeeUsd,
                    reason,
                    openedAt,
                    closedAt,
                    snapshot.EntryVisualIndex,
                    snapshot.ExitVisualIndex,
                    snapshot.EntryDumpRebound,
                    snapshot.EntryScamRisk,
                    snapshot.EntryDumpQualityV2,
                    snapshot.ExitDumpRebound,
                    snapshot.ExitScamRisk,
                    snapshot.ExitDumpQualityV2,
                    snapshot.EntryTiltRisk,
                    snapshot.ExitTiltRisk,
                    snapshot.IsReal,
                    snapshot.EntryOrderKind,
                    snapshot.ExitOrderKind,
                    null,
                    null,
                    null);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Trade history snapshot recovery failed: " + ex.GetType().Name + " " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Tries the ISO text with round-trip kind first. Next it tries the file-name suffix after
        /// the last "_20", parsed as yyyyMMddTHHmmss in UTC and converted to local time. Otherwise
        /// it uses the file's last-write time.
        /// </summary>
        private static DateTime ParseSnapshotDate(string iso, string path, bool closed)
        {
            DateTime parsed;
            if (!string.IsNullOrWhiteSpace(iso) &&
                DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            {
                return parsed;
            }

            var stem = Path.GetFileNameWithoutExtension(path);
            int underscore = stem.LastIndexOf("_20", StringComparison.Ordinal);
            if (underscore >= 0 &&
                DateTime.TryParseExact(
                    stem.Substring(underscore + 1),
                    "yyyyMMddTHHmmss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal,
                    out parsed))
            {
                return parsed.ToLocalTime();
            }

            return closed ? File.GetLastWriteTime(path) : File.GetLastWriteTime(path);
        }

        private static string InferSnapshotCloseReason(bool isLong, float entryPrice, float exitPrice)
        {
            // A zero price move counts as "TP"; only a move against the trade's direction gives
            // "SL".
            float sign = isLong ? 1f : -1f;
            var nominalMove = (exitPrice - entryPrice) * sign;
            if (nominalMove >= 0f)
            {
                return "TP";
            }

            return "SL";
        }

        private static string BuildTradeIdentityKey(int id, string symbol)
        {
            // Produces keys such as "42|BTCUSDT", so the same id on different symbols stays
            // distinct.
            return id.ToString(CultureInfo.InvariantCulture) + "|" + NormalizeSymbol(symbol);
        }

        /// <summary>
        /// Resets ids to 1 and raises them past the largest given id, and clears runtime trace
        /// keys. A null list empties history. The list is not capped at 300 here.
        /// </summary>
        public void ReplaceTradeHistory(IList<TradeRecord> records)
        {
            tradeHistory.Clear();
            runtimeTradeTraceKeys.Clear();
            nextTradeId = 1;
            if (records != null)
            {
                for (int i = 0; i < records.Count; i++)
                {
                    tradeHistory.Add(records[i]);
                    nextTradeId = Mathf.Max(nextTradeId, records[i].Id + 1);
                }
            }

            if (dataStore != null)
            {
                dataStore.ReplaceTradeRecords(tradeHistory);
            }

            RecalculateTotals();
            LogOperation("TRADE_HISTORY_REPLACED count=" + tradeHistory.Count.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Clears the closed-trade history in memory and in the user data store.
        /// </summary>
        public void ClearTradeHistory()
        {
            // Passing an empty list also sets nextTradeId back to 1, so new trade ids restart from
            // 1.
            ReplaceTradeHistory(new List<TradeRecord>(0));
        }
    }
}
