/*
 * Contract for payment adapters: the method each one serves, whether it works offline, and
 * asynchronous process and cancel operations.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BridaLin.Core.Payments.Adapters
{
    public interface IPaymentAdapter
    {
        PaymentMethod HandledMethod { get; }
        bool SupportsOffline { get; }
        Task<PaymentResponse> ProcessPaymentAsync(PaymentRequest request, CancellationToken cancellationToken = default);
        /// <summary>
        /// The cancelled amount is passed as whole cents in a long.
        /// </summary>
        Task<PaymentResponse> CancelPaymentAsync(string transactionId, string nsu, long amountCents, CancellationToken cancellationToken = default);
    }
}
