/*
 * Immutable customer data holding credit limit, used credit, block state and loyalty points, plus
 * a derived available-credit amount.
 */
namespace BridaLin.Core.Customers;

public sealed record CustomerRecord(
    string Id,
    string CompanyId,
    string BranchId,
    string Name,
    string? DocumentCpfCnpj,
    string? Phone,
    string? Email,
    string? Address,
    long CreditLimitCents,
    long UsedCreditCents,
    bool IsBlocked,
    string? BlockReason,
    int LoyaltyPoints,
    long UpdatedAt)
{
    /// <summary>
    /// Clamped at zero, so overdrawn credit reads as none: a limit of 5000 with 7000 used gives 0,
    /// not -2000.
    /// </summary>
    public long AvailableCreditCents => Math.Max(0, CreditLimitCents - UsedCreditCents);
}
