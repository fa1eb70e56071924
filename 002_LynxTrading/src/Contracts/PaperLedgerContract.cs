/*
 * Declares the contracts for paper trading. A source publishes and caches simulated snapshots per
 * instrument and generation. A codec turns commands and protection intents into bytes and back.
 * Recovery guards inspect restored commands and journals. A disposable store loads and commits a
 * whole-ledger checkpoint for one context and session.
 */
using System;
using System.Collections.Generic;

namespace Lynx.Trading.Contracts;

public static class PaperExecutionContract
{
    public const string Version = "1.0.0";
}

public static class PaperLedgerContract
{
    public const string Version = "1.0.0";
    /// <summary>
    /// Size cap for ledger state, 16,777,216 bytes, which is 16 MiB.
    /// </summary>
    public const int MaximumStateBytes = 16777216;
}

public interface IPaperExecutionRecoveryGuard
{
    void CheckRestoredCommands(IReadOnlyList<ExecutionCommand> commands);
}

public interface IPaperExecutionSource
{
    event Action<PaperExecutionSnapshot> PaperSnapshotReceived;
    PaperExecutionSnapshot GetCachedPaperSnapshot(InstrumentKey instrument, long generation);
}

public interface IPaperLedgerIntentCodec
{
    /// <summary>
    /// Encode and decode come in pairs for both commands and protection intents, so each decoded
    /// value is expected to match what its encoder wrote.
    /// </summary>
    byte[] EncodeCommand(ExecutionCommand command);
    ExecutionCommand DecodeCommand(byte[] bytes);
    byte[] EncodeProtection(PositionProtectionIntent intent);
    PositionProtectionIntent DecodeProtection(byte[] bytes);
}

public interface IPaperLedgerRecoveryGuard
{
    void CheckRestoredJournal(IReadOnlyList<JournalRecord> commands, IReadOnlyList<PositionProtectionRecord> protection);
}

public interface IPaperLedgerStore : IDisposable
{
    TradingContext Context { get; }
    string SessionId { get; }
    PaperLedgerCheckpoint Load();
    /// <summary>
    /// The caller passes the revision it expects the stored ledger to have, together with the new
    /// checkpoint.
    /// </summary>
    void Commit(long expectedRevision, PaperLedgerCheckpoint checkpoint);
}
