/*
 * Signed REST reads of one Bybit USDT linear account for the full reconciliation pass of
 * BybitPrivateClient. FindIntent looks one order up by link id or exchange id in the realtime
 * list, then in the history. Snapshot reads the unified USDT wallet, every USDT linear position
 * and every open order, page by page, into a RestAccount snapshot. Every reply must carry
 * retCode 0 and a server time within a minute of the exchange clock, and the caller's check runs
 * after each request so a changed account stops the read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.TradingAdapters.Native;

namespace TickTerminalBench
{
    internal sealed class BybitAccountReader
    {
        private const int MaxPages = 20;
        private readonly Func<string, string, Task<string>> signedGet;
        private readonly Func<long> nowMs;
        private readonly Action check;

        public BybitAccountReader(Func<string, string, Task<string>> signedGet, Func<long> nowMs, Action check)
        {
            this.signedGet = signedGet ?? throw new ArgumentNullException(nameof(signedGet));
            this.nowMs = nowMs ?? throw new ArgumentNullException(nameof(nowMs));
            this.check = check ?? (() => { });
        }

        public static string Text(XElement row, string field) => NativeJson.Text(row, field);

        /// <summary>An empty field reads as 0; any other text that is not a finite number throws.</summary>
        public static float StateNumber(XElement row, string field)
        {
            string text = Text(row, field);
            if (text.Length == 0) return 0f;
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || float.IsNaN(value) || float.IsInfinity(value))
                throw new FormatException("Invalid " + field + " in account reply.");
            return value;
        }

        /// <summary>True only for the literal true; a missing flag reads as false.</summary>
        public static bool OptionalFlag(XElement row, string field) => Text(row, field) == "true";

        private static decimal? OptionalDecimal(XElement row, string field)
        {
            string text = Text(row, field);
            if (text.Length == 0) return null;
            if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal value))
                throw new FormatException("Invalid " + field + " in account reply.");
            return value;
        }

        /// <summary>
        /// Copies one native order row; a zero limit or trigger price reads as absent, while an
        /// empty attached stop or take-profit reads as 0 (none set).
        /// </summary>
        public static AccountOrder ParseOrder(XElement row, TradingContext context)
        {
            var instrument = new InstrumentKey(context.Connection.Venue, "LINEAR", Text(row, "symbol"));
            decimal? Level(string field) { decimal? value = OptionalDecimal(row, field); return value > 0m ? value : null; }
            return new AccountOrder(instrument, Text(row, "orderId"), Text(row, "orderLinkId"), Text(row, "orderStatus"),
                Text(row, "side"), OptionalDecimal(row, "qty") ?? 0m, OptionalDecimal(row, "cumExecQty"), Level("price"),
                Text(row, "orderType"), OptionalFlag(row, "reduceOnly"), OptionalDecimal(row, "stopLoss") ?? 0m, OptionalDecimal(row, "takeProfit") ?? 0m,
                Level("triggerPrice"), Text(row, "triggerBy"), Text(row, "stopOrderType"));
        }

        /// <summary>
        /// Returns the order row for the id on the symbol, from the realtime list or else the
        /// history, or null when neither holds it.
        /// </summary>
        public async Task<XElement> FindIntent(TradingContext context, string symbol, string id, bool exchangeId)
        {
            string query = "category=linear&symbol=" + Uri.EscapeDataString(symbol) + "&" +
                (exchangeId ? "orderId=" : "orderLinkId=") + Uri.EscapeDataString(id);
            foreach (string path in new[] { "/v5/order/realtime", "/v5/order/history" })
            {
                XElement row = Rows(await ReadAsync(path, query)).FirstOrDefault(item =>
                    Text(item, "symbol") == symbol && Text(item, exchangeId ? "orderId" : "orderLinkId") == id);
                if (row != null) return row;
            }
            return null;
        }

        /// <summary>Reads wallet, positions and open orders into one RestAccount snapshot.</summary>
        public async Task<TradingAccountSnapshot> Snapshot(TradingContext context, long revision, double observedAt)
        {
            var balances = new List<AccountBalance>();
            XElement wallet = await ReadAsync("/v5/account/wallet-balance", "accountType=UNIFIED&coin=USDT");
            foreach (XElement coin in Rows(wallet).SelectMany(account => account.Element("coin")?.Elements("item") ?? Enumerable.Empty<XElement>()))
                if (Text(coin, "coin") == "USDT")
                    balances.Add(new AccountBalance("USDT", OptionalDecimal(coin, "walletBalance") ?? 0m, OptionalDecimal(coin, "equity"),
                        OptionalDecimal(coin, "availableToWithdraw")));
            var positions = new List<AccountPosition>();
            foreach (XElement row in await PagesAsync("/v5/position/list", "category=linear&settleCoin=USDT&limit=200"))
            {
                string side = Text(row, "side");
                if (side != "Buy" && side != "Sell") continue;
                var instrument = new InstrumentKey(context.Connection.Venue, "LINEAR", Text(row, "symbol"));
                long opened = (long)(OptionalDecimal(row, "createdTime") ?? 0m);
                positions.Add(new AccountPosition(new PositionKey(context, instrument, side == "Buy" ? PositionSide.Long : PositionSide.Short),
                    Text(row, "symbol") + ":" + Text(row, "positionIdx"), OptionalDecimal(row, "size") ?? 0m, OptionalDecimal(row, "avgPrice"),
                    OptionalDecimal(row, "unrealisedPnl"), OptionalDecimal(row, "stopLoss") ?? 0m, OptionalDecimal(row, "takeProfit") ?? 0m,
                    opened > 0 ? opened : (long?)null));
            }
            var orders = (await PagesAsync("/v5/order/realtime", "category=linear&settleCoin=USDT&limit=50"))
                .Select(row => ParseOrder(row, context)).ToList();
            return new TradingAccountSnapshot(context, revision, observedAt, AccountSnapshotCoverage.RestAccount, balances, positions, orders);
        }

        private async Task<List<XElement>> PagesAsync(string path, string query)
        {
            var rows = new List<XElement>();
            string cursor = "";
            for (int page = 0; page < MaxPages; page++)
            {
                XElement reply = await ReadAsync(path, query + (cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(cursor)));
                rows.AddRange(Rows(reply));
                cursor = Text(reply.Element("result"), "nextPageCursor");
                if (cursor.Length == 0) return rows;
            }
            throw new InvalidOperationException("Account inventory exceeds the read budget.");
        }

        private async Task<XElement> ReadAsync(string path, string query)
        {
            string raw = await signedGet(path, query);
            check();
            XElement reply = NativeJson.Parse(raw);
            if (Text(reply, "retCode") != "0")
                throw new InvalidOperationException("Bybit refused the account read: " + Text(reply, "retMsg"));
            if (!long.TryParse(Text(reply, "time"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long time) ||
                Math.Abs(nowMs() - time) > 60000L)
                throw new InvalidOperationException("Account reply time is outside the exchange clock window.");
            return reply;
        }

        private static IEnumerable<XElement> Rows(XElement reply) =>
            reply?.Element("result")?.Element("list")?.Elements("item") ?? Enumerable.Empty<XElement>();
    }
}
