/*
 * Validates each trading command against the adapter's account context, its linear market, the
 * session's state and the adapter's capabilities. It then sends each accepted kind to the matching
 * session operation and turns that operation's outcome into a command result. ClientId derives a
 * fixed client order ID from the intent's identity, so the same intent always yields the same ID.
 * Most refusals come back as BrokerRejected results rather than exceptions. After an acknowledged
 * entry, the session's account snapshot and order list are searched for matching stop-loss and
 * take-profit orders, and the verdict is added to the message.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench.BingX
{
    public sealed class BingXExecutionAdapter : ITradingExecutionAdapter
    {
        /// <summary>
        /// Supplies every exchange operation and the state read before and after dispatch: Armed,
        /// Busy, Hedge, AccountSnapshot and Orders.
        /// </summary>
        private readonly BingXSession session;
        public TradingContext Context { get; }
        public TradingCapabilities Capabilities { get; }
        public bool Supports(TradingCommandKind kind) => Capabilities.Supports(kind);

        /// <summary>
        /// One adapter per BingX session, for its live account. It supports exactly the commands
        /// ExecuteAsync dispatches; closes may be partial.
        /// </summary>
        public BingXExecutionAdapter(BingXSession session)
        {
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            Context = new TradingContext(session.Connection, TradingMode.Real);
            Capabilities = new TradingCapabilities(new[]
            {
                TradingCommandKind.MarketEntry, TradingCommandKind.LimitEntry, TradingCommandKind.CleanupProtection,
                TradingCommandKind.SetLeverage, TradingCommandKind.MoveLimit, TradingCommandKind.SetStopLoss,
                TradingCommandKind.SetTakeProfit, TradingCommandKind.ResizeProtection, TradingCommandKind.CancelOrder,
                TradingCommandKind.CloseLimit, TradingCommandKind.CloseHalfLimit, TradingCommandKind.CloseMarket
            }, true, true);
        }
        /// <summary>
        /// Writes exchange, environment, profile, mode, market type, symbol and client order ID
        /// (strings length-prefixed), hashes the bytes with SHA-256 and keeps the first 36 of the
        /// 64 lowercase hex digits after the fixed prefix. A change in any one field gives a
        /// different ID, and an invalid key throws instead of producing one.
        /// </summary>
        public static string ClientId(OrderKey key)
        {
            if (!key.IsValid) throw new ArgumentException("Invalid intent identity.");
            using (var buffer = new MemoryStream())
            {
                // leaveOpen is true so the stream survives the writer's disposal, which flushes
                // all fields before ToArray reads them.
                using (var writer = new BinaryWriter(buffer, System.Text.Encoding.UTF8, true))
                {
                    writer.Write(key.Context.Connection.Venue.Exchange);
                    writer.Write((int)key.Context.Connection.Venue.Environment);
                    writer.Write(key.Context.Connection.ProfileId);
                    writer.Write((int)key.Context.Mode);
                    writer.Write(key.Instrument.MarketType);
                    writer.Write(key.Instrument.Symbol);
                    writer.Write(key.ClientOrderId);
                }
                using (var sha = SHA256.Create())
                    return "lynx" + BitConverter.ToString(sha.ComputeHash(buffer.ToArray()))
                        .Replace("-", "").ToLowerInvariant().Substring(0, 36);
            }
        }

        public async Task<TradingCommandResult> ExecuteAsync(TradingCommand command, CancellationToken cancellation)
        {
            // This runs before the cancellation check, so a disallowing license throws even for a
            // cancelled command; a null current license does not block anything.
            if (LicenseClient.Current != null && !LicenseClient.Current.PersonalCommandsAllowed)
                throw new InvalidOperationException("Profit Days context forbids BingX execution.");
            cancellation.ThrowIfCancellationRequested();
            // The checks below run in a fixed order, so the first one that fails decides the
            // reject message. Only commands whose context equals this adapter's and whose market
            // type is LINEAR get past this one.
            if (!command.Intent.Context.Equals(Context) || command.Intent.Instrument.MarketType != "LINEAR")
                return Reject(command, "Command does not belong to this BingX account/market.");
            if (!session.Armed)
                return Reject(command, "BingX trading controls are not enabled.");
            // A nonzero expected leverage is accepted only on the two submit kinds and
            // SetLeverage; zero means no leverage was given.
            if (command.ExpectedLeverage != 0 && command.Kind != TradingCommandKind.MarketEntry &&
                command.Kind != TradingCommandKind.LimitEntry && command.Kind != TradingCommandKind.SetLeverage)
                return Reject(command, "Leverage is only applicable to entry commands.");
            if (!Capabilities.Supports(command))
                return Reject(command, "BingX operation is not implemented by this adapter.");
            // Busy is checked last, just before dispatch, so commands that arrive during account
            // synchronization are refused rather than queued.
            if (session.Busy)
                return Reject(command, "BingX account synchronization is in progress.");
            var symbol = command.Intent.Instrument.Symbol;
            var clientId = ClientId(command.Intent);
            BingXOperationResult operation;
            switch (command.Kind)
            {
                case TradingCommandKind.MarketEntry:
                case TradingCommandKind.LimitEntry:
                    // Market and limit entries share one draft: Limit selects the order kind and
                    // Long follows a Buy side, while stop loss, take profit, leverage and position
                    // mode are carried through unchanged.
                    operation = await session.Submit(new BingXOrderDraft
                    {
                        Symbol = symbol,
                        ClientId = clientId,
                        Long = command.Side == PositionSide.Long,
                        Limit = command.Kind == TradingCommandKind.LimitEntry,
                        Quantity = command.Quantity,
                        Price = command.Price,
                        Stop = command.StopLoss,
                        Take = command.TakeProfit,
                        ExpectedLeverage = command.ExpectedLeverage,
                        ExpectedPositionMode = command.ExpectedPositionMode,
                        PreparedCommand = command
                    }, cancellation); break;
                case TradingCommandKind.CleanupProtection:
                    operation = await session.CleanupProtection(command, clientId, cancellation); break;
                case TradingCommandKind.SetLeverage:
                    operation = await session.SetLeverage(command, clientId, cancellation); break;
                case TradingCommandKind.MoveLimit:
                    operation = await session.MoveLimit(command, clientId, cancellation); break;
                case TradingCommandKind.SetStopLoss:
                case TradingCommandKind.SetTakeProfit:
                case TradingCommandKind.ResizeProtection:
                    try
                    {
                        operation = await session.SetProtection(command, clientId, cancellation);
                    }
                    finally
                    {
                        // Runs even when SetProtection throws, so protection input captured for
                        // this command never carries over into a later one.
                        session.ClearProtectionInput();
                    }
                    break;
                case TradingCommandKind.CancelOrder:
                    if (string.IsNullOrEmpty(command.ExchangeObjectId))
                        return Reject(command, "An explicit order ID is required.");
                    // A positive expected revision pins the snapshot the user reviewed, and a
                    // missing or newer snapshot refuses the cancel. Zero skips the check.
                    if (command.ExpectedAccountRevision > 0 &&
                        session.AccountSnapshot?.Revision != command.ExpectedAccountRevision)
                        return Reject(command, "Order snapshot changed before dispatch. Review it again.");
                    // A cancel that names a protection order removes that tracked protection from
                    // the closed position given as the exchange object.
                    if (!string.IsNullOrEmpty(command.ProtectionOrderId))
                    {
                        operation = await session.CleanupOrphanProtection(command, clientId, cancellation);
                        break;
                    }
                    operation = await session.Cancel(new BingXOpenOrder
                    {
                        Id = command.ExchangeObjectId,
                        Symbol = symbol
                    }, clientId, cancellation, command.ExpectedPositionMode);
                    break;
                case TradingCommandKind.CloseLimit:
                case TradingCommandKind.CloseHalfLimit:
                    operation = await session.Exit(command, clientId, cancellation); break;
                case TradingCommandKind.CloseMarket:
                    // There are three paths. A positive quantity becomes an Exit. Otherwise, a
                    // captured market-close input with a pinned revision and a known position mode
                    // uses the cached close. Failing both, the position must be named by its ID.
                    if (command.Quantity > 0)
                        operation = await session.Exit(command, clientId, cancellation);
                    else if (session.HasCapturedMarketCloseInput && command.ExpectedAccountRevision > 0 &&
                             command.ExpectedPositionMode != TradingPositionMode.Unknown)
                        operation = await session.CloseCachedMarket(command, clientId, cancellation);
                    else
                    {
                        if (string.IsNullOrEmpty(command.ExchangeObjectId))
                            return Reject(command, "An explicit position ID is required.");
                        if (command.ExpectedAccountRevision > 0 &&
                            session.AccountSnapshot?.Revision != command.ExpectedAccountRevision)
                            return Reject(command, "Position snapshot changed before dispatch. Review it again.");
                        // When a revision is pinned, the check just above guarantees
                        // AccountSnapshot is non-null. The snapshot quantity for the matching ID
                        // and instrument is then passed; it is null if no position matches or no
                        // revision was pinned.
                        operation = await session.Close(new BingXPosition
                        {
                            Id = command.ExchangeObjectId,
                            Symbol = symbol,
                            Direction = command.Side
                        }, clientId, cancellation,
                            command.ExpectedAccountRevision > 0
                                ? session.AccountSnapshot.Positions.FirstOrDefault(p =>
                                    p.ExchangeId == command.ExchangeObjectId &&
                                    p.Key.Instrument.Equals(command.Intent.Instrument))?.Quantity
                                : null, command.ExpectedPositionMode);
                    }
                    break;
                default: return Reject(command, "Unsupported operation.");
            }

            var message = operation.Message;
            if (operation.Outcome == TradingCommandOutcome.Confirmed &&
                (command.Kind == TradingCommandKind.MarketEntry ||
                 command.Kind == TradingCommandKind.LimitEntry))
            {
                // Market entries must have protection triggered on contract price and limit
                // entries on mark price; orders with the other working type do not count.
                var slTrigger = command.Kind == TradingCommandKind.MarketEntry ? "CONTRACT_PRICE" : "MARK_PRICE";
                var position = session.AccountSnapshot?.Positions.FirstOrDefault(p =>
                    p.Key.Instrument.Equals(command.Intent.Instrument) && p.Key.Side == command.Side);
                // A position on the same instrument and side is required, with a stop equal to the
                // requested one and a matching STOP_MARKET order. In hedge mode its quantity must
                // equal the command's, and orders must carry LONG or SHORT for the side. A zero
                // take profit skips the TP part; otherwise a matching TAKE_PROFIT_MARKET order is
                // needed too. Example: a hedge-mode Buy of 2 with SL 95 needs a quantity-2
                // position and a LONG STOP_MARKET triggering at 95.
                var covered = position != null && (!session.Hedge || position.Quantity == command.Quantity) &&
                    position.StopLoss == command.StopLoss &&
                    session.Orders.Any(o =>
                        o.Symbol == symbol && o.Type == "STOP_MARKET" &&
                        (!session.Hedge || o.PositionSide == (command.Side == PositionSide.Long ? "LONG" : "SHORT")) &&
                        o.WorkingType == slTrigger && o.Trigger == command.StopLoss) &&
                    (command.TakeProfit == 0 || (position.TakeProfit == command.TakeProfit && session.Orders.Any(o =>
                        o.Symbol == symbol && o.Type == "TAKE_PROFIT_MARKET" &&
                        (!session.Hedge || o.PositionSide == (command.Side == PositionSide.Long ? "LONG" : "SHORT")) &&
                        o.WorkingType == slTrigger && o.Trigger == command.TakeProfit)));
                // The session's outcome is kept either way; only the message reports whether the
                // protection was observed.
                message += covered
                    ? " Requested protection observed covering current position."
                    : " Protection NOT VERIFIED: review SL/TP on the original account.";
            }
            return new TradingCommandResult(command.Intent, operation.Outcome, message);
        }

        /// <summary>
        /// Every refusal raised in this method uses BrokerRejected and carries the command's
        /// intent, so callers read them all the same way.
        /// </summary>
        static TradingCommandResult Reject(TradingCommand command, string message) =>
            new TradingCommandResult(command.Intent, TradingCommandOutcome.Rejected, message);
    }
}
