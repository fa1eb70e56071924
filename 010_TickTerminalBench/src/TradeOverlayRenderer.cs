/*
 * Draws a per-frame overlay mesh of orders, positions, protection levels and past trade traces on
 * the price chart, and turns chart mouse and hotkey input into order actions. Update handles input
 * first, then the cursor and pan flags, celebrations and finally Rebuild. Rebuild clears the
 * shared vertex, index and colour lists and refills them from one of three sources: ProfitDays
 * license state, exchange account and contract-lane views, or the simulator's paper and real
 * lists. Input follows the same three-way split. Every path shares the drag fields, so each clears
 * them when it takes or loses a gesture, and Rebuild draws its ghost line from them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TickTerminalBench
{
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed partial class TradeOverlayRenderer : MonoBehaviour
    {
        /// <summary>
        /// Dynamic mesh created in Awake and rewritten on every Update from the vertices, indices
        /// and colors lists; Rebuild clears it when chart or trade is missing.
        /// </summary>
        private Mesh mesh;
        /// <summary>
        /// The same MeshRenderer that shows the overlay; ObserveLimitFrames reports working frames
        /// only while this renderer is enabled and visible.
        /// </summary>
        private MeshRenderer latencyRenderer;
        /// <summary>
        /// Handle of the end-of-frame coroutine started in OnEnable, kept so OnDisable can stop it
        /// and so OnEnable never starts a second one.
        /// </summary>
        private Coroutine latencyObserver;
        /// <summary>
        /// Used both as the alpha of the history trace colour and as the multiplier in
        /// ResolveCapturedPricePercentCharacterSize, where a base size of 0.5 becomes 0.2.
        /// </summary>
        public const float CapturedPricePercentTextScale = 0.4f;
        public TickChartRenderer chart;
        public TradeStateSimulator trade;
        public DepthRenderer depth;
        public A02DepthPointer A02Pointer;
        public LicenseClient licenseClient;
        public bool showShortSetupLines;
        /// <summary>
        /// Scratch geometry shared by every Add helper. Rebuild clears all three lists at its start
        /// and copies them into the mesh at its end. They must grow in step: every quad adds four
        /// vertices, four colours and six indices.
        /// </summary>
        private readonly List<UnityEngine.Vector3> vertices = new(1024);
        private readonly List<int> indices = new(1536);
        private readonly List<UnityEngine.Color> colors = new(1024);
        private readonly HashSet<string> celebratedTradeKeys = new();
        /// <summary>
        /// Live celebration labels. AnimateCelebrations walks this list backward and drops entries
        /// whose object, transform or text is gone.
        /// </summary>
        private readonly List<TradeCelebration> celebrations = new(8);
        /// <summary>
        /// Latency keys of the limit orders drawn in the latest mesh. Rebuild clears and refills
        /// the list, and ObserveLimitFrames reports each key at end of frame, so it never holds
        /// orders from an older frame.
        /// </summary>
        private readonly List<string> latencyFrameOrders = new List<string>();
        /// <summary>
        /// Visual-cursor anchor per account position, keyed by connection, instrument and exchange
        /// position id. The first sighting fixes where that position's rays start, and later frames
        /// reuse the value so the ray stays put as the live edge moves. Entries are never removed
        /// here.
        /// </summary>
        private readonly Dictionary<string, float> accountPositionAnchors = new Dictionary<string, float>();
        /// <summary>
        /// Captured limit-drag binding: the tab, lane and order picked on press, plus the tab's
        /// TradingRevision and the chart lifetime at that moment. ContractDragStillBound compares
        /// these every frame and again when the commit reports back.
        /// </summary>
        private Lynx.Trading.ChartTabContext contractDragTab;
        private TerminalExecutionLane contractDragLane;
        private Lynx.Trading.Execution.ExecutionOrderView contractDragOrder;
        private long contractDragRevision;
        private long contractDragLifetime;
        /// <summary>
        /// The same captured binding for a confirmed stop-loss or take-profit handle that is being
        /// dragged.
        /// </summary>
        private Lynx.Trading.Contracts.CurrentPositionProtectionView contractProtectionDrag;
        private Lynx.Trading.ChartTabContext contractProtectionTab;
        private TerminalExecutionLane contractProtectionLane;
        private long contractProtectionRevision;
        private long contractProtectionLifetime;
        /// <summary>
        /// Ends any contract limit drag. The shared drag fields are reset only when this path held
        /// a captured order, so calling it while the paper or protection path owns the gesture
        /// leaves their state untouched.
        /// </summary>
        private void ClearContractLimitDrag()
        {
            // Switching the chart can clear the captured order in response to
            // a completion. Do not mutate the view's private transaction state.
            if (contractDragOrder != null)
            {
                dragging = false;
                dragTarget = DragTarget.None;
                dragPreviewPrice = 0f;
            }
            contractDragTab = null;
            contractDragLane = null;
            contractDragOrder = null;
        }

        /// <summary>
        /// True only when the captured tab is the very same object as the current one, its
        /// TradingRevision has not moved, it still carries a trading context equal to the lane's,
        /// and the chart lifetime id matches. Switching symbols, reloading the chart or rebinding
        /// the account each make it false. That both cancels a live drag and silences late notices
        /// from a commit.
        /// </summary>
        internal static bool ContractDragStillBound(
            Lynx.Trading.ChartTabContext captured,
            Lynx.Trading.ChartTabContext current,
            long revision,
            long lifetime,
            long currentLifetime,
            Lynx.Trading.TradingContext context)
        {
            // ReferenceEquals comes first, so a null captured tab paired with a null current tab
            // passes it and is then rejected by the null check.
            return ReferenceEquals(captured, current)
                && captured != null
                && captured.TradingRevision == revision
                && captured.Trading.HasValue
                && captured.Trading.Value.Equals(context)
                && lifetime == currentLifetime;
        }

        /// <summary>
        /// Runs each frame under contract execution when no protection handle owns the gesture. A
        /// press picks the nearest movable limit within tolerance, dragging starts after five
        /// pixels of travel, and release passes the captured order and preview price to
        /// CommitContractLimitMove.
        /// </summary>
        private void HandleContractLimitDrag()
        {
            MarketSimulator market = trade.market;
            Lynx.Trading.ChartTabContext tab = market.GetTabContext(market.SelectedSymbolIndex);
            long lifetime = market.GetChartLifetimeId(market.CurrentSymbol);
            // Alt or Shift mean pan or snap, so any held modifier cancels the drag outright.
            // contractDragLane is set together with contractDragOrder, so the lane is read here
            // only when an order is captured.
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)
                || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                // A binding can disappear without the view callback running.
                // Never keep a dead transaction or drag anchor.
                || (contractDragOrder != null
                    && !ContractDragStillBound(
                        contractDragTab,
                        tab,
                        contractDragRevision,
                        contractDragLifetime,
                        lifetime,
                        contractDragLane.Context)))
            {
                ClearContractLimitDrag();
                return;
            }
            // A new press always drops the previous capture first, so a stale order from an
            // unreleased gesture can never be committed.
            if (Input.GetMouseButtonDown(0))
            {
                ClearContractLimitDrag();
                Vector3 pointer = Input.mousePosition;
                if (!IsPointerInDepthArea(pointer))
                    return;
                if (exchangeSessions == null)
                    exchangeSessions = GetComponent<TerminalExchangeSessions>();
                // TryGetContractLane returns the writable lane. Its refusal reason is discarded
                // and the press then does nothing.
                if (exchangeSessions == null ||
                    !exchangeSessions.TryGetContractLane(
                        tab, out TerminalExecutionLane lane, out string _))
                    return;
                float price = chart.ScreenToPrice(pointer);
                // The pick radius is 0.65% of the visible price span or 0.002% of the top visible
                // price, whichever is larger. Example: visible 100 to 120 gives a span of 20, so
                // 0.13; the second term is 0.0024, so 0.13 wins. VisiblePriceRange floors the span
                // at 1, so the radius is never below 0.0065.
                float tolerance = Mathf.Max(VisiblePriceRange() * 0.0065f,
                    chart.VisibleMaxPrice * 0.00002f);
                // Each accepted candidate shrinks tolerance to its own distance, so the loop ends
                // holding the closest order. At equal distance the later order wins, because only
                // a strictly larger distance is skipped.
                foreach (Lynx.Trading.Execution.ExecutionOrderView order
                    in lane.Snapshot().Orders)
                {
                    // The drag never grabs orders that the lane refuses to let the trader edit by
                    // hand.
                    if (lane.ManualLimitEditBlockReason(order, false) != null)
                        continue;
                    decimal? captured =
                        TerminalExchangeSessions.ContractPlainLimitPrice(order);
                    // Only plain limits that have a price, are still live and are not awaiting
                    // recovery qualify.
                    if (captured == null || order.Terminal ||
                        order.RecoveryRequired)
                        continue;
                    // The order must belong to this tab's instrument, this lane's context and its
                    // current generation, and its identity must be verified. Orders from an older
                    // lane generation are ignored.
                    if (!order.Target.Instrument.Equals(tab.Instrument)
                        || !order.Target.Context.Equals(lane.Context)
                        || order.Generation != lane.Generation
                        || !order.IdentityVerified)
                        continue;
                    float distance = Mathf.Abs(
                        price - (float)captured.Value);
                    if (distance > tolerance)
                        continue;
                    tolerance = distance;
                    contractDragOrder = order;
                }
                // When no order is within reach, the press leaves nothing captured.
                if (contractDragOrder == null)
                    return;
                contractDragTab = tab;
                contractDragLane = lane;
                contractDragRevision = tab.TradingRevision;
                contractDragLifetime = lifetime;
                // Setting the shared dragTarget makes the cursor, pan suppression and ghost colour
                // treat this as a limit drag. The preview starts at the order's native price
                // rather than at the click price.
                dragTarget = DragTarget.RealLimit;
                dragStartMouse = pointer;
                dragPreviewPrice = (float)contractDragOrder.NativePrice.Value;
            }
            // The five-pixel threshold keeps a plain click from becoming a move. Once it is
            // crossed, the preview follows the pointer on every held frame.
            if (Input.GetMouseButton(0) && contractDragOrder != null
                && Vector3.Distance(Input.mousePosition, dragStartMouse) >= 5f)
            {
                dragging = true;
                dragPreviewPrice = chart.ScreenToPrice(Input.mousePosition);
            }
            if (Input.GetMouseButtonUp(0))
            {
                // Snapshot before clearing so the ordinary completion path sees
                // no in-flight drag. The settlement never reads this instance.
                var order = contractDragOrder;
                var lane = contractDragLane;
                var capturedTab = contractDragTab;
                long revision = contractDragRevision;
                long liveLifetime = contractDragLifetime;
                // Commits only a real drag released inside the chart at a positive, finite price.
                // Converting NaN or infinity to decimal would throw an OverflowException.
                bool commit = dragging && order != null
                    && chart.ContainsScreenPoint(Input.mousePosition)
                    && dragPreviewPrice > 0f
                    && !float.IsNaN(dragPreviewPrice)
                    && !float.IsInfinity(dragPreviewPrice);
                float preview = dragPreviewPrice;
                // Clearing before the task starts means the next Update sees no capture, even
                // while the submission is still in flight.
                ClearContractLimitDrag();
                // The task is discarded. CommitContractLimitMove catches its own exceptions and
                // reports through ProtectionDragNotice.
                if (commit)
                    _ = CommitContractLimitMove(lane, order, (decimal)preview,
                        capturedTab, revision, liveLifetime);
            }
        }

        /// <summary>
        /// Draws in-flight amendments for the tab's instrument. Both entry replacements and plain
        /// amends draw until the exchange shows a live order matching the new price, then stop. An
        /// Outcome status draws as an Unknown-state limit line; any other pending status draws as a
        /// dragged-order ghost.
        /// </summary>
        private void DrawContractAmendPreviews(Lynx.Trading.ChartTabContext tab)
        {
            // Uses the read-only view lane. When contract execution is off or no lane exists,
            // nothing is drawn.
            if (!TerminalExchangeSessions.ContractExecutionEnabled ||
                exchangeSessions == null || !exchangeSessions.TryGetContractViewLane(
                    tab, out TerminalExecutionLane lane))
                return;
            var view = lane.Snapshot();
            // Asks the lane to observe each of this instrument's orders on every frame the overlay
            // draws.
            foreach (var order in view.Orders)
                if (order.Target.Instrument.Equals(tab.Instrument))
                    lane.RequestOrdinaryLimitObservation(order);
            foreach (var replacement in view.Commands)
            {
                // Entry-replace amends are handled first and always end in continue, so they never
                // reach the plain-amend filter below.
                if (replacement.Command.Id.Context.Equals(lane.Context)
                    && replacement.Command.Id.Instrument.Equals(tab.Instrument)
                    && replacement.Command.Amend is
                        { Route: Lynx.Trading.Contracts.AmendRoute.NativeEntryReplace })
                {
                    // Only the successor's captured non-marketable testnet
                    // request is displayed. Terminal failures remain in the
                    // command state and never draw a dashed phantom line.
                    if (!TerminalExchangeSessions
                        .ContractEntryReplacePreview(replacement))
                        continue;
                    // Wait for the verified native successor row; the command's
                    // PriceCorrected status must not erase the captured target.
                    bool successorObserved = false;
                    // The successor is matched by its replacement order id. It must be live, carry
                    // a native id and sit at exactly the commanded price.
                    foreach (var observed in view.Orders)
                        if (observed.Target.Equals(
                                replacement.Command.Amend.ReplacementOrderId)
                            && !observed.Terminal
                            && observed.NativeOrderId != null
                            && observed.NativePrice ==
                                replacement.Command.Price)
                        { successorObserved = true; break; }
                    if (successorObserved) continue;
                    if (replacement.AmendStatus ==
                        Lynx.Trading.Contracts.AmendStatus.Unknown)
                        AddLimitLevel(
                            (float)replacement.Command.Price, Lynx.Trading.LimitDisplayState.Unknown,
                            false);
                    else AddDraggedOrderGhost(
                        (float)replacement.Command.Price);
                    continue;
                }
                // Only plain Amend commands for this instrument and context with an undecided
                // status remain. Verified, NotAttempted, Ambiguous and AccountRace are skipped and
                // draw nothing.
                if (replacement.Command.Primitive
                        != Lynx.Trading.Contracts.ExecutionPrimitive.AmendLimit
                    || !replacement.Command.Id.Instrument.Equals(tab.Instrument)
                    || !replacement.Command.Id.Context.Equals(lane.Context)
                    || replacement.AmendStatus ==
                        Lynx.Trading.Contracts.AmendStatus.Accepted
                    || replacement.AmendStatus ==
                        Lynx.Trading.Contracts.AmendStatus.NotSent
                    || replacement.AmendStatus ==
                        Lynx.Trading.Contracts.AmendStatus.AcceptedPendingEvidence
                    || replacement.AmendStatus ==
                        Lynx.Trading.Contracts.AmendStatus.Rejected)
                    continue;
                // Do not render a phantom line for a failed request; wait for
                // the exchange's new observation line instead.
                bool amendVisible = false;
                // The amend counts as visible once the target order is live at the new price with
                // the commanded quantity. A match on price alone is not enough.
                foreach (var order in view.Orders)
                    if (order.Target.Equals(replacement.Command.Target)
                        && !order.Terminal
                        && order.NativePrice == replacement.Command.Price
                        && order.KnownQuantity ==
                            replacement.Command.Quantity)
                    { amendVisible = true; break; }
                if (amendVisible) continue;
                if (replacement.AmendStatus ==
                    Lynx.Trading.Contracts.AmendStatus.Unknown)
                    AddLimitLevel(
                        (float)replacement.Command.Price, Lynx.Trading.LimitDisplayState.Unknown,
                        false);
                else AddDraggedOrderGhost(
                    (float)replacement.Command.Price);
            }
        }
        /// <summary>
        /// Validates and submits one limit move off the frame loop. Current() re-reads the market's
        /// selected tab and chart lifetime on every call, so a notice is written only while the
        /// same tab, revision and lifetime are still showing after each await or failure.
        /// </summary>
        private async System.Threading.Tasks.Task CommitContractLimitMove(
            TerminalExecutionLane lane,
            Lynx.Trading.Execution.ExecutionOrderView captured,
            decimal price,
            Lynx.Trading.ChartTabContext capturedTab,
            long revision,
            long lifetime)
        {
            bool Current() => ContractDragStillBound(
                capturedTab,
                trade.market.GetTabContext(trade.market.SelectedSymbolIndex),
                revision, lifetime,
                trade.market.GetChartLifetimeId(trade.market.CurrentSymbol),
                lane.Context);
            try
            {
                // A fresh Guid in "N" form (32 hex digits, no dashes) is passed on every call, so
                // two gestures never share that value.
                var prepared = lane.PrepareMove(
                    captured.Target.Context, captured.Target.Instrument,
                    Guid.NewGuid().ToString("N"), captured, price, lifetimeMilliseconds: 3000);
                // A refused preparation is reported with its error and nothing is submitted.
                if (!prepared.Prepared)
                {
                    if (Current()) exchangeSessions.ProtectionDragNotice =
                        "Move: " + prepared.Error;
                    return;
                }
                var receipt = await lane.SubmitAsync(prepared.Command);
                // Dispatched and Duplicate both mean the exchange has not yet shown the result, so
                // the notice says native evidence is awaited. Any other status appends the
                // receipt's error text.
                if (Current()) exchangeSessions.ProtectionDragNotice =
                    "Move: " + receipt.Status +
                    (receipt.Status ==
                            Lynx.Trading.Contracts.ReceiptStatus.Accepted ||
                        receipt.Status ==
                            Lynx.Trading.Contracts.ReceiptStatus.Unknown
                        ? " / awaiting native evidence"
                        : " / " + receipt.Error);
            }
            catch (Exception error)
            {
                // Any exception from preparation or submission becomes a notice, so the discarded
                // task never faults unobserved.
                if (Current()) exchangeSessions.ProtectionDragNotice =
                    "Move rejected: " + error.Message;
            }
        }

        /// <summary>
        /// Mirror of ClearContractLimitDrag for protection handles. The shared drag fields are
        /// reset only when this path held a capture.
        /// </summary>
        private void ClearContractProtectionDrag()
        {
            if (contractProtectionDrag != null)
            {
                dragging = false;
                dragTarget = DragTarget.None;
                dragPreviewPrice = 0f;
            }
            contractProtectionDrag = null;
            contractProtectionTab = null;
            contractProtectionLane = null;
        }

        /// <summary>
        /// Returns the exchange-confirmed trigger price of a managed protection. The result is null
        /// unless the view is current, identity-verified and confirmed, targets this context and
        /// instrument, and has evidence from the given generation that is not marked removed. Null
        /// means the level is not trusted enough to draw as confirmed or to drag.
        /// </summary>
        internal static decimal? ConfirmedContractProtectionLevel(
            Lynx.Trading.Contracts.PositionProtectionView view,
            Lynx.Trading.TradingContext context,
            Lynx.Trading.InstrumentKey instrument,
            long generation)
        {
            if (view == null || !view.IsCurrent || !view.IdentityVerified
                || !view.ConfirmedProtected
                || !view.Intent.Target.Context.Equals(context)
                || !view.Intent.Target.Instrument.Equals(instrument)
                || view.Evidence == null
                || view.Evidence.Generation != generation
                || view.Evidence.Removed)
                return null;
            return view.Evidence.Trigger;
        }

        /// <summary>
        /// Overload for the merged current-protection view. A conflicting, unverified, unconfirmed
        /// or removed view gives null. A direct exchange observation takes precedence and must
        /// match the generation; only when there is none does it fall back to the managed view's
        /// checks above.
        /// </summary>
        internal static decimal? ConfirmedContractProtectionLevel(
            Lynx.Trading.Contracts.CurrentPositionProtectionView view,
            Lynx.Trading.TradingContext context,
            Lynx.Trading.InstrumentKey instrument,
            long generation)
        {
            if (view == null || view.Conflict || !view.IdentityVerified
                || !view.ConfirmedProtected
                || view.Removed
                || !view.Target.Context.Equals(context)
                || !view.Target.Instrument.Equals(instrument))
                return null;
            if (view.Observation != null)
            {
                if (view.Observation.Generation != generation
                    || view.Observation.Removed) return null;
                return view.Observation.Trigger;
            }
            return ConfirmedContractProtectionLevel(
                view.Managed, context, instrument, generation);
        }

        /// <summary>
        /// Trigger basis taken from the observation when there is one, otherwise from the managed
        /// evidence. Null when neither has a basis, which blocks both dragging and the Modify plan.
        /// </summary>
        private static Lynx.Trading.Contracts.ProtectionTriggerBasis?
            ActualContractProtectionBasis(
                Lynx.Trading.Contracts.CurrentPositionProtectionView view)
            => view?.Observation?.Basis ?? view?.Managed?.Evidence?.Basis;

        /// <summary>
        /// Position revision the protection was recorded against, or 0 when neither source carries
        /// one.
        /// </summary>
        private static long ContractProtectionPositionRevision(
            Lynx.Trading.Contracts.CurrentPositionProtectionView view)
            => view.Observation?.PositionRevision
               ?? view.Managed?.Evidence?.PositionRevision ?? 0;

        /// <summary>
        /// Decides whether the protection found at commit time is the same resource the drag
        /// captured. Trigger, basis and position revision must match. An observed capture must
        /// still be observed with the same identity, native id, creation token, generation,
        /// revision, source, coverage and fill. A managed capture needs the same intent id and
        /// native evidence id.
        /// </summary>
        internal static bool SameContractProtectionCapture(
            Lynx.Trading.Contracts.CurrentPositionProtectionView current,
            Lynx.Trading.Contracts.CurrentPositionProtectionView capture)
        {
            if (current == null || capture == null ||
                current.Trigger != capture.Trigger ||
                ActualContractProtectionBasis(current) !=
                    ActualContractProtectionBasis(capture) ||
                ContractProtectionPositionRevision(current) !=
                    ContractProtectionPositionRevision(capture))
                return false;
            if (capture.Observation != null)
                return current.Observation != null &&
                    current.Identity.Equals(capture.Identity) &&
                    current.Identity.NativeOrderId ==
                        capture.Identity.NativeOrderId &&
                    current.Identity.NativeCreationToken ==
                        capture.Identity.NativeCreationToken &&
                    current.Observation.Generation ==
                        capture.Observation.Generation &&
                    current.Observation.Revision ==
                        capture.Observation.Revision &&
                    current.Observation.Source ==
                        capture.Observation.Source &&
                    current.Observation.CoverageQuantity ==
                        capture.Observation.CoverageQuantity &&
                    current.Observation.Filled == capture.Observation.Filled;
            return current.Managed != null &&
                current.Managed.Intent.Id.Equals(
                    capture.Managed.Intent.Id) &&
                current.Managed.Evidence?.NativeId ==
                    capture.Managed.Evidence?.NativeId;
        }

        /// <summary>
        /// Hover and click probe for contract charts; returns which kind of handle, if any, lies
        /// within tolerance of the pointer. Protections are checked first and limits second against
        /// the shrinking tolerance, so a limit that is closer or equally close replaces a
        /// protection. The cursor, the entry-click guard and A02PointerBlockReason all use it.
        /// </summary>
        private DragTarget PickContractHandle(Vector3 pointer)
        {
            if (!IsPointerInDepthArea(pointer)) return DragTarget.None;
            if (exchangeSessions == null) exchangeSessions =
                GetComponent<TerminalExchangeSessions>();
            var tab = trade.market.GetTabContext(trade.market.SelectedSymbolIndex);
            if (exchangeSessions == null || !exchangeSessions.TryGetContractViewLane(tab, out var lane))
                return DragTarget.None;
            float price = chart.ScreenToPrice(pointer);
            float tolerance = Mathf.Max(VisiblePriceRange() * 0.0065f, chart.VisibleMaxPrice * 0.00002f);
            DragTarget target = DragTarget.None;
            var protections = lane.SnapshotCurrentProtection();
            foreach (var protection in protections)
            {
                // Only confirmed levels from the lane's current generation count as handles.
                var captured = ConfirmedContractProtectionLevel(
                    protection, lane.Context, tab.Instrument, lane.Generation);
                if (captured == null ||
                    Mathf.Abs(price - (float)captured.Value) > tolerance)
                    continue;
                tolerance = Mathf.Abs(price - (float)captured.Value);
                // The role decides the target, so the cursor and ghost use the stop-loss or
                // take-profit colour.
                target = protection.Role ==
                    Lynx.Trading.Contracts.PositionProtectionRole.StopLoss
                    ? DragTarget.StopLoss : DragTarget.TakeProfit;
            }
            foreach (var order in lane.Snapshot().Orders)
            {
                decimal? captured = TerminalExchangeSessions.ContractPlainLimitPrice(order);
                if (captured == null || order.Terminal || order.RecoveryRequired || !order.IdentityVerified
                    || !order.Target.Instrument.Equals(tab.Instrument) || order.Generation != lane.Generation)
                    continue;
                if (Mathf.Abs(price - (float)captured.Value) > tolerance) continue;
                tolerance = Mathf.Abs(price - (float)captured.Value);
                target = DragTarget.RealLimit;
            }
            return target;
        }

        /// <summary>
        /// Returns true when a protection handle owns the current gesture, which tells HandleInput
        /// to skip HandleContractLimitDrag this frame. On press it selects the nearest confirmed,
        /// modifiable protection whose position revision still matches. Movement and release then
        /// work like the limit path.
        /// </summary>
        private bool HandleContractProtectionDrag()
        {
            var tab = trade.market.GetTabContext(trade.market.SelectedSymbolIndex);
            long lifetime = trade.market.GetChartLifetimeId(trade.market.CurrentSymbol);
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)
                || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                || (contractProtectionDrag != null && !ContractDragStillBound(
                    contractProtectionTab, tab, contractProtectionRevision,
                    contractProtectionLifetime,
                    lifetime,
                    contractProtectionLane.Context)))
            {
                ClearContractProtectionDrag();
                return false;
            }
            if (Input.GetMouseButtonDown(0))
            {
                ClearContractProtectionDrag();
                Vector3 pointer = Input.mousePosition;
                if (!IsPointerInDepthArea(pointer)) return false;
                if (exchangeSessions == null) exchangeSessions =
                    GetComponent<TerminalExchangeSessions>();
                if (exchangeSessions == null || !exchangeSessions.TryGetContractLane(tab, out var lane, out _))
                    return false;
                float price = chart.ScreenToPrice(pointer);
                float tolerance = Mathf.Max(VisiblePriceRange() * 0.0065f, chart.VisibleMaxPrice * 0.00002f);
                var protections = lane.SnapshotCurrentProtection();
                foreach (var protection in protections)
                {
                    // SelectContractProtectionResource picks the single resource for this target
                    // and role. A conflict, or any view other than the selected one, is skipped,
                    // so each role has at most one draggable handle.
                    var selected = TerminalOverlay.SelectContractProtectionResource(
                        protections, protection.Target, protection.Role, out bool conflict);
                    if (conflict || !ReferenceEquals(protection, selected)) continue;
                    var captured = ConfirmedContractProtectionLevel(
                        protection, lane.Context, tab.Instrument, lane.Generation);
                    // The live position must exist, and its revision must equal the one the
                    // protection was recorded against. A changed position makes the level
                    // undraggable.
                    if (captured == null || !lane.TryGetPositions(
                        tab.Instrument, out var positions, out _)
                        || positions.Revision
                            != ContractProtectionPositionRevision(protection)) continue;
                    var basis = ActualContractProtectionBasis(protection);
                    // The venue must support Modify for this role, position mode and the
                    // protection's actual trigger basis. Without a known basis nothing is grabbed.
                    var capabilities = lane.GetProtectionCapabilities(
                        tab.Instrument, protection.Role, positions.PositionMode);
                    if (basis == null || capabilities == null
                        || !capabilities.Supports(
                            Lynx.Trading.Contracts.PositionProtectionAction.Change,
                            positions.PositionMode, basis.Value)) continue;
                    float distance = Mathf.Abs(price - (float)captured.Value);
                    if (distance > tolerance) continue;
                    tolerance = distance;
                    contractProtectionDrag = protection;
                }
                if (contractProtectionDrag == null) return false;
                // A protection capture cancels any contract limit capture, so one press never owns
                // two transactions.
                ClearContractLimitDrag();
                contractProtectionTab = tab;
                contractProtectionLane = lane;
                contractProtectionRevision = tab.TradingRevision;
                contractProtectionLifetime = lifetime;
                dragTarget = contractProtectionDrag.Role ==
                    Lynx.Trading.Contracts.PositionProtectionRole.StopLoss
                    ? DragTarget.StopLoss : DragTarget.TakeProfit;
                dragStartMouse = pointer;
                // The preview starts at the view's Trigger rather than at the click price.
                dragPreviewPrice = (float)contractProtectionDrag.Trigger.Value;
            }
            // Read before the move and release checks, so the return value still reports ownership
            // on the release frame after the capture has been cleared.
            bool ownsDrag = contractProtectionDrag != null;
            if (Input.GetMouseButton(0) && ownsDrag
                && Vector3.Distance(Input.mousePosition, dragStartMouse) >= 5f)
            {
                dragging = true;
                dragPreviewPrice = chart.ScreenToPrice(Input.mousePosition);
            }
            if (Input.GetMouseButtonUp(0) && ownsDrag)
            {
                var captured = contractProtectionDrag;
                var lane = contractProtectionLane;
                bool commit = dragging && chart.ContainsScreenPoint(Input.mousePosition)
                    && dragPreviewPrice > 0f && !float.IsNaN(dragPreviewPrice) && !float.IsInfinity(dragPreviewPrice);
                float price = dragPreviewPrice;
                ClearContractProtectionDrag();
                // Release passes the captured view, not a fresh lookup;
                // CommitContractProtectionMove validates it again against the lane.
                if (commit) _ = CommitContractProtectionMove(lane, captured, (decimal)price);
            }
            return ownsDrag;
        }

        /// <summary>
        /// Checks the capture again, then prepares and submits a protection Modify. It throws an
        /// InvalidOperationException, caught below and shown as a notice, when the position
        /// revision moved, the selection is ambiguous or no longer the captured one, or the basis
        /// is unknown. After a Dispatched or Duplicate receipt it awaits the lane's recovery for
        /// that intent.
        /// </summary>
        private async System.Threading.Tasks.Task CommitContractProtectionMove(
            TerminalExecutionLane lane,
            Lynx.Trading.Contracts.CurrentPositionProtectionView capture,
            decimal trigger)
        {
            try
            {
                if (!lane.TryGetPositions(
                        capture.Target.Instrument, out var positions, out _)
                    || positions.Revision
                        != ContractProtectionPositionRevision(capture))
                    throw new InvalidOperationException(
                        "Position changed during protection drag.");
                var current = TerminalOverlay.SelectContractProtectionResource(
                    lane.SnapshotCurrentProtection(),
                    capture.Target, capture.Role, out bool ambiguous);
                // Both the confirmed level and the full identity comparison must match. A trigger
                // changed elsewhere during the drag therefore aborts the move instead of being
                // overwritten.
                if (ambiguous || ConfirmedContractProtectionLevel(
                        current, lane.Context,
                        capture.Target.Instrument, lane.Generation) !=
                        capture.Trigger
                    || !SameContractProtectionCapture(current, capture))
                    throw new InvalidOperationException(
                        "Protection changed during drag.");
                var basis = ActualContractProtectionBasis(capture);
                if (basis == null)
                    throw new InvalidOperationException(
                        "Native trigger basis is unknown.");
                // The dragged price goes onto the trigger tick as the strategies round theirs: a
                // long's stop down and take up, a short's the other way.
                trigger = TerminalOverlay.NormalizeContractLimitPrice(trigger, lane.GetProtectionCapabilities(capture.Target.Instrument, capture.Role, positions.PositionMode)?.TriggerTick ?? 0m,
                    (capture.Role == Lynx.Trading.Contracts.PositionProtectionRole.StopLoss) == (capture.Target.Side == Lynx.Trading.PositionSide.Long) ? Lynx.Trading.PositionSide.Long : Lynx.Trading.PositionSide.Short);
                // The same fixed value is passed to PrepareProtection on every call.
                const long planNowMs = 3000;
                var plan = lane.PrepareProtection(
                    capture.Target.Context, capture.Target.Instrument,
                    Guid.NewGuid().ToString("N"), capture.Target,
                    capture.Role,
                    Lynx.Trading.Contracts.PositionProtectionAction.Change,
                    trigger, basis.Value, planNowMs, capture.Identity);
                if (!plan.Prepared)
                {
                    exchangeSessions.ProtectionDragNotice = "Protection move: " + plan.Error;
                    return;
                }
                var receipt = await lane.SubmitProtectionAsync(plan.Intent);
                // Written before recovery, so the trader sees the receipt status while native
                // evidence is still pending.
                exchangeSessions.ProtectionDragNotice = "Protection move: " + receipt.Status + " / native evidence pending";
                if (receipt.Status == Lynx.Trading.Contracts.ReceiptStatus.Accepted
                    || receipt.Status == Lynx.Trading.Contracts.ReceiptStatus.Unknown)
                    await lane.RecoverProtectionAsync(plan.Intent.Id);
            }
            catch (Exception error)
            {
                exchangeSessions.ProtectionDragNotice = "Protection move: " + error.Message;
            }
        }

        /// <summary>
        /// Draws each protection for this tab's instrument and context. A confirmed, interactive
        /// level gets a bright line and a depth handle; a confirmed but non-interactive one a dim
        /// line; an unconfirmed, unremoved trigger a dim line; a managed change still in flight a
        /// ghost.
        /// </summary>
        private void DrawContractProtectionLevels(Lynx.Trading.ChartTabContext tab)
        {
            if (!TerminalExchangeSessions.ContractExecutionEnabled ||
                exchangeSessions == null || !exchangeSessions.TryGetContractViewLane(
                    tab, out var lane)) return;
            var protections = lane.SnapshotCurrentProtection();
            foreach (var view in protections)
            {
                if (!view.Target.Instrument.Equals(tab.Instrument)
                    || !view.Target.Context.Equals(lane.Context)) continue;
                var captured = ConfirmedContractProtectionLevel(
                    view, lane.Context, tab.Instrument, lane.Generation);
                var selected = TerminalOverlay.SelectContractProtectionResource(
                    protections, view.Target, view.Role,
                    out bool ambiguous);
                // Interactive requires session permission, a unique selected resource and a known
                // basis. Only then is the depth handle drawn to show that the level can be
                // grabbed.
                bool interactive = lane.HasCurrentSessionPermission && !ambiguous
                    && ReferenceEquals(view, selected)
                    && ActualContractProtectionBasis(view) != null;
                var color = view.Role ==
                    Lynx.Trading.Contracts.PositionProtectionRole.StopLoss
                    ? TerminalTheme.Red : TerminalTheme.Green;
                if (captured != null)
                {
                    // AddAccountLevel turns its fresh flag into alpha, so a non-interactive
                    // confirmed level is drawn at 0.22 instead of 0.7.
                    AddAccountLevel(captured, color, interactive);
                    if (interactive)
                        AddDepthOrderHandle((float)captured.Value, color,
                            0.9f, 0.014f);
                }
                else if (!view.Removed)
                {
                    // An unconfirmed level that is not removed shows the view's own trigger, dim
                    // and never interactive.
                    if (view.Trigger.HasValue)
                        AddAccountLevel(view.Trigger, color, false);
                }
                var managed = view.Managed;
                // A managed change that is current, not yet confirmed, and Prepared, Dispatched,
                // Duplicate or Unknown shows its requested trigger as a ghost. Other statuses draw
                // nothing extra.
                if (managed != null && managed.IsCurrent
                    && !view.ConfirmedProtected &&
                    managed.Intent.Trigger.HasValue &&
                    (managed.Status ==
                         Lynx.Trading.Contracts.PositionProtectionStatus.Pending
                     || managed.Status ==
                         Lynx.Trading.Contracts.PositionProtectionStatus.AcceptedPendingEvidence
                     || managed.Status ==
                         Lynx.Trading.Contracts.PositionProtectionStatus.Unknown))
                    AddDraggedOrderGhost((float)managed.Intent.Trigger.Value);
            }
        }
        /// <summary>
        /// Builds the dynamic mesh and the vertex-colour material, puts the renderer at sorting
        /// order 80, and creates the drag cursor texture once. Each wake forces short setup lines
        /// off and long ones on.
        /// </summary>
        private void Awake()
        {
            showShortSetupLines = false;
            if (!showLongSetupLines) showLongSetupLines = true;
            mesh = new Mesh { name = "Trade overlay mesh" };
            // Marked dynamic because the mesh is rewritten every frame.
            mesh.MarkDynamic();
            GetComponent<MeshFilter>().sharedMesh = mesh;
            latencyRenderer = GetComponent<MeshRenderer>();
            latencyRenderer.sharedMaterial = MeshUtil.MakeMaterial("Trade overlay vertex color", Color.white);
            latencyRenderer.sortingOrder = 80;
            dragCursor = BuildDragCursor();
        }
        private void OnEnable()
        {
            // The isPlaying guard keeps the coroutine out of edit mode, and the null check
            // prevents a second observer when the component is enabled again.
            if (Application.isPlaying && latencyObserver == null)
            {
                latencyObserver = StartCoroutine(ObserveLimitFrames());
            }
        }
        /// <summary>
        /// Stopping the coroutine and clearing the pending latency keys keeps a disabled overlay
        /// from reporting frames for orders it no longer draws.
        /// </summary>
        private void OnDisable()
        {
            if (latencyObserver != null)
            {
                StopCoroutine(latencyObserver);
            }
            latencyObserver = null;
            latencyFrameOrders.Clear();
        }
        /// <summary>
        /// At each end of frame, ticks both telemetry clocks. If the overlay renderer is enabled
        /// and visible to a camera, it then reports every order listed by the latest Rebuild as
        /// shown in a working frame. The loop stops only through OnDisable.
        /// </summary>
        private System.Collections.IEnumerator ObserveLimitFrames()
        {
            var endOfFrame = new WaitForEndOfFrame();
            while (true)
            {
                yield return endOfFrame;
                A02LatencyTelemetry.Tick();
                ScenarioStageTelemetry.Tick();
                if (latencyRenderer != null && latencyRenderer.enabled && latencyRenderer.isVisible)
                {
                    foreach (var orderLinkId in latencyFrameOrders)
                    {
                        A02LatencyTelemetry.WorkingFrame(orderLinkId);
                    }
                }
            }
        }
        /// <summary>
        /// The order matters: input changes drag state before the cursor and pan flags read it, and
        /// Rebuild runs last so the mesh shows this frame's drag preview.
        /// </summary>
        private void Update() { A02LatencyTelemetry.Tick(); ScenarioStageTelemetry.Tick(); HandleInput(); UpdateDragCursor(); UpdateChartPanSuppression(); AnimateCelebrations(); Rebuild(); }
        /// <summary>
        /// Routes one frame of chart input. Text editing and the smart-trade button block
        /// everything, and modal UI or missing references clear all drags. ProfitDays, exchange or
        /// contract, and paper charts then each get their own handler and return.
        /// </summary>
        private void HandleInput()
        {
            if (TerminalTextInput.Editing)
            {
                return;
            }
            // A press taken by the smart-trade button also resets lastClickTime, so it cannot pair
            // into a double-click.
            if (Input.GetMouseButtonDown(0) && TerminalOverlay.SmartTradeButtonPointerBlocked)
            {
                lastClickTime = float.NegativeInfinity;
                return;
            }
            // Names the Alt hotkey pressed this frame, used only to label the trace; null when no
            // Alt combination is down.
            string tradingHotkeyAction = (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
                ? Input.GetKeyDown(KeyCode.Alpha1) ? "Alt+1"
                : Input.GetKeyDown(KeyCode.Alpha3) ? "Alt+3"
                : Input.GetKeyDown(KeyCode.A) ? "Alt+A"
                : Input.GetKeyDown(KeyCode.D) ? "Alt+D"
                : null
                : null;
            using OrderCommandTrace tradingHotkeyTrace
                = tradingHotkeyAction != null
                    ? new OrderCommandTrace(
                        "hotkey=" + tradingHotkeyAction, trade?.market?.CurrentSymbol)
                    : null;
            // Any blocking modal cancels every kind of drag. A trading hotkey pressed meanwhile is
            // recorded as a rejection listing the blocking flags.
            if (TerminalOverlay.WelcomeBlocksInput
                || TerminalOverlay.LicenseUpgradeBlocksInput
                || TerminalOverlay.ArchiveConfirmBlocksInput
                || TerminalOverlay.FeedQualityPointerBlocked
                || (!TrainingSession.Enabled && LicenseClient.InteractionBlocked)
                || MarketActivityWindow.BlocksInput
                || TerminalUpdateManager.BlocksInput)
            {
                if (tradingHotkeyAction != null)
                    OrderCommandTrace.Reject("ui_blocked feedPopup="
                        + TerminalOverlay.FeedQualityPointerBlocked
                        + " license=" + LicenseClient.InteractionBlocked
                        + " activity=" + MarketActivityWindow.BlocksInput
                        + " updater=" + TerminalUpdateManager.BlocksInput);
                dragging = false;
                dragTarget = DragTarget.None;
                observedDrag = null;
                ClearContractLimitDrag();
                ClearContractProtectionDrag();
                return;
            }
            if (chart == null || trade == null)
            {
                if (tradingHotkeyAction != null)
                    OrderCommandTrace.Reject("chart_or_trade_missing");
                ClearContractLimitDrag();
                ClearContractProtectionDrag();
                return;
            }
            // Looked up lazily; once found, later frames reuse it.
            if (licenseClient == null) licenseClient = UnityEngine.Object.FindAnyObjectByType<TickTerminalBench.LicenseClient>();
            if (licenseClient?.ProfitDaysSelected == true)
            {
                HandleProfitDaysPointerInput();
                return;
            }
            // Exchange path: contract execution, or a real execution selected on a non-legacy
            // chart, and never in offline training. PickDragTarget and Rebuild use the same test,
            // so input, hover and drawing always agree on the mode.
            if (trade.market != null && (TerminalExchangeSessions.ContractExecutionEnabled || (trade.RealExecutionSelected
                && !trade.market.IsLegacyBybitChart))
                && !trade.market.IsOfflineTraining)
            {
                // Entry double-clicks and hotkeys come first. Inside that handler, a press that
                // lands on a draggable level is left to the drag handlers below.
                HandleRealInstrumentEntryInput();
                if (TerminalExchangeSessions.ContractExecutionEnabled)
                {
                    bool protectionHandled = HandleContractProtectionDrag();
                    // Avoid two transactions claiming one mouse gesture. If a
                    // protection handle owns the drag, its chart order is
                    // intentionally not an independently movable order.
                    if (!protectionHandled) HandleContractLimitDrag();
                }
                else
                {
                    // Observed mode: contract captures are cleared so that nothing left over from
                    // a mode switch can commit.
                    ClearContractLimitDrag();
                    ClearContractProtectionDrag();
                    HandleObservedProtectionInput();
                }
                return;
            }
            // Paper path: any exchange-side capture from a previous mode is dropped first.
            ClearContractLimitDrag();
            ClearContractProtectionDrag();
            if (observedDrag != null)
            {
                observedDrag = null;
                dragging = false;
                dragTarget = DragTarget.None;
            }
            // The paper symbol key and its chart lifetime identify which chart a click pair
            // belongs to. With no market both are empty or 0.
            string inputSymbolKey = trade.market != null
                ? trade.PaperSymbolForChart(trade.market.CurrentSymbol)
                : string.Empty;
            long inputChartKey = trade.market != null
                && !string.IsNullOrEmpty(inputSymbolKey)
                    ? trade.market.GetChartLifetimeId(inputSymbolKey)
                    : 0;
            // When the symbol or chart lifetime changes, this frame only resets click and drag
            // state and returns. A click on the old chart therefore cannot pair with one on the
            // new chart.
            if (inputSymbol != inputSymbolKey || inputChartSession != inputChartKey)
            {
                inputSymbol = inputSymbolKey;
                inputChartSession = inputChartKey;
                lastClickTime = float.NegativeInfinity;
                dragging = false;
                dragTarget = DragTarget.None;
                if (tradingHotkeyAction != null)
                    OrderCommandTrace.Reject("chart_session_changed");
                return;
            }
            bool altHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
            if (altHeld)
            {
                // Alt+1 opens a chase with its flag true and Alt+3 with it false; both snap the
                // chart back to the live edge.
                if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Alpha3))
                {
                    trade.OpenChase(Input.GetKeyDown(KeyCode.Alpha1));
                    chart.ReturnToLiveEdge();
                    return;
                }
            }
            if (altHeld)
            {
                if (Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.D))
                {
                    // Alt+A and Alt+D open a market trade; A passes true as the second argument
                    // and D passes false.
                    trade.OpenMarket(true, Input.GetKeyDown(KeyCode.A), true);
                    chart.ReturnToLiveEdge();
                    return;
                }
            }
            // Any other Alt state cancels paper drags and sets lastClickTime to 0, so the next
            // click counts as a first click.
            if (altHeld)
            {
                dragTarget = DragTarget.None;
                dragging = false;
                lastClickTime = 0f;
                return;
            }
            // HandleDrag runs before double-click detection. A press that lands on a handle sets
            // dragTarget and returns here, so grabbing a level never counts as a click.
            HandleDrag();
            if (dragTarget != DragTarget.None)
                return;
            if (!Input.GetMouseButtonDown(0))
                return;
            bool modifierPanOrSnap = Input.GetKey(KeyCode.LeftShift)
                || Input.GetKey(KeyCode.RightShift)
                || altHeld;
            if (modifierPanOrSnap || !IsPointerInDepthArea(Input.mousePosition))
            {
                lastClickTime = 0f;
                return;
            }
            float movement = Vector3.Distance(Input.mousePosition, lastClickPosition);
            // A double-click is two presses within 0.32 s of unscaled time and 18 pixels. Example:
            // presses at 10.00 s and 10.25 s, 6 px apart, qualify; a second press at 10.40 s does
            // not.
            bool doubleClick = Time.unscaledTime - lastClickTime <= 0.32f
                && movement <= 18f;
            lastClickTime = Time.unscaledTime;
            lastClickPosition = Input.mousePosition;
            if (!doubleClick)
                return;
            // Latency telemetry starts only for real trading with a private client. PlaceLimit
            // receives it, and InputReturned runs in finally even if placement throws.
            A02LatencyTelemetry latency = trade.RealTradingEnabled
                && trade.bybitPrivate != null
                ? A02LatencyTelemetry.Begin(
                    trade.market.CurrentSymbol,
                    trade.bybitPrivate.UseTestnet)
                : null;
            float clickedPrice = chart.ScreenToPrice(Input.mousePosition);
            Debug.Log("Depth double-click LIMIT symbol=" + trade.market.CurrentSymbol
                + " price=" + clickedPrice.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                + " real=" + trade.RealTradingEnabled);
            // A double-click always places a long-side limit at the clicked price.
            try { trade.PlaceLimit(clickedPrice, true, latency: latency); }
            finally { latency?.InputReturned(); }
            chart.ReturnToLiveEdge();
            // Reset to 0 so that a third click starts a new pair.
            lastClickTime = 0f;
        }
        /// <summary>
        /// ProfitDays input: drag the take-profit or stop-loss line of the open position on the
        /// current symbol, or double-click in the depth area to request a chart entry. The drag is
        /// bound to the position id and symbol captured on press and is dropped if either changes.
        /// </summary>
        private void HandleProfitDaysPointerInput()
        {
            var overlay = GetComponent<TerminalOverlay>();
            if (overlay == null) overlay = UnityEngine.Object.FindAnyObjectByType<TerminalOverlay>();
            if (overlay == null || overlay.ChartTradingInputBlocked)
                return;
            var pd = licenseClient.ProfitDaysState;
            var position = pd?.position;
            var protection = pd?.protection;
            if (Input.GetMouseButtonDown(0) && position?.IsOpen == true
                && position.symbol == trade.market?.CurrentSymbol
                && (protection?.positionId == position.positionId) && IsPointerInDepthArea(Input.mousePosition))
            {
                float price = chart.ScreenToPrice(Input.mousePosition);
                float tolerance = Mathf.Max(VisiblePriceRange() * 0.0065f, chart.VisibleMaxPrice * 0.00002f);
                // Levels are parsed from invariant-culture strings; a level that fails to parse
                // cannot be grabbed. When both levels are in range, profitDaysTakeProfit is still
                // set true, so the take-profit is moved.
                bool takeProfit = float.TryParse(protection.takeProfitPrice, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float tp)
                    && Mathf.Abs(price - tp) <= tolerance;
                bool stopLoss = float.TryParse(protection.stopLossPrice, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float sl)
                    && Mathf.Abs(price - sl) <= tolerance;
                if (takeProfit || stopLoss)
                {
                    // The drag price starts at the click price, not at the level's own value.
                    profitDaysLevelDrag = true;
                    profitDaysTakeProfit = takeProfit;
                    profitDaysDragPositionId = position.positionId;
                    profitDaysDragSymbol = position.symbol;
                    profitDaysDragPrice = price;
                    dragStartMouse = Input.mousePosition;
                    // NegativeInfinity makes the next press a first click regardless of timing.
                    lastClickTime = float.NegativeInfinity;
                    return;
                }
            }
            if (profitDaysLevelDrag)
            {
                if (position?.positionId != profitDaysDragPositionId || trade.market?.CurrentSymbol != profitDaysDragSymbol)
                {
                    profitDaysLevelDrag = false;
                    return;
                }
                if (Input.GetMouseButton(0))
                    profitDaysDragPrice = chart.ScreenToPrice(Input.mousePosition);
                if (Input.GetMouseButtonUp(0))
                {
                    // Release needs five pixels of travel and a point inside the chart; otherwise
                    // the drag just ends with no request.
                    if (Vector3.Distance(Input.mousePosition, dragStartMouse)
                            >= 5f
                        && chart.ContainsScreenPoint(Input.mousePosition))
                    {
                        overlay.RequestProfitDaysProtectionMove(
                            profitDaysTakeProfit, (decimal)profitDaysDragPrice,
                            profitDaysDragPositionId, profitDaysDragSymbol);
                    }
                    profitDaysLevelDrag = false;
                }
                return;
            }
            if (!Input.GetMouseButtonDown(0))
                return;
            // Unlike the paper path, Control also counts as a pan or snap modifier here.
            bool modifierPanOrSnap = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)
                || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (modifierPanOrSnap || !IsPointerInDepthArea(Input.mousePosition))
            {
                lastClickTime = float.NegativeInfinity;
                return;
            }
            var instrument = trade.market.CurrentInstrument;
            string symbol = Lynx.Trading.PaperInstrumentIdentity.Key(instrument);
            int chartSession = trade.market.GetChartSessionId(instrument);
            // Pairing also needs the same scoped symbol and chart session as the previous click.
            // Both are stored below for the next check.
            bool doubleClick = inputSymbol == symbol
                && inputChartSession == chartSession
                && Time.unscaledTime - lastClickTime
                    <= 0.32f
                && Vector3.Distance(
                    Input.mousePosition, lastClickPosition)
                    <= 18f;
            inputSymbol = symbol;
            inputChartSession = chartSession;
            lastClickTime = Time.unscaledTime;
            lastClickPosition = Input.mousePosition;
            if (!doubleClick) return;
            // A consumed pair resets the timer, so a third click cannot form a second
            // double-click.
            lastClickTime = float.NegativeInfinity;
            overlay.RequestChartEntry(
                (decimal)chart.ScreenToPrice(Input.mousePosition),
                false);
            chart.ReturnToLiveEdge();
        }
        /// <summary>
        /// Entry input for exchange charts. Without contract execution, Alt, Control or Shift
        /// hotkeys map through TradingHotkeyAction to chart entry requests. Double-clicks in the
        /// depth area request a limit entry at the clicked price. Presses on a draggable handle are
        /// left to the drag handlers.
        /// </summary>
        private void HandleRealInstrumentEntryInput()
        {
            var overlay = GetComponent<TerminalOverlay>();
            if (overlay == null) overlay = UnityEngine.Object.FindAnyObjectByType<TerminalOverlay>();
            if (overlay == null)
                return;
            if (overlay.ChartTradingInputBlocked)
            {
                lastClickTime = float.NegativeInfinity;
                return;
            }
            bool altHeld = Input.GetKey(KeyCode.LeftAlt)
                || Input.GetKey(KeyCode.RightAlt);
            bool controlHeld = Input.GetKey(KeyCode.LeftControl)
                || Input.GetKey(KeyCode.RightControl);
            bool shiftHeld = Input.GetKey(KeyCode.LeftShift)
                || Input.GetKey(KeyCode.RightShift);
            // Hotkeys are processed here only when contract execution is off. The first mapped key
            // found down wins and ends the frame.
            if (!TerminalExchangeSessions.ContractExecutionEnabled)
                foreach (KeyCode key in new[] {
                    KeyCode.A, KeyCode.D, KeyCode.Alpha1, KeyCode.Alpha3 })
                    if (Input.GetKeyDown(key)
                        && TerminalOverlay.TradingHotkeyAction(
                            key, altHeld, controlHeld, shiftHeld)
                            is string action)
                    {
                        // "smart-entry" and "smart-chase" set smartEntry; "chase" and
                        // "smart-chase" set chase.
                        overlay.RequestChartEntry(null,
                            action == "smart-entry"
                                || action == "smart-chase",
                            chase: action == "chase" || action == "smart-chase");
                        return;
                    }
            if (!Input.GetMouseButtonDown(0))
                return;
            // A press on a handle resets the click timer and returns. The drag handler that runs
            // next gets the gesture, and it never also counts as a click.
            if ((TerminalExchangeSessions.ContractExecutionEnabled
                    && PickContractHandle(Input.mousePosition)
                        != DragTarget.None)
                || (!TerminalExchangeSessions.ContractExecutionEnabled
                    && PickObservedProtection(Input.mousePosition)
                        != null))
            {
                lastClickTime = float.NegativeInfinity;
                return;
            }
            // Any modifier, or a press outside the depth area, breaks a click pair.
            if (altHeld || controlHeld || shiftHeld
                || !IsPointerInDepthArea(Input.mousePosition))
            {
                lastClickTime = float.NegativeInfinity;
                return;
            }
            var instrument = trade.market.CurrentInstrument;
            string symbol = Lynx.Trading.PaperInstrumentIdentity.Key(instrument);
            int chartSession = trade.market.GetChartSessionId(instrument);
            bool doubleClick = inputSymbol == symbol
                && inputChartSession == chartSession
                && Time.unscaledTime - lastClickTime
                    <= 0.32f
                && Vector3.Distance(
                    Input.mousePosition, lastClickPosition)
                    <= 18f;
            inputSymbol = symbol;
            inputChartSession = chartSession;
            lastClickTime = Time.unscaledTime;
            lastClickPosition = Input.mousePosition;
            if (doubleClick)
            {
                lastClickTime = float.NegativeInfinity;
                // Latency telemetry starts only when the instrument's venue exchange string equals
                // the one literal compared here; all others pass null.
                A02LatencyTelemetry latency =
                    instrument.Venue.Exchange == "BINGX"
                        ? A02LatencyTelemetry.Begin(
                            instrument.Symbol, "BingX",
                            instrument.Venue.Environment.ToString())
                        : null;
                overlay.RequestChartEntry((decimal)chart.ScreenToPrice(
                    Input.mousePosition), false, chase: false,
                    latency: latency);
                // When the entry request is no longer pending, the input step is marked as
                // returned here; a pending request is not marked by this method.
                if (!overlay.ChartEntryPending) latency?.InputReturned();
                chart.ReturnToLiveEdge();
            }
        }
        /// <summary>
        /// Paper drag state machine: a press picks a target, five pixels of travel start the drag,
        /// and a release inside the chart commits it. Release always clears the state, whether or
        /// not anything was committed.
        /// </summary>
        private void HandleDrag()
        {
            if (Input.GetMouseButtonDown(0))
            {
                // PickDragTarget also fills pickedRealLimitId. It is copied to dragRealLimitId
                // because the per-frame hover probe in UpdateDragCursor resets pickedRealLimitId,
                // and the copy keeps the pressed order.
                dragTarget = PickDragTarget(Input.mousePosition, out dragTradeId);
                dragRealLimitId = pickedRealLimitId;
                dragging = false;
                dragStartMouse = Input.mousePosition;
                dragPreviewPrice = dragTarget != DragTarget.None ? chart.ScreenToPrice(Input.mousePosition) : 0f;
            }
            if (Input.GetMouseButton(0) && dragTarget != DragTarget.None)
            {
                if (!dragging && Vector3.Distance(Input.mousePosition, dragStartMouse) >= 5f)
                    dragging = true;
                if (dragging)
                    dragPreviewPrice = chart.ScreenToPrice(Input.mousePosition);
            }
            // A release outside the chart drops the drag with no change.
            if (Input.GetMouseButtonUp(0) && dragging && chart.ContainsScreenPoint(Input.mousePosition))
            {
                CommitDraggedOrder(dragPreviewPrice);
            }
            if (Input.GetMouseButtonUp(0))
            {
                dragTarget = DragTarget.None;
                dragTradeId = 0;
                dragging = false;
                dragPreviewPrice = 0f;
            }
        }
        /// <summary>
        /// Observed (non-contract) pick; needs fresh account evidence for the tab. It tests each
        /// position's stop-loss and then take-profit, then each priced order, and asks
        /// exchangeSessions to capture a drag for every candidate. Refused candidates are skipped,
        /// and tolerance shrinks to each accepted capture's distance, so the closest captured level
        /// wins.
        /// </summary>
        private TerminalExchangeSessions.ProtectionDrag PickObservedProtection(Vector3 pointer)
        {
            if (!IsPointerInDepthArea(pointer)) return null;
            // Here exchangeSessions is taken from the private client's object, while the contract
            // paths look on this component; once set, the first one found is kept.
            if (exchangeSessions == null && trade.bybitPrivate != null)
                exchangeSessions = trade.bybitPrivate.GetComponent<TerminalExchangeSessions>();
            var tab = trade.market.GetTabContext(trade.market.SelectedSymbolIndex);
            if (exchangeSessions == null ||
                !exchangeSessions.TryReadTabAccount(tab, out var account, out bool fresh) || !fresh)
                return null;
            float price = chart.ScreenToPrice(pointer);
            float tolerance = Mathf.Max(VisiblePriceRange() * 0.0065f, chart.VisibleMaxPrice * 0.00002f);
            TerminalExchangeSessions.ProtectionDrag selected = null;
            foreach (var position in account.Positions)
            {
                foreach (bool stop in new[] { true, false })
                {
                    decimal? value = stop ? position.StopLoss : position.TakeProfit;
                    if (value == null || Mathf.Abs(price - (float)value.Value) > tolerance)
                        continue;
                    var drag = exchangeSessions.CaptureProtectionDrag(tab, position, stop);
                    if (drag == null) continue;
                    // The distance is measured to the capture's own Price.
                    tolerance = Mathf.Abs(price - (float)drag.Price);
                    selected = drag;
                }
            }
            foreach (var order in account.Orders)
            {
                if (order.Price == null ||
                    Mathf.Abs(price - (float)order.Price.Value) > tolerance)
                    continue;
                var drag = exchangeSessions.CaptureLimitDrag(tab, order);
                if (drag == null) continue;
                tolerance = Mathf.Abs(
                    price - (float)drag.Price);
                selected = drag;
            }
            return selected;
        }

        /// <summary>
        /// Observed drag handling. A held Alt or Shift, a different tab object or a new chart
        /// lifetime cancels the drag. A press captures a target and the current lifetime, and
        /// movement past five pixels starts dragging. Release commits a positive, finite price
        /// inside the chart as a discarded task and resets the shared state.
        /// </summary>
        private void HandleObservedProtectionInput()
        {
            var tab = trade.market.GetTabContext(trade.market.SelectedSymbolIndex);
            long lifetime = trade.market.GetChartLifetimeId(trade.market.CurrentSymbol);
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)
                || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)
                || (observedDrag != null && (observedDrag.Tab != tab || observedDragLifetime != lifetime)))
            {
                observedDrag = null;
                dragging = false;
                dragTarget = DragTarget.None;
                return;
            }
            if (Input.GetMouseButtonDown(0))
            {
                observedDrag = PickObservedProtection(Input.mousePosition);
                observedDragLifetime = lifetime;
                dragging = false;
                dragStartMouse = Input.mousePosition;
                dragTarget = observedDrag == null ? DragTarget.None
                    : observedDrag.Limit ? DragTarget.RealLimit
                    : observedDrag.Stop ? DragTarget.StopLoss : DragTarget.TakeProfit;
            }
            if (Input.GetMouseButton(0) && observedDrag != null &&
                Vector3.Distance(Input.mousePosition, dragStartMouse)
                    >= 5f)
            {
                dragging = true;
                dragPreviewPrice = chart.ScreenToPrice(Input.mousePosition);
            }
            if (Input.GetMouseButtonUp(0))
            {
                // The capture is cleared before the task starts, so Rebuild stops hiding that
                // order's presentation while the commit runs.
                var drag = observedDrag;
                observedDrag = null;
                if (dragging && drag != null && chart.ContainsScreenPoint(Input.mousePosition)
                    && dragPreviewPrice > 0f && !float.IsInfinity(dragPreviewPrice)
                    && !float.IsNaN(dragPreviewPrice))
                    _ = CommitObservedProtection(drag, tab, (decimal)dragPreviewPrice);
                dragging = false;
                dragTarget = DragTarget.None;
                dragPreviewPrice = 0f;
            }
        }

        /// <summary>
        /// Sends one observed drag to the exchange sessions under an OrderCommandTrace named after
        /// the target kind. It notes the release and the outcome, records Rejected outcomes and
        /// exceptions as rejections, and leaves the result in ProtectionDragNotice.
        /// </summary>
        private async System.Threading.Tasks.Task CommitObservedProtection(
            TerminalExchangeSessions.ProtectionDrag target, Lynx.Trading.ChartTabContext tab, decimal price) {
            using var trace = new OrderCommandTrace(
                target.Limit ? "A02_limit_drag_input"
                    : target.Stop ? "A04_stop_drag_input" : "A04_take_drag_input",
                tab.Instrument.Symbol);
            try
            {
                OrderCommandTrace.Note("drag_released",
                    "venue=" + tab.Instrument.Venue.Exchange);
                var result = await exchangeSessions.CommitProtectionDragAsync(target, tab, price);
                OrderCommandTrace.Note("drag_result",
                    "outcome=" + result.Outcome);
                if (result.Outcome ==
                    Lynx.Trading.TradingCommandOutcome.Rejected)
                    OrderCommandTrace.Reject(result.Message);
                exchangeSessions.ProtectionDragNotice = result.Outcome + ": " + result.Message;
            }
            catch (Exception error)
            {
                OrderCommandTrace.Reject(error.Message);
                exchangeSessions.ProtectionDragNotice = "Protection drag rejected: " + error.Message;
                Debug.LogWarning(exchangeSessions.ProtectionDragNotice);
            }
        }
        /// <summary>
        /// Sends a paper drag to the simulator by target: the trade id for take-profit, stop-loss
        /// and pending limits, and the captured link id for real limits.
        /// </summary>
        private void CommitDraggedOrder(float price)
        {
            if (dragTarget == DragTarget.TakeProfit)
                trade.SetTakeProfit(dragTradeId, price);
            else if (dragTarget == DragTarget.StopLoss)
                trade.SetStopLoss(dragTradeId, price);
            else if (dragTarget == DragTarget.PendingLimit)
                trade.MoveLimit(dragTradeId, price);
            else if (dragTarget == DragTarget.RealLimit)
                trade.MoveRealLimit(dragRealLimitId, price);
        }
        /// <summary>
        /// Shows the custom double-arrow cursor while the pointer is over any draggable level and
        /// restores the default otherwise. customCursorActive avoids calling SetCursor every frame.
        /// Blocking windows and ProfitDays mode always restore the default.
        /// </summary>
        private void UpdateDragCursor()
        {
            if (MarketActivityWindow.BlocksInput
                || TerminalUpdateManager.BlocksInput)
            {
                if (customCursorActive)
                    UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                customCursorActive = false;
                return;
            }
            if (chart == null || trade == null)
                return;
            if (licenseClient == null) licenseClient = UnityEngine.Object.FindAnyObjectByType<TickTerminalBench.LicenseClient>();
            if (licenseClient?.ProfitDaysSelected == true)
            {
                if (customCursorActive)
                    UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                customCursorActive = false;
                return;
            }
            // The hover probe uses the same PickDragTarget as input, so the cursor and a press
            // agree on what can be grabbed.
            DragTarget target = PickDragTarget(Input.mousePosition, out _);
            if (target != DragTarget.None)
            {
                if (!customCursorActive)
                {
                    // Keep this exactly the same speed as the native pointer.
                    // A fixed hardware hot-spot changes only its icon, never
                    // the OS/WebGL motion response curve.
                    UnityEngine.Cursor.SetCursor(dragCursor, new Vector2(8f, 8f), CursorMode.Auto);
                    customCursorActive = true;
                }
            }
            else if (customCursorActive)
            {
                UnityEngine.Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
                customCursorActive = false;
            }
        }
        /// <summary>
        /// Chart panning is suppressed while the pointer is over the depth area or any drag is
        /// active, so a drag never also scrolls the chart.
        /// </summary>
        private void UpdateChartPanSuppression()
        {
            if (chart != null)
                chart.SuppressPan = IsPointerInDepthArea(Input.mousePosition) || dragTarget != DragTarget.None || dragging;
        }

        /// <summary>
        /// Reports why a press at the pointer would not become a chart entry, checking in order:
        /// welcome screen, license, modal windows, overlay focus, then handle hits. Returns null
        /// when nothing blocks it.
        /// </summary>
        public string A02PointerBlockReason(Vector2 pointer)
        {
            if (TerminalOverlay.WelcomeBlocksInput) return "Welcome/login blocks chart input";
            if (TerminalOverlay.LicenseUpgradeBlocksInput
                || LicenseClient.InteractionBlocked)
                return "License UI blocks chart input";
            if (TerminalOverlay.ArchiveConfirmBlocksInput
                || TerminalOverlay.FeedQualityPointerBlocked
                || MarketActivityWindow.BlocksInput
                || TerminalUpdateManager.BlocksInput)
                return "Modal UI blocks chart input";
            var overlay = GetComponentInParent<TickTerminalBench.TerminalOverlay>()
                ?? UnityEngine.Object.FindAnyObjectByType<TickTerminalBench.TerminalOverlay>();
            if (overlay == null || overlay.ChartTradingInputBlocked)
                return "Chart UI/focus blocks input";
            if ((TerminalExchangeSessions.ContractExecutionEnabled
                    && PickContractHandle(pointer) != DragTarget.None)
                || (!TerminalExchangeSessions.ContractExecutionEnabled
                    && PickObservedProtection(pointer) != null))
                return "Order/protection handle selected";
            return null;
        }

        /// <summary>
        /// The depth area spans from the lesser of the output edge and the liquidity band's left
        /// edge to the band's right edge, across the full price rect, in chart-world coordinates. A
        /// missing depth renderer or an empty band gives false, which disables every pick and
        /// double-click that depends on it.
        /// </summary>
        private bool IsPointerInDepthArea(Vector3 screenPosition)
        {
            if (depth == null || depth.LiquidityRightX <= depth.LiquidityLeftX)
                return false;
            Vector2 worldPoint = chart.ScreenToChartWorld(screenPosition);
            Rect priceRect = chart.PriceRect;
            float left = Mathf.Min(chart.OutputX, depth.LiquidityLeftX);
            return worldPoint.x >= left && worldPoint.x <= depth.LiquidityRightX
                && worldPoint.y >= priceRect.yMin && worldPoint.y <= priceRect.yMax;
        }
        /// <summary>
        /// Finds the draggable level nearest the pointer. Exchange charts delegate to the contract
        /// or observed pickers. For paper it scans active trades' take-profit and stop-loss, then
        /// pending limits except paper chases, then live real limits except chase children. Each
        /// test is &lt;= against a shrinking tolerance, so a later candidate at equal distance
        /// wins.
        /// </summary>
        private DragTarget PickDragTarget(Vector3 screenPosition, out int tradeId)
        {
            // Both outputs are reset first, so a miss never carries over the last hit's id.
            tradeId = 0;
            pickedRealLimitId = null;
            bool exchangeProtectionChart = trade.market != null
                && (TerminalExchangeSessions.ContractExecutionEnabled
                    || (trade.RealExecutionSelected
                        && !trade.market.IsLegacyBybitChart))
                && !trade.market.IsOfflineTraining;
            if (exchangeProtectionChart)
            {
                if (TerminalExchangeSessions.ContractExecutionEnabled)
                    return PickContractHandle(screenPosition);
                var observed = PickObservedProtection(screenPosition);
                return observed == null ? DragTarget.None :
                    observed.Limit ? DragTarget.RealLimit : observed.Stop
                    ? DragTarget.StopLoss : DragTarget.TakeProfit;
            }
            if (!IsPointerInDepthArea(screenPosition))
                return DragTarget.None;

            float price = chart.ScreenToPrice(screenPosition);
            float visiblePriceRange = VisiblePriceRange();
            float tolerance = Mathf.Max(visiblePriceRange * 0.0065f, chart.VisibleMaxPrice * 0.00002f);
            DragTarget picked = DragTarget.None;
            for (int i = 0; i < trade.ActiveTrades.Count; i++)
            {
                var item = trade.ActiveTrades[i];
                float takeProfitDistance = Mathf.Abs(price - item.TakeProfitPrice);
                if (takeProfitDistance <= tolerance)
                {
                    tradeId = item.Id;
                    tolerance = takeProfitDistance;
                    picked = DragTarget.TakeProfit;
                }
                float stopLossDistance = Mathf.Abs(price - item.StopLossPrice);
                if (stopLossDistance <= tolerance)
                {
                    tradeId = item.Id;
                    tolerance = stopLossDistance;
                    picked = DragTarget.StopLoss;
                }
            }
            for (int i = 0; i < trade.PendingLimits.Count; i++)
            {
                var limit = trade.PendingLimits[i];
                if (trade.IsPaperChase(limit.Id))
                    continue;
                float limitDistance = Mathf.Abs(price - limit.Price);
                if (limitDistance <= tolerance)
                {
                    tradeId = limit.Id;
                    tolerance = limitDistance;
                    picked = DragTarget.PendingLimit;
                }
            }
            foreach (var order in trade.RealLimitOrders)
            {
                // Only Accepted, PartiallyFilled or Submitting orders can be dragged. Distance is
                // measured to the display price, not the order price.
                if ((order.Status == RealOrderStateManager.RealOrderStatus.Accepted
                    || order.Status == RealOrderStateManager.RealOrderStatus.PartiallyFilled
                    || order.Status == RealOrderStateManager.RealOrderStatus.SubmitPending)
                    && !trade.IsChaseChild(order))
                {
                    float distance = Mathf.Abs(price - trade.RealLimitDisplayPrice(order));
                    if (distance <= tolerance)
                    {
                        tolerance = distance;
                        picked = DragTarget.RealLimit;
                        pickedRealLimitId = order.OrderLinkId;
                    }
                }
            }
            return picked;
        }
        /// <summary>
        /// Rebuilds the overlay mesh every frame in one of three modes and returns after each. All
        /// drawing appends to the shared lists, and the mesh is replaced only once a branch
        /// finishes, so a frame never shows half its levels.
        /// </summary>
        private void Rebuild()
        {
            // Cleared here so the end-of-frame observer reports only the orders this frame
            // actually drew.
            latencyFrameOrders.Clear();
            vertices.Clear();
            indices.Clear();
            colors.Clear();
            if (chart == null || trade == null)
            {
                mesh.Clear();
                return;
            }
            if (licenseClient == null) licenseClient = UnityEngine.Object.FindAnyObjectByType<TickTerminalBench.LicenseClient>();
            // ProfitDays branch. Draws the open position's entry: a ray from its entry bar with a
            // cross, or a flat level when that time is not on the timeline. Then it draws the
            // matching protection's take-profit and stop-loss, the working order and the drag
            // preview, and logs projection visibility once per change.
            if (licenseClient?.ProfitDaysSelected == true)
            {
                var state = licenseClient.ProfitDaysState;
                var position = state?.position;
                bool entryProjected = false;
                bool protectionProjected = false;
                bool workingProjected = false;
                if (position?.IsOpen == true
                    && position.symbol == trade.market?.CurrentSymbol
                    && decimal.TryParse(position.entryPrice, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out decimal entryPrice))
                {
                    long entryMs = licenseClient.ProfitDaysEntryTimeMs;
                    // TryGetVisualIndexForSymbolTime maps the entry timestamp to a fractional bar
                    // index. A zero or negative time goes straight to the flat level.
                    if (entryMs > 0 && trade.market.TryGetVisualIndexForSymbolTime(
                        trade.market.CurrentInstrument, entryMs, out float entryVisualIndex))
                    {
                        AddTradeRay(entryVisualIndex, (float)entryPrice, TerminalTheme.Rgb(170, 78, 112, 1f), 0.52f);
                        if (entryVisualIndex >= chart.VisualStartIndex && entryVisualIndex <= chart.VisualEndIndex
                            && chart.IsPriceInView((float)entryPrice))
                        {
                            // Same bar-to-x mapping as the traces. Example: view from 100 to 300,
                            // entry at 150, plot width 8 gives xMin + 50 / 200 × 8 = xMin + 2.
                            float plotX = chart.chartRect.xMin + (entryVisualIndex - chart.VisualStartIndex)
                                / Mathf.Max(1f, chart.VisualEndIndex - chart.VisualStartIndex) * chart.PlotWidth;
                            AddCross(new Vector2(plotX, chart.PriceToY((float)entryPrice)),
                                TerminalTheme.Rgb(78, 161, 255, 0.9f), 0.65f);
                        }
                    }
                    else AddAccountLevel(entryPrice, TerminalTheme.Rgb(170, 78, 112, 1f), true);
                    // The visibility flags feed the projection key; with |=, either protection
                    // level in view sets the flag.
                    entryProjected = chart.IsPriceInView((float)entryPrice);
                    var protection = state.protection;
                    if (protection != null && protection.positionId == position.positionId)
                    {
                        if (decimal.TryParse(protection.takeProfitPrice, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out decimal target))
                        {
                            AddAccountLevel(target, TerminalTheme.Green, true);
                            protectionProjected |= chart.IsPriceInView((float)target);
                        }
                        if (decimal.TryParse(protection.stopLossPrice, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out decimal stop))
                        {
                            AddAccountLevel(stop, TerminalTheme.Red, true);
                            protectionProjected |= chart.IsPriceInView((float)stop);
                        }
                    }
                }
                var working = state?.workingOrder;
                if (working?.IsWorking == true
                    && working.symbol == trade.market?.CurrentSymbol
                    && float.TryParse(working.limitPrice, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float workingPrice))
                {
                    // A working order in state REVIEW_REQUIRED is drawn as Unknown, in red.
                    AddPendingLimit(workingPrice, unknown: working.state == "REVIEW_REQUIRED");
                    workingProjected = chart.IsPriceInView(workingPrice);
                }
                if (profitDaysLevelDrag && profitDaysDragSymbol == trade.market?.CurrentSymbol)
                    AddAccountLevel((decimal)profitDaysDragPrice,
                        TerminalTheme.Amber, true);
                mesh.Clear();
                mesh.SetVertices(vertices);
                mesh.SetTriangles(indices, 0);
                mesh.SetColors(colors);
                mesh.RecalculateBounds();
                // The key joins symbol, position, protection prices, working order id and state,
                // and the three flags. Telemetry is logged only when it changes, not every frame.
                string projectionKey = trade.market?.CurrentSymbol + "|" + position?.positionId
                    + "|" + state?.protection?.takeProfitPrice + "|" + state?.protection?.stopLossPrice
                    + "|" + state?.workingOrder?.orderId + "|" + state?.workingOrder?.state
                    + "|" + entryProjected + protectionProjected + workingProjected;
                if (projectionKey != lastProfitDaysProjectionKey)
                {
                    lastProfitDaysProjectionKey = projectionKey;
                    ChartTelemetry.Log("pd_chart_projection", trade.market?.CurrentSymbol,
                        "entry=" + entryProjected + " protection=" + protectionProjected + " working=" + workingProjected);
                }
                return;
            }
            // Cleared so that re-entering ProfitDays mode logs its first projection again.
            lastProfitDaysProjectionKey = null;
            // Exchange branch: account positions and orders, limit presentations, contract amend
            // previews and protection levels, contract-scoped trades and history, then the drag
            // ghost.
            if (trade.market != null && (TerminalExchangeSessions.ContractExecutionEnabled
                || (trade.RealExecutionSelected
                    && !trade.market.IsLegacyBybitChart))
                && !trade.market.IsOfflineTraining)
            {
                if (exchangeSessions == null && trade.bybitPrivate != null)
                    exchangeSessions =
                        trade.bybitPrivate.GetComponent<TerminalExchangeSessions>();
                var realTab = trade.market.GetTabContext(trade.market.SelectedSymbolIndex);
                if (exchangeSessions != null
                    && exchangeSessions.TryReadTabAccount(realTab,
                        out var contractAccount, out bool contractFreshEvidence))
                {
                    foreach (var position in contractAccount.Positions)
                    {
                        string anchorKey = position.Key.Context.Connection
                            + "|" + realTab.Instrument
                            + "|" + position.ExchangeId;
                        // A position gets its anchor the first time its key is seen, from the
                        // market's ExternalVisualCursor at that moment.
                        if (!accountPositionAnchors.TryGetValue(
                                anchorKey, out float anchor))
                            accountPositionAnchors[anchorKey] = anchor =
                                trade.market.ExternalVisualCursor;
                        void AddAnchoredRayIfPresent(decimal? value, Color color, float alpha)
                        {
                            // Missing or non-positive prices draw nothing. Stale evidence dims
                            // every ray to alpha 0.22.
                            if (value == null || value.Value <= 0m) return;
                            AddTradeRay(
                                anchor, (float)value.Value, color,
                                contractFreshEvidence ? alpha : 0.22f);
                        }
                        AddAnchoredRayIfPresent(position.EntryPrice,
                            TerminalTheme.Rgb(128, 42, 72, 1f), 0.52f);
                        // The contract chart uses current confirmed-only
                        // protection evidence/editing, not the legacy
                        // owning-reader price rays.
                        if (!TerminalExchangeSessions.ContractExecutionEnabled)
                        {
                            AddAnchoredRayIfPresent(position.StopLoss,
                                TerminalTheme.Red, 0.58f);
                            AddAnchoredRayIfPresent(position.TakeProfit,
                                TerminalTheme.Green, 0.58f);
                        }
                    }
                    foreach (var order in contractAccount.Orders)
                    {
                        // Under contract execution every account order is considered. Otherwise,
                        // orders already shown as position protection are skipped, because the
                        // position's own rays show them.
                        if (TerminalExchangeSessions.ContractExecutionEnabled
                            || !TerminalOverlay.IsDisplayedPositionProtection(
                                contractAccount, order))
                        {
                            // Plain limits without a positive trigger are skipped here, because
                            // the presentation loop below draws them. Triggered orders are drawn
                            // as amber levels.
                            if (order.OrderType == "LIMIT"
                                && (order.TriggerPrice ?? decimal.Zero) <= decimal.Zero)
                                continue;
                            AddAccountLevel(Lynx.Trading.TabAccountView.OrderLevelPrice(order),
                                TerminalTheme.Amber, contractFreshEvidence);
                            // A LIMIT order that has a trigger and a positive price also gets an
                            // amber depth handle, but only with fresh evidence.
                            if (contractFreshEvidence && order.OrderType == "LIMIT"
                                && order.Price != null && order.Price.Value > decimal.Zero)
                                AddDepthOrderHandle((float)order.Price.Value, TerminalTheme.Amber, 0.9f, 0.014f);
                        }
                    }
                }
                if (exchangeSessions != null)
                {
                    foreach (var presentation in
                        exchangeSessions.ReadTabLimitPresentations(realTab))
                    {
                        // While an observed limit is dragged, its own presentation is hidden, so
                        // only the preview line at the new price shows.
                        if (dragging && observedDrag?.Limit == true &&
                            presentation.ExchangeOrderId ==
                                observedDrag.Order.ExchangeId)
                            continue;
                        AddLimitLevel((float)presentation.Price,
                            presentation.State, presentation.Fresh);
                        // Fresh Pending or Open limits in view start a projection record when
                        // latency telemetry is still waiting for them. The key is a fixed venue
                        // prefix plus the exchange order id, or the client order id when that is
                        // empty.
                        if (presentation.Fresh &&
                            (presentation.State == Lynx.Trading.LimitDisplayState.Sending
                             || presentation.State == Lynx.Trading.LimitDisplayState.Working) &&
                            chart.IsPriceInView((float)presentation.Price))
                        {
                            // A transient projection is intentionally outside
                            // read-only states, but the exact mesh that opens
                            // now knows this order is still waiting.
                            string latencyKey =
                                "BingX:" + (string.IsNullOrEmpty(
                                    presentation.ExchangeOrderId)
                                    ? presentation.Key.ClientOrderId
                                    : presentation.ExchangeOrderId);
                            if (A02LatencyTelemetry.IsPending(latencyKey))
                            {
                                A02LatencyTelemetry.ProjectionBegin(latencyKey);
                                latencyFrameOrders.Add(latencyKey);
                            }
                        }
                    }
                }
                DrawContractAmendPreviews(realTab);
                DrawContractProtectionLevels(realTab);
                // In this mode only trades tagged with a contract scope get entry rays; unscoped
                // paper trades are left out.
                foreach (var activeTrade in trade.ActiveTrades)
                {
                    if (string.IsNullOrEmpty(activeTrade.ContractScope))
                        continue;
                    AddTradeRay(activeTrade, activeTrade.EntryPrice,
                        TerminalTheme.Rgb(128, 42, 72, 1f), 0.52f);
                }
                foreach (var historicalTrade in trade.TradeHistory)
                {
                    if (!string.IsNullOrEmpty(historicalTrade.ContractScope))
                        AddTradeHistoryTrace(historicalTrade);
                }
                // An observed limit drag previews as an amber OpenSubmitting limit line. Other
                // exchange drags use the ghost coloured by dragTarget.
                if (dragging && observedDrag?.Limit == true && dragPreviewPrice > 0f)
                    AddLimitLevel(dragPreviewPrice, Lynx.Trading.LimitDisplayState.Sending,
                        true);
                else if (dragging && (observedDrag != null
                    || contractDragOrder != null
                    || contractProtectionDrag != null) && dragPreviewPrice > 0f)
                    AddDraggedOrderGhost(dragPreviewPrice);
                mesh.Clear();
                mesh.SetVertices(vertices);
                mesh.SetTriangles(indices, 0);
                mesh.SetColors(colors);
                mesh.RecalculateBounds();
                // WorkingMesh is called for each order after the mesh holding it has been written.
                foreach (var orderLinkId in latencyFrameOrders) A02LatencyTelemetry.WorkingMesh(orderLinkId);
                return;
            }
            // Paper and real branch; starts with pending paper limits on the current symbol.
            for (int i = 0; i < trade.PendingLimits.Count; i++)
            {
                var pending = trade.PendingLimits[i];
                if (IsCurrentSymbol(pending.Symbol))
                    AddPendingLimit(pending.Price);
            }
            // Real limits. The one being dragged is drawn at the preview price as awaiting
            // exchange. The others are drawn at their display price and flagged pending or unknown
            // from their order state.
            foreach (var pending in trade.RealLimitOrders)
            {
                bool draggedThis = dragging && dragTarget == DragTarget.RealLimit && pending.OrderLinkId == dragRealLimitId;
                if (!trade.IsChaseChild(pending))
                {
                    AddPendingLimit(draggedThis ? dragPreviewPrice : trade.RealLimitDisplayPrice(pending), draggedThis || trade.RealLimitIsPending(pending), BybitPrivateClient.OrderStatusUnknown(pending));
                    // Latency projection starts only for an order that is not being dragged, is
                    // neither pending nor unknown, is Accepted or PartiallyFilled, has its display
                    // price in view, and is still awaited by telemetry.
                    if (!draggedThis && !trade.RealLimitIsPending(pending) && !BybitPrivateClient.OrderStatusUnknown(pending) && (pending.Status == RealOrderStateManager.RealOrderStatus.Accepted || pending.Status == RealOrderStateManager.RealOrderStatus.PartiallyFilled) && chart.IsPriceInView(trade.RealLimitDisplayPrice(pending)) && A02LatencyTelemetry.IsPending(pending.OrderLinkId))
                    {
                        A02LatencyTelemetry.ProjectionBegin(pending.OrderLinkId);
                        latencyFrameOrders.Add(pending.OrderLinkId);
                    }
                }
            }
            // Real chases on this symbol are drawn as limits. Any phase other than Active counts
            // as awaiting exchange, and Unknown draws red.
            if (trade.RealTradingEnabled) foreach (var chase in trade.RealChases) if (chase.Pending && IsCurrentSymbol(chase.Symbol)) AddPendingLimit(chase.Price, chase.Phase != ChasePhase.Active, chase.Phase == ChasePhase.Unknown);
            // Placement visuals on this symbol are drawn as amber awaiting-exchange limits.
            if (trade.RealTradingEnabled)
                foreach (var placement in trade.PlacementVisuals)
                    if (IsCurrentSymbol(placement.Symbol)) AddPendingLimit(placement.Price, awaitingExchange: true);
            // Each active trade on this symbol gets entry, take-profit and stop-loss rays from its
            // entry bar, plus a half-close ray when it has a half-close quantity.
            for (int i = 0; i < trade.ActiveTrades.Count; i++)
            {
                var activeTrade = trade.ActiveTrades[i];
                if (IsCurrentSymbol(activeTrade.Symbol))
                {
                    AddTradeRay(activeTrade, activeTrade.EntryPrice, TerminalTheme.Rgb(128, 42, 72, 1f), 0.52f);
                    AddTradeRay(activeTrade, activeTrade.TakeProfitPrice, TerminalTheme.Green, 0.58f);
                    AddTradeRay(activeTrade, activeTrade.StopLossPrice, TerminalTheme.Red, 0.58f);
                    if (activeTrade.HalfCloseQty > 0f) AddTradeRay(activeTrade, activeTrade.HalfClosePrice, TerminalTheme.Amber, 0.58f);
                }
            }
            // A trace is attempted for every record, and AddTradeHistoryTrace does the filtering.
            // Each record is also offered to the celebration spawner.
            for (int i = 0; i < trade.TradeHistory.Count; i++)
            {
                var record = trade.TradeHistory[i];
                AddTradeHistoryTrace(record);
                TrySpawnTradeCelebration(record);
            }
            // The ghost appears only after the drag passes its five-pixel threshold and the
            // preview price is positive.
            if (dragging && dragTarget != DragTarget.None && dragPreviewPrice > 0f)
                AddDraggedOrderGhost(dragPreviewPrice);
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.SetColors(colors);
            mesh.RecalculateBounds();
            foreach (var orderLinkId in latencyFrameOrders) A02LatencyTelemetry.WorkingMesh(orderLinkId);
        }
        /// <summary>
        /// Draws a horizontal bar at the price across the liquidity band, or from the output edge
        /// to the chart's right edge when there is no band. The width is floored at 0.02, so a
        /// collapsed band still shows a sliver.
        /// </summary>
        private void AddDepthOrderHandle(float price, Color color, float alpha, float height = 0.014f)
        {
            if (!chart.IsPriceInView(price))
                return;
            float y = chart.PriceToY(price);
            float startX = depth != null && depth.LiquidityRightX > depth.LiquidityLeftX
                ? depth.LiquidityLeftX
                : chart.OutputX;
            float endX = depth != null && depth.LiquidityRightX > depth.LiquidityLeftX
                ? depth.LiquidityRightX
                : chart.chartRect.xMax;
            Color handleColor = color;
            handleColor.a = alpha;
            MeshUtil.AddQuad(
                vertices,
                indices,
                colors,
                new Rect(startX, y - height * 0.5f, Mathf.Max(0.02f, endX - startX), height),
                handleColor);
        }

        /// <summary>
        /// Flat line from the chart's left edge to the output edge. Null, zero, negative and
        /// out-of-view prices are skipped. fresh gives alpha 0.7, otherwise 0.22.
        /// </summary>
        private void AddAccountLevel(decimal? value, Color color, bool fresh)
        {
            if (value == null || value.Value <= 0) return;
            float price = (float)value.Value;
            if (!chart.IsPriceInView(price)) return;
            Color line = color;
            line.a = fresh ? 0.7f : 0.22f;
            MeshUtil.AddQuad(vertices, indices, colors,
                new Rect(chart.chartRect.xMin, chart.PriceToY(price) - 0.0035f,
                    Mathf.Max(0.02f, chart.OutputX - chart.chartRect.xMin), 0.007f), line);
        }

        /// <summary>
        /// Maps two flags to a display state, with unknown taking precedence over awaitingExchange
        /// and Pending as the default. The line is always drawn as fresh.
        /// </summary>
        private void AddPendingLimit(
            float price,
            bool awaitingExchange = false,
            bool unknown = false)
        {
            AddLimitLevel(
                price,
                unknown
                    ? Lynx.Trading.LimitDisplayState.Unknown
                    : (awaitingExchange
                        ? Lynx.Trading.LimitDisplayState.Sending
                        : Lynx.Trading.LimitDisplayState.Sending),
                true);
        }

        /// <summary>
        /// Limit line: red for Unknown, amber for RequestedCanceling or OpenSubmitting, otherwise
        /// the fixed limit colour. It draws a thin line to the depth band, dashes over it, and a
        /// thinner depth handle.
        /// </summary>
        private void AddLimitLevel(
            float price, Lynx.Trading.LimitDisplayState state, bool fresh)
        {
            if (!chart.IsPriceInView(price)) return;
            var overlay = state == Lynx.Trading.LimitDisplayState.Unknown
                ? TerminalTheme.Red
                : (state == Lynx.Trading.LimitDisplayState.Sending
                    ? TerminalTheme.Amber : LimitColor());
            float y = chart.PriceToY(price);
            float levelStartX = chart.chartRect.xMin;
            // The line ends at the liquidity band's left edge when that lies right of the chart's
            // left edge, otherwise at the output edge.
            float endX = depth != null && depth.LiquidityLeftX > levelStartX
                ? depth.LiquidityLeftX
                : chart.OutputX;
            Color line = overlay;
            line.a = fresh ? 0.7f : 0.22f;
            MeshUtil.AddQuad(vertices, indices, colors,
                new Rect(levelStartX, y - 0.0035f,
                    Mathf.Max(0.02f, endX - levelStartX), 0.007f), line);
            Color dash = overlay;
            dash.a = fresh ? 0.95f : 0.22f;
            const float dashLength = 0.048f;
            const float gapLength = 0.085f;
            // Dashes 0.048 long repeat every 0.133 world units, and the last is trimmed to end
            // exactly at endX. Example: a span of 0.3 gives dashes at 0, 0.133 and 0.266, the
            // third only 0.034 long.
            for (float x = levelStartX; x < endX; x += dashLength + gapLength)
                MeshUtil.AddQuad(vertices, indices, colors, new Rect(x, y - 0.01f,
                    Mathf.Min(dashLength, endX - x), 0.02f), dash);
            // Only the limit reaches the middle of its depth band. Account
            // protection levels remain line-only so the two semantics stay
            // distinguishable.
            AddDepthOrderHandle(price, overlay, fresh ? 0.9f : 0.22f, 0.007f);
        }

        private void AddSetupPreviewLines()
        {
            showShortSetupLines = false;
            // The setup-preview enums/fields are retained for old terminal
            // bundles, but this overlay must render only live edges. A click
            // may arm a Limit template; that pending template value must never
            // become a bright take-profit/stop-loss ray.
            if ((!showLongSetupLines && !showShortSetupLines)
                || trade == null || chart == null || depth == null
                || trade.ActiveTrades.Count > 0 || trade.market == null
                || trade.market.LastPrice <= 0f
                || depth.LiquidityLeftX <= chart.OutputX)
                return;

            float referencePrice = trade.market.LastPrice;
            float takeProfitPercent = Mathf.Max(0.000001f, trade.defaultTakeProfitPercent * 0.01f);
            float stopLossPercent = Mathf.Max(0.000001f, trade.defaultStopLossPercent * 0.01f);
            if (showLongSetupLines)
            {
                AddSetupPreviewPair(
                    referencePrice * (1f + takeProfitPercent),
                    referencePrice * Mathf.Max(0.0001f, 1f - stopLossPercent));
            }
            if (showShortSetupLines)
            {
                AddSetupPreviewPair(
                    referencePrice * Mathf.Max(0.0001f, 1f - takeProfitPercent),
                    referencePrice * (1f + stopLossPercent));
            }
        }

        private void AddSetupPreviewPair(float takeProfitPrice, float stopLossPrice)
        {
            AddSetupPreviewLine(takeProfitPrice, TerminalTheme.Green);
            AddSetupPreviewLine(stopLossPrice, TerminalTheme.Red);
        }

        private void AddSetupPreviewLine(float price, Color color)
        {
            if (!chart.IsPriceInView(price))
                return;
            float availableWidth = depth.LiquidityLeftX - chart.OutputX;
            if (availableWidth <= 0.02f)
                return;
            float y = chart.PriceToY(price);
            float width = Mathf.Max(0.04f, availableWidth * 0.46f);
            float x = depth.LiquidityLeftX - width - availableWidth * 0.08f;
            Color lineColor = color;
            lineColor.a = 0.46f;
            // Opaque ticks and candles own the over-plot area; the chart RT is
            // cleared every frame, so the preview cannot leave a persistent
            // pixel trail through them.
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(x, y - 0.01f, width, 0.02f), lineColor);
        }

        /// <summary>
        /// Paper trades anchor their rays at the trade's entry bar.
        /// </summary>
        private void AddTradeRay(TradeStateSimulator.PaperTrade tradeState, float price, Color color, float alpha)
            => AddTradeRay(tradeState.EntryVisualIndex, price, color, alpha);
        /// <summary>
        /// Draws a horizontal ray from the anchor's x to the liquidity band's left edge, or to the
        /// chart's right edge. It adds a cross at the start and a depth handle when the end lies
        /// inside the price rect. Prices out of view, or anchors right of the output edge, draw
        /// nothing.
        /// </summary>
        private void AddTradeRay(float anchor, float price, Color color, float alpha)
        {
            if (!chart.IsPriceInView(price)) return;
            // TP/SL/account levels must remain readable while the market is
            // paused and their native anchor has scrolled out of the timeline.
            // The timeline-anchored helper below owns that deliberate clipping
            // rule. Rejecting the whole level here made an old fill invisible
            // even though its dedicated connector would have clipped safely.
            Rect priceRect = chart.PriceRect;
            float y = chart.PriceToY(price);
            if (!TryResolveTimelineAnchoredRayStartX(
                    anchor,
                    chart.VisualStartIndex,
                    chart.VisualEndIndex,
                    chart.chartRect.xMin,
                    chart.PlotWidth,
                    chart.OutputX,
                    out float startX))
            {
                return;
            }
            float endX = depth != null && depth.LiquidityLeftX > startX
                ? depth.LiquidityLeftX
                : chart.chartRect.xMax;
            Color rayColor = color;
            rayColor.a = alpha;
            MeshUtil.AddQuad(
                vertices,
                indices,
                colors,
                new Rect(startX, y - 0.007f, Mathf.Max(0.02f, endX - startX), 0.014f),
                rayColor);
            AddCross(new Vector2(startX, y), color, 0.95f);
            if (priceRect.Contains(new Vector2(endX, y)))
                AddDepthOrderHandle(price, color, 0.84f, 0.014f);
        }

        /// <summary>
        /// Maps a fractional bar index to chart x. It rejects a NaN or infinite anchor, an empty
        /// visual range or plot, and an output edge at or left of the chart edge. Example: view 0
        /// to 100, left 0, width 10, output 9. Anchor 50 gives 5; anchor −20 gives −2, clamped to
        /// 0; anchor 95 gives 9.5, past 9, so false.
        /// </summary>
        public static bool TryResolveTimelineAnchoredRayStartX(
            float anchorVisualIndex,
            float visualStartIndex,
            float visualEndIndex,
            float chartLeftX,
            float plotWidth,
            float outputX,
            out float x)
        {
            x = 0f;
            float visibleVisualRange = visualEndIndex - visualStartIndex;
            if (float.IsNaN(anchorVisualIndex) || float.IsInfinity(anchorVisualIndex)
                || visibleVisualRange <= 0.0001f || plotWidth <= 0.0001f
                || outputX <= chartLeftX)
                return false;
            float anchoredX = chartLeftX + (anchorVisualIndex - visualStartIndex)
                / visibleVisualRange * plotWidth;
            // Do not pin every level to the dynamic live edge. Once a paused
            // trade's native timestamp is outside the visible timeline,
            // TradeHistoryOverlay suppresses that trade completely; clipping
            // the level to chartRect.xMin here left an orphaned full-width
            // TP/SL ray at the edge of the viewport.
            if (anchoredX > outputX)
                return false;
            x = Mathf.Max(chartLeftX, anchoredX);
            return true;
        }

        /// <summary>
        /// Ghost for any drag: a half-transparent line in the drag target's colour from the chart's
        /// left edge to the depth band's right edge, with a cross at the band's left edge.
        /// </summary>
        private void AddDraggedOrderGhost(float price)
        {
            if (!chart.IsPriceInView(price)) return;
            Color color = DragTargetColor(dragTarget);
            color.a = 0.5f;
            float y = chart.PriceToY(price);
            float startX = chart.chartRect.xMin;
            float endX = depth != null && depth.LiquidityRightX > startX ? depth.LiquidityRightX : chart.OutputX;
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(startX, y - 0.01f, Mathf.Max(0.02f, endX - startX), 0.02f), color);
            Color cross = color;
            cross.a = 0.72f;
            AddCross(new Vector2(depth != null ? depth.LiquidityLeftX : chart.OutputX, y), cross, 0.95f);
        }
        /// <summary>
        /// Take-profit is green, stop-loss is red, and both limit kinds (and None) use the limit
        /// colour.
        /// </summary>
        private static Color DragTargetColor(DragTarget target)
            => target == DragTarget.TakeProfit ? TerminalTheme.Green
                : target == DragTarget.StopLoss ? TerminalTheme.Red
                    : LimitColor();
        private static Color LimitColor() => TerminalTheme.Rgb(210, 62, 255, 1f);
        /// <summary>
        /// Draws a completed trade as a line from entry to exit with crosses at both ends. The
        /// record must be renderable on this chart, its bar span must overlap the visible window,
        /// and both prices must be in view. Paper records also need a nearby tick, aggregate or
        /// candle at both points.
        /// </summary>
        private void AddTradeHistoryTrace(TradeStateSimulator.TradeRecord record)
        {
            if (trade == null || !trade.ShouldRenderTradeTrace(record))
                return;
            if (!IsTraceChartForRecord(record))
                return;
            float visualRange = Mathf.Max(1f, chart.VisualEndIndex - chart.VisualStartIndex);
            // Demand the whole native bar to be drawable. A startup/edge bar can
            // otherwise retain an entry marker while its exit marker falls below
            // the captured window, producing the "line without a tick" symptom.
            if (record.ExitVisualIndex < chart.VisualStartIndex
                || record.EntryVisualIndex > chart.VisualEndIndex)
                return;
            float visibleMin = chart.VisibleMinPrice;
            float visibleMax = chart.VisibleMaxPrice;
            if (record.EntryPrice < visibleMin || record.EntryPrice > visibleMax
                || record.ExitPrice < visibleMin || record.ExitPrice > visibleMax)
                return;
            // X positions use the usual bar-to-x mapping and are clamped to the chart's left edge
            // and the output edge, so an entry left of the view is drawn from the edge.
            float startX = chart.chartRect.xMin + (record.EntryVisualIndex - chart.VisualStartIndex) / visualRange * chart.PlotWidth;
            float endX = chart.chartRect.xMin + (record.ExitVisualIndex - chart.VisualStartIndex) / visualRange * chart.PlotWidth;
            startX = Mathf.Clamp(startX, chart.chartRect.xMin, chart.OutputX);
            endX = Mathf.Clamp(endX, chart.chartRect.xMin, chart.OutputX);
            float startY = chart.PriceToY(record.EntryPrice);
            float endY = chart.PriceToY(record.ExitPrice);

            if (!record.IsReal)
            {
                bool entrySupported = HasMarketSupportNear(record.EntryVisualIndex, record.EntryPrice);
                bool exitSupported = HasMarketSupportNear(record.ExitVisualIndex, record.ExitPrice);
                if (!entrySupported || !exitSupported)
                    return;
            }

            // Historical connection stays interaction glass; candles/ticks are
            // later/opaque chart primitives and keep absolute precedence over
            // the trace colour.
            Color traceColor = TerminalTheme.Rgb(
                78, 161, 255, CapturedPricePercentTextScale);
            // The trace alpha is CapturedPricePercentTextScale, 0.4.
            AddLineSegment(new Vector2(startX, startY), new Vector2(endX, endY), 0.014f, traceColor);
            AddCross(new Vector2(startX, startY), traceColor, 0.5f);
            AddCross(new Vector2(endX, endY), traceColor, 0.5f);
        }

        /// <summary>
        /// True when the chart shows the record's instrument, or a replay of it.
        /// </summary>
        private bool IsTraceChartForRecord(TradeStateSimulator.TradeRecord record)
            => chart != null && trade != null && trade.market != null
                && (trade.market.IsTradeReplay
                    || NormalizeSymbol(record.Symbol) == NormalizeSymbol(trade.market.CurrentSymbol));

        /// <summary>
        /// Stamps a closed trade once with its captured move, a child label that AnimateCelebrations
        /// drops onto the trace's exit point: green for a profit, red for a loss.
        /// </summary>
        private void TrySpawnTradeCelebration(TradeStateSimulator.TradeRecord record)
        {
            string key = record.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + NormalizeSymbol(record.Symbol)
                + "|" + record.ClosedAt.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (celebratedTradeKeys.Contains(key) || !TryGetTradeTracePoint(record, true, out _))
                return;
            celebratedTradeKeys.Add(key);
            var label = new GameObject("Trade celebration " + key);
            label.transform.SetParent(transform, false);
            TextMesh text = label.AddComponent<TextMesh>();
            text.text = FormatCapturedPriceMovePercent(record);
            text.characterSize = ResolveCapturedPricePercentCharacterSize(0.1f);
            text.color = CapturedPriceMoveColor(record);
            celebrations.Add(new TradeCelebration
            {
                Key = key,
                Record = record,
                Text = text,
                Transform = label.transform,
                Start = label.transform.localPosition,
                StartTime = Time.unscaledTime,
                IsStopLoss = CalculateCapturedPriceMovePercent(record) < 0f
            });
        }

        /// <summary>
        /// Walks backward so removals do not skip entries. A celebration whose exit point leaves
        /// the view is hidden and shown again when it returns. The animation is chosen by
        /// IsStopLoss and timed from StartTime in unscaled seconds.
        /// </summary>
        private void AnimateCelebrations()
        {
            for (int i = celebrations.Count - 1; i >= 0; i--)
            {
                TradeCelebration celebration = celebrations[i];
                if (celebration == null || celebration.Transform == null || celebration.Text == null)
                {
                    celebrations.RemoveAt(i);
                    continue;
                }
                if (!TryGetTradeStampPoint(
                        celebration.Record,
                        celebration.Text.characterSize,
                        out Vector2 point))
                {
                    celebration.Transform.gameObject.SetActive(false);
                    continue;
                }

                if (!celebration.Transform.gameObject.activeSelf)
                    celebration.Transform.gameObject.SetActive(true);

                // The text origin is the trace endpoint; VectorText supplies the
                // horizontal centre. Only the vertical baseline carries a margin.
                celebration.Target = new Vector3(point.x, point.y, -0.24f);
                float age = Time.unscaledTime - celebration.StartTime;
                if (celebration.IsStopLoss)
                    AnimateStopLossCelebration(celebration, age);
                else
                    AnimateProfitCelebration(celebration, age);
            }
        }

        /// <summary>
        /// Over 0.85 s the label drops onto the target from above, spins 2.4 turns about Y, shrinks
        /// from 1.18 to 1 and fades from alpha 1 to 0.58; afterwards it rests at the target in
        /// dimmer green. Example: at age 0.425, t = SmoothStep(0, 1, 0.5) = 0.5, so it is halfway
        /// down, 1.2 turns in, at scale 1.09.
        /// </summary>
        private void AnimateProfitCelebration(TradeCelebration celebration, float age)
        {
            if (age < 0.85f)
            {
                float t = Mathf.SmoothStep(0f, 1f, age / 0.85f);
                Vector3 offset = new Vector3(
                    0f,
                    Mathf.Max(0.35f, chart.PriceRect.height * 0.08f),
                    -0.18f);
                celebration.Transform.localPosition =
                    Vector3.Lerp(celebration.Target + offset, celebration.Target, t);
                celebration.Transform.localRotation =
                    Quaternion.Euler(0f, 360f * 2.4f * t, 0f);
                float scale = Mathf.Lerp(1.18f, 1f, t);
                celebration.Transform.localScale = new Vector3(scale, scale, scale);
                SetCelebrationTextColor(
                    celebration,
                    TerminalTheme.Rgb(82, 255, 154, Mathf.Lerp(1f, 0.58f, t)));
            }
            else
            {
                celebration.Transform.localPosition = celebration.Target;
                celebration.Transform.localRotation = Quaternion.identity;
                celebration.Transform.localScale = Vector3.one;
                SetCelebrationTextColor(
                    celebration,
                    TerminalTheme.Rgb(66, 204, 128, 0.34f));
            }
        }

        /// <summary>
        /// Over 0.95 s the label moves from above the target to slightly below it, flips half a
        /// turn about X and Z, shrinks from 1.14 to 1 and fades, then rests at the target in dim
        /// red. The start height is the larger of 0.2 and 4.5% of the price rect.
        /// </summary>
        private void AnimateStopLossCelebration(TradeCelebration celebration, float age)
        {
            if (age < 0.95f)
            {
                float t = Mathf.SmoothStep(0f, 1f, age / 0.95f);
                Vector3 offset = new Vector3(
                    0f,
                    Mathf.Max(0.2f, chart.PriceRect.height * 0.045f),
                    -0.8f);
                Vector3 evaporatingOffset = new Vector3(
                    0f,
                    -Mathf.Max(0.06f, chart.PriceRect.height * 0.01f),
                    0.08f);
                celebration.Transform.localPosition =
                    Vector3.Lerp(
                        celebration.Target + offset,
                        celebration.Target + evaporatingOffset,
                        t);
                celebration.Transform.localRotation =
                    Quaternion.Euler(180f * t, 0f, 180f * t);
                float scale = Mathf.Lerp(1.14f, 1f, t);
                celebration.Transform.localScale = new Vector3(scale, scale, scale);
                SetCelebrationTextColor(
                    celebration,
                    TerminalTheme.Rgb(255, 82, 90, Mathf.Lerp(1f, 0.58f, t)));
            }
            else
            {
                celebration.Transform.localPosition = celebration.Target;
                celebration.Transform.localRotation = Quaternion.identity;
                celebration.Transform.localScale = Vector3.one;
                SetCelebrationTextColor(
                    celebration,
                    TerminalTheme.Rgb(220, 54, 64, 0.36f));
            }
        }

        private static void SetCelebrationTextColor(
            TradeCelebration celebration,
            Color color)
        {
            celebration.Text.color = color;
        }

        /// <summary>
        /// Signed percent move in the trade's favour, so a positive value means profit for either
        /// side. Example: long from 100 to 102 gives +2; short from 100 to 102 gives −2. A
        /// non-positive price on either side gives 0.
        /// </summary>
        public static float CalculateCapturedPriceMovePercent(TradeStateSimulator.TradeRecord record)
        {
            if (record.EntryPrice <= 0f || record.ExitPrice <= 0f)
                return 0f;
            float direction = record.IsLong ? 1f : -1f;
            return ((record.ExitPrice - record.EntryPrice) / record.EntryPrice) * 100f * direction;
        }

        /// <summary>
        /// Formats with up to two decimals and an explicit sign. A value that rounds to zero uses
        /// the third section and shows as "0%". Example: 1.234 gives "+1.23%" and −0.5 gives
        /// "-0.5%".
        /// </summary>
        public static string FormatCapturedPriceMovePercent(TradeStateSimulator.TradeRecord record)
        {
            return CalculateCapturedPriceMovePercent(record).ToString(
                "+0.##;-0.##;0",
                System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Red only for a negative move; zero takes the profit colour.
        /// </summary>
        public static Color CapturedPriceMoveColor(TradeStateSimulator.TradeRecord record)
        {
            return CalculateCapturedPriceMovePercent(record) < 0f
                ? TerminalTheme.Rgb(255, 72, 82, 0.98f)
                : TerminalTheme.Rgb(74, 232, 142, 0.98f);
        }

        /// <summary>
        /// Floors the result at 0.01, so a base size of 0.02 gives 0.01 rather than 0.008.
        /// </summary>
        public static float ResolveCapturedPricePercentCharacterSize(
            float baseCharacterSize)
            => Mathf.Max(
                0.01f,
                baseCharacterSize * CapturedPricePercentTextScale);

        /// <summary>
        /// Chart point for a trade's entry or exit, behind the same gates as the trace: a
        /// renderable record on this chart, price and bar in view, and market support for paper
        /// records. x is clamped to the output edge.
        /// </summary>
        private bool TryGetTradeTracePoint(TradeStateSimulator.TradeRecord record, bool exitPoint, out Vector2 point)
        {
            point = Vector2.zero;
            if (trade == null || !trade.ShouldRenderTradeTrace(record))
                return false;
            if (!IsTraceChartForRecord(record))
                return false;
            float price = exitPoint ? record.ExitPrice : record.EntryPrice;
            float visualIndex = exitPoint ? record.ExitVisualIndex : record.EntryVisualIndex;
            if (price < chart.VisibleMinPrice || price > chart.VisibleMaxPrice
                || visualIndex < chart.VisualStartIndex || visualIndex > chart.VisualEndIndex)
                return false;
            float visualRange = Mathf.Max(1f, chart.VisualEndIndex - chart.VisualStartIndex);
            float x = chart.chartRect.xMin + (visualIndex - chart.VisualStartIndex) / visualRange * chart.PlotWidth;
            if (!record.IsReal && !HasMarketSupportNear(visualIndex, price))
                return false;
            point = new Vector2(Mathf.Clamp(x, chart.chartRect.xMin, chart.OutputX), chart.PriceToY(price));
            return true;
        }
        private bool IsCurrentSymbol(string symbol)
        {
            return trade != null && trade.IsCurrentTradingSymbol(symbol);
        }
        /// <summary>
        /// Checks whether the chart's market traded near a price at a bar: ticks first, then
        /// two-second aggregates, then candles, each scanned from newest and stopped once past the
        /// time window. That window is two seconds of visual ticks (at least 2). The price window
        /// is 0.35% of price or 1.2% of the visible span; price 100 with span 10 gives 0.35.
        /// </summary>
        private bool HasMarketSupportNear(float visualIndex, float price)
        {
            if (chart == null || chart.simulator == null || price <= 0f) return false;
            var market = chart.simulator;
            float idxTol = Mathf.Max(2f, chart.VisualTicksPerSecond * 2f);
            float priceTol = Mathf.Max(price * 0.0035f,
                (chart.VisibleMaxPrice - chart.VisibleMinPrice) * 0.012f);
            if (market.Ticks != null)
            {
                for (int i = market.Ticks.Count - 1; i >= 0; i--)
                {
                    var tick = market.Ticks[i];
                    float dt = tick.VisualIndex - visualIndex;
                    // The early break relies on ticks being ordered by visual index: once a tick
                    // is more than idxTol older, no earlier tick can match.
                    if (dt < -idxTol) break;
                    if (Mathf.Abs(dt) <= idxTol
                        && Mathf.Abs(tick.Price - price) <= priceTol) return true;
                }
            }
            if (market.TwoSecondAggregates != null)
            {
                for (int i = market.TwoSecondAggregates.Count - 1; i >= 0; i--)
                {
                    var a = market.TwoSecondAggregates[i];
                    if (a.VisualIndexEnd < visualIndex - idxTol) break;
                    if (a.VisualIndexStart <= visualIndex + idxTol
                        && a.VisualIndexEnd >= visualIndex - idxTol
                        && price >= a.Low - priceTol
                        && price <= a.High + priceTol) return true;
                }
            }
            if (market.Candles != null)
            {
                for (int i = market.Candles.Count - 1; i >= 0; i--)
                {
                    var c = market.Candles[i];
                    if (c.VisualIndexEnd < visualIndex - idxTol) break;
                    if (c.VisualIndexStart <= visualIndex + idxTol
                        && c.VisualIndexEnd >= visualIndex - idxTol
                        && price >= c.Low - priceTol
                        && price <= c.High + priceTol) return true;
                }
            }
            return false;
        }
        private static string NormalizeSymbol(string symbol)
            => Lynx.Trading.PaperInstrumentIdentity.IsScoped(symbol)
                ? symbol
                : (symbol ?? string.Empty).Trim().ToUpperInvariant();

        /// <summary>
        /// Places the celebration label beside the exit point: above it when the exit lies above
        /// the trace (long profit or short loss), below otherwise. The price is offset by 0.2% of
        /// the exit price, then by half the character size (at least 0.04), and clamped inside the
        /// price rect. Example: exit 200 gives a gap of 0.4, so 200.4 or 199.6.
        /// </summary>
        private bool TryGetTradeStampPoint(
            TradeStateSimulator.TradeRecord record,
            float characterSize,
            out Vector2 point)
        {
            point = Vector2.zero;
            if (!TryGetTradeTracePoint(record, true, out Vector2 exitPoint))
                return false;

            bool loss = CalculateCapturedPriceMovePercent(record) < 0f;
            bool exitAboveCompletedTrace = (record.IsLong && !loss) || (!record.IsLong && loss);
            float priceSpan = Mathf.Max(0.000001f, record.ExitPrice);
            float gap = priceSpan * 0.002f;
            float textPrice = exitAboveCompletedTrace
                ? priceSpan + gap
                : Mathf.Max(0.000001f, priceSpan - gap);
            float y = chart.PriceToY(textPrice);

            // Long green / short red : the figure's line-closed base begins ON
            // the ray endpoint and extends outside. Long red / short green :
            // the whole figure lies outside. `characterSize` is the font size,
            // not the anchor. Do not add that font size as well.
            float upwardMargin = Mathf.Max(0.04f, characterSize * 0.5f);
            float yWithMargin = exitAboveCompletedTrace
                ? y + upwardMargin
                : y - upwardMargin;
            yWithMargin = Mathf.Clamp(
                yWithMargin,
                chart.PriceRect.yMin + upwardMargin,
                chart.PriceRect.yMax - upwardMargin);
            point = new Vector2(exitPoint.x, yWithMargin);
            return true;
        }
        /// <summary>
        /// Appends a quad along the segment from a to b, half the width on each side of it along
        /// the perpendicular. Zero-length segments add nothing. The indices form triangles 0-1-2
        /// and 0-2-3 relative to the first new vertex.
        /// </summary>
        private void AddLineSegment(Vector2 a, Vector2 b, float width, Color color)
        {
            Vector2 direction = b - a;
            if (direction.sqrMagnitude <= 0.000001f)
                return;
            Vector2 normal = new Vector2(-direction.y, direction.x).normalized * (width * 0.5f);
            int firstIndex = vertices.Count;
            vertices.Add(a - normal);
            vertices.Add(a + normal);
            vertices.Add(b + normal);
            vertices.Add(b - normal);
            indices.Add(firstIndex);
            indices.Add(firstIndex + 1);
            indices.Add(firstIndex + 2);
            indices.Add(firstIndex);
            indices.Add(firstIndex + 2);
            indices.Add(firstIndex + 3);
            colors.Add(color);
            colors.Add(color);
            colors.Add(color);
            colors.Add(color);
        }
        /// <summary>
        /// Plus sign built from two quads, 0.15 long and 0.014 thick, centred on the point. The
        /// alpha argument replaces the colour's own alpha.
        /// </summary>
        private void AddCross(Vector2 center, Color color, float alpha = 0.95f)
        {
            Color visibleColor = color;
            visibleColor.a = alpha;
            float halfLength = 0.075f;
            float halfWidth = 0.014f;
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(center.x - halfLength, center.y - halfWidth * 0.5f, halfLength * 2f, halfWidth), visibleColor);
            MeshUtil.AddQuad(vertices, indices, colors, new Rect(center.x - halfWidth * 0.5f, center.y - halfLength, halfWidth, halfLength * 2f), visibleColor);
        }
        /// <summary>
        /// Visible price span floored at 1, which sets a lower bound on every pick tolerance
        /// derived from it.
        /// </summary>
        private float VisiblePriceRange()
            => Mathf.Max(1f, chart.VisibleMaxPrice - chart.VisibleMinPrice);
        /// <summary>
        /// Per-label animation state read by AnimateCelebrations, which recomputes Target every
        /// frame from the trade's exit point.
        /// </summary>
        private sealed class TradeCelebration
        {
            public string Key;
            public TradeStateSimulator.TradeRecord Record;
            public TextMesh Text;
            public Transform Transform;
            public Vector3 Start;
            public Vector3 Target;
            public float StartTime;
            public bool IsStopLoss;
        }

        /// <summary>
        /// Awake sets this to true whenever it is false.
        /// </summary>
        public bool showLongSetupLines = true;
        private Texture2D dragCursor;
        private DragTarget dragTarget = DragTarget.None;
        private int dragTradeId;
        /// <summary>
        /// PickDragTarget rewrites pickedRealLimitId on every call, including the per-frame hover
        /// probe; dragRealLimitId keeps the value taken on press.
        /// </summary>
        private string pickedRealLimitId, dragRealLimitId;
        /// <summary>
        /// Set only after five pixels of travel; a non-None dragTarget without it means a press
        /// landed on a handle but has not moved yet.
        /// </summary>
        private bool dragging;
        private float dragPreviewPrice;
        private Vector3 dragStartMouse;
        private bool customCursorActive;
        /// <summary>
        /// Unscaled time of the previous click. Setting it to 0 or NegativeInfinity makes the next
        /// click a first click.
        /// </summary>
        private float lastClickTime;
        private Vector3 lastClickPosition;
        // Scoped identity captured while the click gesture is pressed. A
        // context/session change during that gesture cannot borrow the
        // newly selected slot's pan as the first click of this click pair.
        private string inputSymbol;
        /// <summary>
        /// Chart lifetime id on the paper path, or chart session id on the exchange and ProfitDays
        /// paths, paired with inputSymbol.
        /// </summary>
        private long inputChartSession;
        private TerminalExchangeSessions exchangeSessions;
        private string lastProfitDaysProjectionKey;
        private bool profitDaysLevelDrag;
        private bool profitDaysTakeProfit;
        private string profitDaysDragPositionId;
        private string profitDaysDragSymbol;
        private float profitDaysDragPrice;
        /// <summary>
        /// Observed-mode capture from PickObservedProtection. observedDragLifetime holds the chart
        /// lifetime at press and is checked every frame.
        /// </summary>
        private TerminalExchangeSessions.ProtectionDrag observedDrag;
        private long observedDragLifetime;
        /// <summary>
        /// RealLimit covers exchange limit orders in every mode; PendingLimit is paper only.
        /// </summary>
        private enum DragTarget { None, TakeProfit, StopLoss, PendingLimit, RealLimit }
        /// <summary>
        /// Builds a 17×17 RGBA cursor: a transparent background, a white vertical shaft with a dark
        /// column beside it, and white diagonal arrowheads at both ends. Set ignores coordinates
        /// outside the grid. HideAndDontSave keeps the texture out of the hierarchy and out of
        /// saved scenes.
        /// </summary>
        private static Texture2D BuildDragCursor()
        {
            var texture = new Texture2D(17, 17, TextureFormat.RGBA32, false);
            var clear = new Color(0f, 0f, 0f, 0f);
            var white = new Color(1f, 1f, 1f, 0.96f);
            var dark = new Color(0f, 0f, 0f, 0.72f);
            var pixels = new Color[17 * 17];
            void Set(int x, int y, Color c)
            {
                if (x >= 0 && x < 17 && y >= 0 && y < 17)
                    pixels[y * 17 + x] = c;
            }
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = clear;
            // Vertical double-ended arrow with a two-pixel outline. This tells
            // the trader immediately that the order is manipulable vertically.
            for (int y = 3; y <= 13; y++)
            {
                Set(9, y, dark);
                Set(8, y, white);
            }
            for (int i = 0; i <= 3; i++)
            {
                Set(8 - i, 3 + i, white);
                Set(8 + i, 3 + i, white);
                Set(8 - i, 13 - i, white);
                Set(8 + i, 13 - i, white);
            }
            texture.SetPixels(pixels);
            texture.Apply();
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }
    }
}
