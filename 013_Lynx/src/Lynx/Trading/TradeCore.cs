/*
 * Builds and rechecks batch cancel/close plans, states and enforces what each exchange connection
 * can do, dispatches commands only through live sessions, and turns paper-trading instruments into
 * stable string keys. A BatchPlan freezes the in-scope orders and positions of one account view,
 * sorted by exchange id, and hashes them into a Digest. Verify is then called with each newer view
 * between batch steps, along with the ids already cancelled or closed, and throws at the first
 * difference. TradingCommandRouter keeps one adapter per trading context. Capture pins the current
 * lease and adapter to a command, and ExecuteAsync rechecks both before and after dispatch, with
 * TradingCapabilities gating each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lynx.Trading
{
    public sealed class BatchPlan
    {
        /// <summary>
        /// A fresh GUID per plan, in "N" format (32 hex digits, no dashes), so two plans built from
        /// the same view get different Ids even though their Digest values match.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N");
        public BatchScope Scope { get; }
        public bool ClosePositions { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<AccountOrder> Orders { get; }
        public System.Collections.ObjectModel.ReadOnlyCollection<AccountPosition> Positions { get; }
        /// <summary>
        /// SHA-256 over the scope identity, both flags and every item digest, so equal digests mean
        /// equal plan contents.
        /// </summary>
        public string Digest { get; }

        public BatchPlan(TabAccountView view, bool close,
            TradingPositionMode mode = TradingPositionMode.Unknown,
            PositionSide? side = null, bool preserveUnclassified = false)
        {
            // Only a real-mode view whose snapshot has RestAccount coverage is accepted. Paper
            // views and any other coverage are refused before anything is filtered.
            if (view == null || view.Snapshot.Context.Mode != TradingMode.Real ||
                view.Snapshot.Coverage != AccountSnapshotCoverage.RestAccount)
                throw new ArgumentException("A complete real account scope is required.");
            if (mode != TradingPositionMode.Unknown && mode != TradingPositionMode.Hedge &&
                mode != TradingPositionMode.OneWay)
                throw new ArgumentException("Invalid batch mode.");
            if (side.HasValue && (mode != TradingPositionMode.Hedge ||
                    (side.Value != PositionSide.Long && side.Value != PositionSide.Short)))
                throw new ArgumentException("Explicit side scope requires Hedge LONG/SHORT.");
            // This checks every order in the view, not only filtered ones. An order tied to
            // neither hedge side could not be placed in either side's scope, so side scoping is
            // refused outright.
            if (side.HasValue && view.Orders.Any(o =>
                    o.Position.Scope != PositionScope.Long &&
                    o.Position.Scope != PositionScope.Short))
                throw new InvalidOperationException("Unknown order association blocks side scope.");
            // Scope must be assigned before the filters below, because both InScope overloads read
            // Scope.Side.
            Scope = new BatchScope(view, mode, side);
            ClosePositions = close;
            // Sorting by ExchangeId with ordinal comparison makes the Digest independent of the
            // order in which the view lists items.
            Orders = Array.AsReadOnly(view.Orders.Where(InScope)
                .OrderBy(o => o.ExchangeId, StringComparer.Ordinal).ToArray());
            Positions = Array.AsReadOnly(view.Positions.Where(InScope)
                .OrderBy(p => p.ExchangeId, StringComparer.Ordinal).ToArray());
            // Runs after filtering, so only in-scope items need ids. Verify matches items by
            // ExchangeId, and an empty id could not be matched back.
            if (Orders.Any(o => string.IsNullOrEmpty(o.ExchangeId)) ||
                Positions.Any(p => string.IsNullOrEmpty(p.ExchangeId)))
                throw new ArgumentException("Explicit exchange IDs are required.");
            // Cancel plus close is refused while any in-scope order is Unknown and positions
            // exist, unless preserveUnclassified is set. Cancel-only plans, or plans with no
            // positions, go ahead.
            if (close && !preserveUnclassified && Positions.Count > 0 && Orders.Any(o => Category(o) == BatchOrderClass.Unknown))
                throw new InvalidOperationException("Unclassified orders on this symbol: review them before cancel + close.");
            // Revision is part of the hash, so the same items taken from a newer snapshot give a
            // different Digest. A null Side renders as an empty field.
            Digest = Hash(Scope.Context.Connection.ProfileId + "|" + Scope.Context.Mode + "|" +
                Scope.Instrument + "|" + Scope.Revision + "|" +
                Scope.Mode + "|" + Scope.Side + "|" + close + "|" + preserveUnclassified + "|" +
                string.Join("|", Orders.Select(OrderDigest)) + "|" +
                string.Join("|", Positions.Select(PositionDigest)));
        }
        public bool InScope(AccountOrder order)
        {
            // Without a side every order passes. With Long, only HedgeLong orders pass; with
            // Short, only HedgeShort.
            return !Scope.Side.HasValue || order.Position.Scope ==
                (Scope.Side == PositionSide.Long ? PositionScope.Long : PositionScope.Short);
        }
        public bool InScope(AccountPosition position)
        {
            // Positions are matched on their key's side rather than on an order-style position
            // scope.
            return !Scope.Side.HasValue || position.Key.Side == Scope.Side.Value;
        }
        /// <summary>
        /// In hedge scope the exit side is SELL for HedgeLong and BUY for HedgeShort, compared
        /// ignoring case. Trigger-type orders count as Protection only when they exit; otherwise
        /// they are Unknown. A LIMIT whose TriggerPrice is not above zero is Exit or Entry by side.
        /// Example: HedgeShort, BUY, LIMIT, no trigger gives Exit.
        /// </summary>
        public static BatchOrderClass Classify(AccountOrder o)
        {
            if (o.Position.Scope == PositionScope.Long || o.Position.Scope == PositionScope.Short)
            {
                bool exit = string.Equals(o.Side, o.Position.Scope == PositionScope.Long ? "SELL" : "BUY",
                    StringComparison.OrdinalIgnoreCase);
                if (o.OrderType == "STOP_MARKET" || o.OrderType == "TAKE_PROFIT_MARKET" ||
                    o.OrderType == "STOP" || o.OrderType == "TAKE_PROFIT" ||
                    o.OrderType == "TRAILING_STOP_MARKET") return exit ? BatchOrderClass.Protection : BatchOrderClass.Unknown;
                if (o.OrderType == "LIMIT" && !(o.TriggerPrice > 0))
                    return exit ? BatchOrderClass.Exit : BatchOrderClass.Entry;
                return BatchOrderClass.Unknown;
            }
            // Outside hedge scope, trigger-type orders are always Protection whatever their side.
            // Reduce-only orders are Exit. A plain LIMIT is Entry only when ReduceOnly is exactly
            // false; everything else falls to Unknown.
            if (o.OrderType == "STOP_MARKET" || o.OrderType == "TAKE_PROFIT_MARKET" ||
                o.OrderType == "STOP" || o.OrderType == "TAKE_PROFIT" ||
                o.OrderType == "TRAILING_STOP_MARKET") return BatchOrderClass.Protection;
            if (o.ReduceOnly == true) return BatchOrderClass.Exit;
            if (o.OrderType == "LIMIT" && o.ReduceOnly == false &&
                !(o.TriggerPrice > 0)) return BatchOrderClass.Entry;
            return BatchOrderClass.Unknown;
        }
        /// <summary>
        /// An exit or protection order only reduces a position, so a cancel + close batch leaves
        /// it working until the positions are closed.
        /// </summary>
        public static bool IsReduceOrder(AccountOrder order)
        {
            BatchOrderClass c = Classify(order);
            return c == BatchOrderClass.Exit || c == BatchOrderClass.Protection;
        }
        /// <summary>
        /// Refines Protection against the planned positions. It stays Protection if it sells
        /// against a long, buys against a short, or is reduce-only. Otherwise a non-reduce-only
        /// trigger order becomes Entry. Example: a long position and a BUY STOP_MARKET with
        /// ReduceOnly false gives Entry. With no positions, the raw class stands.
        /// </summary>
        public BatchOrderClass Category(AccountOrder order)
        {
            BatchOrderClass c = Classify(order);
            if (c != BatchOrderClass.Protection || Positions.Count == 0) return c;
            if (Positions.Any(p => order.Side == (p.Key.Side == PositionSide.Long ? "SELL" : "BUY")) ||
                order.ReduceOnly == true) return BatchOrderClass.Protection;
            return order.ReduceOnly == false ? BatchOrderClass.Entry : BatchOrderClass.Unknown;
        }
        private static string Number(decimal? n)
        {
            // Invariant culture keeps the decimal separator independent of locale, and "?" keeps a
            // missing value distinct from zero in the digest.
            return n.HasValue ? n.Value.ToString(CultureInfo.InvariantCulture) : "?";
        }
        private static string Hash(string value)
        {
            // BitConverter yields dash-separated uppercase hex; removing the dashes leaves 64
            // characters.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "");
        }

        /// <summary>
        /// Covers identity, status, amounts, prices, trigger settings and the position link. Any
        /// change, such as a partial fill raising FilledQuantity, changes the digest. Null strings
        /// join as empty fields.
        /// </summary>
        public static string OrderDigest(AccountOrder o)
        {
            return Hash(string.Join("|", o.Instrument.ToString(), o.ExchangeId, o.ClientId, o.NativeStatus, o.Side,
                Number(o.Quantity), Number(o.FilledQuantity), Number(o.Price), o.OrderType, o.ReduceOnly.ToString(),
                Number(o.StopLoss), Number(o.TakeProfit), Number(o.TriggerPrice), o.TriggerBy, o.StopOrderType,
                o.Position.Scope.ToString(), o.Position.ExchangeId));
        }
        /// <summary>
        /// Includes profile, mode, instrument and side along with size, entry price and open time.
        /// A null OpenedAt joins as an empty field.
        /// </summary>
        public static string PositionDigest(AccountPosition p)
        {
            return Hash(string.Join("|", p.Key.Context.Connection.ProfileId, p.Key.Context.Mode.ToString(),
                p.Key.Instrument.ToString(), p.Key.Side.ToString(), p.ExchangeId, Number(p.Quantity), Number(p.EntryPrice),
                p.OpenedAt == null ? null : p.OpenedAt.Value.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Call this with a newer view before each further step. cancelled and closed hold the
        /// exchange ids already acted on. It returns normally only when the view still matches the
        /// plan minus the processed items.
        /// </summary>
        public void Verify(TabAccountView view, ISet<string> cancelled, ISet<string> closed)
        {
            // The revision may equal or exceed the plan's but never be older. Instrument, context
            // and coverage must be unchanged.
            if (view == null || !view.Instrument.Equals(Scope.Instrument) ||
                !view.Snapshot.Context.Equals(Scope.Context) || view.Snapshot.Coverage != AccountSnapshotCoverage.RestAccount ||
                view.Snapshot.Revision < Scope.Revision)
                throw new InvalidOperationException("Batch account scope changed.");
            // Every in-scope order still listed must come from the plan, have an unchanged digest,
            // and not be in cancelled. An id already cancelled that still appears stops the batch.
            // Planned orders that have vanished are not checked here.
            foreach (AccountOrder order in view.Orders.Where(InScope))
            {
                AccountOrder original = Orders.FirstOrDefault(o => o.ExchangeId == order.ExchangeId);
                if (original == null || cancelled.Contains(order.ExchangeId) || OrderDigest(original) != OrderDigest(order))
                    throw new InvalidOperationException("New or changed order: batch stopped; review original symbol.");
            }
            foreach (AccountPosition position in view.Positions.Where(InScope))
            {
                // Matching uses both ExchangeId and Key, so an id reused under another instrument
                // or side counts as new.
                AccountPosition original = Positions.FirstOrDefault(p => p.ExchangeId == position.ExchangeId &&
                    p.Key.Equals(position.Key));
                if (original == null || closed.Contains(position.ExchangeId) || PositionDigest(original) != PositionDigest(position))
                    throw new InvalidOperationException("Exposure changed: batch stopped; no further close/cancel.");
            }
            // A planned position that is neither in closed nor in the view stops the batch.
            foreach (AccountPosition original in Positions)
                if (!closed.Contains(original.ExchangeId) && !view.Positions.Any(p =>
                        p.ExchangeId == original.ExchangeId && p.Key.Equals(original.Key)))
                    throw new InvalidOperationException("Original position disappeared: review external execution.");
        }
    }

    /// <summary>Factual capabilities only.</summary>
    public sealed class TradingCapabilities
    {
        private readonly System.Collections.Generic.HashSet<TradingCommandKind> supported;
        public System.Collections.Generic.IReadOnlyList<TradingCommandKind> Commands { get; }
        public bool PartialMarketClose { get; }
        public bool PartialLimitClose { get; }

        public TradingCapabilities(System.Collections.Generic.IEnumerable<TradingCommandKind> commands,
            bool partialMarketClose = false, bool partialLimitClose = false)
        {
            if (commands == null) throw new ArgumentNullException("commands");
            // The set drops duplicates; Commands below is a sorted copy of it, so its order does
            // not depend on the input order.
            supported = new System.Collections.Generic.HashSet<TradingCommandKind>();
            foreach (TradingCommandKind kind in commands)
            {
                // Enum.IsDefined rejects integers cast to the enum that name no member.
                if (!Enum.IsDefined(typeof(TradingCommandKind), kind))
                    throw new ArgumentOutOfRangeException("commands");
                supported.Add(kind);
            }
            // A partial-close flag is only accepted when the matching whole close kind is
            // supported.
            if ((partialMarketClose && !Supports(TradingCommandKind.CloseMarket)) ||
                (partialLimitClose && !Supports(TradingCommandKind.CloseLimit)))
                throw new ArgumentException("Partial closure requires the corresponding close operation.");
            var values = new System.Collections.Generic.List<TradingCommandKind>(supported);
            values.Sort();
            Commands = new System.Collections.ObjectModel.ReadOnlyCollection<TradingCommandKind>(values);
            PartialMarketClose = partialMarketClose;
            PartialLimitClose = partialLimitClose;
        }

        public bool Supports(TradingCommandKind kind) { return supported.Contains(kind); }
        /// <summary>
        /// Zero Quantity passes with the kind alone. A nonzero quantity on a close also needs the
        /// matching partial flag. Example: CloseLimit with Quantity 2.5 and PartialLimitClose false
        /// returns false.
        /// </summary>
        public bool Supports(TradingCommand command)
        {
            return Supports(command.Kind) &&
                   (command.Kind != TradingCommandKind.CloseMarket || command.Quantity == 0 || PartialMarketClose) &&
                   (command.Kind != TradingCommandKind.CloseLimit || command.Quantity == 0 || PartialLimitClose);
        }
    }

    /// <summary>Intent identity is separate from the moving exchange order id.</summary>
    public readonly struct TradingCommand
    {
        public OrderKey Intent { get; }
        public TradingCommandKind Kind { get; }
        public PositionSide Side { get; }
        public decimal Quantity { get; }
        public decimal Price { get; }
        public decimal StopLoss { get; }
        public decimal TakeProfit { get; }
        public string ExchangeObjectId { get; }
        public int ExpectedLeverage { get; }
        public long ExpectedAccountRevision { get; }
        public TradingPositionMode ExpectedPositionMode { get; }
        public string ProtectionOrderId { get; }
        public string ProtectionTriggerBy { get; }

        public TradingCommand(OrderKey intent, TradingCommandKind kind, PositionSide side,
            decimal quantity = 0m, decimal price = 0m, decimal stopLoss = 0m, decimal takeProfit = 0m,
            string exchangeObjectId = null, int expectedLeverage = 0, long expectedAccountRevision = 0L,
            string protectionOrderId = null, string protectionTriggerBy = null,
            TradingPositionMode expectedPositionMode = TradingPositionMode.Unknown)
        {
            // Zero is the accepted default for every amount, leverage and revision. Negative
            // amounts are all reported under the name "quantity", and leverage must lie in
            // 0..1000.
            if (!intent.IsValid) throw new ArgumentException("Invalid command target.", "intent");
            if (!Enum.IsDefined(typeof(TradingCommandKind), kind)) throw new ArgumentOutOfRangeException("kind");
            if (side != PositionSide.Long && side != PositionSide.Short) throw new ArgumentOutOfRangeException("side");
            if (quantity < 0 || price < 0 || stopLoss < 0 || takeProfit < 0)
                throw new ArgumentOutOfRangeException("quantity");
            if (expectedLeverage < 0 || expectedLeverage > 1000) throw new ArgumentOutOfRangeException("expectedLeverage");
            if (expectedAccountRevision < 0) throw new ArgumentOutOfRangeException("expectedAccountRevision");
            if (!Enum.IsDefined(typeof(TradingPositionMode), expectedPositionMode))
                throw new ArgumentOutOfRangeException("expectedPositionMode");
            ExpectedPositionMode = expectedPositionMode;
            Intent = intent;
            Kind = kind;
            Side = side;
            Quantity = quantity;
            Price = price;
            StopLoss = stopLoss;
            TakeProfit = takeProfit;
            ExchangeObjectId = exchangeObjectId;
            ExpectedLeverage = expectedLeverage;
            ExpectedAccountRevision = expectedAccountRevision;
            ProtectionOrderId = protectionOrderId;
            ProtectionTriggerBy = protectionTriggerBy;
        }
    }

    public readonly struct TradingCommandResult
    {
        public OrderKey Intent { get; }
        public TradingCommandOutcome Outcome { get; }
        public string Message { get; }
        public TradingCommandResult(OrderKey intent, TradingCommandOutcome outcome, string message)
        {
            Intent = intent;
            Outcome = outcome;
            Message = message;
        }
        /// <summary>A command refused by local validation; nothing was sent.</summary>
        public static TradingCommandResult ValidationRejected(OrderKey intent, string message)
        {
            return new TradingCommandResult(intent, TradingCommandOutcome.Rejected, message);
        }
    }

    /// <summary>
    /// Binds a command to the lease and adapter that were current when it was captured. Its fields
    /// and constructor are internal, so code outside this assembly cannot build one with a real
    /// lease.
    /// </summary>
    public readonly struct CapturedTradingCommand
    {
        internal readonly SessionLease Lease;
        internal readonly ITradingExecutionAdapter Adapter;
        public TradingCommand Command { get; }
        internal CapturedTradingCommand(SessionLease lease, ITradingExecutionAdapter adapter,
            TradingCommand command)
        {
            Lease = lease;
            Adapter = adapter;
            Command = command;
        }
    }

    /// <summary>Revalidates the captured lease and bounds one command per intent.</summary>
    public sealed class TradingCommandRouter
    {
        /// <summary>
        /// One lease and adapter per trading context, held in adapters.
        /// </summary>
        private sealed class Registration
        {
            public SessionLease Lease;
            public ITradingExecutionAdapter Adapter;
        }
        private readonly ExchangeSessionRegistry sessions;
        private readonly Dictionary<TradingContext, Registration> adapters =
            new Dictionary<TradingContext,Registration>();
        /// <summary>
        /// Intents currently being dispatched. A second ExecuteAsync for the same intent is
        /// rejected until the first one finishes.
        /// </summary>
        private readonly HashSet<OrderKey> inFlight = new HashSet<OrderKey>();
        public TradingCommandRouter(ExchangeSessionRegistry sessions)
        {
            this.sessions = sessions ?? throw new ArgumentNullException("sessions");
        }
        /// <summary>
        /// The adapter's connection must equal the lease's, and the lease must be current. An
        /// existing registration can be replaced only after its own lease has stopped being
        /// current.
        /// </summary>
        public void Register(SessionLease lease, ITradingExecutionAdapter adapter)
        {
            if (adapter == null || !adapter.Context.IsValid ||
                !adapter.Context.Connection.Equals(lease.Connection) || !sessions.IsCurrent(lease))
                throw new ArgumentException("Execution adapter does not own this session.");
            Registration existing;
            if (adapters.TryGetValue(adapter.Context, out existing) && sessions.IsCurrent(existing.Lease))
                throw new InvalidOperationException("Trading context already has an execution adapter.");
            adapters[adapter.Context] = new Registration { Lease = lease, Adapter = adapter };
        }
        public bool TryGetCapabilities(TradingContext context, out TradingCapabilities capabilities)
        {
            capabilities = null;
            Registration registration;
            // Returns false both when no adapter is registered and when its lease is stale, so
            // callers never see capabilities of a dead session.
            if (!adapters.TryGetValue(context, out registration) || !sessions.IsCurrent(registration.Lease))
                return false;
            capabilities = registration.Adapter.Capabilities;
            return true;
        }
        /// <summary>
        /// Throws rather than returning a result. The lease and adapter captured here are rechecked
        /// at dispatch.
        /// </summary>
        public CapturedTradingCommand Capture(TradingCommand command)
        {
            Registration registration;
            if (!command.Intent.IsValid || !adapters.TryGetValue(command.Intent.Context, out registration) ||
                !sessions.IsCurrent(registration.Lease))
                throw new InvalidOperationException("The selected exchange account is unavailable.");
            if (!registration.Adapter.Capabilities.Supports(command))
                throw new NotSupportedException("This operation or quantity mode is not supported by the selected exchange.");
            return new CapturedTradingCommand(registration.Lease, registration.Adapter, command);
        }
        /// <summary>
        /// The only exception that can escape is cancellation raised before dispatch. Failures
        /// during dispatch, including cancellation, come back as Unknown outcomes.
        /// </summary>
        public async Task<TradingCommandResult> ExecuteAsync(CapturedTradingCommand captured,
            CancellationToken cancellation = default)
        {
            TradingCommand command = captured.Command;
            cancellation.ThrowIfCancellationRequested();
            Registration current;
            // A default CapturedTradingCommand has a null Adapter and is rejected here. If another
            // adapter was registered after the lease went stale, the instance check rejects the
            // old capture.
            if (captured.Adapter == null || !sessions.IsCurrent(captured.Lease) ||
                !adapters.TryGetValue(command.Intent.Context, out current) ||
                !ReferenceEquals(current.Adapter, captured.Adapter))
                return new TradingCommandResult(command.Intent, TradingCommandOutcome.Rejected,
                    "Exchange session changed before dispatch.");
            // Capabilities are read again from the adapter, in case it now reports different ones.
            if (!captured.Adapter.Capabilities.Supports(command))
                return new TradingCommandResult(command.Intent, TradingCommandOutcome.Rejected,
                    "Adapter capabilities changed before dispatch.");
            // HashSet.Add returns false when the intent is already present, which is how the
            // duplicate is detected.
            if (!inFlight.Add(command.Intent))
                return new TradingCommandResult(command.Intent, TradingCommandOutcome.Rejected,
                    "This command is already in progress.");
            // The finally clause frees the intent on every path, so a later retry is not blocked.
            try
            {
                TradingCommandResult result = await captured.Adapter.ExecuteAsync(command, cancellation);
                // A result naming another intent, or a lease that went stale during the call,
                // cannot be trusted to describe this command, so the outcome becomes Unknown.
                if (!result.Intent.Equals(command.Intent) || !sessions.IsCurrent(captured.Lease))
                    return new TradingCommandResult(command.Intent, TradingCommandOutcome.Unknown,
                        "Reconcile the original account before continuing.");
                return result;
            }
            catch (Exception)
            {
                // Adapter exceptions may wrap response text; callers only get a fixed safe summary.
                return new TradingCommandResult(command.Intent, TradingCommandOutcome.Unknown,
                    "Command outcome requires reconciliation on the original account.");
            }
            finally { inFlight.Remove(command.Intent); }
        }
    }

    /// <summary>Cross-exchange paper identity. Legacy Bybit strings remain valid.</summary>
    public static class PaperInstrumentIdentity
    {
        /// <summary>
        /// Marks scoped keys. Strings without it are read as legacy Bybit symbols.
        /// </summary>
        private const string Prefix = "LYNX-PAPER-V1|";
        public static string Key(InstrumentKey instrument)
        {
            // Invalid instruments map to an empty string. Instruments equal to the legacy Bybit
            // mapping of their own symbol keep the bare symbol.
            if (!instrument.IsValid) return string.Empty;
            if (instrument.Equals(LegacyBybitMarket.Instrument(instrument.Symbol)))
                return instrument.Symbol;
            // Each text field is escaped, so a "|" inside one becomes "%7C" and Decode splits into
            // exactly four parts. Example: exchange X, environment value 1, market spot, symbol
            // ABC gives "LYNX-PAPER-V1|X|1|spot|ABC".
            return Prefix + Uri.EscapeDataString(instrument.Venue.Exchange) + "|" +
                ((int)instrument.Venue.Environment).ToString(CultureInfo.InvariantCulture) + "|" +
                Uri.EscapeDataString(instrument.MarketType) + "|" + Uri.EscapeDataString(instrument.Symbol);
        }
        public static bool IsScoped(string value)
        {
            return value != null && value.StartsWith(Prefix, StringComparison.Ordinal);
        }
        /// <summary>
        /// Re-encoding must reproduce the input exactly. This rejects forms like "%7c" or an
        /// environment of "01", a decoded key that Key would write as a legacy bare symbol, and an
        /// invalid instrument, whose empty key never matches.
        /// </summary>
        public static InstrumentKey Decode(string value)
        {
            if (!IsScoped(value)) return LegacyBybitMarket.Instrument(value);
            string[] parts = value.Substring(Prefix.Length).Split('|');
            int environment;
            if (parts.Length != 4 || !int.TryParse(parts[1], out environment))
                throw new ArgumentException("Invalid paper instrument identity.");
            InstrumentKey instrument = new InstrumentKey(
                new VenueKey(Uri.UnescapeDataString(parts[0]), (ExchangeEnvironment)environment),
                Uri.UnescapeDataString(parts[2]), Uri.UnescapeDataString(parts[3]));
            if (Key(instrument) != value) throw new ArgumentException("Noncanonical paper instrument identity.");
            return instrument;
        }
        public static string Display(string value)
        {
            // Scoped values show as "symbol · exchange" and any other value is returned unchanged.
            // A malformed scoped value throws from Decode.
            return IsScoped(value) ? Decode(value).Symbol + " · " + Decode(value).Venue.Exchange : value;
        }
    }
}
