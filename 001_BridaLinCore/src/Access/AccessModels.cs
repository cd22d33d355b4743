namespace BridaLin.Core.Access;

/// <summary>Empresa (tenant principal) cadastrada na Central.</summary>
public sealed record Company(
    string Id, string LegalName, string TradeName,
    string DocumentCnpj, string State, bool IsActive,
    long CreatedAt);

/// <summary>Loja pertencente a uma empresa.</summary>
public sealed record Branch(
    string Id, string CompanyId, string Code, string Name,
    string DocumentCnpj, string State, bool IsActive,
    long CreatedAt);

/// <summary>
/// Políticas operacionais aplicadas a um PDV: limite de desconto,
/// autorização de supervisor e venda offline.
/// </summary>
public sealed record TerminalPolicies(
    decimal MaxDiscountPercent = 10m,
    bool RequireSupervisorForDiscountAboveMax = true,
    bool RequireSupervisorForCancellation = true,
    bool RequireSupervisorForSangria = true,
    bool RequireSupervisorForShiftClose = false,
    bool AllowOfflineSales = true,
    int MaxOfflineHours = 72);

/// <summary>Permissões operacionais herdadas para sessões no PDV.</summary>
public sealed record UserPermissions(
    bool CanSell = true,
    bool CanApplyDiscount = true,
    bool CanCancelItem = false,
    bool CanCancelSale = false,
    bool CanSangria = true,
    bool CanSupply = true,
    bool CanCloseShift = true,
    bool CanConfigure = false,
    bool CanFiscal = true);
