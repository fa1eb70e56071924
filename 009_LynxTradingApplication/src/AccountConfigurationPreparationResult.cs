/*
 * Carries either a prepared account configuration intent or the error that stopped preparation.
 */
using Lynx.Trading.Contracts;

namespace Lynx.Trading.Application;

public sealed class AccountConfigurationPreparationResult
{
    public AccountConfigurationIntent? Intent { get; }
    public ExecutionError? Error { get; }
    /// <summary>
    /// Depends only on Intent, so a result holding both an intent and an error still counts as
    /// prepared.
    /// </summary>
    public bool Prepared => this.Intent is not null;

    internal AccountConfigurationPreparationResult(AccountConfigurationIntent? intent, ExecutionError? error = null)
    {
        this.Intent = intent;
        this.Error = error;
    }
}
