/*
 * Settles cash payments entirely in memory: ProcessPaymentAsync checks the amount, compares it
 * with what the customer handed over, and returns either a confirmed response carrying the change
 * or a rejection when too little was given. CancelPaymentAsync reports success without contacting
 * anything, which matches SupportsOffline being true.
 */
namespace BridaLin.Core.Payments.Adapters;

/// <summary>
/// Adaptador para pagamentos em dinheiro físico (Espécie).
/// Realiza o cálculo do troco localmente instantaneamente.
/// </summary>
public sealed class CashPaymentAdapter : IPaymentAdapter
{
    public PaymentMethod HandledMethod => PaymentMethod.CASH;

    public bool SupportsOffline => true;

    public Task<PaymentResponse> ProcessPaymentAsync(PaymentRequest request, CancellationToken cancellationToken = default)
    {
        if (request.AmountCents <= 0)
            throw new ArgumentException("Valor do pagamento deve ser maior que zero.");

        // A ReceivedCents of zero or less means exact payment: received becomes the amount, so the
        // change is zero.
        var received = request.ReceivedCents > 0 ? request.ReceivedCents : request.AmountCents;
        // Too little cash yields a REJECTED response rather than an exception, with both values
        // formatted in reais in the message.
        if (received < request.AmountCents)
        {
            return Task.FromResult(new PaymentResponse(
                Success: false,
                Status: PaymentStatus.REJECTED,
                TransactionId: null,
                Nsu: null,
                AuthorizationCode: null,
                ProviderName: "DINHEIRO_LOCAL",
                AcquirerName: null,
                CardBrand: CardBrand.UNKNOWN,
                MaskedCardNumber: null,
                QrCodePayload: null,
                QrCodeBase64Image: null,
                ErrorMessage: $"Valor entregue (R$ {received / 100m:N2}) é menor que o valor a pagar (R$ {request.AmountCents / 100m:N2}).",
                PaidAmountCents: 0,
                ChangeCents: 0));
        }

        // Example: amount 1050 and received 2000 give change 950 cents, while PaidAmountCents
        // stays 1050.
        var change = received - request.AmountCents;
        // The GUID adds 32 hex digits after the prefix, and the slice keeps 20 characters: the
        // prefix plus the first 15 digits.
        var txId = $"CASH-{Guid.NewGuid():N}"[..20];

        return Task.FromResult(new PaymentResponse(
            Success: true,
            Status: PaymentStatus.CONFIRMED,
            TransactionId: txId,
            Nsu: null,
            AuthorizationCode: null,
            ProviderName: "DINHEIRO_LOCAL",
            AcquirerName: null,
            CardBrand: CardBrand.UNKNOWN,
            MaskedCardNumber: null,
            QrCodePayload: null,
            QrCodeBase64Image: null,
            ErrorMessage: null,
            PaidAmountCents: request.AmountCents,
            ChangeCents: change));
    }

    /// <summary>
    /// Echoes the given transaction id and amount with status CANCELLED; the nsu argument is not
    /// used.
    /// </summary>
    public Task<PaymentResponse> CancelPaymentAsync(string transactionId, string nsu, long amountCents, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new PaymentResponse(
            Success: true,
            Status: PaymentStatus.CANCELLED,
            TransactionId: transactionId,
            Nsu: null,
            AuthorizationCode: null,
            ProviderName: "DINHEIRO_LOCAL",
            AcquirerName: null,
            CardBrand: CardBrand.UNKNOWN,
            MaskedCardNumber: null,
            QrCodePayload: null,
            QrCodeBase64Image: null,
            ErrorMessage: null,
            PaidAmountCents: amountCents,
            ChangeCents: 0));
    }
}
