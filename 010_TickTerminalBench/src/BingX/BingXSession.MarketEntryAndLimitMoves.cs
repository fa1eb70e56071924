/*
 * Prepares, sends and confirms BingX futures market entries, and replaces resting limit orders,
 * keeping an operation journal so that uncertain outcomes can be resolved against exchange state.
 * A market entry is computed by PrepareCachedMarket and cached in marketPlans under its client id.
 * SubmitCachedMarket consumes that cache entry, rechecks account and exposure, and journals a
 * LocalIntent before posting the order with an attached stop and an optional take-profit. After
 * acknowledgement, ObserveFastMarket waits for an exact full fill on the private stream and
 * otherwise queries the order over REST; only an exact fill resolves the journal. Limit moves
 * follow the same pattern: a moveLimit pending row is saved, an amend is posted, and
 * ReconcileLimitMove proves the old order canceled and the replacement present before the row is
 * cleared. Limit protection plans live in a separate ".limits" file that is rewritten whole on
 * each change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.TradingAdapters.BingX;
using UnityEngine;

namespace TickTerminalBench.BingX
{
    public sealed partial class BingXSession : IDisposable
    {
        /// <summary>
        /// Confirms the exchange reports a margin mode this entry path supports, and stamps the
        /// symbol with the monotonic time of that check. With reuseRecent, a check from under 15
        /// seconds ago in a fresh hedge account skips the request and is only traced.
        /// </summary>
        private async Task VerifyEntryMarginMode(string symbol, bool reuseRecent = false)
        {
            if (reuseRecent && RecentEntryMargin(symbol))
            {
                OrderCommandTrace.Note("move_margin_reused", "venue=BINGX age_under_15s=true");
                return;
            }
            // The old stamp is dropped before the request, so a failed request or an unsupported
            // mode leaves the symbol unverified rather than still counted as recent.
            verifiedEntryMarginAt.Remove(symbol);
            XElement response = await Request(HttpMethod.Get, "/openApi/swap/v2/trade/marginType",
                Params("symbol", symbol), true);
            string mode = BingXProtocol.Text(response, "marginType");
            if (mode != "ISOLATED" && mode != "CROSSED")
                throw new InvalidOperationException("Unsupported or unknown BingX margin mode; Separate Isolated entry is unavailable.");
            // Bounds the cache by clearing every entry once 256 symbols are held, instead of
            // evicting a single one; affected symbols simply get re-queried.
            if (verifiedEntryMarginAt.Count >= 256)
                verifiedEntryMarginAt.Clear();
            verifiedEntryMarginAt[symbol] = TradingAccountSnapshot.MonotonicSeconds;
        }

        /// <summary>
        /// True only if the account is fresh, hedge mode is on, and the symbol's stamp is 0 to just
        /// under 15 seconds old. Example: verified at 100.0, now 114.9 gives 14.9 and passes; now
        /// 115.0 fails; a stamp later than now gives a negative age and fails.
        /// </summary>
        internal bool RecentEntryMargin(string symbol)
        {
            return AccountFresh && Hedge && verifiedEntryMarginAt.TryGetValue(symbol, out double verifiedAt)
                && TradingAccountSnapshot.MonotonicSeconds - verifiedAt >= 0 && TradingAccountSnapshot.MonotonicSeconds - verifiedAt < 15;
        }

        /// <summary>
        /// Accepts only journaled entry submits of type MARKET or LIMIT whose quantity and stop
        /// parse under the invariant culture as positive. A take of exactly zero is allowed; it
        /// encodes "no take-profit". Any unparsable field rejects the row.
        /// </summary>
        static bool IsHedgeEntryIdentity(BingXPending pending)
        {
            if (!pending.Entry || pending.Action != "submit" ||
                pending.EntryType != "MARKET" && pending.EntryType != "LIMIT" ||
                !decimal.TryParse(pending.EntryQuantity, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal qty) || qty <= 0 ||
                !decimal.TryParse(pending.EntryStop, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal stop) || stop <= 0 ||
                !decimal.TryParse(pending.EntryTake, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal take) || take < 0)
                return false;
            return true;
        }

        /// <summary>
        /// Matches an exchange order row to a journaled hedge entry. An opening LONG must be a BUY
        /// and an opening SHORT a SELL. Quantities are compared as normalized strings from
        /// BingXProtocol.Number, so "1.50" and "1.5" agree only if Number normalizes both the same
        /// way. A LIMIT row must also match the price and show GTC.
        /// </summary>
        static bool MatchesHedgeEntryOrder(BingXPending pending, XElement row)
        {
            return IsHedgeEntryIdentity(pending) &&
                BingXProtocol.Text(row, "positionSide") == (pending.Direction == PositionSide.Long ? "LONG" : "SHORT") &&
                BingXProtocol.Text(row, "side") == (pending.Direction == PositionSide.Long ? "BUY" : "SELL") &&
                BingXProtocol.Text(row, "type") == pending.EntryType &&
                BingXProtocol.Number(BingXProtocol.Decimal(row, "origQty")) == pending.EntryQuantity &&
                (pending.EntryType != "LIMIT" || BingXProtocol.Number(BingXProtocol.Decimal(row, "price")) == pending.EntryPrice && BingXProtocol.MatchesReportedGtc(row));
        }

        /// <summary>
        /// A valid exit row is an exit-only submit with a non-blank position id, a positive
        /// quantity and, for LIMIT, a positive price. MARKET exits ignore ExitPrice.
        /// </summary>
        static bool IsHedgeExitIdentity(BingXPending pending)
        {
            return pending.Exit && !pending.Entry && pending.Action == "submit" && !string.IsNullOrWhiteSpace(pending.PositionId) &&
                (pending.ExitType == "MARKET" || pending.ExitType == "LIMIT") &&
                decimal.TryParse(pending.ExitQuantity, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal quantity) && quantity > 0 &&
                (pending.ExitType != "LIMIT" || decimal.TryParse(pending.ExitPrice, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal exitPrice) && exitPrice > 0);
        }

        /// <summary>
        /// Exit sides are the reverse of entry sides: a LONG position closes with SELL and a SHORT
        /// with BUY. A row with no positionId is still accepted; one with a positionId must equal
        /// the journaled id.
        /// </summary>
        static bool MatchesHedgeExitOrder(BingXPending pending, XElement row)
        {
            return IsHedgeExitIdentity(pending) &&
                BingXProtocol.Text(row, "positionSide") == (pending.Direction == PositionSide.Long ? "LONG" : "SHORT") &&
                (string.IsNullOrEmpty(BingXProtocol.Text(row, "positionId")) || BingXProtocol.Text(row, "positionId") == pending.PositionId) &&
                BingXProtocol.Text(row, "side") == (pending.Direction == PositionSide.Long ? "SELL" : "BUY") &&
                BingXProtocol.Text(row, "type") == pending.ExitType &&
                BingXProtocol.Number(BingXProtocol.Decimal(row, "origQty")) == pending.ExitQuantity &&
                (pending.ExitType != "LIMIT" || BingXProtocol.Number(BingXProtocol.Decimal(row, "price")) == pending.ExitPrice && BingXProtocol.MatchesReportedGtc(row));
        }

        /// <summary>
        /// Counts an open order as protection for a hedge position when it is on the same position
        /// side and uses the closing side. Its position id must be blank or equal to the
        /// position's, StandardVolumeProtection must accept it, and its status must count as
        /// working.
        /// </summary>
        static bool HedgeProtectionReduces(BingXOpenOrder order, BingXPosition position)
        {
            return order.PositionSide == position.Side &&
                (string.IsNullOrEmpty(order.PositionId) || order.PositionId == position.Id) &&
                order.Side == (position.Direction == PositionSide.Long ? "SELL" : "BUY") &&
                StandardVolumeProtection(order) && BingXProtocol.IsWorkingOrderStatus(order.Status);
        }

        /// <summary>
        /// Progress text plus an optional fill, delivered through MarketPresentation, which
        /// isolates each subscriber.
        /// </summary>
        internal event Action<string, BingXMarketFill> MarketProgress;
        /// <summary>
        /// Milliseconds the order POST took. It is set to -1 before each submit and is stamped on
        /// both success and failure.
        /// </summary>
        public long LastMarketCommandLatencyMs { get; private set; }
        /// <summary>
        /// Time from marketInputAt to the stream's receipt of the fill. It is null when the fill
        /// came from the REST fallback, because no stream receipt time exists then.
        /// </summary>
        public long? LastMarketFillLatencyMs { get; private set; }
        /// <summary>
        /// Time from marketInputAt until the fill was confirmed, by either source. It stays -1 if
        /// no fill is confirmed.
        /// </summary>
        public long LastMarketResultLatencyMs { get; private set; }
        /// <summary>
        /// Sets the reference point for all three latencies, so it must be called when the user's
        /// input happens, before submitting.
        /// </summary>
        internal void CaptureMarketInput() { marketInputAt = clock.ElapsedMilliseconds; LastMarketFillLatencyMs = null; }
        public BingXMarketFill LastMarketFill { get; private set; }
        /// <summary>
        /// True while a confirmed fill has not yet been projected into Positions, or while any
        /// known position has a positive quantity. New entries are blocked while this holds.
        /// </summary>
        internal bool HasKnownMarketEntryExposure
        {
            get { return unprojectedMarketExposure || Positions.Any(p => p.Quantity > 0); }
        }

        /// <summary>
        /// Marks a confirmed fill as exposure ahead of the next account snapshot, and records when
        /// it was observed.
        /// </summary>
        void CaptureMarketExposure()
        {
            unprojectedMarketExposure = true;
            marketExposureObservedAt = TradingAccountSnapshot.MonotonicSeconds;
        }

        void RequireNoMarketEntryExposure()
        {
            if (HasKnownMarketEntryExposure)
                throw new InvalidOperationException("ENTRY BLOCKED | position open or entry cancellation in progress");
        }

        public bool MarketReconciliationRequested { get { return marketReconciliationRequested; } }
        /// <summary>
        /// Builds the entry command, caches it under its client id, and returns a preview without
        /// contacting the exchange. Notional is margin × leverage. When that fits under the
        /// maximum, it is cut to maximum / 1.02. Example: margin 100, leverage 10 gives 1000; a
        /// maximum of 1010 gives 1010 / 1.02 ≈ 990.196, which is used. If 1000 exceeded the
        /// maximum, it would pass unchanged and Validate would judge it. Quantity comes from the
        /// contract's notional-to-quantity rule at the reference price.
        /// </summary>
        internal BingXEntryPreview PrepareCachedMarket(OrderKey intent, bool isLong, decimal margin,
            int leverage, decimal stopPercent, decimal takePercent, SmartStopLossPlan smartStop = null,
            decimal? publicPrice = null)
        {
            // The intent must come from this session's own connection; an intent from another
            // account is refused outright.
            if (!intent.Context.Connection.Equals(Connection))
                throw new ArgumentException("Original account required.");
            RequireNoMarketEntryExposure();
            InstrumentKey instrument = intent.Instrument;
            string symbol = BingXProtocol.Symbol(instrument.Symbol);
            if (!entryRules.TryGetValue(symbol, out var rule))
                throw new InvalidOperationException("Instrument data is loading; see the chart status.");
            // An explicit public price wins. Otherwise the session's own Price is used only when
            // it quotes this symbol, and a zero price means data is still loading.
            decimal price = publicPrice ?? (quoteSymbol == symbol ? Price : 0);
            if (price <= 0 || AccountSnapshot == null)
                throw new InvalidOperationException("Instrument data is loading; see the chart status.");
            // Accepted ranges: leverage 1 to 1000, stop percent strictly between 0 and 100, take
            // percent from 0 inclusive to under 100.
            if (margin <= 0 || leverage < 1 || leverage > 1000 || stopPercent <= 0 || stopPercent >= 100 ||
                takePercent < 0 || takePercent >= 100)
                throw new ArgumentException("Invalid entry settings.");
            // A missing MaximumNotional provider yields 0. Any positive request then exceeds it
            // and skips the 1.02 cut.
            decimal maximum = MaximumNotional?.Invoke() ?? 0;
            decimal requested = margin * leverage;
            if (requested <= maximum) requested = Math.Min(requested, maximum / 1.02m);
            decimal quantity = rule.Contract.QuantityForNotional(requested, price);
            // A long stop sits below the price and a short stop above it, rounded away from zero
            // to the contract's price precision. Example: price 50000, long, 2% gives 50000 × 0.98
            // = 49000.
            decimal stop = decimal.Round(price * (1 + (isLong ? -stopPercent : stopPercent) / 100),
                rule.Contract.PricePrecision, MidpointRounding.AwayFromZero);
            string protectionSource = "Fixed SL";
            // A smart stop replaces the fixed one only if it targets the same instrument and
            // direction and is still current. Resolve may fall back to the fixed stop, and the
            // label reports which one was used.
            if (smartStop != null)
            {
                instrument = smartStop.Instrument;
                if (!instrument.Equals(intent.Instrument) || smartStop.IsLong != isLong || !smartStop.IsCurrent)
                    throw new ArgumentException("Smart SL belongs to another chart.");
                stop = decimal.Round(smartStop.Resolve(isLong, price, out bool usedSmart),
                    rule.Contract.PricePrecision, MidpointRounding.AwayFromZero);
                protectionSource = usedSmart ? "Smart SL" : "Fixed SL fallback";
            }
            // A take percent of zero means no take-profit, encoded as 0. Otherwise the target sits
            // above the price for a long and below it for a short. Example: 50000, short, 3% gives
            // 48500.
            decimal take = takePercent == 0 ? 0
                : decimal.Round(price * (1 + (isLong ? takePercent : -takePercent) / 100), rule.Contract.PricePrecision, MidpointRounding.AwayFromZero);
            rule.Contract.Validate(quantity, price, stop, take, isLong, maximum);
            var command = new TradingCommand(intent, TradingCommandKind.MarketEntry, isLong ? PositionSide.Long : PositionSide.Short,
                quantity, 0, stop, take, null, leverage, 0, null, null, ObservedPositionMode);
            // The plan cache is bounded by clearing it when 256 plans are held. A plan dropped
            // this way makes its submit fail as stale.
            const int MaximumPlans = 256;
            if (marketPlans.Count >= MaximumPlans)
                marketPlans.Clear();
            marketPlans[BingXExecutionAdapter.ClientId(intent)] = (command, price, rule.Contract);
            return new BingXEntryPreview(command, price, protectionSource);
        }

        /// <summary>
        /// Returns the first applicable warning, or null when entry looks ready. The checks run in
        /// this order: data loaded and quoted, contract open for opening, margin within available
        /// balance, then exchange leverage. A leverage warning appears only when warm leverage data
        /// exists for this symbol and either the long or the short side differs.
        /// </summary>
        internal string MarketReadinessWarning(string symbol, decimal margin, int leverage)
        {
            if (!entryRules.TryGetValue(symbol, out var rule) || quoteSymbol != symbol || Price <= 0)
                return "Instrument data is loading…";
            if (!rule.Contract.Open)
                return "BingX currently disables opening this instrument.";
            if (margin > Available)
                return "Available balance is below the configured order margin. BingX may reject entry.";
            if (warmEntrySymbol == symbol && warmEntryLeverage != null &&
                (BingXProtocol.Decimal(warmEntryLeverage, "longLeverage") != leverage || BingXProtocol.Decimal(warmEntryLeverage, "shortLeverage") != leverage))
                return "BingX leverage differs from Trade Settings. Entry uses current exchange configuration.";
            return null;
        }

        /// <summary>
        /// Calls each subscriber separately and swallows its exceptions, so one failing listener
        /// neither stops the others nor interrupts the order flow that is reporting progress.
        /// </summary>
        void MarketPresentation(string status, BingXMarketFill fill = null)
        {
            if (MarketProgress == null) return;
            foreach (Action<string, BingXMarketFill> listener in MarketProgress.GetInvocationList())
            {
                try { listener(status, fill); } catch { }
            }
        }

        /// <summary>
        /// Resolves the market journal only when Pending is still the very object this flow started
        /// with and its identity validates; otherwise an IOException leaves it untouched. The
        /// journal file is deleted and Pending cleared only after CommitResolution returns, so a
        /// throwing commit keeps the journal. A follow-up reconciliation is always requested.
        /// </summary>
        void ResolveMarketResult(BingXPending original, string evidence, string nativeId)
        {
            if (!ReferenceEquals(Pending, original) || !ValidPendingIdentity(original))
                throw new IOException("Original market intent changed.");
            resolutionEvidence = evidence; resolutionOrderId = nativeId; CommitResolution();
            if (File.Exists(journalPath)) File.Delete(journalPath); Pending = null; marketReconciliationRequested = true;
        }

        /// <summary>
        /// Accepts only a full fill of exactly this intent. Symbol and client id must match, and
        /// the native id must be present and equal the journaled id if one is known. The row must
        /// be a FILLED MARKET order on the entry side, with positionSide LONG or SHORT in hedge
        /// mode and BOTH otherwise. Executed quantity must normalize to exactly the journaled
        /// quantity, so a partial fill returns false. Average price and quantity must both be
        /// positive.
        /// </summary>
        bool ExactMarketFill(XElement row, BingXPending pending, out BingXMarketFill fill, string source, long received)
        {
            fill = null; string id = OrderId(row);
            if (BingXProtocol.Text(row, "symbol") != pending.Symbol || BingXProtocol.Text(row, "clientOrderId") != pending.ClientId ||
                string.IsNullOrEmpty(id) || pending.OrderId is { Length: > 0 } && id != pending.OrderId ||
                BingXProtocol.Text(row, "type") != "MARKET" || BingXProtocol.Text(row, "status") != "FILLED" ||
                BingXProtocol.Text(row, "side") != (pending.Direction == PositionSide.Long ? "BUY" : "SELL") ||
                BingXProtocol.Text(row, "positionSide") != (pending.Mode == TradingPositionMode.Hedge ? (pending.Direction == PositionSide.Long ? "LONG" : "SHORT") : "BOTH"))
                return false;
            decimal quantity = BingXProtocol.Decimal(row, "executedQty"), average = BingXProtocol.Decimal(row, "avgPrice");
            if (quantity <= 0 || average <= 0 || BingXProtocol.Number(quantity) != pending.EntryQuantity) return false;
            fill = new BingXMarketFill(Connection, pending.Symbol, pending.ClientId, id, pending.Direction, quantity, average, received, source);
            return true;
        }

        /// <summary>
        /// Checks private-stream orders that arrived after privateWriteFence and carry a fill row
        /// for this client id (and order id, if known). Exactly one match is required; none or
        /// several return false. The fill row is copied before it is kept. Fill latency is clamped
        /// at zero, while result latency is measured up to now.
        /// </summary>
        bool TryObserveFastMarket(BingXPending pending)
        {
            var matches = privateOrders.Values.Where(p => p.Sequence > privateWriteFence && p.FillOrder != null &&
                p.Row.ClientId == pending.ClientId && (string.IsNullOrEmpty(pending.OrderId) || p.Row.Id == pending.OrderId)).ToArray();
            if (matches.Length == 1 && ExactMarketFill(matches[0].FillOrder, pending, out var fast, "WS", matches[0].Received))
            {
                lastMarketFillOrder = new XElement(matches[0].FillOrder); LastMarketFill = fast;
                CaptureMarketExposure(); LastMarketFillLatencyMs = Math.Max(0, fast.Received - marketInputAt);
                LastMarketResultLatencyMs = clock.ElapsedMilliseconds - marketInputAt;
                OrderCommandTrace.Note("market_execution_confirmed", "venue=BINGX source=WS received_session_ms=" + fast.Received + " received_elapsed_ms=" + Math.Max(0, fast.Received - marketInputAt) + " native_id=" + fast.OrderId);
                ResolveMarketResult(pending, "Exact post-dispatch private WS full MARKET fill; account/protection reconciliation deferred.", fast.OrderId);
                MarketPresentation("Filled", fast); return true;
            }
            return false;
        }
        /// <summary>
        /// Polls the private stream every 10 ms for up to 1200 ms, draining queued state before
        /// each check. It stops early if the stream stops being ready, and it skips polling
        /// entirely if the stream is not ready at the start. Cancelling the lifetime token makes
        /// the delay throw out of this method.
        /// </summary>
        async Task<bool> ObserveFastMarket(BingXPending pending)
        {
            long deadline = clock.ElapsedMilliseconds + 1200;
            if (privateStream?.IsReady == true) do
            {
                DrainPrivateState(); if (TryObserveFastMarket(pending)) return true;
                if (privateStream?.IsReady != true) break;
                await Task.Delay(10, lifetime.Token);
            } while (clock.ElapsedMilliseconds < deadline);
            OrderCommandTrace.Note("market_fill_fallback", "venue=BINGX reason=missing_exact_WS_fill");
            // The REST lookup uses the native order id when the journal has one, and the client id
            // otherwise. The response may wrap the order in an "order" element or be the order
            // itself.
            var query = Params("symbol", pending.Symbol);
            query.Add(string.IsNullOrEmpty(pending.OrderId) ? "clientOrderId" : "orderId", string.IsNullOrEmpty(pending.OrderId) ? pending.ClientId : pending.OrderId);
            XElement response = await Request(HttpMethod.Get, "/openApi/swap/v2/trade/order", query, true);
            XElement order = response.Element("order") ?? response;
            if (!ExactMarketFill(order, pending, out var row, "REST_FALLBACK", clock.ElapsedMilliseconds)) return false;
            lastMarketFillOrder = new XElement(order); LastMarketFill = row; CaptureMarketExposure();
            // A REST confirmation has no stream receipt time, so fill latency stays null while
            // result latency is still recorded.
            LastMarketFillLatencyMs = null; LastMarketResultLatencyMs = clock.ElapsedMilliseconds - marketInputAt;
            OrderCommandTrace.Note("market_execution_confirmed", "venue=BINGX source=REST_FALLBACK native_id=" + row.OrderId);
            ResolveMarketResult(pending, "Exact targeted REST full MARKET fill after WS timeout; full account reconciliation deferred.", row.OrderId);
            MarketPresentation("Filled", row); return true;
        }


        /// <summary>
        /// Reads the ".limits" side journal. A missing file means no plans. A file over 8 MiB
        /// (8,388,608 bytes) or JSON that parses to null raises IOException instead of being
        /// ignored.
        /// </summary>
        LimitPlans ReadLimitPlans()
        {
            string path = journalPath + ".limits";
            if (!File.Exists(path)) return new LimitPlans();
            FileInfo info = new FileInfo(path);
            if (info.Length > 8L * 1024 * 1024) throw new IOException("Limit journal needs maintenance.");
            return JsonUtility.FromJson<LimitPlans>(File.ReadAllText(path)) ?? throw new IOException("Invalid limit journal.");
        }
        /// <summary>
        /// Upserts the plan for clientId with a read-modify-write of the whole file. The version is
        /// 2 when an explicit position mode is given and 0 otherwise; only version-2 plans count as
        /// GTC evidence in HasLimitGtcEvidence. Decimals are stored as normalized strings.
        /// </summary>
        internal void RecordLimitProtection(string clientId, string symbol, string side, decimal stop, decimal take,
            TradingPositionMode mode = default, PositionSide direction = PositionSide.Unknown,
            decimal budget = 0m, decimal quantityCeiling = 0m)
        {
            LimitPlans plans = ReadLimitPlans();
            plans.Items.RemoveAll(p => p.ClientId == clientId);
            plans.Items.Add(new LimitPlan { Version = mode == default(TradingPositionMode) ? 0 : 2,
                Mode = mode, Direction = direction, ClientId = clientId, Symbol = symbol, Side = side,
                Stop = BingXProtocol.Number(stop), Take = BingXProtocol.Number(take),
                Budget = BingXProtocol.Number(budget), QuantityCeiling = BingXProtocol.Number(quantityCeiling) });
            // The size cap is checked on the serialized bytes before writing, so an oversized
            // journal never replaces the existing file.
            byte[] bytes = Encoding.UTF8.GetBytes(JsonUtility.ToJson(plans));
            if (bytes.Length > 8 * 1024 * 1024) throw new IOException("Limit journal needs maintenance.");
            string temporary = journalPath + ".limits.tmp", destination = journalPath + ".limits";
            // Writes to a temporary file and flushes it to disk before swapping it in. Replacing
            // or moving a complete file means readers see either the old journal or the new one,
            // never a partial write.
            using (FileStream output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
            if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
        }

        /// <summary>
        /// Proves a limit move's outcome from exchange state; if any proof step fails, it returns
        /// with Pending unchanged. The private stream is tried first. The REST path then requires
        /// the old order to show, by its own id, the same symbol, hedge side and position side, and
        /// a CANCELED or CANCELLED status. It then requires proof that the replacement exists, and
        /// only then clears the journal.
        /// </summary>
        async Task ReconcileLimitMove()
        {
            using IDisposable timing = OrderCommandTrace.MeasureStage("S08");
            BingXPending pending = Pending;
            if (await TryPrivateLimitMove(pending)) return;
            var query = Params("symbol", pending.Symbol); query.Add("orderId", pending.OldOrderId);
            XElement response = await Request(HttpMethod.Get, "/openApi/swap/v2/trade/order", query, true);
            XElement order = response.Element("order") ?? response;
            if (OrderId(order) != pending.OldOrderId || BingXProtocol.Text(order, "symbol") != pending.Symbol ||
                pending.Mode == TradingPositionMode.Hedge &&
                    (BingXProtocol.Text(order, "positionSide") != BingXPositionModePolicy.Hedge.NativePositionSide(pending.Direction) ||
                     BingXProtocol.Text(order, "side") != pending.MoveSide) ||
                BingXProtocol.Text(order, "status") != "CANCELED" && BingXProtocol.Text(order, "status") != "CANCELLED") return;
            // Refreshes the account first. A position mode that differs from the one journaled
            // leaves the move unresolved.
            await Account(true);
            if (ObservedPositionMode != pending.Mode) return;
            BingXOpenOrder[] matchedRows = Orders.Where(o => o.Id == pending.OrderId || o.ClientId == pending.ClientId).ToArray();
            BingXOpenOrder replacement = matchedRows.Length == 1 ? matchedRows[0] : null;
            // Account proof needs a known replacement order id and exactly one open order matching
            // by id or client id. That order must be unfilled, NEW or PENDING, and match the
            // journaled price, quantity, side and mode, and the old order must no longer be
            // working.
            bool accountProof = !string.IsNullOrEmpty(pending.OrderId) &&
                replacement is { Filled: 0 } &&
                (replacement.Status == "NEW" || replacement.Status == "PENDING") &&
                MatchesLimitReplacement(replacement, pending) &&
                !Orders.Any(o => o.Id == pending.OldOrderId && BingXProtocol.IsWorkingOrderStatus(o.Status));
            // Without account proof, the replacement is fetched by client id. It must match
            // exactly and have a working or terminal status; an unknown status stays unresolved.
            if (!accountProof)
            {
                query = Params("symbol", pending.Symbol);
                query.Add("clientOrderId", pending.ClientId);
                response = await Request(HttpMethod.Get, "/openApi/swap/v2/trade/order", query, true);
                replacement = ParseOpenOrder(response.Element("order") ?? response);
                if (!MatchesLimitReplacement(replacement, pending) || !BingXProtocol.IsWorkingOrderStatus(replacement.Status) && !BingXProtocol.IsTerminalOrderStatus(replacement.Status)) return;
            }
            OrderCommandTrace.Note("move_observed", "replacement_proof=" + (accountProof ? "account_open_orders" : "exact_order_fallback"));
            string status = replacement.Status; resolutionOrderId = replacement.Id;
            resolutionEvidence = "Original LIMIT canceled; replacement client/order ID and price/qty/side/reduceOnly/GTC observed with status " + status + ".";
            // Clearing the journal records resolution. A REJECTED replacement maps to Rejected,
            // and every other proven status, terminal ones included, maps to Accepted.
            SavePending(null); reconciledOutcome = status == "REJECTED" ? TradingCommandOutcome.Rejected : TradingCommandOutcome.Confirmed;
        }

        /// <summary>
        /// Compares a replacement row with the moveLimit journal. The row must be a LIMIT with GTC
        /// evidence and the journaled client id, side, price and quantity, plus the order id when
        /// the journal has one. Position side is the hedge side or BOTH. In hedge mode a blank
        /// position id on either side is tolerated. In one-way mode the exchange must report
        /// reduceOnly, and it must equal the journaled "true" or "false".
        /// </summary>
        bool MatchesLimitReplacement(BingXOpenOrder row, BingXPending pending)
        {
            return row.Symbol == pending.Symbol && row.ClientId == pending.ClientId && !string.IsNullOrEmpty(row.Id) &&
                (string.IsNullOrEmpty(pending.OrderId) || row.Id == pending.OrderId) &&
                row.Type == "LIMIT" && row.PositionSide == (pending.Mode == TradingPositionMode.Hedge ? BingXPositionModePolicy.Hedge.NativePositionSide(pending.Direction) : "BOTH") && HasLimitGtcEvidence(row) &&
                row.Side == pending.MoveSide && BingXProtocol.Number(row.Price) == pending.MovePrice &&
                BingXProtocol.Number(row.Quantity) == pending.MoveQuantity &&
                (pending.Mode != TradingPositionMode.Hedge || string.IsNullOrEmpty(pending.PositionId) || string.IsNullOrEmpty(row.PositionId) || row.PositionId == pending.PositionId) &&
                (pending.Mode != TradingPositionMode.OneWay || (row.ReduceOnly.HasValue && (row.ReduceOnly.Value ? "true" : "false") == pending.MoveReduce));
        }

        /// <summary>
        /// An order counts as GTC if the exchange says so. It also counts if the exchange leaves
        /// time-in-force blank and a version-2 local plan matches its client id, symbol, side and
        /// the current mode, with a LONG or SHORT side matching the plan's direction in hedge mode,
        /// or BOTH in one-way mode. The journal file is read on every call.
        /// </summary>
        internal bool HasLimitGtcEvidence(BingXOpenOrder order)
        {
            return order.TimeInForce == "GTC" || string.IsNullOrEmpty(order.TimeInForce) && ReadLimitPlans().Items.Any(plan =>
                plan.Version == 2 && plan.ClientId == order.ClientId && !string.IsNullOrEmpty(plan.ClientId) &&
                plan.Symbol == order.Symbol && plan.Side == order.Side && plan.Mode == ObservedPositionMode &&
                (Hedge ? (order.PositionSide == "LONG" || order.PositionSide == "SHORT") && plan.Direction == ObservedOrderDirection(order) : order.PositionSide == "BOTH"));
        }

        /// <summary>
        /// Largest quantity the budget buys at this price, capped at ceiling and floored to the
        /// given decimal places. Example: budget 1000, price 3, ceiling 500, precision 2 gives
        /// min(500, 333.33…) = 333.33…, then ×100 = 33333.3…, floored to 33333, divided by 100 =
        /// 333.33. Any non-positive input returns 0.
        /// </summary>
        internal static decimal BudgetedMoveQuantity(decimal budget, decimal price, decimal ceiling, int precision)
        {
            if (budget <= 0 || price <= 0 || ceiling <= 0) return 0;
            decimal scale = 1m; for (int index = 0; index < precision; index++) scale *= 10m;
            return Math.Floor(Math.Min(ceiling, budget / price) * scale) / scale;
        }

        /// <summary>
        /// A limit can be dragged only if it is a GTC LIMIT with the position side the current mode
        /// expects, a known filled amount, quantity still left, a positive price and a BUY or SELL
        /// side. One-way orders must report reduceOnly, which makes the later ReduceOnly.Value read
        /// safe. NEW and PENDING orders qualify, while a PARTIALLY_FILLED order qualifies only when
        /// it closes: the side opposite its hedge position, or reduce-only in one-way mode.
        /// </summary>
        internal bool CanDragLimit(BingXOpenOrder order)
        {
            return order.Type == "LIMIT" && HasLimitGtcEvidence(order) &&
                (Hedge ? order.PositionSide == "LONG" || order.PositionSide == "SHORT" : order.PositionSide == "BOTH") &&
                (Hedge || order.ReduceOnly.HasValue) &&
                order.Filled.HasValue && order.Quantity > order.Filled.Value &&
                order.Price > 0 && (order.Side == "BUY" || order.Side == "SELL") &&
                (order.Status == "NEW" || order.Status == "PENDING" || order.Status == "PARTIALLY_FILLED" && (Hedge ? order.Side == (order.PositionSide == "LONG" ? "SELL" : "BUY") : order.ReduceOnly.Value));
        }

        TradingPositionMode ObservedPositionMode { get { return Hedge ? TradingPositionMode.Hedge : TradingPositionMode.OneWay; } }
        /// <summary>
        /// Version-0 rows are legacy rows, valid only with the default mode, Flat direction and
        /// LocalIntent phase. Any other row must be version 2 in LocalIntent, DispatchBoundary or
        /// AcceptanceUnknown, and entry and exit rows must pass their identity checks. Directional
        /// actions cannot be Flat. Constructing OperationPositionIdentity is used purely as a
        /// check: an ArgumentException means the mode and direction pair is invalid.
        /// </summary>
        internal static bool ValidPendingIdentity(BingXPending row)
        {
            if (row == null) return false;
            if (row.Version == 0) return row.Mode == default(TradingPositionMode) && row.Direction == PositionSide.Unknown && row.Phase == OperationJournalPhase.Prepared;
            if (row.Entry && !IsHedgeEntryIdentity(row) || row.Exit && !IsHedgeExitIdentity(row)) return false;
            if (row.Version != 2 || row.Phase != OperationJournalPhase.Executing && row.Phase != OperationJournalPhase.Unknown && row.Phase != OperationJournalPhase.Prepared) return false;
            if ((row.Action == "submit" || row.Action == "close" || row.Action == "protection" || row.Action == "protectionCleanup" || row.Action == "leverage") && row.Direction == PositionSide.Unknown) return false;
            try { new OperationPositionIdentity(row.Mode, row.Direction); return true; } catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// Same versioning rules as pending rows, except that a version-2 resolution must be in the
        /// Resolved phase.
        /// </summary>
        internal static bool ValidResolutionIdentity(BingXResolution row)
        {
            if (row.Version == 0) return row.Mode == default(TradingPositionMode) && row.Direction == PositionSide.Unknown && row.Phase == OperationJournalPhase.Prepared;
            if (row.Version != 2 || row.Phase != OperationJournalPhase.Resolved) return false;
            try { new OperationPositionIdentity(row.Mode, row.Direction); return true; } catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// A null order or any position side other than LONG or SHORT yields Flat.
        /// </summary>
        static PositionSide ObservedOrderDirection(BingXOpenOrder order)
        {
            return order?.PositionSide == "LONG" ? PositionSide.Long : order?.PositionSide == "SHORT" ? PositionSide.Short : PositionSide.Unknown;
        }
        /// <summary>
        /// A journaled move is valid only with old and new ids and a positive price and quantity.
        /// Its side must also agree with the reduce flag: reduce "true" means closing (a Long moves
        /// with SELL), and "false" means opening (a Long moves with BUY).
        /// </summary>
        static bool IsHedgeLimitMoveIdentity(BingXPending p)
        {
            return p.Action == "moveLimit" && !string.IsNullOrWhiteSpace(p.OldOrderId) && !string.IsNullOrWhiteSpace(p.ClientId) &&
                (p.MoveReduce == "true" || p.MoveReduce == "false") && p.MoveSide == (p.MoveReduce == "true" ? p.Direction == PositionSide.Long ? "SELL" : "BUY" : p.Direction == PositionSide.Long ? "BUY" : "SELL") &&
                decimal.TryParse(p.MovePrice, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal price) && price > 0 &&
                decimal.TryParse(p.MoveQuantity, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal quantity) && quantity > 0;
        }

    }
}
