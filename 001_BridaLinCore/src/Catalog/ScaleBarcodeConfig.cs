/*
 * Per-branch scale barcode settings; every field except the company and branch IDs has a default.
 */
namespace BridaLin.Core.Catalog;

public sealed record ScaleBarcodeConfig(
    string CompanyId,
    string BranchId,
    string Prefix = "2",
    int ItemCodeLength = 5,
    EmbeddedDataType EmbeddedType = EmbeddedDataType.PRICE,
    decimal WeightDivisor = 1000m);
