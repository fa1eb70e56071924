/*
 * Translates trading commands, position-protection intents and account-configuration intents into
 * BingX perpetual-swap REST parameters, sends them over the signed transport, and turns replies,
 * order queries and private stream updates into receipts and execution events. Every request draws
 * from per-IP and per-account rate buckets, and a 429 status or the quota code suspends the
 * matching buckets for one second. A whole-account position-mode change must follow one order:
 * refresh capabilities, which proves flat positions, no open orders, no TWAP and the current mode
 * within 5 s; refresh mutation readiness for the intent; validate dispatch against a witness; then
 * POST. An epoch counter and three dictionaries guarded by globalModeGate let any invalidation
 * void every earlier capture. Leverage changes are limited to the one-way BOTH setting of a single
 * instrument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;

namespace Lynx.TradingAdapters.BingX;

/// <summary>
/// Supplies the BingX-specific pieces of the base adapter's dispatch lifecycle through overrides.
/// It also creates deal-evidence readers and asynchronously refreshes account-configuration
/// capabilities through the two implemented interfaces.
/// </summary>
public sealed class BingXContractAdapter : NativeAdapterBase, INativeDealEvidenceFactory, IAccountConfigurationCapabilitiesRefresh
{
    /// <summary>
    /// Signed transport used for every request. OwnsDealTransport compares against it by reference,
    /// so a deal reader must hold this same instance.
    /// </summary>
    private readonly BingXNativeHttp http;
    /// <summary>
    /// Rejects a context for another exchange, a null transport, or a transport whose host does not
    /// match the context's environment or uses a non-default port. It then defines the fixed
    /// create, cancel, query and cancel-replace buckets before any command can run.
    /// </summary>
    public BingXContractAdapter(TradingContext context,long generation,BingXNativeHttp http,IExecutionClock clock,
        NativeQuotaScheduler scheduler,Func<bool> sessionReady,Func<long> serverTimestamp,
        Func<InstrumentKey,TradingPositionMode> positionMode,IExecutionObserver? observer=null,
        string? nativeQuotaIdentity=null)
        :base(context,generation,clock,scheduler,sessionReady,serverTimestamp,positionMode,observer,nativeQuotaIdentity)
    {
        if(context.Connection.Venue.Exchange!="BINGX") throw new ArgumentException("BingX context required");
        this.http=http??throw new ArgumentNullException(nameof(http));
        // Captured parameter row scoped exchange domain and credential class
        // include environment. VST credentials use this verified host.
        // The host and port comparison is exact, so a demo context cannot be paired with a
        // transport aimed at the live host, nor the reverse.
        if(!BingXNativeHttp.IsVenueOrigin(http.Origin,context.Connection.Venue.Environment==ExchangeEnvironment.Testnet))
            throw new ArgumentException("Transport origin does not match captured BingX environment");
        // For each of three kinds, defines an IP bucket and an account bucket per 1000 ms. Create
        // and cancel get 3 per IP and 10 per account; query gets 2 per IP and 30 per account.
        // Quotas builds the same names, so any spelling change must be made in both places.
        foreach(string kind in new[]{"create","cancel","query"})
        {
            scheduler.Define("bingx:ip:"+kind,kind=="query"?2:3,1000);
            scheduler.Define("bingx:"+AccountQuota+":"+kind,kind=="query"?30:10,1000);
        }
        // Native endpoint has its own IP and UID buckets.
        scheduler.Define("bingx:ip:cancelReplace",2,1000);
        scheduler.Define("bingx:"+AccountQuota+":cancelReplace",5,1000);
    }

    /// <summary>
    /// Query takes precedence over cancel. Quotas(false,true) yields the IP and account cancel
    /// buckets, Quotas(true,true) yields the query buckets, and Quotas(false,false) yields the
    /// create buckets.
    /// </summary>
    protected override string[] Quotas(bool query,bool cancel)
        =>["bingx:ip:"+(query?"query":cancel?"cancel":"create"),
           "bingx:"+AccountQuota+":"+(query?"query":cancel?"cancel":"create")];
    /// <summary>
    /// The symbol must be 1 to 24 uppercase letters or digits followed by -USDT, and the market
    /// type must be LINEAR. For example, BTC-USDT passes, while BTC-USD, btc-USDT and BTC-USDC are
    /// all rejected before any request is built.
    /// </summary>
    protected override void ValidateNativeTarget(OrderKey target)
    {
        // Native PM pair is exactly <COIN>-USDT, never Contract Trading or
        // Coin-M/metadata BTC-USD identity.
        if(target.Instrument.MarketType!="LINEAR"||
            !System.Text.RegularExpressions.Regex.IsMatch(target.Instrument.Symbol,"^[A-Z0-9]{1,24}-USDT$"))
            throw new ArgumentException("Use native BingX instrument identity");
    }

    protected override bool SupportsNativeReduction(TradingPositionMode mode)
        // Native reduceOnly carries the no-flip guarantee only in one-way mode.
        => mode==TradingPositionMode.OneWay;
    /// <summary>
    /// Shared by ObserveNativeAccountConfiguration and ReadNativeConfigurationAsync. Only CROSSED
    /// and ISOLATED map to a margin mode; an empty or any other value throws rather than
    /// defaulting.
    /// </summary>
    private static TradingMarginMode ConfigurationMargin(System.Xml.Linq.XElement root)
    {
        string value=NativeJson.Text(root.Element("data"),"marginType");
        return value==
            "CROSSED"?TradingMarginMode.Cross:value=="ISOLATED"?TradingMarginMode.Isolated
            :throw new NotSupportedException("Separate isolated or unknown configuration unsupported");
    }
    /// <summary>
    /// Combines a leverage reply and a margin-type reply into the base adapter's per-instrument
    /// limits. Either reply's non-zero code, or a leverage reply naming another symbol, aborts with
    /// FormatException.
    /// </summary>
    public void ObserveNativeAccountConfiguration(PreparationFacts metadata,string leverageJson,string marginJson,long? observedMilliseconds=null,DateTimeOffset? observedTime=null)
    {
        // Old limits are dropped before anything is parsed. A rejected reply, or one without
        // leverage maxima, therefore leaves the instrument with no limits at all, never with the
        // previous ones.
        ForgetAccountConfigurationLimits(metadata.Instrument);
        var leverageRoot=NativeJson.Parse(leverageJson);
        var marginRoot=NativeJson.Parse(marginJson);
        var data=leverageRoot.Element("data");
        if(NativeJson.Integer(leverageRoot,"code")!=0||NativeJson.Integer(marginRoot,"code")!=0) throw new FormatException("Configuration source rejected");
        string symbol=NativeJson.Text(data,"symbol");
        // An empty symbol is accepted as not contradicting the instrument; only a non-empty,
        // different symbol is treated as foreign.
        if(symbol.Length>0 && symbol!=metadata.Instrument.Symbol) throw new FormatException("Foreign native configuration");
        // Null is not zero. BingX documents no minimum leverage; 1x is the
        // deliberately lower freshly proved request lower bound.
        if(data?.Element("maxLongLeverage")is null||data.Element("maxShortLeverage")is null) return;
        // The narrower side bounds the instrument. For example, a maxLongLeverage of 125 with a
        // maxShortLeverage of 100 records 100 as the maximum, with 1 passed as the lower bound.
        decimal max=Math.Min(NativeJson.Decimal(data,"maxLongLeverage"),NativeJson.Decimal(data,"maxShortLeverage"));
        ObserveAccountConfigurationLimits(metadata,1m,max,1m,ConfigurationMargin(marginRoot),observedMilliseconds,observedTime);
    }
    /// <summary>
    /// Builds the body for a configuration write. A position-mode change needs whole-account scope,
    /// the swap binding and a requested mode of Hedge or OneWay, and sends only dualSidePosition. A
    /// leverage change needs one-way mode, whole-instrument scope and the BOTH binding, and always
    /// sends side BOTH.
    /// </summary>
    public Dictionary<string,string> AccountConfigurationParameters(AccountConfigurationIntent intent)
    {
        if(intent.Operation==AccountConfigurationOperation.SetPositionMode)
        {
            if(intent.Capabilities.Scope!=AccountConfigurationScope.AccountGlobal||
                intent.Capabilities.NativeBinding!=SwapBinding||
                (intent.RequestedPositionMode!=TradingPositionMode.Hedge&&intent.RequestedPositionMode!=TradingPositionMode.OneWay))
                throw new NotSupportedException("Original global swap mode capture required");
            // Exact official PM mapping. Hedge=true.
            return new Dictionary<string,string>
            {["dualSidePosition"]=intent.RequestedPositionMode==TradingPositionMode.Hedge?"true":"false"
            };
        }
        // Every other operation, including margin changes and hedge per-side leverage, reaches
        // this throw. A null RequestedLeverage makes .Value throw InvalidOperationException.
        if(intent.Operation!=AccountConfigurationOperation.SetLeverage||
            intent.PositionMode!=TradingPositionMode.OneWay||
            intent.Capabilities.Scope!=AccountConfigurationScope.InstrumentShared||
            intent.Capabilities.NativeBinding!="BOTH")
            throw new NotSupportedException("Native BOTH changes one-way shared instrument only; independent hedge settings excluded");
        return new Dictionary<string,string>
        {["symbol"]=intent.Target.Instrument.Symbol,
            ["side"]="BOTH",
            ["leverage"]=BingXNativeSigning.Number(intent.RequestedLeverage!.Value)};
    }
    /// <summary>
    /// Leverage writes are sent directly. A mode write first registers a dispatch witness from the
    /// instrument's published capture and the intent's final capture, sends, and then checks that a
    /// successful body is well formed. Any failure before the request is handed off invalidates all
    /// captures, and both per-intent entries are always removed when the call ends.
    /// </summary>
    protected override async Task<HttpResponseMessage> SendNativeConfigurationAsync(AccountConfigurationIntent intent,
        CancellationToken token,Action sending)
    {
        if(intent.Operation!=AccountConfigurationOperation.SetPositionMode)
            return await http.SendAsync(HttpMethod.Post,"/openApi/swap/v2/trade/leverage",
                AccountConfigurationParameters(intent),ServerTimestamp(),token,sending).ConfigureAwait(false);
        // Set only inside the transport's sending callback. The outer catch can therefore tell a
        // local failure, which invalidates captures, from one that happened after the request was
        // handed off, where captures are left for the readback and invalidation paths to settle.
        bool physical=false;
        try
        {
            lock(globalModeGate)
            {
                // Recheck the submission gate inside the exhaustive authority
                // boundary. Startup memory cannot satisfy this mutation.
                if(!globalModeCaptures.TryGetValue(intent.Target.Instrument,out var original)||
                    !finalGlobalModeCaptures.TryGetValue(intent.Id,out var refreshed))
                    throw new BeforeSendException(ExecutionError.Expired);
                // The witness is what ValidateConfigurationDispatchAuthority reads and what
                // NativeConfigurationInvalidated may mark or revoke while the POST is in flight.
                // Storing it under the gate keeps that hand-off consistent.
                globalDispatchWitnesses[intent.Id]=new GlobalDispatchWitness(original,refreshed);
            }
            var response=await http.SendAsync(HttpMethod.Post,"/openApi/swap/v1/positionSide/dual",
                AccountConfigurationParameters(intent),ServerTimestamp(),token,
                () => { sending(); physical=true; }).ConfigureAwait(false);
            try
            {
                if(response.IsSuccessStatusCode)
                {
                    // Duplicate fields or a malformed code make the success
                    // body unusable.
                    var body=NativeJson.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    ValidateGlobalTree(body);
                    // GlobalInteger only proves that code is a single well-formed integer. Its
                    // value is not compared here, so a non-zero code still returns the response to
                    // the caller.
                    GlobalInteger(body,"code");
                }
                return response;
            }
            catch
            {
                // The response never reaches the caller on this path, so it is disposed here
                // before rethrowing.
                response.Dispose();
                throw;
            }
        }
        catch
        {
            if(!physical) InvalidateGlobalModeCapture();
            throw;
        }
        finally
        {
            // Runs on success and failure alike. A later invalidation then never sees a finished
            // witness, and the intent's final capture cannot admit a second send.
            lock(globalModeGate)
            {
                globalDispatchWitnesses.Remove(intent.Id);
                // Backstop for early local failures.
                finalGlobalModeCaptures.Remove(intent.Id);
            }
        }
    }
    /// <summary>
    /// Reads back what the venue now holds after a configuration write. The mode path makes one
    /// bounded, non-mutating read and returns evidence valid until 5000 ms after that read started.
    /// The leverage path reads leverage, margin type and the account mode in sequence and returns
    /// evidence valid for 15000 ms.
    /// </summary>
    protected override async Task<AccountConfigurationEvidence> ReadNativeConfigurationAsync(AccountConfigurationIntent intent,CancellationToken token)
    {
        if(intent.Operation==AccountConfigurationOperation.SetPositionMode)
        {
            if(intent.Capabilities.Scope!=AccountConfigurationScope.AccountGlobal||intent.Capabilities.NativeBinding!=SwapBinding) throw new NotSupportedException("Original global swap readback required");
            try
            {
                using var bounded=CancellationTokenSource.CreateLinkedTokenSource(token);
                bounded.CancelAfter(5000);
                // mutation:false lets this readback proceed while RecoveryRequired is set; session
                // loss and the 5 s age limit still fail it.
                var global=await ReadGlobalComponentAsync("/openApi/swap/v1/positionSide/dual",2,2,bounded.Token,mutation:false).ConfigureAwait(false);
                bounded.Token.ThrowIfCancellationRequested();
                var actualMode=ActualGlobalMode(global.Data);
                // Once the requested mode is observed, the flatness proof gathered under the old
                // mode no longer applies, so every capture is voided. For example, requesting
                // Hedge and reading true invalidates, while reading false leaves the captures in
                // place.
                if(actualMode==intent.RequestedPositionMode) InvalidateGlobalModeCapture();
                return new AccountConfigurationEvidence(intent.Id,intent.Target,Generation,
                    global.Revision,global.Start+5000,actualMode,
                    AccountConfigurationScope.AccountGlobal,SwapBinding,null,null,null,
                    TradingMarginMode.Unknown,"bingx.rest.swap.global-position-mode.query",
                    OrderEvidenceAuthority.AuthoritativeQuery,null,Clock.UtcNow);
            }
            catch
            {
                // No half observation, cache mismatch or confirmation timeout
                // may keep old global truth alive.
                InvalidateGlobalModeCapture();
                throw;
            }
        }
        // Serial account leverage readback owned by native admission.
        var leverage=await DiscoveryRead("/openApi/swap/v2/trade/leverage",
            intent.Target.Instrument.Symbol,5,2,token).ConfigureAwait(false);
        // An empty symbol is tolerated as before, but a reply naming another symbol is rejected
        // before the margin read is spent.
        string returned=NativeJson.Text(leverage.Element("data"),"symbol");
        if(returned.Length>0&&returned!=intent.Target.Instrument.Symbol) throw new FormatException("Foreign native leverage response");
        var margin=await DiscoveryRead("/openApi/swap/v2/trade/marginType",
            intent.Target.Instrument.Symbol,2,2,token).ConfigureAwait(false);
        // Called with no symbol, so this reads the account-wide mode. A value other than the text
        // true or false aborts the readback.
        var modeRoot=await DiscoveryRead("/openApi/swap/v1/positionSide/dual",null,2,2,token).ConfigureAwait(false);
        string mode=NativeJson.Text(modeRoot.Element("data"),"dualSidePosition");
        if(mode!="true"&&mode!="false") throw new FormatException("Native mode absent");
        decimal longLeverage=NativeJson.Decimal(leverage.Element("data"),"longLeverage"),
            shortLeverage=NativeJson.Decimal(leverage.Element("data"),"shortLeverage");
        // In one-way mode the BOTH leverage is the one both sides report.
        var result=new AccountConfigurationEvidence(intent.Id,intent.Target,Generation,
            NextConfigurationEvidenceRevision(),Clock.MonotonicMilliseconds+15000,
            mode=="true"?TradingPositionMode.Hedge:TradingPositionMode.OneWay,
            AccountConfigurationScope.InstrumentShared,mode=="true"?"LONG+SHORT":"BOTH",
            null,longLeverage,shortLeverage,
            ConfigurationMargin(margin),"bingx.rest.configuration.query",
            OrderEvidenceAuthority.AuthoritativeQuery,null,Clock.UtcNow,
            mode=="false"&&longLeverage==shortLeverage?longLeverage:null);
        return result;
    }
    /// <summary>
    /// Only the same BingXWarmService instance type, bound to this context and generation, may
    /// create a reader. The supplied uid must equal this adapter's account quota identity; the
    /// reader itself comes from the warm service.
    /// </summary>
    public INativeDealEvidenceSource CreateDealEvidenceSource(NativeWarmService warm,string nativeUid,
        Func<NativeDealCapture,bool> currentCapture)
    {
        // Quotas are server-wide per authenticated user. Product owns exactly
        // one parent account and one warm wrapper per process. Client identity
        // alone is never an ownership proof.
        if(warm is not BingXWarmService owned||!warm.Context.Equals(Context)||
            warm.Generation!=Generation||nativeUid!=AccountQuota)
            throw new ArgumentException("Same managed BingX warm owner required");
        return owned.CreateDealReader(this,nativeUid,currentCapture);
    }
    internal bool OwnsDealTransport(BingXNativeHttp transport) => ReferenceEquals(http,transport);

    /// <summary>
    /// Wraps the creation text in a synthetic item with a time child, so MatchesCreation applies
    /// the same time lookup it uses for REST order rows. An order without a logical id never
    /// matches.
    /// </summary>
    internal bool MatchesDealLifetime(NativeDealOrder order,string? creation)
    {
        // Search is scoped to rows created by this lifetime proof. A bare child
        // client or arbitrary creator result is not ownership evidence.
        if(!order.LogicalId.HasValue) return false;
        return MatchesCreation(order.LogicalId.Value,
            new System.Xml.Linq.XElement("item",new System.Xml.Linq.XElement("time",creation)),"time");
    }
    /// <summary>
    /// Cancel-and-replace amendments use their own buckets (2 per IP and 5 per account per second,
    /// defined in the constructor); every other command falls back to the base selection.
    /// </summary>
    protected override string[]? CommandQuotas(ExecutionCommand command)
    {
        if(command.Primitive==ExecutionPrimitive.AmendLimit&&command.Amend?.Route==AmendRoute.NativeEntryReplace)
            return ["bingx:ip:cancelReplace","bingx:"+AccountQuota+":cancelReplace"];
        return base.CommandQuotas(command);
    }

    /// <summary>
    /// A 429 on a cancel-and-replace suspends both of its dedicated buckets for 1000 ms, and the
    /// base handling then still runs for the same response.
    /// </summary>
    protected override void ObserveCommandHeaders(HttpResponseMessage response,ExecutionCommand command)
    {
        if(command.Primitive==ExecutionPrimitive.AmendLimit&&command.Amend?.Route==AmendRoute.NativeEntryReplace&&
            (int)response.StatusCode==429)
            foreach(string quota in CommandQuotas(command)!)
                Scheduler.Suspend(quota,Clock.MonotonicMilliseconds+1000);
        base.ObserveCommandHeaders(response,command);
    }
    /// <summary>
    /// Builds a cancel-and-replace body only for an exact case. The native id must be non-blank and
    /// equal to the amend's id, the mode one-way, the price actually changed, the trigger basis not
    /// index price, at least one of stop loss or take profit set, and the replacement's registered
    /// client id non-blank. Any miss throws NotSupportedException.
    /// </summary>
    public Dictionary<string,string> EntryReplaceParameters(ExecutionCommand parent,string nativeTargetId)
    {
        var request=new EntryReplaceRequest(parent);
        ValidateNativeTarget(parent.Target);
        if(nativeTargetId!=parent.Amend!.NativeOrderId||string.IsNullOrWhiteSpace(nativeTargetId)||
            PositionMode(parent.Target.Instrument)!=TradingPositionMode.OneWay||
            parent.Price==parent.Amend.OriginalPrice||parent.Protection?.TriggerBasis==
                ProtectionTriggerBasis.Index||
            (parent.Protection?.StopLoss==null&&parent.Protection?.TakeProfit==null)||
            !TryGetNativeClientOrderId(request.Replacement.Id,out string? replacementClient)||
            string.IsNullOrWhiteSpace(replacementClient))
            throw new NotSupportedException("Exact registered protected zero-fill price replacement required");
        // The registered client id must already be in the form BingXNativeSigning.ClientId
        // produces; it is never rewritten here.
        if(BingXNativeSigning.ClientId(replacementClient)!=replacementClient)
            throw new NotSupportedException("Reserved wire identity must already be canonical");
        // The replacement reuses the ordinary order body with no native target, so side, type,
        // quantity, price and protection fields match a plain placement.
        var body=CommandParameters(request.Replacement,null);
        // The indexer replaces the clientOrderId already set by CommandParameters. The three
        // cancel fields use Add, which throws if the ordinary body ever contains one of those
        // keys.
        body["clientOrderId"]=replacementClient;
        body.Add("cancelOrderId",nativeTargetId);
        body.Add("cancelRestrictions",request.CancelRestrictions);
        body.Add("cancelReplaceMode",request.CancelReplaceMode);
        return body;
    }
    /// <summary>
    /// Returns null, meaning eligibility is unknown, on any doubt. The code must be a single
    /// numeric 0 and data a single object, the target must have a registered client id, and the
    /// mode must be one-way. Otherwise it adopts the observed order and re-labels its role as
    /// Entry, with a deadline 5000 ms after the read started. Only format, argument and
    /// invalid-operation exceptions become null; any other exception propagates.
    /// </summary>
    protected override EntryReplaceEligibility ParseNativeEntryReplaceOrder(OrderKey target,
        System.Xml.Linq.XElement root,long startedMilliseconds,DateTimeOffset observedAt)
    {
        try
        {
            if(root.Elements("code").Count()!=1||root.Element("code")?.Attribute("type")?.Value!="number"||
                NativeJson.Integer(root,"code")!=0||root.Elements("data").Count()!=1||
                root.Element("data")?.Attribute("type")?.Value!="object"||
                !TryGetNativeClientOrderId(target,out string? client)||
                PositionMode(target.Instrument)!=TradingPositionMode.OneWay)
                return null!;
            var data=root.Element("data")!;
            // Observation either remains unknown or is exhaustively evaluated.
            // Empty/ambiguous/malformed ordinary or newOrders never acquires
            // order[0] authority.
            if(data.Elements("order").Count()>1) return null!;
            // With a single order child, that child is the row; with none, the data object itself
            // is treated as the row.
            var order=data.Element("order")??data;
            if(!BingXEntryReplaceMapping.TryActualTerms(order,out string? status,out var protection,
                    out var mode)||status=="PENDING"||
                !MatchesNative(target,NativeId(order),NativeJson.Text(order,"clientOrderId"),
                    NativeJson.Text(order,"symbol"))||client!=NativeJson.Text(order,"clientOrderId")||
                !MatchesCreation(target,order,"time"))
                return null!;
            // A private-observation revision is consumed here even when the shape checks that
            // follow reject the adoption.
            var adoption=NativeObservedOrderMapping.BingX(Context,Generation,NextPrivateObservationRevision(),
                "bingx.rest.order.entryReplace",observedAt,order);
            // Only a resting long limit whose role is remaining entry and which carries a creation
            // token qualifies; any other adoption yields null.
            if(!adoption.Instrument.Equals(target.Instrument)||adoption.Kind!=ObservedOrderKind.Limit||
                adoption.Side!=PositionSide.Long||adoption.Role!=ObservedOrderRole.Entry||
                adoption.NativeCreationToken==null) return null!;
            // A terminal native cancelReplace result proves only that this
            // target cannot be replaced. It is not protection evidence.
            bool cancelled=status=="CANCELED"||status=="CANCELLED";
            return new EntryReplaceEligibility(
                new ObservedOrderAdoption(adoption.Context,adoption.Instrument,adoption.Generation,
                    adoption.Revision,adoption.Source,adoption.SourceTime,adoption.ObservedTime,
                    adoption.Authority,adoption.NativeOrderId,adoption.NativeClientOrderId,
                    adoption.NativeCreationToken,adoption.NativeIdIsLifetimeUnique,adoption.Kind,
                    ObservedOrderRole.Entry,adoption.Side,adoption.Quantity,adoption.Price,
                    adoption.Filled,adoption.Lifecycle,cancelled,adoption.LimitExecutionPolicy),
                status,protection,mode,startedMilliseconds+5000);
        }
        catch(Exception ex) when(ex is FormatException or ArgumentException or InvalidOperationException)
        {
            return null!;
        }
    }
    /// <summary>
    /// Position-mode writes get their own buckets, 4 per account and 2 per IP per second, defined
    /// each time this is called. Other operations use the base buckets.
    /// </summary>
    protected override string[] ConfigurationWriteQuotas(AccountConfigurationOperation operation=AccountConfigurationOperation.SetLeverage)
    {
        if(operation!=AccountConfigurationOperation.SetPositionMode) return base.ConfigurationWriteQuotas(operation);
        string account="bingx:"+AccountQuota+":set-position-mode";
        Scheduler.Define(account,4,1000);
        Scheduler.Define("bingx:ip:set-position-mode",2,1000);
        return ["bingx:ip:set-position-mode",account];
    }
    /// <summary>
    /// Every invalidation first voids all captures, which also advances globalModeEpoch. Each
    /// in-flight witness is then either marked or revoked. It is marked only when the invalidation
    /// covers no extent, the witness has passed at least two validations and is not yet marked, and
    /// the epoch is exactly one past its refreshed capture's. For example, with refreshed
    /// NativeEpoch 7, an unscoped epoch 8 marks it, while epoch 9, a scoped extent or a second
    /// matching call revokes it.
    /// </summary>
    protected override void NativeConfigurationInvalidated(InstrumentKey? extent,long epoch)
    {
        InvalidateGlobalModeCapture();
        lock(globalModeGate)
        {
            foreach(var witness in globalDispatchWitnesses.Values)
                if(!extent.HasValue&&witness.Validations>=2&&
                    !witness.DeliberatelyInvalidated&&
                    epoch==witness.Refreshed.NativeEpoch+1)
                {
                    // One bit covers the complete whole-account invalidation,
                    // including its own warm epoch bump. No extent selects it.
                    witness.DeliberatelyInvalidated=true;
                    witness.AfterNativeEpoch=epoch;
                    // Recorded after InvalidateGlobalModeCapture has run, so this is the
                    // already-incremented venue epoch that later validation must still see.
                    witness.AfterVenueEpoch=globalModeEpoch;
                }
                else witness.Revoked=true;
        }
    }
    /// <summary>
    /// For a mode change, returns the final capture's Version, which is copied from its readiness'
    /// OrderRevision, but only while that capture is still fresh. A missing or stale capture
    /// reports 0.
    /// </summary>
    protected override long ConfigurationAuthorityVersion(AccountConfigurationIntent intent)
    {
        if(intent.Operation!=AccountConfigurationOperation.SetPositionMode)
            return base.ConfigurationAuthorityVersion(intent);
        GlobalCapture? capture;
        lock(globalModeGate) finalGlobalModeCaptures.TryGetValue(intent.Id,out capture);
        if(capture==null||!GlobalFresh(capture)) return 0;
        return capture.Version;
    }
    /// <summary>
    /// Runs against the witness registered by SendNativeConfigurationAsync. The readiness objects
    /// must be the same instances, by reference, as those captured. The position revision must
    /// equal the intent's, both captures' components must be under 5 s old, and both mode reads
    /// must match the intent's current mode. Any miss throws ConfigurationAuthorityStale.
    /// </summary>
    protected override void ValidateConfigurationDispatchAuthority(AccountConfigurationIntent intent,
        AccountConfigurationMutationReadiness refreshed)
    {
        if(intent.Operation!=AccountConfigurationOperation.SetPositionMode)
        {
            base.ValidateConfigurationDispatchAuthority(intent,refreshed);
            return;
        }
        GlobalDispatchWitness? witness;
        lock(globalModeGate) globalDispatchWitnesses.TryGetValue(intent.Id,out witness);
        var original=witness?.Original;
        var last=witness?.Refreshed;
        if(intent.Capabilities.Scope!=AccountConfigurationScope.AccountGlobal||
            intent.Capabilities.NativeBinding!=SwapBinding||
            witness==null||witness.Revoked||original==null||last==null||
            !ReferenceEquals(original.Readiness,intent.Capabilities.MutationReadiness)||
            !ReferenceEquals(last.Readiness,refreshed)||!refreshed.Matches(intent.Capabilities)||
            last.Anchor.Positions.Revision!=intent.PositionRevision||
            !GlobalComponentsFresh(original)||!GlobalComponentsFresh(last)||
            ActualGlobalMode(original.Mode.Data)!=intent.PositionMode||
            ActualGlobalMode(last.Mode.Data)!=intent.PositionMode)
            throw new BeforeSendException(ExecutionError.Expired);
        // Read outside the gate; the comparison that follows takes the gate for the venue epoch
        // and the witness flags.
        long nativeEpoch=NativeConfigurationEpoch;
        lock(globalModeGate)
        {
            // A terminal dispatch may or may not have changed mode. Every
            // terminal non-accepted result is either a full bulk invalidation
            // or a witness revocation. A scoped workspace invalidation must not
            // use native epoch alone; that covers unrelated contract scans.
            if(witness.Revoked||(witness.DeliberatelyInvalidated?
                nativeEpoch!=witness.AfterNativeEpoch||!(globalModeEpoch==witness.AfterVenueEpoch)
                :nativeEpoch!=last.NativeEpoch||globalModeEpoch!=last.Epoch||!(globalModeEpoch==original.Epoch)))
                throw new BeforeSendException(ExecutionError.SessionChanged);
        // Counts passes. NativeConfigurationInvalidated requires at least two before it treats an
        // unscoped invalidation as the expected one rather than a revocation.
        witness.Validations++;
        }
    }
    /// <summary>
    /// Guards the three capture dictionaries, globalModeEpoch, globalModeWarm and the mutable
    /// witness fields.
    /// </summary>
    private readonly object globalModeGate=new();
    /// <summary>
    /// Moves the FactsInvalidated subscription to the current ConfigurationWarm when it changes,
    /// and voids all captures on any rebinding. Captures gathered under a previous warm service are
    /// therefore never reused. When the warm service is unchanged, this returns without touching
    /// anything.
    /// </summary>
    private void BindGlobalModeInvalidation()
    {
        lock(globalModeGate)
        {
            if(ReferenceEquals(globalModeWarm,ConfigurationWarm)) return;
            if(globalModeWarm is not null) globalModeWarm.FactsInvalidated-=GlobalWarmInvalidated;
            globalModeWarm=ConfigurationWarm;
            if(globalModeWarm is not null) globalModeWarm.FactsInvalidated+=GlobalWarmInvalidated;
            InvalidateGlobalModeCapture();
        }
    }
    /// <summary>
    /// Ignores events for other contexts or generations; a matching event voids every capture.
    /// </summary>
    private void GlobalWarmInvalidated(TradingContext context,long generation)
    {
        if(Context.Equals(context)&&generation==Generation)
            InvalidateGlobalModeCapture();
    }
    /// <summary>
    /// Per-instrument captures published by RefreshGlobalModeAsync and required by
    /// GetAccountConfigurationCapabilities and SendNativeConfigurationAsync.
    /// </summary>
    private readonly Dictionary<InstrumentKey,GlobalCapture> globalModeCaptures=new();
    /// <summary>
    /// Per-intent captures published by RefreshConfigurationMutationReadinessAsync. Each is removed
    /// when its send finishes.
    /// </summary>
    private readonly Dictionary<OrderKey,GlobalCapture> finalGlobalModeCaptures=new();
    /// <summary>
    /// Exists only while a mode POST is in flight; a finally block removes each entry.
    /// </summary>
    private readonly Dictionary<OrderKey,GlobalDispatchWitness> globalDispatchWitnesses=new();
    private const string SwapBinding="bingx:perpetual-swap:all-settlements";
    private const string SwapProduct="perpetual-swap.USDT+USDC.all-symbols";
    /// <summary>
    /// Advanced by every invalidation. Each capture records the value at the start of its read, so
    /// after any invalidation the stored epoch differs and GlobalFresh rejects it. For example, a
    /// capture taken at 4 fails once the counter reaches 5.
    /// </summary>
    private long globalModeEpoch;
    private NativeWarmService? globalModeWarm;
    /// <summary>
    /// Clears captures but leaves witnesses; witnesses are marked or revoked only by
    /// NativeConfigurationInvalidated.
    /// </summary>
    private void InvalidateGlobalModeCapture()
    {
        lock(globalModeGate)
        {
            globalModeEpoch++;
            globalModeCaptures.Clear();
            finalGlobalModeCaptures.Clear();
        }
    }
    /// <summary>
    /// Binds invalidation first. A lost session or pending recovery voids captures before throwing.
    /// The target must be this context's LINEAR -USDT instrument, and the warm service must hold a
    /// position observation for this generation, in the given mode, with fresh configuration.
    /// Callers later compare the returned object by reference to detect that the observation was
    /// replaced.
    /// </summary>
    private PreparationFacts GlobalAnchor(PositionKey target,TradingPositionMode mode)
    {
        BindGlobalModeInvalidation();
        // Long-lived session is mandatory; an absent/supervised incarnation is
        // not weaker observation authority.
        if(!SessionReady()||RecoveryRequired)
        {
            InvalidateGlobalModeCapture();
            throw new NotSupportedException("Original global lease unavailable");
        }
        if(!target.Context.Equals(Context)||!Context.Accepts(target.Instrument)||
            target.Instrument.MarketType!="LINEAR"||
            !System.Text.RegularExpressions.Regex.IsMatch(target.Instrument.Symbol,"^[A-Z0-9]{1,24}-USDT$")||
            mode is not (TradingPositionMode.OneWay or TradingPositionMode.Hedge)||
            !SessionReady()||RecoveryRequired||ConfigurationWarm is null||
            !ConfigurationWarm.TryGetPositionObservation(target.Instrument,out var anchor,out _)||
            anchor.Generation!=Generation||anchor.PositionMode!=mode||
            !anchor.Configuration.Fresh(Clock.MonotonicMilliseconds))
            throw new NotSupportedException("Original BingX swap anchor unavailable");
        return anchor;
    }
    /// <summary>
    /// A lost session or an expired readiness lease, and over-age components, void all captures. A
    /// native or venue epoch mismatch only returns false, because the counter has already moved.
    /// </summary>
    private bool GlobalFresh(GlobalCapture? capture)
    {
        if(capture==null) return false;
        // These capture bits outlive tasks. Missing/reconnect/lease expiry
        // proves that no exact one-write swap-mode authority remains.
        if(!SessionReady()||RecoveryRequired||!capture.Readiness.Ready(Clock.MonotonicMilliseconds))
        {
            InvalidateGlobalModeCapture();
            return false;
        }
        if(capture.NativeEpoch!=NativeConfigurationEpoch) return false;
        lock(globalModeGate)
            if(capture.Epoch!=globalModeEpoch) return false;
        if(!GlobalComponentsFresh(capture))
        {
            InvalidateGlobalModeCapture();
            return false;
        }
        return true;
    }
    /// <summary>
    /// A pure check with no invalidation. Each of the four reads must be under 5000 ms old on both
    /// the monotonic and wall clocks, and a negative age also fails. For example, a read started at
    /// monotonic 10000 passes at 14999 and fails at 15000.
    /// </summary>
    private bool GlobalComponentsFresh(GlobalCapture? capture)
    {
        if(capture is null||!SessionReady()||RecoveryRequired||
            !capture.Readiness.Ready(Clock.MonotonicMilliseconds)) return false;
        // Every flat component must be freshly read immediately before its
        // own dispatch; final dispatch cannot depend on an old monotonic lease.
        foreach(var item in new[]{capture.Positions,capture.Orders,capture.Twap,capture.Mode})
        {
            long age=Clock.MonotonicMilliseconds-item.Start;
            double wallAge=(Clock.UtcNow-item.UtcStart).TotalMilliseconds;
            // Late responses may validate residue, but cannot revive this
            // point-in-time proof.
            if(age<0||age>=5000||wallAge<0||wallAge>=5000) return false;
        }
        return true;
    }
    /// <summary>
    /// Leverage capabilities come straight from the base; a mode change performs the full bounded
    /// capture; margin changes are refused.
    /// </summary>
    public Task<AccountConfigurationCapabilities> RefreshAccountConfigurationCapabilitiesAsync(
        PositionKey target,TradingPositionMode currentMode,AccountConfigurationOperation operation,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if(operation==AccountConfigurationOperation.SetPositionMode) return RefreshGlobalModeAsync(target,currentMode,token);
        if(operation==AccountConfigurationOperation.SetLeverage)
            return Task.FromResult(base.GetAccountConfigurationCapabilities(target,currentMode));
        throw new NotSupportedException("BingX margin mutation not proven");
    }
    /// <summary>
    /// A mode capability requires a published capture taken from the very same anchor and still
    /// fresh. Its deadline is the earliest of the anchor's configuration deadline, the mode read
    /// start plus 5000 ms, and the readiness position and order deadlines. For example, values of
    /// 20000, 17000, 16500 and 17200 give 16500.
    /// </summary>
    public override AccountConfigurationCapabilities GetAccountConfigurationCapabilities(PositionKey target,
        TradingPositionMode currentMode,AccountConfigurationOperation operation)
    {
        if(operation==AccountConfigurationOperation.SetLeverage)
            return base.GetAccountConfigurationCapabilities(target,currentMode,operation);
        if(operation!=AccountConfigurationOperation.SetPositionMode)
            throw new NotSupportedException("BingX margin mutation not proven");
        var anchor=GlobalAnchor(target,currentMode);
        GlobalCapture? capture;
        lock(globalModeGate) globalModeCaptures.TryGetValue(target.Instrument,out capture);
        if(capture==null||!ReferenceEquals(capture.Anchor,anchor)||!GlobalFresh(capture))
            throw new NotSupportedException("Fresh complete global mode observation unavailable");
        long deadline=Math.Min(anchor.Configuration.DeadlineMilliseconds,
            Math.Min(capture.Mode.Start+5000,
                Math.Min(capture.Readiness.PositionDeadlineMilliseconds,
                    capture.Readiness.OrderDeadlineMilliseconds)));
        return new AccountConfigurationCapabilities(target,currentMode,AccountConfigurationScope.AccountGlobal,
            SwapBinding,Generation,capture.Mode.Revision,deadline,
            "bingx.rest.swap.global-position-mode",false,1m,1m,1m,false,true,
            capture.Readiness,TradingMarginMode.Unknown);
    }
    /// <summary>
    /// Snapshots both epochs before reading, reads the full capture within 5 s, re-derives the
    /// anchor, and publishes only when neither epoch moved. It then returns capabilities from the
    /// published capture. Any failure voids every capture, so a partial refresh leaves nothing
    /// usable.
    /// </summary>
    private async Task<AccountConfigurationCapabilities> RefreshGlobalModeAsync(PositionKey target,
        TradingPositionMode mode,CancellationToken token)
    {
        var anchor=GlobalAnchor(target,mode);
        long nativeEpoch=NativeConfigurationEpoch;
        long epoch;
        lock(globalModeGate) epoch=globalModeEpoch;
        try
        {
            GlobalCapture capture;
            // One bounded point-in-time group, not a polling loop.
            using(var bounded=CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The fixed complete group always completes/fails by the same
                // bound.
                bounded.CancelAfter(5000);
                capture=await ReadGlobalCaptureAsync(anchor,epoch,nativeEpoch,mode,bounded.Token).ConfigureAwait(false);
                bounded.Token.ThrowIfCancellationRequested();
            }
            if(!ReferenceEquals(anchor,GlobalAnchor(target,mode))||!GlobalFresh(capture)) throw new InvalidOperationException("Global mode capture changed");
            bool published=false;
            // The stored capture depends on both conditions. The callback stores only when the
            // venue epoch is unchanged, so a true result from TryPublishConfigurationAuthority
            // alone does not prove the capture was stored.
            if(!TryPublishConfigurationAuthority(nativeEpoch,()=>
            {
                lock(globalModeGate) if(epoch==globalModeEpoch)
                {
                    globalModeCaptures[target.Instrument]=capture;
                    published=true;
                }
            })||!published) throw new InvalidOperationException("Global observation invalidated");
            return GetAccountConfigurationCapabilities(target,mode,AccountConfigurationOperation.SetPositionMode);
        }
        catch
        {
            InvalidateGlobalModeCapture();
            throw;
        }
    }
    /// <summary>
    /// Repeats the bounded capture immediately before a mode POST and stores it under the intent
    /// id. SendNativeConfigurationAsync refuses to send without it, and the returned readiness is
    /// the instance that dispatch validation later compares by reference.
    /// </summary>
    protected override async Task<AccountConfigurationMutationReadiness> RefreshConfigurationMutationReadinessAsync(
        AccountConfigurationIntent intent,CancellationToken token)
    {
        if(intent.Operation!=AccountConfigurationOperation.SetPositionMode||
            intent.Capabilities.Scope!=AccountConfigurationScope.AccountGlobal||
            intent.Capabilities.NativeBinding!=SwapBinding)
            throw new NotSupportedException("Original global swap mode required");
        var anchor=GlobalAnchor(intent.Target,intent.PositionMode);
        long nativeEpoch=NativeConfigurationEpoch;
        long epoch;
        lock(globalModeGate) epoch=globalModeEpoch;
        try
        {
            GlobalCapture capture;
            using(var bounded=CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                bounded.CancelAfter(5000);
                capture=await ReadGlobalCaptureAsync(anchor,epoch,nativeEpoch,intent.PositionMode,bounded.Token).ConfigureAwait(false);
                bounded.Token.ThrowIfCancellationRequested();
            }
            if(!GlobalFresh(capture)||!ReferenceEquals(GlobalAnchor(intent.Target,intent.PositionMode),anchor))
                throw new InvalidOperationException("Global final capture changed");
            bool published=false;
            if(!TryPublishConfigurationAuthority(nativeEpoch,()=>
            {
                lock(globalModeGate) if(epoch==globalModeEpoch)
                {
                    finalGlobalModeCaptures[intent.Id]=capture;
                    published=true;
                }
            })||!published) throw new InvalidOperationException("Global final observation invalidated");
            return capture.Readiness;
        }
        catch
        {
            // Concurrent/lost/stale read cannot leave an old definition
            // capture half-alive and still admit this command's POST.
            InvalidateGlobalModeCapture();
            throw;
        }
    }
    /// <summary>
    /// Reads in a fixed order: positions, regular open orders, TWAP orders, then the mode. Each
    /// check throws before the next read, so an occupied account stops the group early. The mode
    /// must equal the caller's expected mode. The final freshness check catches invalidations that
    /// happened during the reads.
    /// </summary>
    private async Task<GlobalCapture> ReadGlobalCaptureAsync(PreparationFacts anchor,long epoch,long nativeEpoch,
        TradingPositionMode mode,CancellationToken token)
    {
        var positions=await ReadGlobalComponentAsync("/openApi/swap/v2/user/positions",10,3,token).ConfigureAwait(false);
        RequireFlatGlobalPositions(positions.Data);
        // Regular and every active TWAP order family are one mandatory phase,
        // not optional source completeness.
        var orders=await ReadGlobalComponentAsync("/openApi/swap/v2/trade/openOrders",5,3,token).ConfigureAwait(false);
        RequireEmptyGlobalOrders(orders.Data);
        var twap=await ReadGlobalComponentAsync("/openApi/swap/v1/twap/openOrders",2,2,token).ConfigureAwait(false);
        RequireEmptyGlobalTwap(twap.Data);
        var modeComponent=await ReadGlobalComponentAsync("/openApi/swap/v1/positionSide/dual",2,2,token).ConfigureAwait(false);
        var actualMode=ActualGlobalMode(modeComponent.Data);
        if(actualMode!=mode) throw new InvalidOperationException("Actual global mode differs from original capture");
        // The earlier start of the two order reads sets the order revision and a deadline 5000 ms
        // later. For example, starts of 1000 and 1200 give revision 1000 and deadline 6000.
        long revision=orders.Start<twap.Start?orders.Start:twap.Start;
        var readiness=new AccountConfigurationMutationReadiness(Context,
            AccountConfigurationScope.AccountGlobal,null,Generation,positions.Revision,
            positions.Start+5000,positions.Start,positions.Source,
            true,true,NextConfigurationEvidenceRevision(),revision+5000,revision,
            orders.Source+"+"+twap.Source,true,true,5000,"perpetual-swap",SwapProduct,
            AccountConfigurationAdmissionBasis.RejectAffectedPositionsOrOrders);
        var capture=new GlobalCapture(anchor,epoch,nativeEpoch,positions,orders,twap,modeComponent,readiness);
        if(!GlobalFresh(capture)) throw new InvalidOperationException("Global observation expired or invalidated");
        return capture;
    }
    /// <summary>
    /// Fetches one component for a capture. Both clocks are sampled before waiting for the bucket,
    /// so queueing time counts against the 5000 ms window, and freshness is rechecked after
    /// admission, after the body arrives and after parsing. The reply is accepted only with zero
    /// code, no duplicate fields, no fields beyond code, msg, timestamp and data, and exactly one
    /// data. A deep copy of data is returned with a new evidence revision.
    /// </summary>
    private async Task<GlobalComponent> ReadGlobalComponentAsync(string path,int uidRate,int ipRate,
        CancellationToken token,bool mutation=true)
    {
        long start=Clock.MonotonicMilliseconds;
        var utcStart=Clock.UtcNow;
        // Initial non-mutating observation has its own UID budget and never
        // steals that of order/leverage/mode POST admission.
        string ip=$"bingx:ip:read:{path}",uid="bingx:"+AccountQuota+":read:"+path;
        // Buckets are named per path, so a global read and a DiscoveryRead of the same path share
        // bucket names.
        Scheduler.Define(ip,ipRate,1000);
        Scheduler.Define(uid,uidRate,1000);
        await Scheduler.AcquireAsync([ip,uid],10,token).ConfigureAwait(false);
        CheckGlobalRead(token,start,utcStart,mutation);
        using var response=await http.SendAsync(HttpMethod.Get,path,null,ServerTimestamp(),token).ConfigureAwait(false);
        // A 429 suspends both buckets for 1000 ms; the status check that follows then throws.
        if((int)response.StatusCode==429)
        {
            Scheduler.Suspend(ip,Clock.MonotonicMilliseconds+1000);
            Scheduler.Suspend(uid,Clock.MonotonicMilliseconds+1000);
        }
        response.EnsureSuccessStatusCode();
        // Reject oversized bodies before untrusted parsing consumes
        // time/memory.
        string body=await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        CheckGlobalRead(token,start,utcStart,mutation);
        // Bodies longer than 1,000,000 characters are refused before parsing.
        if(body.Length>1_000_000) throw new FormatException("Oversized global configuration response");
        var root=NativeJson.Parse(body);
        // Duplicate XML names otherwise read the first config as data.
        ValidateGlobalTree(root);
        long code=GlobalInteger(root,"code");
        if(code!=0)
        {
            // Do not forge success. A protective quota response suspends this
            // read's budgets.
            if(code==100410)
            {
                Scheduler.Suspend(ip,Clock.MonotonicMilliseconds+1000);
                Scheduler.Suspend(uid,Clock.MonotonicMilliseconds+1000);
            }
            throw new InvalidOperationException("Global configuration query rejected");
        }
        // Every unmodelled sibling is lethal. This keeps one complete
        // point-in-time interpretation.
        foreach(var child in root.Elements())
            if(child.Name.LocalName is not ("code" or "msg" or "timestamp" or "data"))
                throw new FormatException("Unexplained global response field");
        // Duplicate data children are rejected by the complete-tree shape pass.
        var data=GlobalField(root,"data");
        CheckGlobalRead(token,start,utcStart,mutation);
        return new GlobalComponent(NextConfigurationEvidenceRevision(),start,utcStart,$"bingx.rest{path}",
            new System.Xml.Linq.XElement(data));
    }
    /// <summary>
    /// Throws when the token is cancelled, the session is lost, the read is 5000 ms old or more on
    /// either clock, or either clock went backwards. RecoveryRequired is checked only when mutation
    /// is true.
    /// </summary>
    private void CheckGlobalRead(CancellationToken token,long start,DateTimeOffset utcStart,bool mutation)
    {
        token.ThrowIfCancellationRequested();
        long monotonicAge=Clock.MonotonicMilliseconds-start;
        double wallAge=(Clock.UtcNow-utcStart).TotalMilliseconds;
        if(!SessionReady()||(mutation&&RecoveryRequired)||monotonicAge<0||monotonicAge>=5000||
            wallAge<0||wallAge>=5000) throw new InvalidOperationException("Global read lease or freshness lost");
    }
    /// <summary>
    /// Requires exactly one child with the name; a null parent also throws FormatException.
    /// </summary>
    private static System.Xml.Linq.XElement GlobalField(System.Xml.Linq.XElement parent,string name)
    {
        var fields=parent?.Elements(name).ToArray();
        if(fields is null||fields.Length!=1) throw new FormatException("Missing or duplicate global field "+name);
        return fields[0];
    }
    /// <summary>
    /// The field must be a leaf whose type attribute is one of the allowed types; its text is
    /// returned as is.
    /// </summary>
    private static string GlobalScalar(System.Xml.Linq.XElement parent,string name,params string[] types)
    {
        var field=GlobalField(parent,name);
        if(field.HasElements||!types.Contains(field.Attribute("type")?.Value)) throw new FormatException("Invalid global scalar "+name);
        return field.Value;
    }
    /// <summary>
    /// Accepts only canonical integer text. For example, 0 and -12 pass; 007, +1, 1.0 and values
    /// beyond the long range fail with FormatException.
    /// </summary>
    private static long GlobalInteger(System.Xml.Linq.XElement parent,string name)
    {
        string text=GlobalScalar(parent,name,"number","string");
        if(!System.Text.RegularExpressions.Regex.IsMatch(text,"^-?(0|[1-9][0-9]*)$")||
            !long.TryParse(text,System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture,out long value))
            throw new FormatException("Invalid global integer");
        return value;
    }
    // Implemented schema layer: reject all duplicate siblings before selection.
    // A wrapper still needs its official shape/values checked before success.
    private static void ValidateGlobalTree(System.Xml.Linq.XElement node)
    {
        if(node.Attribute("type")?.Value=="object"&&node.Elements().GroupBy(e=>e.Name).Any(g=>g.Count()!=1))
            throw new FormatException("Duplicate global JSON field");
        foreach(var child in node.Elements()) ValidateGlobalTree(child);
    }
    /// <summary>
    /// Requires an array of at most 5000 children, each an item of object type; anything else is a
    /// format error rather than an empty result.
    /// </summary>
    private static System.Xml.Linq.XElement[] GlobalArray(System.Xml.Linq.XElement data)
    {
        if(data.Attribute("type")?.Value!="array") throw new FormatException("Complete global array required");
        var rows=data.Elements().ToArray();
        if(rows.Length>5_000||rows.Any(r=>r.Name.LocalName!="item"||r.Attribute("type")?.Value!="object"))
            throw new FormatException("Malformed or oversized global rows");
        return rows;
    }
    /// <summary>
    /// Each row needs a symbol of 1 to 64 uppercase letters or digits ending in -USDT or -USDC, a
    /// side of BOTH, LONG or SHORT, and no repeated symbol:side pair. The amount must parse and
    /// equal zero, so 0.000 passes. Malformed rows throw FormatException; a non-zero amount throws
    /// InvalidOperationException.
    /// </summary>
    private static void RequireFlatGlobalPositions(System.Xml.Linq.XElement data)
    {
        var identities=new HashSet<string>(StringComparer.Ordinal);
        foreach(var row in GlobalArray(data))
        {
            string symbol=GlobalScalar(row,"symbol","string");
            string side=GlobalScalar(row,"positionSide","string");
            if(!System.Text.RegularExpressions.Regex.IsMatch(symbol,"^[A-Z0-9]{1,64}-(USDT|USDC)$")||
                side is not ("BOTH" or "LONG" or "SHORT")||!identities.Add(symbol+":"+side))
                throw new FormatException("Unexplained or duplicate swap position");
            if(!decimal.TryParse(GlobalScalar(row,"positionAmt","number","string"),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,out decimal amount)||amount!=0)
                throw new InvalidOperationException("Global swap position occupied or unproven");
        }
    }
    /// <summary>
    /// Accepts either a bare array or an object whose only field is orders; the rows must be a
    /// valid empty array.
    /// </summary>
    private static void RequireEmptyGlobalOrders(System.Xml.Linq.XElement data)
    {
        // Docs list root array; live/current v2 returns exactly {orders:[]}.
        System.Xml.Linq.XElement rows=data;
        if(data.Attribute("type")?.Value=="object")
        {
            if(data.Elements().Count()!=1) throw new FormatException("Ambiguous global order envelope");
            rows=GlobalField(data,"orders");
        }
        if(GlobalArray(rows).Length!=0) throw new InvalidOperationException("Global working orders occupied");
    }
    /// <summary>
    /// Requires an object with exactly two children, total and list. Both must show nothing active.
    /// For example, a total of 3 with an empty list is still refused.
    /// </summary>
    private static void RequireEmptyGlobalTwap(System.Xml.Linq.XElement data)
    {
        // Positive total with zero rows is partial/changed authority, not
        // occupied proof. Every proof must be fully zero.
        if(data.Attribute("type")?.Value!="object"||data.Elements().Count()!=2)
            throw new FormatException("Unproven active TWAP envelope");
        long total=GlobalInteger(data,"total");
        if(total<0||GlobalArray(GlobalField(data,"list")).Length!=0||total!=0)
            throw new InvalidOperationException("Active TWAP parents occupied or incomplete");
    }
    /// <summary>
    /// Accepts a boolean or string scalar, but only the text true or false, as the single field of
    /// the mode object.
    /// </summary>
    private static TradingPositionMode ActualGlobalMode(System.Xml.Linq.XElement data)
    {
        if(data.Attribute("type")?.Value!="object"||data.Elements().Count()!=1)
            throw new FormatException("Ambiguous actual global mode");
        string value=GlobalScalar(data,"dualSidePosition","boolean","string");
        if(value is not ("true" or "false"))
            throw new FormatException("Actual global mode absent");
        return value=="true"
            ?TradingPositionMode.Hedge:TradingPositionMode.OneWay;
    }
    /// <summary>
    /// Builds a native protective order for one-way mode with venue reduce-only and close-all
    /// coverage. A cancel sends only the symbol and the prior native id. A place sends a market
    /// stop or take-profit on the opposite side, for example SELL for a long, with positionSide
    /// BOTH and reduceOnly true. The trigger basis is mark or contract price; index price is
    /// refused.
    /// </summary>
    public Dictionary<string,string> ProtectionParameters(PositionProtectionIntent intent)
    {
        // Exact official contract; never BTC-PERP request naming.
        if(intent.PositionMode!=TradingPositionMode.OneWay ||
            intent.Guarantee!=ReductionGuarantee.NativeReduceOnly ||
            intent.Coverage!=PositionProtectionCoverage.FixedQuantity)
            throw new NotSupportedException("BingX OneWay native reduceOnly required");
        var result=new Dictionary<string,string> {["symbol"]=intent.Target.Instrument.Symbol};
        if(intent.Action==PositionProtectionAction.Remove &&
            intent.Route==PositionProtectionRoute.NativeConditionalCancel)
        {
            if(string.IsNullOrEmpty(intent.PreviousNativeId))
                throw new ArgumentException("Native protection ID required");
            result.Add("orderId",intent.PreviousNativeId);
            return result;
        }
        if(intent.Action!=PositionProtectionAction.Set ||
            intent.Route!=PositionProtectionRoute.NativeConditionalCreate ||
            intent.Basis==ProtectionTriggerBasis.Index)
            throw new NotSupportedException("Core composes protection replacement; no native atomic fallback");
        result.Add("side",intent.Target.Side==PositionSide.Long?"SELL":"BUY");
        result.Add("positionSide","BOTH");
        result.Add("reduceOnly","true");
        result.Add("type",intent.Role==PositionProtectionRole.StopLoss?"STOP_MARKET":"TAKE_PROFIT_MARKET");
        result.Add("quantity",BingXNativeSigning.Number(intent.CoverageQuantity));
        // A null trigger makes .Value throw InvalidOperationException before any request is sent.
        result.Add("stopPrice",BingXNativeSigning.Number(intent.Trigger!.Value));
        result.Add("workingType",intent.Basis==ProtectionTriggerBasis.Mark?"MARK_PRICE":"CONTRACT_PRICE");
        return result;
    }

    /// <summary>
    /// Cancel and place share one path; only the HTTP method differs, DELETE versus POST.
    /// </summary>
    protected override Task<HttpResponseMessage> SendNativeProtectionAsync(PositionProtectionIntent intent,
        CancellationToken cancellation,Action sending)
        => http.SendAsync(intent.Action==PositionProtectionAction.Remove?HttpMethod.Delete:HttpMethod.Post,
            "/openApi/swap/v2/trade/order",ProtectionParameters(intent),ServerTimestamp(),cancellation,sending);

    protected override Task<System.Xml.Linq.XElement> ReadNativeProtectionAsync(PositionProtectionIntent intent,string? nativeId,
        CancellationToken token)
        => ReadActualProtection(intent.Target.Instrument,nativeId,token);
    /// <summary>
    /// Requires a native id, since no lookup by guessed fields is made. It admits a protection
    /// read, checks the session before and after the request, and rejects a non-zero code. The
    /// order's fields are rewrapped as snapshot/orders/item so a single-order reply has the same
    /// shape as a discovery snapshot. When data is missing, the item is empty.
    /// </summary>
    private async Task<System.Xml.Linq.XElement> ReadActualProtection(InstrumentKey instrument,string? nativeId,CancellationToken token)
    {
        if(string.IsNullOrWhiteSpace(nativeId)) throw new NotSupportedException("Conditional native ID unavailable; no guessed lookup");
        await AdmitProtectionRead("/openApi/swap/v2/trade/order",token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if(!SessionReady()) throw new InvalidOperationException("Stale protection query");
        using var response=await http.SendAsync(HttpMethod.Get,"/openApi/swap/v2/trade/order",
            new Dictionary<string,string>{["symbol"]=instrument.Symbol,["orderId"]=nativeId},
            ServerTimestamp(),token).ConfigureAwait(false);
        ObserveHeaders(response,true,false);
        response.EnsureSuccessStatusCode();
        token.ThrowIfCancellationRequested();
        if(!SessionReady()) throw new InvalidOperationException("Stale protection response");
        var root=NativeJson.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        if(NativeJson.Integer(root,"code")!=0) throw new InvalidOperationException("Protection query rejected");
        var data=root.Element("data");
        var order=data?.Element("order")??data;
        return new System.Xml.Linq.XElement("snapshot",new System.Xml.Linq.XElement("orders",
            new System.Xml.Linq.XElement("item",order?.Elements())));
    }

    /// <summary>
    /// Returns positions for the scoped symbol plus protective orders. With an exact identity, only
    /// that order is read. Otherwise, up to 128 open orders are listed; every row must be for the
    /// scoped symbol, non-protective types are skipped, ids must be present and unique, and each
    /// protective order is re-read in detail.
    /// </summary>
    protected override async Task<System.Xml.Linq.XElement> ReadProtectionDiscoveryAsync(PositionProtectionDiscoveryScope scope,CancellationToken token)
    {
        // One selected position plus complete scoped OPEN inventory.
        const string positionsPath="/openApi/swap/v2/user/positions";
        var positionRoot=await DiscoveryRead(positionsPath,scope.Target.Instrument.Symbol,10,3,token).ConfigureAwait(false);
        var positionRows=positionRoot.Element("data");
        if(positionRows?.Attribute("type")?.Value!="array")
            throw new FormatException("Incomplete scoped open positions");
        var orders=new System.Xml.Linq.XElement("orders");
        if(scope.ExactIdentity is not null)
        {
            var exactRoot=await ReadActualProtection(scope.Target.Instrument,scope.ExactIdentity.NativeOrderId,token).ConfigureAwait(false);
            foreach(var detail in exactRoot.Element("orders")!.Elements("item"))
                orders.Add(new System.Xml.Linq.XElement(detail));
        }
        else
        {
            const string ordersPath="/openApi/swap/v2/trade/openOrders";
            var orderRoot=await DiscoveryRead(ordersPath,scope.Target.Instrument.Symbol,5,3,token).ConfigureAwait(false);
            var rows=orderRoot.Element("data")?.Element("orders")??orderRoot.Element("data");
            if(rows?.Attribute("type")?.Value!="array"||rows.Elements("item").Count()>128)
                throw new FormatException("Incomplete/oversized protective discovery");
            var seen=new HashSet<string>();
            foreach(var row in rows.Elements("item"))
            {
                string symbol=NativeJson.Text(row,"symbol");
                if(symbol!=scope.Target.Instrument.Symbol)
                    throw new FormatException("Foreign scoped open order");
                string? type=NativeJson.Text(row,"type");
                if(type is not ("STOP_MARKET" or "TAKE_PROFIT_MARKET")) continue;
                // Both orderID and orderId spellings are accepted, with orderID preferred when
                // non-empty.
                string? id=NativeJson.Text(row,"orderID");
                if(string.IsNullOrEmpty(id)) id=NativeJson.Text(row,"orderId");
                if(string.IsNullOrEmpty(id)||!seen.Add(id))
                    throw new FormatException("Missing/duplicate native protective ID");
                // Exact-ownership detail is read per protective order so its
                // trigger price cannot be ignored or truncated.
                var detailRoot=await ReadActualProtection(scope.Target.Instrument,id,token).ConfigureAwait(false);
                foreach(var detail in detailRoot.Element("orders")!.Elements("item"))
                {
                    string observedId=NativeJson.Text(detail,"orderID");
                    if(string.IsNullOrEmpty(observedId)) observedId=NativeJson.Text(detail,"orderId");
                    // The detail reply must echo the id it was asked for; a mismatch aborts the
                    // whole discovery.
                    if(observedId!=id) throw new FormatException("Uncorrelated protective query");
                    orders.Add(new System.Xml.Linq.XElement(detail));
                }
            }
        }
        return new System.Xml.Linq.XElement("snapshot",new object[]{new System.Xml.Linq.XElement("positions",
            positionRows.Elements("item").Select(row=>new System.Xml.Linq.XElement(row))),orders});
    }

    /// <summary>
    /// Shares per-path buckets with ReadGlobalComponentAsync. Unlike that read, it enforces no size
    /// limit or tree shape and does not suspend buckets on 429. It checks cancellation, the session
    /// and a zero code, and returns the whole parsed root.
    /// </summary>
    private async Task<System.Xml.Linq.XElement> DiscoveryRead(string path,string? symbol,
        int uidRate,int ipRate,CancellationToken token)
    {
        // Initial fail-closed protection collection. Do not reuse the strict
        // fast live REST budget, which exists for client-order trading traffic.
        string ip=$"bingx:ip:read:{path}",uid="bingx:"+AccountQuota+":read:"+path;
        Scheduler.Define(ip,ipRate,1000);
        Scheduler.Define(uid,uidRate,1000);
        await Scheduler.AcquireAsync([ip,uid],10,token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        if(!SessionReady()) throw new InvalidOperationException("Stale discovery read");
        using var response=await http.SendAsync(HttpMethod.Get,path,
            symbol==null?null:new Dictionary<string,string>{["symbol"]=symbol},
            ServerTimestamp(),token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var root=NativeJson.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        token.ThrowIfCancellationRequested();
        if(!SessionReady()) throw new InvalidOperationException("Stale discovery response");
        if(NativeJson.Integer(root,"code")!=0) throw new InvalidOperationException("Discovery rejected");
        return root;
    }

    /// <summary>
    /// Parses the contracts reply for this instrument and hands the resulting rules to the base
    /// adapter.
    /// </summary>
    public void ObserveNativeRules(InstrumentKey instrument,string contractsJson)
        => ObserveRules(instrument,BingXReadinessMapping.Rules(contractsJson,instrument));

    /// <summary>
    /// A cancel keys on orderId when a native id is supplied, otherwise on the target's
    /// clientOrderId, and needs no mode. A placement needs an observed mode. It sets BUY or SELL
    /// from the command side, and uses BOTH in one-way mode or the operation side in hedge mode.
    /// Reducing orders are one-way only and carry reduceOnly true. Market primitives become MARKET,
    /// everything else LIMIT. For example, an open post-only limit long in one-way mode sends BUY,
    /// BOTH, LIMIT and PostOnly.
    /// </summary>
    public Dictionary<string,string> CommandParameters(ExecutionCommand command,string? nativeTargetId)
    {
        if(command.Primitive==ExecutionPrimitive.AmendLimit&&
            command.Amend?.Route==AmendRoute.NativeEntryReplace)
            return EntryReplaceParameters(command,nativeTargetId!);
        // Any other amend route is refused, so only cancel-and-replace amendments are sent.
        if(command.Primitive==ExecutionPrimitive.AmendLimit)
            throw new NotSupportedException("BingX price amend requires proven cancellation/final-fill orchestration");
        var result=new Dictionary<string,string> {["symbol"]=command.Target.Instrument.Symbol};
        if(command.Primitive==ExecutionPrimitive.Cancel)
            result.Add(string.IsNullOrEmpty(nativeTargetId)?
                "clientOrderId":"orderId",string.IsNullOrEmpty(nativeTargetId)?NativeClientId(command.Target):nativeTargetId!);
        else
        {
            var mode=PositionMode(command.Id.Instrument);
            if(mode is not (TradingPositionMode.OneWay or TradingPositionMode.Hedge))
                throw new ArgumentException("Position mode not observed");
            result.Add("clientOrderId",NativeClientId(command.Id));
            result.Add("side",command.Side==PositionSide.Long?"BUY":"SELL");
            // Explicit side is target truth. Avoid defaulting an invalid hedge
            // close to LONG, which could increase the opposite leg.
            PositionSide operationSide=command.IsReducing?command.Reduction!.Target.Side:command.Side;
            result.Add("positionSide",mode==TradingPositionMode.OneWay
                ?"BOTH":operationSide==PositionSide.Long?"LONG":"SHORT");
            if(command.IsReducing)
            {
                if(mode!=TradingPositionMode.OneWay) throw new ArgumentException("BingX hedge no-flip guarantee unsupported");
                result.Add("reduceOnly","true");
            }
            else if(command.Amend?.Origin==ExecutionOrderOrigin.TerminalCommand)
            {
                // Only orders whose amend origin is TerminalCommand carry an explicit false; other
                // non-reducing orders omit reduceOnly.
                result.Add("reduceOnly","false");
            }
            result.Add("type",command.Primitive is ExecutionPrimitive.Market or ExecutionPrimitive.CloseMarket?"MARKET":"LIMIT");
            result.Add("quantity",BingXNativeSigning.Number(command.Quantity));
            if(command.Primitive is ExecutionPrimitive.Limit or ExecutionPrimitive.CloseLimit)
            {
                result.Add("timeInForce",command.LimitExecutionPolicy==LimitExecutionPolicy.PostOnly?"PostOnly":"GTC");
                result.Add("price",BingXNativeSigning.Number(command.Price));
            }
            if(command.Protection is not null)
            {
                string basis=command.Protection.TriggerBasis==ProtectionTriggerBasis.Mark
                    ?"MARK_PRICE":command.Protection.TriggerBasis==ProtectionTriggerBasis.Index?"INDEX_PRICE":"CONTRACT_PRICE";
                if(command.Protection.StopLoss is not null) result.Add("stopLoss",Protection("STOP_MARKET",command.Protection.StopLoss.Value,basis));
                if(command.Protection.TakeProfit is not null) result.Add("takeProfit",Protection("TAKE_PROFIT_MARKET",command.Protection.TakeProfit.Value,basis));
            }
        }
        return result;
    }
    /// <summary>
    /// Produces the embedded JSON object for stopLoss or takeProfit. The type and basis are fixed
    /// constants, and the stop price is unquoted text from BingXNativeSigning.Number.
    /// </summary>
    private static string Protection(string type,decimal price,string basis)
        => "{\"type\":\""+type+"\",\"stopPrice\":"+BingXNativeSigning.Number(price)+",\"workingType\":\""+basis+"\"}";

    /// <summary>
    /// Cancels go out as DELETE and all else as POST. Cancel-and-replace uses the v1 endpoint;
    /// every other command uses the v2 order endpoint.
    /// </summary>
    protected override Task<HttpResponseMessage> SendCommandAsync(ExecutionCommand command,
        string? nativeTargetId,CancellationToken cancellation,Action sending)
        => http.SendAsync(command.Primitive==ExecutionPrimitive.Cancel
                ?HttpMethod.Delete:HttpMethod.Post,
                command.Primitive==ExecutionPrimitive.AmendLimit&&
                command.Amend?.Route==AmendRoute.NativeEntryReplace
                    ?"/openApi/swap/v1/trade/cancelReplace"
                    :"/openApi/swap/v2/trade/order",CommandParameters(command,nativeTargetId),
                ServerTimestamp(),cancellation,sending);
    /// <summary>
    /// Queries by the observed native id when one exists, otherwise by the client id registered for
    /// the target.
    /// </summary>
    protected override Task<HttpResponseMessage> ReadOrderAsync(OrderKey target,
        CancellationToken cancellation)
        => http.SendAsync(HttpMethod.Get,"/openApi/swap/v2/trade/order",
            new Dictionary<string,string>{["symbol"]=target.Instrument.Symbol,
                [ObservedNativeId(target)==null?"clientOrderId":"orderId"]=
                ObservedNativeId(target)??NativeClientId(target)},ServerTimestamp(),
            cancellation);
    protected override Task<System.Xml.Linq.XElement> ReadOrdinaryInventoryAsync(
        InstrumentKey instrument,CancellationToken token)
        => DiscoveryRead("/openApi/swap/v2/trade/openOrders",instrument.Symbol,5,3,token);
    /// <summary>
    /// For cancel-and-replace, a quota code suspends the dedicated buckets and the receipt is built
    /// by the mapping class. An unregistered replacement leaves the client id null. For other
    /// commands, a non-zero code becomes a rejected receipt, and the quota code also suspends the
    /// create or cancel buckets. Success needs a native id that correlates with the target and,
    /// when a native target was given, equals it. For example, cancelling order 123 and receiving
    /// 124 throws.
    /// </summary>
    protected override DispatchReceipt ParseReceipt(ExecutionCommand command,string? nativeTargetId,
        System.Xml.Linq.XElement root)
    {
        // A quota rejection (code 100410) can also arrive in an HTTP 200 body,
        // so inspect the decoded body before trusting a 2xx status.
        if(command.Primitive==ExecutionPrimitive.AmendLimit&&
            command.Amend?.Route==AmendRoute.NativeEntryReplace)
        {
            if(NativeJson.Text(root,"code")=="100410")
                foreach(string quota in CommandQuotas(command)!)
                    Scheduler.Suspend(quota,Clock.MonotonicMilliseconds+1000);
            TryGetNativeClientOrderId(command.Amend.ReplacementOrderId,
                out string? replacementClient);
            return BingXEntryReplaceMapping.Receipt(command,replacementClient,root);
        }
        long code=NativeJson.Integer(root,"code");
        // This issues no extra read or retry; a non-zero code is reported as
        // an exchange rejection.
        if(code!=0)
        {
            if(code==100410)
                foreach(string quota in Quotas(false,command.Primitive==ExecutionPrimitive.Cancel))
                    Scheduler.Suspend(quota,Clock.MonotonicMilliseconds+1000);
            return new DispatchReceipt(command.Id,ReceiptStatus.Rejected,ExecutionError.NativeRejected,"BingX code "+code,null);
        }
        var data=root.Element("data")?.Element("order")??root.Element("data");
        string? id=NativeId(data),client=NativeJson.Text(data,"clientOrderId"),symbol=NativeJson.Text(data,"symbol");
        if(string.IsNullOrEmpty(id)||!MatchesNative(command.Target,id,client,symbol)||
            (!string.IsNullOrEmpty(nativeTargetId)&&id!=nativeTargetId))
            throw new FormatException("Uncorrelated BingX acknowledgement");
        return new DispatchReceipt(command.Id,ReceiptStatus.Accepted,ExecutionError.None,null,id);
    }

    /// <summary>
    /// Prefers the orderID spelling and falls back to orderId when it is empty or missing.
    /// </summary>
    private static string? NativeId(System.Xml.Linq.XElement? row)
        =>string.IsNullOrEmpty(NativeJson.Text(row,"orderID"))?NativeJson.Text(row,"orderId"):NativeJson.Text(row,"orderID");
    /// <summary>
    /// A non-zero code throws. A row for another order, or from a different creation, yields an
    /// empty list rather than an error. A matching row is recorded as the strategy entry and
    /// converted to facts, using origQty only when present.
    /// </summary>
    protected override IReadOnlyList<ExecutionEvent> ParseQuery(OrderKey target,System.Xml.Linq.XElement root,long strategySourceEpoch)
    {
        if(NativeJson.Integer(root,"code")!=0) throw new FormatException("BingX recovery rejected");
        var data=root.Element("data")?.Element("order")??root.Element("data");
        if(!MatchesNative(target,NativeId(data),NativeJson.Text(data,"clientOrderId"),NativeJson.Text(data,"symbol")))
            return [];
        if(!MatchesCreation(target,data,"time")) return [];
        // Creator-only proof. Consumer maps certainty to the one adapter root;
        // no second per-adapter greeting rule exists.
        ObserveStrategyEntryRow(target,data,false,"bingx.rest.order.strategy",
            OrderEvidenceAuthority.AuthoritativeQuery,0,strategySourceEpoch);
        return Facts(target,NativeId(data)!,NativeJson.Text(data,"status"),
            NativeJson.Decimal(data,"executedQty"),NativeJson.Integer(data,"updateTime"),
            "bingx.rest.order",data!.Element("origQty") is null?null:
                NativeJson.Decimal(data,"origQty"));
    }

    /// <summary>
    /// Converts one order state into events keyed by id, time, status and formatted cumulative
    /// quantity joined with colons. The key does not include the source, so a REST row and a stream
    /// update with equal values produce equal keys. A positive cumulative quantity first adds an
    /// aggregate fill. The status then adds an Ack, Cancelled or Rejected event, and an unknown
    /// status adds nothing more.
    /// </summary>
    private IReadOnlyList<ExecutionEvent> Facts(OrderKey target,string id,string status,
        decimal cumulative,long time,string source,decimal? originalQuantity=null)
    {
        if(string.IsNullOrWhiteSpace(id)||cumulative<0) throw new FormatException("Invalid native order evidence");
        // True for a cancelled row whose original quantity is positive and not exceeded by the
        // filled amount. For example, 2 filled of 5 then cancelled sets it; a missing original
        // quantity never does.
        bool canceledFill=(status=="CANCELED"||status=="CANCELLED")&&
            originalQuantity is > 0m and var original&&cumulative<=original;
        var result=new List<ExecutionEvent>();
        string occurrence=id+":"+time.ToString(System.Globalization.CultureInfo.InvariantCulture)+":"+status+":"+
            BingXNativeSigning.Number(cumulative);
        // Native order-row fill authority. Fill-like states first expose
        // aggregate evidence.
        if(cumulative>0)
            result.Add(Fact(target,id,occurrence+":aggregate",source,ExecutionEventKind.CumulativeFillObservation,
                cumulative,time));
        var kind=status switch
        {
            "NEW" or "PENDING" or "PARTIALLY_FILLED" or "FILLED" => ExecutionEventKind.Acknowledged,
            "CANCELED" or "CANCELLED" => ExecutionEventKind.Cancelled,
            "EXPIRED" => ExecutionEventKind.Cancelled,
            "REJECTED" => ExecutionEventKind.Rejected,
            _ => (ExecutionEventKind?)null
        };
        if(kind!=null)
            result.Add(Fact(target,id,occurrence,source,kind.Value,cumulative,time,
                null,canceledFill));
        return result;
    }

    /// <summary>
    /// Handles one private stream message. A stale generation or a lost session drops it silently.
    /// An expired listen key marks a stream gap, and only order-trade updates are mapped. Fields i,
    /// c and s resolve the order, X gives the status, z the filled quantity, q the original
    /// quantity and T the time. Any exception while handling the message marks a gap instead of
    /// propagating.
    /// </summary>
    public override void ReceivePrivateJson(string json,long generation)
    {
        // Transport must invoke this solely after its synchronous exact-listenKey
        // session observer. A race before observation has no private mapping.
        // Missing/reconnect/recovery all fail this exact-session predicate.
        if(generation!=Generation||!SessionReady()) return;
        OrderKey order=default;
        try
        {
            var root=NativeJson.Parse(json);
            string e=NativeJson.Text(root,"e");
            if(e=="listenKeyExpired"){ MarkStreamGap(); return; }
            if(e!="ORDER_TRADE_UPDATE") return;
            var data=root.Element("o");
            // An unresolved order is dropped without a gap, so other clients' traffic on the same
            // account does not disturb recovery.
            if(!ResolveObserved(NativeJson.Text(data,"i"),NativeJson.Text(data,"c"),
                NativeJson.Text(data,"s"),out order)) return; // Foreign: no adapter/venue gap.
            if(!MatchesPrivateCreation(order,null)) return;
            // Private order-row creator is the same origin-equivalent path as
            // direct REST. No POST dispatch receipt/timeout can manufacture it.
            ObserveStrategyEntryRow(order,data,true,"bingx.ws.order.strategy",
                OrderEvidenceAuthority.AuthoritativePrivateEvent,NativeJson.Integer(root,"T"),null);
            // Quantity is not fill authority. Native ORDER_TRADE_UPDATE o.z is
            // documented as filled quantity.
            foreach(var fact in Facts(order,NativeJson.Text(data,"i")!,NativeJson.Text(data,"X")!,
                NativeJson.Decimal(data,"z"),NativeJson.Integer(root,"T"),"bingx.ws.order",
                data!.Element("q") is null?null:NativeJson.Decimal(data,"q")))
                Enqueue(fact);
        }
        catch{ MarkStreamGap(); }
    }

    /// <summary>
    /// One bounded read. Start is monotonic and UtcStart is wall time, both taken before the quota
    /// wait; GlobalComponentsFresh ages both. Data is a detached copy of the reply's data element.
    /// </summary>
    private sealed class GlobalComponent
    {
        public readonly long Revision;
        public readonly long Start;
        public readonly DateTimeOffset UtcStart;
        public readonly string Source;
        public readonly System.Xml.Linq.XElement Data;
        public GlobalComponent(long revision,long start,DateTimeOffset utcStart,string source,System.Xml.Linq.XElement data)
        {
            Revision=revision;
            Start=start;
            UtcStart=utcStart;
            Source=source;
            Data=data;
        }
    }
    /// <summary>
    /// One complete point-in-time group of four reads. Epoch is the venue-mode epoch and
    /// NativeEpoch the base configuration epoch at read start; Version is copied from the
    /// readiness' OrderRevision.
    /// </summary>
    private sealed class GlobalCapture
    {
        public readonly PreparationFacts Anchor;
        public readonly long Epoch;
        public readonly long NativeEpoch;
        public readonly long Version;
        public readonly GlobalComponent Positions;
        public readonly GlobalComponent Orders;
        public readonly GlobalComponent Twap;
        public readonly GlobalComponent Mode;
        public readonly AccountConfigurationMutationReadiness Readiness;
        public GlobalCapture(PreparationFacts anchor,long epoch,long nativeEpoch,GlobalComponent positions,
            GlobalComponent orders,GlobalComponent twap,GlobalComponent mode,AccountConfigurationMutationReadiness readiness)
        {
            Anchor=anchor;
            Epoch=epoch;
            NativeEpoch=nativeEpoch;
            Version=readiness.OrderRevision;
            Positions=positions;
            Orders=orders;
            Twap=twap;
            Mode=mode;
            Readiness=readiness;
        }
    }
    /// <summary>
    /// Pairs the published and the final capture for one in-flight mode POST. The mutable fields
    /// change only under globalModeGate: Validations through dispatch validation, and the flags and
    /// after-epochs through NativeConfigurationInvalidated.
    /// </summary>
    private sealed class GlobalDispatchWitness
    {
        public readonly GlobalCapture Original;
        public readonly GlobalCapture Refreshed;
        public int Validations;
        public bool DeliberatelyInvalidated;
        public bool Revoked;
        public long AfterNativeEpoch;
        public long AfterVenueEpoch;
        public GlobalDispatchWitness(GlobalCapture original,GlobalCapture refreshed)
        {
            Original=original;
            Refreshed=refreshed;
        }
    }
}
