/*
 * Sends two guarded BingX futures orders: a reducing LIMIT that closes all or part of a known
 * position, and a MARKET order that opens one. Both refuse to run unless the session is armed,
 * permission returns true and no journaled operation is pending, and both validate against cached
 * contract rules before building the request. A BingXPending record is saved before the POST, so
 * an interrupted request still leaves something to reconcile. After the reply, the native order id
 * is added only if the echoed fields agree with the request. Latency is measured from the shared
 * exitInputAt and marketInputAt probes, where -1 means no probe is running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench.BingX;

public sealed partial class BingXSession : IDisposable
{
    /// <summary>
    /// Succeeds only on an explicit exchange acknowledgement; every guard failure throws before
    /// anything is journaled or sent.
    /// </summary>
    private async Task PlaceProtectedLimitExitAsync(TradingCommand command, string clientId,
        System.Threading.CancellationToken cancellation)
    {
        // Keeps an input time that was already captured, otherwise starts the probe here; the
        // outer finally always clears it.
        if (exitInputAt < 0) CaptureLimitExitInput();
        try
        {
        cancellation.ThrowIfCancellationRequested();
        // A non-null Pending blocks new work, so only one journaled operation can exist at a time.
        if (!Armed || Permission?.Invoke() != true || Pending is not null)
            throw new InvalidOperationException(
                "Enable trading and reconcile pending operations first.");
        if (!command.Intent.Context.Connection.Equals(Connection))
            throw new InvalidOperationException("Original account changed.");
        var symbol = BingXProtocol.Symbol(command.Intent.Instrument.Symbol);
        var snapshot = AccountSnapshot;
        // The revision check ties the exit to the exact snapshot the command was built from, so
        // quantities below cannot come from a newer account state.
        if (snapshot?.Revision != command.ExpectedAccountRevision)
            throw new InvalidOperationException(
                "Original position snapshot changed before exit.");
        // SingleOrDefault also throws if more than one position matches the id, instrument and
        // side.
        var current = snapshot.Positions.SingleOrDefault(p =>
            p.ExchangeId == command.ExchangeObjectId &&
            p.Key.Instrument.Equals(command.Intent.Instrument) &&
            p.Key.Side == command.Side);
        if (current is null || !entryRules.TryGetValue(symbol, out var entryRule))
            throw new InvalidOperationException(
                "Original position or instrument data is unavailable.");
        if (command.ExpectedPositionMode != ObservedPositionMode)
            throw new InvalidOperationException("Captured position mode changed.");
        var rule = entryRule.Contract;
        if (!rule.Close)
            throw new InvalidOperationException("Contract closing is disabled.");
        // ClosePartially halves the live quantity; otherwise a command quantity of 0 means the
        // whole position.
        var quantity = command.Kind == TradingCommandKind.CloseHalfLimit
            ? current.Quantity / 2m
            : command.Quantity == 0 ? current.Quantity : command.Quantity;
        // step is 10 to the power QuantityPrecision, and Floor truncates toward zero, e.g.
        // precision 3 turns 1.23456 into floor(1234.56)/1000 = 1.234.
        var step = 1m;
        for (var i = 0; i < rule.QuantityPrecision; i++) step *= 10m;
        var normalized = Math.Floor(quantity * step) / step;
        // With no explicit price, the live Price is used only when the quote stream is for this
        // symbol; otherwise the price is 0, which the next check rejects.
        var price = command.Price > 0m
            ? command.Price
            : quoteSymbol == symbol ? decimal.Round(Price, rule.PricePrecision) : 0m;
        // The over-position check uses the raw quantity, while the minimum and notional checks use
        // the truncated one that is actually sent.
        if (quantity <= 0m || quantity > current.Quantity ||
            normalized < rule.MinQuantity || price <= 0m ||
            price != decimal.Round(price, rule.PricePrecision) ||
            normalized * price < rule.MinNotional)
            throw new ArgumentException("Invalid cached exit quantity or limit price.");
        // For example, current 1.0 and normalized 0.995 with a MinQuantity of 0.01 leave 0.005, so
        // this is rejected and only a full close remains.
        var remainder = current.Quantity - normalized;
        if (remainder > 0m && (remainder < rule.MinQuantity ||
            remainder * price < rule.MinNotional))
            throw new ArgumentException(
                "Exit would leave a remainder below the contract minimum. Use full market close.");
        ExitOrderPolicy.Validate(snapshot, current, ObservedPositionMode);
        ValidateDynamicExitWrite(command);
        var mode = BingXPositionModePolicy.FromHedge(Hedge);
        // Position-mode-specific fields come first, and the shared order fields are added to the
        // same collection.
        var parameters = mode.OrderFields(command.Side, true);
        parameters.Add("symbol", symbol); parameters.Add("clientOrderId", clientId);
        parameters.Add("type", "LIMIT"); parameters.Add("timeInForce", "GTC");
        parameters.Add("quantity", BingXProtocol.Number(normalized));
        parameters.Add("price", BingXProtocol.Number(price));
        // The intent and the pending journal entry are both recorded before the request, so a
        // timeout or crash after sending can still be matched by client id.
        RememberIntent(clientId);
        var operation = new BingXPending { Version = 2, Mode = ObservedPositionMode,
            Direction = command.Side, Phase = OperationJournalPhase.Prepared,
            Action = "submit", Symbol = symbol, ClientId = clientId, PositionId = current.ExchangeId,
            Exit = true, ExitType = "LIMIT", ExitQuantity = BingXProtocol.Number(normalized),
            ExitPrice = BingXProtocol.Number(price) };
        SavePending(operation);
        try
        {
            using var tradingWrite = OrderCommandTrace.MeasureStage("S06");
            var result = await Request(HttpMethod.Post, "/openApi/swap/v2/trade/order",
                parameters, true, () =>
                {
                    cancellation.ThrowIfCancellationRequested();
                    if (!Armed || Permission?.Invoke() != true || disposed)
                        throw new InvalidOperationException("Trading authorization changed.");
                }).ConfigureAwait(false);
            // Latency runs from the captured input time to the reply, before any parsing.
            LastLimitExitCommandLatencyMs = clock.ElapsedMilliseconds - exitInputAt;
            var order = result.Element("order") ?? result;
            var orderId = OrderId(order);
            // Empty echoed symbol or clientOrderId values are accepted; a differing value leaves
            // the journal without a native id, so reconciliation falls back to the client id.
            if (!string.IsNullOrEmpty(orderId) &&
                (string.IsNullOrEmpty(BingXProtocol.Text(order, "symbol")) ||
                    BingXProtocol.Text(order, "symbol") == symbol) &&
                (string.IsNullOrEmpty(BingXProtocol.Text(order, "clientOrderId")) ||
                    BingXProtocol.Text(order, "clientOrderId") == clientId))
            {
                operation.OrderId = orderId; SavePending(operation);
            }
            OrderCommandTrace.Note("limit_exit_command_accepted",
                $"venue=BINGX command_latency_ms={LastLimitExitCommandLatencyMs}");
            OrderCommandTrace.StagePoint("S07", "limit_exit_ACK");
        }
        catch (BingXRejectedException rejected)
        {
            // Only an explicit rejection resolves the journal; any other exception leaves the
            // pending record in place for reconciliation.
            ResolveMarketResult(operation, $"Explicit rejection of original reducing LIMIT: {rejected.Message}", null);
            reconciledOutcome = TradingCommandOutcome.Rejected;
            Notice = rejected.Message;
            return;
        }
        using var reconciliation = OrderCommandTrace.MeasureStage("S08");
        // A false result means the fill or state could not be confirmed, so the outcome stays
        // unknown rather than being retried.
        if (!await ObserveLimitExit(operation).ConfigureAwait(false))
        {
            reconciledOutcome = TradingCommandOutcome.Unknown;
            Notice = "Reducing LIMIT accepted; result unconfirmed. Do not resend; reconcile original order.";
        }
        }
        finally
        {
            // A rejected or aborted command must not leave its one-attempt
            // probe open for an unrelated submission.
            exitInputAt = -1;
        }
    }

    /// <summary>Submits one cancellable MARKET command before generic reconciliation.</summary>
    private async Task PlaceProtectedMarketAsync(BingXOrderDraft draft,
        CancellationToken cancellation)
    {
        // Keeps an input time captured earlier; it is reset only on explicit rejection and after
        // observation.
        if (marketInputAt < 0) marketInputAt = clock.ElapsedMilliseconds;
        cancellation.ThrowIfCancellationRequested();
        if (!Armed || Permission?.Invoke() != true || disposed)
            throw new InvalidOperationException("Enable trading on the original account.");
        if (Pending is not null) throw new InvalidOperationException(
            "Resolve the previous operation first.");
        RequireNoMarketEntryExposure();
        var symbol = BingXProtocol.Symbol(draft.Symbol);
        if (!entryRules.TryGetValue(symbol, out var entryRule) || AccountSnapshot is null)
            throw new InvalidOperationException("Instrument data is loading.");
        var rule = entryRule.Contract;
        // An Unknown expected mode falls back to the currently observed mode.
        var mode = draft.ExpectedPositionMode == TradingPositionMode.Unknown ? ObservedPositionMode : draft.ExpectedPositionMode;
        // Validates the exact supported combination before command construction.
        _ = new OperationPositionIdentity(mode, draft.Long ? PositionSide.Long : PositionSide.Short);
        // Quantity, stop and take must already sit exactly on the contract precision; a take of 0
        // passes.
        if (draft.Quantity <= 0m || draft.Quantity != decimal.Round(draft.Quantity, rule.QuantityPrecision) ||
            draft.Stop <= 0m || draft.Stop != decimal.Round(draft.Stop, rule.PricePrecision) ||
            draft.Take < 0m || draft.Take != decimal.Round(draft.Take, rule.PricePrecision))
            throw new ArgumentException("Invalid captured market parameters.");
        if (draft.PreparedCommand is { } preparedCommand &&
            !preparedCommand.Intent.Context.Connection.Equals(Connection))
            throw new ArgumentException("Original account changed.");
        // The client id is fixed before the plan lookup because plans are keyed by it.
        draft.ClientId ??= "lynx" + Guid.NewGuid().ToString("N");
        var price = quoteSymbol == symbol ? Price : 0m;
        // The plan is removed before comparison, so it is used at most once, even when the
        // comparison fails.
        if (marketPlans.TryGetValue(draft.ClientId, out var plan))
        {
            marketPlans.Remove(draft.ClientId);
            if (draft.Quantity != plan.Command.Quantity || draft.Stop != plan.Command.StopLoss ||
                draft.Take != plan.Command.TakeProfit ||
                draft.Long != (plan.Command.Side == PositionSide.Long) ||
                draft.ExpectedLeverage != plan.Command.ExpectedLeverage ||
                draft.ExpectedPositionMode != plan.Command.ExpectedPositionMode)
                throw new ArgumentException("Captured market settings changed.");
            // A matching plan supplies the captured price, which replaces the live quote.
            price = plan.Price;
        }
        rule.Validate(draft.Quantity, price, draft.Stop, draft.Take,
            draft.Long, MaximumNotional?.Invoke() ?? 0m);
        // For example, quantity 2 at price 100 needs a MaximumNotional of at least 204; a missing
        // delegate counts as 0.
        if (draft.Quantity * price * 1.02m > (MaximumNotional?.Invoke() ?? 0m))
            throw new ArgumentException("Leave 2% notional headroom for market execution.");
        draft.Hedge = mode == TradingPositionMode.Hedge;
        draft.ClientId ??= "lynx" + Guid.NewGuid().ToString("N");
        RememberIntent(draft.ClientId);
        var operation = new BingXPending { Version = 2, Mode = mode,
            Direction = draft.Long ? PositionSide.Long : PositionSide.Short,
            Phase = OperationJournalPhase.Prepared, Action = "submit", Symbol = symbol,
            ClientId = draft.ClientId, Entry = true, EntryType = "MARKET",
            EntryQuantity = BingXProtocol.Number(draft.Quantity),
            EntryPrice = "0", EntryStop = BingXProtocol.Number(draft.Stop),
            EntryTake = BingXProtocol.Number(draft.Take) };
        SavePending(operation);
        try
        {
            // The delegate sits where the limit exit passes its own check and
            // repeats the cancellation, authorization and exposure checks just before sending.
            var result = await Request(HttpMethod.Post, "/openApi/swap/v2/trade/order",
                    draft.Parameters(), true, () =>
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (!Armed || Permission?.Invoke() != true || disposed)
                            throw new InvalidOperationException("Trading authorization changed.");
                        RequireNoMarketEntryExposure();
                    })
                .ConfigureAwait(false);
            // Capture the instant from which local command handling returns.
            var commandAccepted = clock.ElapsedMilliseconds;
            // Latency is taken from the marketInputAt probe.
            LastMarketCommandLatencyMs = commandAccepted - marketInputAt;
            var order = result.Element("order") ?? result;
            var orderId = OrderId(order);
            if (!string.IsNullOrEmpty(orderId) &&
                (string.IsNullOrEmpty(BingXProtocol.Text(order, "clientOrderId")) ||
                    BingXProtocol.Text(order, "clientOrderId") == operation.ClientId) &&
                (string.IsNullOrEmpty(BingXProtocol.Text(order, "symbol")) ||
                    BingXProtocol.Text(order, "symbol") == symbol))
            {
                operation.OrderId = orderId; SavePending(operation);
            }
            // Math.Max keeps the logged latency from going below zero.
            OrderCommandTrace.Note(
                "market_command_accepted",
                $"venue=BINGX command_latency_ms={Math.Max(0, commandAccepted - marketInputAt)} native_id_recorded={!string.IsNullOrEmpty(operation.OrderId)}");
            MarketPresentation("Opening");
        }
        catch (BingXRejectedException rejected)
        {
            ResolveMarketResult(operation,
                $"BingX explicitly rejected the original MARKET command: {rejected.Message}", null);
            reconciledOutcome = TradingCommandOutcome.Rejected;
            Notice = rejected.Message;
            OrderCommandTrace.Note("market_command_rejected",
                $"venue=BINGX exchange_error={rejected.Message}");
            // Clearing marketInputAt lets the next submission start a new probe.
            MarketPresentation("Rejected"); marketInputAt = -1;
            return;
        }
        using var marketReconciliation = OrderCommandTrace.MeasureStage("S08");
        // A true result from ObserveFastMarket counts as an acknowledged submission; false leaves
        // the operation for generic reconciliation.
        var filled = await ObserveFastMarket(operation).ConfigureAwait(false);
        reconciledOutcome = filled
            ? TradingCommandOutcome.Confirmed
            : TradingCommandOutcome.Unknown;
        marketInputAt = -1;
        Notice = filled
            ? "Market filled; account state synchronizing."
            : "Market accepted; execution unconfirmed. Do not resend; reconcile the original order.";
    }
}
