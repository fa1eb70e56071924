/*
 * Plain serializable records carry a trading-challenge attempt and the messages about it. An
 * attempt holds its policy, its single position, working order, protection and settlement, while
 * commands, fills, ledger entries and resolutions refer back to it by attempt, position and order
 * ids. Prices, quantities and money amounts are strings, so any arithmetic has to parse them
 * first. Revision numbers travel with commands, resolutions and pending entries alongside the
 * attempt's own revision. The only logic is in two status properties and in the exception, which
 * keeps a market-data reason only when it is one of a fixed set of codes.
 */
using System;

namespace TickTerminalBench
{
    [Serializable]
    public sealed class ProfitDaysPosition
    {
        public string positionId, symbol, quantity, entryNotional, entryPrice;
        /// <summary>
        /// A position counts as open only when positionId has at least one non-whitespace
        /// character; a null, empty or blank id means there is no position.
        /// </summary>
        public bool IsOpen { get { return !string.IsNullOrWhiteSpace(positionId); } }
    }

    [Serializable]
    public sealed class ProfitDaysWorkingOrder
    {
        public string orderId, state, intent, symbol, positionId, limitPrice, quantity;
        /// <summary>
        /// Both a non-empty orderId and one of the two listed states are required; any other state
        /// string, including null, makes this false.
        /// </summary>
        public bool IsWorking { get { return !string.IsNullOrEmpty(orderId) && (state == "WORKING" || state == "REVIEW_REQUIRED"); } }
    }

    [Serializable]
    public sealed class ProfitDaysProtection
    {
        public string positionId, symbol, takeProfitPrice, stopLossPrice;
    }

    [Serializable]
    public sealed class ProfitDaysSettlement
    {
        public string state;
    }

    [Serializable]
    public sealed class ProfitDaysPolicy
    {
        public string policyVersion, executionAuthority, fundingModel;
        public bool monetaryEligible;
    }

    [Serializable]
    public sealed class ProfitDaysAttempt
    {
        public string attemptId, contractId, userId, status, completionReason, tradingBalance, realizedPnl;
        public long revision, termsVersion, startedAt, expiresAt, completedAt;
        public ProfitDaysPolicy policy;
        public ProfitDaysPosition position;
        public ProfitDaysWorkingOrder workingOrder;
        public ProfitDaysProtection protection;
        public ProfitDaysSettlement settlement;
        public string tradingState, valuationStatus, liquidationEquity;
        public string fundingStatus, fundingError;
        public long valuationRevision;
    }

    [Serializable]
    public sealed class ProfitDaysCommand
    {
        public string requestId, attemptId, intent, side, type, symbol, positionId, limitPrice;
        public string orderId;
        /// <summary>
        /// expectedRevision ties the command to a particular ProfitDaysAttempt.revision value.
        /// </summary>
        public long expectedRevision;
    }

    [Serializable]
    public sealed class ProfitDaysProtectionCommand
    {
        public string requestId, attemptId, positionId, takeProfitPrice, stopLossPrice;
        public long expectedRevision;
    }

    [Serializable]
    public sealed class ProfitDaysFill
    {
        public string orderId, quantity, price, notional, fee;
        public ProfitDaysQuote quote;
    }

    [Serializable]
    public sealed class ProfitDaysQuote { public long receiveTime; }

    [Serializable]
    public sealed class ProfitDaysLedgerEvidence
    {
        public string positionId;
        public ProfitDaysCommand command;
        public ProfitDaysWorkingOrder order;
        public ProfitDaysFill fill;
        public ProfitDaysLedgerIntent intent;
    }

    [Serializable]
    public sealed class ProfitDaysLedgerIntent { public string positionId; }

    [Serializable]
    public sealed class ProfitDaysLedgerEntry
    {
        public string kind, entryId, amount;
        public long createdAt, sequence;
        public ProfitDaysLedgerEvidence evidence;
    }

    [Serializable]
    public sealed class ProfitDaysLedger
    {
        public ProfitDaysLedgerEntry[] entries;
    }

