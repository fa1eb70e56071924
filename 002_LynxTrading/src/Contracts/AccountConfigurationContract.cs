/*
 * Defines the vocabulary for changing leverage, margin mode and position mode, and the scopes such
 * a change can reach. It also declares the interfaces that report capabilities, refresh them
 * asynchronously, reserve and commit intents in a journal, dispatch through a transport, and
 * supply evidence by query or event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Lynx.Trading.Contracts;

public static class AccountConfigurationContract
{
    public const string Version = "1.1.0";
}

public enum AccountConfigurationAdmissionBasis
{
    Unsupported,
    /// <summary>
    /// Only two admission bases exist. Any basis other than rejecting the affected positions or
    /// orders is Unsupported.
    /// </summary>
    RejectAffectedPositionsOrOrders,
}

public enum AccountConfigurationOperation
{
    SetLeverage,
    SetMarginMode,
    SetPositionMode,
}

public enum AccountConfigurationScope
{
    PositionLeg,
    InstrumentBothLegs,
    InstrumentShared,
    InstrumentMargin,
    AccountGlobal,
    InstrumentPositionMode,
}

public enum AccountConfigurationStatus
{
    Pending,
    AcceptedPendingEvidence,
    Unknown,
    Rejected,
    NotSent,
    Confirmed,
    Stale,
}

public interface IAccountConfigurationCapabilitiesRefresh
{
    /// <summary>
    /// Asynchronous, cancellable counterpart of the synchronous capability lookup, taking the same
    /// target, mode and operation.
    /// </summary>
    Task<AccountConfigurationCapabilities> RefreshAccountConfigurationCapabilitiesAsync(PositionKey target, TradingPositionMode currentMode, AccountConfigurationOperation operation, CancellationToken token);
}

public interface IAccountConfigurationEventSource
{
    event Action<AccountConfigurationEvidence> AccountConfigurationReceived;
}

public interface IAccountConfigurationJournal
{
    IReadOnlyList<AccountConfigurationRecord> LoadAccountConfiguration(TradingContext context);
    /// <summary>
    /// Reservation answers false instead of throwing when it is refused; the finished record is
    /// committed through a separate call.
    /// </summary>
    bool TryReserveAccountConfiguration(AccountConfigurationIntent intent);
    void CommitAccountConfiguration(AccountConfigurationRecord record);
}

public interface IAccountConfigurationOperationCapabilities
{
    AccountConfigurationCapabilities GetAccountConfigurationCapabilities(PositionKey target, TradingPositionMode currentMode, AccountConfigurationOperation operation);
}

public interface IAccountConfigurationQuery
{
    Task<AccountConfigurationEvidence> QueryAccountConfigurationAsync(AccountConfigurationIntent intent, long currentGeneration, CancellationToken cancellation);
}

public interface IAccountConfigurationTransport
{
    /// <summary>
    /// This transport overload takes no operation, unlike
    /// IAccountConfigurationOperationCapabilities, so its answer covers the target and current mode
    /// as a whole.
    /// </summary>
    AccountConfigurationCapabilities GetAccountConfigurationCapabilities(PositionKey target, TradingPositionMode currentMode);
    /// <summary>
    /// Authorization arrives as a callback, so the transport chooses when to evaluate it before
    /// writing.
    /// </summary>
    Task<DispatchReceipt> DispatchAccountConfigurationAsync(AccountConfigurationIntent intent, Func<ExecutionError> authorizeWrite, CancellationToken cancellation);
}
