/*
 * Defines the stored shape of one payment row and an in-memory split-checkout session. The session
 * totals only CONFIRMED payments against the amount due to derive the remaining balance, change
 * and whether the sale is settled.
 */
namespace BridaLin.Core.Payments;

/// <summary>Maps to the sale_payments_v2 table.</summary>
public sealed record PaymentRecord(
    string Id,
    string SaleId,
    string TerminalId,
    PaymentMethod Method,
    long AmountCents,
    long ReceivedCents,
    long ChangeCents,
    int Installments,
    PaymentStatus Status,
    string? Nsu,
    string? AuthorizationCode,
    string? ProviderName,
    string? AcquirerName,
    CardBrand CardBrand,
    string? MaskedCardNumber,
    string? ExternalTxId,
    string? QrCodePayload,
    string? ErrorMessage,
    long CreatedAt,
    long? ConfirmedAt,
    string? OriginalPaymentId = null);

/// <summary>In-memory aggregate of payments during a checkout, not persisted.</summary>
public sealed record SplitPaymentSession(
    string SaleId,
    long TotalDueCents,
    List<PaymentRecord> Payments)
{
    public long TotalPaidCents =>
        Payments.Where(p => p.Status == PaymentStatus.CONFIRMED).Sum(p => p.AmountCents);

    /// <summary>
    /// Clamped at zero, so paying 12000 against 10000 due gives 0 rather than -2000.
    /// </summary>
    public long RemainingCents => Math.Max(0, TotalDueCents - TotalPaidCents);
    public long TotalChangeCents =>
        Payments.Where(p => p.Status == PaymentStatus.CONFIRMED).Sum(p => p.ChangeCents);

    /// <summary>
    /// Uses &gt;= so an overpaid session counts as paid; with TotalDueCents at zero or below it is
    /// true even with no payments.
    /// </summary>
    public bool IsFullyPaid => TotalPaidCents >= TotalDueCents;
}
