/*
 * Fiscal environment, issue mode and invoice status enums, plus an asynchronous document-status
 * gateway.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BridaLin.Core.Fiscal
{
    public enum FiscalEnvironment { PRODUCAO = 1, HOMOLOGACAO = 2 }
    /// <summary>
    /// Explicit values mean casting CONTINGENCY_OFFLINE to int yields 9, not 1.
    /// </summary>
    public enum FiscalIssueMode { NORMAL = 1, CONTINGENCY_OFFLINE = 9 }
    public enum FiscalInvoiceStatus { DRAFT, CONTINGENCY_PENDING, TRANSMITTING, AUTHORIZED, REJECTED, CANCELLED, DENIED }

    public interface IFiscalGateway
    {
        Task<string> GetStatusAsync(string documentId, CancellationToken cancellationToken);
    }
}
