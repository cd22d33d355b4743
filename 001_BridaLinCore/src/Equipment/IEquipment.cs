/*
 * Minimal equipment contract: a display name plus an asynchronous availability check.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BridaLin.Core.Equipment
{
    public interface IEquipment
    {
        string Name { get; }
        Task<bool> IsAvailableAsync(CancellationToken cancellationToken);
    }
}
