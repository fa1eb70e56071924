/*
 * Nested scope classes of BingXSession carry the state for closing futures positions, plus small
 * helpers for clock, fill, submit and journal checks. ClosePositionScope and MarketCloseScope both
 * check arming, permission, pending state and account state. Each then records an intent and a
 * pending journal entry and posts to closePosition with a before-send callback that repeats the
 * authorization checks. On rejection, the first refreshes and reconciles the account and rethrows,
 * while the second resolves the pending entry as rejected and returns. MarketCloseScope times from
 * closeInputAt to acknowledgement and always resets closeInputAt to -1 when it finishes.
 */
using System;
using System.Linq;

namespace TickTerminalBench.BingX {
public sealed partial class BingXSession : IDisposable {
 private sealed partial class WarmClockScope {
  public object warm;
  internal long VerifiedTimestamp() {
   // The cast fails with InvalidCastException if warm is not a NativeWarmService.
   return ((Lynx.TradingAdapters.Native.NativeWarmService)warm).VerifiedClock.Timestamp;
  }
 }

 private sealed class MarketFillScope {
  public Lynx.Trading.TradingContext context;
  public BingXSession session;
  public BingXOpenOrder[] open;
  public string dual;
  internal bool MatchesLastFill(BingXPosition p) {
   // Compares only symbol and side, so any position in the last fill's symbol and direction
   // matches, whatever its id or quantity.
   return p.Symbol == session.LastMarketFill.Symbol && p.Direction == session.LastMarketFill.Side;
  }
 }

 private sealed class SubmitScope {
  public System.Threading.CancellationToken cancellation;
  public BingXOrderDraft draft;
  public BingXSession session;
 }

 private sealed class SubmitCheckScope {
  public bool prepared;
  public SubmitScope submit;
  /// <summary>
  /// Cancellation is checked first, then entry validation with the prepared flag, then the write
  /// check labelled "submit" with a null third argument.
  /// </summary>
  internal void Validate() {
   submit.cancellation.ThrowIfCancellationRequested();
   submit.session.ValidateEntryBeforeSend(submit.draft, prepared);
   submit.session.ValidateChaseWrite("submit", submit.draft.ClientId, null, submit.draft.Price, submit.draft.Quantity);
  }
 }

 private sealed class ClosePositionScope {
  public System.Threading.CancellationToken cancellation;
  public BingXPosition position;
  public BingXSession session;
  public Lynx.Trading.TradingPositionMode expectedMode;
  public decimal? expectedQuantity;
  public string intentId;
  public Action beforeSend;

