/*
 * Records for the launch-time trading-context handshake: the server's context with its
 * availability and allowed operations, hand-off hints, a flat-state report that counts positions,
 * working orders and pending commands, personal-check replies, and the launcher's acknowledgement.
 * Each of them carries a selectionRevision, the common field that ties it to a single context
 * selection.
 */
using System;

namespace TickTerminalBench
{
    [Serializable]
    public sealed class ServerTradingContext
    {
        public int apiVersion;
        public string contextType, contractId, attemptId, availability, unavailableReason;
        public long selectionRevision;
        public string[] allowedOperations;
        public bool enforcementEnabled;
    }

    [Serializable]
    internal sealed class TradingContextHandoffHints
    {
        public string status, handoffPurpose, tradingContext, contractId, attemptId;
        public long selectionRevision;
    }

    [Serializable]
    public sealed class PersonalFlatReport
    {
        public long selectionRevision;
        public long observedAtMs;
        public int positions, workingOrders, pendingCommands;
        /// <summary>
        /// complete and quiesced are separate flags beside the three counts; nothing here derives
        /// them from the counts, so counts of zero do not set either flag on their own.
        /// </summary>
        public bool complete, quiesced;
    }

    [Serializable]
    public sealed class PersonalCheckReply
    {
        public int apiVersion;
        public string personalCheckId;
        public string assurance;
        public long validForMs;
    }

    [Serializable]
    public sealed class PersonalCheckPipeReply
    {
        public string status;
        public string personalCheckId;
        public string reason;
        public string stage;
        public long selectionRevision;
        public long validForMs;
        public bool accountAuthenticated;
        public bool terminalAccessAllowed;
    }

    [Serializable]
    public sealed class LauncherServerContextAcknowledgement
    {
        public string status;
        public string tradingContext;
        public string contractId;
        public string attemptId;
        public long selectionRevision;
    }
}
