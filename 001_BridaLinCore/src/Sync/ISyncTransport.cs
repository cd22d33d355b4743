/*
 * Sync transport contract: pushes upstream batches and gets back server acks, and pulls downstream
 * resources per company and branch.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BridaLin.Core.Sync
{
    public interface ISyncTransport
    {
        Task<List<ServerSyncAck>> SendUpstreamBatchAsync(UpstreamBatchPayload payload, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the current cursor and returns the next one together with the payload as JSON
        /// text.
        /// </summary>
        Task<(string Cursor, string PayloadJson)> FetchDownstreamResourceAsync(
            string companyId, string branchId, string resource,
            string currentCursor, CancellationToken cancellationToken = default);
    }
}