  internal async System.Threading.Tasks.Task RunAsync() {
   var match = new PositionMatch();
   match.close = this;
   cancellation.ThrowIfCancellationRequested();
   // A null position passes through the null-conditionals and is rejected by the id/symbol check
   // below with ArgumentException.
   match.id = position?.Id;
   match.symbol = position?.Symbol;
   match.direction = position?.Direction;
   if (string.IsNullOrEmpty(match.id) || string.IsNullOrEmpty(match.symbol))
    throw new ArgumentException("Select a BingX position first.");
   if (!session.Armed || session.Permission?.Invoke() != true)
    throw new InvalidOperationException("Enable trading with valid account permission first.");
   if (session.Pending != null)
    throw new InvalidOperationException("Resolve the previous operation first.");
   // The mode is captured before the clock sync and account refresh, so a mode flip during the
   // refresh is caught. An expectedMode of Unknown skips the caller's check.
   var observedMode = session.ObservedPositionMode;
   await session.SyncClock();
   await session.Account(false, false, false);
   if (observedMode != session.ObservedPositionMode || expectedMode != Lynx.Trading.TradingPositionMode.Unknown && expectedMode != observedMode)
    throw new InvalidOperationException("Position mode changed before close.");
   if (session.Hedge)
    await session.VerifyEntryMarginMode(match.symbol, false);
   // After the refresh the same id, symbol and side must still exist, and with the same quantity
   // when one was expected. For example, expected 2 and refreshed 1.5 throws.
   if (!session.Positions.Any(match.Matches))
    throw new InvalidOperationException("Position state changed. Review the refreshed list.");
   session.BatchBeforeSend?.Invoke(session.AccountSnapshot);
   // Permission and freshness are checked again because the refresh and the BatchBeforeSend
   // callback run between the first check and here.
   if (!session.Armed || session.Permission?.Invoke() != true || !session.AccountFresh)
    throw new InvalidOperationException("Trading permission or account state changed.");
   cancellation.ThrowIfCancellationRequested();
   // Without an intentId, the fallback is "lynx" followed by the 32 hex digits of a new GUID.
   session.RememberIntent(intentId ?? ("lynx" + Guid.NewGuid().ToString("N")));
   // The pending entry exists before the request, so the Pending check above blocks a second close
   // until this one is resolved.
   session.SavePending(session.NewPending("close", match.symbol, match.direction.Value, null, null, match.id, 0));
   try {
    // CheckBeforeSend is cached in beforeSend on first use and repeats the permission and
    // freshness checks just before sending.
    await session.Request(System.Net.Http.HttpMethod.Post, "/openApi/swap/v1/trade/closePosition", Params("positionId", match.id), true,
     beforeSend ?? (beforeSend = CheckBeforeSend), false, false);
   } catch (BingXRejectedException) {
    // A rejection still refreshes and reconciles before rethrowing, so the caller sees the error
    // against updated account state.
    await session.Account(true, false, false);
    await session.Reconcile();
    throw;
   }
   await session.Account(true, false, false);
   await session.Reconcile();
   // A null Pending after reconciliation means the close was confirmed, otherwise it stays open.
   session.Notice = session.Pending == null
    ? "Position closure confirmed. Tracked orphan SL/TP clean up on account refresh while trading stays enabled."
    : "Position closure pending confirmation.";
  }

  internal void CheckBeforeSend() {
   cancellation.ThrowIfCancellationRequested();
   if (!session.Armed || session.Permission?.Invoke() != true || !session.AccountFresh)
    throw new InvalidOperationException("Close permission/account changed before send.");
   session.BatchBeforeSend?.Invoke(session.AccountSnapshot);
  }
 }

 private sealed class PositionMatch {
  public string id;
  public string symbol;
  public Lynx.Trading.PositionSide? direction;
  public ClosePositionScope close;
  internal bool Matches(BingXPosition x) {
   return x.Id == id && x.Symbol == symbol && x.Direction == direction
    && (!close.expectedQuantity.HasValue || x.Quantity == close.expectedQuantity.Value);
  }
 }

 private sealed class MarketCloseScope {
  public BingXSession session;
  public System.Threading.CancellationToken cancellation;
  public Lynx.Trading.TradingCommand command;
  public string clientId;
  public Func<Lynx.Trading.AccountPosition, bool> positionFilter;
  public Action beforeSend;

