/*
 * Turns a clicked order request plus exchange facts into exact, reproducible order terms. A02Scope
 * and CapturedRequest hold what was asked for, and A02Rules and A02Facts hold instrument bounds
 * and account checks. PreparedTerms.Prepare refuses on any failed check, sizes the quantity down
 * to the step, reserves USDT and builds the JSON body the transport sends. Digests and the native
 * client id are derived only from field values, so the journal can rebuild these objects and
 * compare them against what it stored. Receipts and observations carry exchange outcomes back.
 */
using System;


using System.Globalization;

using System.Security.Cryptography;




namespace Lynx.TradingV2

{
    /// <summary>
    /// Value identity for an account, environment and symbol. Only mainnet or testnet are allowed,
    /// and symbols must be uppercase ASCII letters and digits of at most 40 characters, which lets
    /// Payload put the symbol into JSON unescaped.
    /// </summary>
    public sealed class A02Scope : IEquatable<A02Scope>

    {

        public readonly string AccountUid, Environment, Symbol;

        public A02Scope(string accountUid, string environment, string symbol)

        {

            if (string.IsNullOrWhiteSpace(accountUid) || (environment != "mainnet" && environment != "testnet") || string.IsNullOrWhiteSpace(symbol) || symbol.Length > 40) throw new ArgumentException("Original Bybit UID/environment/symbol required");

            foreach (char ch in symbol) if (!(ch >= 'A' && ch <= 'Z') && !(ch >= '0' && ch <= '9')) throw new ArgumentException("Unsupported symbol");

            AccountUid = accountUid; Environment = environment; Symbol = symbol;

        }

        public bool Equals(A02Scope other) => other != null && AccountUid == other.AccountUid && Environment == other.Environment && Symbol == other.Symbol;

        public override bool Equals(object other) => Equals(other as A02Scope);

        public override int GetHashCode() => (AccountUid + "/" + Environment + "/" + Symbol).GetHashCode();

        /// <summary>
        /// Leaves out Symbol, so every symbol of one account and environment shares one namespace.
        /// The store names its journal after it and rejects records from any other namespace.
        /// </summary>
        public string AccountNamespace { get { return A02Hash.Fields("a02-account-v1", Environment, AccountUid); } }

    }



    public sealed class CapturedRequest

    {

        public readonly string ScenarioIntentId, SettingsRevision, BudgetRevision;

        public readonly A02Scope Scope;

        public readonly decimal Price, NotionalUsdt, TakeProfit, StopLoss;

        public readonly A02Basis TpBasis, SlBasis;

        public readonly double CapturedAt;

        /// <summary>
        /// Two units after CapturedAt, measured on the same clock the caller passed in as now.
        /// </summary>
        public double Deadline => CapturedAt + 2;

        public CapturedRequest(string id, A02Scope scope, decimal price, decimal notional, decimal tp, decimal sl, A02Basis tpBasis, A02Basis slBasis, double now, string settingsRevision, string budgetRevision)

        {

            // Only identity and provenance are checked here. Price, notional and TP/SL ranges are
            // checked later in Prepare against the instrument rules.
            if (string.IsNullOrWhiteSpace(id) || id.Length > 80 || scope == null || !Finite(now) || string.IsNullOrWhiteSpace(settingsRevision) || string.IsNullOrWhiteSpace(budgetRevision)) throw new ArgumentException("Capture identity/provenance required");
            ScenarioIntentId = id; Scope = scope; Price = price; NotionalUsdt = notional; TakeProfit = tp; StopLoss = sl;
            TpBasis = tpBasis; SlBasis = slBasis; CapturedAt = now; SettingsRevision = settingsRevision; BudgetRevision = budgetRevision;
        }
        internal static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);

