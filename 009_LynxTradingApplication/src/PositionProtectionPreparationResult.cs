/*
 * Carries the result of preparing a position-protection intent. Prepared is true exactly when an
 * intent is present, whatever Error holds.
 */
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Application;

public sealed class PositionProtectionPreparationResult
{
    public PositionProtectionIntent? Intent { get; }
    public ExecutionError Error { get; }

    public bool Prepared => Intent is not null;

    internal PositionProtectionPreparationResult(
        PositionProtectionIntent? intent,
        ExecutionError error = default)
    {
        Intent = intent;
        Error = error;
    }
}
