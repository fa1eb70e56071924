/*
 * Simulates an exchange account for one paper session and, when a ledger store is given, makes
 * every state change durable before this instance adopts it. On the ledger path, each mutating
 * call clones the state into a ledger-less candidate through EncodeState and DecodeState. It then
 * runs the in-memory version of the operation on that candidate and commits the candidate's bytes,
 * using the last committed revision as the expected one. Only after that does it decode those
 * bytes back into this instance. A throwing commit fences the instance for good. A restored
 * instance starts unarmed, must pass CheckRestoredJournal and receive a fresh frame for every
 * instrument, then TryArmRestoredSession; all state is guarded by Gate and every change raises
 * revision and republishes snapshots through Refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Lynx.Trading.Contracts;
namespace Lynx.Trading.Execution
{
    /// <summary>
    /// Every field is read and written under Gate; each entry point chooses the ledger path or the
    /// in-memory path by whether a ledger store was passed to the constructor.
    /// </summary>
    public sealed class PaperExecutionBackend
    {
        /// <summary>
        /// These are fixed at construction; commands, frames and queries carrying another context
        /// or generation are refused, and the session id is embedded in every identifier
        /// NextIdentity issues.
        /// </summary>
        public TradingContext Context { get; } public long Generation { get; } public string SimulationSessionId { get; }
        /// <summary>
        /// Null means the instance runs purely in memory and every ledger-path method delegates to
        /// its in-memory counterpart.
        /// </summary>
        private IPaperLedgerStore ledger;
        /// <summary>
        /// Encodes commands and protection intents both inside the state bytes and as input to the
        /// SHA-256 digests that detect a reused ID carrying a different payload.
        /// </summary>
        private IPaperLedgerIntentCodec codec;
        /// <summary>
        /// ledgerRevision is the checkpoint revision the store last accepted and is passed as the
        /// expected revision on the next Commit. ledgerFenced is set when a commit throws and
        /// nothing here clears it. wasRestored marks an instance loaded from an existing
        /// checkpoint.
        /// </summary>
        private long ledgerRevision; private bool ledgerFenced, wasRestored; public bool RecoveryDisarmed { get { lock (Gate) return !armed || ledgerFenced; } }
        /// <summary>
        /// Returns lastClock, the newest monotonic reading applied to the state; a restored session
        /// cannot arm or rebind a market while the clock reads lower than this.
        /// </summary>
        public long RestoredClockMilliseconds { get { lock (Gate) return lastClock; } }
        /// <summary>
        /// Runs last in the constructor, after the constructor's rules and flat positions exist, so
        /// a fresh store is seeded from them and a loaded checkpoint can be compared against them.
        /// </summary>
        private void InitializeLedger(IPaperLedgerStore value, IPaperLedgerIntentCodec intentCodec)
        {
            if (value == null) return;
            TradingContext c = value.Context;
            // A store belonging to another context or session is refused rather than loaded.
            if (!c.Equals(Context) || value.SessionId != SimulationSessionId) throw new ArgumentException("Foreign Paper ledger.");
            // An explicitly passed codec wins; otherwise the store itself must implement the codec
            // interface, or construction fails.
            codec = intentCodec ?? value as IPaperLedgerIntentCodec ?? throw new ArgumentException("Paper intent codec required.");
            ledger = value; var state = value.Load();
            // An empty store is seeded with expected revision 0 and the current state at revision
            // 1, the initial value of revision, under the transaction name initialize.
            if (state == null) { value.Commit(0, new PaperLedgerCheckpoint(Context, SimulationSessionId, revision, lastClock, "initialize", "1.0.0", EncodeState())); ledgerRevision = revision; return; }
            // The constructor's settings bytes and rules are captured before DecodeState replaces
            // the rules dictionary, so the loaded state can be checked against them afterwards.
            byte[] immutable = SettingsBytes(); var expected = rules.Values.ToArray();
            DecodeState(state.CopyState());
            // The checkpoint header's revision and clock must equal the values decoded from inside
            // its state bytes.
            if (!Same(immutable, SettingsBytes()) || revision != state.Revision || lastClock != state.ClockMilliseconds) throw new InvalidDataException("Paper immutable settings/checkpoint mismatch.");
            // Each constructor rule must reappear unchanged in the restored rules; the restored
            // state may hold extra instruments registered later, but none may differ.
            if (expected.Any(x => !rules.TryGetValue(x.Instrument, out var r) || !SameRule(x, r))) throw new InvalidDataException("Paper immutable rules mismatch.");
            // A restored session starts unarmed, with unverified lineage, no live markets, no
            // snapshots and a zero native deadline, so nothing is tradable until the journal check
            // passes and fresh frames arrive.
            ledgerRevision = revision; armed = false; wasRestored = true; lineageVerified = false; markets.Clear(); snapshots.Clear(); nativeDeadline = 0;
        }
        /// <summary>
        /// Cross-checks the caller's journal against restored receipts. A record whose ID has a
        /// stored receipt passes only if the SHA-256 of its re-encoded payload equals the stored
        /// digest and its journal receipt is compatible. A record with no stored receipt passes
        /// only if it stopped at AttemptBegan with a Denied receipt. A null list, any failing
        /// record, or a stored receipt missing from both lists fails the whole check.
        /// </summary>
        public void CheckRestoredJournal(IReadOnlyList<JournalRecord> commands, IReadOnlyList<PositionProtectionRecord> protection)
        {
            // Without a ledger there are no digests, so only the presence of a receipt for each
            // journaled command is checked.
            if (ledger == null) { CheckRestoredCommands(commands?.Select(x => x.Command).ToArray()); return; }
            lock (Gate)
            {
                // ids collects every journaled ID for the final test that no stored receipt is
                // absent from the journal; ok starts false when either list is null.
                var ids = new HashSet<OrderKey>(); bool ok = commands != null && protection != null;
                if (commands != null) foreach (var r in commands) { ids.Add(r.Command.Id); if (receipts.ContainsKey(r.Command.Id)) ok &= intentDigests.TryGetValue(r.Command.Id, out var d) && Same(d, Digest(codec.EncodeCommand(r.Command))) && ReceiptCompatible(r.Receipt, receipts[r.Command.Id]); else ok &= r.Checkpoint == JournalCheckpoint.Completed && r.Receipt?.Status == ReceiptStatus.NotSent; }
                if (protection != null) foreach (var r in protection) { ids.Add(r.Intent.Id); if (receipts.ContainsKey(r.Intent.Id)) ok &= intentDigests.TryGetValue(r.Intent.Id, out var d) && Same(d, Digest(codec.EncodeProtection(r.Intent))) && ReceiptCompatible(r.Receipt, receipts[r.Intent.Id]); else ok &= r.Checkpoint == JournalCheckpoint.Completed && r.Receipt?.Status == ReceiptStatus.NotSent; }
                // lineageVerified is what TryArmRestoredSession and
                // AuthorizeRestoredMarketLifetime wait for; on failure truth is cleared and arming
                // revoked, so the session cannot become tradable again.
                ok &= receipts.Keys.All(ids.Contains); lineageVerified = ok; if (!ok) { armed = false; truth = false; snapshots.Clear(); }
            }
        }
        /// <summary>
        /// Arms a verified restored session and opens a 5000 ms native deadline, returning a batch
        /// with fresh snapshots, or null when arming conditions fail; TryArmRestoredSession
        /// re-enters Gate, which the Monitor-based lock allows.
        /// </summary>
        internal Batch ArmRestored()
        {
            lock (Gate)
            {
                if (!TryArmRestoredSession()) return null;
                var b = new Batch(); nativeDeadline = checked(clock.MonotonicMilliseconds + 5000); Refresh(b); return b;
            }
        }
        public bool TryArmRestoredSession()
        {
            lock (Gate)
            {
                // Arming needs an unfenced ledger, verified lineage, no revocation, truth, a clock
                // not behind lastClock and a live, unexpired market frame for every registered
                // instrument; one stale instrument keeps the whole session unarmed. The armed flag
                // is set on this instance directly, not through a ledger commit.
                if (ledgerFenced || !lineageVerified || revoked || !truth || clock.MonotonicMilliseconds < lastClock || rules.Keys.Any(i => !markets.TryGetValue(i, out var m) || m.DeadlineMilliseconds <= clock.MonotonicMilliseconds)) return false;
                armed = true; Refresh(new Batch()); return true;
            }
        }
        /// <summary>
        /// Lets a restored, still unarmed session accept a new market source and lifetime for one
        /// instrument. The pair is committed in restoredLifetimes and the instrument's live market
        /// is dropped, so the next matching frame is taken as a rebind by AdvanceInMemory instead
        /// of revoking the session. Returns false when preconditions fail, when the pair is already
        /// in use, or when the commit is not accepted.
        /// </summary>
        public bool AuthorizeRestoredMarketLifetime(InstrumentKey instrument, string source, string lifetimeId)
        {
            lock (Gate)
            {
                if (ledger == null || !wasRestored || armed || ledgerFenced || !lineageVerified || !truth || revoked || !rules.ContainsKey(instrument) || string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(lifetimeId) || clock.MonotonicMilliseconds < lastClock) return false;
                // Frames from the lifetime already recorded in lastFrames are accepted without a
                // rebind, so authorizing it again is refused.
                if (lastFrames.TryGetValue(instrument, out var existing) && existing.Source == source && existing.LifetimeId == lifetimeId) return false;
                // The change is made on a candidate and its revision raised so that
                // CommitCandidate sees a change and persists it.
                var candidate = Candidate(); candidate.restoredLifetimes[instrument] = new[] { source, lifetimeId }; candidate.markets.Remove(instrument); candidate.revision++;
                var published = CommitCandidate(candidate, new Batch(), "rebind-market:" + instrument.Symbol); return published != null && published.AcceptedMarket;
            }
        }
        /// <summary>
        /// Builds a ledger-less copy by round-tripping the state through EncodeState and
        /// DecodeState; lineageVerified and wasRestored are not part of the state bytes and are
        /// copied by hand. Operations run on this copy so that a failed commit leaves this
        /// instance's state untouched.
        /// </summary>
        private PaperExecutionBackend Candidate()
        {
            var c = new PaperExecutionBackend(Context, clock, Generation, settings, rules.Values, SimulationSessionId, null, null) { codec = codec }; c.DecodeState(EncodeState()); c.lineageVerified = lineageVerified; c.wasRestored = wasRestored; return c;
        }
        private Batch CommitCandidate(PaperExecutionBackend candidate, Batch batch, string tx)
        {
            // Nothing is persisted when the candidate changed neither revision, serial nor receipt
            // count, as with most denials; the batch is returned as it is, without snapshots.
            if (candidate.revision == revision && candidate.serial == serial && candidate.receipts.Count == receipts.Count) return batch;
            // Forces the committed revision above the current one even when the candidate only
            // stored a receipt. Example: an Unsafe PostOnly receipt stored at revision 7 leaves
            // the candidate at 7, so it commits as 8.
            candidate.revision = Math.Max(candidate.revision, revision + 1); byte[] bytes = candidate.EncodeState();
            // The store receives the last committed revision as the expected one; an exception
            // from Commit leaves the outcome unknown.
            try { ledger.Commit(ledgerRevision, new PaperLedgerCheckpoint(Context, SimulationSessionId, candidate.revision, candidate.lastClock, tx, "1.0.0", bytes)); }
            catch { ledgerFenced = true; armed = false; truth = false; nativeDeadline = 0; snapshots.Clear(); var b2 = new Batch { AcceptedMarket = false, Receipt = batch.Receipt == null ? null : new DispatchReceipt(batch.Receipt.CommandId, ReceiptStatus.Unknown, ExecutionError.TransportAmbiguous, "Actual Paper commit ambiguous; recovery required.") }; Refresh(b2); return b2; }
            // On success this instance adopts exactly the committed bytes; the candidate's
            // snapshots and fills are discarded and rebuilt from this instance, while the
            // candidate's events stay in the batch.
            DecodeState(bytes); ledgerRevision = revision; batch.Snapshots.Clear(); batch.Fills.Clear(); Refresh(batch); return batch;
        }
        /// <summary>
        /// Handles a repeated ID: the stored receipt is replayed when the SHA-256 of the new
        /// payload equals the digest kept for it; a different payload under the same ID is denied
        /// as ExecutionConflict. Returns false when the ID has no receipt.
        /// </summary>
        private bool Duplicate(OrderKey id, byte[] bytes, out Batch result)
        {
            result = null; if (!receipts.TryGetValue(id, out var r)) return false;
            result = new Batch { Receipt = intentDigests.TryGetValue(id, out var d) && Same(d, Digest(bytes)) ? r : Denied(id, ExecutionError.Conflict, "Immutable financial ID payload differs.") };
            return true;
        }
        /// <summary>
        /// Ledger path for commands. The revision is read under Gate, authorize runs outside the
        /// lock, and the second locked section denies the command as ExecutionConflict if any
        /// change committed meanwhile, so an authorization never applies to state it did not see,
        /// and as NotReady once the session is revoked, since revoked state is never committed.
        /// Duplicates are checked in both sections because another caller may commit the same ID in
        /// between.
        /// </summary>
        internal Batch Execute(ExecutionCommand c, Func<ExecutionError> authorize, CancellationToken cancellation)
        {
            if (ledger == null) return ExecuteInMemory(c, authorize, cancellation);
            var bytes = codec.EncodeCommand(c); long expected; ExecutionError permission;
            lock (Gate) { if (Duplicate(c.Id, bytes, out var d)) return d; if (ledgerFenced || !armed) return new Batch { Receipt = Denied(c.Id, ExecutionError.NotReady) }; expected = revision; }
            // A cancelled token skips authorize entirely and yields RecoveryRequired.
            permission = cancellation.IsCancellationRequested ? ExecutionError.NotReady : authorize();
            lock (Gate)
            {
                if (Duplicate(c.Id, bytes, out var d)) return d; if (revoked) return new Batch { Receipt = Denied(c.Id, ExecutionError.NotReady) }; if (expected != revision || permission != ExecutionError.None) return new Batch { Receipt = Denied(c.Id, permission == ExecutionError.None ? ExecutionError.Conflict : permission) };
                var candidate = Candidate(); var b = candidate.ExecuteAdmitted(c, expected, permission, cancellation);
                // Only Accepted and Unsafe outcomes keep a digest, matching the only receipt kinds
                // DecodeState accepts; denials leave no receipt, so the same ID can be submitted
                // again.
                if (b.Receipt.Status == ReceiptStatus.Accepted || b.Receipt.Status == ReceiptStatus.Rejected) candidate.intentDigests[c.Id] = Digest(bytes);
                return CommitCandidate(candidate, b, "command:" + c.Id.ClientOrderId);
            }
        }
        /// <summary>
        /// Same two-phase admission and commit as Execute, applied to protection intents, with
        /// digests taken over the encoded intent.
        /// </summary>
        internal Batch ExecuteProtection(PositionProtectionIntent i, Func<ExecutionError> authorize, CancellationToken cancellation)
        {
            if (ledger == null) return ExecuteProtectionInMemory(i, authorize, cancellation);
            var bytes = codec.EncodeProtection(i); long expected; ExecutionError permission;
            lock (Gate) { if (Duplicate(i.Id, bytes, out var d)) return d; if (ledgerFenced || !armed) return new Batch { Receipt = Denied(i.Id, ExecutionError.NotReady) }; expected = revision; }
            permission = cancellation.IsCancellationRequested ? ExecutionError.NotReady : authorize();
            lock (Gate)
            {
                if (Duplicate(i.Id, bytes, out var d)) return d; if (revoked) return new Batch { Receipt = Denied(i.Id, ExecutionError.NotReady) }; if (expected != revision || permission != ExecutionError.None) return new Batch { Receipt = Denied(i.Id, permission == ExecutionError.None ? ExecutionError.Conflict : permission) };
                var candidate = Candidate(); var b = candidate.ExecuteProtectionAdmitted(i, expected, permission, cancellation);
                if (b.Receipt.Status == ReceiptStatus.Accepted || b.Receipt.Status == ReceiptStatus.Rejected) candidate.intentDigests[i.Id] = Digest(bytes);
                return CommitCandidate(candidate, b, "protection:" + i.Id.ClientOrderId);
            }
        }
        internal Batch Advance(PaperMarketFrame frame)
        {
            if (ledger == null) return AdvanceInMemory(frame);
            lock (Gate)
            {
                // Ignored when fenced, untruthful or revoked. A frame that makes the candidate
                // revoke is not committed, because DecodeState rejects revoked state; instead this
                // instance is revoked and disarmed directly and null is returned.
                if (ledgerFenced || !truth || revoked) return null; var candidate = Candidate(); var b = candidate.AdvanceInMemory(frame); if (candidate.revoked) { revoked = true; armed = false; snapshots.Clear(); return null; }
                // Frames the candidate ignores return null and commit nothing.
                return b == null ? null : CommitCandidate(candidate, b, "market:" + frame.Instrument.Symbol + ":" + frame.Revision);
            }
        }
        /// <summary>
        /// Registers rules through a committed candidate. Identical rules for a known instrument
        /// return true with no commit or publication; different rules for a known instrument return
        /// false.
        /// </summary>
        internal bool RegisterInstrument(PaperInstrumentRules value, out Batch publication)
        {
            if (ledger == null) return RegisterInstrumentInMemory(value, out publication);
            lock (Gate)
            {
                publication = null; if (ledgerFenced || revoked) return false; var candidate = Candidate(); if (!candidate.RegisterInstrumentInMemory(value, out var candidatePublication)) return false;
                if (candidatePublication == null) return true;
                publication = CommitCandidate(candidate, candidatePublication, "register:" + value.Instrument.Symbol);
                return publication != null && publication.AcceptedMarket;
            }
        }
        /// <summary>
        /// Serializes the immutable account settings in a fixed field order; the bytes are embedded
        /// in every state blob and must match byte for byte on decode, so state saved under other
        /// settings is never loaded.
        /// </summary>
        private byte[] SettingsBytes() { using (var m = new MemoryStream()) using (var w = new BinaryWriter(m, Encoding.UTF8, true)) { w.Write(settings.OpeningBalance); w.Write(settings.Leverage); w.Write(settings.MakerFeePercent); w.Write(settings.TakerFeePercent); w.Write((int)settings.PositionMode); Nullable(w, settings.MaximumOrderNotional); return m.ToArray(); } }

        /// <summary>
        /// Writes the whole mutable state in the layout DecodeState reads back, field for field.
        /// Dictionaries are sorted by key string, orders by priority and roles by native order id,
        /// so equal states give equal bytes. Each last frame carries its live-market flag,
        /// remaining bid and ask quantity and consumed trade revision, written as 0 when absent.
        /// Any layout change must be mirrored in DecodeState.
        /// </summary>
        private byte[] EncodeState() { using (var m = new MemoryStream()) using (var w = new BinaryWriter(m, Encoding.UTF8, true)) { w.Write("LYNX-PAPER-STATE"); w.Write("1.0.0"); Blob(w, SettingsBytes()); w.Write(revision); w.Write(serial); w.Write(lastClock); w.Write(nativeDeadline); w.Write(balance); w.Write(fees); w.Write(realized); w.Write(truth); w.Write(revoked); w.Write(armed); w.Write(restoredLifetimes.Count); foreach (var z in restoredLifetimes.OrderBy(x => x.Key.ToString())) { Instrument(w, z.Key); w.Write(z.Value[0]); w.Write(z.Value[1]); } w.Write(rules.Count); foreach (var x in rules.Values.OrderBy(x => x.Instrument.ToString())) { Instrument(w, x.Instrument); w.Write(x.QuantityStep); w.Write(x.PriceTick); w.Write(x.MinimumQuantity); w.Write(x.MinimumNotional); w.Write(x.PaperMaximumNotional); Nullable(w, x.MaximumLimitQuantity); Nullable(w, x.MaximumMarketQuantity); } w.Write(positions.Count); foreach (var z in positions.OrderBy(x => x.Key.ToString())) { PositionKey(w, z.Key); w.Write(z.Value.Quantity); w.Write(z.Value.Entry); } w.Write(orders.Count); foreach (var x in orders.Values.OrderBy(x => x.Priority)) { Blob(w, codec.EncodeCommand(x.Command)); w.Write(x.Native); w.Write(x.Client); w.Write(x.Token); w.Write(x.Priority); w.Write(x.Admitted); w.Write(x.Quantity); w.Write(x.Price); w.Write(x.Filled); w.Write(x.FillNotional); w.Write((int)x.Lifecycle); w.Write(x.Final); } w.Write(roles.Count); foreach (var x in roles.Values.OrderBy(x => x.Identity.NativeOrderId)) { PositionKey(w, x.Identity.Target); w.Write((int)x.Identity.Role); w.Write((int)x.Identity.PositionMode); w.Write((int)x.Identity.Coverage); w.Write(x.Identity.NativePositionBinding); w.Write(x.Identity.NativeOrderId); w.Write(x.Identity.NativeCreationToken); w.Write(x.Identity.NativeIdIsLifetimeUnique); w.Write(x.Trigger); w.Write(x.Filled); w.Write((int)x.Basis); w.Write(x.Removed); w.Write(x.Parent ?? ""); w.Write(x.Intent != null); if (x.Intent != null) Blob(w, codec.EncodeProtection(x.Intent)); } w.Write(receipts.Count); foreach (var x in receipts.OrderBy(x => x.Key.ToString())) { Key(w, x.Key); w.Write((int)x.Value.Status); w.Write((int)x.Value.Error); w.Write(x.Value.Reason ?? ""); w.Write(x.Value.NativeOrderId ?? ""); Blob(w, intentDigests.TryGetValue(x.Key, out var d) ? d : Array.Empty<byte>()); } w.Write(lastFrames.Count); foreach (var z in lastFrames.OrderBy(x => x.Key.ToString())) { var f = z.Value; Instrument(w, z.Key); w.Write(f.Generation); w.Write(f.Revision); w.Write(f.QuoteRevision); w.Write(f.TradeRevision); w.Write(f.DeadlineMilliseconds); w.Write(f.Source); w.Write(f.LifetimeId); w.Write(f.ClockMilliseconds); w.Write(f.ObservedAt.ToUnixTimeMilliseconds()); w.Write(f.Bid); w.Write(f.Ask); w.Write(f.BidQuantity); w.Write(f.AskQuantity); Nullable(w, f.Last); Nullable(w, f.Mark); Nullable(w, f.TradePrice); Nullable(w, f.TradeQuantity); w.Write((int)f.AggressorSide); w.Write(markets.ContainsKey(z.Key)); w.Write(bidLeft[z.Key]); w.Write(askLeft[z.Key]); w.Write(consumedTradeRevisions.TryGetValue(z.Key, out var consumed) ? consumed : 0L); } w.Write(audit.Count); foreach (var a in audit) w.Write(a); return m.ToArray(); } }

        private void DecodeState(byte[] bytes)
        {
            // The stream wraps the given array; trailing bytes are caught at the end by comparing
            // position with length.
            using (var m = new MemoryStream(bytes)) using (var r = new BinaryReader(m, Encoding.UTF8, true))
            {
                // The magic string, schema version and settings blob must all match before any
                // field is trusted.
                if (r.ReadString() != "LYNX-PAPER-STATE" || r.ReadString() != "1.0.0" || !Same(Blob(r), SettingsBytes())) throw new InvalidDataException("Paper state schema/settings mismatch.");
                // Scalars come in EncodeState's order; each collection is cleared before being
                // refilled, so a decode replaces all prior state.
                revision = r.ReadInt64(); serial = r.ReadInt64(); lastClock = r.ReadInt64(); nativeDeadline = r.ReadInt64(); balance = r.ReadDecimal(); fees = r.ReadDecimal(); realized = r.ReadDecimal(); truth = r.ReadBoolean(); revoked = r.ReadBoolean(); armed = r.ReadBoolean(); restoredLifetimes.Clear(); for (int n = Count(r); n > 0; n--) { var i = Instrument(r); restoredLifetimes.Add(i, new[] { r.ReadString(), r.ReadString() }); }
                // Constructor arguments follow EncodeState's order: quantity step, price tick,
                // minimum quantity, minimum notional, paper maximum notional, then the optional
                // limit and market quantity caps.
                rules.Clear(); for (int n = Count(r); n > 0; n--) { var i = Instrument(r); var v = new PaperInstrumentRules(i, r.ReadDecimal(), r.ReadDecimal(), r.ReadDecimal(), r.ReadDecimal(), r.ReadDecimal(), Nullable(r), Nullable(r)); rules.Add(i, v); }
                // A position must be non-negative, have a positive entry price when open and
                // belong to a registered instrument; rules are decoded first so this check can
                // run.
                positions.Clear(); for (int n = Count(r); n > 0; n--) { var k = PositionKey(r); var p = new Position { Quantity = r.ReadDecimal(), Entry = r.ReadDecimal() }; if (p.Quantity < 0 || p.Entry < 0 || (p.Quantity > 0 && p.Entry <= 0) || !rules.ContainsKey(k.Instrument)) throw new InvalidDataException("Invalid actual Paper position."); positions.Add(k, p); } orders.Clear();
                // An order must belong to this context, be positively sized and priced, keep 0 ≤
                // Filled ≤ Quantity and a non-negative fill notional, and carry a defined
                // lifecycle value.
                for (int n = Count(r); n > 0; n--) { var o = new Order { Command = codec.DecodeCommand(Blob(r)), Native = r.ReadString(), Client = r.ReadString(), Token = r.ReadString(), Priority = r.ReadInt64(), Admitted = r.ReadInt64(), Quantity = r.ReadDecimal(), Price = r.ReadDecimal(), Filled = r.ReadDecimal(), FillNotional = r.ReadDecimal(), Lifecycle = (OrderLifecycle)r.ReadInt32(), Final = r.ReadBoolean() }; if (!o.Command.Id.Context.Equals(Context) || o.Filled < 0 || o.Filled > o.Quantity || o.FillNotional < 0 || o.Quantity <= 0 || o.Price <= 0 || !Enum.IsDefined(typeof(OrderLifecycle), o.Lifecycle)) throw new InvalidDataException("Invalid actual Paper order."); orders.Add(o.Command.Id, o); } roles.Clear();
                // A role needs a positive trigger, a non-negative filled quantity and an existing
                // position key; the optional intent blob is present only when its flag is true.
                for (int n = Count(r); n > 0; n--) { var t = PositionKey(r); var identity = new NativeProtectionIdentity(t, (PositionProtectionRole)r.ReadInt32(), (TradingPositionMode)r.ReadInt32(), (PositionProtectionCoverage)r.ReadInt32(), r.ReadString(), r.ReadString(), r.ReadString(), r.ReadBoolean()); var role = new Role { Identity = identity, Trigger = r.ReadDecimal(), Filled = r.ReadDecimal(), Basis = (ProtectionTriggerBasis)r.ReadInt32(), Removed = r.ReadBoolean(), Parent = Empty(r.ReadString()) }; if (r.ReadBoolean()) role.Intent = codec.DecodeProtection(Blob(r)); if (role.Filled < 0 || role.Trigger <= 0 || !positions.ContainsKey(t)) throw new InvalidDataException("Invalid actual Paper role."); roles.Add(identity, role); } receipts.Clear(); intentDigests.Clear();
                // Every stored receipt must be Accepted or Unsafe and carry a 32-byte digest, the
                // SHA-256 size Digest produces.
                for (int n = Count(r); n > 0; n--) { var key = Key(r); var receipt = new DispatchReceipt(key, (ReceiptStatus)r.ReadInt32(), (ExecutionError)r.ReadInt32(), Empty(r.ReadString()), Empty(r.ReadString())); var digest = Blob(r); if (digest.Length != 32 || (receipt.Status != ReceiptStatus.Accepted && receipt.Status != ReceiptStatus.Rejected)) throw new InvalidDataException("Invalid actual Paper receipt digest."); receipts.Add(key, receipt); intentDigests.Add(key, digest); } lastFrames.Clear(); markets.Clear(); bidLeft.Clear(); askLeft.Clear(); consumedTradeRevisions.Clear(); snapshots.Clear();
                // Frames are rebuilt with this context, and the flag decides whether each is also
                // a live market; a consumed revision of 0 means none. The final checks need the
                // stream fully read, revision of at least 1 and the balance identity. For example,
                // opening 1000, realized 25 and fees 3 must give balance 1022. Untruthful or
                // revoked state is never loaded.
                for (int n = Count(r); n > 0; n--) { var i = Instrument(r); var gen = r.ReadInt64(); var rev = r.ReadInt64(); var qrev = r.ReadInt64(); var trev = r.ReadInt64(); var deadline = r.ReadInt64(); var source = r.ReadString(); var lifetime = r.ReadString(); var clock = r.ReadInt64(); var observed = DateTimeOffset.FromUnixTimeMilliseconds(r.ReadInt64()); var frame = new PaperMarketFrame(Context, i, gen, rev, deadline, source, lifetime, clock, observed, r.ReadDecimal(), r.ReadDecimal(), r.ReadDecimal(), r.ReadDecimal(), Nullable(r), Nullable(r), Nullable(r), Nullable(r), (PositionSide)r.ReadInt32(), qrev, trev); lastFrames.Add(i, frame); if (r.ReadBoolean()) markets.Add(i, frame); bidLeft.Add(i, r.ReadDecimal()); askLeft.Add(i, r.ReadDecimal()); var consumed = r.ReadInt64(); if (consumed > 0) consumedTradeRevisions.Add(i, consumed); } audit.Clear(); for (int n = Count(r); n > 0; n--) audit.Add(r.ReadString()); if (m.Position != m.Length || revision <= 0 || serial < 0 || lastClock < 0 || fees < 0 || balance != settings.OpeningBalance + realized - fees || !truth || revoked) throw new InvalidDataException("Invalid/revoked actual Paper state.");
            }
        }

        /// <summary>
        /// A journal receipt that is null or InDoubt fits any stored receipt; otherwise status and
        /// native order ID must both match, since &amp;&amp; binds tighter than ||.
        /// </summary>
        private static bool ReceiptCompatible(DispatchReceipt common, DispatchReceipt actual) => common == null || common.Status == ReceiptStatus.Unknown || common.Status == actual.Status && common.NativeOrderId == actual.NativeOrderId;
        /// <summary>
        /// Field-by-field rule equality, used to confirm restored rules equal the constructor's.
        /// </summary>
        private static bool SameRule(PaperInstrumentRules a, PaperInstrumentRules b) => a.QuantityStep == b.QuantityStep && a.PriceTick == b.PriceTick && a.MinimumQuantity == b.MinimumQuantity && a.MinimumNotional == b.MinimumNotional && a.PaperMaximumNotional == b.PaperMaximumNotional && a.MaximumLimitQuantity == b.MaximumLimitQuantity && a.MaximumMarketQuantity == b.MaximumMarketQuantity;
        /// <summary>
        /// Turns the empty string written for a null back into null.
        /// </summary>
        private static string Empty(string s) => s.Length == 0 ? null : s;
        private static byte[] Digest(byte[] bytes) { using (var s = SHA256.Create()) return s.ComputeHash(bytes); }
        /// <summary>
        /// SequenceEqual compares lengths and every byte in order.
        /// </summary>
        private static bool Same(byte[] a, byte[] b) => a.SequenceEqual(b);
        private static void Blob(BinaryWriter w, byte[] bytes) { w.Write(bytes.Length); w.Write(bytes); }
        /// <summary>
        /// A blob length must be between 0 and 16 MiB and no larger than the bytes left, so a
        /// corrupt length fails before a large read.
        /// </summary>
        private static byte[] Blob(BinaryReader r) { int n = r.ReadInt32(); if (n < 0 || n > 16777216 || r.BaseStream.Length - r.BaseStream.Position < n) throw new InvalidDataException("Invalid state blob."); return r.ReadBytes(n); }
        /// <summary>
        /// Negative counts or counts above one million are treated as corrupt.
        /// </summary>
        private static int Count(BinaryReader r) { int n = r.ReadInt32(); if (n < 0 || n > 1000000) throw new InvalidDataException("Invalid state collection."); return n; }
        private static void Nullable(BinaryWriter w, decimal? v) { w.Write(v.HasValue); if (v.HasValue) w.Write(v.Value); }
        private static decimal? Nullable(BinaryReader r) => r.ReadBoolean() ? r.ReadDecimal() : (decimal?)null;
        private void Instrument(BinaryWriter w, InstrumentKey i) { w.Write(i.MarketType); w.Write(i.Symbol); }
        /// <summary>
        /// Only market type and symbol are stored; the venue always comes from this instance's
        /// context.
        /// </summary>
        private InstrumentKey Instrument(BinaryReader r) => new InstrumentKey(Context.Connection.Venue, r.ReadString(), r.ReadString());
        private void PositionKey(BinaryWriter w, PositionKey p) { Instrument(w, p.Instrument); w.Write((int)p.Side); }
        /// <summary>
        /// Position keys are rebuilt with this instance's context, so decoded state never yields
        /// keys for another account.
        /// </summary>
        private PositionKey PositionKey(BinaryReader r) => new PositionKey(Context, Instrument(r), (PositionSide)r.ReadInt32());
        private void Key(BinaryWriter w, OrderKey key) { Instrument(w, key.Instrument); w.Write(key.ClientOrderId); }
        /// <summary>
        /// Order keys likewise take this instance's context plus the stored instrument and client
        /// order id.
        /// </summary>
        private OrderKey Key(BinaryReader r) => new OrderKey(Context, Instrument(r), r.ReadString());
        public PaperAccountSettings AccountSettings => settings;
        /// <summary>
        /// Returns a sorted, read-only copy taken under Gate; later registrations do not appear in
        /// it.
        /// </summary>
        public IReadOnlyList<PaperInstrumentRules> RegisteredInstrumentRules { get { lock (Gate) return Array.AsReadOnly(rules.Values.OrderBy(x => x.Instrument.ToString()).ToArray()); } }
        public PaperInstrumentRules GetInstrumentRules(InstrumentKey instrument) { lock (Gate) return rules.TryGetValue(instrument, out var value) ? value : null; }
        public bool TryRegisterInstrument(PaperInstrumentRules value) => RegisterInstrument(value, out _);
        /// <summary>
        /// Adds rules for a new instrument with flat long and short positions, raises revision and
        /// publishes snapshots. It rejects rules whose risk ceiling is below the minimum notional,
        /// instruments outside the context, a revoked session or a clock behind lastClock. For a
        /// known instrument it only reports whether the rules are identical, leaving publication
        /// null, which lets RegisterInstrument skip the commit.
        /// </summary>
        internal bool RegisterInstrumentInMemory(PaperInstrumentRules value, out Batch publication)
        {
            lock (Gate)
            {
                publication = null;
                if (value == null || RiskCeiling(value) < value.MinimumNotional || !Context.Accepts(value.Instrument) || revoked || clock.MonotonicMilliseconds < lastClock) return false;
                if (rules.TryGetValue(value.Instrument, out var existing))
                    return existing.QuantityStep == value.QuantityStep && existing.PriceTick == value.PriceTick && existing.MinimumQuantity == value.MinimumQuantity && existing.MinimumNotional == value.MinimumNotional && existing.PaperMaximumNotional == value.PaperMaximumNotional && existing.MaximumLimitQuantity == value.MaximumLimitQuantity && existing.MaximumMarketQuantity == value.MaximumMarketQuantity;
                rules.Add(value.Instrument, value);
                foreach (var side in new[] { PositionSide.Long, PositionSide.Short })
                    positions.Add(new PositionKey(Context, value.Instrument, side), new Position());
                revision++;
                publication = new Batch();
                Refresh(publication);
                return true;
            }
        }

        /// <summary>
        /// The largest entry notional allowed: the instrument's paper maximum, lowered by the
        /// account maximum when one is set. Example: 5000 and 2000 give 2000.
        /// </summary>
        private decimal RiskCeiling(PaperInstrumentRules r) => settings.MaximumOrderNotional.HasValue ? Math.Min(r.PaperMaximumNotional, settings.MaximumOrderNotional.Value) : r.PaperMaximumNotional;
        readonly IExecutionClock clock; readonly PaperAccountSettings settings;
        /// <summary>
        /// armed and lineageVerified start true for a fresh session; InitializeLedger clears them
        /// for a restored one. restoredLifetimes maps an instrument to its authorized source and
        /// lifetime ID. audit holds fill and protection trade lines that are persisted with the
        /// state. intentDigests holds the SHA-256 of each receipted payload.
        /// </summary>
        bool armed = true; bool lineageVerified = true; readonly Dictionary<InstrumentKey, string[]> restoredLifetimes = new Dictionary<InstrumentKey, string[]>(); readonly List<string> audit = new List<string>(); readonly Dictionary<OrderKey, byte[]> intentDigests = new Dictionary<OrderKey, byte[]>(); internal readonly object Gate = new object();
        readonly Dictionary<InstrumentKey, PaperInstrumentRules> rules = new Dictionary<InstrumentKey, PaperInstrumentRules>();
        /// <summary>
        /// Frames currently usable for trading; an instrument can be missing here yet present in
        /// lastFrames after an invalidation, a rebind authorization or a restore.
        /// </summary>
        readonly Dictionary<InstrumentKey, PaperMarketFrame> markets = new Dictionary<InstrumentKey, PaperMarketFrame>();
        /// <summary>
        /// Newest accepted frame per instrument; it values open positions in Equity, drives
        /// snapshots and is the baseline for ordering checks on later frames.
        /// </summary>
        readonly Dictionary<InstrumentKey, PaperMarketFrame> lastFrames = new Dictionary<InstrumentKey, PaperMarketFrame>();
        /// <summary>
        /// Highest trade revision already used for passive fills per instrument, so a repeated
        /// trade print is not filled twice.
        /// </summary>
        readonly Dictionary<InstrumentKey, long> consumedTradeRevisions = new Dictionary<InstrumentKey, long>();
        /// <summary>
        /// Book quantity left at the current quote for taker fills and triggered protection, reset
        /// only when the quote revision advances.
        /// </summary>
        readonly Dictionary<InstrumentKey, decimal> bidLeft = new Dictionary<InstrumentKey, decimal>(); readonly Dictionary<InstrumentKey, decimal> askLeft = new Dictionary<InstrumentKey, decimal>();
        readonly Dictionary<OrderKey, Order> orders = new Dictionary<OrderKey, Order>(); readonly Dictionary<PositionKey, Position> positions = new Dictionary<PositionKey, Position>();
        readonly Dictionary<NativeProtectionIdentity, Role> roles = new Dictionary<NativeProtectionIdentity, Role>();
        /// <summary>
        /// One receipt per accepted or Unsafe command or intent ID, replayed for duplicates and
        /// listed in PreparationFacts.
        /// </summary>
        readonly Dictionary<OrderKey, DispatchReceipt> receipts = new Dictionary<OrderKey, DispatchReceipt>();
        /// <summary>
        /// Last published snapshot per instrument, served by GetCachedPaperSnapshot and emptied
        /// whenever trust is lost.
        /// </summary>
        readonly Dictionary<InstrumentKey, PaperExecutionSnapshot> snapshots = new Dictionary<InstrumentKey, PaperExecutionSnapshot>();
        /// <summary>
        /// revision counts every state change and starts at 1; serial feeds NextIdentity and order
        /// priority; lastClock is the newest monotonic time applied; nativeDeadline bounds the
        /// protection and fill facets. truth false or revoked true stop trading and cannot be
        /// persisted.
        /// </summary>
        long revision = 1, serial, lastClock, nativeDeadline; decimal balance, fees, realized; bool truth = true, revoked;
        /// <summary>
        /// Requires a valid low-risk paper context, a positive generation, a session id of 1 to 64
        /// characters, non-null clock and settings, and at least one rule. Each rule must fit its
        /// own risk ceiling, belong to the context and be unique, and it gets flat long and short
        /// positions.
        /// </summary>
        public PaperExecutionBackend(TradingContext context, IExecutionClock clock, long generation, PaperAccountSettings settings, IEnumerable<PaperInstrumentRules> rules, string simulationSessionId, IPaperLedgerStore ledger = null, IPaperLedgerIntentCodec intentCodec = null)
        {
            if (context.Mode != TradingMode.Emulation || !context.IsValid || generation <= 0 || string.IsNullOrWhiteSpace(simulationSessionId) || simulationSessionId.Length > 64) throw new ArgumentException("Paper requires a new scoped simulation session.");
            Context = context; this.clock = clock ?? throw new ArgumentNullException(nameof(clock)); this.settings = settings ?? throw new ArgumentNullException(nameof(settings)); Generation = generation; SimulationSessionId = simulationSessionId; balance = settings.OpeningBalance; lastClock = clock.MonotonicMilliseconds;
            if (rules == null) throw new ArgumentNullException(nameof(rules)); foreach (var r in rules) { if (r == null || RiskCeiling(r) < r.MinimumNotional || !context.Accepts(r.Instrument) || this.rules.ContainsKey(r.Instrument)) throw new ArgumentException("Foreign/duplicate paper rules."); this.rules.Add(r.Instrument, r); foreach (var side in new[] { PositionSide.Long, PositionSide.Short }) positions.Add(new PositionKey(context, r.Instrument, side), new Position()); }
            if (this.rules.Count == 0) throw new ArgumentException("Missing paper instruments.");
            InitializeLedger(ledger, intentCodec);
        }
        /// <summary>
        /// Snapshots are returned only for the current generation; after any loss of trust the
        /// cache is empty until the next Refresh.
        /// </summary>
        public PaperExecutionSnapshot GetCachedPaperSnapshot(InstrumentKey instrument, long generation) { lock (Gate) return generation == Generation && snapshots.TryGetValue(instrument, out var value) ? value : null; }
        /// <summary>
        /// Without a ledger, a null list or any restored command lacking a receipt clears truth,
        /// and the republished snapshots then carry no positions, orders or fills.
        /// </summary>
        internal void CheckRestoredCommands(IReadOnlyList<ExecutionCommand> commands)
        { lock (Gate) if (commands == null || commands.Any(c => !receipts.ContainsKey(c.Id))) { truth = false; Refresh(new Batch()); } }
        /// <summary>
        /// A known instrument gets full capabilities derived from its rules, with the risk ceiling
        /// as maximum notional and Last and Mark as trigger bases; an unknown one gets cancel-only
        /// capabilities.
        /// </summary>
        internal ExecutionCapabilities Capabilities(InstrumentKey instrument) { lock (Gate) return rules.TryGetValue(instrument, out var r) ? new ExecutionCapabilities(true, true, true, r.QuantityStep, r.PriceTick, r.MinimumQuantity, r.MinimumNotional, RiskCeiling(r), true, new[] { ProtectionTriggerBasis.Last, ProtectionTriggerBasis.Mark }, true, true, true, ReductionGuarantee.NativeReduceOnly, false, r.QuantityStep, 0m, true, false, true, false, true, false, true, true, false) : ExecutionCapabilities.ForCancelOnly(false, false); }
        /// <summary>
        /// The one-way flag follows the requested position mode; unknown instruments yield null.
        /// </summary>
        internal PositionProtectionCapabilities ProtectionCapabilities(InstrumentKey instrument, TradingPositionMode mode) { lock (Gate) return rules.TryGetValue(instrument, out var r) ? new PositionProtectionCapabilities(true, true, true, mode == TradingPositionMode.OneWay, false, ReductionGuarantee.NativeReduceOnly, r.PriceTick, r.QuantityStep, new[] { ProtectionTriggerBasis.Last, ProtectionTriggerBasis.Mark }) : null; }
        /// <summary>
        /// Trading on an instrument needs truth, arming, no revocation, a clock not behind
        /// lastClock and a live market frame whose deadline is still ahead.
        /// </summary>
        bool Ready(InstrumentKey instrument) => truth && armed && !revoked && clock.MonotonicMilliseconds >= lastClock && markets.TryGetValue(instrument, out var m) && m.DeadlineMilliseconds > clock.MonotonicMilliseconds;
        /// <summary>
        /// Dropping one instrument's market makes it unready until its next accepted frame;
        /// dropping all markets also revokes the session, which nothing here reverses. A foreign
        /// context, other generation or unknown instrument returns false.
        /// </summary>
        public bool InvalidateMarket(TradingContext context, long generation, InstrumentKey? instrument = null)
        { lock (Gate) { if (!context.Equals(Context) || generation != Generation || instrument.HasValue && !rules.ContainsKey(instrument.Value)) return false; if (instrument.HasValue) markets.Remove(instrument.Value); else { markets.Clear(); revoked = true; } snapshots.Clear(); return true; } }
        /// <summary>
        /// Each call consumes one serial value. Example: session S at serial 4 yields paper.S.5.
        /// </summary>
        string NextIdentity() => "paper." + SimulationSessionId + "." + (++serial);
        /// <summary>
        /// Fee rates are percentages of notional; 10000 at a taker rate of 0.05 costs 5.
        /// </summary>
        decimal Fee(decimal notional, bool maker) => notional * (maker ? settings.MakerFeePercent : settings.TakerFeePercent) / 100;
        /// <summary>
        /// Margin locked by open positions at entry price divided by leverage; flat positions
        /// contribute 0.
        /// </summary>
        decimal PositionMargin() => positions.Values.Sum(p => p.Quantity * p.Entry / settings.Leverage);
        /// <summary>
        /// Reserves margin plus taker fee for the unfilled part of each open entry order; except
        /// leaves out one order so it is not counted against itself when amended or filled.
        /// </summary>
        decimal Reserved(Order except = null) => orders.Values.Where(o => !o.Terminal && o.Command.IsEntry && !ReferenceEquals(o, except)).Sum(o => (o.Quantity - o.Filled) * o.Price / settings.Leverage + Fee((o.Quantity - o.Filled) * o.Price, false));
        /// <summary>
        /// Unrealized profit values longs at the last bid and shorts at the last ask. Example: long
        /// 2 at 100 with bid 110 adds 20; short 1 at 100 with ask 95 adds 5. Instruments with no
        /// frame add nothing.
        /// </summary>
        decimal Equity() => balance + positions.Sum(x => x.Value.Quantity == 0 || !lastFrames.TryGetValue(x.Key.Instrument, out var m) ? 0 : x.Value.Quantity * ((x.Key.Side == PositionSide.Long ? m.Bid : m.Ask) - x.Value.Entry) * (x.Key.Side == PositionSide.Long ? 1 : -1));
        /// <summary>
        /// Entry margin is trusted only when every open position's instrument is Ready.
        /// </summary>
        bool MarginReady() => truth && armed && positions.All(p => p.Value.Quantity == 0 || Ready(p.Key.Instrument));
        /// <summary>
        /// Taking the lower of balance and equity means unrealized gains never raise buying power
        /// while losses reduce it. Example: balance 1000, equity 1100, margin 200, reserved 50
        /// gives 750; equity 900 gives 650.
        /// </summary>
        decimal Available(Order except = null) => Math.Max(0m, Math.Min(balance, Equity()) - PositionMargin() - Reserved(except));
        /// <summary>
        /// Entries target the command's own side; reducing orders target the position named in
        /// their reduction.
        /// </summary>
        PositionKey Target(Order o) => !o.Command.IsReducing ? new PositionKey(Context, o.Command.Id.Instrument, o.Command.Side) : o.Command.Reduction.Target;
        DispatchReceipt Denied(OrderKey id, ExecutionError error, string reason = null) => new DispatchReceipt(id, ReceiptStatus.NotSent, error, reason);
        /// <summary>
        /// In memory, a known ID replays its stored receipt without comparing payloads; authorize
        /// runs outside Gate and ExecuteAdmitted rechecks the revision.
        /// </summary>
        internal Batch ExecuteInMemory(ExecutionCommand c, Func<ExecutionError> authorize, CancellationToken cancellation)
        {
            long expected; lock (Gate) { if (receipts.TryGetValue(c.Id, out var d)) return new Batch { Receipt = d }; expected = revision; }
            var permission = cancellation.IsCancellationRequested ? ExecutionError.NotReady : authorize();
            return ExecuteAdmitted(c, expected, permission, cancellation);
        }
        /// <summary>
        /// Validates and applies one command under Gate. Denials return before touching state and
        /// store no receipt, except PostOnly crossings, which store an Unsafe receipt so repeats
        /// give the same answer.
        /// </summary>
        Batch ExecuteAdmitted(ExecutionCommand c, long expected, ExecutionError permission, CancellationToken cancellation)
        {
            lock (Gate)
            {
                var b = new Batch(); if (receipts.TryGetValue(c.Id, out var d)) { b.Receipt = d; return b; }
                // A command for another generation, context or an unregistered instrument is
                // denied as WrongAccount.
                if (c.Generation != Generation || !c.Id.Context.Equals(Context) || !rules.ContainsKey(c.Id.Instrument)) { b.Receipt = Denied(c.Id, ExecutionError.SessionChanged); return b; }
                // Cancels only need truth and a non-regressed clock, so open orders can be
                // cancelled while the market is stale or the session is unarmed; everything else
                // needs Ready. An expired deadline or a cancelled token denies as
                // RecoveryRequired.
                if ((c.Primitive == ExecutionPrimitive.Cancel ? !(truth && clock.MonotonicMilliseconds >= lastClock) : !Ready(c.Id.Instrument)) || c.DeadlineMilliseconds <= clock.MonotonicMilliseconds || cancellation.IsCancellationRequested) { b.Receipt = Denied(c.Id, ExecutionError.NotReady); return b; }
                // A change since the revision was read, or a refused authorization, denies the
                // command; the authorization error is passed through.
                if (expected != revision || permission != ExecutionError.None) { b.Receipt = Denied(c.Id, permission == ExecutionError.None ? ExecutionError.Conflict : permission); return b; }
                // Market and close IOC primitives are capped by the market quantity limit,
                // everything else by the limit quantity limit.
                var r = rules[c.Id.Instrument]; var cap = c.Primitive == ExecutionPrimitive.Market || c.Primitive == ExecutionPrimitive.CloseMarket ? r.MaximumMarketQuantity : r.MaximumLimitQuantity;
                if ((c.IsOrder || c.Primitive == ExecutionPrimitive.AmendLimit) && cap.HasValue && c.Quantity > cap.Value) { b.Receipt = Denied(c.Id, ExecutionError.InvalidPlan, "Actual quantity maximum exceeded."); return b; }
                // New exposure is refused while any open position's market is unready, since
                // equity and margin could not be valued.
                if (c.IsEntry && !MarginReady()) { b.Receipt = Denied(c.Id, ExecutionError.NotReady); return b; }
                // An entry must state the account's position mode and leverage in its basis.
                if (c.IsEntry && (c.Basis == null || c.Basis.PositionMode != settings.PositionMode || c.Basis.Leverage != settings.Leverage)) { b.Receipt = Denied(c.Id, ExecutionError.InvalidPlan); return b; }
                // Quantities must be positive multiples of the step and prices positive; only
                // limit, PostOnly and modify prices must sit on the tick. Entries must also meet
                // minimum quantity and notional and stay within the risk ceiling, measured at the
                // command price.
                if ((c.IsOrder || c.Primitive == ExecutionPrimitive.AmendLimit) && (c.Quantity <= 0 || c.Quantity % r.QuantityStep != 0 || c.Price <= 0 || ((c.Primitive == ExecutionPrimitive.Limit || c.Primitive == ExecutionPrimitive.CloseLimit || c.Primitive == ExecutionPrimitive.AmendLimit) && c.Price % r.PriceTick != 0) || (c.IsEntry && (c.Quantity < r.MinimumQuantity || c.Quantity * c.Price < r.MinimumNotional || c.Quantity * c.Price > RiskCeiling(r))))) { b.Receipt = Denied(c.Id, ExecutionError.InvalidPlan); return b; }
                if (c.Primitive == ExecutionPrimitive.Cancel)
                {
                    // Only a known, non-terminal order can be cancelled.
                    if (!orders.TryGetValue(c.Target, out var o) || o.Terminal) { b.Receipt = Denied(c.Id, ExecutionError.TerminalTarget); return b; }
                    // A cancel completes immediately and is final.
                    o.Lifecycle = OrderLifecycle.Cancelled; o.Final = true; revision++; Event(o, b, ExecutionEventKind.Cancelled);
                    b.Receipt = new DispatchReceipt(c.Id, ReceiptStatus.Accepted, ExecutionError.None, nativeOrderId: o.Native);
                }
                else if (c.Primitive == ExecutionPrimitive.AmendLimit)
                {
                    // An amendment must name the order's native ID, original quantity and price,
                    // use the native amend route and keep its execution policy. It may only
                    // shrink or reprice: the new quantity must exceed what is filled and not
                    // exceed the current quantity.
                    if (!orders.TryGetValue(c.Target, out var o) || o.Terminal || c.Quantity <= o.Filled || o.Native != c.Amend.NativeOrderId || o.Quantity != c.Amend.OriginalQuantity || o.Price != c.Amend.OriginalPrice || c.Quantity > o.Quantity || c.Amend.Route != AmendRoute.NativeAtomic || c.LimitExecutionPolicy != o.Command.LimitExecutionPolicy) { b.Receipt = Denied(c.Id, ExecutionError.Conflict); return b; }
                    // A PostOnly amendment that would cross is answered Unsafe and its receipt
                    // stored, with no change to the order.
                    var m0 = markets[c.Id.Instrument]; if (c.LimitExecutionPolicy == LimitExecutionPolicy.PostOnly && Cross(c.Side, c.Price, m0)) { b.Receipt = new DispatchReceipt(c.Id, ReceiptStatus.Rejected, ExecutionError.NativeRejected, "Crossing paper PostOnly amendment."); receipts[c.Id] = b.Receipt; return b; }
                    // The new remaining size must be fundable with the order's own reservation
                    // excluded from Available.
                    if (o.Command.IsEntry && (c.Quantity - o.Filled) * c.Price / settings.Leverage + Fee((c.Quantity - o.Filled) * c.Price, false) > Available(o)) { b.Receipt = Denied(c.Id, ExecutionError.NotReady); return b; }
                    // A new priority from serial sends the amended order to the back of the queue,
                    // and it may fill at once if it now crosses.
                    o.Quantity = c.Quantity; o.Price = c.Price; o.Priority = ++serial; revision++; Marketable(o, b);
                    b.Receipt = new DispatchReceipt(c.Id, ReceiptStatus.Accepted, ExecutionError.None, nativeOrderId: o.Native);
                }
                else if (c.IsOrder)
                {
                    // Market and close IOC orders always take liquidity; limits take liquidity
                    // only when their price reaches the opposite quote.
                    var m = markets[c.Id.Instrument]; bool cross = c.Primitive == ExecutionPrimitive.Market || c.Primitive == ExecutionPrimitive.CloseMarket || Cross(c.Side, c.Price, m);
                    // A PostOnly order that would cross is answered Unsafe and its receipt stored,
                    // with no order created.
                    if (c.LimitExecutionPolicy == LimitExecutionPolicy.PostOnly && cross) { b.Receipt = new DispatchReceipt(c.Id, ReceiptStatus.Rejected, ExecutionError.NativeRejected, "Crossing paper PostOnly order."); receipts[c.Id] = b.Receipt; return b; }
                    var target = c.IsReducing ? c.Reduction.Target : new PositionKey(Context, c.Id.Instrument, c.Side);
                    // An entry is refused while the opposite side of the same instrument has an
                    // open position or an open entry order, so an instrument never builds long and
                    // short exposure at once.
                    if (c.IsEntry && (positions[new PositionKey(Context, c.Id.Instrument, c.Side == PositionSide.Long ? PositionSide.Short : PositionSide.Long)].Quantity > 0 || orders.Values.Any(o => !o.Terminal && o.Command.IsEntry && o.Command.Id.Instrument.Equals(c.Id.Instrument) && o.Command.Side != c.Side))) { b.Receipt = Denied(c.Id, ExecutionError.Conflict); return b; }
                    // Crossing entries are checked at the quote they would fill against, ask for
                    // longs and bid for shorts; resting ones at their limit price.
                    var price = cross ? (c.Side == PositionSide.Long ? m.Ask : m.Bid) : c.Price;
                    if (c.IsEntry && c.Quantity * price > RiskCeiling(r)) { b.Receipt = Denied(c.Id, ExecutionError.InvalidPlan); return b; }
                    // The entry's margin plus taker fee must fit within Available.
                    if (c.IsEntry && c.Quantity * price / settings.Leverage + Fee(c.Quantity * price, false) > Available()) { b.Receipt = Denied(c.Id, ExecutionError.NotReady); return b; }
                    // A reducing order must target an open position whose quantity equals the
                    // quantity the caller observed, under the account's position mode.
                    if (c.IsReducing && (positions[target].Quantity <= 0 || positions[target].Quantity != c.Reduction.ObservedQuantity || c.Reduction.PositionMode != settings.PositionMode)) { b.Receipt = Denied(c.Id, ExecutionError.PositionChanged); return b; }
                    // The native, client and token IDs take three consecutive serial values, and
                    // the order's priority is the last of them, so later orders rank behind
                    // earlier ones.
                    var o = new Order { Command = c, Native = NextIdentity(), Client = NextIdentity(), Token = NextIdentity(), Priority = serial, Admitted = clock.MonotonicMilliseconds, Quantity = c.Quantity, Price = c.Price }; orders.Add(c.Id, o); revision++; Event(o, b, ExecutionEventKind.Acknowledged); Marketable(o, b);
                    // Whatever an IOC order did not fill at once is cancelled and made final in
                    // the same call.
                    if (c.Primitive == ExecutionPrimitive.Market || c.Primitive == ExecutionPrimitive.CloseMarket) { if (!o.Terminal) { o.Lifecycle = OrderLifecycle.Cancelled; o.Final = true; Event(o, b, ExecutionEventKind.Cancelled); } }
                    b.Receipt = new DispatchReceipt(c.Id, ReceiptStatus.Accepted, ExecutionError.None, nativeOrderId: o.Native);
                }
                else { b.Receipt = Denied(c.Id, ExecutionError.Unsupported); return b; }
                // Success stores the receipt, records the clock and opens a 5000 ms native
                // deadline before snapshots are rebuilt; checked throws on overflow.
                receipts[c.Id] = b.Receipt; lastClock = clock.MonotonicMilliseconds; nativeDeadline = checked(lastClock + 5000); Refresh(b);
                return b;
            }
        }
        /// <summary>
        /// Long crosses when its price reaches the ask, short when it reaches the bid. Example: a
        /// long limit at 101 against ask 100 crosses.
        /// </summary>
        static bool Cross(PositionSide side, decimal price, PaperMarketFrame m) => side == PositionSide.Long ? price >= m.Ask : price <= m.Bid;
        /// <summary>
        /// Fills a crossing or IOC order as taker at the top of the book, limited by the book
        /// quantity still left at the current quote; terminal and PostOnly orders never take
        /// liquidity here.
        /// </summary>
        void Marketable(Order o, Batch b)
        {
            var instrument = o.Command.Id.Instrument; var m = markets[instrument]; if (o.Terminal || o.Command.LimitExecutionPolicy == LimitExecutionPolicy.PostOnly || o.Command.Primitive != ExecutionPrimitive.Market && o.Command.Primitive != ExecutionPrimitive.CloseMarket && !Cross(o.Command.Side, o.Price, m)) return;
            bool taker = o.Command.Side == PositionSide.Long;
            // Long orders consume ask quantity and short orders bid quantity.
            var availableLiquidity = taker ? askLeft[instrument] : bidLeft[instrument];
            // Fill may return less than asked, after step rounding or funding limits, so only the
            // actual fill is subtracted from the book.
            var fill = Fill(o, Math.Min(o.Quantity - o.Filled, availableLiquidity), taker ? m.Ask : m.Bid, false, b);
            if (taker) askLeft[instrument] -= fill;
            else bidLeft[instrument] -= fill;
        }
        /// <summary>
        /// Applies one fill and returns the quantity actually filled, which may be 0. Entries are
        /// capped by what Available can fund per unit. Example: available 100, price 50, leverage
        /// 10 and fee 0.1 per unit give a cost of 5.1 per unit, 19.6 units, and 19 after rounding
        /// to a step of 1.
        /// </summary>
        decimal Fill(Order o, decimal requested, decimal price, bool maker, Batch b)
        {
            var target = Target(o); var p = positions[target]; var r = rules[target.Instrument]; var exact = Math.Floor(requested / r.QuantityStep) * r.QuantityStep;
            // Reducing fills never exceed the open position; a result of 0 changes nothing.
            if (o.Command.IsReducing) exact = Math.Min(exact, p.Quantity); else { var cap = Available(o) / (price / settings.Leverage + Fee(price, maker)); exact = Math.Min(exact, Math.Floor(cap / r.QuantityStep) * r.QuantityStep); } if (exact <= 0) return 0;
            // Entries realize nothing; reductions realize the price move, with the sign flipped
            // for shorts.
            var fee = Fee(exact * price, maker); var pnl = o.Command.IsEntry ? 0m : exact * (price - p.Entry) * (target.Side == PositionSide.Long ? 1 : -1);
            // Audit lines use invariant culture so decimals read the same in any locale; the fee
            // is charged to balance and counted in fees, keeping the balance identity DecodeState
            // checks.
            audit.Add("fill|" + NextIdentity() + "|" + clock.MonotonicMilliseconds + "|" + o.Native + "|" + maker + "|" + pnl.ToString(CultureInfo.InvariantCulture) + "|" + exact.ToString(CultureInfo.InvariantCulture) + "|" + price.ToString(CultureInfo.InvariantCulture) + "|" + fee.ToString(CultureInfo.InvariantCulture)); fees += fee; balance -= fee;
            // Entries update a weighted average entry. Example: 2 at 100 plus 1 at 130 gives 3 at
            // 110. Reductions add the realized amount to balance and reset the entry to 0 when the
            // position goes flat.
            if (o.Command.IsEntry) { p.Entry = (p.Quantity * p.Entry + exact * price) / (p.Quantity + exact); p.Quantity += exact; }
            else { var r2 = exact * (price - p.Entry) * (target.Side == PositionSide.Long ? 1 : -1); balance += r2; realized += r2; p.Quantity -= exact; if (p.Quantity == 0) p.Entry = 0; }
            // Lifecycle becomes Filled once Filled equals Quantity and PartiallyFilled otherwise,
            // and each fill emits a cumulative fill observation.
            o.Filled += exact; o.FillNotional += exact * price; o.Lifecycle = o.Filled == o.Quantity ? OrderLifecycle.Filled : OrderLifecycle.Partial; revision++; Event(o, b, ExecutionEventKind.CumulativeFillObservation);
            // Protection requested on an entry attaches on its fills; Attach ignores a role that
            // is already active.
            if (o.Command.IsEntry && o.Command.Protection != null) { if (o.Command.Protection.StopLoss.HasValue) Attach(o, PositionProtectionRole.StopLoss, o.Command.Protection.StopLoss.Value); if (o.Command.Protection.TakeProfit.HasValue) Attach(o, PositionProtectionRole.TakeProfit, o.Command.Protection.TakeProfit.Value); }
            // A fill that flattens the position clears its protection and cancels orders reducing
            // it.
            if (p.Quantity == 0) Flat(target, b); return exact;
        }
        /// <summary>
        /// Live events take a fresh identity from NextIdentity; read-only query events use one
        /// built from the native ID and revision, so repeated queries consume no serial. Only a
        /// final cancel is flagged final.
        /// </summary>
        void Event(Order o, Batch b, ExecutionEventKind kind, bool readOnly = false) => b.Events.Add(new ExecutionEvent(o.Command.Target, Generation, readOnly ? "paper.query." + o.Native + "." + revision : NextIdentity(), "PAPER-BOOK", kind, o.Filled, clock.UtcNow, clock.UtcNow, o.Native, revision, null, kind == ExecutionEventKind.Cancelled && o.Final));
        /// <summary>
        /// Creates the stop-loss or take-profit role an entry command asked for. It allows one
        /// active role per target and role kind and records the entry's native ID as parent.
        /// </summary>
        void Attach(Order o, PositionProtectionRole role, decimal trigger)
        {
            var target = Target(o); if (roles.Values.FirstOrDefault(x => !x.Removed && x.Identity.Target.Equals(target) && x.Identity.Role == role) != null) return;
            var id = new NativeProtectionIdentity(target, role, settings.PositionMode, PositionProtectionCoverage.FixedQuantity, "BOTH", NextIdentity(), NextIdentity());
            roles.Add(id, new Role { Identity = id, Trigger = trigger, Basis = o.Command.Protection.TriggerBasis, Parent = o.Native });
        }
        /// <summary>
        /// Marks every protection role on the flat position removed and cancels open reducing
        /// orders aimed at it, since nothing is left to reduce.
        /// </summary>
        void Flat(PositionKey target, Batch batch)
        {
            foreach (var z in roles.Values.Where(x => x.Identity.Target.Equals(target))) z.Removed = true;
            foreach (var z in orders.Values.Where(x => !x.Terminal && x.Command.IsReducing && Target(x).Equals(target))) { z.Lifecycle = OrderLifecycle.Cancelled; z.Final = true; Event(z, batch, ExecutionEventKind.Cancelled); }
        }
        /// <summary>
        /// Applies one market frame, then, only when armed and truthful, runs protection triggers,
        /// taker fills and passive fills against the frame's trade. Returns null for ignored frames
        /// and a batch with snapshots otherwise.
        /// </summary>
        internal Batch AdvanceInMemory(PaperMarketFrame frame)
        {
            lock (Gate)
            {
                // Rejected without effect: null, foreign or wrong-generation frames, unknown
                // instruments, expired frames, frames stamped later than the local clock, or a
                // revoked session.
                if (frame == null || !frame.Context.Equals(Context) || frame.Generation != Generation || !rules.ContainsKey(frame.Instrument) || frame.DeadlineMilliseconds <= clock.MonotonicMilliseconds || frame.ClockMilliseconds > clock.MonotonicMilliseconds || revoked) return null;
                // A monotonic clock that reads earlier than already-applied time revokes the
                // session.
                if (clock.MonotonicMilliseconds < lastClock) { revoked = true; snapshots.Clear(); return null; }
                // A rebind is allowed only while unarmed, for a frame not older than lastClock
                // from the exact source and lifetime authorized for the instrument.
                bool rebind = !armed && frame.ClockMilliseconds >= lastClock && restoredLifetimes.TryGetValue(frame.Instrument, out var lifetime) && lifetime[0] == frame.Source && lifetime[1] == frame.LifetimeId;
                if (lastFrames.TryGetValue(frame.Instrument, out var existing) && !rebind)
                {
                    // Stale frames are ignored: older clock or observation time, or the same
                    // source and lifetime without a newer revision.
                    if (frame.ClockMilliseconds < existing.ClockMilliseconds || frame.ObservedAt < existing.ObservedAt || frame.Source == existing.Source && frame.LifetimeId == existing.LifetimeId && frame.Revision <= existing.Revision) return null;
                    // A frame from a different source or lifetime that is not an authorized rebind
                    // revokes the session.
                    if (frame.LifetimeId != existing.LifetimeId || frame.Source != existing.Source) { revoked = true; snapshots.Clear(); return null; }
                    // Also ignored are frames with the same clock millisecond, a quote revision
                    // that goes back, or an unchanged quote revision whose quote values differ.
                    if (frame.ClockMilliseconds == existing.ClockMilliseconds || frame.QuoteRevision < existing.QuoteRevision || (frame.QuoteRevision == existing.QuoteRevision && (frame.Bid != existing.Bid || frame.Ask != existing.Ask || frame.BidQuantity != existing.BidQuantity || frame.AskQuantity != existing.AskQuantity))) return null;
                }
                // A rebind consumes the authorization and forgets the consumed trade revision, so
                // any trade from the new lifetime counts.
                if (rebind) { consumedTradeRevisions.Remove(frame.Instrument); restoredLifetimes.Remove(frame.Instrument); }
                // Book quantity is reset only for a new quote, the first frame or a rebind;
                // otherwise quantity already taken at this quote stays used.
                if (rebind || existing == null || frame.QuoteRevision > existing.QuoteRevision) { bidLeft[frame.Instrument] = frame.BidQuantity; askLeft[frame.Instrument] = frame.AskQuantity; }
                // Market data, clock and revision are applied even while unarmed, so a restored
                // session can show fresh markets before arming. Trade quantity counts only when
                // its revision is newer than the consumed one, which is then recorded.
                markets[frame.Instrument] = frame; lastFrames[frame.Instrument] = frame; lastClock = clock.MonotonicMilliseconds; revision++; var b = new Batch(); var trade = frame.TradeQuantity.HasValue && (!consumedTradeRevisions.TryGetValue(frame.Instrument, out var consumed) || frame.TradeRevision > consumed) ? frame.TradeQuantity.Value : 0m; if (trade > 0) consumedTradeRevisions[frame.Instrument] = frame.TradeRevision;
                if (truth && armed)
                {
                    // Triggers run first, ordered by role value, so protection closes positions
                    // before orders match.
                    foreach (var role in roles.Values.Where(x => !x.Removed && x.Identity.Target.Instrument.Equals(frame.Instrument)).OrderBy(x => x.Identity.Role).ToArray()) Trigger(role, frame, b);
                    // Open orders on this instrument get a chance to take liquidity in priority
                    // order.
                    foreach (var m in orders.Values.Where(x => !x.Terminal && x.Command.Id.Instrument.Equals(frame.Instrument)).OrderBy(x => x.Priority).ToArray()) Marketable(m, b);
                    // Passive fills only hit orders admitted before the frame's clock. A trade
                    // whose aggressor is not Short hits resting shorts priced at or below it,
                    // lowest price first; a Short aggressor hits longs priced at or above it,
                    // highest first. Each fills at its own price as maker until the trade quantity
                    // runs out. Example: buy 5 at 101 fills a short at 100 for 3, then one at 101
                    // for 2.
                    if (trade > 0) foreach (var m in orders.Values.Where(x => !x.Terminal && x.Command.Id.Instrument.Equals(frame.Instrument) && frame.ClockMilliseconds > x.Admitted && (frame.AggressorSide != PositionSide.Short && x.Command.Side == PositionSide.Short && frame.TradePrice >= x.Price || frame.AggressorSide == PositionSide.Short && x.Command.Side == PositionSide.Long && frame.TradePrice <= x.Price)).OrderBy(x => x.Command.Side == PositionSide.Long ? -x.Price : x.Price).ThenBy(x => x.Priority).ToArray()) { var f = Fill(m, Math.Min(trade, m.Quantity - m.Filled), m.Price, true, b); trade -= f; if (trade <= 0) break; }
                }
                // Every accepted frame extends the native deadline by 5000 ms.
                nativeDeadline = checked(clock.MonotonicMilliseconds + 5000); Refresh(b); return b;
            }
        }
        /// <summary>
        /// Closes all or part of a position when its protection trigger is hit, at the current
        /// quote as taker, limited by remaining book quantity.
        /// </summary>
        void Trigger(Role role, PaperMarketFrame frame, Batch batch)
        {
            // The role's basis picks the frame's last or mark price; a missing value never
            // triggers.
            var value = role.Basis == ProtectionTriggerBasis.Last ? frame.Last : frame.Mark; var target = role.Identity.Target; var p = positions[target];
            // A stop loss fires for longs at or below the trigger and for shorts at or above it; a
            // take profit fires the other way round. Example: a long stop at 95 fires when the
            // value is 94.
            if (value == null || p.Quantity <= 0 || !(role.Identity.Role == PositionProtectionRole.StopLoss ? target.Side == PositionSide.Long ? value <= role.Trigger : value >= role.Trigger : target.Side == PositionSide.Long ? value >= role.Trigger : value <= role.Trigger)) return;
            // Closing a short buys from the ask, closing a long sells into the bid.
            bool taker = target.Side == PositionSide.Short; var requested = Math.Min(p.Quantity, taker ? askLeft[frame.Instrument] : bidLeft[frame.Instrument]);
            // The quantity is rounded down to the step; nothing happens when no whole step is
            // available.
            requested = Math.Floor(requested / rules[frame.Instrument].QuantityStep) * rules[frame.Instrument].QuantityStep; if (requested <= 0) return;
            var price = taker ? frame.Ask : frame.Bid; var fee = Fee(requested * price, false); var pnl = requested * (price - p.Entry) * (target.Side == PositionSide.Long ? 1 : -1);
            audit.Add("protection|" + NextIdentity() + "|" + clock.MonotonicMilliseconds + "|" + role.Identity.NativeOrderId + "|" + requested.ToString(CultureInfo.InvariantCulture) + "|" + price.ToString(CultureInfo.InvariantCulture) + "|" + fee.ToString(CultureInfo.InvariantCulture) + "|" + pnl.ToString(CultureInfo.InvariantCulture));
            // Realized profit and the taker fee go to balance in one step, keeping balance equal
            // to opening plus realized minus fees.
            balance += pnl - fee; realized += pnl; fees += fee; p.Quantity -= requested; role.Filled += requested;
            // Evidence is emitted only for roles created by a protection intent; roles attached
            // from entry commands have no intent.
            if (taker) askLeft[frame.Instrument] -= requested; else bidLeft[frame.Instrument] -= requested; revision++; if (p.Quantity == 0) { p.Entry = 0; Flat(target, batch); } if (role.Intent != null) batch.Protection.Add(ProtectionEvidence(role));
        }
        /// <summary>
        /// In memory, a known intent ID replays its stored receipt; authorize runs outside Gate and
        /// the admitted step rechecks the revision.
        /// </summary>
        internal Batch ExecuteProtectionInMemory(PositionProtectionIntent i, Func<ExecutionError> authorize, CancellationToken cancellation)
        {
            long expected; lock (Gate) { if (receipts.TryGetValue(i.Id, out var d)) return new Batch { Receipt = d }; expected = revision; }
            var permission = cancellation.IsCancellationRequested ? ExecutionError.NotReady : authorize();
            return ExecuteProtectionAdmitted(i, expected, permission, cancellation);
        }
        /// <summary>
        /// Validates and applies a protection intent under Gate, creating, replacing or clearing
        /// one role and storing its receipt.
        /// </summary>
        Batch ExecuteProtectionAdmitted(PositionProtectionIntent i, long expected, ExecutionError permission, CancellationToken cancellation)
        {
            lock (Gate)
            {
                // It checks context, generation, readiness, deadline and cancellation, then
                // revision and authorization. The position mode must match and the route's integer
                // value must equal the one the code fixes for the action. Triggers must sit on the
                // tick, and any purpose other than Clear must cover exactly the open position in
                // whole steps. Create needs no matching active role; other actions need one,
                // optionally narrowed by PreviousNativeId. A missing trigger keeps the current
                // one.
                var b = new Batch(); if (receipts.TryGetValue(i.Id, out var d)) { b.Receipt = d; return b; } if (!i.Target.Context.Equals(Context) || i.Generation != Generation || !Ready(i.Target.Instrument) || i.DeadlineMilliseconds <= clock.MonotonicMilliseconds || cancellation.IsCancellationRequested) { b.Receipt = Denied(i.Id, ExecutionError.NotReady); return b; } if (expected != revision || permission != ExecutionError.None) { b.Receipt = Denied(i.Id, permission == ExecutionError.None ? ExecutionError.Conflict : permission); return b; } if (i.PositionMode != settings.PositionMode || (int)i.Route != (i.Action == PositionProtectionAction.Set ? 2 : i.Action == PositionProtectionAction.Remove ? 4 : 3)) { b.Receipt = Denied(i.Id, ExecutionError.Unsupported); return b; } var r = rules[i.Target.Instrument]; if (i.Trigger.HasValue && (i.Trigger <= 0 || i.Trigger.Value % r.PriceTick != 0) || i.Purpose != ProtectionCommandPurpose.RemoveFlatOrphan && (positions[i.Target].Quantity != i.CoverageQuantity || i.CoverageQuantity <= 0 || i.CoverageQuantity % r.QuantityStep != 0)) { b.Receipt = Denied(i.Id, ExecutionError.PositionChanged); return b; } var current = roles.Values.FirstOrDefault(x => !x.Removed && x.Identity.Target.Equals(i.Target) && x.Identity.Role == i.Role && (i.PreviousNativeId == null || x.Identity.NativeOrderId == i.PreviousNativeId)); if (i.Action == PositionProtectionAction.Set) { if (current != null) { b.Receipt = Denied(i.Id, ExecutionError.Conflict); return b; } var id = new NativeProtectionIdentity(i.Target, i.Role, settings.PositionMode, PositionProtectionCoverage.FixedQuantity, "BOTH", NextIdentity(), NextIdentity()); current = new Role { Identity = id }; roles.Add(id, current); } else if (current == null) { b.Receipt = Denied(i.Id, ExecutionError.Conflict); return b; } current.Intent = i; current.Removed = i.Action == PositionProtectionAction.Remove; current.Trigger = i.Trigger ?? current.Trigger; current.Basis = i.Basis; revision++; b.Receipt = new DispatchReceipt(i.Id, ReceiptStatus.Accepted, ExecutionError.None, nativeOrderId: current.Identity.NativeOrderId); receipts[i.Id] = b.Receipt; b.Protection.Add(ProtectionEvidence(current)); nativeDeadline = checked(clock.MonotonicMilliseconds + 5000); Refresh(b);
                return b;
            }
        }
        /// <summary>
        /// Builds evidence for a role: a removed role reports zero quantity and no trigger, and the
        /// closing side is always opposite the position's side.
        /// </summary>
        PositionProtectionEvidence ProtectionEvidence(Role role)
        {
            var i = role.Intent; var target = role.Identity.Target; return new PositionProtectionEvidence(i.Id, target, Generation, revision, role.Identity.Role, settings.PositionMode, role.Identity.NativeOrderId, role.Removed ? 0 : positions[role.Identity.Target].Quantity, role.Removed ? (decimal?)null : role.Trigger, role.Basis, ReductionGuarantee.NativeReduceOnly, role.Removed, OrderEvidenceAuthority.AuthoritativeQuery, clock.UtcNow, clock.UtcNow, PositionProtectionCoverage.FixedQuantity, target.Side == PositionSide.Long ? PositionSide.Short : PositionSide.Long, true, false, role.Filled, role.Removed, false, "BOTH");
        }
        /// <summary>
        /// IOC primitives report as market orders and everything else as limit; an execution policy
        /// is reported only for Limit orders.
        /// </summary>
        ObservedOrderAdoption Observation(Order o) => new ObservedOrderAdoption(Context, o.Command.Id.Instrument, Generation, revision, "PAPER-BOOK", clock.UtcNow, clock.UtcNow, OrderEvidenceAuthority.AuthoritativeQuery, o.Native, o.Client, o.Token, true, o.Command.Primitive == ExecutionPrimitive.Market || o.Command.Primitive == ExecutionPrimitive.CloseMarket ? ObservedOrderKind.Market : ObservedOrderKind.Limit, o.Command.IsReducing ? ObservedOrderRole.ReduceOnlyClose : ObservedOrderRole.Entry, o.Command.Side, o.Quantity, o.Price, o.Filled, o.Lifecycle, o.Final, o.Command.Primitive == ExecutionPrimitive.Limit ? (LimitExecutionPolicy?)o.Command.LimitExecutionPolicy : (LimitExecutionPolicy?)null);
        /// <summary>
        /// The average fill price is fill notional over filled quantity, for example 330 over 3
        /// gives 110; an order counts as complete when filled or final.
        /// </summary>
        StrategyEntryFillEvidence FillEvidence(Order o, long deadline) => new StrategyEntryFillEvidence(o.Command.Target, Target(o), settings.PositionMode, Generation, revision, deadline, o.Native, "BOTH", o.Filled, o.Filled > 0 ? o.FillNotional / o.Filled : (decimal?)null, o.Lifecycle == OrderLifecycle.Filled || o.Final, "PAPER-BOOK", OrderEvidenceAuthority.AuthoritativeQuery, clock.UtcNow, clock.UtcNow);
        /// <summary>
        /// Rebuilds the snapshot of every instrument that has a last frame, replacing the cache and
        /// appending to the batch; instruments never quoted get none.
        /// </summary>
        void Refresh(Batch b)
        {
            snapshots.Clear();
            foreach (var z in lastFrames)
            {
                // shared is the native deadline held to at least 1, so after a restore or fence,
                // when it is 0, the protection facets read as expired. Market readiness needs
                // truth, no revocation and a live, unexpired frame.
                var f = z.Value; var instrument = z.Key;var shared = Math.Max(1, nativeDeadline); var now = clock.MonotonicMilliseconds; bool ready = truth && !revoked && markets.ContainsKey(instrument) && f.DeadlineMilliseconds > now; var marketReady = new ReadinessFacet(ready, revision, clock.UtcNow.AddMilliseconds(Math.Max(0, f.DeadlineMilliseconds - now)), f.DeadlineMilliseconds);var protectionReady = new ReadinessFacet(truth && shared > now, revision, clock.UtcNow.AddMilliseconds(Math.Max(0, shared - now)), shared);

                // Fill readiness additionally needs MarginReady; the account snapshot reports
                // balance, equity, available funds, reservations, realized profit and fees.
                var account = new PaperAccountSnapshot(Context, Generation, revision, shared, balance, Equity(), Available(), Reserved(), realized, fees, truth, MarginReady()); var paperFillReady = new ReadinessFacet(truth && MarginReady() && shared > now, revision, protectionReady.ExpiresAt, shared);
                // Available funds are published only while margin can be trusted; receipts.Keys
                // lists every ID this account has answered.
                var facts = new PreparationFacts(
                    Context,
                    instrument,
                    Generation,
                    revision,
                    ready,
                    true,
                    truth && armed,
                    marketReady,
                    protectionReady,
                    protectionReady,
                    paperFillReady,
                    protectionReady,
                    truth && MarginReady() ? Available() : (decimal?)null,
                    settings.Leverage,
                    settings.PositionMode,
                    receipts.Keys);
                // Without truth, the snapshot carries no position plurality, position evidence,
                // protection observations or open orders.
                ExecutionPositionSnapshot plurality = null;
                var accountPositions = new List<StrategyPositionEvidence>();
                var zeroPositions = new List<AuthoritativeZeroPositionEvidence>();
                var protectionObservations = new List<ProtectionObservation>();
                // Includes terminal orders as well as open ones, so final states remain visible.
                var snapshotOrders = orders.Values.Where(o => o.Command.Id.Instrument.Equals(instrument)).ToArray();
                if (truth)
                {
                    plurality = new ExecutionPositionSnapshot(Context, Generation, revision, shared, settings.PositionMode, positions.Where(x => x.Key.Instrument.Equals(instrument)).Select(x => new KeyValuePair<PositionKey, decimal>(x.Key, x.Value.Quantity)), true, snapshotOrders.Where(o => o.Command.IsReducing).Select(o => o.Command.Target), new[] { instrument });

                    foreach (var position in positions.Where(x => x.Key.Instrument.Equals(instrument)))
                    {
                        AuthoritativeZeroPositionEvidence zero = null;
                        if (position.Value.Quantity == 0)
                        {
                            // Flat positions also get authoritative zero evidence, linked into the
                            // position evidence below.
                            zero = new AuthoritativeZeroPositionEvidence(position.Key, settings.PositionMode, Generation, revision, shared, "BOTH", "PAPER-BOOK", OrderEvidenceAuthority.AuthoritativeQuery, clock.UtcNow, 0, true);
                            zeroPositions.Add(zero);
                        }
                        accountPositions.Add(new StrategyPositionEvidence(
                            position.Key,
                            settings.PositionMode,
                            Generation,
                            revision,
                            shared,
                            "BOTH",
                            position.Value.Quantity,
                            position.Value.Quantity > 0 ? position.Value.Entry : (decimal?)null,
                            "PAPER-BOOK",
                            clock.UtcNow,
                            zero,
                            OrderEvidenceAuthority.AuthoritativeQuery));
                    }
                    // Removed roles are still listed, with zero quantity and no trigger.
                    foreach (var role in roles.Values.Where(x => x.Identity.Target.Instrument.Equals(instrument)))
                    {
                        // The origin is ParentCommand for roles attached from an entry order and
                        // OwnSubmission for those created by an intent.
                        protectionObservations.Add(new ProtectionObservation(
                            role.Identity,
                            ProtectionNativeKind.ConditionalMarket,
                            role.Parent == null ? ProtectionObservationOrigin.NativeObserved : ProtectionObservationOrigin.Attached,
                            Generation,
                            revision,
                            revision,
                            shared,
                            "PAPER-BOOK",
                            clock.UtcNow,
                            clock.UtcNow,
                            OrderEvidenceAuthority.AuthoritativeQuery,
                            role.Removed ? 0 : positions[role.Identity.Target].Quantity,
                            role.Filled,
                            role.Removed ? (decimal?)null : role.Trigger,
                            role.Basis,
                            ReductionGuarantee.NativeReduceOnly,
                            role.Identity.Target.Side == PositionSide.Long ? PositionSide.Short : PositionSide.Long,
                            true,
                            false,
                            role.Removed,
                            role.Parent));
                    }
                }

                // Without truth, the order inventory is published empty.
                var openInventory = truth
                    ? new ObservedOrderInventory(Context, Generation, revision, "PAPER-BOOK", snapshotOrders.Select(Observation), false)
                    : new ObservedOrderInventory(Context, Generation, revision, "PAPER-BOOK", Array.Empty<ObservedOrderAdoption>(), false);
                var snapshot = new PaperExecutionSnapshot(
                    f,
                    facts,
                    account,
                    plurality,
                    accountPositions,
                    openInventory,
                    new ProtectionObservationInventory(Context, Generation, protectionObservations, zeroPositions));
                snapshots[instrument] = snapshot;
                b.Snapshots.Add(snapshot);

                // Fill evidence for entry orders is published only with truth and uses shared as
                // its deadline.
                if (truth)
                {
                    foreach (var o in snapshotOrders.Where(x => x.Command.IsEntry))
                        b.Fills.Add(FillEvidence(o, shared));
                }
            }
        }
        /// <summary>
        /// Looks up the client identity assigned when the order was admitted.
        /// </summary>
        internal bool Client(OrderKey key, out string client) { lock (Gate) { if (orders.TryGetValue(key, out var o)) { client = o.Client; return true; } client = null; return false; } }
        /// <summary>
        /// Answers a status query with one read-only event: CancelConfirmed for cancelled orders,
        /// Fill if anything filled, else Acknowledged; empty without truth or for another
        /// generation.
        /// </summary>
        internal IReadOnlyList<ExecutionEvent> QueryOrder(OrderKey key, long generation) { lock (Gate) { if (!truth || generation != Generation || !orders.TryGetValue(key, out var o)) return Array.Empty<ExecutionEvent>(); var b = new Batch(); Event(o, b, o.Lifecycle == OrderLifecycle.Cancelled ? ExecutionEventKind.Cancelled : o.Filled > 0 ? ExecutionEventKind.CumulativeFillObservation : ExecutionEventKind.Acknowledged, true); return b.Events.AsReadOnly(); } }
        /// <summary>
        /// Finds the role created by this intent ID; roles attached from entry commands cannot be
        /// found this way.
        /// </summary>
        internal PositionProtectionEvidence QueryProtection(PositionProtectionIntent i, long generation) { lock (Gate) { if (!truth || generation != Generation) return null; var r = roles.Values.FirstOrDefault(x => x.Intent != null && x.Intent.Id.Equals(i.Id)); return r == null ? null : ProtectionEvidence(r); } }
        /// <summary>
        /// Evidence is given only for an entry order aimed at the given position on an instrument
        /// with a frame, using the unclamped native deadline.
        /// </summary>
        internal StrategyEntryFillEvidence QueryFill(OrderKey key, PositionKey position, long generation){ lock(Gate) return truth&&generation==Generation&&orders.TryGetValue(key,out var o)&&o.Command.IsEntry&&Target(o).Equals(position)&&lastFrames.ContainsKey(key.Instrument)?FillEvidence(o,nativeDeadline):null; }
        /// <summary>
        /// New orders start NativelyAccepted; Terminal covers Filled, CancelConfirmed and
        /// VenueExpired and decides which orders still reserve margin or can match.
        /// </summary>
        internal sealed class Order { internal ExecutionCommand Command; internal string Native, Client, Token; internal long Priority, Admitted; internal decimal Quantity, Price, Filled, FillNotional; internal OrderLifecycle Lifecycle = OrderLifecycle.Accepted; internal bool Final; internal bool Terminal => Lifecycle == OrderLifecycle.Filled || Lifecycle == OrderLifecycle.Cancelled || Lifecycle == OrderLifecycle.Rejected; }
        /// <summary>
        /// Entry is 0 whenever Quantity is 0; Fill and Trigger reset it on going flat.
        /// </summary>
        internal sealed class Position { internal decimal Quantity, Entry; }
        /// <summary>
        /// Removed roles stay in the dictionary, keyed by identity, and keep their filled quantity.
        /// </summary>
        internal sealed class Role { internal NativeProtectionIdentity Identity; internal decimal Trigger, Filled; internal ProtectionTriggerBasis Basis; internal bool Removed; internal string Parent; internal PositionProtectionIntent Intent; }
        /// <summary>
        /// Collects one operation's receipt, events, protection evidence, snapshots and fills;
        /// AcceptedMarket stays true unless a ledger commit fails.
        /// </summary>
        internal sealed class Batch { internal DispatchReceipt Receipt; internal bool AcceptedMarket = true; internal readonly List<ExecutionEvent> Events = new List<ExecutionEvent>(); internal readonly List<PositionProtectionEvidence> Protection = new List<PositionProtectionEvidence>(); internal readonly List<PaperExecutionSnapshot> Snapshots = new List<PaperExecutionSnapshot>(); internal readonly List<StrategyEntryFillEvidence> Fills = new List<StrategyEntryFillEvidence>(); }
    }
}
