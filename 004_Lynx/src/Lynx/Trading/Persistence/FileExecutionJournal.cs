/*
 * Keeps one append-only journal file for each trading context. AcquireWriter opens the file,
 * replays every frame into an in-memory Store and returns a lease that later releases it. Each
 * reserve or commit call takes the shared gate lock, finds the context's Store through Require,
 * and checks the new record against everything that Store already holds. It then appends a
 * length-prefixed frame with a SHA-256 hash, forces it to disk and only then updates the in-memory
 * maps. Replay runs the same validators in file order, so a frame that would be refused live is
 * also refused on recovery. A failed append poisons the Store, and every later call for that
 * context throws until the lease is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Lynx.Trading.Contracts;
namespace Lynx.Trading.Persistence
{
    // Scoped durable journal. Commands are reserved before dispatch; later
    // checkpoints are appended by Commit. Native identities are never
    // substituted for client identities, and terminal states are never regressed.
    public sealed class FileExecutionJournal : IExecutionJournal,
        IExecutionAdoptionJournal, IExecutionAmendJournal,
        IPositionProtectionJournal, IPositionProtectionObservationJournal,
        IAccountConfigurationJournal, IExecutionStrategyJournal
    {
        /// <summary>
        /// Tag and version written at the start of every protection frame. TryDecodeProtection
        /// accepts this version and two older ones. Decode also lists the same version string among
        /// the execution-command versions it accepts, where it marks the first version that carries
        /// a position reduction.
        /// </summary>
        private const string ProtectionSchema = "LYNX-POSITION-PROTECTION";
        private const string ProtectionVersion = "1.2.0";
        /// <summary>
        /// Largest payload accepted, 1,048,576 bytes (1 MiB). Every append refuses a larger payload
        /// before touching the file. Read rejects any stored length above it, so a damaged length
        /// prefix cannot request a huge buffer during replay.
        /// </summary>
        private const int MaximumFrame = 1048576;
        /// <summary>
        /// Absolute path resolved once in the constructor. Every context's journal file and its
        /// writer-lock file sit directly under it.
        /// </summary>
        private readonly string directory;

        /// <summary>
        /// Returns a copy of the adoptions in dictionary enumeration order, so callers can iterate
        /// without holding the gate. Require throws if no writer is held for the context or if the
        /// context is poisoned.
        /// </summary>
        public IReadOnlyList<AdoptedOrderRecord> LoadAdoptions(
            TradingContext context)
        {
            lock (gate)
                return new List<AdoptedOrderRecord>(
                    Require(context).Adoptions.Values).AsReadOnly();
        }

        // First observation receives one private opaque key. Every future
        // observation with compatible stable source/native identity resolves
        // to exactly that key. An identity change or genuine key collision is
        // a fatal ambiguity, not a prompt for a third order identity.
        public AdoptedOrderRecord Adopt(ObservedOrderAdoption observation)
        {
            if (observation == null) throw new ArgumentNullException("observation");
            lock (gate)
            {
                Store s = Require(observation.Context);
                // Checked before any lookup. Without a creation token or a lifetime-unique native
                // ID, a reused native ID could later map a different exchange order onto the same
                // key.
                if (observation.NativeCreationToken == null
                    && !observation.NativeIdIsLifetimeUnique)
                    throw new InvalidOperationException(
                        "Native identity lifetime guarantee required.");
                // Linear search for an earlier adoption with the same instrument and native order
                // ID. When one is found its key is reused, which is how repeated observations of
                // one order resolve to a single key.
                AdoptedOrderRecord existing = null;
                foreach (AdoptedOrderRecord candidate in s.Adoptions.Values)
                    if (candidate.Target.Instrument.Equals(observation.Instrument)
                        && candidate.Observation.NativeOrderId == observation.NativeOrderId)
                    { existing = candidate; break; }
                // A new key is a fixed prefix plus a random GUID in 32-digit form, so it cannot be
                // derived from native IDs. ValidateAdoption, TryReserve and the other reservation
                // methods still reject a key that happens to collide.
                OrderKey target = existing == null
                    ? new OrderKey(observation.Context, observation.Instrument,
                        "observed-" + Guid.NewGuid().ToString("N"))
                    : existing.Target;
                // A new snapshot can omit or regress fill evidence. Never
                // decrease prior proof, and never reopen a terminal state.
                OrderLifecycle lifecycle = existing != null
                    && ObservedOrderIdentity.Terminal(existing.Lifecycle)
                    ? existing.Lifecycle : observation.Lifecycle;
                // Fill never decreases. Example: the existing record has filled 3 and the new
                // snapshot reports 2, so filled stays 3.
                decimal filled = Math.Max(
                    existing == null ? 0m : existing.Filled,
                    observation.Filled);
                // The final-quantity flag is true in two cases. Either this snapshot claims
                // finality, ends Filled, and its fill equals the kept maximum; or the earlier
                // record was already final and the fill has not grown. With the numbers above, an
                // observed 2 against a kept 3 fails the first case, so finality holds only if the
                // old record was already final at 3.
                AdoptedOrderRecord record = new AdoptedOrderRecord(target,
                    observation, lifecycle, filled, null, null,
                    observation.FinalCumulativeQuantity
                    && lifecycle == OrderLifecycle.Filled && observation.Filled == filled
                    || existing != null && existing.FinalCumulativeQuantity == true
                    && filled == existing.Filled);
                // Validation runs before the append, so a throw here leaves both the file and the
                // Store untouched.
                ValidateAdoption(s, record);
                // Every call appends a frame, including a repeat observation that changes nothing.
                // Replay therefore sees each observation in sequence and re-applies
                // ValidateAdoption to each one.
                AppendAdoption(s, record);
                return record;
            }
        }

        // Changed evidence for the same stable identity remains fatal.
        public void CommitAdoptedState(AdoptedOrderRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            lock (gate)
            {
                Store s = Require(record.Target.Context);
                // Only keys already created by Adopt, or restored by replay, can be committed
                // here. This method never creates a mapping.
                if (!s.Adoptions.ContainsKey(record.Target))
                    throw new InvalidOperationException("Unknown adoption mapping.");
                ValidateAdoption(s, record);
                AppendAdoption(s, record);
            }
        }

        /// <summary>
        /// Shared by Adopt, CommitAdoptedState and replay. The record is rejected if its identity
        /// has no lifetime guarantee, or if its key is already used by a command, protection or
        /// configuration. It is also rejected if a command on the same instrument that does not
        /// target it shares its native or client ID, or if it clashes with another adoption or
        /// changes or regresses its own earlier evidence.
        /// </summary>
        private static void ValidateAdoption(Store s, AdoptedOrderRecord record)
        {
            ObservedOrderAdoption e = record.Observation;
            if (e.NativeCreationToken == null && !e.NativeIdIsLifetimeUnique
                || s.Latest.ContainsKey(record.Target) || s.Protections.ContainsKey(record.Target)
                || s.Configurations.ContainsKey(record.Target))
                throw new InvalidDataException("Unsafe or conflicting adoption identity.");
            // A submit or amend command that targets this adopted key is expected to refer to the
            // same native order, so the empty branch exempts it. Any other command on the same
            // instrument whose receipt native ID or own client ID matches this evidence is a
            // collision.
            foreach (JournalRecord c in s.Latest.Values)
                if ((c.Command.Primitive == ExecutionPrimitive.Limit
                    || c.Command.Primitive == ExecutionPrimitive.AmendLimit)
                    && c.Command.Target.Equals(record.Target)) { }
                else if (c.Command.Id.Instrument.Equals(record.Target.Instrument)
                    && (c.Receipt?.NativeOrderId == e.NativeOrderId
                    || (e.NativeClientOrderId != null
                        && c.Command.Id.ClientOrderId == e.NativeClientOrderId)))
                    throw new InvalidDataException("Adoption collides with terminal command.");
            // Two checks for each earlier adoption on the same instrument. A different key with
            // the same native ID, or the same non-null client ID, is a mapping collision. The same
            // key must keep a compatible identity, never lower its kept fill, and keep its
            // lifecycle once that lifecycle is terminal.
            foreach (AdoptedOrderRecord old in s.Adoptions.Values)
                if (old.Target.Instrument.Equals(record.Target.Instrument)
                    && (old.Observation.NativeOrderId == e.NativeOrderId
                    || e.NativeClientOrderId != null
                        && old.Observation.NativeClientOrderId == e.NativeClientOrderId)
                    && !old.Target.Equals(record.Target))
                    throw new InvalidDataException("Adoption mapping collision.");
                else if (old.Target.Equals(record.Target)
                    && (!ObservedOrderIdentity.Compatible(old.Observation, e)
                    || record.Filled < old.Filled
                    || ObservedOrderIdentity.Terminal(old.Lifecycle)
                    && record.Lifecycle != old.Lifecycle))
                    throw new InvalidDataException(
                        "Changed adoption identity or terminal regression.");
        }

        /// <summary>
        /// Shared by TryReserve, Commit and replay for command records. The record is checked
        /// against existing cancel-replace pairs, protections, configurations and adoptions, in
        /// that order.
        /// </summary>
        private static void ValidateCommandMapping(Store s, JournalRecord record)
        {
            // A pair may share no logical identity with another pair or a
            // single-order command. Parent/cancel/child set validation is
            // symmetric and fatal for reserve and replay.
            foreach (JournalRecord old in s.Latest.Values)
            {
                // First pass: every existing cancel-replace amendment reserves its cancel ID and
                // replacement ID. No command, this one included, may use either of them as its own
                // ID.
                LimitAmendment a = old.Command.Amend;
                if (old.Command.Primitive != ExecutionPrimitive.AmendLimit || a == null
                    || a.Route != AmendRoute.NativeEntryReplace) continue;
                if (a.CancelCommandId.Equals(record.Command.Id)
                    || a.ReplacementOrderId.Equals(record.Command.Id))
                    throw new InvalidDataException(
                        "Pair reserves logical cancel and child IDs.");
            }
            // Second pass, only for a cancel-replace amendment. Each of its two logical IDs must
            // be unused by every record kind and unclaimed by any other pair. Skipping the
            // command's own ID lets a later checkpoint of the same pair pass this check again.
            if (record.Command.Primitive == ExecutionPrimitive.AmendLimit
                && record.Command.Amend != null
                && record.Command.Amend.Route == AmendRoute.NativeEntryReplace)
                foreach (OrderKey logical in new[]
                    { record.Command.Amend.CancelCommandId,
                      record.Command.Amend.ReplacementOrderId })
                {
                    if (s.Latest.ContainsKey(logical) || s.Adoptions.ContainsKey(logical)
                        || s.Protections.ContainsKey(logical) || s.Configurations.ContainsKey(logical))
                        throw new InvalidDataException("Pair logical identity collision.");
                    foreach (JournalRecord old in s.Latest.Values)
                        if (!old.Command.Id.Equals(record.Command.Id)
                            && old.Command.Primitive == ExecutionPrimitive.AmendLimit
                            && old.Command.Amend != null
                            && old.Command.Amend.Route == AmendRoute.NativeEntryReplace
                            && (old.Command.Amend.CancelCommandId.Equals(logical)
                                || old.Command.Amend.ReplacementOrderId.Equals(logical)))
                            throw new InvalidDataException("Pair logical identity reused.");
                }
            // Command IDs share one namespace with protections and configurations. Adoptions are
            // checked separately below, by key, client ID and native ID.
            if (s.Protections.ContainsKey(record.Command.Id) || s.Configurations.ContainsKey(record.Command.Id))
                throw new InvalidDataException("Command collides with protection/configuration identity.");
            // For each adoption on the same instrument, unless this command submits or amends
            // against that adopted key, three things count as a collision. The command ID equals
            // the adopted key, the client ID equals the adoption's native client ID, or the
            // receipt carries the adoption's native order ID.
            foreach (AdoptedOrderRecord adopted in s.Adoptions.Values)
                if (adopted.Target.Instrument.Equals(record.Command.Id.Instrument)
                    && !((record.Command.Primitive == ExecutionPrimitive.Limit
                        || record.Command.Primitive == ExecutionPrimitive.AmendLimit)
                        && record.Command.Target.Equals(adopted.Target))
                    && (adopted.Target.Equals(record.Command.Id)
                    || adopted.Observation.NativeClientOrderId == record.Command.Id.ClientOrderId
                    || record.Receipt?.NativeOrderId == adopted.Observation.NativeOrderId))
                    throw new InvalidDataException("Command collides with observed order mapping.");
        }

        /// <summary>
        /// Frame layout shared by every append: a 4-byte little-endian length, the payload, then
        /// the 32-byte SHA-256 of the payload. A 100-byte payload therefore takes 136 bytes on
        /// disk.
        /// </summary>
        private static void AppendAdoption(Store store, AdoptedOrderRecord record)
        {
            byte[] payload = EncodeAdoption(record);
            if (payload.Length > MaximumFrame)
                throw new InvalidOperationException("Oversize adoption frame.");
            try
            {
                // The position is set to the end on every append. This keeps the append-only rule
                // independent of wherever replay or an earlier write left it.
                store.Stream.Position = store.Stream.Length; // rule-exempt: FileStream position, not exchange quantity
                // leaveOpen is true, so disposing this writer flushes it without closing the
                // shared journal stream.
                using (BinaryWriter writer = new BinaryWriter(store.Stream, Encoding.UTF8, true))
                {
                    writer.Write(payload.Length);
                    writer.Write(payload);
                    writer.Write(Hash(payload));
                    writer.Flush();
                }
                // Flush(true) asks the operating system to push file buffers to disk before the
                // in-memory map changes. Memory therefore never holds a record that the file may
                // lack.
                store.Stream.Flush(true);
                // Indexer assignment: the newest frame for an adoption replaces its earlier
                // in-memory state, while the file keeps every frame.
                store.Adoptions[record.Target] = record;
            }
            catch { store.Poisoned = true; throw; }
        }

        /// <summary>
        /// Adoption payloads use the execution tag with record kind 1. Fields carry no tags, so
        /// this order must match the newest branch of TryDecodeAdoption field for field.
        /// </summary>
        private static byte[] EncodeAdoption(AdoptedOrderRecord record)
        {
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                w.Write("LYNX-EXECUTION"); w.Write("1.7.0"); w.Write(1); // record kind 1
                WriteKey(w, record.Target);
                ObservedOrderAdoption e = record.Observation;
                // Times go through WriteExactTime as ticks plus offset ticks, so replay restores
                // the exact instant and offset rather than a millisecond value.
                w.Write(e.Generation); w.Write(e.Revision); w.Write(e.Source);
                w.Write(e.SourceTime.HasValue);
                if (e.SourceTime.HasValue) WriteExactTime(w, e.SourceTime.Value);
                WriteExactTime(w, e.ObservedTime);
                // Authority must survive crash without defaulting back to the
                // passive stream. It is part of the durable evidence, not a
                // migration guess.
                w.Write((int)e.Authority); w.Write(e.NativeOrderId);
                w.Write(e.NativeClientOrderId ?? ""); w.Write(e.NativeCreationToken ?? "");
                w.Write(e.NativeIdIsLifetimeUnique); w.Write((int)e.Kind);
                w.Write((int)e.Role); w.Write((int)e.Side); WriteNullable(w, e.Quantity);
                WriteNullable(w, e.Price); w.Write(e.Filled); w.Write((int)e.Lifecycle);
                // The observation's own lifecycle and fill are stored separately from the record's
                // kept lifecycle, fill, quantity, price and finality. Replay can then re-run
                // ValidateAdoption's monotonic checks on the kept values.
                w.Write(e.FinalCumulativeQuantity); w.Write((int)record.Lifecycle);
                w.Write(record.Filled); WriteNullable(w, record.CurrentQuantity);
                WriteNullable(w, record.CurrentPrice); w.Write(record.FinalCumulativeQuantity);
                // The optional policy is written as a presence flag, followed by the enum value
                // only when one is present.
                w.Write(e.LimitExecutionPolicy.HasValue);
                if (e.LimitExecutionPolicy.HasValue) w.Write((int)e.LimitExecutionPolicy.Value);
                WriteOrdinaryProof(w, e.OrdinaryLimitProof);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Returns false for execution frames it does not own, such as commands and newer amend
        /// confirmations, and for unknown execution versions, so that Read falls through to the
        /// next decoder. It throws for a wrong tag, an unknown kind or malformed bytes.
        /// </summary>
        private static bool TryDecodeAdoption(byte[] payload, out AdoptedOrderRecord record)
        {
            record = null;
            try
            {
                using (MemoryStream buffer = new MemoryStream(payload))
                using (BinaryReader r = new BinaryReader(buffer, Encoding.UTF8, true))
                {
                    // A foreign tag throws rather than returning false. By the time Read calls
                    // this decoder, every other tagged record kind has already been claimed.
                    if (r.ReadString() != "LYNX-EXECUTION") throw new InvalidDataException("Unsupported journal schema.");
                    string ver = r.ReadString();
                    if (ver != "1.3.0" && ver != "1.4.0" && ver != "1.5.0" && ver != "1.6.0" && ver != "1.7.0") return false;
                    int kind = r.ReadInt32();
                    // Kind 0 is a command and is left for Decode. Kind 2 is an amend confirmation
                    // from 1.4.0 on, and TryDecodeAmendConfirmation has already claimed those
                    // earlier in Read.
                    if (kind == 0 || kind == 2 && (ver == "1.4.0" || ver == "1.5.0" || ver == "1.6.0" || ver == "1.7.0")) return false;
                    if (kind != 1) throw new InvalidDataException("Unknown record kind.");
                    OrderKey target = ReadKey(r);
                    long generation = r.ReadInt64(), revision = r.ReadInt64();
                    string source = r.ReadString();
                    // The 1.3.0 frames stored times as Unix milliseconds, which decode with a zero
                    // offset. From 1.4.0 on, times are ticks plus offset.
                    DateTimeOffset? sourceTime = r.ReadBoolean()
                        ? (ver == "1.4.0" || ver == "1.5.0" || ver == "1.6.0" || ver == "1.7.0"
                            ? ReadExactTime(r) : DateTimeOffset.FromUnixTimeMilliseconds(r.ReadInt64()))
                        : (DateTimeOffset?)null;
                    DateTimeOffset observedTime = ver == "1.4.0" || ver == "1.5.0" || ver == "1.6.0" || ver == "1.7.0"
                        ? ReadExactTime(r) : DateTimeOffset.FromUnixTimeMilliseconds(r.ReadInt64());
                    // Enum values are cast without range checks. Their meaning rests on the
                    // numeric values staying stable across builds.
                    OrderEvidenceAuthority authority = (OrderEvidenceAuthority)r.ReadInt32();
                    string nativeId = r.ReadString(), client = r.ReadString(), creation = r.ReadString();
                    bool unique = r.ReadBoolean();
                    ObservedOrderKind observedKind = (ObservedOrderKind)r.ReadInt32();
                    ObservedOrderRole role = (ObservedOrderRole)r.ReadInt32();
                    PositionSide side = (PositionSide)r.ReadInt32();
                    decimal? q = ReadNullable(r), price = ReadNullable(r);
                    decimal observedFilled = r.ReadDecimal();
                    OrderLifecycle observedLifecycle = (OrderLifecycle)r.ReadInt32();
                    // Evidence finality, and the kept quantity, price and finality fields, exist
                    // only from 1.4.0. Older frames default them to false or null.
                    bool evidenceFinal = (ver == "1.4.0" || ver == "1.5.0" || ver == "1.6.0" || ver == "1.7.0")
                        && r.ReadBoolean();
                    ObservedOrderAdoption evidence = new ObservedOrderAdoption(target.Context,
                        target.Instrument, generation, revision, source, sourceTime, observedTime,
                        authority, nativeId, client, creation, unique, observedKind, role, side,
                        q, price, observedFilled, observedLifecycle, evidenceFinal);
                    OrderLifecycle current = (OrderLifecycle)r.ReadInt32();
                    decimal filled = r.ReadDecimal();
                    decimal? currentQ = (ver == "1.4.0" || ver == "1.5.0" || ver == "1.6.0" || ver == "1.7.0") ? ReadNullable(r) : null;
                    decimal? currentPrice = (ver == "1.4.0" || ver == "1.5.0" || ver == "1.6.0" || ver == "1.7.0") ? ReadNullable(r) : null;
                    bool currentFinal = (ver == "1.4.0" || ver == "1.5.0" || ver == "1.6.0" || ver == "1.7.0") && r.ReadBoolean();
                    // The limit policy exists from 1.5.0 and the ordinary-limit proof from 1.6.0.
                    // The evidence object is built again so that it includes them.
                    if (ver == "1.5.0" || ver == "1.6.0" || ver == "1.7.0")
                    {
                        LimitExecutionPolicy? policy = r.ReadBoolean()
                            ? (LimitExecutionPolicy?)r.ReadInt32() : null;
                        OrdinaryLimitOrderProof ordinary = (ver == "1.6.0" || ver == "1.7.0")
                            ? ReadOrdinaryProof(r) : null;
                        evidence = new ObservedOrderAdoption(target.Context,
                            target.Instrument, generation, revision, source, sourceTime,
                            observedTime, authority, nativeId, client, creation, unique,
                            observedKind, role, side, q, price, observedFilled,
                            observedLifecycle, evidenceFinal, policy, ordinary);
                    }
                    record = new AdoptedOrderRecord(target, evidence, current, filled,
                        currentQ, currentPrice, currentFinal);
                    // Every decoder requires the payload to be consumed exactly. Leftover bytes
                    // mean a layout mismatch, and replay treats that as fatal.
                    if (buffer.Position != buffer.Length)
                        throw new InvalidDataException("Trailing adoption payload.");
                    return true;
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException("Corrupt adoption payload.", ex); }
        }

        /// <summary>
        /// Returns a copy of the confirmations, at most one per amend command ID.
        /// </summary>
        public IReadOnlyList<AmendConfirmationRecord> LoadAmendConfirmations(
            TradingContext context)
        {
            lock (gate) return new List<AmendConfirmationRecord>(
                Require(context).AmendConfirmations.Values).AsReadOnly();
        }

        /// <summary>
        /// Validation runs even when a confirmation already exists, so a conflicting resubmission
        /// throws. A compatible resubmission returns without writing, and the first durable
        /// confirmation stays in place.
        /// </summary>
        public void CommitAmendConfirmation(AmendConfirmationRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            lock (gate)
            {
                Store s = Require(record.CommandId.Context);
                ValidateAmendConfirmation(s, record);
                if (s.AmendConfirmations.ContainsKey(record.CommandId)) return;
                byte[] payload;
                using (MemoryStream buffer = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(buffer, Encoding.UTF8, true))
                {
                    // Kind 2 frame: command ID, target and terms evidence, then an optional
                    // replacement block that is written only when a replacement child is proved.
                    w.Write("LYNX-EXECUTION"); w.Write("1.7.0"); w.Write(2); // kind 2
                    WriteKey(w, record.CommandId); WriteKey(w, record.Target);
                    WriteEvidence(w, record.Evidence);
                    w.Write(record.ReplacementEvidence != null);
                    if (record.ReplacementEvidence != null)
                    {
                        WriteEvidence(w, record.ReplacementEvidence);
                        // ReplacementProtection is dereferenced whenever ReplacementEvidence is
                        // present, so callers must supply both together.
                        WriteNullable(w, record.ReplacementProtection.StopLoss);
                        WriteNullable(w, record.ReplacementProtection.TakeProfit);
                        w.Write((int)record.ReplacementProtection.TriggerBasis);
                        w.Write((int)record.ReplacementPositionMode);
                    }
                    payload = buffer.ToArray();
                }
                // The size check runs after encoding and before touching the file, so an oversize
                // proof throws without poisoning the Store.
                if (payload.Length > MaximumFrame)
                    throw new InvalidOperationException("Oversize amendment proof.");
                try
                {
                    s.Stream.Position = s.Stream.Length; // rule-exempt: file position, not quantity
                    using (BinaryWriter w = new BinaryWriter(s.Stream, Encoding.UTF8, true))
                    {
                        w.Write(payload.Length); w.Write(payload);
                        w.Write(Hash(payload)); w.Flush();
                    }
                    s.Stream.Flush(true);
                    // Add is used rather than the indexer, because the early return above
                    // guarantees the key is new here.
                    s.AmendConfirmations.Add(record.CommandId, record);
                }
                catch { s.Poisoned = true; throw; }
            }
        }

        /// <summary>
        /// A confirmation attaches only to a completed AmendLimit command with the same target.
        /// Cancel-replace and same-ID amendments then follow separate rules.
        /// </summary>
        private static void ValidateAmendConfirmation(Store store,
            AmendConfirmationRecord record)
        {
            JournalRecord owner;
            if (!store.Latest.TryGetValue(record.CommandId, out owner)
                || owner.Command.Primitive != ExecutionPrimitive.AmendLimit
                || owner.Checkpoint != JournalCheckpoint.Completed
                || !owner.Command.Target.Equals(record.Target))
                throw new InvalidDataException("Missing native amendment before terms proof.");
            if (owner.Command.Amend.Route == AmendRoute.NativeEntryReplace)
            {
                // Cancel-replace: the pair must have gone past dispatch. The confirmation must
                // also match the request rebuilt from the command together with the pair result
                // stored on the receipt.
                if (owner.Receipt.Status == ReceiptStatus.NotSent
                    || !new EntryReplaceRequest(owner.Command)
                        .MatchesConfirmation(record, owner.Receipt.EntryReplace))
                    throw new InvalidDataException("Changed native pair tuple.");
                AmendConfirmationRecord old;
                // If a confirmation already exists for this command, the child's native ID may not
                // change, appear or disappear. A child that is present must also keep a compatible
                // identity.
                if (store.AmendConfirmations.TryGetValue(record.CommandId, out old)
                    && (old.ReplacementEvidence?.NativeOrderId
                            != record.ReplacementEvidence?.NativeOrderId
                        || old.ReplacementEvidence != null
                            && !ObservedOrderIdentity.Compatible(
                                old.ReplacementEvidence, record.ReplacementEvidence)))
                    throw new InvalidDataException("Changed proved child lifetime.");
                if (record.ReplacementEvidence != null)
                {
                    // A proved child native ID may belong to no adoption, to no order command's
                    // receipt, and to no other pair's child. This keeps each native order mapped
                    // to exactly one journal identity.
                    foreach (AdoptedOrderRecord adopted in store.Adoptions.Values)
                        if (adopted.Observation.NativeOrderId
                            == record.ReplacementEvidence.NativeOrderId)
                            throw new InvalidDataException("Child collides with adopted native identity.");
                    foreach (JournalRecord command in store.Latest.Values)
                        if (command.Command.IsOrder && command.Receipt?.NativeOrderId
                            == record.ReplacementEvidence.NativeOrderId)
                            throw new InvalidDataException("Child collides with another registered native order.");
                    foreach (AmendConfirmationRecord cross in store.AmendConfirmations.Values)
                        if (!cross.CommandId.Equals(record.CommandId)
                            && cross.ReplacementEvidence?.NativeOrderId
                                == record.ReplacementEvidence.NativeOrderId)
                            throw new InvalidDataException("Child collides with another pair.");
                }
                // Cancel-replace checks end here. The checks below apply only to same-ID
                // amendments.
                return;
            }
            // Same-ID amendments need a Completed or CompletedRepairable receipt and may not carry
            // a replacement child.
            if (owner.Command.Amend.Route != AmendRoute.NativeAtomic
                || owner.Receipt.Status != ReceiptStatus.Accepted
                && owner.Receipt.Status != ReceiptStatus.Unknown
                || record.ReplacementEvidence != null)
                throw new InvalidDataException("Invalid same-ID amendment proof.");
            LimitAmendment amend = owner.Command.Amend;
            // When the amended order was an external observed order, the proof must keep that
            // order's client ID, non-null creation token, limit policy and ordinary-proof
            // category.
            ObservedOrderAdoption proof = record.Evidence;
            // Paper can prove regenerated native equivalents only from the
            // exact instruction payload; the passive original firewall applies
            // only to live exact-ID native amendments.
            if (amend.Origin == ExecutionOrderOrigin.ExternalObserved
                && amend.OriginalObservation != null
                && (amend.OriginalObservation.NativeCreationToken == null
                    || amend.OriginalObservation.NativeClientOrderId
                        != proof.NativeClientOrderId
                    || amend.OriginalObservation.NativeCreationToken
                        != proof.NativeCreationToken
                    || !amend.OriginalObservation.LimitExecutionPolicy.HasValue
                    || amend.OriginalObservation.LimitExecutionPolicy
                        != proof.LimitExecutionPolicy
                    || amend.OriginalObservation.OrdinaryLimitProof
                        ?.SameCategory(proof.OrdinaryLimitProof) != true))
                throw new InvalidDataException("Changed original external amendment proof.");
            // A post-only command is proved only by evidence that itself reports post-only.
            // Commands with other policies skip this check.
            if (owner.Command.LimitExecutionPolicy == LimitExecutionPolicy.PostOnly
                && proof.LimitExecutionPolicy != LimitExecutionPolicy.PostOnly)
                throw new InvalidDataException("Missing actual post-only amendment policy.");
            // The observed order must be in the same context and instrument and keep the amended
            // native ID. It must also show exactly the requested total quantity and price with
            // unchanged role, kind and side. Example: an amend to total 5 at 100.5 is proved only
            // by evidence with quantity 5 and price 100.5.
            if (!proof.Context.Equals(record.Target.Context)
                || !proof.Instrument.Equals(record.Target.Instrument)
                || proof.NativeOrderId != amend.NativeOrderId
                || proof.Quantity != amend.DesiredTotalQuantity
                || proof.Price != amend.DesiredPrice || proof.Role != amend.Role
                || proof.Kind != amend.Kind || proof.Side != owner.Command.Side)
                throw new InvalidDataException("Changed authoritative amendment terms proof.");
        }

        /// <summary>
        /// Same sequence as the evidence part of EncodeAdoption, without the record's kept fields.
        /// It always writes the policy and proof tails, and ReadEvidence reads them only when told
        /// the frame contains them.
        /// </summary>
        private static void WriteEvidence(BinaryWriter w, ObservedOrderAdoption e)
        {
            w.Write(e.Generation); w.Write(e.Revision); w.Write(e.Source);
            w.Write(e.SourceTime.HasValue);
            if (e.SourceTime.HasValue) WriteExactTime(w, e.SourceTime.Value);
            WriteExactTime(w, e.ObservedTime);
            w.Write((int)e.Authority); w.Write(e.NativeOrderId);
            w.Write(e.NativeClientOrderId ?? ""); w.Write(e.NativeCreationToken ?? "");
            w.Write(e.NativeIdIsLifetimeUnique); w.Write((int)e.Kind);
            w.Write((int)e.Role); w.Write((int)e.Side); WriteNullable(w, e.Quantity);
            WriteNullable(w, e.Price); w.Write(e.Filled); w.Write((int)e.Lifecycle);
            w.Write(e.FinalCumulativeQuantity);
            w.Write(e.LimitExecutionPolicy.HasValue);
            if (e.LimitExecutionPolicy.HasValue)
                w.Write((int)e.LimitExecutionPolicy.Value);
            WriteOrdinaryProof(w, e.OrdinaryLimitProof);
        }

        /// <summary>
        /// The flags tell the reader whether the policy and ordinary-proof tails were written.
        /// Passing true for a frame that lacks them would misalign every field that follows.
        /// </summary>
        private static ObservedOrderAdoption ReadEvidence(BinaryReader r,
            OrderKey target, bool hasLimitPolicy = false,
            bool hasOrdinaryProof = false)
        {
            long generation = r.ReadInt64(), revision = r.ReadInt64();
            string source = r.ReadString();
            // A presence flag precedes the optional source time, and ReadExactTime follows only
            // when the flag is true.
            DateTimeOffset? sourceTime = r.ReadBoolean() ? (DateTimeOffset?)ReadExactTime(r) : null;
            DateTimeOffset observedTime = ReadExactTime(r);
            OrderEvidenceAuthority authority = (OrderEvidenceAuthority)r.ReadInt32();
            string nativeId = r.ReadString(), client = r.ReadString(), creation = r.ReadString();
            bool unique = r.ReadBoolean();
            ObservedOrderKind kind = (ObservedOrderKind)r.ReadInt32();
            ObservedOrderRole role = (ObservedOrderRole)r.ReadInt32();
            PositionSide side = (PositionSide)r.ReadInt32();
            decimal? q = ReadNullable(r), price = ReadNullable(r);
            decimal filled = r.ReadDecimal();
            OrderLifecycle lifecycle = (OrderLifecycle)r.ReadInt32();
            bool final = r.ReadBoolean();
            LimitExecutionPolicy? policy = hasLimitPolicy && r.ReadBoolean()
                ? (LimitExecutionPolicy?)r.ReadInt32() : null;
            OrdinaryLimitOrderProof ordinary = hasOrdinaryProof
                ? ReadOrdinaryProof(r) : null;
            return new ObservedOrderAdoption(target.Context, target.Instrument,
                generation, revision, source, sourceTime, observedTime, authority,
                nativeId, client, creation, unique, kind, role, side, q, price,
                filled, lifecycle, final, policy, ordinary);
        }

        /// <summary>
        /// Claims only kind-2 execution frames from 1.4.0 on. Every other frame returns false, so
        /// Read can try the adoption and command decoders next.
        /// </summary>
        private static bool TryDecodeAmendConfirmation(byte[] payload,
            out AmendConfirmationRecord record)
        {
            record = null;
            try
            {
                using (MemoryStream buffer = new MemoryStream(payload))
                using (BinaryReader r = new BinaryReader(buffer, Encoding.UTF8, true))
                {
                    if (r.ReadString() != "LYNX-EXECUTION")
                        throw new InvalidDataException("Unsupported journal schema.");
                    string ver = r.ReadString();
                    if ((ver != "1.4.0" && ver != "1.5.0" && ver != "1.6.0" && ver != "1.7.0")
                        || r.ReadInt32() != 2) return false;
                    OrderKey id = ReadKey(r), target = ReadKey(r);
                    // Evidence in 1.4.0 has no policy field, and the ordinary proof starts at
                    // 1.6.0.
                    ObservedOrderAdoption proof = ReadEvidence(r, target,
                        hasLimitPolicy: ver != "1.4.0",
                        hasOrdinaryProof: ver == "1.6.0" || ver == "1.7.0");
                    ObservedOrderAdoption replacement = null;
                    ProtectionAttachment replacementProtection = null;
                    TradingPositionMode replacementMode = TradingPositionMode.Unknown;
                    // The replacement block exists only in 1.7.0. Confirmations without one decode
                    // with no child and Unknown mode.
                    if (ver == "1.7.0" && r.ReadBoolean())
                    {
                        replacement = ReadEvidence(r, target, true, true);
                        replacementProtection = new ProtectionAttachment(
                            ReadNullable(r), ReadNullable(r),
                            (ProtectionTriggerBasis)r.ReadInt32());
                        replacementMode = (TradingPositionMode)r.ReadInt32();
                    }
                    record = new AmendConfirmationRecord(id, target, proof,
                        replacement, replacementProtection, replacementMode);
                    if (buffer.Position != buffer.Length)
                        throw new InvalidDataException("Trailing amendment proof payload.");
                    return true;
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex)
            { throw new InvalidDataException("Corrupt amendment terms proof.", ex); }
        }

        /// <summary>
        /// Writes the amendment in the order ReadAmend expects. The original observation goes last
        /// behind a presence flag, so ReadAmend can skip it for frames older than 1.6.0.
        /// </summary>
        private static void WriteAmend(BinaryWriter w, LimitAmendment a)
        {
            WriteKey(w, a.Id); WriteKey(w, a.OriginalTarget); WriteKey(w, a.CancelCommandId);
            WriteKey(w, a.ReplacementOrderId); w.Write(a.NativeOrderId); w.Write((int)a.Route);
            w.Write((int)a.Origin); w.Write((int)a.Kind);
            w.Write((int)a.Role); w.Write(a.OriginalQuantity);
            w.Write(a.OriginalPrice); w.Write(a.CapturedFilled);
            w.Write(a.DesiredTotalQuantity); w.Write(a.DesiredPrice);
            // The optional time floor is a presence flag followed by the time when present.
            w.Write(a.SourceTimeFloor.HasValue);
            if (a.SourceTimeFloor.HasValue) WriteExactTime(w, a.SourceTimeFloor.Value);
            w.Write(a.OriginalObservation != null);
            if (a.OriginalObservation != null)
                WriteEvidence(w, a.OriginalObservation);
        }

        /// <summary>
        /// A null result is a single false flag. Null native IDs are written as empty strings, and
        /// ReadEntryReplaceResult turns empty strings back into null.
        /// </summary>
        private static void WriteEntryReplaceResult(BinaryWriter w,
            EntryReplaceResult result)
        {
            w.Write(result != null);
            if (result == null) return;
            w.Write((int)result.CancelStatus); w.Write((int)result.NewOrderStatus);
            w.Write(result.OriginalNativeOrderId ?? "");
            w.Write(result.ReplacementNativeOrderId ?? "");
        }

        private static EntryReplaceResult ReadEntryReplaceResult(BinaryReader r)
        {
            if (!r.ReadBoolean()) return null;
            // Both leg statuses are read before the strings, matching the write order.
            int cancel = r.ReadInt32();
            EntryReplaceLegStatus child = (EntryReplaceLegStatus)r.ReadInt32();
            string original = r.ReadString(), replacement = r.ReadString();
            return new EntryReplaceResult((EntryReplaceLegStatus)cancel, child,
                original.Length == 0 ? null : original,
                replacement.Length == 0 ? null : replacement);
        }

        /// <summary>
        /// hasOriginalObservation must be true only for 1.6.0 and 1.7.0 command frames. Only those
        /// frames have a presence flag before the optional observation.
        /// </summary>
        private static LimitAmendment ReadAmend(BinaryReader r,
            bool hasOriginalObservation = false)
        {
            OrderKey id = ReadKey(r), target = ReadKey(r);
            OrderKey cancel = ReadKey(r), replacement = ReadKey(r);
            string nativeId = r.ReadString();
            AmendRoute route = (AmendRoute)r.ReadInt32();
            ExecutionOrderOrigin origin = (ExecutionOrderOrigin)r.ReadInt32();
            ObservedOrderKind kind = (ObservedOrderKind)r.ReadInt32();
            ObservedOrderRole role = (ObservedOrderRole)r.ReadInt32();
            // Five decimals in write order: original quantity, original price, captured fill,
            // desired total quantity and desired price.
            decimal originalQ = r.ReadDecimal(), originalPrice = r.ReadDecimal();
            decimal filled = r.ReadDecimal(), q = r.ReadDecimal(), price = r.ReadDecimal();
            DateTimeOffset? sourceTimeFloor = r.ReadBoolean()
                ? (DateTimeOffset?)ReadExactTime(r) : null;
            // The observation is read with both evidence tails, because it was written through
            // WriteEvidence, which always writes them.
            ObservedOrderAdoption observation = hasOriginalObservation
                && r.ReadBoolean() ? ReadEvidence(r, target, true, true) : null;
            return new LimitAmendment(id, target, cancel, replacement, nativeId, route,
                origin, kind, role, originalQ, originalPrice, filled, q, price,
                sourceTimeFloor, observation);
        }

        /// <summary>
        /// Encodes three states in one or two bytes: a false flag for null, or a true flag followed
        /// by the value.
        /// </summary>
        private static void WriteNullableBoolean(BinaryWriter w, bool? value)
        {
            w.Write(value.HasValue);
            if (value.HasValue) w.Write(value.Value);
        }

        private static bool? ReadNullableBoolean(BinaryReader r)
        { return r.ReadBoolean() ? (bool?)r.ReadBoolean() : null; }

        /// <summary>
        /// A presence flag, then the fields. ReadOrdinaryProof mirrors this order, with the six
        /// optional flags read last in the same sequence.
        /// </summary>
        private static void WriteOrdinaryProof(BinaryWriter w,
            OrdinaryLimitOrderProof p)
        {
            w.Write(p != null);
            if (p == null) return;
            w.Write(p.Source); w.Write(p.Revision); WriteExactTime(w, p.ObservedTime);
            WriteExactTime(w, p.ValidUntil);
            w.Write(p.ObservedMilliseconds); w.Write(p.DeadlineMilliseconds);
            w.Write((int)p.PositionMode); w.Write(p.NativePositionBinding);
            w.Write((int)p.MarginMode); w.Write(p.NativeMarginBinding);
            w.Write(p.ConfigurationSource); w.Write(p.ConfigurationRevision);
            WriteNullableBoolean(w, p.ReduceOnly); WriteNullableBoolean(w, p.CloseOnly);
            WriteNullableBoolean(w, p.Conditional); WriteNullableBoolean(w, p.LinkedParent);
            WriteNullableBoolean(w, p.AttachedTakeProfit); WriteNullableBoolean(w, p.AttachedStopLoss);
        }

        private static OrdinaryLimitOrderProof ReadOrdinaryProof(BinaryReader r)
        {
            // A false flag yields null, so frames that had no ordinary proof still consume exactly
            // one byte here.
            if (!r.ReadBoolean()) return null;
            string source = r.ReadString(); long revision = r.ReadInt64();
            DateTimeOffset at = ReadExactTime(r), valid = ReadExactTime(r);
            long observed = r.ReadInt64(), deadline = r.ReadInt64();
            TradingPositionMode mode = (TradingPositionMode)r.ReadInt32();
            string positionBinding = r.ReadString();
            TradingMarginMode margin = (TradingMarginMode)r.ReadInt32();
            string marginBinding = r.ReadString();
            string configSource = r.ReadString(); long configRevision = r.ReadInt64();
            // Constructor arguments that call ReadNullableBoolean rely on C# evaluating arguments
            // left to right, which keeps them in write order.
            return new OrdinaryLimitOrderProof(source, revision, at, valid, observed,
                deadline, mode, positionBinding, margin, marginBinding, configSource,
                configRevision, ReadNullableBoolean(r), ReadNullableBoolean(r),
                ReadNullableBoolean(r), ReadNullableBoolean(r),
                ReadNullableBoolean(r), ReadNullableBoolean(r));
        }
        /// <summary>
        /// Stores local ticks and the offset in ticks, 16 bytes in all. The original offset
        /// survives a round trip, unlike the millisecond encodings used in older frames and for
        /// command expiry.
        /// </summary>
        private static void WriteExactTime(BinaryWriter w, DateTimeOffset value)
        { w.Write(value.Ticks); w.Write(value.Offset.Ticks); }
        /// <summary>
        /// The DateTimeOffset constructor throws for an out-of-range value or offset. The decoders
        /// turn that into InvalidDataException.
        /// </summary>
        private static DateTimeOffset ReadExactTime(BinaryReader r)
        { return new DateTimeOffset(r.ReadInt64(), TimeSpan.FromTicks(r.ReadInt64())); }

        /// <summary>
        /// Returns configurations in first-reservation order, kept by ConfigurationOrder, with each
        /// entry at its latest checkpoint.
        /// </summary>
        public IReadOnlyList<AccountConfigurationRecord> LoadAccountConfiguration(
            TradingContext context)
        {
            lock (gate)
            {
                Store s = Require(context);
                List<AccountConfigurationRecord> result = new List<AccountConfigurationRecord>();
                // Every ID in ConfigurationOrder is also a key in Configurations, because both are
                // updated together on a first frame.
                foreach (OrderKey id in s.ConfigurationOrder)
                    result.Add(s.Configurations[id]);
                return result.AsReadOnly();
            }
        }

        /// <summary>
        /// Returns false when the ID is already taken by any record kind, so a retried reservation
        /// is a no-op rather than an error. Otherwise it writes a Reserved record with no receipt
        /// or evidence.
        /// </summary>
        public bool TryReserveAccountConfiguration(AccountConfigurationIntent intent)
        {
            if (intent == null) throw new ArgumentNullException("intent");
            lock (gate)
            {
                Store s = Require(intent.Id.Context);
                if (s.Latest.ContainsKey(intent.Id) || s.Adoptions.ContainsKey(intent.Id)
                    || s.Protections.ContainsKey(intent.Id)
                    || s.Configurations.ContainsKey(intent.Id)) return false;
                AccountConfigurationRecord record = new AccountConfigurationRecord(intent,
                    JournalCheckpoint.Reserved, null, null);
                ValidateConfigurationRecord(s, record);
                AppendConfiguration(s, record);
                return true;
            }
        }

        /// <summary>
        /// Later checkpoints go through the same validator that replay uses. An unknown ID fails
        /// there, because only a Reserved record may start a history.
        /// </summary>
        public void CommitAccountConfiguration(AccountConfigurationRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            lock (gate)
            {
                Store s = Require(record.Intent.Id.Context);
                ValidateConfigurationRecord(s, record);
                AppendConfiguration(s, record);
            }
        }

        /// <summary>
        /// Applied live and on replay. The ID must not belong to a command, adoption or protection,
        /// and the first record for an ID must be Reserved. Later records keep the intent, move to
        /// a higher checkpoint, keep a resolved receipt and never regress their evidence.
        /// </summary>
        private static void ValidateConfigurationRecord(Store s,
            AccountConfigurationRecord r)
        {
            if (s.Latest.ContainsKey(r.Intent.Id) || s.Adoptions.ContainsKey(r.Intent.Id)
                || s.Protections.ContainsKey(r.Intent.Id))
                throw new InvalidDataException("Configuration command ID collision.");
            // The conditional has the lowest precedence, so its else branch covers both later
            // conditions. A Completed record must carry a receipt, and any other checkpoint may
            // carry neither a receipt nor evidence.
            if (r.Checkpoint == JournalCheckpoint.Completed ? r.Receipt == null : r.Receipt != null
                || r.Evidence != null && r.Checkpoint != JournalCheckpoint.Completed)
                throw new InvalidDataException("Invalid configuration checkpoint.");
            AccountConfigurationRecord previous;
            if (!s.Configurations.TryGetValue(r.Intent.Id, out previous))
            {
                if (r.Checkpoint != JournalCheckpoint.Reserved)
                    throw new InvalidDataException("Unreserved configuration.");
                return;
            }
            // Intents are compared by encoding both with a fixed Reserved checkpoint and no
            // receipt or evidence, so only the intent bytes can differ. Sending Reserved again or
            // moving to a lower checkpoint is refused.
            if (Convert.ToBase64String(EncodeConfiguration(new AccountConfigurationRecord(
                    previous.Intent, JournalCheckpoint.Reserved, null, null)))
                != Convert.ToBase64String(EncodeConfiguration(new AccountConfigurationRecord(
                    r.Intent, JournalCheckpoint.Reserved, null, null)))
                || r.Checkpoint < previous.Checkpoint
                || r.Checkpoint == JournalCheckpoint.Reserved)
                throw new InvalidDataException("Changed configuration intent/checkpoint.");
            // Once Completed, the status, error, reason and native ID are fixed. A later Completed
            // frame may only add or refresh evidence.
            if (previous.Checkpoint == JournalCheckpoint.Completed
                && (r.Receipt == null || previous.Receipt.Status != r.Receipt.Status
                    || previous.Receipt.Error != r.Receipt.Error
                    || previous.Receipt.Reason != r.Receipt.Reason
                    || previous.Receipt.NativeOrderId != r.Receipt.NativeOrderId))
                throw new InvalidDataException("Configuration ACK history cannot be rewritten by readback.");
            // Evidence may not vanish or regress. Example: the previous evidence is generation 4,
            // revision 10, source A. Generation 3 fails, generation 4 observed earlier fails, and
            // generation 4 from A with revision 10 fails. Generation 5 passes.
            if (previous.Evidence != null)
            {
                if (r.Evidence == null
                    || r.Evidence.Generation < previous.Evidence.Generation
                    || r.Evidence.Generation == previous.Evidence.Generation
                        && (r.Evidence.ObservedAt < previous.Evidence.ObservedAt
                            || r.Evidence.Source == previous.Evidence.Source
                                && r.Evidence.Revision <= previous.Evidence.Revision))
                    throw new InvalidDataException("Regressed configuration proof.");
            }
            // Evidence must sit on a Completed or CompletedRepairable receipt, and the evidence's
            // own Proves check must accept the intent.
            if (r.Evidence != null
                && (r.Checkpoint != JournalCheckpoint.Completed
                    || r.Receipt.Status != ReceiptStatus.Accepted
                        && r.Receipt.Status != ReceiptStatus.Unknown
                    || !r.Evidence.Proves(r.Intent)))
                throw new InvalidDataException("Invalid actual configuration proof.");
        }

        /// <summary>
        /// Same frame, flush and poison handling as the other appends. ConfigurationOrder gains the
        /// ID only on its first frame, so the order reflects reservation.
        /// </summary>
        private static void AppendConfiguration(Store s, AccountConfigurationRecord r)
        {
            byte[] payload = EncodeConfiguration(r);
            if (payload.Length > MaximumFrame)
                throw new InvalidOperationException("Oversize configuration frame.");
            try
            {
                s.Stream.Position = s.Stream.Length; // rule-exempt: file position
                using (BinaryWriter w = new BinaryWriter(s.Stream, Encoding.UTF8, true))
                {
                    w.Write(payload.Length); w.Write(payload);
                    w.Write(Hash(payload)); w.Flush();
                }
                s.Stream.Flush(true);
                if (!s.Configurations.ContainsKey(r.Intent.Id)) s.ConfigurationOrder.Add(r.Intent.Id);
                s.Configurations[r.Intent.Id] = r;
            }
            catch { s.Poisoned = true; throw; }
        }

        /// <summary>
        /// Configuration frames have their own tag and version. These bytes also serve as the
        /// equality key for intents in ValidateConfigurationRecord, so every field written here
        /// takes part in that comparison.
        /// </summary>
        private static byte[] EncodeConfiguration(AccountConfigurationRecord r)
        {
            using (MemoryStream b = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(b, Encoding.UTF8, true))
            {
                w.Write("LYNX-ACCOUNT-CONFIGURATION"); w.Write("1.1.0");
                AccountConfigurationIntent i = r.Intent;
                AccountConfigurationCapabilities c = i.Capabilities;
                WriteKey(w, i.Id); w.Write((int)i.Target.Side); w.Write((int)c.PositionMode);
                w.Write((int)c.Scope); w.Write(c.NativeBinding); w.Write(c.Generation);
                w.Write(c.Revision); w.Write(c.DeadlineMilliseconds); w.Write(c.Source);
                w.Write(c.Leverage); w.Write(c.MinimumLeverage);
                w.Write(c.MaximumLeverage); w.Write(c.LeverageStep);
                w.Write(c.MarginMode); w.Write(c.PositionModeMutation);
                w.Write((int)c.CurrentMarginMode);
                // Readiness is written without context, scope or instrument. ReadMutationReadiness
                // rebuilds those from the record's target and scope.
                WriteMutationReadiness(w, c.MutationReadiness);
                w.Write(i.PositionRevision); w.Write(i.DeadlineMilliseconds);
                WriteExactTime(w, i.CreatedAt); w.Write((int)i.Operation);
                WriteNullable(w, i.RequestedLeverage);
                w.Write(i.RequestedMarginMode.HasValue);
                if (i.RequestedMarginMode.HasValue)
                    w.Write((int)i.RequestedMarginMode.Value);
                w.Write(i.RequestedPositionMode.HasValue);
                if (i.RequestedPositionMode.HasValue)
                    w.Write((int)i.RequestedPositionMode.Value);
                // The checkpoint comes next, then an optional receipt block and an optional
                // evidence block, each behind a presence flag.
                w.Write((int)r.Checkpoint);
                w.Write(r.Receipt != null);
                if (r.Receipt != null)
                {
                    w.Write((int)r.Receipt.Status); w.Write((int)r.Receipt.Error);
                    w.Write(r.Receipt.Reason ?? ""); w.Write(r.Receipt.NativeOrderId ?? "");
                }
                w.Write(r.Evidence != null);
                if (r.Evidence != null)
                {
                    AccountConfigurationEvidence e = r.Evidence;
                    w.Write(e.Generation); w.Write(e.Revision); w.Write(e.DeadlineMilliseconds);
                    w.Write((int)e.PositionMode); w.Write((int)e.Scope); w.Write(e.NativeBinding);
                    WriteNullable(w, e.ActualLegLeverage); WriteNullable(w, e.ActualLongLeverage);
                    WriteNullable(w, e.ActualShortLeverage); WriteNullable(w, e.ActualSharedLeverage);
                    w.Write((int)e.ActualMarginMode); w.Write(e.Source); w.Write((int)e.Authority);
                    w.Write(e.SourceTime.HasValue);
                    if (e.SourceTime.HasValue) WriteExactTime(w, e.SourceTime.Value);
                    WriteExactTime(w, e.ObservedAt);
                }
                return b.ToArray();
            }
        }

        /// <summary>
        /// A presence flag, then the readiness fields, longs and strings in a fixed order.
        /// </summary>
        private static void WriteMutationReadiness(BinaryWriter w,
            AccountConfigurationMutationReadiness p)
        {
            w.Write(p != null);
            if (p == null) return;
            w.Write(p.Generation); w.Write(p.PositionRevision);
            w.Write(p.PositionDeadlineMilliseconds);
            w.Write(p.PositionObservedMilliseconds); w.Write(p.PositionSource);
            w.Write(p.PositionsComplete); w.Write(p.FlatPositions);
            w.Write(p.OrderRevision); w.Write(p.OrderDeadlineMilliseconds);
            w.Write(p.OrderObservedMilliseconds); w.Write(p.OrderSource);
            w.Write(p.OrdersComplete); w.Write(p.NoOpenOrders);
            w.Write(p.MaximumObservationIntervalMilliseconds);
            w.Write(p.AccountType); w.Write(p.ProductScope);
            w.Write((int)p.AdmissionBasis);
        }

        /// <summary>
        /// Account-scoped readiness gets no instrument, and any other scope takes the target's
        /// instrument. The positional reads rely on left-to-right argument evaluation.
        /// </summary>
        private static AccountConfigurationMutationReadiness ReadMutationReadiness(
            BinaryReader r, PositionKey target,
            AccountConfigurationScope scope)
        {
            if (!r.ReadBoolean()) return null;
            return new AccountConfigurationMutationReadiness(
                target.Context, scope,
                scope == AccountConfigurationScope.AccountGlobal ? (InstrumentKey?)null
                    : target.Instrument,
                r.ReadInt64(), r.ReadInt64(), r.ReadInt64(), r.ReadInt64(),
                r.ReadString(), r.ReadBoolean(), r.ReadBoolean(),
                r.ReadInt64(), r.ReadInt64(), r.ReadInt64(), r.ReadString(),
                r.ReadBoolean(), r.ReadBoolean(),
                r.ReadInt64(), r.ReadString(), r.ReadString(),
                (AccountConfigurationAdmissionBasis)r.ReadInt32());
        }

        /// <summary>
        /// Returns false only when the tag is not the configuration tag. Any version other than
        /// 1.0.0 or 1.1.0 throws.
        /// </summary>
        private static bool TryDecodeConfiguration(byte[] payload,
            out AccountConfigurationRecord record)
        {
            record = null;
            try
            {
                using (MemoryStream ms = new MemoryStream(payload))
                using (BinaryReader r = new BinaryReader(ms, Encoding.UTF8, true))
                {
                    if (r.ReadString() != "LYNX-ACCOUNT-CONFIGURATION") return false;
                    string ver = r.ReadString();
                    if (ver != "1.1.0" && ver != "1.0.0")
                        throw new InvalidDataException("Unsupported configuration schema.");
                    OrderKey id = ReadKey(r);
                    // The position side is stored right after the key, and the context and
                    // instrument come from the key.
                    PositionKey target = new PositionKey(id.Context, id.Instrument,
                        (PositionSide)r.ReadInt32());
                    TradingPositionMode mode = (TradingPositionMode)r.ReadInt32();
                    AccountConfigurationScope scope = (AccountConfigurationScope)r.ReadInt32();
                    string nativeBinding = r.ReadString();
                    long generation = r.ReadInt64(), revision = r.ReadInt64(),
                        deadline = r.ReadInt64();
                    string source = r.ReadString(); bool marginX = r.ReadBoolean();
                    decimal leverage = r.ReadDecimal(), minimum = r.ReadDecimal(),
                        maximum = r.ReadDecimal();
                    bool positionX = false, marginMutationX = false;
                    TradingMarginMode currentMargin = TradingMarginMode.Unknown;
                    AccountConfigurationMutationReadiness readiness = null;
                    // 1.0.0 frames lack the mutation flags, current margin mode and readiness.
                    // These default to false, Unknown and null.
                    if (ver != "1.0.0")
                    {
                        positionX = r.ReadBoolean();
                        marginMutationX = r.ReadBoolean();
                        currentMargin = (TradingMarginMode)r.ReadInt32();
                        readiness = ReadMutationReadiness(r, target, scope);
                    }
                    AccountConfigurationCapabilities capabilities = new AccountConfigurationCapabilities(
                        target, mode, scope, nativeBinding, generation, revision,
                        deadline, source, marginX, leverage, minimum, maximum,
                        positionX, marginMutationX, readiness, currentMargin);
                    long positionRevision = r.ReadInt64(), opDeadline = r.ReadInt64();
                    DateTimeOffset createdAt = ReadExactTime(r);
                    AccountConfigurationOperation operation = (AccountConfigurationOperation)r.ReadInt32();
                    decimal? requestedLeverage = ReadNullable(r);
                    TradingMarginMode? requestedMargin = r.ReadBoolean()
                        ? (TradingMarginMode?)r.ReadInt32() : null;
                    TradingPositionMode? requestedMode = r.ReadBoolean()
                        ? (TradingPositionMode?)r.ReadInt32() : null;
                    AccountConfigurationIntent intent = new AccountConfigurationIntent(id,
                        capabilities, positionRevision, opDeadline, createdAt, operation,
                        requestedLeverage, requestedMargin, requestedMode);
                    // The checkpoint is cast without a range check. ValidateConfigurationRecord
                    // later applies the receipt and evidence rules to the value.
                    JournalCheckpoint checkpoint = (JournalCheckpoint)r.ReadInt32();
                    DispatchReceipt receipt = null;
                    AccountConfigurationEvidence evidence = null;
                    if (r.ReadBoolean())
                    {
                        ReceiptStatus status = (ReceiptStatus)r.ReadInt32();
                        ExecutionError error = (ExecutionError)r.ReadInt32();
                        string reason = r.ReadString(), native = r.ReadString();
                        // An empty stored reason or native ID becomes null.
                        receipt = new DispatchReceipt(id, status, error,
                            string.IsNullOrEmpty(reason) ? null : reason,
                            string.IsNullOrEmpty(native) ? null : native);
                    }
                    if (r.ReadBoolean())
                    {
                        long evidenceGeneration = r.ReadInt64(), evidenceRevision = r.ReadInt64(),
                            evidenceDeadline = r.ReadInt64();
                        TradingPositionMode posMode = (TradingPositionMode)r.ReadInt32();
                        AccountConfigurationScope posScope = (AccountConfigurationScope)r.ReadInt32();
                        string binding = r.ReadString(); decimal? leg = ReadNullable(r),
                            longL = ReadNullable(r), shortL = ReadNullable(r),
                            shared = ReadNullable(r);
                        TradingMarginMode margin = (TradingMarginMode)r.ReadInt32();
                        string evidenceSource = r.ReadString(); OrderEvidenceAuthority authority =
                            (OrderEvidenceAuthority)r.ReadInt32();
                        DateTimeOffset? sourceTime = r.ReadBoolean() ? (DateTimeOffset?)ReadExactTime(r) : null;
                        DateTimeOffset observed = ReadExactTime(r);
                        evidence = new AccountConfigurationEvidence(id, target,
                            evidenceGeneration, evidenceRevision, evidenceDeadline,
                            posMode, posScope, binding, leg, longL, shortL,
                            margin, evidenceSource, authority, sourceTime, observed, shared);
                    }
                    // The record is built first, and the exact-length check then rejects any frame
                    // with extra bytes.
                    record = new AccountConfigurationRecord(intent, checkpoint, receipt, evidence);
                    if (ms.Position != ms.Length) throw new InvalidDataException("Trailing configuration frame.");
                    return true;
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException("Corrupt configuration frame.", ex); }
        }
        // Paper-only codecs intentionally live in Persistence so every
        // mutation remains confined to the durable codec/journal assembly.
        internal static byte[] EncodePaperCommand(ExecutionCommand c)
        { return Encode(new JournalRecord(c, JournalCheckpoint.Reserved, null)); }
        /// <summary>
        /// Decodes through the full command decoder, so its version and checkpoint rules apply,
        /// then keeps only the command.
        /// </summary>
        internal static ExecutionCommand DecodePaperCommand(byte[] bytes)
        { return Decode(bytes).Command; }
        /// <summary>
        /// Wraps the intent as a Reserved NativeOrder record with no receipt, evidence or flags, so
        /// it reuses the journal's protection encoding.
        /// </summary>
        internal static byte[] EncodePaperProtection(PositionProtectionIntent i)
        { return EncodeProtection(new PositionProtectionRecord(i, JournalCheckpoint.Reserved, null, null, PositionProtectionWorkflow.None, false, false)); }
        /// <summary>
        /// Throws when the bytes are not a protection frame. Only the intent is returned.
        /// </summary>
        internal static PositionProtectionIntent DecodePaperProtection(byte[] bytes)
        {
            PositionProtectionRecord record;
            if (!TryDecodeProtection(bytes, out record))
                throw new InvalidDataException("Invalid Paper protection intent.");
            return record.Intent;
        }

        /// <summary>
        /// Returns protections in first-reservation order, with each record at its latest state.
        /// </summary>
        public IReadOnlyList<PositionProtectionRecord> LoadProtection(TradingContext context)
        {
            lock (gate)
            {
                Store s = Require(context);
                List<PositionProtectionRecord> result = new List<PositionProtectionRecord>();
                foreach (OrderKey id in s.ProtectionOrder) result.Add(s.Protections[id]);
                return result.AsReadOnly();
            }
        }

        /// <summary>
        /// Returns false for an ID already used by any record kind. Otherwise it validates and
        /// writes a Reserved NativeOrder record without receipt, evidence, legacy flag or fault
        /// flag.
        /// </summary>
        public bool TryReserveProtection(PositionProtectionIntent intent)
        {
            if (intent == null) throw new ArgumentNullException("intent");
            lock (gate)
            {
                Store s = Require(intent.Id.Context);
                if (s.Latest.ContainsKey(intent.Id) || s.Adoptions.ContainsKey(intent.Id)
                    || s.Protections.ContainsKey(intent.Id) || s.Configurations.ContainsKey(intent.Id)) return false;
                PositionProtectionRecord record = new PositionProtectionRecord(intent,
                    JournalCheckpoint.Reserved, null, null, PositionProtectionWorkflow.None, false, false);
                ValidateProtectionRecord(s, record);
                AppendProtection(s, record);
                return true;
            }
        }

        public void CommitProtection(PositionProtectionRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            lock (gate)
            {
                Store s = Require(record.Intent.Id.Context);
                ValidateProtectionRecord(s, record);
                AppendProtection(s, record);
            }
        }

        /// <summary>
        /// Applied live and on replay. A first frame must be a bare reservation whose passive input
        /// matches a durable observation. Later frames keep the intent, move forward and keep
        /// resolved facts. Evidence must match the intent, and children must agree with their
        /// parent and sibling.
        /// </summary>
        private static void ValidateProtectionRecord(Store s, PositionProtectionRecord next)
        {
            // A receipt or evidence may exist only at the Completed checkpoint.
            if (next.Checkpoint != JournalCheckpoint.Completed && (
                next.Receipt != null || next.Evidence != null))
                throw new InvalidDataException("Protection receipt/proof requires completed checkpoint.");
            if (s.Latest.ContainsKey(next.Intent.Id) || s.Adoptions.ContainsKey(next.Intent.Id)
                || s.Configurations.ContainsKey(next.Intent.Id))
                throw new InvalidDataException("Conflicting protection ID.");
            PositionProtectionRecord previous;
            // The branch is chosen by whether this ID already has a history.
            if (!s.Protections.TryGetValue(next.Intent.Id, out previous))
            {
                if (next.Checkpoint != JournalCheckpoint.Reserved || next.Receipt != null || next.Evidence != null)
                    throw new InvalidDataException("Missing protection reservation.");
                // Passive input must already have durable native provenance.
                // No trader observer subscription or ID is part of this equality.
                if (next.Intent.ObservedProtection != null)
                {
                    ProtectionObservation captured;
                    // The observation must already have been committed through
                    // CommitObservedProtection before a protection can cite it. The stored copy is
                    // compared by its encoded bytes, not by reference.
                    if (!s.ObservedProtections.TryGetValue(next.Intent.ObservedProtection.Identity, out captured))
                        throw new InvalidDataException("Missing durable native observation provenance.");
                    using (MemoryStream left = new MemoryStream())
                    using (MemoryStream right = new MemoryStream())
                    {
                        using (BinaryWriter w = new BinaryWriter(left, Encoding.UTF8, true))
                            WriteProtectionObservation(w, next.Intent.ObservedProtection);
                        using (BinaryWriter w = new BinaryWriter(right, Encoding.UTF8, true))
                            WriteProtectionObservation(w, captured);
                        if (Convert.ToBase64String(left.ToArray())
                            != Convert.ToBase64String(right.ToArray()))
                            throw new InvalidDataException("Changed native observation capture.");
                    }
                }
            }
            else
            {
                // A later checkpoint must preserve the original intent and
                // any resolved receipt, proof and protocol fault.
                if (Convert.ToBase64String(EncodeProtection(new PositionProtectionRecord(previous.Intent, JournalCheckpoint.Reserved, null, null, PositionProtectionWorkflow.None, false, false)))
                    != Convert.ToBase64String(EncodeProtection(new PositionProtectionRecord(next.Intent, JournalCheckpoint.Reserved, null, null, PositionProtectionWorkflow.None, false, false)))
                    || next.Checkpoint < previous.Checkpoint || next.Checkpoint == JournalCheckpoint.Reserved)
                    throw new InvalidDataException("Changed protection intent/checkpoint.");
                // A completed receipt is fixed unless its status is CompletedRepairable, which is
                // the only status a later receipt may replace.
                if (previous.Checkpoint == JournalCheckpoint.Completed
                    && previous.Receipt.Status != ReceiptStatus.Unknown
                    && (next.Receipt == null || previous.Receipt.Status != next.Receipt.Status
                        || previous.Receipt.Error != next.Receipt.Error
                        || previous.Receipt.NativeOrderId != next.Receipt.NativeOrderId
                        || previous.Receipt.Reason != next.Receipt.Reason))
                    throw new InvalidDataException("Changed resolved protection receipt.");
                // Proof and protocol fault are sticky. Once recorded, a later frame cannot drop
                // them, though new proof may replace old proof.
                if (previous.Evidence != null && next.Evidence == null)
                    throw new InvalidDataException("Dropped protection proof.");
                if (previous.ProtocolFault && !next.ProtocolFault)
                    throw new InvalidDataException("Dropped protection protocol fault.");
            }
            if (next.Evidence != null)
            {
                PositionProtectionIntent intent = next.Intent;
                PositionProtectionEvidence proof = next.Evidence;
                // Evidence needs a successful completed receipt and must satisfy the evidence
                // policy for this intent. When the receipt names a native ID, the evidence must be
                // about that same order.
                if (next.Checkpoint != JournalCheckpoint.Completed
                    || next.Receipt.Status != ReceiptStatus.Accepted
                        && next.Receipt.Status != ReceiptStatus.Unknown
                    || !PositionProtectionEvidencePolicy.Matches(intent, proof, next.LegacyProof)
                    || next.Receipt.NativeOrderId != null
                        && next.Receipt.NativeOrderId != proof.NativeId)
                    throw new InvalidDataException("Invalid native protection proof.");
                // A cancel-replace parent is proved only through its replacement child. The child
                // must already exist, point back to this parent, and carry proof with the same
                // native ID, coverage and trigger.
                if (intent.Route == PositionProtectionRoute.CancelReplace)
                {
                    PositionProtectionRecord child;
                    if (!intent.ReplacementCommandId.HasValue
                        || !s.Protections.TryGetValue(intent.ReplacementCommandId.Value, out child)
                        || child.Evidence == null || !child.Intent.ParentId.HasValue
                        || !child.Intent.ParentId.Value.Equals(intent.Id)
                        || child.Evidence.NativeId != proof.NativeId
                        || child.Evidence.CoverageQuantity != proof.CoverageQuantity
                        || child.Evidence.Trigger != proof.Trigger)
                        throw new InvalidDataException("Missing composed replacement proof.");
                }
            }
            // Child lineage is checked on every frame of a child, not only on its reservation.
            if (next.Intent.ParentId.HasValue)
            {
                PositionProtectionIntent child = next.Intent;
                PositionProtectionRecord parent;
                // Any child must name a cancel-replace parent and share its target, role,
                // generation, guarantee, coverage and position mode.
                if (!s.Protections.TryGetValue(child.ParentId.Value, out parent)
                    || parent.Intent.Route != PositionProtectionRoute.CancelReplace
                    || !parent.Intent.Target.Equals(child.Target) || parent.Intent.Role != child.Role
                    || parent.Intent.Generation != child.Generation
                    || parent.Intent.Guarantee != child.Guarantee
                    || parent.Intent.Coverage != child.Coverage
                    || parent.Intent.PositionMode != child.PositionMode)
                    throw new InvalidDataException("Invalid protection child lineage.");
                PositionProtectionIntent prior = parent.Intent;
                // A child is the parent's cancel or its replacement, depending on which parent ID
                // it matches. Anything else is rejected below.
                if (prior.CancelCommandId.Equals(child.Id))
                {
                    // Cancel permanently inherits native identity/trigger and
                    // never consumes human input.
                    if (child.Action != PositionProtectionAction.Remove
                        || child.Route != PositionProtectionRoute.NativeConditionalCancel
                        || child.PreviousNativeId != prior.PreviousNativeId
                        || child.PositionRevision != prior.PositionRevision
                        || child.CoverageQuantity != prior.CoverageQuantity
                        || child.Basis != prior.PreviousBasis
                        || child.PreviousRemainingQuantity != prior.PreviousRemainingQuantity
                        || child.PreviousFilled != prior.PreviousFilled) // rule-exempt: immutable native lifetime proof
                        throw new InvalidDataException("Changed protection cancellation child.");
                }
                else if (prior.ReplacementCommandId.Equals(child.Id))
                {
                    // The replacement is admitted only behind a final
                    // cancellation fence of its sibling cancel command.
                    PositionProtectionRecord cancel;
                    // Coverage example: the parent covers 10 with previous fill 2, and the
                    // cancel's final cumulative fill is 5. The child's PreviousFilled is then 5
                    // and its coverage must be 10 − (5 − 2) = 7. The fill match and the
                    // protocol-fault bar apply only to the child's Reserved frame.
                    if (child.Action != PositionProtectionAction.Set ||
                        child.Route != PositionProtectionRoute.NativeConditionalCreate
                        || !prior.CancelCommandId.HasValue
                        || !s.Protections.TryGetValue(prior.CancelCommandId.Value, out cancel)
                        || cancel.Evidence == null
                        || !cancel.Evidence.FinalCumulativeQuantity
                        || cancel.ProtocolFault && next.Checkpoint == JournalCheckpoint.Reserved
                        || child.Trigger != prior.Trigger || child.Basis != prior.Basis
                        || child.PositionRevision < prior.PositionRevision
                        || cancel.Evidence.Filled != child.PreviousFilled // rule-exempt: native cumulative fill
                            && next.Checkpoint == JournalCheckpoint.Reserved
                        || child.CoverageQuantity != prior.CoverageQuantity
                            - (child.PreviousFilled - prior.PreviousFilled)) // rule-exempt: containment
                        throw new InvalidDataException("Missing final cancellation fence for protection replacement.");
                }
                else throw new InvalidDataException("Unknown protection child identity.");
            }
        }

        /// <summary>
        /// Same frame, flush and poison handling as the other appends. ProtectionOrder gains the ID
        /// only on its first frame.
        /// </summary>
        private static void AppendProtection(Store s, PositionProtectionRecord record)
        {
            byte[] payload = EncodeProtection(record);
            if (payload.Length > MaximumFrame) throw new InvalidOperationException("Oversize protection frame.");
            try
            {
                s.Stream.Position = s.Stream.Length; // rule-exempt: native file position, not quantity
                using (BinaryWriter w = new BinaryWriter(s.Stream, Encoding.UTF8, true))
                { w.Write(payload.Length); w.Write(payload); w.Write(Hash(payload)); w.Flush(); }
                s.Stream.Flush(true);
                if (!s.Protections.ContainsKey(record.Intent.Id)) s.ProtectionOrder.Add(record.Intent.Id);
                s.Protections[record.Intent.Id] = record;
            }
            catch { s.Poisoned = true; throw; }
        }

        /// <summary>
        /// Layout: the base fields, then route, lineage and flags, then the evidence extensions
        /// when evidence exists, then purpose, passive observation and zero proof.
        /// TryDecodeProtection reads each later section only for versions that contain it, so the
        /// sections must stay in this order.
        /// </summary>
        private static byte[] EncodeProtection(PositionProtectionRecord record)
        {
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                w.Write(ProtectionSchema); w.Write(ProtectionVersion);
                PositionProtectionIntent i = record.Intent;
                // Only the side is written for the target, because the context and instrument are
                // recovered from the ID key.
                WriteKey(w, i.Id); w.Write((int)i.Target.Side); w.Write(i.Generation);
                w.Write(i.PositionRevision); w.Write(i.CoverageQuantity); w.Write((int)i.PositionMode);
                w.Write((int)i.Role); w.Write((int)i.Action); WriteNullable(w, i.Trigger);
                w.Write((int)i.Basis); w.Write(i.PreviousNativeId ?? ""); w.Write(i.DeadlineMilliseconds);
                WriteExactTime(w, i.CreatedAt);
                w.Write(i.SourceTimeFloor.HasValue);
                if (i.SourceTimeFloor.HasValue) WriteExactTime(w, i.SourceTimeFloor.Value);
                w.Write(i.TriggerTick); w.Write(i.QuantityStep);
                // The checkpoint and an optional receipt come next, each optional block behind a
                // presence flag.
                w.Write((int)record.Checkpoint); w.Write(record.Receipt != null);
                if (record.Receipt != null)
                {
                    DispatchReceipt r = record.Receipt;
                    w.Write((int)r.Status); w.Write((int)r.Error); w.Write(r.Reason ?? "");
                    w.Write(r.NativeOrderId ?? "");
                }
                w.Write(record.Evidence != null);
                if (record.Evidence != null)
                {
                    PositionProtectionEvidence e = record.Evidence;
                    w.Write(e.Generation); w.Write(e.PositionRevision); w.Write((int)e.Role);
                    w.Write((int)e.PositionMode); w.Write(e.NativeId ?? "");
                    w.Write(e.CoverageQuantity); WriteNullable(w, e.Trigger); w.Write((int)e.Basis);
                    w.Write((int)e.Guarantee); w.Write(e.Removed); w.Write((int)e.Authority);
                    w.Write(e.SourceTime.HasValue);
                    if (e.SourceTime.HasValue) WriteExactTime(w, e.SourceTime.Value);
                    WriteExactTime(w, e.ObservedAt);
                }
                // Route, coverage and guarantee open the section that 1.0.0 frames lack.
                w.Write((int)i.Route); w.Write((int)i.Coverage); w.Write((int)i.Guarantee);
                // Three optional keys, each a presence flag plus key, in the order parent, cancel,
                // replacement.
                foreach (OrderKey? key in new OrderKey?[] { i.ParentId, i.CancelCommandId, i.ReplacementCommandId })
                {
                    w.Write(key.HasValue);
                    if (key.HasValue) WriteKey(w, key.Value);
                }
                w.Write(i.PreviousRemainingQuantity); w.Write(i.PreviousFilled);
                w.Write((int)i.PreviousBasis); w.Write((int)record.Workflow);
                w.Write(record.LegacyProof); w.Write(record.ProtocolFault);
                // The evidence extension is written only when evidence exists. The decoder relies
                // on the presence flag it already read for the base evidence block.
                if (record.Evidence != null)
                {
                    PositionProtectionEvidence e = record.Evidence;
                    w.Write((int)e.Coverage); w.Write((int)e.TransactionSide);
                    w.Write(e.ReduceOnly.HasValue); if (e.ReduceOnly.HasValue) w.Write(e.ReduceOnly.Value);
                    w.Write(e.NativeLegManaged); w.Write(e.Filled);
                    w.Write(e.FinalCumulativeQuantity);
                    w.Write(e.ExplicitSlotCleared);
                    w.Write(e.NativePositionBinding ?? "");
                }
                // Purpose, observation and zero proof come last and are read only for the current
                // protection version.
                w.Write((int)i.Purpose);
                w.Write(i.ObservedProtection != null);
                if (i.ObservedProtection != null)
                    WriteProtectionObservation(w, i.ObservedProtection);
                w.Write(i.ZeroProof != null);
                if (i.ZeroProof != null) WriteZeroProtectionProof(w, i.ZeroProof);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Returns false for a different tag and throws for unknown versions. 1.0.0 frames build an
        /// intent from the base fields only and are marked legacy. 1.1.0 adds route, lineage,
        /// workflow and flags, and only the current version adds purpose, observation and zero
        /// proof.
        /// </summary>
        private static bool TryDecodeProtection(byte[] payload, out PositionProtectionRecord record)
        {
            record = null;
            try
            {
                using (MemoryStream buffer = new MemoryStream(payload))
                using (BinaryReader r = new BinaryReader(buffer, Encoding.UTF8, true))
                {
                    if (r.ReadString() != ProtectionSchema) return false;
                    string ver = r.ReadString();
                    if (ver != ProtectionVersion && ver != "1.1.0" && ver != "1.0.0")
                        throw new InvalidDataException("Unsupported protection frame version.");
                    OrderKey id = ReadKey(r);
                    PositionKey target = new PositionKey(id.Context, id.Instrument, (PositionSide)r.ReadInt32());
                    long generation = r.ReadInt64(), positionRevision = r.ReadInt64();
                    decimal coverage = r.ReadDecimal();
                    TradingPositionMode mode = (TradingPositionMode)r.ReadInt32();
                    PositionProtectionRole role = (PositionProtectionRole)r.ReadInt32();
                    PositionProtectionAction action = (PositionProtectionAction)r.ReadInt32();
                    decimal? trigger = ReadNullable(r);
                    ProtectionTriggerBasis basis = (ProtectionTriggerBasis)r.ReadInt32();
                    string previousNativeId = r.ReadString();
                    long deadline = r.ReadInt64(); DateTimeOffset created = ReadExactTime(r);
                    DateTimeOffset? sourceTimeFloor = r.ReadBoolean()
                        ? (DateTimeOffset?)ReadExactTime(r) : null;
                    decimal tick = r.ReadDecimal(), quantityTick = r.ReadDecimal();
                    // Left null until all version-dependent fields are read, because both
                    // constructors need them.
                    PositionProtectionIntent intent = null;
                    JournalCheckpoint checkpoint = (JournalCheckpoint)r.ReadInt32();
                    DispatchReceipt receipt = null;
                    if (r.ReadBoolean())
                    {
                        ReceiptStatus status = (ReceiptStatus)r.ReadInt32();
                        ExecutionError error = (ExecutionError)r.ReadInt32();
                        string reason = r.ReadString(), native = r.ReadString();
                        // An empty reason or native ID decodes to null.
                        receipt = new DispatchReceipt(id, status, error,
                            string.IsNullOrEmpty(reason) ? null : reason,
                            string.IsNullOrEmpty(native) ? null : native);
                    }
                    PositionProtectionEvidence evidence = null;
                    if (r.ReadBoolean())
                    {
                        long evidenceGeneration = r.ReadInt64(), evidenceRevision = r.ReadInt64();
                        PositionProtectionRole evidenceRole = (PositionProtectionRole)r.ReadInt32();
                        TradingPositionMode evidenceMode = (TradingPositionMode)r.ReadInt32();
                        string native = r.ReadString();
                        decimal observedCoverage = r.ReadDecimal();
                        decimal? observedTrigger = ReadNullable(r);
                        ProtectionTriggerBasis observedBasis = (ProtectionTriggerBasis)r.ReadInt32();
                        ReductionGuarantee observedGuarantee = (ReductionGuarantee)r.ReadInt32();
                        bool removed = r.ReadBoolean();
                        OrderEvidenceAuthority authority = (OrderEvidenceAuthority)r.ReadInt32();
                        DateTimeOffset? sourceTime = r.ReadBoolean() ? (DateTimeOffset?)ReadExactTime(r) : null;
                        DateTimeOffset observedAt = ReadExactTime(r);
                        // v1.0.0 frames have no native fill finality. Schema
                        // 1.1/1.2 carry the payload-bound flag below. Numeric
                        // zero never substitutes for absent adapter authority.
                        evidence = new PositionProtectionEvidence(id, target, evidenceGeneration,
                            evidenceRevision, evidenceRole, evidenceMode, native, observedCoverage,
                            observedTrigger, observedBasis, observedGuarantee, removed,
                            authority, sourceTime, observedAt);
                    }
                    // Defaults for 1.0.0 frames, which have no workflow or fault fields, are
                    // NativeOrder, legacy and no fault.
                    PositionProtectionWorkflow workflow = PositionProtectionWorkflow.None;
                    bool legacy = ver == "1.0.0";
                    bool protocolFault = false;
                    if (ver != "1.0.0")
                    {
                        PositionProtectionRoute route = (PositionProtectionRoute)r.ReadInt32();
                        PositionProtectionCoverage routedCoverage = (PositionProtectionCoverage)r.ReadInt32();
                        ReductionGuarantee requiredGuarantee = (ReductionGuarantee)r.ReadInt32();
                        OrderKey? parent = r.ReadBoolean() ? (OrderKey?)ReadKey(r) : null;
                        OrderKey? cancel = r.ReadBoolean() ? (OrderKey?)ReadKey(r) : null;
                        OrderKey? replacement = r.ReadBoolean() ? (OrderKey?)ReadKey(r) : null;
                        decimal previousRemaining = r.ReadDecimal(), previousFilled = r.ReadDecimal();
                        ProtectionTriggerBasis previousBasis = (ProtectionTriggerBasis)r.ReadInt32();
                        workflow = (PositionProtectionWorkflow)r.ReadInt32();
                        legacy = r.ReadBoolean();
                        protocolFault = r.ReadBoolean();
                        // The extension is read only when the base evidence block was present,
                        // matching EncodeProtection.
                        if (evidence != null)
                        {
                            PositionProtectionCoverage evidenceCoverage = (PositionProtectionCoverage)r.ReadInt32();
                            PositionSide transaction = (PositionSide)r.ReadInt32();
                            bool? reduceOnly = r.ReadBoolean() ? (bool?)r.ReadBoolean() : null;
                            bool managed = r.ReadBoolean(); decimal filled = r.ReadDecimal();
                            bool finalQuantity = r.ReadBoolean();
                            bool slotCleared = r.ReadBoolean(); string binding = r.ReadString();
                            // The evidence object is immutable; rebuild it
                            // with the extension fields.
                            evidence = new PositionProtectionEvidence(id, target,
                                evidence.Generation, evidence.PositionRevision, evidence.Role,
                                evidence.PositionMode, evidence.NativeId, evidence.CoverageQuantity,
                                evidence.Trigger, evidence.Basis, evidence.Guarantee,
                                evidence.Removed, evidence.Authority, evidence.SourceTime,
                                evidence.ObservedAt, evidenceCoverage, transaction, reduceOnly,
                                managed, filled, finalQuantity, slotCleared,
                                string.IsNullOrEmpty(binding) ? null : binding);
                        }
                        // Defaults used when the frame carries no purpose, observation or
                        // zero-proof fields.
                        ProtectionCommandPurpose purpose = ProtectionCommandPurpose.ManagePosition;
                        ProtectionObservation observedProtection = null;
                        AuthoritativeZeroPositionEvidence zeroProof = null;
                        if (ver == ProtectionVersion)
                        {
                            // Previous v1.1.0 payload has no purpose byte. Do not
                            // infer IRSU assertion from the presence/order of a
                            // PENDING command: that would silently elevate old
                            // integrity commands into a new authority class.
                            purpose = (ProtectionCommandPurpose)r.ReadInt32();
                            if (r.ReadBoolean()) observedProtection = ReadProtectionObservation(r);
                            if (r.ReadBoolean()) zeroProof = ReadZeroProtectionProof(r);
                        }
                        intent = new PositionProtectionIntent(id, target, generation,
                            positionRevision, coverage, mode, role, action, trigger,
                            basis, string.IsNullOrEmpty(previousNativeId) ? null : previousNativeId,
                            deadline, created, sourceTimeFloor, tick, quantityTick, route,
                            routedCoverage, requiredGuarantee, parent, cancel, replacement,
                            previousRemaining, previousFilled, previousBasis, purpose,
                            observedProtection, zeroProof);
                    }
                    else
                    {
                        // The short constructor gives 1.0.0 intents the intent type's own defaults
                        // for every field added later.
                        intent = new PositionProtectionIntent(id, target, generation,
                        positionRevision, coverage, mode, role, action, trigger, basis,
                        string.IsNullOrEmpty(previousNativeId) ? null : previousNativeId,
                        deadline, created, sourceTimeFloor, tick, quantityTick);
                    }
                    // A validator, not this decoder, checks the checkpoint, receipt and evidence
                    // combinations.
                    record = new PositionProtectionRecord(intent, checkpoint, receipt,
                        evidence, workflow, legacy, protocolFault);
                    if (buffer.Position != buffer.Length)
                        throw new InvalidDataException("Trailing protection payload.");
                    return true;
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex)
            { throw new InvalidDataException("Corrupt protection payload.", ex); }
        }

        /// <summary>
        /// Returns a copy of the latest observation for each native identity.
        /// </summary>
        public IReadOnlyList<ProtectionObservation> LoadObservedProtection(
            TradingContext context)
        {
            lock (gate)
                return new List<ProtectionObservation>(
                    Require(context).ObservedProtections.Values).AsReadOnly();
        }

        /// <summary>
        /// Writes a passive observation frame with its own tag and version. In memory, the newest
        /// observation for a native identity replaces the earlier one.
        /// </summary>
        public void CommitObservedProtection(ProtectionObservation observation)
        {
            if (observation == null) throw new ArgumentNullException("observation");
            lock (gate)
            {
                Store s = Require(observation.Identity.Target.Context);
                ValidateObservedProtection(s, observation);
                byte[] payload;
                using (MemoryStream buffer = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter(buffer, Encoding.UTF8, true))
                { w.Write("LYNX-PROTECTION-OBSERVATION"); w.Write("1.0.0");
                    WriteProtectionObservation(w, observation); payload = buffer.ToArray(); }
                // The size check comes after encoding and before any file access, so an oversize
                // observation does not poison the Store.
                if (payload.Length > MaximumFrame)
                    throw new InvalidOperationException("Oversize passive observation.");
                try
                {
                    s.Stream.Position = s.Stream.Length; // rule-exempt: native file position, not quantity
                    using (BinaryWriter w = new BinaryWriter(s.Stream, Encoding.UTF8, true))
                    { w.Write(payload.Length); w.Write(payload); w.Write(Hash(payload)); w.Flush(); }
                    s.Stream.Flush(true);
                    s.ObservedProtections[observation.Identity] = observation;
                }
                catch { s.Poisoned = true; throw; }
            }
        }

        /// <summary>
        /// Requires the observation to report a native guarantee. Revision is compared only when
        /// generation and source both match, and then it must grow. Example: generation 2, revision
        /// 7 from source S rejects revision 7 or lower from S.
        /// </summary>
        private static void ValidateObservedProtection(Store s, ProtectionObservation o)
        {
            if (!o.HasNativeGuarantee)
                throw new InvalidDataException("Unproven passive native fields.");
            ProtectionObservation previous;
            if (s.ObservedProtections.TryGetValue(o.Identity, out previous)
                && o.Generation == previous.Generation
                && o.Source == previous.Source && o.Revision <= previous.Revision)
                throw new InvalidDataException("Regressed passive protection source.");
        }

        /// <summary>
        /// Writes a position key without a venue. ReadProtectionPosition rebuilds the instrument's
        /// venue from the context's connection.
        /// </summary>
        private static void WriteProtectionPosition(BinaryWriter w, PositionKey p)
        { WriteContext(w, p.Context); w.Write(p.Instrument.MarketType); w.Write(p.Instrument.Symbol); w.Write((int)p.Side); }
        private static PositionKey ReadProtectionPosition(BinaryReader r)
        { TradingContext context = ReadContext(r); return new PositionKey(context, new InstrumentKey(context.Connection.Venue, r.ReadString(), r.ReadString()), (PositionSide)r.ReadInt32()); }

        /// <summary>
        /// These bytes also serve as the equality key in ValidateProtectionRecord, so every field
        /// here takes part in that comparison.
        /// </summary>
        private static void WriteProtectionObservation(BinaryWriter w, ProtectionObservation o)
        {
            NativeProtectionIdentity i = o.Identity;
            WriteProtectionPosition(w, i.Target); w.Write((int)i.Role); w.Write((int)i.PositionMode);
            w.Write((int)i.Coverage); w.Write(i.NativePositionBinding);
            w.Write(i.NativeOrderId ?? ""); w.Write(i.NativeCreationToken ?? "");
            w.Write(i.NativeIdIsLifetimeUnique); w.Write((int)o.Kind); w.Write((int)o.Origin);
            w.Write(o.AttachedParentNativeId ?? ""); w.Write(o.Generation); w.Write(o.Revision);
            w.Write(o.PositionRevision); w.Write(o.DeadlineMilliseconds); w.Write(o.Source);
            w.Write(o.SourceTime.HasValue);
            if (o.SourceTime.HasValue) WriteExactTime(w, o.SourceTime.Value);
            WriteExactTime(w, o.ObservedAt); w.Write((int)o.Authority);
            w.Write(o.CoverageQuantity); w.Write(o.Filled);
            WriteNullable(w, o.Trigger); w.Write(o.Basis.HasValue);
            if (o.Basis.HasValue) w.Write((int)o.Basis.Value);
            w.Write((int)o.Guarantee); w.Write((int)o.TransactionSide);
            w.Write(o.ReduceOnly.HasValue); if (o.ReduceOnly.HasValue) w.Write(o.ReduceOnly.Value);
            w.Write(o.NativeLegManaged); w.Write(o.Removed);
        }

        /// <summary>
        /// Reads fields in WriteProtectionObservation order. An empty parent ID decodes as null.
        /// </summary>
        private static ProtectionObservation ReadProtectionObservation(BinaryReader r)
        {
            PositionKey p = ReadProtectionPosition(r);
            PositionProtectionRole role = (PositionProtectionRole)r.ReadInt32();
            TradingPositionMode mode = (TradingPositionMode)r.ReadInt32();
            PositionProtectionCoverage coverage = (PositionProtectionCoverage)r.ReadInt32();
            string binding = r.ReadString(), nativeId = r.ReadString(), token = r.ReadString();
            bool unique = r.ReadBoolean();
            NativeProtectionIdentity identity = new NativeProtectionIdentity(p, role, mode,
                coverage, binding, nativeId, token, unique);
            ProtectionNativeKind kind = (ProtectionNativeKind)r.ReadInt32();
            ProtectionObservationOrigin origin = (ProtectionObservationOrigin)r.ReadInt32();
            string parent = r.ReadString();
            long generation = r.ReadInt64(), revision = r.ReadInt64(),
                positionRevision = r.ReadInt64(), deadline = r.ReadInt64();
            string source = r.ReadString();
            DateTimeOffset? sourceTime = r.ReadBoolean() ? (DateTimeOffset?)ReadExactTime(r) : null;
            DateTimeOffset observedAt = ReadExactTime(r);
            OrderEvidenceAuthority authority = (OrderEvidenceAuthority)r.ReadInt32();
            decimal cumulativeCoverage = r.ReadDecimal(), filled = r.ReadDecimal();
            decimal? trigger = ReadNullable(r);
            ProtectionTriggerBasis? basis = r.ReadBoolean() ? (ProtectionTriggerBasis?)r.ReadInt32() : null;
            ReductionGuarantee guarantee = (ReductionGuarantee)r.ReadInt32();
            PositionSide transaction = (PositionSide)r.ReadInt32();
            bool? reduceOnly = r.ReadBoolean() ? (bool?)r.ReadBoolean() : null;
            bool legManaged = r.ReadBoolean(), removed = r.ReadBoolean();
            return new ProtectionObservation(identity, kind, origin, generation,
                revision, positionRevision, deadline, source, sourceTime, observedAt,
                authority, cumulativeCoverage, filled, trigger, basis, guarantee,
                transaction, reduceOnly, legManaged, removed, string.IsNullOrEmpty(parent) ? null : parent);
        }

        /// <summary>
        /// A null request symbol is stored as an empty string. Every other field is written as it
        /// stands.
        /// </summary>
        private static void WriteZeroProtectionProof(BinaryWriter w,
            AuthoritativeZeroPositionEvidence z)
        {
            WriteProtectionPosition(w, z.Target); w.Write((int)z.PositionMode);
            w.Write(z.Generation); w.Write(z.PositionRevision);
            w.Write(z.DeadlineMilliseconds); w.Write(z.NativePositionBinding);
            w.Write(z.Source); w.Write((int)z.Authority); WriteExactTime(w, z.ObservedAt);
            w.Write((int)z.ProofKind);
            w.Write(z.RequestSymbol ?? "");
        }
        private static AuthoritativeZeroPositionEvidence ReadZeroProtectionProof(BinaryReader r)
        {
            PositionKey key = ReadProtectionPosition(r);
            TradingPositionMode mode = (TradingPositionMode)r.ReadInt32();
            long generation = r.ReadInt64(), revision = r.ReadInt64(), deadline = r.ReadInt64();
            string binding = r.ReadString(), source = r.ReadString();
            OrderEvidenceAuthority authority = (OrderEvidenceAuthority)r.ReadInt32();
            DateTimeOffset observedAt = ReadExactTime(r);
            ZeroPositionProofKind kind = (ZeroPositionProofKind)r.ReadInt32();
            string symbol = r.ReadString();
            // Rejects an undefined proof kind, and the EmptyRetCode0 kind without Native
            // authority.
            if (!Enum.IsDefined(typeof(ZeroPositionProofKind), kind)
                || (kind == ZeroPositionProofKind.CompleteScopedOpenPositionSnapshot
                    && authority != OrderEvidenceAuthority.AuthoritativeQuery))
                throw new InvalidDataException("Invalid zero proof kind.");
            // Kinds other than LegacyPostfill are rebuilt through the complete-snapshot factory.
            // LegacyPostfill uses the direct constructor with the stored authority.
            return kind != ZeroPositionProofKind.ExplicitZeroNativeRow
                ? AuthoritativeZeroPositionEvidence.FromCompleteScopedOpenPositionSnapshot(
                    key, mode, generation, revision, deadline, binding, source,
                    observedAt, symbol, true, true, true, 0)
                : new AuthoritativeZeroPositionEvidence(key, mode, generation,
                    revision, deadline, binding, source, authority, observedAt, 0m, true);
        }

        /// <summary>
        /// Returns false for a different tag. Only version 1.0.0 is accepted.
        /// </summary>
        private static bool TryDecodeObservedProtection(byte[] payload,
            out ProtectionObservation observation)
        {
            observation = null;
            try
            {
                using (MemoryStream buffer = new MemoryStream(payload))
                using (BinaryReader r = new BinaryReader(buffer, Encoding.UTF8, true))
                {
                    if (r.ReadString() != "LYNX-PROTECTION-OBSERVATION") return false;
                    if (r.ReadString() != "1.0.0") throw new InvalidDataException(
                        "Unsupported passive protection schema.");
                    observation = ReadProtectionObservation(r);
                    if (buffer.Position != buffer.Length)
                        throw new InvalidDataException("Trailing passive protection payload.");
                    return true;
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex)
            { throw new InvalidDataException("Corrupt passive protection.", ex); }
        }

        // Strategy state is scoped, append-only and checksummed. Every frame
        // must pass the same validation again on replay.
        public IReadOnlyList<StrategyRecord> LoadStrategies(TradingContext context)
        {
            // Returns a copy of the latest record for each strategy ID.
            lock (gate) return new List<StrategyRecord>(Require(context).Strategies.Values).AsReadOnly();
        }

        /// <summary>
        /// Returns false when the strategy ID already exists. Otherwise the first record must be
        /// revision 1 and must not be a preset selection.
        /// </summary>
        public bool TryRegisterStrategy(StrategyRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            lock (gate)
            {
                Store store = Require(record.Registration.Target.Context);
                // The existence check comes first, so a retried registration returns false before
                // validation.
                if (store.Strategies.ContainsKey(record.Registration.StrategyId)) return false;
                ValidateStrategyRecord(store, record);
                AppendStrategy(store, record);
                return true;
            }
        }

        /// <summary>
        /// Updates only a registered strategy. Each update must pass the same validation that
        /// replay applies.
        /// </summary>
        public void CommitStrategy(StrategyRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            lock (gate)
            {
                Store store = Require(record.Registration.Target.Context);
                if (!store.Strategies.ContainsKey(record.Registration.StrategyId))
                    throw new InvalidDataException("Unregistered strategy.");
                ValidateStrategyRecord(store, record);
                AppendStrategy(store, record);
            }
        }

        /// <summary>
        /// For an existing strategy, the revision must rise, elapsed time must not fall, and
        /// LockedForProtection is permanent. The registration must be byte-identical unless the
        /// action is a preset selection, which ValidSelectedPresetTransition checks instead.
        /// </summary>
        private static void ValidateStrategyRecord(Store s, StrategyRecord r)
        {
            StrategyRecord old;
            if (s.Strategies.TryGetValue(r.Registration.StrategyId, out old))
            {
                // Ordinary updates may skip revisions, because only a higher revision is required.
                // Preset selections must be exactly one higher.
                bool selectedOnly = r.Action == StrategyAction.EnableDecayPreset
                    || r.Action == StrategyAction.EnableTrailingPreset;
                if (r.Revision <= old.Revision || (selectedOnly
                        ? !ValidSelectedPresetTransition(old, r)
                        : !SameStrategyRegistration(old.Registration, r.Registration))
                    || r.ElapsedMilliseconds < old.ElapsedMilliseconds
                    || old.Phase == StrategyPhase.Completed && r.Phase != StrategyPhase.Completed)
                    throw new InvalidDataException("Changed/regressed durable strategy.");
            }
            else if (r.Revision != 1 || r.Action == StrategyAction.EnableDecayPreset
                || r.Action == StrategyAction.EnableTrailingPreset)
                throw new InvalidDataException("Missing initial strategy revision.");
        }

        /// <summary>
        /// Compares by encoding both through WriteStrategyPosition. Two nulls compare equal, and a
        /// null never equals a value.
        /// </summary>
        private static bool SameStrategyPosition(StrategyPositionEvidence a,
            StrategyPositionEvidence b)
        {
            using (MemoryStream left = new MemoryStream())
            using (MemoryStream right = new MemoryStream())
            {
                using (BinaryWriter w = new BinaryWriter(left, Encoding.UTF8, true))
                    WriteStrategyPosition(w, a);
                using (BinaryWriter w = new BinaryWriter(right, Encoding.UTF8, true))
                    WriteStrategyPosition(w, b);
                return Convert.ToBase64String(left.ToArray())
                    == Convert.ToBase64String(right.ToArray());
            }
        }

        // A preset selection requires no command in flight and preserves the
        // current position evidence and elapsed timing.
        private static bool ValidSelectedPresetTransition(StrategyRecord old,
            StrategyRecord next)
        {
            // Preconditions: exactly one revision later, Protecting before and after, and no
            // pending command on either side. There must also be an active position, the old
            // action must be Adopt or a preset selection, and position, entry target, best price
            // and chase bound must be unchanged.
            bool auto = next.Action == StrategyAction.EnableTrailingPreset;
            StrategyRegistration oldRegistration = old.Registration;
            StrategyRegistration nextRegistration = next.Registration;
            StrategySettings oldSettings = oldRegistration.Settings;
            StrategySettings nextSettings = nextRegistration.Settings;
            if (next.Revision != old.Revision + 1 || old.Phase != StrategyPhase.Active
                || next.Phase != StrategyPhase.Active
                || old.PendingCommandId.HasValue || next.PendingCommandId.HasValue
                || old.ActivePosition == null
                || (old.Action != StrategyAction.None && old.Action != StrategyAction.EnableDecayPreset && old.Action != StrategyAction.EnableTrailingPreset)
                || !SameStrategyPosition(old.ActivePosition, next.ActivePosition)
                || !Nullable.Equals(old.CurrentEntryTarget, next.CurrentEntryTarget)
                || next.BestPrice != old.BestPrice
                || next.ChaseBound != old.ChaseBound
                || next.ElapsedMilliseconds < old.ElapsedMilliseconds) return false;
            // Builds the registration the selection may produce. For the automatic preset the
            // trailing fields come from the old settings, so they may change, while decay and
            // take-profit fields must match old. The other preset reverses this. Everything else
            // must equal old.
            StrategySettings expectedSettings = new StrategySettings(
                nextSettings.Kind,
                auto ? oldSettings.Trailing : nextSettings.Trailing,
                auto ? oldSettings.ActivationPercent : nextSettings.ActivationPercent,
                auto ? oldSettings.DistancePercent : nextSettings.DistancePercent,
                auto ? nextSettings.Decay : oldSettings.Decay,
                auto ? nextSettings.DecayDelayMilliseconds : oldSettings.DecayDelayMilliseconds,
                auto ? nextSettings.DecayTargetPercent : oldSettings.DecayTargetPercent,
                auto ? nextSettings.DecayDurationMilliseconds : oldSettings.DecayDurationMilliseconds,
                auto ? nextSettings.ManualTakeProfit : oldSettings.ManualTakeProfit,
                nextSettings.ChasePolicy, nextSettings.ChaseOffsetPercent,
                nextSettings.ChaseMaximumRisePercent, nextSettings.ChaseTimeoutMilliseconds,
                nextSettings.CadenceMilliseconds, nextSettings.CommandLifetimeMilliseconds);
            // The expected registration keeps the new registration's own identities and position.
            // SameStrategyRegistration below therefore also requires those to be unchanged.
            StrategyRegistration expectedRegistration = new StrategyRegistration(
                nextRegistration.StrategyId, nextRegistration.Target,
                nextRegistration.Generation, nextRegistration.PositionMode,
                expectedSettings, nextRegistration.CreatedAt, nextRegistration.EntryCommandId,
                nextRegistration.StopIdentity, nextRegistration.TakeIdentity,
                nextRegistration.InitialPosition);
            if (!SameStrategyRegistration(oldRegistration, expectedRegistration)) return false;
            // The selection installs one native protection: stop-loss for the automatic preset,
            // take-profit otherwise. It must exist, match the strategy's target, mode and active
            // position binding, and equal any identity already held for that role.
            NativeProtectionIdentity replacedIdentity = auto ? next.StopIdentity : next.TakeIdentity;
            NativeProtectionIdentity previousIdentity = auto ? old.StopIdentity : old.TakeIdentity;
            if (replacedIdentity == null
                || !replacedIdentity.Target.Equals(oldRegistration.Target)
                || replacedIdentity.PositionMode != oldRegistration.PositionMode
                || replacedIdentity.NativePositionBinding != old.ActivePosition.NativePositionBinding
                || replacedIdentity.Role != (auto
                    ? PositionProtectionRole.StopLoss : PositionProtectionRole.TakeProfit)
                || previousIdentity != null && !previousIdentity.Equals(replacedIdentity)) return false;
            if (auto)
            {
                // Automatic preset: trailing must be on with a positive expected stop. The stop
                // may change only if trailing was off or the old stop was zero. The take-profit
                // identity, initial and expected values and activation time must all stay the
                // same.
                if (nextSettings.Trailing && next.ExpectedStopLoss > 0
                    && (!oldSettings.Trailing || old.ExpectedStopLoss == 0
                        || next.ExpectedStopLoss == old.ExpectedStopLoss)
                    && object.Equals(next.TakeIdentity, old.TakeIdentity)
                    && next.InitialTakeProfit == old.InitialTakeProfit
                    && next.ExpectedTakeProfit == old.ExpectedTakeProfit
                    && next.ActivationElapsedMilliseconds == old.ActivationElapsedMilliseconds)
                    return true;
                return false;
            }
            // autoTakeBefore is true when the old settings had decay off or a manual take-profit.
            bool autoTakeBefore = !oldSettings.Decay || oldSettings.ManualTakeProfit;
            // Other preset: decay must be on without a manual take-profit, and the stop side must
            // be untouched. If autoTakeBefore holds, the take-profit starts now: initial equals
            // expected and is positive, and activation elapsed equals current elapsed. Otherwise
            // the take-profit values carry over.
            if (nextSettings.Decay && !nextSettings.ManualTakeProfit
                && object.Equals(next.StopIdentity, old.StopIdentity)
                && next.ExpectedStopLoss == old.ExpectedStopLoss
                && (autoTakeBefore
                    ? next.InitialTakeProfit > 0 && next.InitialTakeProfit == next.ExpectedTakeProfit
                        && next.ActivationElapsedMilliseconds == next.ElapsedMilliseconds
                    : next.InitialTakeProfit == old.InitialTakeProfit
                        && next.ExpectedTakeProfit == old.ExpectedTakeProfit
                        && next.ActivationElapsedMilliseconds == old.ActivationElapsedMilliseconds))
                return true;
            return false;
        }

        /// <summary>
        /// Byte equality through WriteStrategyRegistration, covering settings, entry command,
        /// identities and initial position.
        /// </summary>
        private static bool SameStrategyRegistration(StrategyRegistration a,
            StrategyRegistration b)
        {
            using (MemoryStream left = new MemoryStream())
            using (MemoryStream right = new MemoryStream())
            {
                using (BinaryWriter w = new BinaryWriter(left, Encoding.UTF8, true))
                    WriteStrategyRegistration(w, a);
                using (BinaryWriter w = new BinaryWriter(right, Encoding.UTF8, true))
                    WriteStrategyRegistration(w, b);
                return Convert.ToBase64String(left.ToArray())
                    == Convert.ToBase64String(right.ToArray());
            }
        }

        /// <summary>
        /// Strategy frames have their own tag. Field order must match the constructor argument
        /// order in TryDecodeStrategy, which reads positionally.
        /// </summary>
        private static void AppendStrategy(Store s, StrategyRecord r)
        {
            byte[] payload;
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                w.Write("LYNX-EXECUTION-STRATEGY"); w.Write("1.0.0");
                WriteStrategyRegistration(w, r.Registration);
                w.Write(r.Revision); w.Write((int)r.Phase); w.Write((int)r.Action);
                WriteStrategyOrder(w, r.PendingCommandId); WriteStrategyOrder(w, r.CurrentEntryTarget);
                w.Write(r.ElapsedMilliseconds); w.Write(r.BestPrice); w.Write(r.InitialTakeProfit);
                w.Write(r.ExpectedStopLoss); w.Write(r.ExpectedTakeProfit);
                w.Write(r.ChaseBound);
                w.Write(r.Reason);
                WriteStrategyPosition(w, r.ActivePosition);
                WriteStrategyIdentity(w, r.StopIdentity);
                WriteStrategyIdentity(w, r.TakeIdentity);
                w.Write(r.ActivationElapsedMilliseconds);
                payload = buffer.ToArray();
            }
            // Oversize state throws before any file access and leaves the Store usable.
            if (payload.Length > MaximumFrame) throw new InvalidOperationException("Oversize strategy state.");
            try
            {
                s.Stream.Position = s.Stream.Length; // rule-exempt: file position
                using (BinaryWriter w = new BinaryWriter(s.Stream, Encoding.UTF8, true))
                { w.Write(payload.Length); w.Write(payload); w.Write(Hash(payload)); w.Flush(); }
                s.Stream.Flush(true);
                // The newest frame for a strategy ID replaces its in-memory state.
                s.Strategies[r.Registration.StrategyId] = r;
            }
            catch { s.Poisoned = true; throw; }
        }

        /// <summary>
        /// An optional key written as a presence flag plus the key.
        /// </summary>
        private static void WriteStrategyOrder(BinaryWriter w, OrderKey? key)
        { w.Write(key.HasValue); if (key.HasValue) WriteKey(w, key.Value); }
        private static OrderKey? ReadStrategyOrder(BinaryReader r)
        { return r.ReadBoolean() ? (OrderKey?)ReadKey(r) : null; }

        /// <summary>
        /// A presence flag, then the identity fields. ReadStrategyIdentity reads them in the same
        /// order.
        /// </summary>
        private static void WriteStrategyIdentity(BinaryWriter w, NativeProtectionIdentity n)
        {
            w.Write(n != null); if (n == null) return;
            WriteProtectionPosition(w, n.Target); w.Write((int)n.Role);
            w.Write((int)n.PositionMode); w.Write((int)n.Coverage);
            w.Write(n.NativePositionBinding);
            // Durable provenance wire remains protection/v1.0.0. These are
            // acquisition tokens, not separate strategy native capabilities.
            w.Write(n.NativeOrderId ?? ""); w.Write(n.NativeCreationToken ?? "");
            w.Write(n.NativeIdIsLifetimeUnique);
        }
        private static NativeProtectionIdentity ReadStrategyIdentity(BinaryReader r)
        {
            if (!r.ReadBoolean()) return null;
            return new NativeProtectionIdentity(ReadProtectionPosition(r),
                (PositionProtectionRole)r.ReadInt32(), (TradingPositionMode)r.ReadInt32(),
                (PositionProtectionCoverage)r.ReadInt32(), r.ReadString(),
                r.ReadString(), r.ReadString(), r.ReadBoolean());
        }

        /// <summary>
        /// Also the equality key in SameStrategyPosition, so every field written here takes part in
        /// that comparison.
        /// </summary>
        private static void WriteStrategyPosition(BinaryWriter w, StrategyPositionEvidence p)
        {
            w.Write(p != null); if (p == null) return;
            WriteProtectionPosition(w, p.Target); w.Write((int)p.PositionMode);
            w.Write(p.Generation); w.Write(p.PositionRevision); w.Write(p.DeadlineMilliseconds);
            w.Write(p.NativePositionBinding); w.Write(p.Quantity);
            WriteNullable(w, p.ActualEntryPrice); w.Write(p.Source);
            WriteExactTime(w, p.ObservedAt);
            w.Write(p.ZeroProof != null);
            if (p.ZeroProof != null) WriteZeroProtectionProof(w, p.ZeroProof);
            w.Write((int)p.Authority);
            w.Write(p.SourceTime.HasValue);
            if (p.SourceTime.HasValue) WriteExactTime(w, p.SourceTime.Value);
        }
        private static StrategyPositionEvidence ReadStrategyPosition(BinaryReader r)
        {
            if (!r.ReadBoolean()) return null;
            PositionKey p = ReadProtectionPosition(r);
            TradingPositionMode mode = (TradingPositionMode)r.ReadInt32();
            long generation = r.ReadInt64(), recovery = r.ReadInt64(), deadline = r.ReadInt64();
            string binding = r.ReadString(); decimal quantity = r.ReadDecimal();
            decimal? entry = ReadNullable(r); string source = r.ReadString();
            DateTimeOffset observedAt = ReadExactTime(r);
            // The zero proof sits between the observation time and the authority, matching the
            // write order.
            AuthoritativeZeroPositionEvidence zero = r.ReadBoolean() ? ReadZeroProtectionProof(r) : null;
            OrderEvidenceAuthority authority = (OrderEvidenceAuthority)r.ReadInt32();
            DateTimeOffset? sourceTime = r.ReadBoolean() ? (DateTimeOffset?)ReadExactTime(r) : null;
            return new StrategyPositionEvidence(p, mode, generation, recovery, deadline,
                binding, quantity, entry, source, observedAt, zero, authority, sourceTime);
        }
        private static void WriteStrategyRegistration(BinaryWriter w, StrategyRegistration r)
        {
            w.Write(r.StrategyId); WriteProtectionPosition(w, r.Target);
            w.Write(r.Generation); w.Write((int)r.PositionMode); WriteExactTime(w, r.CreatedAt);
            StrategySettings s = r.Settings;
            w.Write((int)s.Kind); w.Write(s.Trailing); w.Write(s.ActivationPercent);
            w.Write(s.DistancePercent); w.Write(s.Decay); w.Write(s.DecayDelayMilliseconds);
            w.Write(s.DecayTargetPercent); w.Write(s.DecayDurationMilliseconds);
            w.Write(s.ManualTakeProfit);
            w.Write((int)s.ChasePolicy); w.Write(s.ChaseOffsetPercent);
            w.Write(s.ChaseMaximumRisePercent); w.Write(s.ChaseTimeoutMilliseconds);
            w.Write(s.CadenceMilliseconds); w.Write(s.CommandLifetimeMilliseconds);
            WriteStrategyOrder(w, r.EntryCommandId); WriteStrategyIdentity(w, r.StopIdentity);
            WriteStrategyIdentity(w, r.TakeIdentity); WriteStrategyPosition(w, r.InitialPosition);
        }
        private static StrategyRegistration ReadStrategyRegistration(BinaryReader r)
        {
            string id = r.ReadString(); PositionKey target = ReadProtectionPosition(r);
            long generation = r.ReadInt64(); TradingPositionMode mode = (TradingPositionMode)r.ReadInt32();
            DateTimeOffset created = ReadExactTime(r);
            // Settings arguments are read in constructor parameter order. This must match
            // WriteStrategyRegistration field for field, because evaluation is left to right.
            StrategySettings settings = new StrategySettings((StrategyKind)r.ReadInt32(), r.ReadBoolean(), r.ReadDecimal(),
                r.ReadDecimal(), r.ReadBoolean(), r.ReadInt64(), r.ReadDecimal(), r.ReadInt64(), r.ReadBoolean(),
                (StrategyChaseExecutionPolicy)r.ReadInt32(), r.ReadDecimal(), r.ReadDecimal(), r.ReadInt64(),
                r.ReadInt64(), r.ReadInt64());
            return new StrategyRegistration(id, target, generation, mode, settings, created,
                ReadStrategyOrder(r), ReadStrategyIdentity(r), ReadStrategyIdentity(r), ReadStrategyPosition(r));
        }
        /// <summary>
        /// Returns false for a different tag. Only version 1.0.0 is accepted.
        /// </summary>
        private static bool TryDecodeStrategy(byte[] payload, out StrategyRecord record)
        {
            record = null;
            try
            {
                using (MemoryStream buffer = new MemoryStream(payload))
                using (BinaryReader r = new BinaryReader(buffer, Encoding.UTF8, true))
                {
                    if (r.ReadString() != "LYNX-EXECUTION-STRATEGY") return false;
                    string version = r.ReadString();
                    if (version != "1.0.0") throw new InvalidDataException("Unsupported strategy version.");
                    StrategyRegistration registration = ReadStrategyRegistration(r);
                    // Every argument is read positionally in AppendStrategy's write order.
                    record = new StrategyRecord(registration, r.ReadInt64(), (StrategyPhase)r.ReadInt32(),
                        (StrategyAction)r.ReadInt32(), ReadStrategyOrder(r), ReadStrategyOrder(r),
                        r.ReadInt64(), r.ReadDecimal(), r.ReadDecimal(), r.ReadDecimal(), r.ReadDecimal(),
                        r.ReadDecimal(), r.ReadString(), ReadStrategyPosition(r),
                        ReadStrategyIdentity(r), ReadStrategyIdentity(r), r.ReadInt64());
                    if (buffer.Position != buffer.Length) throw new InvalidDataException("Trailing strategy payload.");
                    return true;
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException("Corrupt strategy state.", ex); }
        }

        /// <summary>
        /// A single lock guards all contexts and the stores map. Every public member and
        /// Lease.Dispose take it, so file writes for different contexts are serialized as well.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// One Store for each context currently held by a lease. An absent entry makes Require
        /// throw.
        /// </summary>
        private readonly Dictionary<TradingContext, Store> stores = new Dictionary<TradingContext, Store>();

        /// <summary>
        /// Only resolves the path. No directory or file is created until AcquireWriter.
        /// </summary>
        public FileExecutionJournal(string directory)
        {
            if (string.IsNullOrWhiteSpace(directory))
                throw new ArgumentException("Journal directory required.");
            this.directory = Path.GetFullPath(directory);
        }

        /// <summary>
        /// The file name is the lowercase hex SHA-256 of the encoded context, 64 characters long,
        /// so names have a fixed length and contain no caller text. A given context always maps to
        /// the same file.
        /// </summary>
        public string DataPath(TradingContext context)
        {
            if (!context.IsValid) throw new ArgumentException("Invalid journal context.");
            byte[] identity;
            using (MemoryStream buffer = new MemoryStream())
            {
                using (BinaryWriter w = new BinaryWriter(buffer, Encoding.UTF8, true))
                    WriteContext(w, context);
                identity = buffer.ToArray();
            }
            // SHA-256 gives 32 bytes, which Hex turns into 64 characters, followed by the fixed
            // suffix.
            return Path.Combine(directory, Hex(Hash(identity)) + ".execution-v1.journal");
        }

        /// <summary>
        /// Opens or creates the journal and a sibling lock file, replays the journal, and registers
        /// the Store. The lock file is opened without sharing, so a second writer in any process
        /// fails while this lease lives, while the journal itself allows readers.
        /// </summary>
        public IDisposable AcquireWriter(TradingContext context)
        {
            lock (gate)
            {
                // Only one lease per context is allowed in this instance, and a second call throws
                // until the first lease is disposed.
                if (stores.ContainsKey(context))
                    throw new InvalidOperationException("Context writer already acquired.");
                Directory.CreateDirectory(directory);
                string path = DataPath(context);
                Store store = new Store();
                try
                {
                    store.Lock = new FileStream(path + ".writer-lock", FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None);
                    // WriteThrough together with Flush(true) on each append keeps each completed
                    // append on disk before the call returns.
                    store.Stream = new FileStream(path, FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.WriteThrough);
                    // Replay happens before registration. A corrupt journal therefore throws and
                    // leaves no Store behind.
                    Read(store, context);
                    stores.Add(context, store);
                    return new Lease(this, context, store);
                }
                catch
                {
                    // Closing both handles on failure releases the lock file, so a later attempt
                    // can try again.
                    store.Stream?.Dispose();
                    store.Lock?.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns a copy of the latest record for each command ID.
        /// </summary>
        public IReadOnlyList<JournalRecord> Load(TradingContext context)
        {
            lock (gate)
                return new List<JournalRecord>(Require(context).Latest.Values).AsReadOnly();
        }

        /// <summary>
        /// Returns false if the ID is taken by any record kind, so a duplicate reservation is a
        /// no-op. Otherwise the Reserved record is checked against pairs and adoptions and then
        /// written.
        /// </summary>
        public bool TryReserve(ExecutionCommand command)
        {
            if (command == null) throw new ArgumentNullException("command");
            lock (gate)
            {
                Store s = Require(command.Id.Context);
                if (s.Latest.ContainsKey(command.Id) || s.Adoptions.ContainsKey(command.Id)
                    || s.Protections.ContainsKey(command.Id) || s.Configurations.ContainsKey(command.Id)) return false;
                ValidateCommandMapping(s, new JournalRecord(command, JournalCheckpoint.Reserved, null));
                Append(s, new JournalRecord(command, JournalCheckpoint.Reserved, null));
                return true;
            }
        }

        /// <summary>
        /// Requires an earlier reservation. The transition check keeps the command bytes and moves
        /// the checkpoint forward, and the mapping rules run again because a receipt may now bring
        /// a native ID.
        /// </summary>
        public void Commit(JournalRecord record)
        {
            if (record == null) throw new ArgumentNullException("record");
            lock (gate)
            {
                Store s = Require(record.Command.Id.Context);
                JournalRecord previous;
                if (!s.Latest.TryGetValue(record.Command.Id, out previous))
                    throw new InvalidOperationException("Unreserved command cannot commit.");
                ValidateTransition(previous, record);
                ValidateCommandMapping(s, record);
                Append(s, record);
            }
        }

        /// <summary>
        /// Central gate for every operation. It throws when no lease is held for the context or
        /// when an earlier append failed.
        /// </summary>
        private Store Require(TradingContext context)
        {
            Store store;
            if (!stores.TryGetValue(context, out store) || store.Poisoned)
                throw new InvalidOperationException("Durable writer unavailable or poisoned.");
            return store;
        }

        /// <summary>
        /// The next checkpoint must be defined, must not be Reserved, and must not be lower.
        /// Completed needs a receipt for this command ID. Equal checkpoints pass, but a Completed
        /// record is final unless its receipt is CompletedRepairable.
        /// </summary>
        private static void ValidateTransition(JournalRecord previous, JournalRecord next)
        {
            if (!EqualCommand(previous.Command, next.Command)
                || next.Checkpoint < previous.Checkpoint
                || next.Checkpoint == JournalCheckpoint.Reserved
                || !Enum.IsDefined(typeof(JournalCheckpoint), next.Checkpoint)
                || next.Checkpoint == JournalCheckpoint.Completed
                    && (next.Receipt == null || !next.Receipt.CommandId.Equals(next.Command.Id)))
                throw new InvalidOperationException("Invalid journal transition or changed command.");
            if (previous.Checkpoint == JournalCheckpoint.Completed
                && previous.Receipt.Status != ReceiptStatus.Unknown)
                throw new InvalidOperationException("Resolved command checkpoint cannot change.");
        }

        /// <summary>
        /// Compares command bytes with the checkpoint and receipt fixed, so only command fields
        /// count. ExpiresAt is encoded at millisecond precision, so differences below a millisecond
        /// do not show.
        /// </summary>
        private static bool EqualCommand(ExecutionCommand a, ExecutionCommand b)
        {
            return Convert.ToBase64String(Encode(new JournalRecord(a, JournalCheckpoint.Reserved, null)))
                == Convert.ToBase64String(Encode(new JournalRecord(b, JournalCheckpoint.Reserved, null)));
        }

        /// <summary>
        /// Command frames use the same layout and poisoning as the other appends. Latest keeps only
        /// the newest record for each command ID.
        /// </summary>
        private static void Append(Store store, JournalRecord record)
        {
            byte[] payload = Encode(record);
            if (payload.Length > MaximumFrame)
                throw new InvalidOperationException("Oversize journal frame.");
            try
            {
                store.Stream.Position = store.Stream.Length; // rule-exempt: file position
                using (BinaryWriter w = new BinaryWriter(store.Stream, Encoding.UTF8, true))
                { w.Write(payload.Length); w.Write(payload); w.Write(Hash(payload)); w.Flush(); }
                store.Stream.Flush(true);
                store.Latest[record.Command.Id] = record;
            }
            catch { store.Poisoned = true; throw; }
        }

        /// <summary>
        /// Replays frames in order. Each frame is length-checked and hash-checked, then offered to
        /// the decoders in a fixed order, with the command decoder last. Most decoded records must
        /// also belong to this context, and each must pass the live validator before it is stored.
        /// </summary>
        private static void Read(Store store, TradingContext context)
        {
            // A 134,217,728-byte (128 MiB) cap, checked before anything is read.
            if (store.Stream.Length > 134217728L)
                throw new InvalidDataException("Journal exceeds safe recovery size; archival with preserved tombstones required.");
            store.Stream.Position = 0;
            using (BinaryReader reader = new BinaryReader(store.Stream, Encoding.UTF8, true))
            {
                while (store.Stream.Position < store.Stream.Length)
                {
                    // Fewer than 4 remaining bytes cannot hold a length prefix. A torn final write
                    // therefore fails recovery instead of being skipped.
                    if (store.Stream.Length - store.Stream.Position < 4)
                        throw new InvalidDataException("Truncated journal frame.");
                    int length = reader.ReadInt32();
                    // The length must be between 1 and 1 MiB, and the rest of the file must hold
                    // the payload plus 32 hash bytes. Example: a length of 100 read at offset 4
                    // needs at least 132 more bytes.
                    if (length < 1 || length > MaximumFrame
                        || store.Stream.Length - store.Stream.Position < length + 32L)
                        throw new InvalidDataException("Invalid journal frame length.");
                    byte[] payload = reader.ReadBytes(length);
                    byte[] stored = reader.ReadBytes(32);
                    byte[] actual = Hash(payload);
                    // The stored and recomputed SHA-256 values are compared byte by byte, and any
                    // difference stops recovery.
                    for (int i = 0; i < actual.Length; i++)
                        if (stored[i] != actual[i])
                            throw new InvalidDataException("Journal checksum mismatch.");
                    StrategyRecord strategy;
                    AccountConfigurationRecord configuration;
                    ProtectionObservation observed;
                    PositionProtectionRecord protection;
                    AmendConfirmationRecord confirmation;
                    AdoptedOrderRecord adoption;
                    // Decoder order matters. Each TryDecode returns false only for frames it does
                    // not own, and Decode, tried last, throws on anything it does not recognise.
                    if (TryDecodeStrategy(payload, out strategy))
                    {
                        if (!strategy.Registration.Target.Context.Equals(context))
                            throw new InvalidDataException("Foreign strategy context.");
                        // Strategy frames pass through the same revision and transition rules as
                        // live commits.
                        ValidateStrategyRecord(store, strategy);
                        store.Strategies[strategy.Registration.StrategyId] = strategy;
                    }
                    else if (TryDecodeConfiguration(payload, out configuration))
                    {
                        if (!configuration.Intent.Id.Context.Equals(context))
                            throw new InvalidDataException("Foreign configuration context.");
                        ValidateConfigurationRecord(store, configuration);
                        if (!store.Configurations.ContainsKey(configuration.Intent.Id))
                            store.ConfigurationOrder.Add(configuration.Intent.Id);
                        store.Configurations[configuration.Intent.Id] = configuration;
                    }
                    else if (TryDecodeObservedProtection(payload, out observed))
                    {
                        if (!observed.Identity.Target.Context.Equals(context))
                            throw new InvalidDataException("Foreign passive protection.");
                        ValidateObservedProtection(store, observed);
                        store.ObservedProtections[observed.Identity] = observed;
                    }
                    else if (TryDecodeProtection(payload, out protection))
                    {
                        if (!protection.Intent.Id.Context.Equals(context))
                            throw new InvalidDataException("Foreign protection context.");
                        ValidateProtectionRecord(store, protection);
                        if (!store.Protections.ContainsKey(protection.Intent.Id))
                            store.ProtectionOrder.Add(protection.Intent.Id);
                        store.Protections[protection.Intent.Id] = protection;
                    }
                    else if (TryDecodeAmendConfirmation(payload, out confirmation))
                    {
                        // Confirmations depend on commands that appear earlier in the file, so
                        // their owning command must already be Completed at this point in replay.
                        ValidateAmendConfirmation(store, confirmation);
                        store.AmendConfirmations[confirmation.CommandId] = confirmation;
                    }
                    else if (TryDecodeAdoption(payload, out adoption))
                    {
                        if (!adoption.Target.Context.Equals(context))
                            throw new InvalidDataException("Foreign adoption context.");
                        ValidateAdoption(store, adoption);
                        store.Adoptions[adoption.Target] = adoption;
                    }
                    else
                    {
                        // The first command frame for an ID must be Reserved. Later frames must be
                        // valid transitions, checked after the mapping rules.
                        JournalRecord record = Decode(payload);
                        if (!record.Command.Id.Context.Equals(context))
                            throw new InvalidDataException("Foreign journal context.");
                        ValidateCommandMapping(store, record);
                        JournalRecord previous;
                        if (store.Latest.TryGetValue(record.Command.Id, out previous))
                            ValidateTransition(previous, record);
                        else if (record.Checkpoint != JournalCheckpoint.Reserved)
                            throw new InvalidDataException("Missing durable reservation.");
                        store.Latest[record.Command.Id] = record;
                    }
                }
            }
        }

        /// <summary>
        /// SHA-256 produces 32 bytes, and a new hash instance is created for each call.
        /// </summary>
        private static byte[] Hash(byte[] value)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(value);
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so 32 bytes become 64 characters.
        /// </summary>
        private static string Hex(byte[] value)
        {
            StringBuilder builder = new StringBuilder(value.Length * 2);
            foreach (byte b in value) builder.Append(b.ToString("x2"));
            return builder.ToString();
        }

        /// <summary>
        /// Writes exchange, environment, profile ID and mode. The same bytes go into keys and into
        /// DataPath, so changing this layout changes file names and breaks the reading of existing
        /// frames.
        /// </summary>
        private static void WriteContext(BinaryWriter writer, TradingContext context)
        {
            writer.Write(context.Connection.Venue.Exchange);
            writer.Write((int)context.Connection.Venue.Environment);
            writer.Write(context.Connection.ProfileId);
            writer.Write((int)context.Mode);
        }

        private static TradingContext ReadContext(BinaryReader reader)
        {
            VenueKey venue = new VenueKey(reader.ReadString(),
                (ExchangeEnvironment)reader.ReadInt32());
            return new TradingContext(new ConnectionId(venue, reader.ReadString()),
                (TradingMode)reader.ReadInt32());
        }

        private static void WriteKey(BinaryWriter writer, OrderKey key)
        {
            WriteContext(writer, key.Context);
            writer.Write(key.Instrument.MarketType); writer.Write(key.Instrument.Symbol);
            writer.Write(key.ClientOrderId);
        }

        /// <summary>
        /// The instrument's venue comes from the context's connection, not from the frame.
        /// </summary>
        private static OrderKey ReadKey(BinaryReader reader)
        {
            TradingContext context = ReadContext(reader);
            return new OrderKey(context, new InstrumentKey(context.Connection.Venue,
                reader.ReadString(), reader.ReadString()), reader.ReadString());
        }

        /// <summary>
        /// A presence flag, then the decimal only when a value is present.
        /// </summary>
        private static void WriteNullable(BinaryWriter writer, decimal? value)
        {
            writer.Write(value.HasValue);
            if (value.HasValue) writer.Write(value.Value);
        }

        private static decimal? ReadNullable(BinaryReader reader)
        {
            return reader.ReadBoolean() ? (decimal?)reader.ReadDecimal() : null;
        }
        /// <summary>
        /// Command payload, kind 0. New fields follow the fields of earlier versions, and Decode
        /// reads each later section only for versions that contain it.
        /// </summary>
        private static byte[] Encode(JournalRecord record)
        {
            using (MemoryStream buffer = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                writer.Write("LYNX-EXECUTION"); writer.Write("1.7.0"); writer.Write(0); // command kind
                ExecutionCommand command = record.Command;
                WriteKey(writer, command.Id); WriteKey(writer, command.Target);
                writer.Write(command.Generation); writer.Write((int)command.Primitive);
                writer.Write((int)command.Side); writer.Write(command.Quantity);
                writer.Write(command.Price);
                // Unix milliseconds keep neither the offset nor sub-millisecond ticks, and Decode
                // returns the instant with a zero offset.
                writer.Write(command.ExpiresAt.ToUnixTimeMilliseconds());
                writer.Write(command.EvidenceRevision);
                writer.Write(command.DeadlineMilliseconds);
                writer.Write(command.Protection != null);
                if (command.Protection != null)
                {
                    WriteNullable(writer, command.Protection.StopLoss);
                    WriteNullable(writer, command.Protection.TakeProfit);
                    writer.Write((int)command.Protection.TriggerBasis);
                }
                writer.Write(command.Basis != null);
                if (command.Basis != null)
                {
                    writer.Write(command.Basis.Leverage);
                    writer.Write((int)command.Basis.PositionMode);
                    writer.Write(command.Basis.QuantityStep); writer.Write(command.Basis.PriceTick); writer.Write(command.Basis.MarginHeadroom);
                }
                writer.Write((int)record.Checkpoint);
                writer.Write(record.Receipt != null);
                if (record.Receipt != null)
                {
                    // The receipt repeats its own command ID, and Decode requires it to equal the
                    // command ID for Completed records.
                    WriteKey(writer, record.Receipt.CommandId);
                    writer.Write((int)record.Receipt.Status); writer.Write((int)record.Receipt.Error);
                    writer.Write(record.Receipt.Reason ?? "");
                    writer.Write(record.Receipt.NativeOrderId ?? "");
                }
                writer.Write(command.Reduction != null);
                if (command.Reduction != null)
                {
                    PositionReduction r = command.Reduction;
                    WriteContext(writer, r.Target.Context); writer.Write(r.Target.Instrument.MarketType);
                    writer.Write(r.Target.Instrument.Symbol); writer.Write((int)r.Target.Side);
                    writer.Write(r.Generation); writer.Write(r.ObservedQuantity);
                    writer.Write(r.ObservationRevision); writer.Write(r.ObservationDeadlineMilliseconds);
                    writer.Write((int)r.PositionMode); writer.Write(r.RequestedFraction);
                    writer.Write(r.QuantityStep); writer.Write(r.PriceTick);
                }
                writer.Write(command.ExpectedObservedRole.HasValue);
                if (command.ExpectedObservedRole.HasValue)
                    writer.Write((int)command.ExpectedObservedRole.Value);
                writer.Write(command.Amend != null);
                if (command.Amend != null) WriteAmend(writer, command.Amend);
                writer.Write((int)command.LimitExecutionPolicy);
                // The pair result belongs to the receipt but is written last, after every command
                // field.
                WriteEntryReplaceResult(writer, record.Receipt?.EntryReplace);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Accepts every listed version. From 1.3.0 on, a record kind follows and must be 0.
        /// Missing fields get defaults: no reduction in 1.0.0 or 1.1.0, no expected role before
        /// 1.3.0, no amendment before 1.4.0, GoodTillCancel before 1.5.0 and no pair result before
        /// 1.7.0.
        /// </summary>
        private static JournalRecord Decode(byte[] payload)
        {
            try
            {
                using (MemoryStream buffer = new MemoryStream(payload))
                using (BinaryReader reader = new BinaryReader(buffer, Encoding.UTF8, true))
                {
                    if (reader.ReadString() != "LYNX-EXECUTION")
                        throw new InvalidDataException("Unsupported journal schema.");
                    string version = reader.ReadString();
                    if (version != "1.0.0" && version != "1.1.0" && version != ProtectionVersion
                        && version != "1.3.0" && version != "1.4.0" && version != "1.5.0" && version != "1.6.0" && version != "1.7.0")
                        throw new InvalidDataException("Unsupported journal version.");
                    if (version == "1.3.0" || version == "1.4.0" || version == "1.5.0" || version == "1.6.0" || version == "1.7.0")
                    {
                        if (reader.ReadInt32() != 0)
                            throw new InvalidDataException("Unsupported command record kind.");
                    }
                    OrderKey id = ReadKey(reader), target = ReadKey(reader);
                    long generation = reader.ReadInt64();
                    ExecutionPrimitive primitive = (ExecutionPrimitive)reader.ReadInt32();
                    PositionSide side = (PositionSide)reader.ReadInt32();
                    // Version bans keep primitives that a version could not have written out of
                    // older frames.
                    if (version == "1.0.0" && primitive == ExecutionPrimitive.Market)
                        throw new InvalidDataException("MARKET does not belong to legacy v1.0 journal schema.");
                    if ((version == "1.0.0" || version == "1.1.0") && (primitive == ExecutionPrimitive.CloseMarket || primitive == ExecutionPrimitive.CloseLimit))
                        throw new InvalidDataException("Close does not belong to legacy journal schema.");
                    decimal quantity = reader.ReadDecimal(), price = reader.ReadDecimal();
                    DateTimeOffset expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(reader.ReadInt64());
                    long revision = reader.ReadInt64();
                    long deadline = reader.ReadInt64();
                    ProtectionAttachment protection = null;
                    if (reader.ReadBoolean())
                        protection = new ProtectionAttachment(ReadNullable(reader),
                            ReadNullable(reader), (ProtectionTriggerBasis)reader.ReadInt32());
                    PreparationBasis basis = null;
                    if (reader.ReadBoolean())
                        basis = new PreparationBasis(reader.ReadDecimal(),
                            (TradingPositionMode)reader.ReadInt32(), reader.ReadDecimal(), reader.ReadDecimal(), reader.ReadDecimal());
                    JournalCheckpoint checkpoint = (JournalCheckpoint)reader.ReadInt32();
                    DispatchReceipt receipt = null;
                    if (reader.ReadBoolean())
                    {
                        OrderKey commandId = ReadKey(reader);
                        ReceiptStatus status = (ReceiptStatus)reader.ReadInt32();
                        ExecutionError error = (ExecutionError)reader.ReadInt32();
                        string reason = reader.ReadString(), native = reader.ReadString();
                        receipt = new DispatchReceipt(commandId, status, error,
                            reason.Length == 0 ? null : reason, native.Length == 0 ? null : native);
                    }
                    PositionReduction reduction = null;
                    // The reduction block starts at the version equal to ProtectionVersion.
                    if (version == ProtectionVersion || version == "1.3.0" || version == "1.4.0" || version == "1.5.0" || version == "1.6.0" || version == "1.7.0")
                    {
                        if (reader.ReadBoolean())
                        {
                            TradingContext reductionContext = ReadContext(reader);
                            InstrumentKey reductionInstrument = new InstrumentKey(
                                reductionContext.Connection.Venue,
                                reader.ReadString(), reader.ReadString());
                            reduction = new PositionReduction(new PositionKey(
                                reductionContext, reductionInstrument, (PositionSide)reader.ReadInt32()),
                                reader.ReadInt64(), reader.ReadDecimal(), reader.ReadInt64(),
                                reader.ReadInt64(), (TradingPositionMode)reader.ReadInt32(),
                                reader.ReadDecimal(), reader.ReadDecimal(), reader.ReadDecimal());
                        }
                    }
                    ObservedOrderRole? expectedRole = (version == "1.3.0" || version == "1.4.0" || version == "1.5.0" || version == "1.6.0" || version == "1.7.0")
                        && reader.ReadBoolean()
                            ? (ObservedOrderRole?)reader.ReadInt32() : null;
                    LimitAmendment amend = (version == "1.4.0" || version == "1.5.0" || version == "1.6.0" || version == "1.7.0")
                        && reader.ReadBoolean() ? ReadAmend(reader,
                            version == "1.6.0" || version == "1.7.0") : null;
                    LimitExecutionPolicy executionPolicy = version == "1.5.0"
                        || version == "1.6.0" || version == "1.7.0"
                        ? (LimitExecutionPolicy)reader.ReadInt32()
                        : LimitExecutionPolicy.Gtc;
                    ExecutionCommand command = new ExecutionCommand(id, target, generation,
                        primitive, side, quantity, price, expiresAt,
                        revision, deadline, protection, basis, reduction, expectedRole,
                        amend, executionPolicy);
                    // A cancel-replace route is accepted only in 1.7.0 frames.
                    if (version != "1.7.0" && amend?.Route == AmendRoute.NativeEntryReplace)
                        throw new InvalidDataException("Paired route does not belong to legacy schema.");
                    if (version == "1.7.0")
                    {
                        EntryReplaceResult pairResult = ReadEntryReplaceResult(reader);
                        if (pairResult != null)
                        {
                            // A pair result needs a receipt and a cancel-replace AmendLimit
                            // command. The receipt is then rebuilt with the result attached.
                            if (receipt == null || amend?.Route != AmendRoute.NativeEntryReplace
                                || primitive != ExecutionPrimitive.AmendLimit)
                                throw new InvalidDataException("Orphan paired outcome.");
                            receipt = new DispatchReceipt(receipt.CommandId, receipt.Status,
                                receipt.Error, receipt.Reason, receipt.NativeOrderId, pairResult);
                        }
                    }
                    // Final consistency: exact consumption, a defined checkpoint, and a receipt
                    // for this ID exactly when the checkpoint is Completed.
                    if (buffer.Position != buffer.Length ||
                        !Enum.IsDefined(typeof(JournalCheckpoint), checkpoint)
                        || (checkpoint == JournalCheckpoint.Completed
                            && (receipt == null || !receipt.CommandId.Equals(id)))
                        || (checkpoint != JournalCheckpoint.Completed && receipt != null))
                        throw new InvalidDataException("Invalid journal payload.");
                    return new JournalRecord(command, checkpoint, receipt);
                }
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException("Corrupt journal payload.", ex); }
        }

        /// <summary>
        /// State for one context: the file handles, the poison flag and the latest record of each
        /// kind. Latest, Adoptions, Protections and Configurations share one ID namespace that the
        /// validators enforce. The order lists keep first-seen order for protections and
        /// configurations.
        /// </summary>
        private sealed class Store
        {
            /// <summary>
            /// Held open only to keep the exclusive handle on the writer-lock file.
            /// </summary>
            internal FileStream Lock;
            internal FileStream Stream;
            /// <summary>
            /// Set by any failed append and never cleared. The Store is discarded together with its
            /// lease.
            /// </summary>
            internal bool Poisoned;
            internal readonly Dictionary<OrderKey, JournalRecord> Latest = new Dictionary<OrderKey, JournalRecord>();
            internal readonly Dictionary<OrderKey, AdoptedOrderRecord> Adoptions = new Dictionary<OrderKey, AdoptedOrderRecord>();
            internal readonly Dictionary<OrderKey, AmendConfirmationRecord> AmendConfirmations = new Dictionary<OrderKey, AmendConfirmationRecord>();
            internal readonly Dictionary<OrderKey, PositionProtectionRecord> Protections = new Dictionary<OrderKey, PositionProtectionRecord>();
            internal readonly List<OrderKey> ProtectionOrder = new List<OrderKey>();
            /// <summary>
            /// Keyed by native identity, keeping only the latest observation for each identity.
            /// </summary>
            internal readonly Dictionary<NativeProtectionIdentity, ProtectionObservation> ObservedProtections = new Dictionary<NativeProtectionIdentity, ProtectionObservation>();
            internal readonly Dictionary<OrderKey, AccountConfigurationRecord> Configurations = new Dictionary<OrderKey, AccountConfigurationRecord>();
            internal readonly List<OrderKey> ConfigurationOrder = new List<OrderKey>();
            /// <summary>
            /// Ordinal comparison makes strategy IDs match exactly and case-sensitively.
            /// </summary>
            internal readonly Dictionary<string, StrategyRecord> Strategies = new Dictionary<string, StrategyRecord>(StringComparer.Ordinal);
        }

        /// <summary>
        /// The handle returned by AcquireWriter. Disposing it closes both files and removes the
        /// Store, which allows a new AcquireWriter for the same context.
        /// </summary>
        private sealed class Lease : IDisposable
        {
            private readonly FileExecutionJournal owner;
            private readonly TradingContext context;
            private Store store;

            internal Lease(FileExecutionJournal owner, TradingContext context, Store store)
            {
                this.owner = owner;
                this.context = context;
                this.store = store;
            }

            public void Dispose()
            {
                lock (owner.gate)
                {
                    // Second and later Dispose calls do nothing.
                    if (store == null) return;
                    try
                    {
                        // The finally block ensures the lock file is released and the map entry
                        // removed even if closing the journal throws.
                        store.Stream.Dispose();
                    }
                    finally
                    {
                        store.Lock.Dispose();
                        owner.stores.Remove(context);
                        store = null;
                    }
                }
            }
        }
    }
}
