/*
 * Defines immutable snapshots of one trading context. A view holds its generation, lifecycle
 * stage, order views and per-command views. Each command view pairs a command with its dispatch
 * receipt, its cancel and amend status, and the generation at which it was observed.
 */
using Lynx.Trading.Contracts;
using Lynx.Trading.Execution;
using System.Collections.Generic;

namespace Lynx.Trading.Application;

public enum ExecutionApplicationLifecycle
{
    Active,
    Draining,
    Released
}

public enum CancelProjectionStatus
{
    None,
    Requested,
    AcceptedPendingEvent,
    Unknown,
    Rejected,
    NotSent,
    TerminalObserved
}

public sealed class ExecutionApplicationCommandView
{
    public ExecutionCommand Command { get; }
    public DispatchReceipt Receipt { get; }
    /// <summary>
    /// Recorded for each command, separately from the Generation of the enclosing view.
    /// </summary>
    public long ObservationGeneration { get; }
    public CancelProjectionStatus CancelStatus { get; }
    public AmendStatus AmendStatus { get; }

    internal ExecutionApplicationCommandView(
        ExecutionCommand command,
        DispatchReceipt receipt,
        CancelProjectionStatus cancelStatus,
        long observationGeneration,
        AmendStatus amendStatus = default)
    {
        Command = command;
        Receipt = receipt;
        CancelStatus = cancelStatus;
        ObservationGeneration = observationGeneration;
        AmendStatus = amendStatus;
    }
}

public sealed class ExecutionApplicationView
{
    public TradingContext Context { get; }
    public long Generation { get; }
    public ExecutionApplicationLifecycle Lifecycle { get; }
    /// <summary>
    /// Both lists are kept as the references passed in and are not copied, so the view stays
    /// unchanged only if the caller never mutates those lists.
    /// </summary>
    public IReadOnlyList<ExecutionOrderView> Orders { get; }
    public IReadOnlyList<ExecutionApplicationCommandView> Commands { get; }

    internal ExecutionApplicationView(
        TradingContext context,
        long generation,
        ExecutionApplicationLifecycle lifecycle,
        IReadOnlyList<ExecutionOrderView> orders,
        IReadOnlyList<ExecutionApplicationCommandView> commands)
    {
        Context = context;
        Generation = generation;
        Lifecycle = lifecycle;
        Orders = orders;
        Commands = commands;
    }
}
