/*
 * Persists and restores the terminal's trade state through a settings store, with the open-trade
 * snapshot and trade settings each kept as one JSON string. LoadOpenTradeState rebuilds open and
 * pending-accounting trades from that snapshot, while SaveOpenTradeState writes them back and
 * skips the write when the JSON is unchanged. LoadTradeSettings and SaveTradeSettings do the same
 * for sizing, stop, take-profit and fee settings, clamping every loaded value into range.
 * Trade-history CSV migration, chart snapshot checks, operation logging and order sounds share the
 * same partial class and its fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lynx.ChartData.Canonical;
using Lynx.Cache.Streaming;
using Lynx.ChartData.Contracts;
using Lynx.Trading.Contracts;
using Lynx.Trading;
using Lynx.TradingAdapters.Bybit;
using Lynx.TradingV2;
using UnityEngine;
using UnityEngine.Serialization;

namespace TickTerminalBench
{
    public sealed partial class TradeStateSimulator : MonoBehaviour
    {
        /// <summary>
        /// Holds the serialized state shared by the partial class; the lists and sets below are
        /// filled on load and read on save, so they must stay allocated and are never replaced.
        /// </summary>
        readonly HashSet<string> detachedOrderCharts = new HashSet<string>();
        public ChaseSettings chaseSettings = new ChaseSettings();
        readonly Dictionary<int, ChaseEntry> paperChases = new Dictionary<int, ChaseEntry>();
        readonly List<ContractDealLifetime> contractDealLifetimes = new List<ContractDealLifetime>();
        /// <summary>
        /// Compares inputs by ordinal, so entries that differ only in case or culture are kept
        /// apart.
        /// </summary>
        readonly HashSet<string> currentProcessDealInputs = new HashSet<string>(StringComparer.Ordinal);
        public float EmulationMakerFeePercent { get; private set; } = 0.02f;
        public float EmulationTakerFeePercent { get; private set; } = 0.055f;
        readonly HashSet<string> marketEntryRequests = new HashSet<string>();
        readonly List<RealOrderStateManager.RealOrderState> visibleRealLimits = new List<RealOrderStateManager.RealOrderState>();
        readonly HashSet<string> cancellingSymbols = new HashSet<string>();
        readonly List<LimitPlacementVisual> placementVisuals = new List<LimitPlacementVisual>();
        readonly Dictionary<string, LimitMoveIntent> limitMoves = new Dictionary<string, LimitMoveIntent>();
        int rewardFeeHistoryCount = -1;
        public RiskSizingSettings riskSizingSettings = new RiskSizingSettings();
        public bool SmartTakeProfitEnabled { get; private set; } = true;
        public float startingBalanceUsd = 1000f;
        public float balanceUsd = 1000f;
        public float defaultTakeProfitPercent = 0.25f;
        public float defaultStopLossPercent = 0.15f;
        public float limitStopLossPercent = 0.15f;
        /// <summary>
        /// FormerlySerializedAs lets Unity read values saved under the old field name into this
        /// field, so scenes and prefabs keep their margin after the rename.
        /// </summary>
        [SerializeField] [FormerlySerializedAs("defaultOrderMarginUsd")] float emulationOrderMarginUsd = 10f;
        [SerializeField] [FormerlySerializedAs("defaultLeverage")] int emulationOrderLeverage = 10;
        float realOrderMarginUsd = 10f;
        int realOrderLeverage = 10;
        public float trailingStopActivationPercent = 0.25f;
        public float trailingStopDistancePercent = 0.12f;
        public float tpDecayAfterSeconds = 30f;
        public float tpDecayToPercent = 0.08f;
        public float tpDecayDurationSeconds = 120f;
        public float smartStopLossLookbackSeconds = 60f;
        public float smartStopLossBufferPercent = 0.05f;
        public float smartStopLossMaxRiskPercent = 1.5f;
        public string ExecutionBlockReason { get; private set; } = "Waiting for order book";
        readonly List<float> manualLevels = new List<float>(24);
        readonly List<PaperOrder> pendingLimits = new List<PaperOrder>(24);
        readonly List<PaperTrade> pendingAccountingTrades = new List<PaperTrade>();
        readonly List<PaperTrade> activeTrades = new List<PaperTrade>(16);
        readonly List<PaperOrder> visiblePendingLimits = new List<PaperOrder>(24);
        readonly List<PaperTrade> visibleActiveTrades = new List<PaperTrade>(16);
        readonly List<TradeRecord> tradeHistory = new List<TradeRecord>(256);
        readonly Dictionary<string, TradeTraceContext> runtimeTradeTraceKeys = new Dictionary<string, TradeTraceContext>();
        /// <summary>
        /// Next id handed to a new paper trade or order; loading raises it past every restored id
        /// so new ids never collide with saved ones.
        /// </summary>
        int nextTradeId = 1;
        /// <summary>
        /// Last JSON written for trade settings; saving compares against it and skips writes of
        /// identical text.
        /// </summary>
        string lastSavedTradeSettingsJson = string.Empty;
        /// <summary>
        /// Last JSON that was written successfully for the open-trade snapshot, used the same way
        /// as the settings copy above.
        /// </summary>
        string lastSavedOpenTradeStateJson = string.Empty;
        readonly Dictionary<string, RealOrderStateManager.RealOrderStatus> soundOrderStates = new Dictionary<string, RealOrderStateManager.RealOrderStatus>();

        /// <summary>
        /// Marked Serializable so JsonUtility writes it inside the open-trade snapshot's
        /// ContractDeals list; the Entries and Closes lists start empty, never null, on a new
        /// instance.
        /// </summary>
        [Serializable]
        internal sealed class ContractDealLifetime
        {
            public string Scope;
            public string Cycle;
            public string QueryAnchor;
            public string Binding;
            public bool IsLong;
            public bool EntrySoundConsumed;
            public bool OutcomeEffectsConsumed;
            public bool Completed;
            public bool ExposureEnded;
            public string QueryEnd;
            public int Mode;
            public List<ContractDealStoredOrder> Entries = new List<ContractDealStoredOrder>();
            public List<ContractDealStoredOrder> Closes = new List<ContractDealStoredOrder>();
        }

        /// <summary>
        /// Serializable so JsonUtility can store it in the Entries and Closes lists of a deal
        /// lifetime.
        /// </summary>
        [Serializable]
        internal sealed class ContractDealStoredOrder
        {
            public string Logical;
            public string Native;
            public string Client;
            public string Filled;
        }

        /// <summary>
        /// Rebuilds trades from the stored snapshot. A missing or empty setting leaves every list
        /// untouched, and a parse failure only logs a warning, keeping whatever was already loaded.
        /// </summary>
        void LoadOpenTradeState()
        {
            string json = dataStore?.GetSetting("open_trade_state_json", string.Empty);
            if (string.IsNullOrEmpty(json))
                return;
            try
            {
                var state = JsonUtility.FromJson<OpenTradeStateStore>(json);
                // Deal lifetimes are appended without clearing the list first, and null entries
                // are dropped.
                if (state?.ContractDeals != null)
                    contractDealLifetimes.AddRange(state.ContractDeals.Where(item => item != null));
                if (state == null)
                    return;
                // The three lists are cleared only after the JSON parsed to a non-null object, so
                // a corrupt snapshot never wipes the current state.
                pendingLimits.Clear();
                activeTrades.Clear();
                pendingAccountingTrades.Clear();
                // Saved limit orders are not put back in pendingLimits; each valid one is logged
                // as cancelled, and only its id is used to advance nextTradeId.
                if (state.PendingLimits != null)
                    for (int i = 0; i < state.PendingLimits.Count; i++)
                    {
                        var order = state.PendingLimits[i];
                        if (order == null || string.IsNullOrEmpty(order.Symbol) || order.Price <= 0f)
                            continue;
                        LogOperation($"LIMIT_CANCEL id={order.Id} symbol={NormalizeSymbol(order.Symbol)} reason=restart_requires_new_order");
                        nextTradeId = Mathf.Max(nextTradeId, order.Id + 1);
                    }
                if (state.ActiveTrades != null)
                    for (int i = 0; i < state.ActiveTrades.Count; i++)
                    {
                        var data = state.ActiveTrades[i];
                        // Skips entries with no symbol, a non-positive entry price or a
                        // non-positive size, since the later fallbacks derive prices from
                        // EntryPrice.
                        if (data == null || string.IsNullOrEmpty(data.Symbol) || data.EntryPrice <= 0f || data.PositionSize <= 0f)
                            continue;
                        var trade = new PaperTrade
                        {
                            ContractScope = data.ContractScope,
                            ContractCycle = data.ContractCycle,
                            ContractAccountingPending = data.PendingAccounting && !string.IsNullOrEmpty(data.ContractScope),
                        };
                        trade.Id = data.Id;
                        trade.Symbol = NormalizeSymbol(data.Symbol);
                        trade.IsLong = data.IsLong;
                        trade.EntryPrice = data.EntryPrice;
                        trade.EntryVisualIndex = data.EntryVisualIndex;
                        trade.TakeProfitPrice = data.TakeProfitPrice;
                        trade.StopLossPrice = data.StopLossPrice;
                        trade.InitialTakeProfitPrice = data.InitialTakeProfitPrice;
                        trade.InitialStopLossPrice = data.InitialStopLossPrice;
                        // A missing best price starts at the entry price so trailing logic has a
                        // reference point.
                        trade.BestPrice = data.BestPrice > 0f ? data.BestPrice : data.EntryPrice;
                        trade.PositionSize = data.PositionSize;
                        trade.MarginUsd = data.MarginUsd;
                        trade.NotionalUsd = data.NotionalUsd;
                        // Leverage is kept between 1 and 100; for example a stored 0 becomes 1 and
                        // 150 becomes 100.
                        trade.Leverage = Mathf.Clamp(data.Leverage, 1, 100);
                        // An unparseable open time falls back to the current trading clock.
                        trade.OpenedAt = TryParseDateTime(data.OpenedAt, out DateTime openedAt) ? openedAt : TradingNow;
                        trade.IsReal = data.IsReal;
                        trade.EntryOrderKind = data.EntryOrderKind;
                        trade.TrainingAccountId = data.TrainingAccountId;
                        trade.TrainingEventId = data.TrainingEventId;
                        // The save step writes NaN fees as 0 plus a ContractFeeUnknown flag; here
                        // NaN comes back only when that flag is set and the trade has a contract
                        // scope.
                        trade.FeeUsd = data.ContractFeeUnknown && !string.IsNullOrEmpty(data.ContractScope) ? float.NaN : data.FeeUsd;
                        trade.EntryDumpRebound = data.EntryDumpRebound;
                        trade.EntryScamRisk = data.EntryScamRisk;
                        trade.EntryDumpQualityV2 = data.EntryDumpQualityV2;
                        trade.EntryTiltRisk = data.EntryTiltRisk;
                        trade.ManualTakeProfitOverride = data.ManualTakeProfitOverride;
                        trade.TrailingHotKey = data.TrailingHotKey;
                        trade.DecayHotKey = data.DecayHotKey;
                        trade.DecayStartedAt = TryParseDateTime(data.DecayStartedAt, out DateTime decayStartedAt) ? decayStartedAt : default;
                        // Entry metrics are captured fresh only when all three stored values are
                        // zero or below.
                        if (trade.EntryDumpRebound <= 0f && trade.EntryScamRisk <= 0f && trade.EntryDumpQualityV2 <= 0f)
                            CaptureKeyMetrics(trade.Symbol, out trade.EntryDumpRebound, out trade.EntryScamRisk, out trade.EntryDumpQualityV2);
                        // Missing initial targets fall back to the current target and, failing
                        // that, to the entry price.
                        if (trade.InitialTakeProfitPrice <= 0f)
                            trade.InitialTakeProfitPrice = trade.TakeProfitPrice > 0f ? trade.TakeProfitPrice : trade.EntryPrice;
                        if (trade.InitialStopLossPrice <= 0f)
                            trade.InitialStopLossPrice = trade.StopLossPrice > 0f ? trade.StopLossPrice : trade.EntryPrice;
                        // Example: with defaultTakeProfitPercent 0.25 the factor is 0.0025, so a
                        // long entered at 100 gets a take profit of 100.25 and a short gets 99.75;
                        // the Max keeps the short factor positive even at 100 percent.
                        if (trade.TakeProfitPrice <= 0f)
                        {
                            float fallbackFraction = defaultTakeProfitPercent * 0.01f;
                            trade.TakeProfitPrice = trade.IsLong ? trade.EntryPrice * (1f + fallbackFraction) : trade.EntryPrice * Mathf.Max(0.0001f, 1f - fallbackFraction);
                        }
                        // Mirrors the take-profit fallback: with 0.15 percent a long at 100 gets a
                        // stop at 99.85 and a short gets 100.15.
                        if (trade.StopLossPrice <= 0f)
                        {
                            float fallbackFraction = defaultStopLossPercent * 0.01f;
                            trade.StopLossPrice = trade.IsLong ? trade.EntryPrice * Mathf.Max(0.0001f, 1f - fallbackFraction) : trade.EntryPrice * (1f + fallbackFraction);
                        }
                        // Any trade with a pending-accounting flag, a contract scope or a snapshot
                        // that passes the validity check goes to the pending-accounting list
                        // instead of the active list, and is marked as waiting for exit execution.
                        if (data.PendingAccounting || !string.IsNullOrEmpty(data.ContractScope) || IsValidPendingAccountingSnapshot(data.PendingAccountingSnapshot, trade.Symbol))
                        {
                            trade.WaitingExitExecution = true;
                            trade.PendingAccountingSnapshot = data.PendingAccountingSnapshot;
                            // Asks the snapshot's recovery to confirm the position again after the
                            // restart.
                            if (trade.PendingAccountingSnapshot != null) trade.PendingAccountingSnapshot.RecoveryNeedsPosition = true;
                            trade.AccountingAccount = data.AccountingAccount;
                            pendingAccountingTrades.Add(trade);
                        }
                        else
                        {
                            // Trades with none of those markers go back to the active list; real
                            // ones also get a log line so they can be checked against the
                            // exchange.
                            activeTrades.Add(trade);
                            if (trade.IsReal)
                                LogOperation($"RESTORED_POSITION_REQUIRES_VERIFICATION id={trade.Id} symbol={trade.Symbol} emptyAccountingSnapshot={data.PendingAccountingSnapshot != null}");
                        }
                        nextTradeId = Mathf.Max(nextTradeId, data.Id + 1);
                    }
                // Keeps pending limits ordered by price, which the cleared list above satisfies at
                // once.
                pendingLimits.Sort((a, b) => a.Price.CompareTo(b.Price));
                LogOperation($"OPEN_TRADE_STATE_LOADED active={activeTrades.Count.ToString(CultureInfo.InvariantCulture)} limits={pendingLimits.Count.ToString(CultureInfo.InvariantCulture)} pendingAccounting={pendingAccountingTrades.Count}");
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Open trade state load failed: {exception.Message}");
            }
        }

        /// <summary>
        /// Writes active and pending-accounting trades, deal lifetimes and pending limits as one
        /// JSON object. Does nothing without a data store, and skips the write when the JSON
        /// matches the last successful save.
        /// </summary>
        void SaveOpenTradeState()
        {
            if (dataStore == null) return;
            var state = new OpenTradeStateStore();
            state.ContractDeals.AddRange(contractDealLifetimes);
            for (int i = 0; i < pendingLimits.Count; i++)
            {
                var order = pendingLimits[i];
                // Chase orders are left out of the snapshot, so they are not among the limits
                // logged as cancelled on the next load.
                if (IsPaperChase(order.Id)) continue;
                state.PendingLimits.Add(new PaperOrderState
                {
                    Id = order.Id,
                    Symbol = order.Symbol,
                    IsLong = order.IsLong,
                    Price = order.Price,
                    MarginUsd = order.MarginUsd,
                    Leverage = order.Leverage
                });
            }
            // Both trade lists go into one ActiveTrades array; the PendingAccounting flag below
            // tells the loader which list each entry came from.
            var recoverable = new List<PaperTrade>(activeTrades);
            recoverable.AddRange(pendingAccountingTrades);
            for (int i = 0; i < recoverable.Count; i++)
            {
                var trade = recoverable[i];
                state.ActiveTrades.Add(new PaperTradeState
                {
                    ContractScope = trade.ContractScope,
                    ContractCycle = trade.ContractCycle,
                    ContractFeeUnknown = float.IsNaN(trade.FeeUsd),
                    PendingAccounting = pendingAccountingTrades.Contains(trade),
                    PendingAccountingSnapshot = trade.PendingAccountingSnapshot,
                    AccountingAccount = trade.AccountingAccount,
                    Id = trade.Id,
                    Symbol = trade.Symbol,
                    IsLong = trade.IsLong,
                    EntryPrice = trade.EntryPrice,
                    EntryVisualIndex = trade.EntryVisualIndex,
                    TakeProfitPrice = trade.TakeProfitPrice,
                    StopLossPrice = trade.StopLossPrice,
                    InitialTakeProfitPrice = trade.InitialTakeProfitPrice,
                    InitialStopLossPrice = trade.InitialStopLossPrice,
                    BestPrice = trade.BestPrice,
                    PositionSize = trade.PositionSize,
                    MarginUsd = trade.MarginUsd,
                    NotionalUsd = trade.NotionalUsd,
                    Leverage = trade.Leverage,
                    OpenedAt = trade.OpenedAt.ToString("O", CultureInfo.InvariantCulture),
                    IsReal = trade.IsReal,
                    EntryOrderKind = trade.EntryOrderKind,
                    TrainingAccountId = trade.TrainingAccountId,
                    TrainingEventId = trade.TrainingEventId,
                    FeeUsd = float.IsNaN(trade.FeeUsd) ? 0f : trade.FeeUsd,
                    EntryDumpRebound = trade.EntryDumpRebound,
                    EntryScamRisk = trade.EntryScamRisk,
                    EntryDumpQualityV2 = trade.EntryDumpQualityV2,
                    EntryTiltRisk = trade.EntryTiltRisk,
                    ManualTakeProfitOverride = trade.ManualTakeProfitOverride,
                    TrailingHotKey = trade.TrailingHotKey,
                    DecayHotKey = trade.DecayHotKey,
                    DecayStartedAt = trade.DecayStartedAt.ToString("O", CultureInfo.InvariantCulture)
                });
            }
            var json = JsonUtility.ToJson(state);
            // Unchanged JSON returns before any write, so calling this often costs only the
            // serialization.
            if (json == lastSavedOpenTradeStateJson) return;
            try
            {
                // lastSavedOpenTradeStateJson is updated only after the write succeeds, so a
                // failed save is retried on the next call even with the same JSON.
                dataStore.WriteSettingAtomic("open_trade_state_json", json);
                lastSavedOpenTradeStateJson = json;
                openTradeStateSaveError = null;
            }
            catch (Exception exception)
            {
                // The failure is kept as text in openTradeStateSaveError, which a later successful
                // save clears, and sent to telemetry instead of being thrown.
                openTradeStateSaveError = "Cannot save pending trade state: " + exception.GetType().Name;
                ChartTelemetry.Log("open_trade_state_save_failed", CurrentSymbol(), openTradeStateSaveError);
            }
        }

        /// <summary>
        /// Rejects a recorded chart whose ticks cannot support the trade's drawn span. reason stays
        /// empty when the check passes.
        /// </summary>
        static bool IsTradeChartSnapshotValid(TradeRecord record, MarketSimulator.ChartReplaySnapshot snapshot, out string reason)
        {
            reason = string.Empty;
            if (snapshot == null || snapshot.Ticks == null || snapshot.Ticks.Count < 2) { reason = "too_few_ticks"; return false; }
            if (record.EntryPrice <= 0f || record.ExitPrice <= 0f || float.IsNaN(record.EntryVisualIndex) || float.IsNaN(record.ExitVisualIndex) ||
                float.IsInfinity(record.EntryVisualIndex) || float.IsInfinity(record.ExitVisualIndex)) { reason = "invalid_trade_geometry"; return false; }
            // Only ticks with a positive time count; if none have one, first stays above last and
            // the time span becomes 0.
            long first = long.MaxValue, last = long.MinValue;
            for (int i = 0; i < snapshot.Ticks.Count; i++)
            {
                long t = snapshot.Ticks[i].TimeMs;
                if (t > 0) { first = Math.Min(first, t); last = Math.Max(last, t); }
            }
            long timeSpan = first <= last ? last - first : 0L;
            float visualSpan = Mathf.Abs(record.ExitVisualIndex - record.EntryVisualIndex);
            // Example: ticks covering 800 ms while entry and exit are 600 visual units apart fail
            // with visual_span_without_time_span; 1000 ms or more, or a span of 500 or less,
            // passes.
            if (timeSpan < 1000L && visualSpan > 500f) { reason = "visual_span_without_time_span"; return false; }
            return true;
        }

        /// <summary>
        /// Rewrites the trade-history CSV in place so older files match the current header. The
        /// whole file is read and written back, and any IO error only logs a warning.
        /// </summary>
        void MigrateTradeHistoryCsv()
        {
            try
            {
                var lines = File.ReadAllLines(tradeHistoryPath);
                if (lines.Length == 0)
                    return;
                // Column presence is judged from header text alone; the file is left as is only
                // when all five newer column names are already there.
                bool hasFee = lines[0].Contains("fee_usd");
                bool hasTilt = lines[0].Contains("entry_tilt_risk");
                bool hasRealFlag = lines[0].Contains("is_real");
                if (hasFee && hasTilt && hasRealFlag && lines[0].Contains("entry_order_kind") && lines[0].Contains("exit_order_kind"))
                    return;
                // The header is always replaced with the full current header, even if some rows
                // keep fewer fields.
                lines[0] = TradeCsvHeader();
                for (int i = 1; i < lines.Length; i++)
                {
                    var fields = lines[i].Split(',');
                    // A 15-field row predates fees: a "0" fee goes after pnl_percent, then eight
                    // zero metric columns and "EMU", making 25 fields through is_real.
                    if (!hasFee && fields.Length == 15)
                        lines[i] = string.Join(",", new[]
                        {
                            fields[0], fields[1], fields[2], fields[3], fields[4], fields[5], fields[6], fields[7], fields[8], fields[9],
                            fields[10], fields[11], "0", fields[12], fields[13], fields[14],
                            "0", "0", "0", "0", "0", "0", "0", "0", "EMU"
                        });
                    // Older rows without tilt columns get the two tilt columns appended at the end.
                    else if (!hasTilt && fields.Length >= 22)
                        lines[i] = lines[i] + ",0,0";
                    // Counts fields on the line as already changed above; for example a 22-field
                    // row that just got ",0,0" has 24 fields and then gets ",EMU" as the 25th.
                    if (!hasRealFlag && fields.Length != 15 && lines[i].Split(',').Length >= 24) lines[i] = lines[i] + ",EMU";
                }
                File.WriteAllLines(tradeHistoryPath, lines);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Trade history migration failed: {exception.Message}");
            }
        }

        /// <summary>
        /// Thirty columns in the order the migration and the CSV rows use; changing the order or
        /// names also changes which headers the migration treats as current.
        /// </summary>
        static string TradeCsvHeader()
        {
            return "id,symbol,side,opened_at,closed_at,entry_price,exit_price,margin_usd,notional_usd,leverage,pnl_usd,pnl_percent,fee_usd,reason,entry_visual_index,exit_visual_index,entry_dump_rebound,entry_scam_risk,entry_dump_quality_v2,exit_dump_rebound,exit_scam_risk,exit_dump_quality_v2,entry_tilt_risk,exit_tilt_risk,is_real,entry_order_kind,exit_order_kind,contract_scope,contract_cycle,contract_exchange";
        }

        /// <summary>
        /// Sends one message to the command trace, telemetry and the data store, then appends it
        /// with an ISO timestamp to the journal file when a path is set.
        /// </summary>
        void LogOperation(string message)
        {
            OrderCommandTrace.Note("trade_state", message);
            ChartTelemetry.Log("trade_operation", CurrentSymbol(), message);
            dataStore?.AppendOperation(message);
            if (string.IsNullOrEmpty(operationLogPath))
                return;
            // A failed journal write only logs a warning, so the trade operation that logged it
            // goes on.
            try { TradingJournal.Append(operationLogPath, TradingNow.ToString("O", CultureInfo.InvariantCulture) + " " + message + "\n", ""); }
            catch (Exception exception) { Debug.LogWarning("Legacy operation log write failed: " + exception.GetType().Name + " " + exception.Message); }
        }

        /// <summary>
        /// Applies stored trade settings, clamping each into range. With no stored JSON it saves
        /// the current defaults instead, and a parse error keeps the current values.
        /// </summary>
        void LoadTradeSettings()
        {
            string json = dataStore?.GetSetting("trade_settings_json", string.Empty);
            if (string.IsNullOrEmpty(json))
            {
                SaveTradeSettings();
                return;
            }
            try
            {
                var settings = JsonUtility.FromJson<TradeSettingsStore>(json);
                // A null result returns without touching lastSavedTradeSettingsJson.
                if (settings == null)
                    return;
                // A non-positive stored balance falls back to the starting balance.
                balanceUsd = settings.BalanceUsd > 0f ? settings.BalanceUsd : startingBalanceUsd;
                riskSizingSettings = settings.RiskSizing ?? new RiskSizingSettings();
                // An invalid or missing chase block is replaced by fresh defaults, never kept
                // partly.
                chaseSettings = settings.Chase != null && settings.Chase.Valid ? settings.Chase : new ChaseSettings();
                // Stores without the HasSmartTakeProfitSetting flag count as enabled, so only an
                // explicit saved false turns it off.
                SmartTakeProfitEnabled = !settings.HasSmartTakeProfitSetting || settings.SmartTakeProfitEnabled;
                defaultTakeProfitPercent = Mathf.Clamp(settings.DefaultTakeProfitPercent, 0.01f, 100f);
                defaultStopLossPercent = Mathf.Clamp(settings.DefaultStopLossPercent, 0.01f, 100f);
                // A non-positive limit stop loss takes the default stop loss percent just loaded.
                limitStopLossPercent = settings.LimitStopLossPercent > 0f ? Mathf.Clamp(settings.LimitStopLossPercent, 0.01f, 100f) : defaultStopLossPercent;
                RestoreOrderProfiles(settings);
                // The saved selection applies only when the store carries mode version 1;
                // otherwise realExecutionSelection keeps its value.
                if (settings.ExecutionModeVersion == 1) realExecutionSelection = settings.RealExecutionSelected;
                RestoreEmulationFees(settings);
                trailingStopEnabled = settings.TrailingStopEnabled;
                trailingStopActivationPercent = Mathf.Clamp(settings.TrailingStopActivationPercent, 0.01f, 25f);
                trailingStopDistancePercent = Mathf.Clamp(settings.TrailingStopDistancePercent, 0.01f, 25f);
                tpDecayEnabled = settings.TpDecayEnabled;
                tpDecayAfterSeconds = Mathf.Clamp(settings.TpDecayAfterSeconds, 0f, 86400f);
                tpDecayToPercent = Mathf.Clamp(settings.TpDecayToPercent, 0.01f, 100f);
                tpDecayDurationSeconds = Mathf.Clamp(settings.TpDecayDurationSeconds, 1f, 86400f);
                smartStopLossEnabled = settings.SmartStopLossEnabled;
                // Zero or negative lookback and max-risk values keep the current field values;
                // positive ones are clamped, so a lookback of 2 becomes 5 seconds.
                smartStopLossLookbackSeconds = settings.SmartStopLossLookbackSeconds > 0f ? Mathf.Clamp(settings.SmartStopLossLookbackSeconds, 5f, 3600f) : smartStopLossLookbackSeconds;
                // The buffer accepts 0, so only a negative stored value keeps the current buffer.
                smartStopLossBufferPercent = settings.SmartStopLossBufferPercent >= 0f ? Mathf.Clamp(settings.SmartStopLossBufferPercent, 0f, 5f) : smartStopLossBufferPercent;
                smartStopLossMaxRiskPercent = settings.SmartStopLossMaxRiskPercent > 0f ? Mathf.Clamp(settings.SmartStopLossMaxRiskPercent, 0.01f, 25f) : smartStopLossMaxRiskPercent;
                // Records the normalised settings as already saved, so a SaveTradeSettings call
                // right after loading writes nothing until a value changes.
                lastSavedTradeSettingsJson = JsonUtility.ToJson(BuildTradeSettingsStore());
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"Trade settings load failed: {exception.Message}");
            }
        }

        /// <summary>
        /// Writes settings only when their JSON differs from the last copy; the copy is updated
        /// before the write.
        /// </summary>
        void SaveTradeSettings()
        {
            if (dataStore == null)
                return;
            string json = JsonUtility.ToJson(BuildTradeSettingsStore());
            if (json == lastSavedTradeSettingsJson)
                return;
            lastSavedTradeSettingsJson = json;
            dataStore.SetSetting("trade_settings_json", json);
        }

        /// <summary>
        /// Sets the real and emulation margin and leverage. Stores older than profile version 1
        /// give both profiles the legacy default margin and leverage.
        /// </summary>
        void RestoreOrderProfiles(TradeSettingsStore settings)
        {
            // Accepts a finite margin of at least 0.01, capped at 1e12; anything else, NaN for
            // example, returns the fallback.
            float CleanMargin(float value, float fallback) => float.IsFinite(value) && value >= 0.01f ? Mathf.Clamp(value, 0.01f, 1000000000000f) : fallback;
            float migratedMargin = CleanMargin(settings.DefaultOrderMarginUsd, 10f);
            // Legacy leverage is clamped to 1..20, so a missing legacy value of 0 becomes 1.
            int migratedLeverage = Mathf.Clamp(settings.DefaultLeverage, 1, 20);
            bool profilesExist = settings.OrderProfilesVersion >= 1;
            realOrderMarginUsd = profilesExist ? CleanMargin(settings.RealOrderMarginUsd, migratedMargin) : migratedMargin;
            emulationOrderMarginUsd = profilesExist ? CleanMargin(settings.EmulationOrderMarginUsd, migratedMargin) : migratedMargin;
            // A profile leverage of 0 or below falls back to the legacy value; positive ones are
            // clamped to 1..20.
            realOrderLeverage = profilesExist && settings.RealOrderLeverage > 0 ? Mathf.Clamp(settings.RealOrderLeverage, 1, 20) : migratedLeverage;
            emulationOrderLeverage = profilesExist && settings.EmulationOrderLeverage > 0 ? Mathf.Clamp(settings.EmulationOrderLeverage, 1, 20) : migratedLeverage;
        }

        /// <summary>
        /// Builds the snapshot that both save and the post-load comparison serialize, so any field
        /// added here changes what counts as unchanged.
        /// </summary>
        TradeSettingsStore BuildTradeSettingsStore()
        {
            return new TradeSettingsStore
            {
                BalanceUsd = TrainingStackRequired ? ordinaryEmulationBalance : balanceUsd,
                Chase = chaseSettings.Copy(),
                RiskSizing = riskSizingSettings,
                DefaultTakeProfitPercent = defaultTakeProfitPercent,
                HasSmartTakeProfitSetting = true,
                SmartTakeProfitEnabled = SmartTakeProfitEnabled,
                DefaultStopLossPercent = defaultStopLossPercent,
                LimitStopLossPercent = limitStopLossPercent,
                DefaultOrderMarginUsd = realOrderMarginUsd,
                DefaultLeverage = realOrderLeverage,
                EmulationFeesVersion = 1,
                EmulationMakerFeePercent = EmulationMakerFeePercent,
                EmulationTakerFeePercent = EmulationTakerFeePercent,
                OrderProfilesVersion = 1,
                ExecutionModeVersion = 1,
                RealExecutionSelected = RealExecutionSelected,
                RealOrderMarginUsd = realOrderMarginUsd,
                RealOrderLeverage = realOrderLeverage,
                EmulationOrderMarginUsd = emulationOrderMarginUsd,
                EmulationOrderLeverage = emulationOrderLeverage,
                TrailingStopEnabled = trailingStopEnabled,
                TrailingStopActivationPercent = trailingStopActivationPercent,
                TrailingStopDistancePercent = trailingStopDistancePercent,
                TpDecayEnabled = tpDecayEnabled,
                TpDecayAfterSeconds = tpDecayAfterSeconds,
                TpDecayToPercent = tpDecayToPercent,
                TpDecayDurationSeconds = tpDecayDurationSeconds,
                SmartStopLossEnabled = smartStopLossEnabled,
                SmartStopLossLookbackSeconds = smartStopLossLookbackSeconds,
                SmartStopLossBufferPercent = smartStopLossBufferPercent,
                SmartStopLossMaxRiskPercent = smartStopLossMaxRiskPercent
            };
        }

        /// <summary>
        /// Prints with a dot decimal and at most eight decimals, dropping trailing zeros: 0.25f
        /// gives "0.25".
        /// </summary>
        static string FormatFloat(float value)
        {
            return value.ToString("0.########", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns false for null, empty or malformed text, leaving result at default;
        /// RoundtripKind reads back strings written with the "O" format together with their kind.
        /// </summary>
        static bool TryParseDateTime(string value, out DateTime result)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out result);
        }

        /// <summary>
        /// Quotes a field only if it holds a comma, quote or line break, doubling inner quotes as
        /// standard CSV does; null becomes an empty field.
        /// </summary>
        static string EscapeCsv(string value)
        {
            value = value ?? string.Empty;
            if (value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Does nothing when either the audio source or the clip is missing; clip data is loaded
        /// first if it was unloaded.
        /// </summary>
        void PlayClip(AudioClip clip, float volume, string kind = "Entry")
        {
            if (audioSource != null && clip != null)
            {
                if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
                TerminalAudio.Play(audioSource, clip, volume, kind, false);
            }
        }

        static AudioClip LoadSoundSample(string sampleName)
        {
            return TerminalSoundLibrary.Load(sampleName);
        }

        /// <summary>
        /// Starts loading clip data ahead of playback so the first play does not wait for it.
        /// </summary>
        static void PrepareClip(AudioClip clip)
        {
            if (clip != null && clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
        }

        /// <summary>
        /// Makes a mono 44.1 kHz sine clip at 0.42 amplitude, with an 8 ms attack ramp and a linear
        /// fade over the last fadeSeconds.
        /// </summary>
        static AudioClip BuildTone(string name, float frequency, float seconds, float fadeSeconds)
        {
            int sampleRate = 44100;
            // Both counts are at least 1, so a zero duration still gives a one-sample clip and the
            // fade division never divides by zero.
            int sampleCount = Mathf.Max(1, Mathf.RoundToInt(sampleRate * seconds));
            var data = new float[sampleCount];
            int fadeCount = Mathf.Max(1, Mathf.RoundToInt(sampleRate * fadeSeconds));
            for (int i = 0; i < sampleCount; i++)
            {
                float time = i / (float)sampleRate;
                // Example: for 0.1 s and a 0.02 s fade there are 4410 samples and a fade of 882,
                // so at sample 4000 the envelope is 410/882, about 0.46.
                float envelope = Mathf.Clamp01((sampleCount - i) / (float)fadeCount);
                float attack = Mathf.Clamp01(i / (sampleRate * 0.008f)) * envelope;
                data[i] = Mathf.Sin(time * frequency * Mathf.PI * 2f) * attack * 0.42f;
            }

            var clip = AudioClip.Create(name, sampleCount, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// A reference type, so every copy of a PaperOrder struct shares one progress object and
        /// updates to it show in all copies.
        /// </summary>
        public sealed class PaperMakerProgress
        {
            public long AfterMs;
            public long LastTradeMs;
            public double Quantity;
            public bool Active;
            public bool Reported;
        }
        public sealed class LimitPlacementVisual { public string Symbol; public float Price; }
        /// <summary>
        /// Immutable value for a paper limit order; changing a field means building a new order,
        /// while the Maker reference stays shared between copies.
        /// </summary>
        public readonly struct PaperOrder
        {
            public readonly int Id;
            public readonly string Symbol;
            public readonly bool IsLong;
            public readonly float Price;
            public readonly float MarginUsd;
            public readonly int Leverage;
            public readonly long ChartLifetimeId;
            public readonly bool UseSmartStopLoss;
            public readonly float StopLossPercent;
            public readonly PaperMakerProgress Maker;

            /// <summary>
            /// Each new order gets its own fresh maker progress; the chart lifetime id defaults to
            /// 0, the smart stop loss to off and the stop loss percent to -1.
            /// </summary>
            public PaperOrder(int id, string symbol, bool isLong, float price, float marginUsd, int leverage, long chartLifetimeId = 0L, bool useSmartStopLoss = false, float stopLossPercent = -1f)
            {
                Id = id;
                Symbol = symbol;
                IsLong = isLong;
                Price = price;
                MarginUsd = marginUsd;
                Leverage = leverage;
                ChartLifetimeId = chartLifetimeId;
                UseSmartStopLoss = useSmartStopLoss;
                StopLossPercent = stopLossPercent;
                Maker = new PaperMakerProgress();
            }
        }
    }
}
