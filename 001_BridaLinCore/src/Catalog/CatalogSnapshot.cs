/*
 * Positional record grouping one company branch's catalog version with its product, barcode and
 * price lists and optional scale-barcode settings.
 */
namespace BridaLin.Core.Catalog;

public sealed record CatalogSnapshot(
    string CompanyId, 
    string BranchId, 
    string Version, 
    List<ProductItem> Products, 
    List<ProductBarcode> Barcodes, 
    List<ProductPrice> Prices,
    ScaleBarcodeConfig? ScaleConfig = null);
