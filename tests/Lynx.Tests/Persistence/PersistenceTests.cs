/*
 * Exercises FileExecutionJournal and FilePaperLedgerStore on real files under the temp path. The
 * tests cover reservation and commit rules, one writer per context, replay after reopening, and
 * refusal of damaged data. Each test works in its own directory from NewDirectory, and Dispose
 * removes the whole root afterwards.
 */
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.Trading.Persistence;
using Xunit;

namespace Lynx.Tests.Persistence;

public class PersistenceTests : IDisposable
{
    /// <summary>
    /// The root name carries a new GUID, so each test class instance writes to its own tree.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "lynx-persistence-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }
    static readonly VenueKey Venue = new VenueKey("BYBIT", ExchangeEnvironment.Mainnet);
    static readonly InstrumentKey Btc = new InstrumentKey(Venue, "LINEAR", "BTCUSDT");
    static TradingContext Context(TradingMode mode) => new TradingContext(new ConnectionId(Venue, "main"), mode);
    string NewDirectory() => Path.Combine(root, Guid.NewGuid().ToString("N"));

    [Fact]
    public void ExecutionJournalReplaysAfterACrashAndAdmitsOneWriter()
    {
        string directory = NewDirectory();
        var context = Context(TradingMode.Real);
        var id = new OrderKey(context, Btc, "E1");
        var command = new ExecutionCommand(id, id, 1, ExecutionPrimitive.Limit, PositionSide.Long, 0.5m, 60000m,
            DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000));
        var journal = new FileExecutionJournal(directory);
        var writer = journal.AcquireWriter(context);
        Assert.True(journal.TryReserve(command));
        // Reserving the same command twice is refused the second time.
        Assert.False(journal.TryReserve(command));
        journal.Commit(new JournalRecord(command, JournalCheckpoint.Completed, new DispatchReceipt(id, ReceiptStatus.Accepted, nativeOrderId: "N1")));
        // Once an Accepted receipt has been committed, committing another outcome for that command
        // throws.
        Assert.Throws<InvalidOperationException>(() => journal.Commit(new JournalRecord(command, JournalCheckpoint.Completed, new DispatchReceipt(id, ReceiptStatus.Rejected))));
        Assert.Throws<IOException>(() => new FileExecutionJournal(directory).AcquireWriter(context));
        // An unknown outcome stays open to the receipt that resolves it.
        var retry = new OrderKey(context, Btc, "E2");
        var second = new ExecutionCommand(retry, retry, 1, ExecutionPrimitive.Market, PositionSide.Short, 1m, 59000m, command.ExpiresAt);
        Assert.True(journal.TryReserve(second));
        journal.Commit(new JournalRecord(second, JournalCheckpoint.Completed, new DispatchReceipt(retry, ReceiptStatus.Unknown, ExecutionError.TransportAmbiguous)));
        journal.Commit(new JournalRecord(second, JournalCheckpoint.Completed, new DispatchReceipt(retry, ReceiptStatus.Rejected, ExecutionError.NativeRejected)));
        // Disposing the writer releases the lock, which is why the recovered journal below can
        // acquire it.
        writer.Dispose();

