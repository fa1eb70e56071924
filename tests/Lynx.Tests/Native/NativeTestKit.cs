/*
 * Provides the shared fixtures the native adapter tests run on: a clock the test moves by hand,
 * fixed venue, instrument and context keys, a timeout helper, and TestVenue, a NativeAdapterBase
 * subclass. TestVenue sends nothing over the network. Each request the base makes goes through
 * Wire, which first calls the base's sending callback, then records the request text in Sent and
 * answers with the next reply from the Replies queue the test filled. The overridden parse methods
 * read those replies with NativeJson and correlate them with MatchesNative or ResolveObserved
 * before turning them into receipts or facts. Replies must be queued before the call that consumes
 * them.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using Lynx.Trading;
using Lynx.Trading.Contracts;
using Lynx.TradingAdapters.Native;

namespace Lynx.Tests.Native;

/// <summary>Test clock: monotonic time moves only when the test advances it; wall time follows it.</summary>
sealed class ManualClock : IExecutionClock
{
    /// <summary>
    /// This value is read and changed only through Interlocked, so an Advance on the test thread
    /// and reads from adapter tasks always see a whole 64-bit value.
    /// </summary>
    long now = 10_000;
    public long MonotonicMilliseconds => Interlocked.Read(ref now);
    /// <summary>
    /// Wall time is a fixed Unix-millisecond base plus monotonic time. At the start UtcNow is
    /// 1_700_000_010_000 ms, and Advance(5000) moves both clocks by the same five seconds.
    /// </summary>
    public DateTimeOffset UtcNow => DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_000 + MonotonicMilliseconds);
    public void Advance(long milliseconds) => Interlocked.Add(ref now, milliseconds);
}

static class Native
{
    /// <summary>
    /// The venue, instrument and context are static, so every test and every TestVenue builds order
    /// keys in the same trading context.
    /// </summary>
    public static readonly VenueKey Venue = new VenueKey("testx", ExchangeEnvironment.Testnet);
    public static readonly InstrumentKey Btc = new InstrumentKey(Venue, "LINEAR", "BTC-USDT");
    public static readonly TradingContext Context = new TradingContext(new ConnectionId(Venue, "main"), TradingMode.Real);
    public static OrderKey Key(string id) => new OrderKey(Context, Btc, id);
    /// <summary>
    /// This races the task against a delay. If the delay wins, a TimeoutException is thrown while
    /// the task keeps running. Otherwise the second await returns the finished task's result or
    /// rethrows its exception.
    /// </summary>
    public static async Task<T> Within<T>(Task<T> task, int milliseconds = 5000)
    {
        if (await Task.WhenAny(task, Task.Delay(milliseconds)) != task) throw new TimeoutException();
        return await task;
    }
}

/// <summary>
/// The test's venue: a subclass of the adapter base whose wire is a list of sent requests and a
/// queue of replies the test sets up, with the same JSON shapes the base reads.
/// </summary>
sealed class TestVenue : NativeAdapterBase
{
    /// <summary>
    /// Sent is appended under a lock on itself, because the base may call Wire from more than one
    /// task.
    /// </summary>
    public readonly List<string> Sent = new();
    /// <summary>Replies in order; "{client}" stands for the native client id of the request's order.</summary>
    public readonly Queue<(string Json, HttpStatusCode Status)> Replies = new();
    /// <summary>
    /// Both protection reads return this snapshot, and the test sets it. ProtectionReadId keeps the
    /// native id of the last targeted read so the test can check which order the base asked about.
    /// </summary>
    public XElement ProtectionSnapshot;
    public string ProtectionReadId;

    /// <summary>
    /// Every venue is built in Native.Context, and its monotonic clock is the ManualClock. The
    /// exchange-time delegate returns the ManualClock's wall time in Unix milliseconds, and
    /// position mode is always OneWay.
    /// </summary>
    public TestVenue(ManualClock clock, NativeQuotaScheduler scheduler, Func<bool> ready)
        : base(Native.Context, 1, clock, scheduler, ready, () => clock.UtcNow.ToUnixTimeMilliseconds(), _ => TradingPositionMode.OneWay)
    {
        // This defines the three quotas that Quotas can name (testx:create, testx:cancel and
        // testx:query), so any quota the base asks for is already known to the scheduler.
        foreach (var name in new[] { "create", "cancel", "query" }) scheduler.Define("testx:" + name, 100, 1000);
    }

    public void Reply(string json, HttpStatusCode status = HttpStatusCode.OK) => Replies.Enqueue((json, status));
    /// <summary>
    /// The base's sending callback runs before the request is recorded or a reply is taken. A
    /// request therefore counts as sent even if the queue turns out to be empty.
    /// </summary>
    Task<HttpResponseMessage> Wire(string request, Action sending, OrderKey? order = null)
    {
        sending();
        lock (Sent) Sent.Add(request);
        // Dequeue throws InvalidOperationException when the test queued too few replies, and that
        // exception surfaces from the send or read call.
        var (json, status) = Replies.Dequeue();
        // "{client}" is replaced only when an order key is passed. Protection and configuration
        // replies therefore keep the placeholder as literal text.
        if (order.HasValue) json = json.Replace("{client}", NativeClientId(order.Value));
        return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }

    /// <summary>
    /// This feeds fixed account-configuration limits and Cross margin into the base, so
    /// configuration tests have limits to be checked against.
    /// </summary>
    public void ObserveLimits(PreparationFacts metadata) => ObserveAccountConfigurationLimits(metadata, 1m, 100m, 1m, TradingMarginMode.Cross);
    /// <summary>
    /// Query takes precedence over cancel: Quotas(true, true) yields testx:query, and only
    /// Quotas(false, false) yields testx:create.
    /// </summary>
    protected override string[] Quotas(bool query, bool cancel) => new[] { "testx:" + (query ? "query" : cancel ? "cancel" : "create") };
    protected override void ValidateNativeTarget(OrderKey target)
    {
        // Any market type other than LINEAR is rejected before a native request is built.
        if (target.Instrument.MarketType != "LINEAR") throw new ArgumentException("Linear only");
    }
    /// <summary>
    /// The request text is the primitive followed by the native target id. When no target id is
    /// given, the command's own native client id is used instead.
    /// </summary>
    protected override Task<HttpResponseMessage> SendCommandAsync(ExecutionCommand command, string nativeTargetId, CancellationToken cancellation, Action sending) =>
        Wire(command.Primitive + " " + (nativeTargetId ?? NativeClientId(command.Id)), sending, command.Target);
    protected override Task<HttpResponseMessage> ReadOrderAsync(OrderKey target, CancellationToken cancellation) =>
        Wire("read " + (ObservedNativeId(target) ?? NativeClientId(target)), () => { }, target);
    protected override DispatchReceipt ParseReceipt(ExecutionCommand command, string nativeTargetId, XElement root)
    {
        // A non-zero code becomes a Rejected receipt without any correlation check. Only code 0
        // requires the data object's orderId, clientOrderId and symbol to match the command's
        // target; otherwise a FormatException is thrown.
        long code = NativeJson.Integer(root, "code");
        if (code != 0) return new DispatchReceipt(command.Id, ReceiptStatus.Rejected, ExecutionError.NativeRejected, "code " + code);
        string id = NativeJson.Text(root.Element("data"), "orderId");
        if (!MatchesNative(command.Target, id, NativeJson.Text(root.Element("data"), "clientOrderId"), NativeJson.Text(root.Element("data"), "symbol")))
            throw new FormatException("Uncorrelated acknowledgement");
        return new DispatchReceipt(command.Id, ReceiptStatus.Accepted, ExecutionError.None, null, id);
    }
    protected override IReadOnlyList<ExecutionEvent> ParseQuery(OrderKey target, XElement root, long strategySourceEpoch)
    {
        var row = root.Element("data");
        // A row that does not match the target yields no events instead of an error.
        if (!MatchesNative(target, NativeJson.Text(row, "orderId"), NativeJson.Text(row, "clientOrderId"), NativeJson.Text(row, "symbol"))) return Array.Empty<ExecutionEvent>();
        // A status of CANCELED becomes a Cancelled event with the final flag set. Every other
        // status becomes Acknowledged. The event id is "q:" plus the status text.
        return new[] { Fact(target, NativeJson.Text(row, "orderId"), "q:" + NativeJson.Text(row, "status"), "testx.rest",
            NativeJson.Text(row, "status") == "CANCELED" ? ExecutionEventKind.Cancelled : ExecutionEventKind.Acknowledged,
            NativeJson.Decimal(row, "executedQty"), NativeJson.Integer(row, "updateTime"), null, NativeJson.Text(row, "status") == "CANCELED") };
    }
    /// <summary>Private stream: an order update resolves to its command and becomes a cumulative fill fact.</summary>
    public override void ReceivePrivateJson(string json, long generation)
    {
        // Updates tagged with a generation other than the adapter's current one are dropped
        // unread.
        if (generation != Generation) return;
        // Any failure in parsing or correlating, such as a missing "o" element, is caught and
        // recorded as a stream gap, so no exception leaves ReceivePrivateJson.
        try
        {
            var row = NativeJson.Parse(json).Element("o");
            // An update that cannot be matched to a known order by native id, client id and symbol
            // is ignored without marking a gap.
            if (!ResolveObserved(NativeJson.Text(row, "i"), NativeJson.Text(row, "c"), NativeJson.Text(row, "s"), out var target)) return;
            // The event id is "ws:" plus the cumulative filled quantity z, the quantity is z
            // itself, and the time is T.
            Enqueue(Fact(target, NativeJson.Text(row, "i"), "ws:" + NativeJson.Text(row, "z"), "testx.ws", ExecutionEventKind.CumulativeFillObservation,
                NativeJson.Decimal(row, "z"), NativeJson.Integer(row, "T")));
        }
        catch { MarkStreamGap(); }
    }
    /// <summary>
    /// No order key is passed, so a "{client}" placeholder in a protection reply stays unreplaced.
    /// </summary>
    protected override Task<HttpResponseMessage> SendNativeProtectionAsync(PositionProtectionIntent intent, CancellationToken cancellation, Action sending) =>
        Wire("protection " + intent.Action + " " + intent.Role + " " + intent.Trigger, sending);
    protected override Task<XElement> ReadNativeProtectionAsync(PositionProtectionIntent intent, string nativeId, CancellationToken token)
    {
        ProtectionReadId = nativeId;
        return Task.FromResult(ProtectionSnapshot);
    }
    protected override Task<XElement> ReadProtectionDiscoveryAsync(PositionProtectionDiscoveryScope scope, CancellationToken token) => Task.FromResult(ProtectionSnapshot);
    protected override Task<HttpResponseMessage> SendNativeConfigurationAsync(AccountConfigurationIntent intent, CancellationToken token, Action sending) =>
        Wire("configuration " + intent.Operation + " " + intent.RequestedLeverage, sending);
    /// <summary>
    /// Configuration reads and readiness refreshes are not supported by this venue, so a test that
    /// reaches them fails with NotSupportedException.
    /// </summary>
    protected override Task<AccountConfigurationEvidence> ReadNativeConfigurationAsync(AccountConfigurationIntent intent, CancellationToken token) =>
        throw new NotSupportedException();
    protected override Task<AccountConfigurationMutationReadiness> RefreshConfigurationMutationReadinessAsync(AccountConfigurationIntent intent, CancellationToken token) =>
        throw new NotSupportedException();
    protected override void NativeConfigurationInvalidated(InstrumentKey? extent, long epoch) { }
}
