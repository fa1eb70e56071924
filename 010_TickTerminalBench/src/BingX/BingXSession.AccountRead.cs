/*
 * Reads the exchange account and publishes it as one checked snapshot, and runs the state checks
 * that must pass before a raw private order. ReadAccountCore fetches balance, positions, open
 * orders and position mode, rejects malformed or inconsistent data, and verifies the margin mode
 * of each symbol in hedge mode. Only after all of that does it replace the session's published
 * state and run the follow-up accounting steps. PrepareRawPrivateMutation requires every pending
 * saved entry to be seen cancelled with nothing executed, and the account to have no positions and
 * no working orders. Both methods rely on the private mutation fence and the shared Request
 * helper.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;

namespace TickTerminalBench.BingX
{
    public sealed partial class BingXSession
    {
        /// <summary>
        /// Any exception thrown before the cancellation check leaves the previous snapshot and
        /// session fields untouched, because every assignment comes after the validation.
        /// reuseRecentMargins is only forwarded to VerifyEntryMarginMode, and reportRecovery only
        /// matters when no Pending entry exists.
        /// </summary>
        private async Task ReadAccountCore(bool concurrentEntryReads,
            bool reuseRecentMargins = false,
            bool reportRecovery = false)
        {
            // Requests are fenced before their first suspension. Any
            // private authority attempt, even one later rejected, must
            // invalidate a token captured before it began.
            var privateSequence = Interlocked.Read(
                ref this.privateSequence);
            // Taken before any request, so a later comparison with marketExposureObservedAt
            // reflects when this read began, not when it finished.
            var started = TradingAccountSnapshot.MonotonicSeconds;
            XElement balance, positions, orders, mode;
            if (concurrentEntryReads)
            {
                // The four account reads are independent; start them
                // at once instead of waiting for each in turn.
                var reads = await Task.WhenAll(
                    Request(HttpMethod.Get,
                        "/openApi/swap/v3/user/balance",
                        null, true, null, true, false),
                    Request(HttpMethod.Get,
                        "/openApi/swap/v2/user/positions",
                        null, true, null, true, false),
                    Request(HttpMethod.Get,
                        "/openApi/swap/v2/trade/openOrders",
                        null, true, null, true, false),
                    Request(HttpMethod.Get,
                        "/openApi/swap/v1/positionSide/dual",
                        null, true, null, true, false));
                // Task.WhenAll returns results in argument order, so these indexes match the four
                // requests whatever order they complete in. If any request fails, the await throws
                // and the trace note is never written.
                balance = reads[0];
                positions = reads[1];
                orders = reads[2];
                mode = reads[3];
                OrderCommandTrace.Note("account_read_batch",
                    "venue=BINGX reads=4 all_completed=true");
            }
            else
            {
                // Each read waits for the previous one, and the first failure stops the rest.
                balance = await Request(HttpMethod.Get,
                    "/openApi/swap/v3/user/balance", null, true,
                    null, false, false);
                positions = await Request(HttpMethod.Get,
                    "/openApi/swap/v2/user/positions", null, true,
                    null, false, false);
                orders = await Request(HttpMethod.Get,
                    "/openApi/swap/v2/trade/openOrders", null, true,
                    null, false, false);
                mode = await Request(HttpMethod.Get,
                    "/openApi/swap/v1/positionSide/dual", null,
                    true, null, false, false);
            }
            // Balance and available margin both come from the one settlement entry chosen with the
            // Demo flag.
            var settlement = BingXProtocol.SettlementBalance(
                balance, Demo);
            var account = BingXProtocol.Decimal(
                settlement, "balance");
            var freeMargin = BingXProtocol.Decimal(
                settlement, "availableMargin");
            var dual = BingXProtocol.Text(mode, "dualSidePosition");
            var positionMode = BingXPositionModePolicy
                .ParseDualSidePosition(dual);
            // Open orders may arrive wrapped in an orders element or as the array itself, and the
            // fallback accepts both. A missing type attribute counts as not an array.
            if (balance.Attribute("type")?.Value != "array" ||
                positions.Attribute("type")?.Value != "array" ||
                (orders.Element("orders") ?? orders)
                    .Attribute("type")?.Value != "array")
                throw new FormatException(
                    "Incomplete BingX account arrays.");
            // Rows with zero or negative quantity are dropped, so they never reach the id check or
            // the snapshot.
            var livePositions = BingXProtocol.Rows(positions)
                .Select(ParsePosition).Where(x => x.Quantity > 0m)
                .ToArray();
            var openOrders = (orders.Element("orders") ?? orders);
            var open = BingXProtocol.Rows(openOrders)
                .Select(ParseOpenOrder).ToArray();
            // For example, an order for 2 with 3 filled is rejected, while 2 of 2 is accepted.
            if (open.Any(x => x.Trigger < 0m || x.Filled < 0m ||
                x.Filled > x.Quantity))
                throw new FormatException(
                    "Invalid BingX order observation.");
            if (livePositions.Any(x => string.IsNullOrEmpty(x.Id)) ||
                open.Any(x => string.IsNullOrEmpty(x.Id)))
                throw new FormatException(
                    "BingX returned an incomplete account snapshot.");
            // Each position carries the trigger of its one observed
            // stop and take-profit order.
            foreach (var p in livePositions)
            {
                p.StopLoss = ObservedProtection(p, open,
                    positionMode.Mode == BingXPositionMode.Hedge, "STOP_MARKET");
                p.TakeProfit = ObservedProtection(p, open,
                    positionMode.Mode == BingXPositionMode.Hedge, "TAKE_PROFIT_MARKET");
            }
            // Prove isolation for every position and order symbol
            // before publishing the snapshot.
            if (positionMode.Mode == BingXPositionMode.Hedge)
            {
                // Ordinal Distinct verifies a symbol shared by a position and an order only once.
                // Symbols that differ only in case are checked separately.
                foreach (var symbol in livePositions.Select(p => p.Symbol)
                    .Concat(open.Select(o => o.Symbol))
                    .Distinct(StringComparer.Ordinal))
                {
                    try
                    {
                        // A failed or invalid read cannot authorize
                        // reuse of an older isolated tuple.
                        await VerifyEntryMarginMode(symbol,
                            reuseRecentMargins);
                    }
                    catch (InvalidOperationException error)
                    {
                        // Rewrapped so callers see the same exception type as for shape errors,
                        // with the original kept as the inner exception.
                        throw new FormatException(error.Message,
                            error);
                    }
                }
            }
            var context = new TradingContext(Connection,
                TradingMode.Real);
            // The checked increment throws OverflowException at long.MaxValue before any state
            // changes. With accountRevision 7 the snapshot gets revision 8. A missing equity
            // element gives null, not zero.
            var result = new TradingAccountSnapshot(context,
                checked(accountRevision + 1L), started,
                AccountSnapshotCoverage.RestAccount,
                new[]
                {
                    new AccountBalance(
                        BingXProtocol.Text(settlement, "asset"),
                        account, settlement.Element("equity") == null
                            ? (decimal?)null
                            : BingXProtocol.Decimal(settlement,
                                "equity"),
                        freeMargin)
                }, livePositions.Select(ProjectPosition),
                open.Select(ProjectOrder));
            // The owner can press Close while the reads are running;
            // a closed session must not adopt this snapshot.
            this.lifetime.Token.ThrowIfCancellationRequested();
            Balance = account;
            Available = freeMargin;
            Positions = livePositions;
            Orders = open;
            Hedge = positionMode.Mode == BingXPositionMode.Hedge;
            // Records when this account view was adopted, measured on the session clock.
            accountAt = clock.ElapsedMilliseconds;
            Connected = true;
            // Replace the snapshot only after every fetch and
            // validation has succeeded. A failed reconnect must
            // leave the last snapshot for controlled emergency
            // cancellation.
            AccountSnapshot = result;
            // Keeps the counter aligned with the published snapshot, so the next successful read
            // takes the next number.
            accountRevision = result.Revision;
            // For example, if the read started at 100.0 and exposure was observed at 100.5, the
            // flag stays set because this read may predate that exposure.
            if (started >= marketExposureObservedAt)
                unprojectedMarketExposure = false;
            // A valid account snapshot supersedes the private
            // diagnostic observation.
            PrivateRestBaseline(privateSequence);
            // After a valid post-submit account read, a protective link
            // that remains zero has been observed absent, not omitted
            // by an older response shape.
            CaptureObservedProtectionBindings();
            // Reconciles only when a request is pending, the last fill and its order are both
            // known, and a live position matches the fill's symbol.
            if (marketReconciliationRequested &&
                LastMarketFill != null &&
                lastMarketFillOrder != null &&
                livePositions.Any(x => SameAccountSymbol(
                    x.Symbol, LastMarketFill.Symbol)))
            {
                // Builds a market entry record from the last fill's symbol and ids to pass into
                // RememberMarketEntryObservation.
                var pending = new BingXPending
                {
                    Entry = true,
                    EntryType = "MARKET",
                    Symbol = LastMarketFill.Symbol,
                    ClientId = LastMarketFill.ClientId,
                    OrderId = LastMarketFill.OrderId
                };
                RememberMarketEntryObservation(
                    lastMarketFillOrder, pending);
                marketReconciliationRequested = false;
            }
            // Cleared on every successful read, so a request with no matching position is dropped
            // after one read rather than retried.
            marketReconciliationRequested = false;
            // A complete observation with no live positions or orders
            // is evidence that every prior quantity left the account.
            if (livePositions.Length == 0 && open.Length == 0)
                ObserveAccountingFlat(DateTimeOffset.UtcNow
                    .ToUnixTimeMilliseconds());
            else
            {
                // A rebuild failure does not undo the snapshot that was already adopted. It only
                // empties ClosedPositions and sets a notice.
                try { RebuildClosedPositions(); }
                catch (Exception)
                {
                    ClosedPositions = Array.Empty<ClosedAccountPosition>();
                    AccountingNotice = "Saved accounting needs review; account "
                        + "synchronization is separate.";
                }
            }
            // The recovery report is built only when asked for and no Pending entry is
            // outstanding.
            if (Pending == null && reportRecovery)
                BuildRecoveryReport();
        }

        /// <summary>
        /// Returns the monotonic time taken after the clock sync. Throws InvalidOperationException
        /// with a code string for any unresolved entry, open exposure, incomplete response or stale
        /// check.
        /// </summary>
        private async Task<double> PrepareRawPrivateMutation()
        {
            CheckPrivateMutationFence();
            await SyncClock();
            // Both the fence check at the end and the 5-second window are measured from this
            // moment.
            double fenced = TradingAccountSnapshot.MonotonicSeconds;
            // A single unresolved saved entry blocks every new order.
            foreach (var preset in entryPresets.Where(x => x.Phase == "Waiting"))
            {
                // The query uses the converted symbol, and the response is later compared with
                // the same converted symbol.
                var query = Params("symbol",
                    BingXProtocol.Symbol(preset.Symbol));
                // Saved entries may carry only a clientOrderId.
                if (!string.IsNullOrEmpty(preset.OrderId))
                    query.Add("orderId", preset.OrderId);
                else query.Add("clientOrderId", preset.ClientId);
                // Entries are queried one at a time, and the first unresolved entry throws before
                // any later ones are checked.
                var order = await Request(HttpMethod.Get,
                    "/openApi/swap/v2/trade/order", query, true,
                    null, false, false);
                var data = order.Element("order") ?? order;
                var observed = OrderId(data);
                // Starts at -1 so that only a successful parse yielding exactly zero satisfies the
                // condition.
                decimal observedExecuted = -1m;
                // Unexecuted cancellation is the only resolved state.
                // A nonzero execution may still be the saved entry.
                if (!string.IsNullOrWhiteSpace(observed) &&
                    BingXProtocol.Text(data, "symbol") ==
                        BingXProtocol.Symbol(preset.Symbol) &&
                    BingXProtocol.Text(data, "clientOrderId") == preset.ClientId &&
                    (string.IsNullOrEmpty(preset.OrderId) ||
                        observed == preset.OrderId) &&
                    BingXProtocol.Text(data, "status") == "CANCELLED" &&
                    decimal.TryParse(BingXProtocol.Text(data,
                        "executedQty"), NumberStyles.Number,
                        CultureInfo.InvariantCulture,
                        out observedExecuted) &&
                    observedExecuted == 0m)
                    continue;
                // This covers any other outcome: still working, partly or fully executed,
                // mismatched ids or symbol, an unparseable quantity, or no order id.
                throw new InvalidOperationException(
                    "PERSONAL_BINGX_JOURNAL_UNRESOLVED");
            }
            var positions = await Request(HttpMethod.Get,
                "/openApi/swap/v2/user/positions", null, true,
                null, false, false);
            var orders = await Request(HttpMethod.Get,
                "/openApi/swap/v2/trade/openOrders", null, true,
                null, false, false);
            // Do not let arrays missing from an error variant be
            // interpreted as clean untracked flat state.
            if (positions.Attribute("type")?.Value != "array" ||
                (orders.Element("orders") ?? orders)
                    .Attribute("type")?.Value != "array")
                throw new InvalidOperationException(
                    "PERSONAL_BINGX_STATE_INCOMPLETE");
            // Every raw row is checked, and any positive quantity blocks the order.
            foreach (var row in BingXProtocol.Rows(positions))
                if (ParsePosition(row).Quantity > 0m)
                    throw new InvalidOperationException(
                        "PERSONAL_POSITION_OPEN");
            // Any row at all counts as a working order. There is no filter by status.
            var remaining = BingXProtocol.Rows(
                orders.Element("orders") ?? orders).ToArray();
            if (remaining.Length > 0)
                throw new InvalidOperationException(
                    "PERSONAL_WORKING_ORDER");
            // Checked again after all the awaits, so a private attempt that began during these
            // reads also fails this call.
            CheckPrivateMutationFence();
            // For example, with fenced 10.0, a reading of 15.2 fails because 5.2 exceeds 5, while
            // 14.9 passes. A clock reading below fenced also fails.
            if (TradingAccountSnapshot.MonotonicSeconds < fenced ||
                TradingAccountSnapshot.MonotonicSeconds - fenced > 5d)
                throw new InvalidOperationException(
                    "PERSONAL_PRIVATE_STATE_INCOMPLETE_OR_STALE");
            return fenced;
        }
    }
}
