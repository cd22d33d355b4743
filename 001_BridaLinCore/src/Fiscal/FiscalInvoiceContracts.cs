/*
 * Records carry one invoice through issuing: the sale input, the issued result, and the printed
 * receipt text sections.
 */
using BridaLin.Core.Payments;

namespace BridaLin.Core.Fiscal;

/// <summary>
/// Customer and contingency fields are optional and default to null.
/// </summary>
public sealed record FiscalInvoiceInput(
    string SaleId,
    string TerminalId,
    FiscalCompanyConfig Config,
    FiscalIssueMode IssueMode,
    List<FiscalItemInput> Items,
    List<PaymentRecord> Payments,
    string? CustomerCpfOrCnpj = null,
    string? CustomerName = null,
    string? ContingencyReason = null,
    long? ContingencyTimestamp = null);

/// <summary>
/// IssuedAt is required, while AuthorizedAt and the XML, digest, QR, protocol and message fields
/// may be null.
/// </summary>
public sealed record FiscalInvoiceResult(
    string InvoiceId,
    string AccessKey,
    int Series,
    long Number,
    FiscalIssueMode IssueMode,
    FiscalInvoiceStatus Status,
    string? XmlContent,
    string? DigestValue,
    string? QrCodeUrl,
    string? ProtocolNumber,
    string? AuthorizationMessage,
    long IssuedAt,
    long? AuthorizedAt);

/// <summary>
/// Holds one non-nullable string per receipt section, plus the QR data and the raw receipt text.
/// </summary>
public sealed record DanfeReceiptContent(
    string AccessKeyFormatted,
    string HeaderText,
    string ItemsText,
    string TotalsText,
    string PaymentsText,
    string TaxesText,
    string ConsumerText,
    string FooterText,
    string QrCodeData,
    string RawReceiptText)
{
}
