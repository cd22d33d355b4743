/*
 * Immutable records that carry a branch's fiscal settings and the per-item inputs of an invoice,
 * with no logic of their own.
 */
namespace BridaLin.Core.Fiscal;

/// <summary>
/// Holds values without validation, and nothing here advances NextInvoiceNumber.
/// </summary>
public sealed record FiscalCompanyConfig(
    string CompanyId,
    string BranchId,
    string LegalName,
    string TradeName,
    string Cnpj,
    string StateRegistration,
    string? MunicipalRegistration,
    string StateUf,
    int StateCodeIbge,
    int CityCodeIbge,
    string Street,
    string Number,
    string? District,
    string PostalCode,
    int TaxRegimeCrt,
    FiscalEnvironment Environment,
    string CscTokenId,
    string CscTokenValue,
    int AllocatedSeries,
    long NextInvoiceNumber);

/// <summary>
/// Money is whole cents as long, and TotalCents is supplied rather than computed. Tax fields left
/// out default to "0", "102" and zero aliquots.
/// </summary>
public sealed record FiscalItemInput(
    int ItemNumber,
    string ProductCode,
    string? EanBarcode,
    string Description,
    string Ncm,
    string Cfop,
    string Unit,
    decimal Quantity,
    long UnitPriceCents,
    long DiscountCents,
    long TotalCents,
    string OrigemMercadoria = "0",
    string CsosnOrCst = "102",
    decimal IcmsAliquot = 0,
    decimal PisAliquot = 0,
    decimal CofinsAliquot = 0);
