/*
 * Single-operation contract for running an asynchronous synchronization pass that can be
 * cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BridaLin.Core.Synchronization
{
    public interface ISynchronizer
    {
        Task SynchronizeAsync(CancellationToken cancellationToken);
    }
}
