/*
 * Positional record for one product price in a given unit for a company branch, stored as whole
 * cents.
 */
namespace BridaLin.Core.Catalog;

public sealed record ProductPrice(
    string Id, 
    string ProductId, 
    string CompanyId, 
    string BranchId, 
    string Unit,
    long PriceCents, 
    decimal MinQuantity = 1.0m, 
    long ValidFrom = 0, 
    long ValidUntil = 0, 
    string PriceTableVersion = "1.0",
    bool IsActive = true);
