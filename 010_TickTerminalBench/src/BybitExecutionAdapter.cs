/*
 * The routed command writer of one websocket-backed Bybit session, registered by
 * BybitPrivateClient on the lease that observed it. It checks that a command belongs to that
 * account and lease, reads the account store's fresh snapshot (and the revision the user
 * reviewed, when pinned), resolves the order or position the command names, and hands it to the
 * client's journaled cancel, move or protection path. ClientId derives the fixed order link id of
 * an intent, so the same intent always yields the same id.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading;

namespace TickTerminalBench
{
    internal sealed class BybitExecutionAdapter : ITradingExecutionAdapter
    {
        private const double MaxAccountAgeSeconds = 15.0;
        private readonly BybitPrivateClient client;
        private readonly SessionLease lease;
        private readonly ExchangeSessionRegistry registry;
        private readonly TradingAccountStore accounts;
        private readonly Func<InstrumentKey, ExecutionBook> books;

        public TradingContext Context { get; }
        public TradingCapabilities Capabilities { get; } = new TradingCapabilities(new[]
        {
            TradingCommandKind.MoveLimit, TradingCommandKind.SetStopLoss, TradingCommandKind.SetTakeProfit
        });
        public bool Supports(TradingCommandKind kind) => Capabilities.Supports(kind);

        public BybitExecutionAdapter(BybitPrivateClient client, SessionLease lease, ExchangeSessionRegistry registry,
            TradingAccountStore accounts, Func<InstrumentKey, ExecutionBook> books)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
            this.accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
            this.books = books ?? (_ => null);
            this.lease = lease;
            Context = new TradingContext(lease.Connection, TradingMode.Real);
        }

        /// <summary>
        /// "lynx" and the first 32 lowercase hex digits of SHA-256 over the intent's exchange,
        /// environment, profile, mode, market type, symbol and client order id: 36 characters,
        /// the longest order link id Bybit accepts. An invalid key throws.
        /// </summary>
        public static string ClientId(OrderKey key)
        {
            if (!key.IsValid) throw new ArgumentException("Invalid intent identity.");
            string identity = string.Join("\n", key.Context.Connection.Venue.Exchange, (int)key.Context.Connection.Venue.Environment,
                key.Context.Connection.ProfileId, (int)key.Context.Mode, key.Instrument.MarketType, key.Instrument.Symbol, key.ClientOrderId);
            using (var sha = SHA256.Create())
                return "lynx" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity)))
                    .Replace("-", "").ToLowerInvariant().Substring(0, 32);
        }

        /// <summary>
        /// A MoveLimit with no price is an explicit cancellation of the named order; with a price
        /// it amends that order. Stop-loss and take-profit changes name the position. Refusals
        /// before dispatch come back Rejected.
        /// </summary>
        public Task<TradingCommandResult> ExecuteAsync(TradingCommand command, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!command.Intent.Context.Equals(Context) || command.Intent.Instrument.MarketType != "LINEAR")
                return Reject(command, "Command does not belong to this Bybit account/market.");
            if (!registry.IsCurrent(lease))
                return Reject(command, "Bybit session changed; review the account again.");
            if (!Capabilities.Supports(command.Kind))
                return Reject(command, "Bybit operation is not implemented by this adapter.");
            if (!accounts.TryRead(Context, MaxAccountAgeSeconds, out TradingAccountSnapshot snapshot, out bool fresh) || !fresh)
                return Reject(command, "Bybit account is not reconciled; wait for a fresh account read.");
            // A positive expected revision pins the snapshot the user reviewed; zero skips it.
            if (command.ExpectedAccountRevision > 0 && snapshot.Revision != command.ExpectedAccountRevision)
                return Reject(command, "Account snapshot changed before dispatch. Review it again.");
            int generation = client.ExecutionGeneration;
            InstrumentKey instrument = command.Intent.Instrument;
            if (command.Kind == TradingCommandKind.MoveLimit)
            {
                AccountOrder target = snapshot.Orders.FirstOrDefault(order => order.Instrument.Equals(instrument) &&
                    order.ExchangeId != null && order.ExchangeId == command.ExchangeObjectId);
                return command.Price == 0m
                    ? client.ExecuteCancelCommandAsync(command, generation, target, cancellation)
                    : client.ExecuteMoveCommandAsync(command, generation, target, cancellation);
            }
            AccountPosition position = snapshot.Positions.FirstOrDefault(row => row.Key.Instrument.Equals(instrument) &&
                row.Key.Side == command.Side && row.ExchangeId == command.ExchangeObjectId);
            return client.ExecuteProtectionCommandAsync(command, generation, position, books(instrument), cancellation);
        }

        private static Task<TradingCommandResult> Reject(TradingCommand command, string message) =>
            Task.FromResult(TradingCommandResult.ValidationRejected(command.Intent, message));
    }
}
