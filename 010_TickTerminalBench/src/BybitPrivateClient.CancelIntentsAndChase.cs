/*
 * Client-side order maintenance for live Bybit linear trading: it confirms limit-price amends by
 * polling, keeps a saved per-account list of cancellations until each order is seen closed, and
 * runs the exchange's chase buy strategies from creation to stop. Each saved list lives in its own
 * JSON file, named from the account derived from API key and environment. Each list is reloaded
 * whenever that account changes, and a failed load or save blocks new work rather than hiding
 * exposure. Async work captures connectionGeneration and drops its result once the account
 * connection changes. MaintainCancellationIntents and MaintainChase are polled to drive retries,
 * stops and polls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class BybitPrivateClient : MonoBehaviour
    {
        /// <summary>
        /// Returns (confirmed, closed, message). It makes up to three checks about 350 ms apart.
        /// Each check first trusts local order state, then asks /v5/order/realtime, and applies the
        /// reply only if no newer update arrived while the request was in flight.
        /// </summary>
        public async Task<(bool confirmed, bool closed, string message)> ConfirmLimitAmendAsync(AmendReceipt receipt)
        {
            // A refused amend is never confirmed; closed mirrors whether the receipt was a
            // rejection.
            if (!receipt.Accepted) return (false, receipt.Rejected, receipt.Message);
            string id = receipt.Id, symbol = receipt.Symbol; int generation = receipt.Generation;
            RealOrderStateManager.RealOrderState order = FindLimitOrder(id);
            if (order == null) return (false, false, "Order unavailable");
            BybitInstrumentRules.InstrumentRule rule;
            // Allows a quarter tick of price drift, so a 0.1 tick gives 0.025. Without a rule the
            // price must match exactly.
            float tolerance = instrumentRules.TryGetRule(symbol, out rule) ? rule.TickSize * 0.25f : 0;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                await Task.Delay(350);
                // amendVersions holds the latest move version per id. A different version means a
                // newer move owns the order, so this one stops without a verdict.
                if (!amendVersions.TryGetValue(id, out int current) || current != receipt.Version ||
                    order.Status == RealOrderStateManager.RealOrderStatus.CancelRequested ||
                    !TradeStateSimulator.IsWorkingOrder(order))
                    return (false, false, "Move superseded or order closed");
                // An account switch makes any further reply belong to another connection, so the
                // move is left unconfirmed.
                if (generation != connectionGeneration)
                    return (false, false, "MOVE NOT CONFIRMED | account changed");
                // Local state may already reflect the amend from the stream, which saves a REST
                // query.
                if (AmendMatches(order, receipt, tolerance, rule.QtyStep * 0.25f) &&
                    TradeStateSimulator.IsVisibleRealLimit(order, symbol))
                    return (true, false, "LIMIT MOVED");
                string query = "category=linear&symbol=" + Uri.EscapeDataString(symbol) + "&orderLinkId=" + Uri.EscapeDataString(id);
                long stateRevision = order.StateRevision;
                Task<string> request = SendSignedAsync(HttpMethod.Get, "/v5/order/realtime", query, string.Empty);
                // Each query gets five seconds. On timeout the pending task is passed to
                // ObserveAbandonedRequestAsync and the checks end, falling through to the unconfirmed
                // result.
                if (await Task.WhenAny(request, Task.Delay(5000)) != request)
                {
                    ObserveAbandonedRequestAsync(request);
                    break;
                }
                string json = await request;
                // The state is re-checked after the await, because a newer move, a cancel request
                // or an account switch may have happened during the request.
                if (generation != connectionGeneration ||
                    !amendVersions.TryGetValue(id, out current) || current != receipt.Version ||
                    order.Status == RealOrderStateManager.RealOrderStatus.CancelRequested) break;
                // If StateRevision moved while waiting, a newer update was applied and this reply
                // may be older. It is skipped and the next check re-reads local state.
                if (order.StateRevision == stateRevision)
                {
                    if (ApplyCancellationReply(json, symbol, id))
                        return (false, true, "Order closed during move: " + order.Status);
                    if (AmendMatches(order, receipt, tolerance, rule.QtyStep * 0.25f) &&
                        order.Status != RealOrderStateManager.RealOrderStatus.CancelRequested)
                        return (true, false, "LIMIT MOVED");
                }
            }
            // Reached after three checks or a break. The order line is kept, not removed, because
            // its real price is unknown.
            return (false, false, "MOVE NOT CONFIRMED | pending line retained; check Bybit");
        }

        // A cheaper, farther limit must never become a larger order. Use the
        // largest exchange-step quantity funded by the original reservation,
        // then step down once if rounding exceeds that reservation.
        internal static float BudgetedAmendQty(double budget, float price, float currentQty, float step)
        {
            // Any non-positive, NaN or infinite input yields 0, which callers see as no affordable
            // quantity.
            if (!(budget > 0) || double.IsInfinity(budget) || !(price > 0) || float.IsInfinity(price) ||
                !(currentQty > 0) || float.IsInfinity(currentQty) || !(step > 0) || float.IsInfinity(step)) return 0;
            // decimal keeps the floor free of binary rounding. For example, budget 100, price 30,
            // current 5 and step 0.5 give min(3.333, 5) / 0.5 = 6.67, floored to 6 steps, or 3.0.
            decimal steps = Math.Floor(Math.Min((decimal)budget / (decimal)price, (decimal)currentQty) / (decimal)step);
            float qty = (float)(steps * (decimal)step);
            // Casting back to float can round up past the budget or the current size. One step is
            // then removed, never going below zero steps.
            if ((double)qty * price > budget || qty > currentQty)
                qty = (float)(Math.Max(0m, steps - 1m) * (decimal)step);
            return qty;
        }

        /// <summary>
        /// True when price is within priceTolerance and, unless the receipt's Qty is 0 or less (a
        /// price-only move), quantity is within qtyTolerance.
        /// </summary>
        internal static bool AmendMatches(RealOrderStateManager.RealOrderState order,
            AmendReceipt receipt, float priceTolerance, float qtyTolerance)
        {
            return Math.Abs(order.Price - receipt.Price) <= priceTolerance &&
                   (receipt.Qty <= 0 || Math.Abs(order.Qty - receipt.Qty) <= qtyTolerance);
        }

        /// <summary>
        /// Builds the JSON by hand with escaped strings and formatted numbers. qty, takeProfit and
        /// stopLoss are sent only when positive, so zero means the field is left out of the
        /// request.
        /// </summary>
        public static string BuildLimitAmendBody(string symbol, string id, float price,
            float tp, float sl, float qty = 0)
        {
            string body = "{\"category\":\"linear\",\"symbol\":\"" + JsonEscape(symbol) + "\"," +
                "\"orderLinkId\":\"" + JsonEscape(id) + "\",\"price\":\"" + FormatPrice(price) + "\"";
            if (qty > 0)
                body += ",\"qty\":\"" + FormatQty(qty) + "\"";
            if (tp > 0) body += ",\"takeProfit\":\"" + FormatPrice(tp) + "\"";
            if (sl > 0) body += ",\"stopLoss\":\"" + FormatPrice(sl) + "\"";
            return body + "}";
        }

        #region Persistent cancel intents
        // A network timeout is ambiguous: Bybit may have accepted the cancel and
        // the reply may have been lost. Keep the exact identity so later checks
        // either confirm removal or send another idempotent cancel.
        bool cancelLoadFailed;
        public bool HasPendingCancellation { get { LoadCancelJournal(); return cancelStorageFailed || cancelJournal.Entries.Count > 0; } }
        /// <summary>
        /// Returns the first entry's symbol, or an empty string when nothing is queued.
        /// </summary>
        public string PendingCancellationSymbol { get { LoadCancelJournal(); return cancelJournal.Entries.Count == 0 ? "" : cancelJournal.Entries[0].Symbol; } }
        /// <summary>
        /// Reloads only when the API key or environment changed. The file name comes from Sign over
        /// an environment prefix plus key, so each account and environment has a separate journal.
        /// </summary>
        void LoadCancelJournal()
        {
            if (!HasCredentials) return;
            if (cancelAccount != null && cancelKey == ApiKey && cancelEnvironment == UseTestnet) return;
            cancelKey = ApiKey; cancelEnvironment = UseTestnet;
            string account = Sign((UseTestnet ? "test:" : "main:") + ApiKey, "lynx-cancel-account");
            // If the derived account is the one already loaded, the in-memory journal and its
            // unsaved changes are kept.
            if (cancelAccount == account) return;
            cancelAccount = account;
            cancelPath = CancelJournalOverride ?? Path.Combine(Application.persistentDataPath, "TickTerminalBench", "real_trading", "cancel-" + account + ".json");
            // The journal is reset before reading, so a missing file means an empty list and a bad
            // file leaves an empty list plus the failure flag.
            cancelJournal = new CancelJournal(); cancelStorageFailed = false; cancelLoadFailed = false;
            try
            {
                if (!File.Exists(cancelPath)) return;
                CancelJournal read = JsonUtility.FromJson<CancelJournal>(File.ReadAllText(cancelPath));
                // One null list, null entry or blank id or symbol rejects the whole file instead
                // of loading part of it.
                if (read?.Entries == null) throw new InvalidDataException();
                foreach (CancelIntent intent in read.Entries)
                    if (intent == null || string.IsNullOrWhiteSpace(intent.Id) || string.IsNullOrWhiteSpace(intent.Symbol)) throw new InvalidDataException();
                cancelJournal = read;
            }
            catch (Exception error)
            {
                // Setting this flag makes HasPendingCancellation stay true until a later save
                // succeeds.
                cancelStorageFailed = true; cancelLoadFailed = true;
                Status = "CANCEL JOURNAL ERROR | " + error.GetType().Name;
            }
        }
        void SaveCancelJournal()
        {
            try
            {
                // The whole journal is rewritten on every change. A successful write clears any
                // earlier failure flag.
                AtomicUserFile.Write(cancelPath, JsonUtility.ToJson(cancelJournal));
                cancelStorageFailed = false;
            }
            catch (Exception error)
            {
                cancelStorageFailed = true;
                Status = "CANCEL JOURNAL ERROR | " + error.GetType().Name;
            }
        }
        internal void RememberCancellation(RealOrderStateManager.RealOrderState order)
        {
            // Only orders still working are recorded, since closed ones need no retry.
            if (!TradeStateSimulator.IsWorkingOrder(order)) return;
            LoadCancelJournal();
            if (cancelLoadFailed) return;
            // The exchange order id is preferred and the client link id is used only when it is
            // missing. ExchangeId records which field later queries must use.
            bool exchangeId = !string.IsNullOrEmpty(order.ExchangeOrderId);
            string id = exchangeId ? order.ExchangeOrderId : order.OrderLinkId;
            if (string.IsNullOrEmpty(id)) return;
            // Duplicates are matched on symbol, id and id kind, so repeated cancels of one order
            // add a single entry.
            foreach (CancelIntent intent in cancelJournal.Entries)
                if (intent.Symbol == order.Symbol && intent.Id == id && intent.ExchangeId == exchangeId) return;
            cancelJournal.Entries.Add(new CancelIntent { Symbol = order.Symbol, Id = id, ExchangeId = exchangeId,
                Next = ExchangeClock.MonotonicMs + 2000 });
            SaveCancelJournal();
        }
        void MaintainCancellationIntents()
        {
            LoadCancelJournal();
            // cancelBusy allows one intent in flight at a time. The first due entry in list order
            // is run and the rest wait for later calls.
            if (cancelBusy || cancelJournal.Entries.Count == 0) return;
            CancelIntent due = null;
            foreach (CancelIntent intent in cancelJournal.Entries)
                if (ExchangeClock.MonotonicMs >= intent.Next) { due = intent; break; }
            if (due != null) _ = RunCancellationIntentAsync(due);
        }
        Task<string> CancelRequest(HttpMethod method, string endpoint, string body)
        {
            // CancelTransportOverride, when set, replaces the signed HTTP call for every cancel
            // query and cancel request.
            return CancelTransportOverride == null ? SendSignedAsync(method, endpoint, body) :
                CancelTransportOverride(method, endpoint, body);
        }
        /// <summary>
        /// Checks live and historical order state. It removes the intent once the order is
        /// terminal, otherwise sends another cancel and schedules the next check. The cancel reply
        /// is not read; removal only ever follows an observed closed state.
        /// </summary>
        internal async Task RunCancellationIntentAsync(CancelIntent intent)
        {
            cancelBusy = true;
            int generation = connectionGeneration;
            // The journal reference is captured, so an account switch during the awaits, which
            // replaces cancelJournal, is detected and the old intent is not saved into the new
            // account's file.
            CancelJournal journal = cancelJournal;
            try
            {
                string query = "category=linear&symbol=" + Uri.EscapeDataString(intent.Symbol) + (intent.ExchangeId ? "&orderId=" : "&orderLinkId=") + Uri.EscapeDataString(intent.Id);
                // A filled or cancelled order can be missing from the realtime endpoint, so
                // history is checked before sending another cancel.
                foreach (string endpoint in new[] { "/v5/order/realtime", "/v5/order/history" })
                {
                    string state = await CancelRequest(HttpMethod.Get, endpoint, query);
                    // this == null uses Unity's destroyed-object comparison, so no state is
                    // touched after the component is destroyed.
                    if (this == null || generation != connectionGeneration || journal != cancelJournal) return;
                    if (ApplyCancellationReplyByIdentity(state, intent.Symbol, intent.Id, intent.ExchangeId))
                    { journal.Entries.Remove(intent); SaveCancelJournal(); return; }
                }
                if (generation != connectionGeneration || journal != cancelJournal) return;
                // If neither endpoint had the order, a cached order that is no longer working is
                // accepted as closed.
                var cached = RecoveryOrder(intent.Id, intent.ExchangeId);
                if (cached != null && !TradeStateSimulator.IsWorkingOrder(cached))
                { journal.Entries.Remove(intent); SaveCancelJournal(); return; }
                string body = "{\"category\":\"linear\",\"symbol\":\"" + JsonEscape(intent.Symbol) + "\"," +
                    "\"" + (intent.ExchangeId ? "orderId" : "orderLinkId") + "\":\"" + JsonEscape(intent.Id) + "\"}";
                // Attempts grows only when a cancel is actually sent, which lengthens the backoff
                // computed below.
                intent.Attempts++;
                ChartTelemetry.Log("cancel_intent_retry", intent.Symbol, "id=" + intent.Id +
                    " attempt=" + intent.Attempts);
                await CancelRequest(HttpMethod.Post, "/v5/order/cancel", body);
            }
            catch (Exception error)
            {
                ChartTelemetry.Log("cancel_intent_unconfirmed", intent.Symbol, error.GetType().Name);
            }
            finally
            {
                // Runs on every path, including removal. The delay is 2 s plus 1 s per attempt,
                // capped at 15 s, so 0 attempts gives 2000 ms and 3 attempts gives 5000 ms.
                intent.Next = ExchangeClock.MonotonicMs + Math.Min(15000, 2000 + intent.Attempts * 1000);
                cancelBusy = false;
            }
        }
        /// <summary>
        /// All ids share one 8-second deadline. Each id gets up to three realtime queries 350 ms
        /// apart, and the first id left unconfirmed makes the whole call false.
        /// </summary>
        async Task<bool> VerifyCancelledAsync(string symbol, string[] ids, bool exchangeId = false)
        {
            int generation = connectionGeneration;
            long deadline = ExchangeClock.MonotonicMs + 8000;
            foreach (string id in ids)
            {
                bool confirmed = false;
                for (int attempt = 0; attempt < 3 && !confirmed; attempt++)
                {
                    if (attempt > 0) await Task.Delay(350);
                    // The remaining budget also caps each query's timeout. If the first id used 6
                    // s, the next id's query waits at most 2 s.
                    int remainingMs = (int)(deadline - ExchangeClock.MonotonicMs);
                    if (remainingMs <= 0) return false;
                    if (generation != connectionGeneration) return false;
                    string query = "category=linear&symbol=" + Uri.EscapeDataString(symbol) +
                        (exchangeId ? "&orderId=" : "&orderLinkId=") + Uri.EscapeDataString(id);
                    Task<string> request = SendSignedAsync(HttpMethod.Get, "/v5/order/realtime", query, string.Empty);
                    // On timeout the pending request is passed to ObserveAbandonedRequestAsync and
                    // verification fails instead of waiting longer.
                    if (await Task.WhenAny(request, Task.Delay(Math.Min(5000, remainingMs))) != request)
                    { ObserveAbandonedRequestAsync(request); return false; }
                    string json = await request;
                    if (generation != connectionGeneration) return false;
                    confirmed = ApplyCancellationReplyByIdentity(json, symbol, id, exchangeId);
                }
                if (!confirmed) return false;
            }
            // An empty id list is never treated as verified.
            return ids.Length > 0;
        }
        bool ApplyCancellationReply(string json, string symbol, string id)
        { return ApplyCancellationReplyByIdentity(json, symbol, id, false); }

        bool ApplyCancellationReplyByIdentity(string json, string symbol, string id, bool exchangeId)
        {
            // Every reply is logged with its retCode and row count before validation. A null
            // reply, a non-zero retCode or a missing list yields false.
            CancelReply reply = JsonUtility.FromJson<CancelReply>(json);
            ChartTelemetry.Log("order_recovery", symbol, "retCode=" + (reply == null ? "null" : reply.retCode.ToString()) +
                " rows=" + (reply?.result?.list?.Length ?? 0));
            if (reply == null || reply.retCode != 0 || reply.result?.list == null) return false;
            foreach (CancelOrder row in reply.result.list)
            {
                // Only the first row matching both symbol and the chosen id field is used. That
                // row updates local order state even when it is still working.
                if (row == null || row.symbol != symbol || (exchangeId ? row.orderId : row.orderLinkId) != id) continue;
                // An unparsable qty or price becomes 0 through TryParse, and the row is still
                // applied.
                float.TryParse(row.qty, NumberStyles.Float, CultureInfo.InvariantCulture, out float qty);
                float.TryParse(row.price, NumberStyles.Float, CultureInfo.InvariantCulture, out float price);
                orderState?.ApplyOrderUpdate(row.orderLinkId, row.orderId, row.symbol, row.side, row.orderType,
                    qty, price, row.orderStatus, row.rejectReason);
                return IsTerminalCancelStatus(row.orderStatus);
            }
            return false;
        }
        public static bool IsTerminalCancelStatus(string status)
        {
            // These statuses are the ones treated as meaning the order can no longer rest on the
            // book.
            return status == "Cancelled" || status == "Filled" || status == "Rejected" ||
                status == "PartiallyFilledCanceled" || status == "Deactivated";
        }
        #endregion

        #region Native Chase provider
        public IReadOnlyList<ChaseEntry> ChaseEntries { get { LoadChaseJournal(); return chaseEntries; } }
        public bool HasChaseExposure(string symbol = null)
        {
            LoadChaseJournal();
            // A failed chase journal counts as exposure, which blocks new chases and holds up
            // quitting.
            if (chaseStorageFailed) return true;
            foreach (ChaseEntry entry in chaseEntries)
                if (entry.NeedsAttention && (symbol == null || entry.Symbol == symbol)) return true;
            return false;
        }
        /// <summary>
        /// Names the bound account's saved chase journal for read-only review; the context must
        /// be this client's own live account.
        /// </summary>
        internal LegacyStrategyReviewSource CaptureLegacyStrategyReview(Lynx.Trading.TradingContext captured)
        {
            if (!OwnsExecutionContext(captured, connectionGeneration))
                throw new InvalidOperationException("Bind the original real account before reviewing its saved strategies.");
            LoadChaseJournal();
            if (chaseAccount == null || chaseJournalPath == null)
                throw new InvalidOperationException("No saved strategy journal exists for this account.");
            return new LegacyStrategyReviewSource(captured, chaseJournalPath, chaseAccount, LegacyStrategyFileKind.Bybit);
        }
        void LoadChaseJournal()
        {
            // Follows the same per-account reload rule as the cancel journal, with its own Sign
            // label and file.
            if (!HasCredentials) return;
            if (chaseAccount != null && chaseKey == ApiKey &&
                chaseEnvironment == UseTestnet) return;
            chaseKey = ApiKey; chaseEnvironment = UseTestnet;
            string account = Sign((UseTestnet ? "test:" : "main:") + ApiKey, "lynx-chase-account");
            if (chaseAccount == account) return;
            chaseAccount = account;
            chaseJournalPath = ChaseJournalOverride ?? Path.Combine(Application.persistentDataPath,
                "TickTerminalBench", "real_trading", "chase-" + account + ".json");
            chaseEntries = new List<ChaseEntry>(); chaseStorageFailed = false;
            try
            {
                if (!File.Exists(chaseJournalPath)) return;
                ChaseJournal journal = JsonUtility.FromJson<ChaseJournal>(File.ReadAllText(chaseJournalPath));
                if (journal?.Entries == null) throw new InvalidDataException("Invalid Chase journal");
                foreach (ChaseEntry entry in journal.Entries)
                {
                    // An entry for another account rejects the whole file rather than mixing
                    // accounts.
                    if (entry == null || entry.Account != account) throw new InvalidDataException("Chase account mismatch");
                    // Settled entries are dropped on load. Restored entries are marked for stop
                    // with unknown phase, so a saved strategy is never resumed, only stopped and
                    // reconciled.
                    if (!entry.NeedsAttention) continue;
                    entry.StopRequested = true; entry.Phase = ChasePhase.Unknown;
                    entry.Message = "RECOVERING | stopping saved strategy"; chaseEntries.Add(entry);
                }
            }
            catch (Exception error)
            {
                chaseStorageFailed = true;
                Status = "CHASE BLOCKED | journal recovery failed: " + error.GetType().Name;
            }
        }
        bool SaveChaseJournal()
        {
            try
            {
                // A missing path means no journal was loaded for an account, which is reported as
                // a failure and blocks further chases.
                if (string.IsNullOrEmpty(chaseJournalPath)) throw new IOException("Chase journal unavailable");
                AtomicUserFile.Write(chaseJournalPath, JsonUtility.ToJson(new ChaseJournal { Entries = chaseEntries }));
                return true;
            }
            catch (Exception error)
            {
                chaseStorageFailed = true;
                Status = "CHASE JOURNAL ERROR | " + error.GetType().Name;
                return false;
            }
        }
        public async Task<bool> PlaceChaseAsync(string symbol, float bid, float margin, int leverage, float tp, float sl,
            ChaseSettings settings, float manualTakeProfit = 0f)
        {
            // Validation runs in order: tradability and entry setup, unresolved strategies,
            // numeric inputs (sl must be below 100), open positions, then instrument rules.
            using var trace = new OrderCommandTrace("chase_client", symbol);
            if (!CanTrade(symbol, out symbol) || !RequireEntryPrepared(symbol, leverage)) return false;
            if (HasChaseExposure()) { Status = "CHASE NOT SENT | previous strategy unresolved"; return false; }
            if (settings == null || !settings.Valid || !float.IsFinite(bid) || bid <= 0 ||
                !float.IsFinite(margin) || margin <= 0 || !float.IsFinite(tp) || tp <= 0 ||
                !float.IsFinite(sl) || sl <= 0 || sl >= 100) { Status = "CHASE NOT SENT | invalid settings/quote"; return false; }
            if (HasExchangePositions()) { Status = "CHASE NOT SENT | position already open"; return false; }
            if (!instrumentRules.TryGetRule(symbol, out var rule)) { OrderCommandTrace.Reject("instrument_rule_missing"); return false; }
            // The chase ceiling is floored to the tick. A bid of 100 with MaxRisePercent 0.5 and
            // tick 0.1 gives 100.5.
            float maxPrice = ChaseEntry.FloorPrice(bid * (1 + settings.MaxRisePercent * .01f), rule.TickSize);
            // Leverage is clamped by the instrument, then to 1 through 20. Margin 10 at 5x gives
            // notional 50.
            int risk = Mathf.Clamp(instrumentRules.ClampLeverage(symbol, leverage), 1, 20);
            float notional = margin * risk;
            if (!IsOrderNotionalLicensed(notional, out string license)) { Status = "CHASE NOT SENT | " + license; return false; }
            // Quantity is sized at the ceiling price, so even the highest chase price stays within
            // the notional. For example 50 / 100.5 ≈ 0.4975 before normalisation.
            float quantity = instrumentRules.NormalizeQty(symbol, notional / maxPrice);
            if (!instrumentRules.ValidateOrder(symbol, quantity, bid * (1 - settings.OffsetPercent * .01f), false, out license)) { Status = "CHASE NOT SENT | " + license; return false; }
            ChaseEntry entry = new ChaseEntry {
                LocalId = Guid.NewGuid().ToString("N"), Symbol = symbol, Account = chaseAccount,
                Quantity = quantity, InitialBid = bid, Price = ChaseEntry.FloorPrice(bid * (1 - settings.OffsetPercent * .01f), rule.TickSize),
                MaxPrice = maxPrice, Settings = settings.Copy(),
                ManualTakeProfit = TradeStateSimulator.ValidManualTakeProfit(manualTakeProfit, bid, true),
                TpPercent = tp, SlPercent = sl, StartedMs = ExchangeClock.UtcNowMs,
                DeadlineMs = ExchangeClock.UtcNowMs + (long)(settings.TimeoutSeconds * 1000),
                DeadlineMono = ExchangeClock.MonotonicMs + (long)(settings.TimeoutSeconds * 1000),
                Phase = ChasePhase.Submitting, Submitting = true, CreateCancellation = new CancellationTokenSource(), Message = "SENDING" };
            // The entry is saved before anything is sent, so a crash after sending still leaves a
            // record to stop. If saving fails nothing is sent.
            chaseEntries.RemoveAll(x => !x.NeedsAttention); chaseEntries.Add(entry);
            if (!SaveChaseJournal()) { entry.Phase = ChasePhase.Rejected; entry.Submitting = false;
                entry.CreateCancellation.Dispose(); entry.CreateCancellation = null; return false; }
            OrderCommandTrace.Note("chase_registered", "local=" + entry.LocalId + " qty=" +
                entry.Quantity.ToString(CultureInfo.InvariantCulture) + " price=" + entry.Price.ToString(CultureInfo.InvariantCulture) +
                " maxPrice=" + entry.MaxPrice.ToString(CultureInfo.InvariantCulture));
            int generation = connectionGeneration;
            try
            {
                // A quote older than 250 ms since StartedMs is refused before sending, and that
                // case is marked Rejected rather than Unknown.
                if (ExchangeClock.UtcNowMs - entry.StartedMs > 250)
                    throw new TradingNotSentException("Entry preparation exceeded 250ms; retry with a fresh quote");
                string json = await SendSignedAsync(HttpMethod.Post, "/v5/strategy/create", ChaseEntry.CreateBody(entry),
                    entry.LocalId, entry.CreateCancellation.Token);
                // After an account switch the result is dropped. finally still saves the entry,
                // which stays Submitting in phase.
                if (generation != connectionGeneration) return false;
                StrategyReply reply = JsonUtility.FromJson<StrategyReply>(json);
                if (reply == null) throw new InvalidDataException("Empty strategy reply");
                // The order-processing outcome was not reported. Keep the
                // prepared record and reconcile it.
                if (reply.retCode is 10000 or 10016)
                    throw new InvalidOperationException("Exchange processing outcome unknown: " + reply.retCode);
                if (reply.retCode != 0)
                {
                    entry.Phase = ChasePhase.Rejected; entry.Message = "REJECTED | " + reply.retMsg;
                    return false;
                }
                if (string.IsNullOrEmpty(reply.result?.strategyId)) throw new InvalidDataException("Missing strategy id");
                entry.StrategyId = reply.result.strategyId;
                OrderCommandTrace.Note("strategy_accepted", "local=" + entry.LocalId + " strategy=" + entry.StrategyId);
                // Only Submitting moves to Active, so a phase already set by the stream during the
                // request is kept.
                if (entry.Phase == ChasePhase.Submitting) entry.Phase = ChasePhase.Active;
                entry.Message = entry.StopRequested ? "STOP REQUESTED" : "CHASE ACTIVE";
                return true;
            }
            catch (TradingNotSentException error)
            { entry.Phase = ChasePhase.Rejected; entry.Message = "NOT SENT | " + error.Message; return false; }
            catch (Exception error)
            {
                // Any other failure, including a missing strategy id, may hide a live strategy. It
                // is marked Unknown and stop-requested so maintenance reconciles it.
                entry.Phase = ChasePhase.Unknown; entry.StopRequested = true;
                entry.Message = "UNCONFIRMED | reconciling " + error.GetType().Name;
                return false;
            }
            finally
            {
                // Runs on every path: the create token is released, the journal saved and the
                // outcome logged.
                entry.Submitting = false; entry.CreateCancellation?.Dispose(); entry.CreateCancellation = null;
                SaveChaseJournal(); Status = entry.Symbol + " | " + entry.Message;
                ChartTelemetry.Log("chase_create", entry.Symbol, "local=" + entry.LocalId + " strategy=" + entry.StrategyId + " status=" + entry.Phase);
            }
        }
        // Quote numeric strategy scalars so 64-bit counters stay strings and
        // out of Unity's floating-point JSON model.
        static string StrategyScalars(string json)
        {
            // Only bare integers directly followed by a comma or closing brace are quoted, so
            // values that are already strings are left as they are.
            return Regex.Replace(json, "\"(status|createdTimeE3|updatedTimeE3|chasePercentE4)\"\\s*:\\s*(-?[0-9]+)(?=\\s*[,}])", "\"$1\":\"$2\"");
        }
        static float ChaseFloat(string value)
        { return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) && float.IsFinite(result) ? result : 0; }
        static long ChaseLong(string value)
        { return long.TryParse(value, out long result) ? result : 0; }
        /// <summary>
        /// These two status strings are the ones treated as a finished strategy.
        /// </summary>
        static bool ChaseTerminal(string status) { return status == "3" || status == "4"; }
        static bool ChaseIdentity(ChaseEntry e, StrategyRow r)
        {
            // A row matches only as a buy chase in UTA_USDT, not reduce-only, with size and
            // ceiling within a relative 1e-6 tolerance. Its createdTimeE3 must fall 1 s before to
            // 10 s after StartedMs, so a start of 1,000,000 accepts 999,000 to 1,010,000.
            return r != null && r.category == "UTA_USDT" && r.strategyType == "chaseOrder" &&
                r.symbol == e.Symbol && r.side == "Buy" && !r.reduceOnly &&
                Math.Abs(ChaseFloat(r.size) - e.Quantity) <= Math.Max(1e-8f, e.Quantity * 1e-6f) &&
                Math.Abs(ChaseFloat(r.maxChasePrice) - e.MaxPrice) <= Math.Max(1e-10f, e.MaxPrice * 1e-6f) &&
                ChaseLong(r.createdTimeE3) >= e.StartedMs - 1000L &&
                ChaseLong(r.createdTimeE3) <= e.StartedMs + 10000L;
        }
        void ApplyStrategyRow(ChaseEntry e, StrategyRow row)
        {
            // Rows for settled entries, another strategy id or another symbol are ignored.
            if (!e.Pending || row == null || row.strategyId != e.StrategyId || row.symbol != e.Symbol) return;
            long revision = ChaseLong(row.updatedTimeE3);
            // Older revisions are dropped. An equal revision is applied again.
            if (revision < e.Revision) return;
            e.Revision = revision;
            float price = ChaseFloat(row.chaseOrderPrice);
            // A zero or missing price keeps the last known price, and the executed size never
            // decreases.
            if (price > 0) e.Price = price;
            e.ExecutedQuantity = Math.Max(e.ExecutedQuantity, ChaseFloat(row.executedSize));
            // Once any fill is known, only stop and reconcile.
            if (e.ExecutedQuantity > 0) e.StopRequested = true;
            if (ChaseTerminal(row.status)) { e.Phase = ChasePhase.Stopping; e.Message = "VERIFYING CHILD ORDERS"; }
            else if (!e.StopRequested && e.Pending) { e.Phase = ChasePhase.Active; e.Message = "CHASE ACTIVE"; }
            // Clearing NextPoll makes the next maintenance pass poll the strategy at once.
            e.NextPoll = 0;
        }

        // Hot-loop private event. Verify the strategy ID before updating the entry.
        public void ApplyChaseStream(string json)
        {
            // Stream rows are ignored while trading is disabled. Otherwise the journal is loaded
            // first so restored entries can match.
            if (!TradingEnabled) return;
            LoadChaseJournal();
            StrategyStream stream = JsonUtility.FromJson<StrategyStream>(StrategyScalars(json));
            if (stream?.data == null) return;
            // Every row is compared with every entry that has a strategy id, and only exact id
            // matches are applied.
            foreach (StrategyRow row in stream.data)
                foreach (ChaseEntry entry in chaseEntries)
                    if (!string.IsNullOrEmpty(entry.StrategyId) && row.strategyId == entry.StrategyId)
                        ApplyStrategyRow(entry, row);
        }
        public void RequestStopChases(string symbol = null)
        {
            // While this block is set, stop requests are not recorded.
            if (LegacyFinancialExecutionBlocked) return;
            LoadChaseJournal();
            foreach (ChaseEntry entry in chaseEntries)
                if (entry.Pending && (symbol == null || entry.Symbol == symbol))
                { entry.StopRequested = true; entry.CreateCancellation?.Cancel(); entry.Message = "STOP REQUESTED"; entry.NextStop = 0; }
            if (chaseEntries.Count > 0) SaveChaseJournal();
            // Maintenance runs at once so stops are sent without waiting for the next tick.
            MaintainChase();
        }
        bool StopChaseBeforeQuit()
        {
            // Returns true when quitting may proceed. Otherwise it requests stops and lets
            // MaintainChase quit once no exposure remains. A failed journal lets the quit go
            // ahead.
            if (LegacyFinancialExecutionBlocked || !HasChaseExposure() || chaseStorageFailed) return true;
            chaseQuitRequested = true; RequestStopChases();
            Status = "EXIT WAITING | stopping Chase and confirming protection";
            return false;
        }
        void MaintainChase()
        {
            if (LegacyFinancialExecutionBlocked) return;
            if (TrainingSession.Enabled || !TradingEnabled || !HasCredentials) return;
            LoadChaseJournal();
            // The quit deferred by StopChaseBeforeQuit happens here, once every entry is settled.
            if (chaseQuitRequested && !HasChaseExposure()) { Application.Quit(); return; }
            long now = ExchangeClock.UtcNowMs;
            foreach (ChaseEntry entry in chaseEntries)
            {
                if (!entry.NeedsAttention) continue;
                // A pending chase is forced to stop past its deadline, when any position is open,
                // or when the private socket is not execution-ready. Deadlines use the monotonic
                // clock when set and otherwise fall back to Expired(now).
                if (entry.Pending && ((entry.DeadlineMono > 0 ? ExchangeClock.MonotonicMs >= entry.DeadlineMono :
                    entry.Expired(now)) || HasExchangePositions() ||
                    (privateWebSocket != null && !privateWebSocket.IsExecutionReady))) entry.StopRequested = true;
                // A stop decided during creation aborts the in-flight create request.
                if (entry.StopRequested && entry.Submitting) entry.CreateCancellation?.Cancel();
                var position = ChasePosition(entry.Symbol);
                // A long position for the symbol triggers protection, with Protecting and
                // NextProtect keeping at most one attempt in flight.
                if (position != null && position.Size > 0 && position.Side == "Buy")
                {
                    entry.SawPosition = true;
                    if (!entry.Protected && !entry.Protecting && now >= entry.NextProtect) _ = ProtectChaseAsync(entry, position);
                }
                // Stop and poll run only after creation returns. Stopping and Polling keep each to
                // one request at a time, and NextStop and NextPoll space retries.
                if (entry.Pending && !entry.Submitting)
                {
                    if (entry.StopRequested && !string.IsNullOrEmpty(entry.StrategyId) && !entry.Stopping && now >= entry.NextStop) _ = StopChaseAsync(entry);
                    if (!entry.Polling && now >= entry.NextPoll) _ = PollChaseAsync(entry);
                }
            }
        }
        RealOrderStateManager.RealPositionState ChasePosition(string symbol)
        {
            // Linear scan returning the first position for the symbol, or null when no order state
            // exists.
            if (orderState != null)
                foreach (var position in orderState.Positions) if (position.Symbol == symbol) return position;
            return null;
        }
        async Task StopChaseAsync(ChaseEntry e)
        {
            // Stopping marks the request in flight so MaintainChase does not send a second stop.
            e.Stopping = true; e.Phase = ChasePhase.Stopping; e.Message = "STOPPING CHASE";
            int generation = connectionGeneration;
            try
            {
                string body = "{\"strategyId\":\"" + JsonEscape(e.StrategyId) + "\"}";
                string json = await SendSignedAsync(HttpMethod.Post, "/v5/strategy/stop", body, e.LocalId);
                // After an account switch the reply is ignored, but finally still schedules the
                // retry and saves.
                if (generation != connectionGeneration) return;
                // An accepted stop does not settle the entry. Later polls or stream rows confirm
                // the strategy finished.
                e.Message = IsBybitOk(json) ? "STOP ACCEPTED | verifying" : "STOP NOT CONFIRMED | retrying";
            }
            catch (Exception error)
            { if (e.Pending) { e.Phase = ChasePhase.Unknown; e.Message = "STOP UNCONFIRMED | " + error.GetType().Name; } }
            finally { e.Stopping = false; e.NextStop = ExchangeClock.UtcNowMs + 2000; e.NextPoll = 0; SaveChaseJournal(); }
        }
        #endregion
    }
}