    [Serializable]
    public sealed class ProfitDaysResult
    {
        public ProfitDaysAttempt attempt;
        public ProfitDaysFill fill;
        public ProfitDaysWorkingOrder order;
    }

    [Serializable]
    internal sealed class ProfitDaysContractGrant
    {
        public string contractId;
        public string status;
        public string[] allowedOperations;
        public ProfitDaysAttempt attempt;
        public ProfitDaysTerms terms;
    }

    [Serializable]
    internal sealed class ProfitDaysTerms { public ProfitDaysRisk riskPolicy; }

    [Serializable]
    internal sealed class ProfitDaysRisk
    {
        public string maxPositionNotional;
        public long leverage;
    }

    [Serializable]
    internal sealed class ProfitDaysErrorEnvelope { public ProfitDaysError error; }

    [Serializable]
    internal sealed class ProfitDaysError
    {
        public string code, marketDataReason;
    }

    [Serializable]
    internal sealed class ProfitDaysSavedContext
    {
        public string origin;
        public string email;
        public string contractId;
        public string attemptId;
    }

    [Serializable]
    internal sealed class ProfitDaysOrderResolutionRequest
    {
        public ProfitDaysCommand command;
        /// <summary>
        /// Field initializers set the version to 1 and the kind to ORDER, so a newly built request
        /// only needs its command filled in before it is serialized with these fields.
        /// </summary>
        public int apiVersion = 1;
        public string kind = "ORDER";
    }

    [Serializable]
    internal sealed class ProfitDaysProtectionResolutionRequest
    {
        public ProfitDaysProtectionCommand protection;
        /// <summary>
        /// Same defaults as the order request but with kind PROTECTION, so the two request shapes
        /// differ by kind and by which command field they carry.
        /// </summary>
        public int apiVersion = 1;
        public string kind = "PROTECTION";
    }

    [Serializable]
    internal sealed class ProfitDaysResolution
    {
        public int apiVersion;
        public string requestId;
        public string contractId;
        public string attemptId;
        public string kind;
        public string outcome;
        public long selectionRevision;
        /// <summary>
        /// requestId and kind link this reply to the order or protection request it answers, and
        /// result carries the attempt, fill and order that come back with it.
        /// </summary>
        public ProfitDaysResult result;
    }

    [Serializable]
    internal sealed class ProfitDaysPending
    {
        public string origin;
        public string email;
        public string contractId;
        public string attemptId;
        /// <summary>
        /// An order command field and a protection command field sit side by side; nothing here
        /// forces exactly one of them to be set.
        /// </summary>
        public ProfitDaysCommand command;
        public ProfitDaysProtectionCommand protection;
        public long selectionRevision;
    }

    internal sealed class ProfitDaysApiException : Exception
    {
        public int Status { get; private set; }
        public string MarketDataReason { get; private set; }
        /// <summary>
        /// The code string becomes the exception Message, and status is stored as given without any
        /// range check.
        /// </summary>
        public ProfitDaysApiException(string code, int status, string marketDataReason = null) : base(code)
        {
            Status = status;
            // Because && binds tighter than ||, the null and length test applies only to the first
            // comparison. Every listed code is non-null and short, so MarketDataReason is set only
            // when the argument equals one of the eight codes. For null or any other string, such
            // as BOOK_LATE, it stays null.
            if (marketDataReason != null && marketDataReason.Length <= 32 &&
                marketDataReason == "TRADE_STALE" ||
                marketDataReason == "TRADE_GAP" ||
                marketDataReason == "TRADE_UNAVAILABLE" ||
                marketDataReason == "BOOK_STALE" ||
                marketDataReason == "BOOK_UNAVAILABLE" ||
                marketDataReason == "BOOK_INVALID" ||
                marketDataReason == "LAST_TRADE_TOO_OLD" ||
                marketDataReason == "UPSTREAM_UNAVAILABLE") MarketDataReason = marketDataReason;
        }
    }
}
