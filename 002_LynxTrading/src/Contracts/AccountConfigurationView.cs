/*
 * A read-only projection of an account configuration record. It copies the record's intent,
 * receipt and evidence, and takes the status and current flag from the caller without checking
 * them.
 */
namespace Lynx.Trading.Contracts;

public sealed class AccountConfigurationView
{
    public AccountConfigurationIntent Intent { get; }
    public DispatchReceipt Receipt { get; }
    public AccountConfigurationEvidence Evidence { get; }
    public AccountConfigurationStatus Status { get; }
    public bool IsCurrent { get; }
    public bool Confirmed => Status == AccountConfigurationStatus.Confirmed;

    public AccountConfigurationView(
        AccountConfigurationRecord record,
        AccountConfigurationStatus status,
        bool current)
    {
        // A null record throws NullReferenceException here, before any property is set.
        Intent = record.Intent;
        Receipt = record.Receipt;
        Evidence = record.Evidence;
        Status = status;
        IsCurrent = current;
    }
}
