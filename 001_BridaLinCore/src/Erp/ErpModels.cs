namespace BridaLin.Core.Erp;

/// <summary>Exceção de negócio levantada pelo cliente ERP (mensagem amigável + status HTTP).</summary>
public class ErpException : Exception
{
    /// <summary>
    /// Status defaults to 0 when no HTTP status is given, so a zero means the error carries no
    /// status code and IsUnauthorized stays false.
    /// </summary>
    public ErpException(string message, int status = 0) : base(message) => Status = status;
    public int Status { get; }
    /// <summary>
    /// Only an exact 401 counts as unauthorized; 403 and any other status return false here.
    /// </summary>
    public bool IsUnauthorized => Status == 401;
}

/// <summary>Indica incapacidade de alcançar o servidor (uso do modo offline).</summary>
public sealed class ErpOfflineException : Exception
{
    /// <summary>
    /// The inner exception is optional and, when passed, is kept as InnerException so the
    /// underlying network failure can still be inspected.
    /// </summary>
    public ErpOfflineException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Um vínculo do usuário a uma empresa e filial (múltiplos possíveis).</summary>
public sealed record ErpMembership(
    string CompanyId, string CompanyName,
    string BranchId, string BranchName, string BranchCode,
    string RoleName)
{
    /// <summary>Rótulo curto para listas/seletores.</summary>
    public string Display => $"{CompanyName} — {BranchName}";
}

/// <summary>Usuário ERP autenticado, com os seus vínculos.</summary>
public sealed record ErpUser(
    string Id, string FullName, string Email,
    IReadOnlyList<ErpMembership> Memberships,
    string? ActiveCompanyId, string? ActiveBranchId);

/// <summary>Desfecho da etapa de login (JWT) — ainda sem validar o terminal.</summary>
public sealed record ErpLoginResult(
    bool Success, bool OtpRequired, bool OtpInvalid,
    string? Token, ErpUser? User, string? Message);

/// <summary>Terminal (caixa) de uma filial — gerenciado na plataforma.</summary>
public sealed record ErpTerminal(string Id, string Code, string Name, string Status)
{
    /// <summary>Rótulo curto para listas/seletores.</summary>
    public string Display => $"{Code} — {Name}";
}

/// <summary>Sessão de caixa aberta num terminal.</summary>
public sealed record ErpCashSession(
    string Id, string TerminalId, string UserId, string OperatorName,
    decimal OpeningBalance, string OpenedAt, int SalesCount, decimal SalesTotal, bool IsCurrentOperator);
