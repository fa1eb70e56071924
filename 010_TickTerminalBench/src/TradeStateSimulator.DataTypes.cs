/*
 * Defines the data shapes the trade simulator passes around and saves: the mutable PaperTrade, the
 * immutable TradeRecord, a tilt-risk snapshot, and serializable stores for settings and open
 * state. PaperTradeState and PaperOrderState are flat saved mirrors of open trades and pending
 * limits. They hold dates as strings and leave out values PaperTrade keeps only at run time.
 * TradeRecord's shorter constructors all chain into the full one, the only place where the history
 * correction and order-kind normalization run.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Lynx.Trading;

namespace TickTerminalBench
{
    public sealed partial class TradeStateSimulator : MonoBehaviour
    {
        /// <summary>
        /// Mutable state of one open trade, held by reference, so an edit through any holder is
        /// seen by all; Copy gives a detached snapshot. The public fields carry no checks, so
        /// prices, sizes and leverage take whatever a caller assigns.
        /// </summary>
        public sealed class PaperTrade {
            public int Id;
            public string Symbol;
            public bool IsLong;
            public float EntryPrice;
            public float EntryVisualIndex;
            public float TakeProfitPrice;
            public float StopLossPrice;
            public float InitialTakeProfitPrice;
            public float InitialStopLossPrice;
            public float BestPrice;
            public float PositionSize;
            public float MarginUsd;
            public float NotionalUsd;
            public int Leverage;
            /// <summary>
            /// UnrealizedPnl through RMultiple, the two internal valuation fields included, have no
            /// fields in PaperTradeState, so a trade rebuilt from that state alone starts with them
            /// at zero.
            /// </summary>
            public float UnrealizedPnl;
            public float UnrealizedPnlPercent;
            /// <summary>
            /// ValuationRealtime and NextValuationAudit are internal, unlike their neighbours, so
            /// code outside this assembly can neither read nor set them.
            /// </summary>
            internal float ValuationRealtime;
            internal float NextValuationAudit;
            public float RiskUsd;
            public float RewardUsd;
            public float RMultiple;
            /// <summary>
            /// A DateTime here but a string in PaperTradeState, so saving and restoring must
            /// convert it to and from text.
            /// </summary>
            public DateTime OpenedAt;
            public bool IsReal;
            public string EntryOrderKind;
            public string TrainingAccountId;
            public string TrainingEventId;
            public float FeeUsd;
            public bool HasExchangeUnrealizedPnl;
            /// <summary>
            /// Internal and run-time only; PaperTradeState has no field for it.
            /// </summary>
            internal bool WaitingExitExecution;
            /// <summary>
            /// PaperTradeState saves this snapshot together with a separate PendingAccounting flag,
            /// while PaperTrade pairs it with ContractAccountingPending, so the two shapes do not
            /// line up field for field here.
            /// </summary>
            public RealOrderStateManager.RealPositionState PendingAccountingSnapshot;
            public string AccountingAccount;
            public string ContractScope;
            public string ContractCycle;
            /// <summary>
            /// A nullable decimal, unlike the float amounts around it, so null can stand apart from
            /// a real zero; neither this nor ContractGross is kept in PaperTradeState.
            /// </summary>
            public decimal? ContractReportedRealized;
            public decimal? ContractGross;
            public bool ContractAccountingPending;
            public bool ContractEntryTimePending;
            public bool ManualTakeProfitOverride;
            /// <summary>
            /// The half-close price, quantity and time gate have no counterpart in PaperTradeState;
            /// a trade restored from it alone has them at zero.
            /// </summary>
            public float HalfClosePrice;
            public float HalfCloseQty;
            public long HalfCloseAfterTimeMs;
            /// <summary>
            /// The internal pending-exit flag and its timer are also run-time only and never saved
            /// in PaperTradeState.
            /// </summary>
            internal bool ExitUpdatePending;
            internal float NextExitUpdate;
            public bool TrailingHotKey;
            public bool DecayHotKey;
            /// <summary>
            /// Like OpenedAt, a DateTime here but a string in PaperTradeState.
            /// </summary>
            public DateTime DecayStartedAt;
            public float EntryDumpRebound;
            public float EntryScamRisk;
            public float EntryDumpQualityV2;
            public float EntryTiltRisk;

            /// <summary>
            /// Any caller can read these, but only code in this assembly can set them;
            /// PaperTradeState keeps neither.
            /// </summary>
            public float ValuationPrice { get; internal set; }
            public long ValuationTimeMs { get; internal set; }

            /// <summary>
            /// MemberwiseClone makes a shallow copy: value fields are duplicated, so edits to the
            /// copy's prices or flags leave the original alone, but reference-typed fields keep
            /// pointing at the same objects in both.
            /// </summary>
            internal PaperTrade Copy() { return (PaperTrade)MemberwiseClone(); }
        }

        /// <summary>
        /// An immutable bundle of tilt-risk figures set in one constructor call, so a snapshot that
        /// has been handed out stays as it was made; default(TiltRiskSnapshot) has a null Status
        /// and zeros.
        /// </summary>
        public readonly struct TiltRiskSnapshot {
            public readonly float ScorePercent;
            public readonly string Status;
            public readonly int RecentLossStreak;
            public readonly int RecentBadEntries;
            public readonly int RecentTrades;
            public readonly int RapidTrades;
            public readonly float AvgEntryQuality;

            public TiltRiskSnapshot(float scorePercent, string status, int recentLossStreak, int recentBadEntries, int recentTrades, int rapidTrades, float avgEntryQuality) {
                ScorePercent = scorePercent;
                Status = status;
                RecentLossStreak = recentLossStreak;
                RecentBadEntries = recentBadEntries;
                RecentTrades = recentTrades;
                RapidTrades = rapidTrades;
                AvgEntryQuality = avgEntryQuality;
            }
        }

        /// <summary>
        /// Immutable record of one finished trade. Every field is readonly and assigned only by the
        /// full constructor, which every shorter overload reaches through chaining, so correction
        /// and normalization apply whichever overload is used. default(TradeRecord) skips both and
        /// holds null strings, zeros and IsReal false.
        /// </summary>
        public readonly struct TradeRecord {
            public readonly string ContractScope;
            public readonly string ContractCycle;
            public readonly string ContractExchange;
            public readonly int Id;
            public readonly string Symbol;
            public readonly bool IsLong;
            public readonly float EntryPrice;
            public readonly float ExitPrice;
            public readonly float MarginUsd;
            public readonly float NotionalUsd;
            public readonly int Leverage;
            public readonly float PnlUsd;
            public readonly float PnlPercent;
            public readonly float FeeUsd;
            public readonly string Reason;
            public readonly DateTime OpenedAt;
            public readonly DateTime ClosedAt;
            public readonly float EntryVisualIndex;
            public readonly float ExitVisualIndex;
            public readonly float EntryDumpRebound;
            public readonly float EntryScamRisk;
            public readonly float EntryDumpQualityV2;
            public readonly float ExitDumpRebound;
            public readonly float ExitScamRisk;
            public readonly float ExitDumpQualityV2;
            public readonly float EntryTiltRisk;
            public readonly float ExitTiltRisk;
            public readonly bool IsReal;
            public readonly string EntryOrderKind;
            public readonly string ExitOrderKind;
            /// <summary>
            /// Computed, not stored: any record not flagged IsReal reports as emulation, including
            /// every record built through the three shorter overloads.
            /// </summary>
            public bool IsEmulation { get { return !IsReal; } }

            /// <summary>
            /// Passes 0 for all eight dump, scam and tilt metrics, false for isReal and null for
            /// the order kinds and contract fields. A record built here therefore has EntryScamRisk
            /// 0 and IsEmulation true, and, since contractScope is null, it always goes through the
            /// correction step.
            /// </summary>
            public TradeRecord(
                int id,
                string symbol,
                bool isLong,
                float entryPrice,
                float exitPrice,
                float marginUsd,
                float notionalUsd,
                int leverage,
                float pnlUsd,
                float pnlPercent,
                float feeUsd,
                string reason,
                DateTime openedAt,
                DateTime closedAt,
                float entryVisualIndex,
                float exitVisualIndex)
                : this(id, symbol, isLong, entryPrice, exitPrice, marginUsd, notionalUsd, leverage, pnlUsd, pnlPercent, feeUsd, reason, openedAt, closedAt, entryVisualIndex, exitVisualIndex, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, false, null, null, null, null, null) { }

            /// <summary>
            /// Adds the six dump and scam metrics; both tilt risks stay 0, isReal is false, and the
            /// order kinds and contract fields stay null.
            /// </summary>
            public TradeRecord(
                int id,
                string symbol,
                bool isLong,
                float entryPrice,
                float exitPrice,
                float marginUsd,
                float notionalUsd,
                int leverage,
                float pnlUsd,
                float pnlPercent,
                float feeUsd,
                string reason,
                DateTime openedAt,
                DateTime closedAt,
                float entryVisualIndex,
                float exitVisualIndex,
                float entryDumpRebound,
                float entryScamRisk,
                float entryDumpQualityV2,
                float exitDumpRebound,
                float exitScamRisk,
                float exitDumpQualityV2)
                : this(id, symbol, isLong, entryPrice, exitPrice, marginUsd, notionalUsd, leverage, pnlUsd, pnlPercent, feeUsd, reason, openedAt, closedAt, entryVisualIndex, exitVisualIndex, entryDumpRebound, entryScamRisk, entryDumpQualityV2, exitDumpRebound, exitScamRisk, exitDumpQualityV2, 0f, 0f, false, null, null, null, null, null) { }

            /// <summary>
            /// Adds entry and exit tilt risk; only isReal, the order kinds and the contract fields
            /// take defaults.
            /// </summary>
            public TradeRecord(
                int id,
                string symbol,
                bool isLong,
                float entryPrice,
                float exitPrice,
                float marginUsd,
                float notionalUsd,
                int leverage,
                float pnlUsd,
                float pnlPercent,
                float feeUsd,
                string reason,
                DateTime openedAt,
                DateTime closedAt,
                float entryVisualIndex,
                float exitVisualIndex,
                float entryDumpRebound,
                float entryScamRisk,
                float entryDumpQualityV2,
                float exitDumpRebound,
                float exitScamRisk,
                float exitDumpQualityV2,
                float entryTiltRisk,
                float exitTiltRisk)
                : this(id, symbol, isLong, entryPrice, exitPrice, marginUsd, notionalUsd, leverage, pnlUsd, pnlPercent, feeUsd, reason, openedAt, closedAt, entryVisualIndex, exitVisualIndex, entryDumpRebound, entryScamRisk, entryDumpQualityV2, exitDumpRebound, exitScamRisk, exitDumpQualityV2, entryTiltRisk, exitTiltRisk, false, null, null, null, null, null) { }

            /// <summary>
            /// The only constructor that assigns fields. The optional strings default to null, so a
            /// call that supplies only up to isReal yields a record with no contract scope, which
            /// still gets the correction.
            /// </summary>
            public TradeRecord(
                int id,
                string symbol,
                bool isLong,
                float entryPrice,
                float exitPrice,
                float marginUsd,
                float notionalUsd,
                int leverage,
                float pnlUsd,
                float pnlPercent,
                float feeUsd,
                string reason,
                DateTime openedAt,
                DateTime closedAt,
                float entryVisualIndex,
                float exitVisualIndex,
                float entryDumpRebound,
                float entryScamRisk,
                float entryDumpQualityV2,
                float exitDumpRebound,
                float exitScamRisk,
                float exitDumpQualityV2,
                float entryTiltRisk,
                float exitTiltRisk,
                bool isReal,
                string entryOrderKind = null,
                string exitOrderKind = null,
                string contractScope = null,
                string contractCycle = null,
                string contractExchange = null) {
                Id = id;
                ContractScope = contractScope;
                ContractCycle = contractCycle;
                ContractExchange = contractExchange;
                Symbol = symbol;
                IsLong = isLong;
                EntryPrice = entryPrice;
                ExitPrice = exitPrice;
                // Only records without a contract scope pass through TradeHistoryCorrection.Apply,
                // which may rewrite margin, notional, P&L, P&L percent and fee by ref. It must run
                // before the assignments below, or the uncorrected arguments would be stored.
                // Scoped records keep their values exactly as passed.
                if (String.IsNullOrEmpty(contractScope)) TradeHistoryCorrection.Apply(symbol, isReal, openedAt, closedAt, ref marginUsd, ref notionalUsd, ref pnlUsd, ref pnlPercent, ref feeUsd);
                MarginUsd = marginUsd;
                NotionalUsd = notionalUsd;
                Leverage = leverage;
                PnlUsd = pnlUsd;
                PnlPercent = pnlPercent;
                FeeUsd = feeUsd;
                Reason = reason;
                OpenedAt = openedAt;
                ClosedAt = closedAt;
                EntryVisualIndex = entryVisualIndex;
                ExitVisualIndex = exitVisualIndex;
                EntryDumpRebound = entryDumpRebound;
                EntryScamRisk = entryScamRisk;
                EntryDumpQualityV2 = entryDumpQualityV2;
                ExitDumpRebound = exitDumpRebound;
                ExitScamRisk = exitScamRisk;
                ExitDumpQualityV2 = exitDumpQualityV2;
                EntryTiltRisk = entryTiltRisk;
                ExitTiltRisk = exitTiltRisk;
                IsReal = isReal;
                // Both order kinds are stored only after TradeOrderKinds.Normalize, including the
                // nulls that the shorter overloads pass in.
                EntryOrderKind = TradeOrderKinds.Normalize(entryOrderKind);
                ExitOrderKind = TradeOrderKinds.Normalize(exitOrderKind);
            }
        }

        /// <summary>
        /// Serializable settings bag with public fields and no logic; a newly created store holds
        /// zero, false or null in every field, and nothing here supplies other defaults.
        /// </summary>
        [Serializable]
        private sealed class TradeSettingsStore {
            public ChaseSettings Chase;
            public RiskSizingSettings RiskSizing;
            public float BalanceUsd;
            public float DefaultTakeProfitPercent;
            /// <summary>
            /// Sits beside SmartTakeProfitEnabled; both start false, so only this flag separates a
            /// saved off setting from one never saved.
            /// </summary>
            public bool HasSmartTakeProfitSetting;
            public bool SmartTakeProfitEnabled;
            public float DefaultStopLossPercent;
            public float LimitStopLossPercent;
            public float DefaultOrderMarginUsd;
            public int DefaultLeverage;
            public int EmulationFeesVersion;
            public float EmulationMakerFeePercent;
            public float EmulationTakerFeePercent;
            public int OrderProfilesVersion;
            public int ExecutionModeVersion;
            public bool RealExecutionSelected;
            /// <summary>
            /// Margin and leverage are kept apart for real and emulation modes, next to
            /// DefaultOrderMarginUsd and DefaultLeverage, so each mode keeps its own sizing values.
            /// </summary>
            public float RealOrderMarginUsd;
            public float EmulationOrderMarginUsd;
            public int RealOrderLeverage;
            public int EmulationOrderLeverage;
            public bool TrailingStopEnabled;
            public float TrailingStopActivationPercent;
            public float TrailingStopDistancePercent;
            public bool TpDecayEnabled;
            public float TpDecayAfterSeconds;
            public float TpDecayToPercent;
            public float TpDecayDurationSeconds;
            public bool SmartStopLossEnabled;
            public float SmartStopLossLookbackSeconds;
            public float SmartStopLossBufferPercent;
            public float SmartStopLossMaxRiskPercent;
        }

        /// <summary>
        /// Serializable container for the saved open state of contract deals, pending limits and
        /// active trades.
        /// </summary>
        [Serializable]
        private sealed class OpenTradeStateStore {
            /// <summary>
            /// The three lists start empty, not null, so a new store can be filled or written
            /// straight away without null checks.
            /// </summary>
            public List<ContractDealLifetime> ContractDeals = new List<ContractDealLifetime>();
            public List<PaperOrderState> PendingLimits = new List<PaperOrderState>();
            public List<PaperTradeState> ActiveTrades = new List<PaperTradeState>();
        }

        [Serializable]
        private sealed class PaperOrderState {
            public int Id;
            public string Symbol;
            public bool IsLong;
            public float Price;
            public float MarginUsd;
            public int Leverage;
        }

        [Serializable]
        private sealed class PaperTradeState {
            public string ContractScope;
            public string ContractCycle;
            public bool ContractFeeUnknown;
            public bool PendingAccounting;
            public RealOrderStateManager.RealPositionState PendingAccountingSnapshot;
            public string AccountingAccount;
            public int Id;
            public string Symbol;
            public bool IsLong;
            public float EntryPrice;
            public float EntryVisualIndex;
            public float TakeProfitPrice;
            public float StopLossPrice;
            public float InitialTakeProfitPrice;
            public float InitialStopLossPrice;
            public float BestPrice;
            public float PositionSize;
            public float MarginUsd;
            public float NotionalUsd;
            public int Leverage;
            public string OpenedAt;
            public bool IsReal;
            public string EntryOrderKind;
            public string TrainingAccountId;
            public string TrainingEventId;
            public float FeeUsd;
            public float EntryDumpRebound;
            public float EntryScamRisk;
            public float EntryDumpQualityV2;
            public float EntryTiltRisk;
            public bool ManualTakeProfitOverride;
            public bool TrailingHotKey;
            public bool DecayHotKey;
            public string DecayStartedAt;
        }
    }
}
