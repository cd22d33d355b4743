/*
 * Answers card-style payments and cancellations locally: each call validates its input, checks the
 * online probe against the contingency flag, and builds a confirmed or rejected response from the
 * clock and random values. Confirmed payments are cached per idempotency key, so repeating a key
 * returns the first response; cancellations neither use nor update that cache.
 */
namespace BridaLin.Core.Payments.Adapters;

/// <summary>
/// Adaptador para Terminais TEF Dedicados e POS Modernos Comerciais (Cielo, Rede, Stone, Getnet, PagSeguro, InfinitePay).
/// Lida com transações de crédito, débito, PIX e Vouchers de Alimentação (VA) / Refeição (VR).
/// Em modo off-line, opera contingência apenas mediante pré-autorização validada do adquirente.
/// </summary>
public sealed class TefPaymentAdapter : IPaymentAdapter
{
    private string _defaultAcquirer;
    private bool _allowOfflineContingency;
    private readonly Func<bool> isOnlineProbe;
    /// <summary>
    /// Holds the confirmed response for each non-blank idempotency key for the adapter's lifetime;
    /// rejections never enter, so a key rejected while offline can still succeed later.
    /// </summary>
    private readonly Dictionary<string, PaymentResponse> processedKeys = new();

    public TefPaymentAdapter(
        string defaultAcquirer = "CIELO", 
        Func<bool>? isOnlineProbe = null,
        bool allowOfflineContingency = false)
    {
        _defaultAcquirer = defaultAcquirer;
        _allowOfflineContingency = allowOfflineContingency;
        // With no probe supplied, the adapter counts as always online, so the offline rejections
        // never occur.
        this.isOnlineProbe = isOnlineProbe ?? (() => true);
    }
    public PaymentMethod HandledMethod => PaymentMethod.TEF;
    public bool SupportsOffline => _allowOfflineContingency;

    /// <inheritdoc />
    public Task<PaymentResponse> ProcessPaymentAsync(PaymentRequest request, CancellationToken cancellationToken = default)
    {
        // Bad amounts throw before the idempotency lookup, so a known key cannot replay with a
        // zero or negative amount.
        if (request.AmountCents <= 0)
            throw new ArgumentException("Valor TEF deve ser superior a zero.");

        // Idempotência de pagamentos: não reprocessar débitos se a chave de idempotência já foi finalizada
        if (!string.IsNullOrWhiteSpace(request.IdempotencyKey) && 
            processedKeys.TryGetValue(request.IdempotencyKey, out var existing))
        {
            // Replays without comparing amount or method, so a different request under the same
            // key gets the original result.
            return Task.FromResult(existing);
        }

        // Validação offline contingencial de adquirente
        if (!isOnlineProbe() && !_allowOfflineContingency)
        {
            // Reached only when offline with contingency off; with contingency on, offline
            // payments fall through to confirmation.
            return Task.FromResult(new PaymentResponse(
                Success: false,
                Status: PaymentStatus.REJECTED,
                TransactionId: null,
                Nsu: null,
                AuthorizationCode: null,
                ProviderName: "TEF_DEDICADO",
                AcquirerName: _defaultAcquirer,
                CardBrand: CardBrand.UNKNOWN,
                MaskedCardNumber: null,
                QrCodePayload: null,
                QrCodeBase64Image: null,
                ErrorMessage: "Transação TEF/Cartão indisponível em modo offline sem contingência pré-autorizada pelo adquirente.",
                PaidAmountCents: 0,
                ChangeCents: 0));
        }

        // Emulação de transação TEF bem-sucedida
        var utcNow = DateTimeOffset.UtcNow;
        // The NSU is the Unix millisecond time modulo 10^8, zero-padded to eight digits:
        // 900000004567 ms leaves 4567, giving "00004567" and transaction id "TEF-00004567".
        var nsuLong = utcNow.ToUnixTimeMilliseconds() % 100000000;
        var nsu = nsuLong.ToString("D8");
        // Random.Next excludes its upper bound, so codes run from AUT100000 to AUT999998.
        var authCode = $"AUT{Random.Shared.Next(100000, 999999)}";
        // Each voucher method maps to one fixed brand; every other method picks one of two brands
        // with even odds.
        var brand = request.Method switch
        {
            PaymentMethod.VOUCHER_ALIMENTACAO => CardBrand.ALELO,
            PaymentMethod.VOUCHER_REFEICAO => CardBrand.SODEXO,
            _ => Random.Shared.Next(0, 2) == 0 ? CardBrand.VISA : CardBrand.MASTERCARD
        };

        // Yields 1000 to 9998, so the mask always ends in four digits.
        var lastFour = Random.Shared.Next(1000, 9999).ToString();
        var maskedCardNumber = "**** **** **** " + lastFour;
        var transactionId = "TEF-" + nsu;

        var response = new PaymentResponse(
            Success: true,
            Status: PaymentStatus.CONFIRMED,
            TransactionId: transactionId,
            Nsu: nsu,
            AuthorizationCode: authCode,
            ProviderName: "TEF_MODERNO",
            AcquirerName: _defaultAcquirer,
            CardBrand: brand,
            MaskedCardNumber: maskedCardNumber,
            QrCodePayload: null,
            QrCodeBase64Image: null,
            ErrorMessage: null,
            PaidAmountCents: request.AmountCents,
            ChangeCents: 0);

        // Requests with a blank key are never cached and are processed anew each time.
        if (!string.IsNullOrWhiteSpace(request.IdempotencyKey))
        {
            processedKeys[request.IdempotencyKey] = response;
        }

        return Task.FromResult(response);
    }

