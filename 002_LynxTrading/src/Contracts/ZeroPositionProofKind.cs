/*
 * Kinds of evidence that a position is flat, numbered from zero.
 */
namespace Lynx.Trading.Contracts;

public enum ZeroPositionProofKind
{
    ExplicitZeroNativeRow,
    CompleteScopedOpenPositionSnapshot
}
