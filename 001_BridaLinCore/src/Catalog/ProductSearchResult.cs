namespace BridaLin.Core.Catalog;

/// <summary>
/// Produto retornado por buscas (descrição, seção ou código de barras).
/// </summary>
public sealed record ProductSearchResult(
    string ProductId,
    string Description,
    string Section,
    string PrimaryUnit,
    long PriceCents,
    bool IsWeighed,
    bool IsBlocked,
    string MainBarcode,
    decimal StockInfo);
