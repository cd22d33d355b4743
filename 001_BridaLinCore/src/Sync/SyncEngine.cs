/*
 * Moves queued events between the local SQLite database and a backend. Upstream,
 * SyncUpstreamBatchAsync first copies pending outbox rows into sync_events and then claims due
 * events. It sends them as one batch through ISyncTransport and records each acknowledgement. Each
 * run uses one claim transaction, makes the network call outside any transaction, then uses one
 * transaction that applies the acks or, if anything throws, returns the claimed rows to ERRO.
 * Events move through PENDENTE, SINCRONIZANDO with a 90-second lease, ERRO with backoff, and
 * CONFIRMADO. Downstream, SyncDownstreamResourceAsync fetches one page per call after a stored
 * cursor and saves the next cursor.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BridaLin.Core.Offline;
using BridaLin.Core.Storage;
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Sync;

/// <summary>
/// Gerencia o ciclo de vida da sincronizacao em background, sem impacto no PDV.
/// - Processa pendencias upstream (envios de vendas offline) em lotes (1 request por lote max).
/// - Processa downstream para baixar atualizacoes de catalogos.
/// </summary>
public sealed class SyncEngine
{
    private readonly LocalDatabase _database;
    /// <summary>
    /// Payloads are stored protected. The protector unwraps them for sending and wraps outbox
    /// payloads when they are copied into sync_events.
    /// </summary>
    private readonly IDataProtector _protector;
    private readonly ISyncTransport _transport;
    /// <summary>
    /// All timestamps, lease deadlines and retry deadlines are Unix seconds taken from this clock.
    /// </summary>
    private readonly TimeProvider _clock;

    public SyncEngine(LocalDatabase database, IDataProtector protector, ISyncTransport transport, TimeProvider? clock = null)
    {
        _database = database;
        _protector = protector;
        _transport = transport;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// The clock is read afresh on each use, so timestamps written within one run can differ by the
    /// seconds that have elapsed.
    /// </summary>
    private long Now => _clock.GetUtcNow().ToUnixTimeSeconds();

    /// <summary>
    /// Envia uma transacao unitaria de pendencias para o backend, respeitando DAG e limite de lote (50 eventos).
    /// </summary>
    public async Task<SyncBatchResult> SyncUpstreamBatchAsync(
        string terminalId,
        string companyId,
        string branchId,
        int batchSize = 50,
        CancellationToken token = default)
    {
        // Holds the rows claimed for this batch, with payloads already unprotected. The same list
        // drives the ack step and the failure path.
        var pendingItems = new List<(long Sequence, string Id, string SaleId, string Kind, string Payload, string PayloadHash, int Attempts)>();
        // Holds events whose payload could not be unprotected. They are moved to ERRO and counted
        // as failed, but never sent.
        var unreadable = new List<(string Id, int Attempts)>();
        // Replaced by the oldest open created_at once there is something to send; the lag metric
        // is measured from it.
        var oldestPendingTs = Now;

        // 1. Coletar pendencias validas respeitando dependencias e retry backoff
        using (var connection = _database.Open())
        {
            // The lease reset, outbox copy, selection and SINCRONIZANDO marking all commit
            // together in this transaction or not at all.
            using var tx = connection.BeginTransaction();

            // Recuperar eventos travados em SINCRONIZANDO sem lease valida
            Sql.Run(connection, tx,
                "UPDATE sync_events SET state='PENDENTE', lease_until=0 WHERE state='SINCRONIZANDO' AND lease_until <= $n;",
                ("$n", Now));

            // Pending outbox rows (payments, fiscal, returns) get their twin event under the id the
            // ack step confirms them by: the outbox id without its "OUT-" prefix, hashed over the plain payload.
            // Only a plain JSON payload is taken as it is; a protected one that can't be read stays pending in the outbox.
            using (var outboxCmd = Sql.Cmd(connection, tx,
                "SELECT substr(id, 5), kind, payload FROM outbox o WHERE state='pending' AND NOT EXISTS(SELECT 1 FROM sync_events e WHERE e.id = substr(o.id, 5));"))
            using (var outbox = outboxCmd.ExecuteReader())
                while (outbox.Read())
                {
                    string plain;
                    try { plain = _protector.Unprotect(outbox.GetString(2)); }
                    catch { plain = outbox.GetString(2); if (!plain.StartsWith('{')) continue; }
                    // Example: outbox id "OUT-abc" yields event id "abc". INSERT OR IGNORE and the
                    // NOT EXISTS filter keep a later pass from adding it twice. The payload is
                    // re-protected even if it arrived plain, and its hash is taken over the plain
                    // text.
                    Sql.Run(connection, tx,
                        "INSERT OR IGNORE INTO sync_events(id, sale_id, kind, protected_payload, payload_hash, state, created_at) VALUES($id, $id, $k, $p, $h, 'PENDENTE', $n);",
                        ("$id", outbox.GetString(0)), ("$k", outbox.GetString(1)), ("$p", _protector.Protect(plain)), ("$h", OfflineStore.Hash(plain)), ("$n", Now));
                }

            // An event is due when it is PENDENTE or ERRO past next_attempt, or when its lease has
            // lapsed. An event with depends_on is held back until its parent is CONFIRMADO, so a
            // parent and its child never travel in the same batch. Example: with batchSize 50 and
            // 70 due rows, the 50 lowest sequences go now.
            using var cmd = Sql.Cmd(connection, tx, @"
    SELECT sequence, id, sale_id, kind, protected_payload, payload_hash, attempts
    FROM sync_events e
    WHERE ((state IN ('PENDENTE','ERRO') AND next_attempt <= $n) OR (state='SINCRONIZANDO' AND lease_until <= $n))
      AND (depends_on IS NULL OR EXISTS(SELECT 1 FROM sync_events p WHERE p.id = e.depends_on AND p.state = 'CONFIRMADO'))
    ORDER BY sequence
    LIMIT $limit;",
                ("$n", Now), ("$limit", batchSize));

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var seq = reader.GetInt64(0);
                var id = reader.GetString(1);
                var saleId = reader.GetString(2);
                var kind = reader.GetString(3);
                var protectedPayload = reader.GetString(4);
                var payloadHash = reader.GetString(5);
                var attempts = reader.GetInt32(6);

                string plain;
                try
                {
                    plain = _protector.Unprotect(protectedPayload);
                }
                catch
                {
                    // A payload that can't be read is not sent; the event waits in ERRO with backoff.
                    unreadable.Add((id, attempts));
                    continue;
                }

                // Attempts is the count from before this claim, and every backoff below is
                // computed from it.
                pendingItems.Add((seq, id, saleId, kind, plain, payloadHash, attempts));
            }

            // Backoff from the pre-claim attempts gives 5 s at 0 attempts and 40 s at 3. From 8
            // attempts upward the exponent stops growing, giving 1280 s.
            foreach (var item in unreadable)
                Sql.Run(connection, tx,
                    "UPDATE sync_events SET state='ERRO', attempts=attempts+1, next_attempt=$next, lease_until=0 WHERE id=$id;",
                    ("$next", Now + Backoff(item.Attempts)), ("$id", item.Id));

            // With nothing to send, metrics are still written (DEGRADED when a payload was unreadable,
            // else HEALTHY) and failure_count resets to 0.
            if (pendingItems.Count == 0)
            {
                UpdateMetrics(connection, tx, terminalId, 0, 0, unreadable.Count > 0 ? "DEGRADED" : "HEALTHY");
                tx.Commit();
                return new SyncBatchResult(0, 0, unreadable.Count, 0, 0, null);
            }

            // The minimum is taken over all open events, not just this batch. It cannot be null
            // here because the claimed rows are themselves open.
            oldestPendingTs = (long)Sql.Value(connection, tx,
                "SELECT MIN(created_at) FROM sync_events WHERE state IN ('PENDENTE','ERRO','SINCRONIZANDO');")!;

            // Marcar como SINCRONIZANDO com lease curta (90s)
            foreach (var item in pendingItems)
            {
                // attempts rises for every claimed event. A lease that lapses before the ack step
                // lets a later run reclaim the event.
                Sql.Run(connection, tx,
                    "UPDATE sync_events SET state='SINCRONIZANDO', attempts=attempts+1, lease_until=$l WHERE id=$id;",
                    ("$l", Now + 90), ("$id", item.Id));
            }

            // Committing here means no transaction stays open while the request is in flight.
            tx.Commit();
        }

        // Each item is stamped with the send time, and the stored hash travels unchanged.
        var batchItems = pendingItems.Select(p => new UpstreamEventItem(p.Id, p.Kind, p.Payload, p.PayloadHash, Now)).ToList();
        var batch = new UpstreamBatchPayload(terminalId, terminalId, companyId, branchId, batchItems);

        int confirmed = 0;
        int duplicates = 0;
        // failed starts at the unreadable count, so both the result and the health status include
        // those events.
        int failed = unreadable.Count;

        try
        {
            // Envia o lote em request unica
            var acks = await _transport.SendUpstreamBatchAsync(batch, token);
            // ToDictionary throws on a repeated EventId. That exception, like a transport failure,
            // lands in the catch below and puts the whole batch back in ERRO.
            var ackDict = acks.ToDictionary(a => a.EventId);

            // 3. Confirmar transiencias na base local
            using (var connection = _database.Open())
            {
                using var tx = connection.BeginTransaction();

                foreach (var item in pendingItems)
                {
                    // An event with no ack in the response falls to the final else and is treated
                    // as failed, the same as a transient error.
                    if (ackDict.TryGetValue(item.Id, out var ack))
                    {
                        if (ack.Status == "CONFIRMED" || ack.Status == "DUPLICATE_IGNORED")
                        {
                            if (ack.Status == "DUPLICATE_IGNORED") duplicates++;
                            else confirmed++;

                            // Both accepted statuses mark the event CONFIRMADO with its receipt.
                            // The outbox row is confirmed too, whether it is stored under the bare
                            // id or the "OUT-" form.
                            Sql.Run(connection, tx,
                                "UPDATE sync_events SET state='CONFIRMADO', receipt=$r, lease_until=0 WHERE id=$id;",
                                ("$r", ack.ReceiptId), ("$id", item.Id));

                            // Sincronizar estado de outbox
                            Sql.Run(connection, tx,
                                "UPDATE outbox SET state='confirmed' WHERE id=$id OR id=$outId;",
                                ("$id", item.Id), ("$outId", $"OUT-{item.Id}"));
                        }
                        else if (ack.Status == "CONFLICT")
                        {
                            // A conflict is logged for manual review and then retried with
                            // backoff. Each retry that conflicts again adds a new log row, because
                            // the row id is a fresh GUID.
                            failed++;
                            // Logar conflito na tabela de reconciliacao estruturada
                            Sql.Run(connection, tx, @"
    INSERT INTO sync_reconciliation_log(id, entity_type, entity_id, error_code, details, resolution, resolved_at, created_at)
    VALUES($id, $type, $eid, 'RECONCILIATION_CONFLICT', $det, 'PENDING_MANUAL_REVIEW', NULL, $now);",
                                ("$id", Guid.NewGuid().ToString()), ("$type", item.Kind),
                                ("$eid", item.Id), ("$det", ack.Message ?? "Conflito detectado pelo ERP"), ("$now", Now));

                            var backoff = Backoff(item.Attempts);
                            Sql.Run(connection, tx,
                                "UPDATE sync_events SET state='ERRO', next_attempt=$next, lease_until=0 WHERE id=$id;",
                                ("$next", Now + backoff), ("$id", item.Id));
                        }
                        else
                        {
                            failed++;
                            // Erro transiente: ajustar proxima tentativa com backoff exponencial
                            var backoff = Backoff(item.Attempts);
                            Sql.Run(connection, tx,
                                "UPDATE sync_events SET state='ERRO', next_attempt=$next, lease_until=0 WHERE id=$id;",
                                ("$next", Now + backoff), ("$id", item.Id));
                        }
                    }
                    else
                    {
                        // Nao retornado pelo servidor
                        failed++;
                        var backoff = Backoff(item.Attempts);
                        Sql.Run(connection, tx,
                            "UPDATE sync_events SET state='ERRO', next_attempt=$next, lease_until=0 WHERE id=$id;",
                            ("$next", Now + backoff), ("$id", item.Id));
                    }
                }

                // Recalcular metricas (Pending e Lag)
                var totalPending = GetPendingCount(connection, tx);
                // Example: if the oldest open event was created at 1000 and now is 1300, the lag
                // is 300. With nothing left open, the lag is 0.
                var lag = totalPending > 0 ? Math.Max(0, Now - oldestPendingTs) : 0;
                // Any failure gives DEGRADED, even with a short queue. Otherwise, more than 100
                // open events gives LAGGING.
                var health = failed > 0 ? "DEGRADED" : (totalPending > 100 ? "LAGGING" : "HEALTHY");
                // This uses the default success flag, so failure_count resets and last_success_at
                // moves even when some items failed.
                UpdateMetrics(connection, tx, terminalId, totalPending, lag, health);

                tx.Commit();

                // The result holds the items sent, the confirmed count, the failed count
                // (including unreadable events), the duplicates and the lag. The error is null.
                return new SyncBatchResult(pendingItems.Count, confirmed, failed, duplicates, lag, null);
            }
        }
        catch (Exception ex)
        {
            // Falha de rede / Timeout: marca como ERRO com backoff
            using (var connection = _database.Open())
            {
                using var tx = connection.BeginTransaction();

                foreach (var item in pendingItems)
                {
                    var backoff = Backoff(item.Attempts);
                    // Only rows still in SINCRONIZANDO are put back, so an event whose state has
                    // already moved keeps that state.
                    Sql.Run(connection, tx,
                        "UPDATE sync_events SET state='ERRO', next_attempt=$next, lease_until=0 WHERE id=$id AND state='SINCRONIZANDO';",
                        ("$next", Now + backoff), ("$id", item.Id));
                }

                var totalPending = GetPendingCount(connection, tx);
                // Unlike the success path, the lag is computed here even when nothing is left
                // open.
                var lag = Math.Max(0, Now - oldestPendingTs);
                // The failure flag keeps last_success_at unchanged, adds 1 to failure_count and
                // records OFFLINE.
                UpdateMetrics(connection, tx, terminalId, totalPending, lag, "OFFLINE", false);
                tx.Commit();

                // Every claimed item is reported as failed, plus the unreadable ones, with the
                // exception message as the error.
                return new SyncBatchResult(pendingItems.Count, 0, pendingItems.Count + unreadable.Count, 0, lag, ex.Message);
            }
        }
    }

    /// <summary>
    /// Sincroniza incrementalmente uma colecao do backend, aplicando os dados recebidos pela action informada e salvando o cursor.
    /// </summary>
    public async Task<int> SyncDownstreamResourceAsync(
        string companyId,
        string branchId,
        string resource,
        Action<string> applyResourceJsonAction,
        CancellationToken token = default)
    {
        // Stays null when no cursor row exists yet, and is passed to the transport as null.
        string? currentCursor = null;
        using (var connection = _database.Open())
        using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT cursor FROM sync_cursor WHERE company_id = @c AND branch_id = @b AND resource = @r;";
            cmd.Parameters.AddWithValue("@c", companyId);
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@r", resource);
            var res = cmd.ExecuteScalar();
            if (res != null && res != DBNull.Value) currentCursor = (string)res;
        }

        var (nextCursor, jsonBody) = await _transport.FetchDownstreamResourceAsync(companyId, branchId, resource, currentCursor, token);

        // A blank, "[]" or "{}" body is not applied, but the cursor below is still saved.
        if (!string.IsNullOrWhiteSpace(jsonBody) && jsonBody != "[]" && jsonBody != "{}")
        {
            applyResourceJsonAction(jsonBody);
        }

        // The cursor is stored only after the apply action returns. If the action throws, the old
        // cursor stays and the same page is fetched again. A crash between apply and save means
        // the action sees that page twice.
        using (var connection = _database.Open())
        {
            using var tx = connection.BeginTransaction();
            using var cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
    INSERT INTO sync_cursor(company_id, branch_id, resource, cursor)
    VALUES(@c, @b, @r, @cur)
    ON CONFLICT(company_id, branch_id, resource) DO UPDATE SET cursor = excluded.cursor;";
            cmd.Parameters.AddWithValue("@c", companyId);
            cmd.Parameters.AddWithValue("@b", branchId);
            cmd.Parameters.AddWithValue("@r", resource);
            cmd.Parameters.AddWithValue("@cur", nextCursor);
            cmd.ExecuteNonQuery();
            tx.Commit();
        }

        // Returns 1 whenever it completes, even for an empty page.
        return 1; // Pagina processada
    }

    /// <summary>
    /// Returns null for a terminal with no metrics row yet. last_sync_at and last_success_at may be
    /// NULL.
    /// </summary>
    public SyncMetricsRecord? GetMetrics(string terminalId)
    {
        using var connection = _database.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
    SELECT terminal_id, pending_count, last_sync_at, last_success_at, failure_count, replication_lag_seconds, health_status
    FROM sync_metrics WHERE terminal_id = @t;";
        cmd.Parameters.AddWithValue("@t", terminalId);

        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        return new SyncMetricsRecord(
            reader.GetString(0),
            reader.GetInt32(1),
            reader.IsDBNull(2) ? null : reader.GetInt64(2),
            reader.IsDBNull(3) ? null : reader.GetInt64(3),
            reader.GetInt32(4),
            reader.GetInt64(5),
            reader.GetString(6)
        );
    }

    /// <summary>Seconds until a failed event is tried again: 5 s doubled per attempt, at most an hour.</summary>
    private static int Backoff(int attempts) => Math.Min(3_600, 5 * (1 << Math.Min(attempts, 8)));

    /// <summary>
    /// Counts PENDENTE, ERRO and SINCRONIZANDO events. Passing the caller's transaction lets the
    /// count see that transaction's own updates.
    /// </summary>
    private static int GetPendingCount(SqliteConnection db, SqliteTransaction? tx)
    {
        using var cmd = db.CreateCommand();
        if (tx != null) cmd.Transaction = tx;
        cmd.CommandText = "SELECT COUNT(*) FROM sync_events WHERE state IN ('PENDENTE', 'ERRO', 'SINCRONIZANDO');";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private void UpdateMetrics(SqliteConnection db, SqliteTransaction tx, string terminalId, int pendingCount, long lag, string health, bool isSuccess = true)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
    INSERT INTO sync_metrics(
        terminal_id, pending_count, last_sync_at, last_success_at, failure_count, replication_lag_seconds, health_status
    ) VALUES(
        @t, @p, @now, @succ, @fail, @lag, @health
    )
    ON CONFLICT(terminal_id) DO UPDATE SET
        pending_count = excluded.pending_count,
        last_sync_at = excluded.last_sync_at,
        last_success_at = CASE WHEN @succ IS NOT NULL THEN excluded.last_success_at ELSE sync_metrics.last_success_at END,
        failure_count = CASE WHEN @isSucc = 1 THEN 0 ELSE sync_metrics.failure_count + 1 END,
        replication_lag_seconds = excluded.replication_lag_seconds,
        health_status = excluded.health_status;";
        cmd.Parameters.AddWithValue("@t", terminalId);
        cmd.Parameters.AddWithValue("@p", pendingCount);
        cmd.Parameters.AddWithValue("@now", Now);
        cmd.Parameters.AddWithValue("@succ", isSuccess ? (object)Now : DBNull.Value);
        cmd.Parameters.AddWithValue("@fail", isSuccess ? 0 : 1);
        cmd.Parameters.AddWithValue("@lag", lag);
        cmd.Parameters.AddWithValue("@health", health);
        cmd.Parameters.AddWithValue("@isSucc", isSuccess ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns reconciliation log rows whose resolved_at is still NULL, newest first.
    /// </summary>
    public List<ReconciliationConflictRecord> ListUnresolvedConflicts()
    {
        using var connection = _database.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
    SELECT id, entity_type, entity_id, error_code, details, resolution, resolved_at, created_at
    FROM sync_reconciliation_log
    WHERE resolved_at IS NULL
    ORDER BY created_at DESC;";
        using var reader = cmd.ExecuteReader();
        var results = new List<ReconciliationConflictRecord>();
        while (reader.Read())
        {
            results.Add(new ReconciliationConflictRecord(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5),
                reader.IsDBNull(6) ? null : reader.GetInt64(6),
                reader.GetInt64(7)
            ));
        }
        return results;
    }
}
