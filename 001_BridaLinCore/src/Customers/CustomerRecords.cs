/*
 * Plain data records for receivable installments and credit checks, with amounts kept as whole
 * cents like Money.
 */
namespace BridaLin.Core.Customers;

public sealed record ReceivableTitleRecord(
    string Id, string CustomerId, string SaleId,
    int InstallmentNumber, int TotalInstallments, long AmountCents,
    string DueDate, string Status, long? PaidAt, long CreatedAt);

public sealed record CreditCheckResult(
    bool Approved, long AvailableCreditCents, long RequestedCents,
    bool IsBlocked, string BlockReason, bool RequiresSupervisorOverride);
