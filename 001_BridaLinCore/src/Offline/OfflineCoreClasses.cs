/*
 * Offline-layer contracts: a connection state enum, an event transport that returns a receipt, and
 * a two-way string protector.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BridaLin.Core.Offline
{
    public enum ConnectionState { ONLINE, OFFLINE, SINCRONIZANDO, PENDENTE, ERRO }
    public interface IEventTransport { Task<DurableReceipt> SendAsync(PendingEvent item, CancellationToken token); }
    public interface IDataProtector { string Protect(string value); string Unprotect(string value); }
}
