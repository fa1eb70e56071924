/*
 * Builds validated, equatable value identities that nest inside each other. IdentityText trims and
 * checks the text; a VenueKey pairs an exchange with mainnet or testnet; InstrumentKey and
 * ConnectionId each belong to one venue; TradingContext adds real or emulation mode to a
 * connection; and OrderKey and PositionKey require their instrument to be on the context's venue.
 * Each constructor throws on bad input, so a constructed value is valid, while IsValid lets
 * callers detect a default struct that skipped the constructor. Equality is ordinal and field by
 * field through every nesting level, and hash codes are folded with IdentityText.Combine.
 * PositionAssociation and OperationPositionIdentity describe which position leg an operation
 * targets and how two such expectations merge.
 */
using System;
using System.Linq;

namespace Lynx.Trading
{
    /// <summary>Deliberately constrained position-risk operation identity.</summary>
    public readonly struct OperationPositionIdentity
    {
        public OperationPositionIdentity(TradingPositionMode mode, PositionSide side)
        {
            // Explicit comparisons reject any value outside the listed members, including
            // undefined numeric casts of the enums.
            if (mode != TradingPositionMode.OneWay && mode != TradingPositionMode.Hedge) throw new ArgumentOutOfRangeException(nameof(mode));
            if (side != PositionSide.Unknown && side != PositionSide.Long && side != PositionSide.Short) throw new ArgumentOutOfRangeException(nameof(side));
            // One-way mode may leave Side as Unknown, but hedge mode must name Long or Short, so a
            // hedge identity always targets one leg.
            if (mode == TradingPositionMode.Hedge && side == PositionSide.Unknown) throw new ArgumentException("Hedge operation requires an explicit position direction.");
            // Accepts checks that Mode exactly equals the observed mode and is never satisfied
            // when Mode is Unknown.
            Mode = mode; Side = side;
        }
        /// <summary>Position mode that closed admission must observe.</summary>
        public TradingPositionMode Mode { get; }
        /// <summary>Explicit direction, or unknown only when Mode is one-way.</summary>
        public PositionSide Side { get; }
        /// <summary>Returns true when an observed position mode directly satisfies this explicit operation identity.</summary>
        public bool Accepts(TradingPositionMode observed) => Mode != TradingPositionMode.Unknown && Mode == observed;
    }

    /// <summary>Position scope plus an optional exchange position identity.</summary>
    public readonly struct PositionAssociation : IEquatable<PositionAssociation>
    {
        public PositionAssociation(PositionScope scope, string? exchangeId = null)
        {
            // The range test relies on the numeric order of PositionScope, so only values from
            // Financial through Short inclusive are accepted.
            if (scope < PositionScope.Net || scope > PositionScope.Short) throw new ArgumentOutOfRangeException(nameof(scope));
            Scope = scope;
            // A null or empty exchangeId is stored as null, meaning no expectation.
            // Whitespace-only text is not empty, so it reaches IdentityText.Required and throws.
            // Exchange IDs keep their case.
            ExchangeId = string.IsNullOrEmpty(exchangeId) ? null : IdentityText.Required(exchangeId, nameof(exchangeId), false);
        }
        public PositionScope Scope { get; }
        /// <summary>Exchange hedge/native identity; null means no exchange identity was supplied.</summary>
        public string? ExchangeId { get; }
        /// <summary>
        /// Financial scope never matches. Long or Short scope matches only the same side. A null
        /// ExchangeId matches any exchange ID, including null, while a set one must be ordinally
        /// equal.
        /// </summary>
        public bool MatchesHedgePosition(PositionSide side, string? exchangeId) =>
            ((Scope == PositionScope.Long && side == PositionSide.Long) || (Scope == PositionScope.Short && side == PositionSide.Short)) &&
            (ExchangeId is null || ExchangeId == exchangeId);
        /// <summary>Merges equal leg and optional exchange-ID expectations, rejecting conflict.</summary>
        public PositionAssociation Merge(PositionAssociation other)
        {
            // Financial scope and a null ExchangeId act as wildcards. For example, Financial
            // merged with Long gives Long, Long with Short throws, ID "A" with null gives "A", and
            // "A" with "B" throws.
            if ((Scope != PositionScope.Net && other.Scope != PositionScope.Net && Scope != other.Scope) ||
                (ExchangeId is not null && other.ExchangeId is not null && ExchangeId != other.ExchangeId)) throw new InvalidOperationException("Position association changed.");
            // The result is rebuilt through the constructor, so the merged values are validated
            // again.
            return new PositionAssociation(Scope == PositionScope.Net ? other.Scope : Scope, ExchangeId ?? other.ExchangeId);
        }
        /// <summary>
        /// Equality is exact, so a Financial association never equals a Long one even though Merge
        /// accepts the pair.
        /// </summary>
        public bool Equals(PositionAssociation other) => Scope == other.Scope && ExchangeId == other.ExchangeId;
        public override bool Equals(object? obj) => obj is PositionAssociation other && Equals(other);
        public override int GetHashCode() => IdentityText.Combine((int)Scope, IdentityText.Hash(ExchangeId));
    }

