/*
 * Scripts the Central's side of sync with a clock moved by hand and a fake transport, then drives
 * SyncEngine over the same offline store that recorded the sales. The long test walks through
 * per-event acknowledgements, conflict logging, retry backoff, health metrics and downstream
 * cursor paging in one sequence, and its clock moves decide which events are due. The other two
 * tests check that outbox payments go upstream and that payloads that cannot be read are held back
 * instead of being sent.
 */
using BridaLin.Core.Offline;
using BridaLin.Core.Payments;
using BridaLin.Core.Sync;

namespace BridaLin.Core.Tests;

/// <summary>A clock the test moves by hand.</summary>
internal sealed class TestClock(DateTimeOffset now) : TimeProvider
{
    /// <summary>
    /// The property is settable so the test can move time between sync cycles, and the offline
    /// store and the engine both read it through GetUtcNow.
    /// </summary>
    public DateTimeOffset Now { get; set; } = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>The Central's side of the sync as the test scripts it: an answer per batch and pages by cursor.</summary>
internal sealed class TestTransport : ISyncTransport
{
    /// <summary>
    /// Decides each event's status from the event's contents; by default every event is confirmed.
    /// </summary>
    public Func<UpstreamEventItem, string> Answer = _ => "CONFIRMED";
    public bool Fail;
    public List<UpstreamBatchPayload> Batches { get; } = [];
    public Dictionary<string, (string, string)> Pages { get; } = [];
    public List<string?> CursorsAsked { get; } = [];

    public Task<List<ServerSyncAck>> SendUpstreamBatchAsync(UpstreamBatchPayload payload, CancellationToken cancellationToken = default)
    {
        // The batch is logged before the failure check, so failed sends still appear in Batches.
        Batches.Add(payload);
        if (Fail) throw new HttpRequestException("Central fora do ar");
        // Every ack carries the receipt "REC-" plus the event id and the same detail text, which
        // the engine records when an event conflicts.
        return Task.FromResult(payload.Events.Select(e => new ServerSyncAck(e.EventId, Answer(e), "REC-" + e.EventId, "Venda já existe com outro total")).ToList());
    }