  internal async System.Threading.Tasks.Task RunAsync() {
   // A negative closeInputAt means no input time was set, so timing starts now. Otherwise an
   // earlier caller-set time is kept.
   if (session.closeInputAt < 0L)
    session.SetMarketCloseInput(session.clock.ElapsedMilliseconds);
   try {
    cancellation.ThrowIfCancellationRequested();
    if (!session.Armed || session.Permission?.Invoke() != true || session.Pending != null || !command.Intent.Context.Connection.Equals(session.Connection))
     throw new InvalidOperationException("Enable the original account and reconcile pending operations first.");
    var current = session.AccountSnapshot;
    if (current == null || current.Revision != command.ExpectedAccountRevision || command.ExpectedPositionMode != session.ObservedPositionMode)
     throw new InvalidOperationException("Original position snapshot changed before close.");
    // SingleOrDefault throws if more than one position matches the filter.
    var position = current.Positions.SingleOrDefault(positionFilter ?? (positionFilter = MatchesPosition));
    if (position == null || position.Quantity <= 0m)
     throw new InvalidOperationException("Original position is unavailable.");
    session.RememberIntent(clientId);
    var pending = new BingXPending {
     Version = 2, Mode = session.ObservedPositionMode, Direction = command.Side,
     Phase = Lynx.Trading.OperationJournalPhase.Prepared, Action = "close",
     Symbol = BingXProtocol.Symbol(command.Intent.Instrument.Symbol), ClientId = clientId,
     PositionId = position.ExchangeId, ExitType = "MARKET", ExitQuantity = BingXProtocol.Number(position.Quantity)
    };
    session.SavePending(pending);
    try {
     var ack = await session.Request(System.Net.Http.HttpMethod.Post, "/openApi/swap/v1/trade/closePosition", Params("positionId", position.ExchangeId), true,
      beforeSend ?? (beforeSend = CheckAuthorization), false, true);
     // For example, input at 1200 ms and acknowledgement at 1450 ms gives a latency of 250.
     session.LastMarketCloseCommandLatencyMs = session.clock.ElapsedMilliseconds - session.closeInputAt;
     OrderCommandTrace.Note("market_close_command_accepted", "venue=BINGX command_latency_ms=" + session.LastMarketCloseCommandLatencyMs);
     OrderCommandTrace.StagePoint("S07", "market_close_ACK");
     var accepted = BingXProtocol.Text(ack, "positionId");
     // An empty positionId in the acknowledgement is accepted. A different one throws and leaves
     // the saved pending entry without an order id.
     if (!string.IsNullOrEmpty(accepted) && accepted != position.ExchangeId)
      throw new FormatException("Close ACK belongs to another position; original intent retained.");
     // The order id is read from the "order" element, or from the acknowledgement itself if that
     // element is absent, and the entry is saved again.
     pending.OrderId = OrderId(ack.Element("order") ?? ack);
     session.SavePending(pending);
    } catch (BingXRejectedException rejection) {
     // Unlike ClosePositionScope, a rejection here does not rethrow: the pending entry is resolved
     // and the outcome is set to Rejected.
     session.ResolveMarketResult(pending, "Explicit native close rejection: " + rejection.Message, null);
     session.reconciledOutcome = Lynx.Trading.TradingCommandOutcome.Rejected;
     session.Notice = rejection.Message;
     return;
    }
    using (OrderCommandTrace.MeasureStage("S08")) {
     // If execution cannot be observed, the outcome stays unknown and the notice warns against
     // resending.
     if (!await session.ObserveMarketClose(pending)) {
      session.reconciledOutcome = Lynx.Trading.TradingCommandOutcome.Unknown;
      session.Notice = "Market close accepted; execution unconfirmed. Reconcile original position; do not resend.";
     }
    }
   } finally {
    session.closeInputAt = -1L;
   }
  }

  internal bool MatchesPosition(Lynx.Trading.AccountPosition p) {
   return p.ExchangeId == command.ExchangeObjectId && p.Key.Instrument.Equals(command.Intent.Instrument) && p.Key.Side == command.Side;
  }

  internal void CheckAuthorization() {
   cancellation.ThrowIfCancellationRequested();
   // Checks disposal but not account freshness, unlike ClosePositionScope.CheckBeforeSend.
   if (!session.Armed || session.Permission?.Invoke() != true || session.disposed)
    throw new InvalidOperationException("Close authorization changed.");
  }
 }

 private sealed class JournalCoverage {
  public AccountingJournal data;
  internal bool Covers(long from, long to) {
   // A single window must span the whole range. Windows 0–50 and 51–100 together do not cover
   // 0–100.
   return data.Windows.Any(w => w.From <= from && w.Through >= to);
  }
  internal bool HasFlatBefore(long start) {
   // A flat time counts only if it falls before start inside a window reaching start. For example,
   // flat at 90, start 100 and window 80–120 gives true.
   return data.Flat.Any(t => t < start && data.Windows.Any(w => w.From <= t && w.Through >= start));
  }
 }
}
}
