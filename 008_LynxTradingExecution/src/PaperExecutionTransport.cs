/*
 * Forwards every instrument registration, market frame, order command and protection command to a
 * PaperExecutionBackend, which returns a Batch describing the outcome. Publish stores that batch's
 * fills and then raises the subscriber events in a fixed order. Most status queries pass straight
 * to the backend. Cached entry-fill lookups are answered from a local fill dictionary guarded by
 * publicationGate, which CheckRestoredCommands empties after the backend has checked the restored
 * commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Execution;

public sealed class PaperExecutionTransport : IExecutionTransport, IExecutionEventSource,
  IExecutionQuery, IExecutionOrderInventorySource, IExecutionNativeClientIdentity,
  IPositionProtectionTransport, IPositionProtectionEventSource, IPositionProtectionQuery,
  IPositionProtectionObservationSource, IPositionProtectionDiscoveryQuery, IExecutionStrategyEvidenceSource,
  IExecutionStrategyQuery, IPaperExecutionSource, IPaperExecutionRecoveryGuard,
  IPaperLedgerRecoveryGuard
{
  /// <summary>
  /// Guards only the fills dictionary; events are raised after the lock is released, so handlers
  /// never run while it is held.
  /// </summary>
  readonly object publicationGate = new();
  readonly PaperExecutionBackend backend;
  /// <summary>
  /// Holds the latest fill per command id and keeps it until CheckRestoredCommands clears the
  /// dictionary.
  /// </summary>
  readonly Dictionary<OrderKey, StrategyEntryFillEvidence> fills = new();

  public PaperExecutionTransport(PaperExecutionBackend backend)
  {
    this.backend = backend ?? throw new ArgumentNullException(nameof(backend));
  }

  public TradingContext Context => backend.Context;
  public long Generation => backend.Generation;
  public string SimulationSessionId => backend.SimulationSessionId;
  public PaperAccountSettings AccountSettings => backend.AccountSettings;
  public IReadOnlyList<PaperInstrumentRules> RegisteredInstrumentRules => backend.RegisteredInstrumentRules;
  public PaperInstrumentRules GetInstrumentRules(InstrumentKey instrument) => backend.GetInstrumentRules(instrument);
  public bool TryRegisterInstrument(PaperInstrumentRules rules)
  {
    // Acceptance and the batch are independent: any batch the backend returns is published, even
    // when the rules are refused.
    var accepted = backend.RegisterInstrument(rules, out var batch);
    if (batch != null) Publish(batch);
    return accepted;
  }
  public bool AuthorizeRestoredMarketLifetime(InstrumentKey instrument, string source, string lifetimeId) =>
    backend.AuthorizeRestoredMarketLifetime(instrument, source, lifetimeId);
  public bool RecoveryDisarmed => backend.RecoveryDisarmed;
  public long RestoredClockMilliseconds => backend.RestoredClockMilliseconds;
  public bool TryArmRestoredSession()
  {
    // A null batch means arming did not happen, so success is judged only by whether a batch came
    // back.
    var batch = backend.ArmRestored();
    if (batch is not null)
      Publish(batch);
    return batch is not null;
  }
  public void CheckRestoredJournal(IReadOnlyList<JournalRecord> commands, IReadOnlyList<PositionProtectionRecord> protection) =>
    backend.CheckRestoredJournal(commands, protection);

  public event Action<ExecutionEvent>? EventReceived;
  public event Action<ObservedOrderInventory>? InventoryReceived;
  public event Action<PositionProtectionEvidence>? ProtectionReceived;
  public event Action<ProtectionObservationInventory>? ProtectionInventoryReceived;
  public event Action<StrategyPositionEvidence>? StrategyPositionReceived;
  public event Action<StrategyEntryFillEvidence>? StrategyEntryFillReceived;
  public event Action<PaperExecutionSnapshot>? PaperSnapshotReceived;

  public ExecutionCapabilities GetCapabilities(InstrumentKey instrument) => backend.Capabilities(instrument);
  public PositionProtectionCapabilities GetProtectionCapabilities(InstrumentKey instrument, PositionProtectionRole role, TradingPositionMode mode) =>
    backend.ProtectionCapabilities(instrument, mode);

  public bool ObserveMarket(PaperMarketFrame frame)
  {
    var batch = backend.Advance(frame);
    // Returns false both when the backend yields no batch and when its batch rejects the frame,
    // but a rejecting batch is still published.
    if (batch is null) return false;
    Publish(batch);
    return batch.AcceptedMarket;
  }
  public bool InvalidateMarket(TradingContext context, long generation, InstrumentKey? instrument = null) => backend.InvalidateMarket(context, generation, instrument);
  public PaperExecutionSnapshot? GetCachedPaperSnapshot(InstrumentKey instrument, long generation) => backend.GetCachedPaperSnapshot(instrument, generation);
  public void CheckRestoredCommands(IReadOnlyList<ExecutionCommand> commands)
  {
    backend.CheckRestoredCommands(commands);
    // Runs after the backend check, so fills recorded before the restart are no longer served by
    // GetCachedStrategyEntryFill.
    lock (publicationGate) fills.Clear();
  }
  public bool TryGetNativeClientOrderId(OrderKey intent, out string nativeClientOrderId) => backend.Client(intent, out nativeClientOrderId);

  public Task<DispatchReceipt> DispatchAsync(
      ExecutionCommand command, string nativeTargetId, Func<ExecutionError> authorizeWrite, CancellationToken cancellation)
  {
    if (command is null || authorizeWrite is null) throw new ArgumentNullException();
    // The backend runs the command synchronously, so the returned task is already complete and any
    // cancellation is left to the backend.
    var batch = backend.Execute(command, authorizeWrite, cancellation);
    Publish(batch);
    return Task.FromResult(batch.Receipt);
  }
  public Task<DispatchReceipt> DispatchProtectionAsync(PositionProtectionIntent intent, Func<ExecutionError> authorizeWrite, CancellationToken cancellation)
  {
    if (intent is null || authorizeWrite is null) throw new ArgumentNullException();
    var batch = backend.ExecuteProtection(intent, authorizeWrite, cancellation);
    Publish(batch);
    return Task.FromResult(batch.Receipt);
  }
  public Task<IReadOnlyList<ExecutionEvent>> QueryOrderAsync(OrderKey target, long generation, CancellationToken cancellation)
  {
    cancellation.ThrowIfCancellationRequested();
    return Task.FromResult<IReadOnlyList<ExecutionEvent>>(backend.QueryOrder(target, generation));
  }
  public Task<PositionProtectionEvidence?> QueryProtectionAsync(PositionProtectionIntent intent, long generation, CancellationToken cancellation)
  {
    cancellation.ThrowIfCancellationRequested();
    return Task.FromResult(backend.QueryProtection(intent, generation));
  }
  public Task<ProtectionObservationInventory?> QueryProtectionInventoryAsync(PositionProtectionDiscoveryScope scope, CancellationToken cancellation)
  {
    cancellation.ThrowIfCancellationRequested();
    // Yields null for a missing scope or a foreign context; otherwise it reads the protection
    // inventory of the cached snapshot for that instrument and generation.
    var inventory = scope is null || !scope.Target.Context.Equals(Context)
      ? null : GetCachedPaperSnapshot(scope.Target.Instrument, scope.Generation)?.Protection;
    return Task.FromResult(inventory);
  }
  public StrategyPositionEvidence? GetCachedStrategyPosition(PositionKey target, long generation)
  {
    var snapshot = target.Context.Equals(Context) ? GetCachedPaperSnapshot(target.Instrument, generation) : null;
    // Returns the first strategy position in the snapshot whose target equals the request, or null
    // when the context differs or no snapshot is cached.
    return snapshot?.StrategyPositions.FirstOrDefault(p => p.Target.Equals(target));
  }
  public StrategyEntryFillEvidence? GetCachedStrategyEntryFill(OrderKey target, PositionKey position, long generation)
  {
    lock (publicationGate)
      return generation == Generation && target.Context.Equals(Context) && fills.TryGetValue(target, out var fill) && fill.Target.Equals(position) ? fill : null;
  }
  public Task<StrategyPositionEvidence?> QueryStrategyPositionAsync(PositionKey target, long generation, CancellationToken cancellation)
  {
    cancellation.ThrowIfCancellationRequested();
    return Task.FromResult(GetCachedStrategyPosition(target, generation));
  }
  public Task<StrategyEntryFillEvidence?> QueryStrategyEntryFillAsync(OrderKey target, PositionKey position, long generation, CancellationToken cancellation)
  {
    cancellation.ThrowIfCancellationRequested();
    // Asks the backend directly rather than the local fill dictionary used by
    // GetCachedStrategyEntryFill.
    return Task.FromResult(backend.QueryFill(target, position, generation));
  }

  void Publish(PaperExecutionBackend.Batch batch)
  {
    lock (publicationGate)
      foreach (var fill in batch.Fills)
        if (!fills.TryGetValue(fill.CommandId, out var current) || fill.Revision > current.Revision && fill.CumulativeFilled >= current.CumulativeFilled)
          fills[fill.CommandId] = fill;
    // Fills are stored before any event is raised, so handlers that query cached fills already see
    // this batch; snapshots go out before order events, protection, inventories, positions and
    // fills.
    foreach (var snapshot in batch.Snapshots) Raise(PaperSnapshotReceived, snapshot);
    foreach (var evidence in batch.Events) Raise(EventReceived, evidence);
    foreach (var protection in batch.Protection) Raise(ProtectionReceived, protection);
    foreach (var snapshot in batch.Snapshots)
    {
      Raise(InventoryReceived, snapshot.Orders);
      Raise(ProtectionInventoryReceived, snapshot.Protection);
      foreach (var position in snapshot.StrategyPositions) Raise(StrategyPositionReceived, position);
    }
    // Every fill in the batch is raised, including those the replacement rule did not store.
    foreach (var fill in batch.Fills) Raise(StrategyEntryFillReceived, fill);
  }
  /// <summary>
  /// Calls each handler on its own and swallows its exception, so one failing subscriber neither
  /// skips the rest nor fails the dispatch.
  /// </summary>
  static void Raise<T>(Action<T>? handlers, T value)
  {
    if (handlers is null) return;
    foreach (Action<T> handler in handlers.GetInvocationList())
      try { handler(value); } catch { /* A bad observer cannot redefine transport reality. */ }
  }
}
