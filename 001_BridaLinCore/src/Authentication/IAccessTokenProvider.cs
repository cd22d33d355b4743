/*
 * Contract for fetching an access token asynchronously, with cancellation support.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BridaLin.Core.Authentication
{
    public interface IAccessTokenProvider
    {
        Task<string> GetTokenAsync(CancellationToken cancellationToken);
    }
}
