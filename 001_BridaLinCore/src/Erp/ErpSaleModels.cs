namespace BridaLin.Core.Erp;

/// <summary>Produto proveniente do cockpit web.</summary>
public sealed record ErpProduct(
    string Id,
    string Code,
    string Barcode,
    string InternalBarcode,
    string Description,
    string Unit,
    decimal SalePrice,
    decimal Stock,
    string Status,
    string Category);

/// <summary>
/// Formas de pagamento do PDV, exatamente as que o cockpit aceita ao fechar um caixa.
/// </summary>
public static class ErpPaymentMethods
{
    // Os valores são o contrato com o cockpit — não traduzir nem renomear.
    public const string Cash = "DINHEIRO";
    public const string Pix = "PIX";
    public const string Debit = "CARTAO_DEBITO";
    public const string Credit = "CARTAO_CREDITO";
    public const string Voucher = "VALE";

    /// <summary>Venda a prazo (crediário).</summary>
    public const string OnAccount = "A_PRAZO";

    /// <summary>Ordem de exibição e de fechamento.</summary>
    public static readonly string[] ClosingOrder = [Cash, Pix, Debit, Credit, Voucher, OnAccount];

    /// <summary>
    /// An unknown method code falls back to the raw code, so a new cockpit value still displays
    /// instead of throwing.
    /// </summary>
    public static string Label(string method) => method switch
    {
        Cash => "Dinheiro",
        Pix => "PIX",
        Debit => "Cartão de débito",
        Credit => "Cartão de crédito",
        Voucher => "Vale",
        OnAccount => "Crediário",
        _ => method,
    };
}

/// <summary>Um pagamento já finalizado, no formato que o cockpit espera em sale.payments.</summary>
public sealed record ErpPayment(string Method, long AmountCents, string? PixChargeId = null);

/// <summary>Cliente cadastrado no cockpit.</summary>
public sealed record ErpCustomer(
    string Id,
    string Name,
    string? Document,
    string? Phone,
    string Status)
{
    /// <summary>
    /// A null, empty or whitespace-only document shows the name alone, without a dangling
    /// separator.
    /// </summary>
    public string Display =>
        string.IsNullOrWhiteSpace(Document) ? Name : $"{Name} — {Document}";
}

/// <summary>Cobrança PIX devolvida pelo backend.</summary>
public sealed record ErpPixCharge(
    string Id,
    string Status,
    decimal Amount,
    string? QrCode,
    string? QrBase64,
    string? ExpiresAt)
{
    /// <summary>
    /// Only the exact, case-sensitive values PAID, APPROVED or CONFIRMED count as paid. A lowercase
    /// or new status is treated as unpaid.
    /// </summary>
    public bool IsPaid => Status is "PAID" or "APPROVED" or "CONFIRMED";
    /// <summary>
    /// A status is final when it is paid or is CANCELLED, EXPIRED, REJECTED or REFUNDED. Any other
    /// value, including an unrecognized one, counts as still open.
    /// </summary>
    public bool IsFinal => IsPaid || Status is "CANCELLED" or "EXPIRED" or "REJECTED" or "REFUNDED";
}

/// <summary>
/// O que o PDV precisa saber sobre a emissão de NFC-e para o caixa atual: se a
/// empresa/o caixa estão configurados e se é para emitir automaticamente.
/// </summary>
public sealed record ErpNfceConfig(
    bool Configured,
    bool AutoIssue,
    string? Environment,
    bool CanIssue);
