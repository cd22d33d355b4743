namespace BridaLin.Core.Sales;

/// <summary>
/// Linha de item da venda em andamento. Cancelada fica na lista com sua sequencia.
/// </summary>
public sealed record SaleItemLine(
    int Sequence,
    string ProductId,
    string Description,
    string Section,
    string Unit,
    decimal Quantity,
    long UnitPriceCents,
    long DiscountCents,
    long TotalCents,
    string BarcodeUsed,
    bool IsWeighed,
    bool IsCancelled,
    string? CancelReason,
    string? CancelledByUserId);