    public static class IdentityText
    {
        /// <summary>
        /// Trims before validating, so stored text has no leading or trailing whitespace and the
        /// 256-character limit applies to the trimmed length.
        /// </summary>
        public static string Required(string? value, string name, bool upper = false)
        {
            var text = value?.Trim();
            if (string.IsNullOrEmpty(text) || text.Length > 256) throw new ArgumentException("Identity must contain 1–256 characters.", name);
            foreach (var character in text) if (char.IsControl(character)) throw new ArgumentException("Control characters are not allowed.", name);
            // With upper set, text is upper-cased with the invariant culture only when it contains
            // a lowercase character; otherwise the trimmed string is returned unchanged. For
            // example, " abc " becomes "ABC".
            return upper && text.Any(char.IsLower) ? text.ToUpperInvariant() : text;
        }
        /// <summary>
        /// Null hashes to 0; other strings use ordinal hashing, which agrees with the ordinal ==
        /// used by the Equals methods.
        /// </summary>
        public static int Hash(string? value) => value is null ? 0 : StringComparer.Ordinal.GetHashCode(value);
        /// <summary>
        /// Multiplies the first value by 397 and XORs in the second; unchecked makes an overflowing
        /// product wrap around instead of throwing.
        /// </summary>
        public static int Combine(int a, int b) => unchecked((a * 397) ^ b);
    }

    /// <summary>Approved exchange plus its independent network environment. Real and testnet venues are never interchangeable.</summary>
    public readonly struct VenueKey : IEquatable<VenueKey>
    {
        public VenueKey(string exchange, ExchangeEnvironment environment)
        {
            if (environment != ExchangeEnvironment.Mainnet && environment != ExchangeEnvironment.Testnet) throw new ArgumentOutOfRangeException(nameof(environment));
            // The exchange name is upper-cased, so "abc" and "ABC" give equal keys. The same
            // exchange on Mainnet and Testnet gives two unequal keys.
            Exchange = IdentityText.Required(exchange, nameof(exchange), true);
            Environment = environment;
        }
        public string Exchange { get; }
        public ExchangeEnvironment Environment { get; }
        /// <summary>
        /// The constructor guarantees validity, so IsValid is false only for a default instance,
        /// whose Exchange is null.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(Exchange) && (Environment == ExchangeEnvironment.Mainnet || Environment == ExchangeEnvironment.Testnet);
        public bool Equals(VenueKey other) => Exchange == other.Exchange && Environment == other.Environment;
        public override bool Equals(object? obj) => obj is VenueKey other && Equals(other);
        public override int GetHashCode() => IdentityText.Combine(IdentityText.Hash(Exchange), (int)Environment);
        public override string ToString() => IsValid ? Exchange + " / " + Environment : "<invalid venue>";
    }

    /// <summary>Exchange venue plus its instrument-universe namespace and canonical symbol.</summary>
    public readonly struct InstrumentKey : IEquatable<InstrumentKey>
    {
        public InstrumentKey(VenueKey venue, string marketType, string symbol)
        {
            if (!venue.IsValid) throw new ArgumentException("Invalid venue.", nameof(venue));
            Venue = venue;
            // MarketType is upper-cased like the exchange, but Symbol keeps its case, so symbols
            // that differ only in case are distinct instruments.
            MarketType = IdentityText.Required(marketType, nameof(marketType), true);
            Symbol = IdentityText.Required(symbol, nameof(symbol), false);
        }
        public VenueKey Venue { get; }
        public string MarketType { get; }
        public string Symbol { get; }
        public bool IsValid => Venue.IsValid && !string.IsNullOrEmpty(MarketType) && !string.IsNullOrEmpty(Symbol);
        public bool Equals(InstrumentKey other) => Venue.Equals(other.Venue) && MarketType == other.MarketType && Symbol == other.Symbol;
        public override bool Equals(object? obj) => obj is InstrumentKey other && Equals(other);
        public override int GetHashCode() => IdentityText.Combine(IdentityText.Combine(Venue.GetHashCode(), IdentityText.Hash(MarketType)), IdentityText.Hash(Symbol));
        public override string ToString() => IsValid ? Venue + " / " + MarketType + " / " + Symbol : "<invalid instrument>";
    }

