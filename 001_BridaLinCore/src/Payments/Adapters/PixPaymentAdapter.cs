/*
 * Handles Pix charges and refunds without calling any service. Both operations first consult an
 * injected connectivity probe and return a REJECTED response when it reports offline. When online,
 * ProcessPaymentAsync derives a transaction id, builds a QR payload string that embeds the amount,
 * and returns a CONFIRMED response whose Nsu and authorization code are cut from that id.
 * CancelPaymentAsync returns REFUNDED.
 */
namespace BridaLin.Core.Payments.Adapters;

/// <summary>
/// Adaptador para recebimento via Pix.
/// O Pix exige conectividade para geração de cobranças dinâmicas (BACEN).
/// Em contingência offline, a cobrança e o estorno são rejeitados.
/// </summary>
public sealed class PixPaymentAdapter : IPaymentAdapter
{
    /// <summary>
    /// Called on every charge and refund, so each result reflects connectivity at call time; when
    /// no probe is passed, the adapter always behaves as online.
    /// </summary>
    private readonly Func<bool> isOnlineProbe;

    public PixPaymentAdapter(Func<bool>? isOnlineProbe = null)
    {
        this.isOnlineProbe = isOnlineProbe ?? (() => true);
    }

    public PaymentMethod HandledMethod => PaymentMethod.PIX;

    public bool SupportsOffline => false; // Cobrança dinâmica Pix exige Internet (BACEN)

    public Task<PaymentResponse> ProcessPaymentAsync(PaymentRequest request, CancellationToken cancellationToken = default)
    {
        // Zero or negative amounts throw, unlike the offline case below, which returns a
        // rejection.
        if (request.AmountCents <= 0)
            throw new ArgumentException("Valor do Pix deve ser superior a zero.");

        // Se estiver offline, o Pix é rejeitado
        if (!isOnlineProbe())
        {
            // The offline rejection reports provider PIX_BACEN, while the confirmed and cancel
            // responses report PIX_DINAMICO.
            return Task.FromResult(new PaymentResponse(
                Success: false,
                Status: PaymentStatus.REJECTED,
                TransactionId: null,
                Nsu: null,
                AuthorizationCode: null,
                ProviderName: "PIX_BACEN",
                AcquirerName: "BANCO_CENTRAL",
                CardBrand: CardBrand.UNKNOWN,
                MaskedCardNumber: null,
                QrCodePayload: null,
                QrCodeBase64Image: null,
                ErrorMessage: "Transação Pix indisponível em modo offline. O Banco Central exige confirmação em tempo real.",
                PaidAmountCents: 0,
                ChangeCents: 0));
        }

        // Gera ou usa Idempotency Key do request
        var txId = !string.IsNullOrWhiteSpace(request.IdempotencyKey) ? request.IdempotencyKey : $"PIX{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{request.SaleId}_{request.AmountCents}_{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"))).Substring(0, 24)}";

        // EMV field 54 carries the amount as "0.00" with a dot, preceded by its own length.
        var amount = (request.AmountCents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // txId above is the caller's idempotency key when it is non-blank. Otherwise it is PIX
        // plus the first 24 uppercase hex digits of a SHA-256 over sale id, amount and current
        // Unix second, so the same sale and amount within one second give the same id. In the
        // payload the amount is preceded by its two-digit length: 1234 cents becomes 12.34,
        // written as 0512.34. The tail takes up to four characters of txId.
        var qrPayload = $"00020126580014br.gov.bcb.pix0136{Guid.NewGuid()}52040000530398654{amount.Length:D2}{amount}5802BR5912SUPERMERCADO6009SAO PAULO62070503***6304{txId[..Math.Min(4, txId.Length)]}";

        // Nsu and AuthorizationCode are sliced from txId; a supplied key shorter than 12 characters
        // is used whole.
        return Task.FromResult(new PaymentResponse(
            Success: true,
            Status: PaymentStatus.CONFIRMED,
            TransactionId: txId,
            Nsu: txId[..Math.Min(12, txId.Length)],
            AuthorizationCode: "PIX-OK-" + txId[..Math.Min(6, txId.Length)],
            ProviderName: "PIX_DINAMICO",
            AcquirerName: "BANCO_CENTRAL",
            CardBrand: CardBrand.UNKNOWN,
            MaskedCardNumber: null,
            QrCodePayload: qrPayload,
            QrCodeBase64Image: null,
            ErrorMessage: null,
            PaidAmountCents: request.AmountCents,
            ChangeCents: 0));
    }

    /// <summary>
    /// Uses the same connectivity probe as charging, and passes back the given transactionId and
    /// nsu in both outcomes.
    /// </summary>
    public Task<PaymentResponse> CancelPaymentAsync(string transactionId, string nsu, long amountCents, CancellationToken cancellationToken = default)
    {
        if (!isOnlineProbe())
        {
            return Task.FromResult(new PaymentResponse(
                Success: false,
                Status: PaymentStatus.REJECTED,
                TransactionId: transactionId,
                Nsu: nsu,
                AuthorizationCode: null,
                ProviderName: "PIX_DINAMICO",
                AcquirerName: "BANCO_CENTRAL",
                CardBrand: CardBrand.UNKNOWN,
                MaskedCardNumber: null,
                QrCodePayload: null,
                QrCodeBase64Image: null,
                ErrorMessage: "Estorno Pix indisponível em modo offline.",
                PaidAmountCents: 0,
                ChangeCents: 0));
        }

        // The refund response prefixes the given id with DEV- and reports the amount passed in as
        // PaidAmountCents.
        return Task.FromResult(new PaymentResponse(
            Success: true,
            Status: PaymentStatus.REFUNDED,
            TransactionId: "DEV-" + transactionId,
            Nsu: nsu,
            AuthorizationCode: "ESTORNO-PIX-OK",
            ProviderName: "PIX_DINAMICO",
            AcquirerName: "BANCO_CENTRAL",
            CardBrand: CardBrand.UNKNOWN,
            MaskedCardNumber: null,
            QrCodePayload: null,
            QrCodeBase64Image: null,
            ErrorMessage: null,
            PaidAmountCents: amountCents,
            ChangeCents: 0));
    }
}
