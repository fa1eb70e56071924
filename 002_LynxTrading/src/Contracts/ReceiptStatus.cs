/*
 * States of an order receipt; NotSent is zero, so an unset receipt reads NotSent.
 */
namespace Lynx.Trading.Contracts;

public enum ReceiptStatus
{
    NotSent,
    Accepted,
    Rejected,
    Unknown
}
