/*
 * Adds the sync metrics, reconciliation log and inbox deduplication tables as migration 13.
 * Everything runs inside the caller's transaction, so the tables and the version row commit or
 * roll back with the caller's other work.
 */
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Sync;

/// <summary>
/// Schema fisico para a camada avancada de sincronizacao, filas, metricas e reconciliacao.
/// </summary>
internal static class SyncSchema
{
    public static void Apply(SqliteConnection db, SqliteTransaction tx)
    {
        using var probe = db.CreateCommand();
        probe.Transaction = tx;
        probe.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE version=13";
        // Once version 13 is recorded, the method does nothing. schema_migrations must already
        // exist, or this query fails.
        if ((long)probe.ExecuteScalar()! != 0) return;

        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // IF NOT EXISTS lets the script run over tables that already exist. The closing INSERT
        // supplies exactly two values: the version and an ISO UTC timestamp with milliseconds.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS sync_metrics(
    terminal_id TEXT PRIMARY KEY REFERENCES terminals(id),
    pending_count INTEGER NOT NULL DEFAULT 0,
    last_sync_at INTEGER,
    last_success_at INTEGER,
    failure_count INTEGER NOT NULL DEFAULT 0,
    replication_lag_seconds INTEGER NOT NULL DEFAULT 0,
    health_status TEXT NOT NULL DEFAULT 'IDLE'
);

CREATE TABLE IF NOT EXISTS sync_reconciliation_log(
    id TEXT PRIMARY KEY,
    entity_type TEXT NOT NULL,
    entity_id TEXT NOT NULL,
    error_code TEXT NOT NULL,
    details TEXT,
    resolution TEXT,
    resolved_at INTEGER,
    created_at INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS inbox_deduplication(
    event_id TEXT PRIMARY KEY,
    source_terminal_id TEXT NOT NULL,
    received_at INTEGER NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_reconciliation_entity ON sync_reconciliation_log(entity_type, entity_id);

INSERT INTO schema_migrations VALUES(13, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));";
        cmd.ExecuteNonQuery();
    }
}
