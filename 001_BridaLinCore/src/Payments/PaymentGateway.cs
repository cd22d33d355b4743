/*
 * Payment enums for methods, statuses and card brands, plus a gateway contract that asynchronously
 * fetches a payment's status as a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BridaLin.Core.Payments
{
    /// <summary>
    /// IPaymentAdapter.HandledMethod uses this enum.
    /// </summary>
    public enum PaymentMethod { CASH, PIX, DEBIT_CARD, CREDIT_CARD, TEF, VOUCHER_ALIMENTACAO, VOUCHER_REFEICAO, CUSTOMER_CREDIT }
    public enum PaymentStatus { PENDING, AUTHORIZED, CONFIRMED, REJECTED, TIMEOUT, CANCELLED, REFUNDED }
    public enum CardBrand { UNKNOWN, VISA, MASTERCARD, ELO, AMEX, HIPERCARD, ALELO, SODEXO, TICKET }

    public interface IPaymentGateway
    {
        Task<string> GetStatusAsync(string paymentId, CancellationToken cancellationToken);
    }
}
