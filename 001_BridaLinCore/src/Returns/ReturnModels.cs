/*
 * Immutable records describing an original sale with its eligible return items, and a customer
 * credit; all money amounts are whole cents held in long fields.
 */
namespace BridaLin.Core.Returns;

public sealed record OriginalSaleSummary(
    string SaleId,
    string TerminalId,
    string ShiftId,
    long TotalCents,
    long CreatedAt,
    string? CustomerDocument,
    string? AccessKey,
    long? InvoiceNumber,
    List<EligibleReturnItem> Items);

public sealed record CustomerCreditRecord(
    string Id,
    string Code,
    string ReturnId,
    string? CustomerDocument,
    long AmountCents,
    long RemainingCents,
    long ExpiresAt,
    string Status,
    long CreatedAt);
