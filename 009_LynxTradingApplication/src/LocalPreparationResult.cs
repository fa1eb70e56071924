/*
 * Reports whether a local command was prepared. Prepared depends only on Command being non-null,
 * while Error and the optional Reason are stored alongside it without any check.
 */
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Application;

public sealed class LocalPreparationResult
{
    public ExecutionCommand? Command { get; }
    public ExecutionError Error { get; }
    public string? Reason { get; }

    public bool Prepared => Command is not null;

    internal LocalPreparationResult(
        ExecutionCommand? command,
        ExecutionError error,
        string? reason = null)
    {
        Command = command;
        Error = error;
        Reason = reason;
    }
}
