/*
 * Creates the cash shift, cash movement, closing declaration and shift sync event tables with
 * their indexes as schema migration 6, inside a transaction the caller supplies. A row for version
 * 6 in schema_migrations guards the script, so it runs once, and the same script inserts that row.
 * The schema_migrations table must already exist, or the guard query fails.
 */
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Finance;

internal static class FinanceSchema
{
    public static void Apply(SqliteConnection db, SqliteTransaction tx)
    {
        // Binding the command to the caller's transaction keeps the check, the tables and the
        // version row together, so a rollback by the caller undoes all of them.
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE version=6";
        // COUNT(*) comes back as a 64-bit integer, hence the cast to long; a nonzero count means
        // version 6 is recorded, and the method returns without touching the schema.
        if ((long)cmd.ExecuteScalar()! != 0) return;
        // IF NOT EXISTS lets the script succeed when tables exist but no version row does. Money
        // is kept as integer cents. The sync queue's AUTOINCREMENT sequence sets its order, and
        // its index follows state, then next_attempt, then sequence.
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS cash_shifts_v2(
    id TEXT PRIMARY KEY,
    terminal_id TEXT NOT NULL REFERENCES terminals(id),
    company_id TEXT NOT NULL REFERENCES companies(id),
    branch_id TEXT NOT NULL REFERENCES branches(id),
    operator_id TEXT NOT NULL,
    opened_at INTEGER NOT NULL,
    initial_fund_cents INTEGER NOT NULL,
    closed_at INTEGER,
    closed_by_user_id TEXT,
    closing_summary_json TEXT,
    status TEXT NOT NULL CHECK(status IN ('OPEN','CLOSED','REOPENED'))
);

CREATE TABLE IF NOT EXISTS cash_movements_v2(
    id TEXT PRIMARY KEY,
    shift_id TEXT NOT NULL REFERENCES cash_shifts_v2(id),
    terminal_id TEXT NOT NULL REFERENCES terminals(id),
    operator_id TEXT NOT NULL,
    movement_type TEXT NOT NULL CHECK(movement_type IN ('ABERTURA','SUPRIMENTO','SANGRIA','VENDA','AJUSTE')),
    payment_method TEXT NOT NULL,
    amount_cents INTEGER NOT NULL,
    reason TEXT NOT NULL,
    supervisor_auth_id TEXT,
    created_at INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS cash_closing_declarations(
    id TEXT PRIMARY KEY,
    shift_id TEXT NOT NULL REFERENCES cash_shifts_v2(id),
    payment_method TEXT NOT NULL,
    expected_cents INTEGER NOT NULL,
    declared_cents INTEGER NOT NULL,
    difference_cents INTEGER NOT NULL,
    justification TEXT,
    declared_at INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS shift_sync_events(
    sequence INTEGER PRIMARY KEY AUTOINCREMENT,
    id TEXT UNIQUE NOT NULL,
    shift_id TEXT NOT NULL REFERENCES cash_shifts_v2(id),
    kind TEXT NOT NULL,
    payload TEXT NOT NULL,
    payload_hash TEXT NOT NULL,
    state TEXT NOT NULL DEFAULT 'PENDENTE' CHECK(state IN ('PENDENTE','SINCRONIZANDO','ERRO','CONFIRMADO')),
    attempts INTEGER NOT NULL DEFAULT 0,
    next_attempt INTEGER NOT NULL DEFAULT 0,
    created_at INTEGER NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_shifts_v2_status ON cash_shifts_v2(terminal_id, status);
CREATE INDEX IF NOT EXISTS idx_movements_v2_shift ON cash_movements_v2(shift_id, movement_type);
CREATE INDEX IF NOT EXISTS idx_shift_sync ON shift_sync_events(state, next_attempt, sequence);

INSERT INTO schema_migrations VALUES(6, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
""";
        // The final INSERT supplies two values, so schema_migrations must have exactly two
        // columns: the version and an ISO-8601 UTC timestamp.
        cmd.ExecuteNonQuery();
    }
}