    /// <summary>Immutable credential-profile connection identity on one venue.</summary>
    public readonly struct ConnectionId : IEquatable<ConnectionId>
    {
        public ConnectionId(VenueKey venue, string profileId)
        {
            if (!venue.IsValid) throw new ArgumentException("Invalid venue.", nameof(venue));
            Venue = venue;
            // ProfileId keeps its case and is compared ordinally.
            ProfileId = IdentityText.Required(profileId, nameof(profileId), false);
        }
        public VenueKey Venue { get; }
        public string ProfileId { get; }
        public bool IsValid => Venue.IsValid && !string.IsNullOrEmpty(ProfileId);
        public bool Equals(ConnectionId other) => Venue.Equals(other.Venue) && ProfileId == other.ProfileId;
        public override bool Equals(object? obj) => obj is ConnectionId other && Equals(other);
        public override int GetHashCode() => IdentityText.Combine(Venue.GetHashCode(), IdentityText.Hash(ProfileId));
        /// <summary>
        /// Prints the venue and the literal word profile, never the ProfileId value.
        /// </summary>
        public override string ToString() => IsValid ? Venue + " / profile" : "<invalid connection>";
    }

    /// <summary>Complete state namespace. Real and simulated state can never collide even for an identical key.</summary>
    public readonly struct TradingContext : IEquatable<TradingContext>
    {
        public TradingContext(ConnectionId connection, TradingMode mode)
        {
            if (!connection.IsValid) throw new ArgumentException("Invalid connection.", nameof(connection));
            // Only Real and Emulation are accepted. Because Mode is part of Equals and
            // GetHashCode, the same connection in the two modes gives two distinct contexts.
            if (mode != TradingMode.Real && mode != TradingMode.Emulation) throw new ArgumentOutOfRangeException(nameof(mode));
            Connection = connection; Mode = mode;
        }
        public ConnectionId Connection { get; }
        public TradingMode Mode { get; }
        public bool IsValid => Connection.IsValid && (Mode == TradingMode.Real || Mode == TradingMode.Emulation);
        /// <summary>Returns true when a market or reference instrument belongs to the same approved exchange venue.</summary>
        public bool Accepts(InstrumentKey instrument) => IsValid && instrument.IsValid && Connection.Venue.Equals(instrument.Venue);
        /// <summary>
        /// Accepts needs both values valid and an equal VenueKey, so a testnet instrument is
        /// rejected by a mainnet context of the same exchange. Market type and symbol are not
        /// checked.
        /// </summary>
        public bool Equals(TradingContext other) => Connection.Equals(other.Connection) && Mode == other.Mode;
        public override bool Equals(object? obj) => obj is TradingContext other && Equals(other);
        public override int GetHashCode() => IdentityText.Combine(Connection.GetHashCode(), (int)Mode);
    }

    /// <summary>Complete identity of one local order for one operating context.</summary>
    public readonly struct OrderKey : IEquatable<OrderKey>
    {
        public OrderKey(TradingContext context, InstrumentKey instrument, string clientOrderId)
        {
            // Accepts also fails for a default context or instrument, so this one check covers
            // both validity and the shared venue.
            if (!context.Accepts(instrument)) throw new ArgumentException("Instrument and trading context must share a venue.", nameof(instrument));
            Context = context;
            Instrument = instrument;
            ClientOrderId = IdentityText.Required(clientOrderId, nameof(clientOrderId), false);
        }
        public TradingContext Context { get; }
        public InstrumentKey Instrument { get; }
        public string ClientOrderId { get; }
        /// <summary>
        /// IsValid reuses Context.Accepts, which is false for a default key because its context is
        /// invalid.
        /// </summary>
        public bool IsValid => Context.Accepts(Instrument) && !string.IsNullOrEmpty(ClientOrderId);
        public bool Equals(OrderKey other) => Context.Equals(other.Context) && Instrument.Equals(other.Instrument) && ClientOrderId == other.ClientOrderId;
        public override bool Equals(object? obj) => obj is OrderKey other && Equals(other);
        public override int GetHashCode() => IdentityText.Combine(IdentityText.Combine(Context.GetHashCode(), Instrument.GetHashCode()), IdentityText.Hash(ClientOrderId));
    }

    /// <summary>Complete identity of one position leg for one operating context.</summary>
    public readonly struct PositionKey : IEquatable<PositionKey>
    {
        public PositionKey(TradingContext context, InstrumentKey instrument, PositionSide side)
        {
            if (!context.Accepts(instrument)) throw new ArgumentException("Instrument and trading context must share a venue.", nameof(instrument));
            // Unlike OperationPositionIdentity, Unknown is rejected here, so a key always names
            // exactly the Long or the Short leg.
            if (side != PositionSide.Long && side != PositionSide.Short) throw new ArgumentOutOfRangeException(nameof(side));
            Context = context;
            Instrument = instrument;
            Side = side;
        }
        public TradingContext Context { get; }
        public InstrumentKey Instrument { get; }
        public PositionSide Side { get; }
        public bool IsValid => Context.Accepts(Instrument) && (Side == PositionSide.Long || Side == PositionSide.Short);
        public bool Equals(PositionKey other) => Context.Equals(other.Context) && Instrument.Equals(other.Instrument) && Side == other.Side;
        public override bool Equals(object? obj) => obj is PositionKey other && Equals(other);
        public override int GetHashCode() => IdentityText.Combine(IdentityText.Combine(Context.GetHashCode(), Instrument.GetHashCode()), (int)Side);
    }
}