    public Task<(string Cursor, string PayloadJson)> FetchDownstreamResourceAsync(string companyId, string branchId, string resource, string currentCursor, CancellationToken cancellationToken = default)
    {
        CursorsAsked.Add(currentCursor);
        // A null cursor, sent on the first call, is looked up under the empty key, while
        // CursorsAsked still records the null.
        return Task.FromResult(Pages[currentCursor ?? ""]);
    }
}

public class SyncTests
{
    [Fact]
    public async Task Sync_Upstream_Acks_Backoff_Metrics_Conflicts_AndDownstreamCursor()
    {
        using var store = new TestStore();
        var clock = new TestClock(DateTimeOffset.UtcNow);
        var offline = new OfflineStore(store.Database, store.Vault, clock);
        // All three sales are recorded at the clock's starting time, before it moves.
        foreach (var id in new[] { "VENDA-1", "VENDA-2", "VENDA-3" })
            offline.RecordSale(new SaleRequest(id, TestStore.Terminal, "TURNO-1", TestStore.Operator, "PAG-" + id, "cash", [new SaleLine("P1", 1, 450)]), TestStore.OperatorPin);
        var transport = new TestTransport
        {
            Answer = e => e.PayloadJson.Contains("VENDA-1") ? "CONFIRMED" : e.PayloadJson.Contains("VENDA-2") ? "DUPLICATE_IGNORED" : "CONFLICT",
        };
        var sync = new SyncEngine(store.Database, store.Vault, transport, clock);
        // Moving the clock 15 minutes before syncing gives the oldest pending sale a lag of 900
        // seconds.
        clock.Now += TimeSpan.FromMinutes(15);

        var result = await sync.SyncUpstreamBatchAsync(TestStore.Terminal, TestStore.Company, TestStore.Branch);
        Assert.Equal((3, 1, 1, 1), (result.SentCount, result.ConfirmedCount, result.DuplicatesIgnoredCount, result.FailedCount));
        var sent = Assert.Single(transport.Batches).Events;
        Assert.All(sent, e => Assert.Equal(OfflineStore.Hash(e.PayloadJson), e.Hash));
        // In sale id order, a duplicate-ignored ack ends in the same confirmed state as a
        // confirmed one, and the conflict ends in ERRO.
        Assert.Equal("CONFIRMADO,CONFIRMADO,ERRO", store.Scalar("SELECT group_concat(state) FROM (SELECT state FROM sync_events ORDER BY sale_id)"));
        Assert.Equal("REC-" + sent[0].EventId, store.Scalar("SELECT receipt FROM sync_events WHERE sale_id='VENDA-1'"));
        var conflict = Assert.Single(sync.ListUnresolvedConflicts());
        // The conflict is keyed by the event id and carries the Central's detail text.
        Assert.Equal(("sale_created", sent[2].EventId, "Venda já existe com outro total"), (conflict.EntityType, conflict.EntityId, conflict.Details));
        var metrics = sync.GetMetrics(TestStore.Terminal)!;
        // One event still pending makes the terminal DEGRADED, but the conflict is not counted in
        // FailureCount.
        Assert.Equal((1, "DEGRADED", 0), (metrics.PendingCount, metrics.HealthStatus, metrics.FailureCount));
        // The oldest sale still waiting was recorded 15 minutes before this cycle.
        Assert.Equal(900L, metrics.ReplicationLagSeconds);
        // The conflicted sale waits its backoff like any failure rather than going out (and logging a conflict) every cycle.
        Assert.Equal(0, (await sync.SyncUpstreamBatchAsync(TestStore.Terminal, TestStore.Company, TestStore.Branch)).SentCount);
        // Six seconds clear the 5 s backoff from VENDA-3's first attempt.
        clock.Now += TimeSpan.FromSeconds(6);

        // Transport failure: the batch goes to ERRO with backoff (5 s after the first attempt, 10 s after the second).
        offline.RecordSale(new SaleRequest("VENDA-4", TestStore.Terminal, "TURNO-1", TestStore.Operator, "PAG-VENDA-4", "cash", [new SaleLine("P1", 1, 450)]), TestStore.OperatorPin);
        transport.Fail = true;
        // The send includes VENDA-3, now past its backoff, and the new VENDA-4; both fail, so
        // SentCount and FailedCount are each 2.
        result = await sync.SyncUpstreamBatchAsync(TestStore.Terminal, TestStore.Company, TestStore.Branch);
        Assert.Equal((2, 2, "Central fora do ar"), (result.SentCount, result.FailedCount, result.ErrorMessage));
        metrics = sync.GetMetrics(TestStore.Terminal)!;
        // A failed transport sets health to OFFLINE and counts one failure for the cycle, with
        // both sales still pending.
        Assert.Equal(("OFFLINE", 1, 2), (metrics.HealthStatus, metrics.FailureCount, metrics.PendingCount));
        Assert.Equal(0, (await sync.SyncUpstreamBatchAsync(TestStore.Terminal, TestStore.Company, TestStore.Branch)).SentCount);

        transport.Fail = false;
        transport.Answer = _ => "CONFIRMED";
        clock.Now += TimeSpan.FromSeconds(6);
        // After 6 more seconds only VENDA-4 is due, because its first failure set a 5 s wait and
        // VENDA-3's second failure set 10 s.
        result = await sync.SyncUpstreamBatchAsync(TestStore.Terminal, TestStore.Company, TestStore.Branch);
        Assert.Contains("VENDA-4", Assert.Single(transport.Batches[^1].Events).PayloadJson);
        clock.Now += TimeSpan.FromSeconds(5);
        // Eleven seconds after VENDA-3's second failure its 10 s backoff has passed, so it goes
        // out alone and is confirmed.
        result = await sync.SyncUpstreamBatchAsync(TestStore.Terminal, TestStore.Company, TestStore.Branch);
        Assert.Equal((1, 1), (result.SentCount, result.ConfirmedCount));
        metrics = sync.GetMetrics(TestStore.Terminal)!;
        // Once everything is confirmed, the failure count and lag return to zero and health
        // returns to HEALTHY.
        Assert.Equal((0, "HEALTHY", 0, 0L), (metrics.PendingCount, metrics.HealthStatus, metrics.FailureCount, metrics.ReplicationLagSeconds));

        // Downstream: a page is applied and its cursor kept for the next call.
        transport.Pages[""] = ("c1", """[{"id":"P1"}]""");
        transport.Pages["c1"] = ("c2", "[]");
        var applied = new List<string>();
        await sync.SyncDownstreamResourceAsync(TestStore.Company, TestStore.Branch, "products", applied.Add);
        await sync.SyncDownstreamResourceAsync(TestStore.Company, TestStore.Branch, "products", applied.Add);
        // The second call sends back the cursor the first call stored.
        Assert.Equal([null, "c1"], transport.CursorsAsked);
        // Only the first page's payload reaches the callback; the empty "[]" page is not passed
        // on, though its cursor is still saved.
        Assert.Equal(["""[{"id":"P1"}]"""], applied);
        Assert.Equal("c2", store.Scalar("SELECT cursor FROM sync_cursor WHERE resource='products'"));
    }

