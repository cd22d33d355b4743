namespace BridaLin.Core.Customers;

/// <summary>
/// Pedido de venda ligado a um cliente; ao ser faturado, guarda o
/// identificador da venda gerada.
/// </summary>
public sealed record SalesOrderRecord(
    string Id,
    string OrderNumber,
    string CompanyId,
    string BranchId,
    string CustomerId,
    string? CustomerName,
    string? CustomerDocument,
    string Status,
    long GrossCents,
    long DiscountCents,
    long NetCents,
    string? BilledSaleId,
    long CreatedAt,
    long? BilledAt,
    List<SalesOrderItemRecord> Items);

/// <summary>
/// Money is kept as whole cents in long, while Quantity is decimal and may be fractional, unlike
/// the integer price, discount and total.
/// </summary>
public sealed record SalesOrderItemRecord(
    string Id,
    string OrderId,
    string ProductId,
    string Description,
    decimal Quantity,
    long UnitPriceCents,
    long DiscountCents,
    long TotalCents);
