/*
 * Immutable records carry sales, their lines and results, queued events and server receipts; money
 * travels as whole cents in long values, and line quantity as decimal.
 */
namespace BridaLin.Core.Offline;

public sealed record SaleLine(string ProductId, decimal Quantity, long UnitCents);
public sealed record SaleRequest(string Id, string TerminalId, string ShiftId, string OperatorId, string PaymentId, string Method, SaleLine[] Items, long DiscountCents = 0);
public sealed record SaleResult(string Id, long TotalCents, bool AlreadyRecorded);
public sealed record PendingEvent(string Id, string SaleId, string Kind, string Payload, string Hash, string Lease, int Attempt);
public sealed record DurableReceipt(string EventId, string PayloadHash, string ReceiptId, bool Durable);
/// <summary>
/// Fails every send with an IOException, so offline mode looks to callers like a network failure.
/// </summary>
public sealed class OfflineTransport : IEventTransport
{
    public Task<DurableReceipt> SendAsync(PendingEvent item, CancellationToken token)
    {
        throw new IOException("OFFLINE");
    }
}
