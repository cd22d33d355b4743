/*
 * Positional record for one priced product line: quantity, unit price and total in whole cents,
 * the barcode used, and flags for weighed, wholesale and scale-barcode pricing.
 */
namespace BridaLin.Core.Catalog;

public sealed record ResolvedProductItem(
    string ProductId,
    string Description,
    string Section,
    string Unit,
    decimal Quantity,
    long UnitPriceCents,
    long TotalCents,
    bool IsWeighed,
    string? BarcodeUsed,
    bool IsWholesalePrice,
    bool IsScaleBarcode,
    string? ScaleDetails,
    string PriceTableVersion,
    decimal StockInfo);
