/*
 * Unity component for a linear-contract account. It checks journaled order amendments against
 * exchange orders and sends stop-loss or take-profit changes for one-way positions. Each change is
 * reserved in a file-backed intent journal before it is sent and is later confirmed from account
 * snapshots. It also reads ask prices and wallet balances, rejecting stale replies, warms the
 * order HTTP clients, and runs periodic upkeep from Update. State shared across these paths
 * includes orderState, the journals, routedEntryBusy, the generation counters and Wallet. Awake
 * must bind the sibling components and load credentials before Configure switches account or mode.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;
using UnityEngine;

namespace TickTerminalBench
{
    public sealed partial class BybitPrivateClient : MonoBehaviour
    {
        /// <summary>
        /// Walks every pending entry in the move journal and looks up its exchange order. An entry
        /// is applied and completed only once the order is terminal or already shows the journaled
        /// limit price and quantity; otherwise it stays pending for a later pass. A thrown
        /// exception ends the whole pass.
        /// </summary>
        private async Task ReconcileRoutedMoves(BybitAccountReader reader, TradingContext context, Action check, Action revised)
        {
            // With no journal file on disk there is nothing pending, and the journal is not
            // opened.
            if (!HasMoveJournal) return;
            TradingIntentJournal journal = MoveJournal();
            foreach (var pending in journal.Pending())
            {
                string target = journal.Target(pending.Key);
                (decimal Price, decimal Quantity)? terms = journal.Amendment(pending.Key);
                // An entry without a target order id or amendment terms cannot be matched to
                // anything, so the pass fails instead of guessing an outcome.
                if (string.IsNullOrEmpty(target) || terms == null) throw new IOException("Incomplete amendment journal.");
                // A null result means the order was not found; the entry stays pending.
                XElement order = await reader.FindIntent(context, pending.Value, target, true);
                if (order == null) continue;
                // Runs after the awaited lookup and before any local or journal change, so a
                // callback that throws stops this entry with nothing applied.
                check();
                AccountOrder parsed = BybitAccountReader.ParseOrder(order, context);
                bool terminal = parsed.NativeStatus == "Filled" || parsed.NativeStatus == "Cancelled" ||
                    parsed.NativeStatus == "PartiallyFilledCanceled" || parsed.NativeStatus == "Deactivated" ||
                    parsed.NativeStatus == "Rejected";
                // Exact decimal match, e.g. journal terms (100.5, 2) match a Limit order priced
                // 100.5 with quantity 2; any other price, quantity or type leaves amended false.
                bool amended = parsed.OrderType == "Limit" && parsed.Price == terms.Value.Price && parsed.Quantity == terms.Value.Quantity;
                // An open order that does not yet show the new terms is left pending.
                if (!terminal && !amended) continue;
                var local = orderState.Orders.FirstOrDefault(o => o.ExchangeOrderId == target && o.Symbol == pending.Value);
                // Folds the two exchange cancel variants into Cancelled so the value can be
                // compared with the local status enum name.
                string nativeStatus = parsed.NativeStatus == "PartiallyFilledCanceled" || parsed.NativeStatus == "Deactivated" ? "Cancelled" : parsed.NativeStatus;
                // A local order already Filled, Cancelled or Rejected must agree with the exchange
                // status; e.g. local Filled against exchange Cancelled, or against a non-terminal
                // status, throws.
                if (local != null && (local.Status == RealOrderStateManager.RealOrderStatus.Filled || local.Status == RealOrderStateManager.RealOrderStatus.Cancelled || local.Status == RealOrderStateManager.RealOrderStatus.Rejected) && local.Status.ToString() != nativeStatus) throw new InvalidOperationException("Amendment recovery contradicts terminal state.");
                if (parsed.OrderType != "Limit") throw new System.FormatException("Amendment target changed type.");
                // Quantity and price are read from the raw element as floats for the local order
                // store, not taken from the decimal terms.
                float qty = BybitAccountReader.StateNumber(order, "qty");
                float price = BybitAccountReader.StateNumber(order, "price");
                bool reduceOnly = BybitAccountReader.OptionalFlag(order, "reduceOnly");
                bool closeOnTrigger = BybitAccountReader.OptionalFlag(order, "closeOnTrigger");
                // The unmapped native status is passed here, even though the mapped one was used
                // for the comparison above.
                orderState.ApplyOrderUpdate(parsed.ClientId, target, pending.Value, parsed.Side, parsed.OrderType, qty, price, parsed.NativeStatus, "Reconciled amendment");
                orderState.SetOrderProtection(parsed.ClientId, target, reduceOnly, closeOnTrigger);
                // Succeeded only when the order is still open and shows the new terms; a terminal
                // order is recorded as Rejected even if its terms match.
                journal.Complete(pending.Key, pending.Value, amended && !terminal ? TradingCommandOutcome.Confirmed : TradingCommandOutcome.Rejected);
                revised();
            }
        }

        /// <summary>
        /// Clearing the path forces the next ProtectionJournal call to open a fresh instance.
        /// </summary>
        private void CloseRoutedProtectionJournal()
        {
            routedProtection?.Dispose();
            routedProtection = null;
            routedProtectionPath = null;
        }

        /// <summary>
        /// Opens the protection journal lazily inside the bound account journal directory and
        /// throws when no directory is bound.
        /// </summary>
        private TradingIntentJournal ProtectionJournal()
        {
            string directory = orderState?.AccountJournalDirectory;
            if (directory == null) throw new IOException("Account journal is not bound.");
            string path = Path.Combine(directory, "routed-protection.tsv");
            // When the account directory changes, the old journal is disposed first, so only one
            // protection journal instance is open at a time.
            if (path != routedProtectionPath) { CloseRoutedProtectionJournal(); routedProtection = new TradingIntentJournal(path); routedProtectionPath = path; }
            return routedProtection;
        }
        /// <summary>
        /// Checks for the file on disk without opening the journal, so read-only checks do not
        /// depend on ProtectionJournal.
        /// </summary>
        private bool HasProtectionJournal => orderState?.AccountJournalDirectory != null && File.Exists(Path.Combine(orderState.AccountJournalDirectory, "routed-protection.tsv"));
        private bool HasPendingRoutedProtection => HasProtectionJournal && ProtectionJournal().HasUnresolved;
        private bool RecordedProtection(string id) => HasProtectionJournal && ProtectionJournal().Contains(id);

        /// <summary>
        /// Validates a single stop-loss or take-profit change against the position, instrument
        /// rules and live quote, reserves it in the protection journal, then posts it. It never
        /// returns Succeeded: a sent change stays Submitting until ReconcileRoutedProtection sees
        /// it confirmed in a snapshot.
        /// </summary>
        internal async Task<TradingCommandResult> ExecuteProtectionCommandAsync(TradingCommand command, int generation, AccountPosition position, ExecutionBook book, CancellationToken cancellation)
        {
            TradingCommandResult Outcome(TradingCommandOutcome outcome, string message) => new TradingCommandResult(command.Intent, outcome, message);
            TradingCommandResult Rejected(string message) => Outcome(TradingCommandOutcome.Rejected, message);
            cancellation.ThrowIfCancellationRequested();
            // Refuses while another routed entry, mutation or reconciliation is in progress, or
            // when the context or generation no longer belongs to this client.
            if (routedEntryBusy || pendingMutationRequests > 0 || accountReconciliationBusy || !OwnsExecutionContext(command.Intent.Context, generation))
                return Rejected("Bybit account changed or is busy.");
            // The symbol CanTrade resolves must equal the command's symbol exactly.
            if (!CanTrade(command.Intent.Instrument.Symbol, out string symbol) || symbol != command.Intent.Instrument.Symbol)
                return Rejected(Status);
            bool stop = command.Kind == TradingCommandKind.SetStopLoss;
            if (!stop && command.Kind != TradingCommandKind.SetTakeProfit) return Rejected("Unsupported protection command.");
            // Exactly one level may be set, e.g. a StopLoss command needs TakeProfit, Quantity,
            // Price and ExpectedLeverage all zero.
            if (command.Quantity != 0m || command.Price != 0m || command.ExpectedLeverage != 0 || (stop ? command.TakeProfit : command.StopLoss) != 0m)
                return Rejected("Protection changes one level only; size and leverage must be omitted.");
            decimal price = stop ? command.StopLoss : command.TakeProfit;
            // A zero price would mean removing the level, which this path refuses.
            if (price <= 0m || !Representable(price)) return Rejected("An exact positive protection price is required; removal is not supported.");
            // Only a one-way position (exchange id symbol plus ":0") that still matches the
            // command's context, instrument, side and id, with an open time and positive size,
            // qualifies.
            if (position == null || !position.Key.Context.Equals(command.Intent.Context) || !position.Key.Instrument.Equals(command.Intent.Instrument) ||
                position.Key.Side != command.Side || position.ExchangeId != command.ExchangeObjectId || position.ExchangeId != symbol + ":0" ||
                position.OpenedAt == null || position.OpenedAt <= 0L || position.Quantity <= 0m)
                return Rejected("An identified one-way position lifecycle is required.");
            // Null levels mean the current protection is unknown; a zero level is treated below as
            // not set.
            if (position.StopLoss == null || position.TakeProfit == null)
                return Rejected("Position protection metadata is incomplete.");
            // The price must be a whole number of ticks, e.g. tick size 0.5 accepts 100.5 but
            // rejects 100.25 (remainder 0.25).
            if (instrumentRules == null || !instrumentRules.IsFresh(symbol, UseTestnet) || !instrumentRules.TryGetRule(symbol, out var rule) || price % (decimal)rule.TickSize != 0m)
                return Rejected("Fresh instrument rules and an exact price increment are required.");
            bool isLong = command.Side == PositionSide.Long;
            if (book == null || !book.Instrument.Equals(command.Intent.Instrument) || !book.Quote(false, 0d, false, false, out float bestBid, out _, out _) ||
                !book.Quote(true, 0d, false, false, out float bestAsk, out _, out _))
                return Rejected("A fresh quote from the selected exchange is required.");
            // A long stop must be below the best bid and a long take-profit above the best ask;
            // shorts mirror this. E.g. a long with bid 100 rejects a stop at 101.
            if (stop ? isLong ? price >= (decimal)bestBid : price <= (decimal)bestAsk
                     : isLong ? price <= (decimal)bestAsk : price >= (decimal)bestBid)
                return Rejected("Protection price is on the wrong side of the current market.");
            // The new level may not cross the opposite existing level, e.g. a long with
            // take-profit 110 rejects a stop at 111; an opposite level of zero skips the check.
            if (stop ? position.TakeProfit > 0m && (isLong ? price >= position.TakeProfit : price <= position.TakeProfit)
                     : position.StopLoss > 0m && (isLong ? price <= position.StopLoss : price >= position.StopLoss))
                return Rejected("Protection levels cross.");
            string id = BybitExecutionAdapter.ClientId(command.Intent);
            // Builds a target such as SL_Long_0_42 from kind, side, position index and open time;
            // ReconcileRoutedProtection parses exactly this four-part format back.
            string key = (stop ? "SL" : "TP") + "_" + command.Side + "_0_" + position.OpenedAt.Value.ToString(CultureInfo.InvariantCulture);
            bool reserved = false;
            TradingIntentJournal journal = null;
            // Makes the busy check above refuse concurrent commands until the finally block clears
            // the flag.
            routedEntryBusy = true;
            // TradingNotSentException completes a reserved entry as Rejected; any other failure
            // after reservation leaves it pending as Submitting, with no retry. The finally block
            // always clears the busy flag and zeroes nextAccountReconciliation.
            try
            {
                // An id already known to any other routed journal is refused before anything is
                // reserved or sent.
                if (HasPendingRoutedEntry || RoutedJournal().Contains(id) || CancellationJournal().Contains(id) || RecordedMove(id))
                    return Outcome(TradingCommandOutcome.Unknown, "Resolve previous commands or use a new intent ID.");
                journal = ProtectionJournal();
                cancellation.ThrowIfCancellationRequested();
                // Records the id, symbol, target key and (price, position quantity) before the
                // request, so a failure after sending still leaves a pending record to reconcile.
                if (!journal.TryReserve(id, symbol, key, (price, position.Quantity)))
                    return Outcome(TradingCommandOutcome.Unknown, "Protection intent already recorded; no request sent.");
                reserved = true;
                // Full-position protection, triggered by last price, that executes as a market
                // order.
                string body = "{\"category\":\"linear\",\"symbol\":\"" + JsonEscape(symbol) + "\",\"positionIdx\":0,\"tpslMode\":\"Full\",\"" +
                    (stop ? "stopLoss" : "takeProfit") + "\":\"" + DecimalNumber(price) + "\",\"" + (stop ? "slTriggerBy" : "tpTriggerBy") + "\":\"LastPrice\",\"" +
                    (stop ? "slOrderType" : "tpOrderType") + "\":\"Market\"}";
                string response = await SendSignedAsync(HttpMethod.Post, "/v5/position/trading-stop", body, "", cancellation);
                // If the account or generation changed during the await, the reply is not
                // interpreted and the journal entry stays pending.
                if (!OwnsExecutionContext(command.Intent.Context, generation))
                    return Outcome(TradingCommandOutcome.Unknown, "Reconcile protection on the original account.");
                TradingCommandOutcome acknowledgement = ParseEntryAcknowledgement(response, "");
                // Only an explicit rejection completes the entry; every other acknowledgement
                // waits for snapshot confirmation.
                if (acknowledgement == TradingCommandOutcome.Rejected) { journal.Complete(id, symbol, TradingCommandOutcome.Rejected); return Rejected("Bybit refused protection change."); }
                return Outcome(TradingCommandOutcome.Unknown, "Protection sent; waiting for position and protective order confirmation.");
            }
            catch (TradingNotSentException) { if (reserved) journal.Complete(id, symbol, TradingCommandOutcome.Rejected); return Rejected("Protection request was not sent."); }
            catch (Exception) { return Outcome(reserved ? TradingCommandOutcome.Unknown : TradingCommandOutcome.Rejected, reserved ? "Protection requires reconciliation; no automatic retry." : "Protection request was not sent."); }
            finally { routedEntryBusy = false; nextAccountReconciliation = 0d; }
        }

        /// <summary>
        /// Completes pending protection entries as Succeeded once a snapshot shows them in effect.
        /// Entries that do not match stay pending; nothing here completes one as rejected.
        /// </summary>
        private void ReconcileRoutedProtection(TradingAccountSnapshot snapshot)
        {
            if (!HasProtectionJournal) return;
            TradingIntentJournal journal = ProtectionJournal();
            foreach (var pending in journal.Pending())
            {
                // A missing target becomes an empty string and fails the four-part check below.
                string[] parts = (journal.Target(pending.Key) ?? "").Split('_');
                (decimal Price, decimal Quantity)? terms = journal.Amendment(pending.Key);
                // NumberStyles.None rejects signs and whitespace, so the open time must be plain
                // digits and positive.
                if ((parts.Length != 4) || (parts[0] != "SL" && parts[0] != "TP") || (parts[1] != "Long" && parts[1] != "Short") ||
                    parts[2] != "0" || !long.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out long opened) || opened <= 0L || terms == null)
                    throw new IOException("Invalid protection journal target.");
                PositionSide side = parts[1] == "Long" ? PositionSide.Long : PositionSide.Short;
                var instrument = new InstrumentKey(snapshot.Context.Connection.Venue, "LINEAR", pending.Value);
                // Requires the same position lifecycle: a position reopened with a different
                // OpenedAt no longer matches, and the entry stays pending.
                var position = snapshot.Positions.FirstOrDefault(p => p.Key.Instrument.Equals(instrument) && p.ExchangeId == pending.Value + ":0" &&
                    p.Key.Side == side && p.OpenedAt == opened && p.Quantity > 0m);
                if (position == null) continue;
                // Both the position level and a matching untriggered, unfilled, reduce-only market
                // stop order on the opposite side (Sell for a long) must show the journaled price.
                // The order must cover the position's current quantity, not the journaled one.
                if (((parts[0] == "SL" ? position.StopLoss : position.TakeProfit) == terms.Value.Price) &&
                    snapshot.Orders.Any(o => o.Instrument.Equals(instrument) && o.Side == (side == PositionSide.Long ? "Sell" : "Buy") && o.NativeStatus == "Untriggered" && o.OrderType == "Market" &&
                        o.ReduceOnly == true && o.TriggerBy == "LastPrice" && o.Quantity == position.Quantity && o.FilledQuantity == 0m &&
                        o.StopOrderType == (parts[0] == "SL" ? "StopLoss" : "TakeProfit") && o.TriggerPrice == terms.Value.Price))
                    journal.Complete(pending.Key, pending.Value, TradingCommandOutcome.Confirmed);
            }
        }

        /// <summary>
        /// Unsigned public ticker read with an 8-second timeout; the signed-request clock supplies
        /// the freshness reference.
        /// </summary>
        public async Task<float> ReadSizingPriceAsync(string symbol)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var response = await Http.GetAsync(BaseUrl() + "/v5/market/tickers?category=linear&symbol=" + Uri.EscapeDataString(symbol), timeout.Token);
            response.EnsureSuccessStatusCode();
            return ParseSizingPrice(await response.Content.ReadAsStringAsync(), symbol, SignedTimestampMs());
        }

        /// <summary>
        /// Accepts only a successful linear reply for exactly the requested symbol, timestamped
        /// between 5 s ahead and 15 s behind nowMs, and returns its ask1Price. E.g. nowMs 100000
        /// with time 84000 is 16000 ms old and throws.
        /// </summary>
        public static float ParseSizingPrice(string json, string symbol, long nowMs)
        {
            SizingTickerReply reply = JsonUtility.FromJson<SizingTickerReply>(json);
            if (reply == null || reply.retCode != 0 || reply.time <= 0L || nowMs - reply.time > 15000L || nowMs - reply.time < -5000L || reply.result?.category != "linear" ||
                reply.result.list == null || reply.result.list.Length != 1 || reply.result.list[0]?.symbol != symbol ||
                !SizingNumber(reply.result.list[0].ask1Price, out double price) || price <= 0.0 || price > float.MaxValue)
                throw new InvalidOperationException("Fresh Bybit sizing price unavailable. Retry calculation.");
            return (float)price;
        }

        // Sends a lightweight real request. No orders, keys or secrets.
        private void WarmTransportConnections()
        {
            // Skipped while legacy execution is blocked, outside play mode, or when a transport
            // override is set.
            if (LegacyFinancialExecutionBlocked) return;
            if (!Application.isPlaying || TransportOverride != null) return;
            string url = BaseUrl() + "/v5/market/time";
            // Both warmups are started without awaiting and share the current account token, so
            // InvalidateTransportAccount cancels them.
            var accountToken = accountRequests.Token; WarmConnectionAsync(OrderHttp, TradingWorker.Shared, url, accountToken); WarmConnectionAsync(UrgentHttp, TradingWorker.Urgent, url, accountToken);
        }

        /// <summary>
        /// Runs on the given worker with a 3-second limit linked to the account token; any failure
        /// is only logged.
        /// </summary>
        private static async Task WarmConnectionAsync(HttpClient http, TradingWorker worker, string url, CancellationToken account)
        {
            try
            {
                await worker.Run(async () =>
                {
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(account))
                    {
                        timeout.CancelAfter(3000);
                        using (var response = await http.GetAsync(url, timeout.Token))
                        {
                            await response.Content.ReadAsStringAsync();
                            return response.IsSuccessStatusCode;
                        }
                    }
                }, false);
            }
            catch (Exception error) { ChartTelemetry.LogWorker("order_transport_warmup", "", "failed=" + error.GetType().Name); }
        }

        /// <summary>
        /// Zeroing the poll time lets Update start a new wallet read on its next pass.
        /// </summary>
        private void ResetWallet() { Wallet.Reset(); nextWalletPoll = 0d; }
        private void OnDisable() { exchangeSessionObserver?.Clear(); ResetWallet(); }

        /// <summary>
        /// Per frame: observe the session, maintain reconciliation, retry a dropped connection,
        /// recover execution. Then, only while connected with credentials, poll the wallet, and
        /// only with trading enabled run chase, order recovery, cancellation intents and catalog
        /// upkeep.
        /// </summary>
        private void Update()
        {
            if (LegacyFinancialExecutionBlocked) return;
            ObserveExchangeSession();
            MaintainAccountReconciliation();
            // Retries are rate-limited by nextConnectionRetry and never overlap because of
            // connectionTestBusy.
            if (!TrainingSession.Enabled && TradingEnabled && HasCredentials && !IsConnected && IsRealTradingLicensed() && !connectionTestBusy &&
                Time.realtimeSinceStartupAsDouble >= nextConnectionRetry)
            {
                TestConnectionAsync();
            }
            if (!TrainingSession.Enabled && IsConnected && HasCredentials) MaintainExecutionRecovery();
            if (TrainingSession.Enabled || !IsConnected || !HasCredentials) return;

            // A request already in flight for the current wallet generation blocks a second one.
            if (!NativeAccountReadsOwned && Time.realtimeSinceStartupAsDouble >= nextWalletPoll && walletRequestGeneration != Wallet.Generation) RefreshWalletAsync();
            if (!TradingEnabled) return;
            MaintainChase();
            MaintainOrderRecovery();
            MaintainCancellationIntents();
            instrumentRules?.MaintainCatalog(UseTestnet);
        }

        /// <summary>
        /// Reads the USDT unified wallet for the current Wallet generation and applies it only if
        /// the client is still live and connected afterwards; any failure marks that generation
        /// failed.
        /// </summary>
        private async Task RefreshWalletAsync()
        {
            int generation = Wallet.Generation;
            walletRequestGeneration = generation;
            // The next poll is scheduled 5 s after this one starts, whatever its outcome.
            nextWalletPoll = Time.realtimeSinceStartupAsDouble + 5d;
            try
            {
                Task<string> request = SendSignedAsync(HttpMethod.Get, "/v5/account/wallet-balance", "accountType=UNIFIED&coin=USDT");
                // After 10 s the request is abandoned but still awaited in the background, so its
                // eventual exception is observed.
                if (await Task.WhenAny(request, Task.Delay(10000)) != request) { ObserveAbandonedRequestAsync(request); throw new TimeoutException(); }
                (double balance, double equity) = ParseDisplayWallet(await request, SignedTimestampMs());
                // Rechecks after the await, including the Unity destroyed-object comparison,
                // before applying the balance.
                if (this != null && !TrainingSession.Enabled && IsConnected && HasCredentials) Wallet.Apply(generation, balance, equity, Time.realtimeSinceStartupAsDouble);
            }
            catch (Exception) { Wallet.Fail(generation); }
            finally { if (walletRequestGeneration == generation) walletRequestGeneration = -1; }
        }

        /// <summary>
        /// Swallows the abandoned request's result or exception.
        /// </summary>
        private static async Task ObserveAbandonedRequestAsync(Task<string> request)
        {
            try { await request; } catch (Exception) { }
        }

        /// <summary>
        /// Returns (walletBalance minus spotBorrow, equity) for USDT from a reply timestamped
        /// within the same 5 s ahead / 15 s behind window. E.g. balance 1000 and borrow 50 give
        /// available 950. An empty coin array yields (0, 0), but a non-empty array without USDT
        /// throws.
        /// </summary>
        public static (double Available, double Equity) ParseDisplayWallet(string json, long nowMs)
        {
            // Requires the coin array key in the raw text before JsonUtility parses it.
            if (string.IsNullOrEmpty(json) || !Regex.IsMatch(json, "\"coin\"\\s*:\\s*\\[")) throw new InvalidOperationException("Wallet coin array is missing.");
            SizingWalletReply reply = JsonUtility.FromJson<SizingWalletReply>(json);
            // A null reply gets the largest age so it fails the window check.
            long age = reply == null ? long.MaxValue : nowMs - reply.time;
            if (reply == null || reply.retCode != 0 || reply.time <= 0L || age < -5000L || age > 15000L || reply.result?.list == null || reply.result.list.Length != 1)
                throw new InvalidOperationException("Fresh wallet is unavailable.");
            SizingCoin[] coins = reply.result.list[0].coin;
            if (coins == null) throw new InvalidOperationException("Wallet data is missing.");
            SizingCoin coin = Array.Find(coins, c => c != null && c.coin == "USDT");
            if (coin == null && coins.Length == 0) return (0d, 0d);
            if (coin == null || !SizingNumber(coin.walletBalance, out double wallet) || !SizingNumber(coin.equity, out double equity)) throw new InvalidOperationException("USDT wallet is invalid.");
            double borrow = 0d;
            if (!string.IsNullOrEmpty(coin.spotBorrow) && !SizingNumber(coin.spotBorrow, out borrow)) throw new InvalidOperationException("USDT borrow is invalid.");
            return (wallet - borrow, equity);
        }

        /// <summary>
        /// Either flag disables Update, warmup and the maintenance paths that test it.
        /// </summary>
        internal bool LegacyFinancialExecutionBlocked => contractExecutionAtCreation || nativeExecutionOwnerActive;

        /// <summary>
        /// Swaps in a new token source before cancelling the old one, so requests issued afterwards
        /// are not cancelled.
        /// </summary>
        private void InvalidateTransportAccount()
        {
            CancellationTokenSource old = accountRequests; accountRequests = new CancellationTokenSource(); old.Cancel();
        }

        private HttpClient Transport { get { return TransportOverride ?? Http; } }

        public bool TradingEnabled { get; private set; }
        /// <summary>
        /// Both values must contain non-whitespace characters.
        /// </summary>
        public bool HasCredentials { get { return !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(ApiSecret); } }
        public bool IsConnected { get; private set; }
        /// <summary>
        /// Every status change is also written to the order command trace.
        /// </summary>
        public string Status { get { return statusValue; } private set { statusValue = value; OrderCommandTrace.Note("client_status", value); } }
        public string ModeLabel
        {
            get
            {
                // Without trading enabled the label is PAPER regardless of the testnet setting.
                if (!TradingEnabled) return "PAPER";
                return UseTestnet ? "TESTNET LIVE" : "MAINNET LIVE";
            }
        }
        public int PendingRequests { get; private set; }
        /// <summary>
        /// True while any mutation, entry permit, cancellation, accounting, chase, active order or
        /// exchange position is outstanding.
        /// </summary>
        public bool HasCalibrationExposure => pendingMutationRequests > 0 || entryPermits.Count > 0 || HasPendingCancellation || HasPendingAccounting || HasChaseExposure(null) || (orderState != null && (orderState.ActiveOrderCount > 0 || HasExchangePositions()));

        /// <summary>
        /// Unhooks events and the quit handler, closes the routed intent journal, advances
        /// connectionGeneration and cancels in-flight account requests.
        /// </summary>
        private void OnDestroy()
        {
            if (orderState != null) orderState.AccountStateChanged -= InvalidateRestAccount;
            exchangeSessionObserver?.Dispose();
            CloseRoutedIntentJournal();
            Application.wantsToQuit -= StopChaseBeforeQuit;
            ++connectionGeneration;
            accountRequests.Cancel();
        }

        /// <summary>
        /// Reuses sibling components or adds missing ones, gives the private socket the same order
        /// state, then loads credentials before session tracking and rule environment setup.
        /// </summary>
        private void Awake()
        {
            dataStore = UserDataStore.Instance;
            dataStore.EnsureInitialized();
            if (instrumentRules == null)
            {
                instrumentRules = GetComponent<BybitInstrumentRules>();
                if (instrumentRules == null) instrumentRules = gameObject.AddComponent<BybitInstrumentRules>();
            }
            if (orderState == null)
            {
                orderState = GetComponent<RealOrderStateManager>();
                if (orderState == null) orderState = gameObject.AddComponent<RealOrderStateManager>();
            }
            if (privateWebSocket == null)
            {
                privateWebSocket = GetComponent<BybitPrivateWebSocket>();
                if (privateWebSocket == null) privateWebSocket = gameObject.AddComponent<BybitPrivateWebSocket>();
            }
            privateWebSocket.orderState = orderState;
            LoadCredentials();
            InitializeExchangeSessionTracking();
            ObserveExchangeSession();
            Application.wantsToQuit += StopChaseBeforeQuit;
            instrumentRules.SetEnvironment(UseTestnet);
        }

        public void Configure(string apiKey, string apiSecret, bool useTestnet, bool tradingEnabled)
        {
            // Compared after trimming, e.g. " key " against a stored "key" is not an account
            // change; switching testnet or live is.
            bool accountChanged = ApiKey != (apiKey ?? string.Empty).Trim() || ApiSecret != (apiSecret ?? string.Empty).Trim() || UseTestnet != useTestnet;
            // Each guard sets a status and returns, leaving credentials, mode and connections
            // unchanged.
            if (PendingRequests > 0 || entryPermits.Count > 0 || orderRecoveryBusy || executionRecoveryBusy || accountReconciliationBusy)
            {
                Status = "Wait for account operations before changing connection or mode.";
                return;
            }
            // Unresolved positions or orders block only an account change; toggling trading on the
            // same account passes this guard.
            if (accountChanged && orderState != null && orderState.HasUnresolvedAccountState)
            {
                Status = "Resolve positions, orders and unknown outcomes before changing account.";
                return;
            }
            if (HasPendingAccounting)
            {
                Status = "Wait for closed trade accounting before changing connection or mode.";
                return;
            }
            if (HasChaseExposure(null) || HasPendingCancellation)
            {
                Status = "Resolve pending strategies and cancellations before changing connection or mode.";
                return;
            }
            if (HasPendingRoutedEntry)
            {
                Status = "Reconcile the recorded entry before changing connection or mode.";
                return;
            }
            // Advancing the generation before anything else makes work tied to the previous
            // generation stop owning the context.
            ++connectionGeneration;
            if (accountChanged)
            {
                lock (A02HostExecutionAuthority.Gate) { a02AuthenticatedUid = null; }
            }
            // In-flight requests are cancelled even when only the trading flag changed.
            InvalidateTransportAccount();
            confirmedLeverage.Clear();
            nextPreparation.Clear();
            ResetWallet();
            if (accountChanged)
            {
                IsConnected = false;
                privateWebSocket?.Disconnect();
            }
            ApiKey = (apiKey ?? string.Empty).Trim();
            ApiSecret = (apiSecret ?? string.Empty).Trim();
            UseTestnet = useTestnet;
            // If the account cannot be bound, trading and connection are disabled and nothing is
            // saved.
            if (!BindObservedAccount())
            {
                TradingEnabled = false;
                IsConnected = false;
                return;
            }
            ObserveExchangeSession();
            instrumentRules?.SetEnvironment(useTestnet);
            // After an account change IsConnected was cleared above, so this yields false until a
            // later connection test.
            TradingEnabled = tradingEnabled && HasCredentials && IsConnected && IsRealTradingLicensed();
            if (!HasCredentials)
            {
                TradingEnabled = false;
                IsConnected = false;
            }
            else if (tradingEnabled && !IsRealTradingLicensed())
            {
                // Credentials are still saved; only real trading is refused.
                TradingEnabled = false;
                SaveCredentials();
                Status = "License does not allow real trading";
                return;
            }
            // Warmup and the private socket start only for real trading when execution was not
            // contract-owned at creation.
            if (TradingEnabled && !contractExecutionAtCreation)
            {
                WarmTransportConnections();
                if (privateWebSocket != null && !privateWebSocket.IsConnected) privateWebSocket.ConnectAsync(ApiKey, ApiSecret, UseTestnet);
            }
            SaveCredentials();
            // Status reflects the final state: no credentials, saved settings only, or real
            // trading on.
            Status = HasCredentials ? TradingEnabled ? "Real trading enabled" : "API settings saved" : "API not configured";
        }
    }
}
