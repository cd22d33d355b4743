namespace BridaLin.Core.Erp;

/// <summary>Uma NFC-e emitida, como o hub entrega em <c>GET /nfce/{id}</c> (e na resposta do
/// <c>DELETE</c>, com <c>Status = CANCELED</c> e a justificativa em <c>Message</c>).</summary>
/// <param name="Number">0 enquanto a NFC-e está sendo emitida (a SEFAZ ainda não devolveu).</param>
/// <param name="Message">Texto do que aconteceu (rejeição SEFAZ; cancelada via DELETE). null em AUTHORIZED limpo.</param>
/// <param name="Items">Itens da venda (vide <see cref="ErpNfceItem"/>). Ausentes quando a NFC-e foi emitida sem o
/// hub repassar o carrinho local — a imagem do DANFE NFC-e usa essa lista.</param>
/// <param name="Payments">Meios de pagamento (<c>{method, value}</c>), pelo mesmo motivo de <see cref="Items"/>.</param>
/// <param name="PosSaleId">Id da venda do PDV que originou a NFC-e, quando o hub expõe no detalhe; null nos
/// ambientes antigos.</param>
/// <param name="SaleNumber">Número da venda no PDV (coluna <c>sales.number</c>), vindo do hub via info adicional
/// no <c>POST /nfce</c>; null quando o hub não o devolve.</param>
public sealed record ErpNfceDocument(
    string Id,                 // uuid — chave do GET/DELETE/XML/imagem
    string Status,             // EMITTED | AUTHORIZED | DENIED | CANCELED
    string StatusLabel,
    string Environment,        // "2" homologação
    int Series,                // serial da conta no hub
    long Number,               // 0 até a SEFAZ responder (emissão assíncrona)
    string AccessKey,
    string Protocol,
    string AuthorizedAt,
    string IssuedAt,
    string TpEmis,             // qrCodeData.tpEmis — "9" contingência
    decimal Total,             // vNF
    decimal ProductsTotal,     // total.vProd — soma dos itens antes de descontos/acréscimos (NT 2011.000.006)
    decimal Discount,          // descontoGlobal
    decimal Change,            // troco
    decimal ApproxTaxes,       // tributosAproxTotalEstadual
    string QrCode,             // URL do QR
    string ConsultUrl,
    string ConsumerDoc,        // cpfNota/cnpjNota como gravado
    string? ContingencyReason,
    string? Message,
    ErpNfceEmitter Emitter,
    IReadOnlyList<ErpNfceItem>? Items,
    IReadOnlyList<(string Method, decimal Value)>? Payments,
    string? PosSaleId,
    long? SaleNumber)
{
    /// <summary>
    /// Exact, case-sensitive match, so EMITTED, DENIED, CANCELED or a lower-case "authorized" all
    /// give false, and a receipt still being issued is never authorized.
    /// </summary>
    public bool IsAuthorized => Status == "AUTHORIZED";
    /// <summary>
    /// Only the literal "2" counts; any other value, including null or empty, makes this false.
    /// </summary>
    public bool IsHomologation => Environment == "2";
    /// <summary>
    /// Read from TpEmis alone, independent of Status, so an authorized receipt can also report
    /// IsContingency.
    /// </summary>
    public bool IsContingency => TpEmis == "9";
}