        /// <summary>
        /// Covers every captured field except CapturedAt, so the same clicked terms captured at
        /// different times give the same digest.
        /// </summary>
        public string Digest { get { return A02Hash.Fields("a02-capture-v1", ScenarioIntentId, Scope.AccountUid, Scope.Environment, Scope.Symbol, A02Hash.Number(Price), A02Hash.Number(NotionalUsdt), A02Hash.Number(TakeProfit), A02Hash.Number(StopLoss), TpBasis.ToString(), SlBasis.ToString(), SettingsRevision, BudgetRevision); } }

    }



    public sealed class A02Rules

    {

        public readonly decimal Tick, Step, MinQty, MaxQty, MinNotional, MinPrice, MaxPrice;

        public readonly string Fingerprint;

        public A02Rules(decimal tick, decimal step, decimal minQty, decimal maxQty, decimal minNotional, decimal minPrice, decimal maxPrice)

        {

            // Tick, step, min quantity and min price must be positive, each max must be at least
            // its min, and min notional must not be negative.
            if (tick <= 0 || step <= 0 || minQty <= 0 || maxQty < minQty || minNotional < 0 || minPrice <= 0 || maxPrice < minPrice) throw new ArgumentException("Invalid instrument rules");

            Tick = tick; Step = step; MinQty = minQty; MaxQty = maxQty; MinNotional = minNotional; MinPrice = minPrice; MaxPrice = maxPrice;

            // Hashes all seven bounds. PreparedTerms keeps this fingerprint and folds it into its
            // digest, so different rules yield different terms.
            Fingerprint = A02Hash.Fields("rules-v1", A02Hash.Number(tick), A02Hash.Number(step), A02Hash.Number(minQty), A02Hash.Number(maxQty), A02Hash.Number(minNotional), A02Hash.Number(minPrice), A02Hash.Number(maxPrice));

        }

    }



    public sealed class A02Facts

    {

        public readonly A02Scope Scope;

        public readonly A02Rules Rules;

        public readonly string BundleId, PolicyVersion, Error;

        public readonly long Epoch;

        public readonly bool Complete, Supported, Flat, NoForeignOrders, ObservationAvailable;

        public readonly decimal AvailableUsdt, FeeBound;

        public readonly int PositionIdx;

        public readonly double SampleAt, ServerLowMs, ServerHighMs;

        /// <summary>
        /// Nothing is validated here; Refusal checks completeness, scope and ranges. A null error
        /// becomes an empty string.
        /// </summary>
        public A02Facts(A02Scope scope, A02Rules rules, string bundle, long epoch, bool complete, bool supported, bool flat, bool noForeignOrders, bool observation, decimal available, decimal fee, int positionIdx, string policy, double sample, double serverLow, double serverHigh, string error = "")

        { Scope = scope; Rules = rules; BundleId = bundle; Epoch = epoch; Complete = complete; Supported = supported; Flat = flat; NoForeignOrders = noForeignOrders; ObservationAvailable = observation; AvailableUsdt = available; FeeBound = fee; PositionIdx = positionIdx; PolicyVersion = policy; SampleAt = sample; ServerLowMs = serverLow; ServerHighMs = serverHigh; Error = error ?? ""; }

        /// <summary>
        /// Picks an exchange timestamp in ms. Elapsed ms since the sample is added to the low and
        /// high server readings, each widened by 0.1% of elapsed, and the midpoint is taken.
        /// Example: sample 100.0, now 100.5, low 1,000,000 and high 1,000,040 give elapsed 500,
        /// bounds 1,000,499.5 and 1,000,540.5, and a selection of 1,000,520.
        /// </summary>
        public long Timestamp(double now)

        {

            double atSent = (now - SampleAt) * 1000d;

            double halfError = Math.Abs(atSent) * .001d;

            double offsetMin = ServerLowMs + atSent - halfError;

            double offsetMax = ServerHighMs + atSent + halfError;

            // Refuses if any value is not finite, elapsed is negative or over 5000 ms, the lower
            // bound is not positive, or the interval is 1999 ms wide or more.
            if (!CapturedRequest.Finite(atSent) || !CapturedRequest.Finite(offsetMin) || !CapturedRequest.Finite(offsetMax) || offsetMin <= 0 || atSent < 0 || atSent > 5000 || offsetMax < offsetMin || offsetMax - offsetMin >= 1999d) throw new InvalidOperationException("Clock interval unavailable");
            long selected = (long)Math.Floor((offsetMin + offsetMax) / 2d);
            // The selection must be within 5000 ms of the upper bound and under 1000 ms past the
            // lower bound. In the example, 1,000,520 lies inside 995,540.5 to 1,001,499.5.
            if (selected < offsetMax - 5000d || selected >= offsetMin + 1000d) throw new InvalidOperationException("Full clock interval outside recv_window");
            return selected;
        }

        /// <summary>
        /// Returns the first failed check as text, or null when the facts allow an order. An
        /// incomplete bundle reports its own Error before scope is checked. PositionIdx must be 0
        /// or 1, and FeeBound must be at least 0 and below 1.
        /// </summary>
        public string Refusal(A02Scope original) { if (!Complete) return Error.Length > 0 ? Error : "Required facts unavailable"; if (!original.Equals(Scope) || Rules == null || string.IsNullOrWhiteSpace(BundleId) || string.IsNullOrWhiteSpace(PolicyVersion)) return "Source scope/provenance mismatch"; if (!Supported || PositionIdx != 0 && PositionIdx != 1) return "Unsupported account/profile/mode"; if (!Flat) return "Original instrument is not flat on both legs"; if (!NoForeignOrders) return "Unassociated native order/activity"; if (!ObservationAvailable) return "Observation path unavailable"; if (AvailableUsdt < 0 || FeeBound < 0 || FeeBound >= 1) return "Invalid capacity/fee facts"; return null; }

    }



    public sealed class PreparedTerms

    {

        public readonly CapturedRequest Capture;

        public readonly decimal Quantity, Reservation;

        public readonly string Digest, NativeClientId, RulesFingerprint;

        public readonly int PositionIdx;

        /// <summary>
        /// Internal, so terms come only from Prepare or the store's Decode. The digest leaves out
        /// the reservation, and the client id depends only on the capture.
        /// </summary>
        internal PreparedTerms(CapturedRequest c, decimal q, decimal reservation, string rules, int position)

        { Capture = c; Quantity = q; Reservation = reservation; RulesFingerprint = rules; PositionIdx = position; Digest = A02Hash.Fields("a02-terms-v1", c.Digest, A02Hash.Number(q), rules, position.ToString(CultureInfo.InvariantCulture)); NativeClientId = NativeIdentity(c); }

        /// <summary>
        /// Uses only environment, account, symbol and intent id, so preparing the same intent
        /// again, even at a new price, gives the same orderLinkId. The store treats a repeated id
        /// as a conflict.
        /// </summary>
        internal static string NativeIdentity(CapturedRequest c) => "lv2-" + A02Hash.Fields("a02-native-v1", c.Scope.Environment, c.Scope.AccountUid, "linear", c.Scope.Symbol, c.ScenarioIntentId).Substring(0, 32);

        public static PreparedTerms Prepare(CapturedRequest c, A02Facts f)

        {

            string reason = f.Refusal(c.Scope); if (reason != null) throw new InvalidOperationException(reason);

            // Price must lie within bounds and be a whole multiple of Tick. The decimal remainder
            // check means no rounding slips through.
            var r = f.Rules; if (c.Price < r.MinPrice || c.Price > r.MaxPrice || c.Price % r.Tick != 0 || c.NotionalUsdt <= 0) throw new InvalidOperationException("Invalid exact clicked price/notional");

            // The order is a buy with TP above the price and SL between zero and the price. Both
            // must be on tick, and each trigger basis value must be 1 to 3.
            if ((int)c.TpBasis < 1 || (int)c.TpBasis > 3 || (int)c.SlBasis < 1 || (int)c.SlBasis > 3 || c.TakeProfit <= c.Price || c.StopLoss <= 0 || c.StopLoss >= c.Price || c.TakeProfit % r.Tick != 0 || c.StopLoss % r.Tick != 0) throw new InvalidOperationException("Fixed absolute TP/SL and explicit tick-valid bases required");

            // Quantity floors to a multiple of Step, so the spent notional never exceeds the
            // request. Example: 100 USDT at 25000 with step 0.001 gives 0.004 and notional 100,
            // while 50 USDT at 30000 gives 0.001 and notional 30.
            decimal q = Math.Floor(c.NotionalUsdt / c.Price / r.Step) * r.Step, notional = q * c.Price;

            if (q < r.MinQty || q > r.MaxQty || notional < r.MinNotional || notional > c.NotionalUsdt) throw new InvalidOperationException("Quantity/notional outside instrument bounds");

            // Counts the fee bound twice on top of the notional. Example: notional 100 with
            // FeeBound 0.0006 reserves 100.12, which must not exceed AvailableUsdt.
            decimal reservation = notional * (1m + 2m * f.FeeBound);

            if (reservation > f.AvailableUsdt) throw new InvalidOperationException("Insufficient conservative USDT capacity");

            return new PreparedTerms(c, q, reservation, r.Fingerprint, f.PositionIdx);

        }

        /// <summary>
        /// Rebuilt on each read from readonly fields. Numbers go through A02Hash.Number, trigger
        /// bases are written as enum names, and positionIdx is a bare JSON number.
        /// </summary>
        public string Payload { get { return "{\"category\":\"linear\",\"symbol\":\"" + Capture.Scope.Symbol + "\",\"side\":\"Buy\",\"orderType\":\"Limit\",\"qty\":\"" + A02Hash.Number(Quantity) + "\",\"price\":\"" + A02Hash.Number(Capture.Price) + "\",\"timeInForce\":\"GTC\",\"positionIdx\":" + PositionIdx + ",\"orderLinkId\":\"" + NativeClientId + "\",\"reduceOnly\":false,\"closeOnTrigger\":false,\"takeProfit\":\"" + A02Hash.Number(Capture.TakeProfit) + "\",\"stopLoss\":\"" + A02Hash.Number(Capture.StopLoss) + "\",\"tpslMode\":\"Partial\",\"tpOrderType\":\"Market\",\"slOrderType\":\"Market\",\"tpTriggerBy\":\"" + Capture.TpBasis + "\",\"slTriggerBy\":\"" + Capture.SlBasis + "\"}"; } }

    }



    public sealed class A02Receipt

    {

        public readonly A02ReceiptKind Kind;

        public readonly string NativeClientId, NativeOrderId, Message;

        /// <summary>
        /// Null ids and messages become empty strings, so readers never see null.
        /// </summary>
        public A02Receipt(A02ReceiptKind kind, string clientId, string nativeId, string message = "") { Kind = kind; NativeClientId = clientId; NativeOrderId = nativeId ?? ""; Message = message ?? ""; }

    }



    public sealed class A02Observation

    {

        public readonly A02Scope Scope;

        public readonly string NativeClientId, NativeOrderId, BundleId;

        public readonly A02State State;

        public readonly decimal Price, Quantity, Filled, AveragePrice, PositionQuantity, TpCovered, SlCovered, PositionAveragePrice;

        public readonly bool Complete, Reconciled, Flat, FreshCapacity, PositionVerified;

        public readonly long SourceRevision;

        /// <summary>
        /// A plain holder with no checks. The reconcile flags default to false, and
        /// PositionVerified defaults to true.
        /// </summary>
        public A02Observation(A02Scope scope, string client, string order, string bundle, long revision, A02State state, decimal price, decimal quantity, decimal filled, decimal average, decimal position, decimal tpCovered, decimal slCovered, bool complete, bool reconciled = false, bool flat = false, bool freshCapacity = false, decimal positionAverage = 0m, bool positionVerified = true)

        { Scope = scope; NativeClientId = client; NativeOrderId = order; BundleId = bundle; SourceRevision = revision; State = state; Price = price; Quantity = quantity; Filled = filled; AveragePrice = average; PositionQuantity = position; PositionAveragePrice = positionAverage; PositionVerified = positionVerified; TpCovered = tpCovered; SlCovered = slCovered; Complete = complete; Reconciled = reconciled; Flat = flat; FreshCapacity = freshCapacity; }

    }

}
