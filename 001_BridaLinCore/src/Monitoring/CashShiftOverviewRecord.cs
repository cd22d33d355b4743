/*
 * Immutable record describing one cash shift for monitoring views.
 */
namespace BridaLin.Core.Monitoring;

/// <summary>
/// Amounts are whole cents held as long, and ClosedAt may be null.
/// </summary>
public sealed record CashShiftOverviewRecord(
    string ShiftId,
    string TerminalId,
    string OperatorName,
    string OpenedAt,
    string? ClosedAt,
    long OpeningFundCents,
    long CalculatedCashCents,
    long DeclaredCashCents,
    long DifferenceCents,
    string Status);