    /// <inheritdoc />
    public Task<PaymentResponse> CancelPaymentAsync(string transactionId, string nsu, long amountCents, CancellationToken cancellationToken = default)
    {
        // O cancelamento de transações TEF exige o NSU original da autorização
        if (string.IsNullOrWhiteSpace(nsu))
            throw new ArgumentException("Cancelamento TEF requer NSU original da transação.");

        // Operações de estorno exigem continuidade e conexão direta com adquirente online
        if (!isOnlineProbe() && !_allowOfflineContingency)
        {
            return Task.FromResult(new PaymentResponse(
                Success: false,
                Status: PaymentStatus.REJECTED,
                TransactionId: transactionId,
                Nsu: nsu,
                AuthorizationCode: null,
                ProviderName: "TEF_DEDICADO",
                AcquirerName: _defaultAcquirer,
                CardBrand: CardBrand.UNKNOWN,
                MaskedCardNumber: null,
                QrCodePayload: null,
                QrCodeBase64Image: null,
                ErrorMessage: "Cancelamento TEF indisponível em modo offline.",
                PaidAmountCents: 0,
                ChangeCents: 0));
        }

        // The cancellation gets a fresh NSU by the same millisecond rule rather than reusing the
        // original one.
        var utcNow = DateTimeOffset.UtcNow;
        var cancelNsuLong = utcNow.ToUnixTimeMilliseconds() % 100000000;
        var cancelNsu = cancelNsuLong.ToString("D8");

        // The original NSU survives only inside the authorization code as "CANC-" plus the NSU,
        // the transaction id gains a "CNC-" prefix, and the amount is echoed as given.
        var response = new PaymentResponse(
            Success: true,
            Status: PaymentStatus.CANCELLED,
            TransactionId: "CNC-" + transactionId,
            Nsu: cancelNsu,
            AuthorizationCode: "CANC-" + nsu,
            ProviderName: "TEF_MODERNO",
            AcquirerName: _defaultAcquirer,
            CardBrand: CardBrand.UNKNOWN,
            MaskedCardNumber: null,
            QrCodePayload: null,
            QrCodeBase64Image: null,
            ErrorMessage: null,
            PaidAmountCents: amountCents,
            ChangeCents: 0);

        return Task.FromResult(response);
    }
}