        var recovered = new FileExecutionJournal(directory);
        using (recovered.AcquireWriter(context))
        {
            // Replay keeps the last committed receipt for E2, which is Rejected rather than
            // Unknown.
            Assert.Equal(ReceiptStatus.Rejected, recovered.Load(context).Single(r => r.Command.Id.Equals(retry)).Receipt.Status);
            var record = recovered.Load(context).Single(r => r.Command.Id.Equals(id));
            Assert.Equal(JournalCheckpoint.Completed, record.Checkpoint);
            Assert.Equal(ReceiptStatus.Accepted, record.Receipt.Status);
            Assert.Equal("N1", record.Receipt.NativeOrderId);
            Assert.Equal(60000m, record.Command.LimitPrice);
        }
        // The recovered writer is already released here, so the next open fails on the appended
        // bytes with InvalidDataException rather than on the lock.
        File.AppendAllText(recovered.DataPath(context), "torn");
        Assert.Throws<InvalidDataException>(() => new FileExecutionJournal(directory).AcquireWriter(context));
    }

    [Fact]
    public void JournalReservesANativePairsLegsButNotASequentialReplacementsCancel()
    {
        var context = Context(TradingMode.Real);
        OrderKey Key(string id) => new OrderKey(context, Btc, id);
        var expires = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000);
        // Each amend targets O1 and names its legs id-cancel and id-child, so Cancel(id +
        // "-cancel") builds the cancel leg of that amend.
        ExecutionCommand Amend(string id, AmendRoute route) => new ExecutionCommand(Key(id), Key("O1"), 1, ExecutionPrimitive.AmendLimit,
            PositionSide.Long, 1m, 101m, expires, basis: new PreparationBasis(5m, TradingPositionMode.OneWay, 0.001m, 0.1m, 1m),
            amend: new LimitAmendment(Key(id), Key("O1"), Key(id + "-cancel"), Key(id + "-child"), "N1", route,
                ExecutionOrderOrigin.TerminalCommand, ObservedOrderKind.Limit, ObservedOrderRole.Entry, 1m, 100m, 0m, 1m, 101m));
        ExecutionCommand Cancel(string id) => new ExecutionCommand(Key(id), Key("O1"), 1, ExecutionPrimitive.Cancel, PositionSide.Long, 0m, 0m, expires);
        var journal = new FileExecutionJournal(NewDirectory());
        using (journal.AcquireWriter(context))
        {
            // With the CancelReplace route, the amend's cancel leg can be reserved after the amend
            // itself.
            Assert.True(journal.TryReserve(Amend("A1", AmendRoute.CancelReplace)));
            Assert.True(journal.TryReserve(Cancel("A1-cancel")));
            Assert.True(journal.TryReserve(Amend("A2", AmendRoute.NativeEntryReplace)));
            // With the NativeEntryReplace route, reserving the same-named cancel leg throws
            // InvalidDataException instead of returning false.
            Assert.Throws<InvalidDataException>(() => journal.TryReserve(Cancel("A2-cancel")));
        }
    }

    [Fact]
    public void ConfigurationAckWithoutReasonCanBeReconciledAfterRestart()
    {
        string directory = NewDirectory();
        var context = Context(TradingMode.Real);
        var id = new OrderKey(context, Btc, "L1");
        var target = new PositionKey(context, Btc, PositionSide.Long);
        var capabilities = new AccountConfigurationCapabilities(target, TradingPositionMode.OneWay, AccountConfigurationScope.InstrumentShared,
            "BOTH", 1, 1, 60000, "venue", true, 1m, 100m, 1m);
        var intent = new AccountConfigurationIntent(id, capabilities, 1, 60000, DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000),
            AccountConfigurationOperation.SetLeverage, 20m);
        var receipt = new DispatchReceipt(id, ReceiptStatus.Accepted);
        var journal = new FileExecutionJournal(directory);
        using (journal.AcquireWriter(context))
        {
            Assert.True(journal.TryReserveAccountConfiguration(intent));
            // The first commit carries an Accepted receipt and null evidence. It is reconciled in
            // a second session after reopening.
            journal.CommitAccountConfiguration(new AccountConfigurationRecord(intent, JournalCheckpoint.Completed, receipt, null));
        }
        var recovered = new FileExecutionJournal(directory);
        using (recovered.AcquireWriter(context))
        {
            var evidence = new AccountConfigurationEvidence(id, target, 1, 2, 60000, TradingPositionMode.OneWay,
                AccountConfigurationScope.InstrumentShared, "BOTH", null, null, null, TradingMarginMode.Cross, "venue",
                OrderEvidenceAuthority.AuthoritativeQuery, null, DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_001_000), actualSharedLeverage: 20m);
            // A Completed record can be committed again with evidence. Assert.Same shows that the
            // load returns the committed evidence instance itself.
            recovered.CommitAccountConfiguration(new AccountConfigurationRecord(intent, JournalCheckpoint.Completed, receipt, evidence));
            Assert.Same(evidence, recovered.LoadAccountConfiguration(context).Single().Evidence);
        }
    }

    [Fact]
    public void PaperLedgerReloadsItsCheckpointAndRefusesStaleOrTamperedOnes()
    {
        string directory = NewDirectory();
        var context = Context(TradingMode.Emulation);
        // For revision r, the checkpoint holds r * 10, "tx" + r and the state bytes {state, 7}.
        // Checkpoint(2, 2) therefore carries state {2, 7}.
        PaperLedgerCheckpoint Checkpoint(long revision, byte state) =>
            new PaperLedgerCheckpoint(context, "s1", revision, revision * 10, "tx" + revision, "1.0.0", new[] { state, (byte)7 });
        string path;
        using (var ledger = new FilePaperLedgerStore(directory, context, "s1"))
        {
            path = ledger.DataPath;
            Assert.Null(ledger.Load());
            // Commit takes the expected current revision. The sequence goes from 0 to 1, then from
            // 1 to 2.
            ledger.Commit(0, Checkpoint(1, 1));
            ledger.Commit(1, Checkpoint(2, 2));
            // Expecting revision 1 when the store is at 2 throws, so a stale writer cannot
            // overwrite a newer checkpoint.
            Assert.Throws<InvalidOperationException>(() => ledger.Commit(1, Checkpoint(3, 3)));
            // A second store for the same context and "s1" cannot open while the first is open.
            Assert.Throws<IOException>(() => new FilePaperLedgerStore(directory, context, "s1"));
        }
        using (var ledger = new FilePaperLedgerStore(directory, context, "s1", requireExisting: true))
        {
            var latest = ledger.Load();
            Assert.Equal(2, latest.Revision);
            Assert.Equal(new byte[] { 2, 7 }, latest.CopyState());
        }
        // With requireExisting, an id that was never committed gives FileNotFoundException instead
        // of an empty store.
        Assert.Throws<FileNotFoundException>(() => new FilePaperLedgerStore(directory, context, "s2", requireExisting: true));
        byte[] bytes = File.ReadAllBytes(path);
        // Flipping one byte near the end of the file must make the next open fail with
        // InvalidDataException.
        bytes[bytes.Length - 40] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        Assert.Throws<InvalidDataException>(() => new FilePaperLedgerStore(directory, context, "s1"));
    }
}
