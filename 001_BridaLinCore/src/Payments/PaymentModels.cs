namespace BridaLin.Core.Payments;

/// <summary>
/// Requisição padronizada de cobrança.
/// </summary>
public sealed record PaymentRequest(
    string SaleId,
    string CompanyId,
    string BranchId,
    string TerminalId,
    string OperatorId,
    PaymentMethod Method,
    long AmountCents,
    long ReceivedCents = 0, // Usado para calcular troco em dinheiro
    int Installments = 1,
    string? CustomerDocument = null, // CPF do consumidor da nota fiscal
    string? IdempotencyKey = null
);

/// <summary>
/// Retorno padronizado do pagamento.
/// </summary>
public sealed record PaymentResponse(
    bool Success,
    PaymentStatus Status,
    string TransactionId,   // Identificador externo único da transação
    string Nsu,             // NSU gerado pelo host autorizador
    string AuthorizationCode, // Código de autorização impresso no comprovante
    string ProviderName,    // Nome do provedor
    string AcquirerName,    // Nome da adquirente ou bandeira
    CardBrand CardBrand,
    string? MaskedCardNumber,
    string? QrCodePayload,  // Copia e cola para Pix dinâmico
    string? QrCodeBase64Image, // Imagem PNG em Base64 do QR Code Pix
    string? ErrorMessage,
    long PaidAmountCents,
    long ChangeCents
);
