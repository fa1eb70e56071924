/*
 * Runs the order side of a BingX perpetual futures session: confirming leverage, checking entries
 * before they are sent, keeping a journal of dynamic exit presets, syncing fill history, and
 * sending reducing exits. Shared session state (Pending, Busy, Armed, RecoveryReady,
 * AccountSnapshot, the entryPresets journal saved by SaveDynamicExits, and the warmEntry* cache)
 * connects the steps. A confirmed leverage read is cached so a following VerifyLeverage can reuse
 * it instead of reading again. A preset is captured before an entry is sent and activated only
 * after its fill is verified. Exit either sends a MARKET order or takes the cached LIMIT path, and
 * a LIMIT exit is confirmed from the private stream first and by REST only as a fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Lynx.Cache.Streaming;
using Lynx.Trading;
using Lynx.TradingAdapters.BingX;

namespace TickTerminalBench.BingX;

public sealed partial class BingXSession : IDisposable {
    /// <summary>
    /// True only when both the long and the short leverage in the read equal the target; the int
    /// converts to decimal, so 20 matches a read of 20.0.
    /// </summary>
    bool BothLeverage(XElement data,int expected) {
        return BingXProtocol.Decimal(data,"longLeverage")==expected&&BingXProtocol.Decimal(data,"shortLeverage")==expected;
    }

    /// <summary>
    /// Resolves a pending leverage command by reading the current state and never writing it again.
    /// It returns and leaves Pending in place when nothing of action "leverage" is pending or when
    /// the read does not satisfy the policy. On a match it clears Pending and sets the outcome to
    /// Pending rather than success, because the entry must still be checked. It then caches the
    /// read so the next entry check can use it.
    /// </summary>
    async Task ReconcileLeverage() {
        if(Pending==null||Pending.Action!="leverage")return;
        // The stored target must lie between 1 and 1000 before any request goes out; a value
        // outside that range means the saved pending record is malformed.
        if(Pending.Leverage<1||Pending.Leverage>1000)throw new FormatException("Invalid pending leverage target.");
        string symbol=BingXProtocol.Symbol(Pending.Symbol);
        XElement leverage=await Request(HttpMethod.Get,"/openApi/swap/v2/trade/leverage",Params("symbol",symbol),true);
        ValidateLeverageRead(leverage);
        // In hedge mode the other side's stored leverage is passed to the policy as well; in
        // one-way mode it is null.
        decimal? other=Hedge?(decimal?)Pending.OtherLeverage:null;
        if(!PositionLeveragePolicy.Matches(ObservedPositionMode,Pending.Direction,Pending.Leverage,
            BingXProtocol.Decimal(leverage,"longLeverage"),BingXProtocol.Decimal(leverage,"shortLeverage"),other))return;
        resolutionEvidence="GET confirms "+(Hedge?Pending.Direction.ToString():"both-side")+" leverage target "+Pending.Leverage.ToString()+"; state observed, no repeated leverage write.";
        SavePending(null);
        reconciledOutcome=TradingCommandOutcome.Unknown;
        // The cache is stamped with the symbol, the account snapshot and a monotonic time, and
        // WarmEntryCurrent decides later whether it is still usable.
        warmEntrySymbol=symbol;warmEntryAccount=AccountSnapshot;warmEntryLeverage=leverage;warmEntryAt=TradingAccountSnapshot.MonotonicSeconds;
        Notice="Target leverage confirmed. Check the entry again; no order sent.";
    }

    /// <summary>
    /// Entry preflight that throws and sends no order on failure. The checks run in a fixed order:
    /// maximum and whole-number leverage, then a mismatch (raised as its own exception type), then
    /// available size. Example: current 10, expected 20, maximum 125 gives
    /// EntryLeverageMismatchException; current 20, expected 20, available 0.5 and quantity 1 fails
    /// on size.
    /// </summary>
    async Task VerifyLeverage(string symbol,bool isLong,int expected,decimal quantity) {
        if(expected<1||expected>1000)throw new ArgumentException("Invalid expected leverage.");
        // Uses the cached leverage read when it is still current for this symbol; otherwise makes
        // a fresh signed GET.
        XElement data=WarmEntryCurrent(symbol)?warmEntryLeverage:await Request(HttpMethod.Get,"/openApi/swap/v2/trade/leverage",Params("symbol",symbol),true);
        string side=isLong?"Long":"Short";
        decimal current=BingXProtocol.Decimal(data,isLong?"longLeverage":"shortLeverage");
        // Field names are built from the side, for example "maxLongLeverage" or
        // "availableShortVol".
        decimal maximum=BingXProtocol.Decimal(data,"max"+side+"Leverage");
        decimal available=BingXProtocol.Decimal(data,"available"+side+"Vol");
        // A fractional leverage such as 12.5 fails here, because Truncate gives 12.
        if(maximum<expected||current!=decimal.Truncate(current))
            throw new InvalidOperationException("BingX "+side+" leverage is "+BingXProtocol.Number(current)+"x; entry requests "+expected.ToString()+"x, contract maximum "+BingXProtocol.Number(maximum)+"x. Set the selected side's leverage in DATA / ACCOUNT, then check again. No order sent.");
        if(current!=expected)
            throw new EntryLeverageMismatchException("BingX "+side+" leverage is "+BingXProtocol.Number(current)+"x; entry requests "+expected.ToString()+"x. Set the selected side's leverage in DATA / ACCOUNT, then check again. No order sent.");
        if(available<quantity)
            throw new InvalidOperationException("BingX available "+side+" quantity is "+BingXProtocol.Number(available)+"; entry requests "+BingXProtocol.Number(quantity)+". Reduce entry size. No order sent.");
    }

    internal IReadOnlyList<EntryPreset> EntryPresets=>entryPresets.AsReadOnly();

    /// <summary>
    /// Does nothing when neither trailing nor decay is enabled. Otherwise it runs the policy on a
    /// fixed synthetic price scenario to test that the settings are valid. Trailing also requires a
    /// stop loss above zero, and decay requires a take profit above zero.
    /// </summary>
    internal static void ValidateEntryPreset(TradingCommand command,DynamicExitSettings settings){
        if(!settings.Trailing&&!settings.Decay)return;
        if(!DynamicExitPolicy.Evaluate(command.Side==PositionSide.Long,100f,100f,100f,99f,102f,102f,0f,false,settings).Valid||
            settings.Trailing&&command.StopLoss<=0||settings.Decay&&command.TakeProfit<=0)throw new ArgumentException("Entry presets require valid settings and the corresponding attached SL/TP.");
    }

    /// <summary>
    /// Journals a preset before its entry is sent, and returns null when no dynamic exit is
    /// enabled. The guard requires a session that is idle, armed and recovery-ready, with no
    /// pending command and a healthy journal. The command must be Open or Add on the same account
    /// context, an Add needs a fresh account, and the expected position mode must match what was
    /// observed (Hedge when the account is in hedge mode).
    /// </summary>
    internal EntryPreset CaptureEntryPreset(TradingCommand command,DynamicExitSettings settings){
        ValidateEntryPreset(command,settings);
        if(!settings.Trailing&&!settings.Decay)return null;
        if(Busy||!Armed||!RecoveryReady||Pending!=null||dynamicExitJournalFailed||!command.Intent.Context.Equals(AccountSnapshot.Context)||
            command.Kind!=TradingCommandKind.MarketEntry&&command.Kind!=TradingCommandKind.LimitEntry||command.Kind!=TradingCommandKind.MarketEntry&&!AccountFresh||
            command.ExpectedPositionMode!=TradingPositionMode.Unknown&&command.ExpectedPositionMode!=ObservedPositionMode||Hedge&&command.ExpectedPositionMode!=TradingPositionMode.Hedge)
            throw new InvalidOperationException("Check a new entry on the fresh original account first.");
        // An Add is checked against the exposure already held on this instrument and side.
        if(command.Kind!=TradingCommandKind.MarketEntry)EntryExposurePolicy.Validate(AccountSnapshot,command.Intent.Instrument,ObservedPositionMode,command.Side,null);
        string client=BingXExecutionAdapter.ClientId(command.Intent);
        // Rows are keyed by the client id derived from the intent, so capturing the same entry
        // twice throws instead of tying a preset to a resent order.
        if(entryPresets.Any(p=>p.ClientId==client))throw new InvalidOperationException("Entry preset already captured; do not resend.");
        // Finished rows (Activated or Stopped) are pruned before the capacity check, so only live
        // rows count toward the limit of 256.
        entryPresets.RemoveAll(p=>p.Phase=="Activated"||p.Phase=="Stopped");
        if(entryPresets.Count>=256)throw new InvalidOperationException("Entry preset journal is full; review saved entries.");
        var row=new EntryPreset{ClientId=client,Symbol=command.Intent.Instrument.Symbol,Mode=ObservedPositionMode,Side=command.Side,
            Run=dynamicExitRun,Quantity=BingXProtocol.Number(command.Quantity),Stop=BingXProtocol.Number(command.StopLoss),Take=BingXProtocol.Number(command.TakeProfit),
            Trailing=settings.Trailing,Activation=settings.ActivationPercent,Distance=settings.DistancePercent,
            Decay=settings.Decay,Delay=settings.DelaySeconds,Target=settings.TargetPercent,Duration=settings.DurationSeconds};
        // The row is saved at once so that it survives a restart before the entry fills.
        entryPresets.Add(row);SaveDynamicExits();return row;
    }

    /// <summary>
    /// Moves only a Waiting row that is still in the journal into Review; any other row is left
    /// unchanged.
    /// </summary>
    internal void ReviewEntryPreset(EntryPreset row,string reason){if(!entryPresets.Contains(row)||row.Phase!="Waiting")return;row.Phase="Review";row.Reason=reason;SaveDynamicExits();}

    /// <summary>
    /// Returns null unless the mode, phase and run all match and the verified position object
    /// itself is still in the current snapshot. The snapshot check is by reference, not by an equal
    /// value.
    /// </summary>
    internal DynamicExitStrategy ActivateEntryPreset(EntryPreset row){
        if(row.Mode!=ObservedPositionMode||row.Phase!="Waiting"||row.Run!=dynamicExitRun||row.VerifiedPosition is null||!AccountSnapshot.Positions.Any(p=>ReferenceEquals(p,row.VerifiedPosition)))return null;
        // The exact original lifecycle binds presets to its exchange position. Never use a fuzzy later match.
        var position=row.VerifiedPosition;
        // The strategy is bound to the position's key and exchange id and starts at the current
        // Unix time in milliseconds.
        var strategy=StartDynamicExit(position.Key,position.ExchangeId,row.Settings,DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The recovery report is rebuilt after the save so that it shows the Activated phase.
        row.Phase="Activated";row.Reason="Presets activated on original observed fill.";SaveDynamicExits();BuildRecoveryReport();return strategy;
    }

    /// <summary>
    /// Moves a Waiting preset of the current run to a replacement client id. It clears the order id
    /// and the verified position so the replacement fill must be verified again. SingleOrDefault
    /// throws if two rows match, which CaptureEntryPreset rules out by rejecting duplicate client
    /// ids.
    /// </summary>
    void TransferEntryPreset(string originalClient,string newClient){
        var row=entryPresets.SingleOrDefault(p=>p.ClientId==originalClient&&p.Phase=="Waiting"&&p.Run==dynamicExitRun);if(row==null)return;
        row.ClientId=newClient;row.OrderId=null;row.VerifiedPosition=null;row.Reason="Waiting for reconciled replacement entry fill.";SaveDynamicExits();
    }

    public IReadOnlyList<AccountExecution> Executions => executions.AsReadOnly();
    public long ExecutionsThrough { get; private set; }
    public string ExecutionNotice { get; private set; }

    /// <summary>
    /// Reads a field that can appear under either of two names. If both are present and differ it
    /// throws; otherwise it returns whichever is present, preferring the first.
    /// </summary>
    static string Alias(XElement row,string first,string second) {
        string left=BingXProtocol.Text(row,first);
        string right=BingXProtocol.Text(row,second);
        if(left.Length>0&&right.Length>0&&left!=right)throw new FormatException("Conflicting execution fields.");
        return left.Length>0?left:right;
    }

    /// <summary>
    /// Parses with the invariant culture and float styles, so "1.5e-3" is accepted; text that does
    /// not parse throws instead of becoming zero.
    /// </summary>
    static decimal RequiredNumber(string text) {
        decimal value;
        if(!decimal.TryParse(text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out value))
            throw new FormatException("Missing execution number.");
        return value;
    }

    /// <summary>
    /// Converts an execution into a saved row. The scope maps to BOTH, LONG or SHORT, and any other
    /// scope becomes null; a missing fee or PnL stays null rather than zero.
    /// </summary>
    FillRow SaveRow(AccountExecution row) => new() {
        Symbol=row.Instrument.Symbol,Id=row.Id,OrderId=row.OrderId,Side=row.Side,
        PositionSide=row.Position.Scope==PositionScope.Net?"BOTH":row.Position.Scope==PositionScope.Long?"LONG":row.Position.Scope==PositionScope.Short?"SHORT":null,
        PositionId=row.Position.ExchangeId,Time=row.Time,Price=BingXProtocol.Number(row.Price),Quantity=BingXProtocol.Number(row.Quantity),
        Fee=row.FeeCost==null?null:BingXProtocol.Number(row.FeeCost.Value),Asset=row.FeeAsset,
        Pnl=row.ReportedRealizedPnl==null?null:BingXProtocol.Number(row.ReportedRealizedPnl.Value)};

    /// <summary>
    /// Returns false without any work when the session is disposed or busy; otherwise it holds Busy
    /// for the whole sync. Steps: check the window, load saved fills, sync the clock, discover
    /// fills, replace order-level rows with per-symbol fill details when needed, parse, read and
    /// bind accounting, then commit. Any exception only sets the notice, writes a trace and returns
    /// false, leaving saved fills as they were.
    /// </summary>
    public async Task<bool> RefreshExecutions(long from,long through) {
        if(disposed||Busy)return false;Busy=true;
        try {
            // The window must start above zero, must not end before it starts, may span at most
            // 604800000 ms (seven days), and may end at most 5 s in the future. Example: from 1000
            // and through 604801000 passes; through 604801001 fails.
            if(from<=0||through<from||through-from>604800000L||through>DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()+5000)throw new ArgumentException("Choose an execution window of at most seven days.");
            LoadExecutions();
            await SyncClock();
            var q=new Dictionary<string,string>{["tradingUnit"]="COIN",
                ["currency"]="USDT",["startTs"]=from.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["endTs"]=through.ToString(System.Globalization.CultureInfo.InvariantCulture)};
            var response=await Request(HttpMethod.Get,"/openApi/swap/v2/trade/allFillOrders",q,true);
            // The list may be wrapped in fill_orders or be the response itself; either way its
            // type attribute must be "array".
            var array=response.Element("fill_orders")??response;
            if(array.Attribute("type")?.Value!="array")throw new FormatException("Execution response is not a complete array shape.");
            var discovered=BingXProtocol.Rows(array).ToArray();
            // Exactly 1000 rows or more is treated as a possible cut-off page, so the whole sync
            // fails rather than committing part of the history.
            if(discovered.Length>=1000)throw new FormatException("Order discovery may be truncated; narrow the window.");
            // If any discovered row lacks a tradeId, the discovery rows are replaced entirely by
            // per-symbol fill history, and accounting is read as well.
            bool details=discovered.Any(r=>String.IsNullOrEmpty(BingXProtocol.Text(r,"tradeId")));
            AccountCashFlow[] accounting=null;
            if(details){
                var fills=new List<XElement>();
                // One detail request is made per distinct normalized symbol, compared ordinally.
                foreach(string symbol in discovered.Select(r=>BingXProtocol.Symbol(BingXProtocol.Text(r,"symbol"))).Distinct(StringComparer.Ordinal)){
                    var detail=await Request(HttpMethod.Get,"/openApi/swap/v2/trade/fillHistory",new Dictionary<string,string>{["symbol"]=symbol,["startTs"]=from.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        ["endTs"]=through.ToString(System.Globalization.CultureInfo.InvariantCulture),["pageSize"]="1000"},true);
                    var detailArray=detail.Element("fill_history_orders")??detail.Element("fill_orders");
                    if(detailArray?.Attribute("type")?.Value!="array")throw new FormatException("Native fill details array missing.");
                    var rows=BingXProtocol.Rows(detailArray).ToArray();
                    decimal? total=BingXProtocol.OptionalDecimal(detail,"total");
                    // Treated as truncated when the page holds 1000 rows or the reported total
                    // exceeds the rows returned; when total is missing, the comparison is false.
                    if(rows.Length>=1000||total>rows.Length)throw new FormatException("Native fill history truncated; narrow the window.");
                    fills.AddRange(rows);
                }
                discovered=fills.ToArray();
            }
            // A row that fails to parse throws, and the whole sync fails.
            var parsedRows=discovered.Select(ParseExecution).ToArray();
            if(parsedRows.Length>=1000)throw new FormatException("Execution response may be truncated; use a smaller window.");
            // Every fill must fall inside the requested window, with both ends included.
            if(parsedRows.Any(r=>r.Time<from||r.Time>through))throw new FormatException("Execution outside requested window.");
            // The accounting rows returned through the out parameter replace the ones that were
            // read.
            if(details){accounting=await ReadAccountingRows(from,through);parsedRows=BindNativeAccounting(parsedRows,accounting,out accounting);}
            // Checked after the last request and before any commit, so a session shut down
            // meanwhile commits nothing.
            lifetime.Token.ThrowIfCancellationRequested();
            // The flag is true only on the path with no accounting read; after accounting is
            // committed, an empty call repeats the commit with the flag set.
            CommitExecutions(parsedRows,through,accounting==null);
            if(accounting!=null){
                CommitAccounting(accounting,from,through);CommitExecutions(Array.Empty<AccountExecution>(),through,true);
                // A paginated income listing is not a historical account valuation. Keep it as explicit
                // accounting evidence; never export it as a point-in-time account ledger.
                cachedIncome=accounting;cachedIncomeFrom=from;cachedIncomeThrough=through;
            }
            ExecutionNotice="Observed fills: "+executions.Count+"; incomplete fees: "+executions.Count(r=>!r.FeeComplete)+". REST observations; full lifetime coverage is not yet verified.";
            return true;
        } catch(Exception ex) {
            ExecutionNotice="Execution sync failed or incomplete; saved fills preserved. Narrow the window or review API/schema. Trading account snapshot is unchanged.";
            OrderCommandTrace.Note("history_failure","venue=BINGX reason="+ex.GetType().Name+": "+ex.Message);
            return false;
        } finally{
            // Busy is always cleared; if the session was disposed while the sync ran, the account
            // lease is released here.
            Busy=false;if(disposed){accountLease?.Dispose();accountLease=null;}
        }
    }


    internal long LimitExitInputTimestamp=>clock.ElapsedMilliseconds;
    internal void CaptureLimitExitInput() { SetLimitExitInput(clock.ElapsedMilliseconds); }
    /// <summary>
    /// Clears the previous exit's observed latency and source, so values from an earlier exit never
    /// appear against a new input.
    /// </summary>
    internal void SetLimitExitInput(long capturedAt) {exitInputAt=capturedAt; LastLimitExitObservedLatencyMs=null; LastLimitExitObservationSource=null;}
    public long LastLimitExitCommandLatencyMs { get; private set; }
    public long? LastLimitExitObservedLatencyMs { get; private set; }
    public string LastLimitExitObservationSource { get; private set; }
    /// <summary>
    /// Rounds to the cached price precision, for example 101.2345 at precision 2 gives 101.23;
    /// returns 0 when the symbol has no cached rules.
    /// </summary>
    internal decimal CachedLimitExitPrice(string symbol,decimal price) { return entryRules.TryGetValue(symbol,out var cached) ? decimal.Round(price,cached.Item1.PricePrecision) : 0; }
    /// <summary>
    /// Takes the LIMIT path for LimitExit, or for Exit when rules are cached for the symbol, but
    /// never when a protection order id or trigger is set.
    /// </summary>
    bool CachedManualLimitExit(TradingCommand command) {
        return (command.Kind==TradingCommandKind.CloseLimit||command.Kind==TradingCommandKind.CloseMarket&&entryRules.ContainsKey(command.Intent.Instrument.Symbol))
            && string.IsNullOrEmpty(command.ProtectionOrderId)&&string.IsNullOrEmpty(command.ProtectionTriggerBy);
    }
    /// <summary>
    /// Accepts a row only if it matches the pending exit in id, symbol, client id, LIMIT type,
    /// side, positionSide, and the position id when one is present. Quantity and price are compared
    /// as formatted strings. The time in force must be empty or GTC, and one-way mode also requires
    /// reduceOnly "true". It is true for a working status, or for FILLED when the executed amount
    /// equals the exit quantity.
    /// </summary>
    bool ExactLimitExit(BingXPending p,XElement row) {
        string id=OrderId(row), expectedSide=p.Direction==PositionSide.Long?"SELL":"BUY", expectedHedgeSide=p.Direction==PositionSide.Long?"LONG":"SHORT";
        string expectedSideValue=p.Mode==TradingPositionMode.Hedge?expectedHedgeSide:"BOTH";
        if(!IsHedgeExitIdentity(p)||
            String.IsNullOrEmpty(id)||(!string.IsNullOrEmpty(p.OrderId)&&id!=p.OrderId)||BingXProtocol.Text(row,"symbol")!=p.Symbol||
            BingXProtocol.Text(row,"clientOrderId")!=p.ClientId||BingXProtocol.Text(row,"type")!="LIMIT"||
            BingXProtocol.Text(row,"side")!=expectedSide||BingXProtocol.Text(row,"positionSide")!=expectedSideValue||
            (!String.IsNullOrEmpty(BingXProtocol.Text(row,"positionId"))&&BingXProtocol.Text(row,"positionId")!=p.PositionId)||
            BingXProtocol.Number(BingXProtocol.Decimal(row,"origQty"))!=p.ExitQuantity||
            BingXProtocol.Number(BingXProtocol.Decimal(row,"price"))!=p.ExitPrice)return false;
        string timeInForce=BingXProtocol.Text(row,"timeInForce");
        if(!String.IsNullOrEmpty(timeInForce)&&timeInForce!="GTC")return false;
        if(p.Mode==TradingPositionMode.OneWay&&BingXProtocol.Text(row,"reduceOnly")!="true")return false;
        string status=BingXProtocol.Text(row,"status");
        decimal? executed=BingXProtocol.OptionalDecimal(row,"executedQty");
        // The executed amount must lie between zero and the original quantity; a missing amount
        // makes both comparisons false.
        if(executed<0||executed>BingXProtocol.Decimal(row,"origQty"))return false;
        return BingXProtocol.IsWorkingOrderStatus(status)||
            status=="FILLED"&&BingXProtocol.Number(executed.Value)==p.ExitQuantity;
    }
    /// <summary>
    /// Looks for private-stream order updates newer than privateWriteFence that carry this client
    /// id and symbol, plus the order id once it is known, and requires exactly one. It rebuilds
    /// that update as a REST-shaped row so ExactLimitExit applies the same rules to both sources.
    /// Latency is measured from the captured input to the time the update was received, with a
    /// floor of zero.
    /// </summary>
    bool TryObserveLimitExit(BingXPending p) {
        var matches=privateOrders.Values.Where(x=>x.Sequence>privateWriteFence&&x.Row.ClientId==p.ClientId&&x.Row.Symbol==p.Symbol&&(String.IsNullOrEmpty(p.OrderId)||x.Row.Id==p.OrderId)).ToArray();
        if(matches.Length!=1)return false;OrderObservation observed=matches[0];
        var row=new XElement("order",new XElement("orderId",observed.Row.Id),new XElement("symbol",observed.Row.Symbol),
            new XElement("clientOrderId",observed.Row.ClientId),new XElement("type",observed.Row.Type),new XElement("side",observed.Row.Side),
            new XElement("positionSide",observed.Row.PositionSide),new XElement("positionId",observed.Row.PositionId??""),new XElement("origQty",BingXProtocol.Number(observed.Row.Quantity)),
            new XElement("executedQty",observed.Row.Filled==null?"":BingXProtocol.Number(observed.Row.Filled.Value)),new XElement("price",BingXProtocol.Number(observed.Row.Price)),
            new XElement("status",observed.Row.Status),new XElement("timeInForce",observed.Row.TimeInForce??""),new XElement("reduceOnly",observed.Row.ReduceOnly==true?"true":"false"));
        if(!ExactLimitExit(p,row))return false;LastLimitExitObservedLatencyMs=Math.Max(0,observed.Received-exitInputAt);LastLimitExitObservationSource="WS";
        CompleteLimitExit(p,row,"WS",observed.Received);return true;
    }
    /// <summary>
    /// Resolves the pending command as a placed reducing order only; whether the position closed is
    /// left to the later account check, so the outcome stays Pending.
    /// </summary>
    void CompleteLimitExit(BingXPending p,XElement row,string source,long received) {
        OrderCommandTrace.Note("limit_exit_observed",$"venue=BINGX source={source} status={BingXProtocol.Text(row,"status")} received_elapsed_ms={Math.Max(0,received-exitInputAt)} native_id={OrderId(row)}");
        ResolveMarketResult(p,"Exact original reducing LIMIT "+BingXProtocol.Text(row,"status")+" via "+source+"; account/protection reconciliation deferred.",OrderId(row));
        reconciledOutcome=TradingCommandOutcome.Unknown;Notice="Reducing LIMIT "+BingXProtocol.Text(row,"status")+" observed; position closure is confirmed separately.";
    }
    /// <summary>
    /// Drains the stream once, then, while the stream is ready, polls every 10 ms for up to 1200 ms
    /// and stops early if the stream drops. After that it asks REST by orderId, or by clientOrderId
    /// when no id is known. On the REST path the observed latency stays null because there is no
    /// stream receipt time.
    /// </summary>
    async Task<bool> ObserveLimitExit(BingXPending p) {
        DrainPrivateState();if(TryObserveLimitExit(p))return true;
        if(privateStream?.IsReady==true) {
            long until=clock.ElapsedMilliseconds+1200;
            do {
                DrainPrivateState();if(TryObserveLimitExit(p))return true;
                if(privateStream?.IsReady!=true)break;await Task.Delay(10,lifetime.Token);
            } while(clock.ElapsedMilliseconds<until);
        }
        var q=Params("symbol",p.Symbol);q.Add(String.IsNullOrEmpty(p.OrderId)?"clientOrderId":"orderId",String.IsNullOrEmpty(p.OrderId)?p.ClientId:p.OrderId);
        var response=await Request(HttpMethod.Get,"/openApi/swap/v2/trade/order",q,true);var row=response.Element("order")??response;
        if(!ExactLimitExit(p,row))return false;LastLimitExitObservedLatencyMs=null;LastLimitExitObservationSource="REST_FALLBACK";
        CompleteLimitExit(p,row,"REST_FALLBACK",clock.ElapsedMilliseconds);return true;
    }
}