    [Fact]
    public async Task Sync_Upstream_SendsOutboxEvent_AndConfirmsItsRowOnAck()
    {
        using var store = new TestStore();
        // Processing a payment after the sale puts a row in the outbox next to the sale's sync
        // event.
        var total = FiscalTests.RecordSale(store, "VENDA-1");
        var paid = await new PaymentService(store.Database, store.Vault).ProcessPaymentAsync(new SplitPaymentSession("VENDA-1", total, []),
            new PaymentRequest("VENDA-1", TestStore.Company, TestStore.Branch, TestStore.Terminal, TestStore.Operator, PaymentMethod.CASH, total, total, 1));
        var transport = new TestTransport();

        await new SyncEngine(store.Database, store.Vault, transport).SyncUpstreamBatchAsync(TestStore.Terminal, TestStore.Company, TestStore.Branch);
        // The batch holds other events as well, so the payment event is picked out by its kind.
        var sent = Assert.Single(Assert.Single(transport.Batches).Events, e => e.Kind == "payment.confirmed");
        // Outbox events are sent with the id "PAY-" plus the payment id and a hash of the payload
        // as sent.
        Assert.Equal(("PAY-" + paid.Id, OfflineStore.Hash(sent.PayloadJson)), (sent.EventId, sent.Hash));
        Assert.Contains(paid.Id, sent.PayloadJson);
        // The transport's default CONFIRMED answer marks the matching outbox row, keyed "OUT-PAY-"
        // plus the payment id, as confirmed.
        Assert.Equal("confirmed", store.Scalar("SELECT state FROM outbox WHERE id=$id", ("$id", "OUT-PAY-" + paid.Id)));
    }

    [Fact]
    public async Task Sync_Upstream_HoldsEventsWhosePayloadCannotBeRead()
    {
        using var store = new TestStore();
        var total = FiscalTests.RecordSale(store, "VENDA-1");
        await new PaymentService(store.Database, store.Vault).ProcessPaymentAsync(new SplitPaymentSession("VENDA-1", total, []),
            new PaymentRequest("VENDA-1", TestStore.Company, TestStore.Branch, TestStore.Terminal, TestStore.Operator, PaymentMethod.CASH, total, total, 1));
        // Prefixing one character makes both stored payloads unreadable when the engine tries to
        // read them.
        store.Exec("UPDATE sync_events SET protected_payload = 'x' || protected_payload");
        store.Exec("UPDATE outbox SET payload = 'x' || payload");
        var transport = new TestTransport();

        var result = await new SyncEngine(store.Database, store.Vault, transport).SyncUpstreamBatchAsync(TestStore.Terminal, TestStore.Company, TestStore.Branch);
        // Nothing goes out as an empty payload or as ciphertext: the sale waits in ERRO with backoff, the payment stays pending.
        Assert.Empty(transport.Batches);
        // Only the sale event counts as failed; the outbox payment is left for a later cycle.
        Assert.Equal(1, result.FailedCount);
        // The sale's event shows one attempt and a next-attempt time, the same backoff a transport
        // failure gets.
        Assert.Equal("ERRO:1", store.Scalar("SELECT group_concat(state || ':' || attempts) FROM sync_events WHERE next_attempt > 0"));
        Assert.Equal("pending", store.Scalar("SELECT state FROM outbox"));
    }
}
