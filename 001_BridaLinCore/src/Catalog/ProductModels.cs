/*
 * Immutable records for catalog products and the barcodes that resolve to them, both keyed by
 * company and branch identifiers.
 */
namespace BridaLin.Core.Catalog;

public sealed record ProductItem(
    string Id,
    string CompanyId,
    string BranchId,
    string Description,
    string? ShortDescription,
    string? Section,
    string PrimaryUnit,
    bool IsWeighed,
    bool AllowFractional,
    bool IsBlocked,
    bool RequiresBatchExpiry,
    decimal InfoStockQuantity);

/// <summary>
/// When omitted, Multiplier defaults to 1 and IsPlu to false.
/// </summary>
public sealed record ProductBarcode(
    string Barcode,
    string ProductId,
    string CompanyId,
    string BranchId,
    string Unit,
    decimal Multiplier = 1m,
    bool IsPlu = false);
