/*
 * Pairs a captured protection intent with its journal checkpoint and, when known, the dispatch
 * receipt and native evidence for that same command.
 */
using System;

namespace Lynx.Trading.Contracts {
    public sealed class PositionProtectionRecord {
        public PositionProtectionRecord(PositionProtectionIntent intent, JournalCheckpoint checkpoint, DispatchReceipt receipt = null, PositionProtectionEvidence evidence = null, PositionProtectionWorkflow workflow = PositionProtectionWorkflow.None, bool legacyProof = false, bool protocolFault = false) {
            // A null intent throws ArgumentNullException before any other check runs.
            Intent = intent ?? throw new ArgumentNullException(nameof(intent));
            // Receipt and evidence must carry the intent's command id, and a Completed checkpoint
            // needs a receipt. Because && binds tighter than ||, each clause is tested on its own.
            if (!Enum.IsDefined(typeof(JournalCheckpoint), checkpoint) || receipt != null && !receipt.CommandId.Equals(intent.Id) || checkpoint == JournalCheckpoint.Completed && receipt == null || evidence != null && !evidence.CommandId.Equals(intent.Id)) throw new ArgumentException("Invalid protection record.");
            Checkpoint = checkpoint; Receipt = receipt; Evidence = evidence;
            if (!Enum.IsDefined(typeof(PositionProtectionWorkflow), workflow)) throw new ArgumentException("Invalid protection workflow.");
            Workflow = workflow; LegacyProof = legacyProof; ProtocolFault = protocolFault;
        }
        public PositionProtectionIntent Intent { get; }
        public JournalCheckpoint Checkpoint { get; }
        public DispatchReceipt Receipt { get; }
        public PositionProtectionEvidence Evidence { get; }
        public PositionProtectionWorkflow Workflow { get; }
        public bool LegacyProof { get; }
        public bool ProtocolFault { get; }
    }
}
