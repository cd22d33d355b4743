/*
 * Immutable snapshot of a closed shift's totals, per-method summaries and a preformatted text
 * report, with all money held as integer cents.
 */
namespace BridaLin.Core.Finance;

using System.Collections.Generic;

/// <summary>
/// ClosedByName is the only nullable field in the record.
/// </summary>
public sealed record ShiftClosingReport(
    string ShiftId,
    string TerminalId,
    string CompanyId,
    string BranchId,
    string OperatorId,
    string OperatorName,
    long OpenedAt,
    long ClosedAt,
    string? ClosedByName,
    long InitialFundCents,
    long TotalSuppliesCents,
    long TotalBleedsCents,
    long TotalSalesCents,
    long ExpectedCashCents,
    List<PaymentMethodSummary> MethodsSummary,
    string FormattedTextReport);
