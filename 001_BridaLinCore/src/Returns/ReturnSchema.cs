/*
 * Creates the tables and indexes for sale returns, returned items, customer credits and reversal
 * events as schema migration 11. Apply checks schema_migrations for version 11 and returns early
 * if found; otherwise it runs one batch that creates everything and inserts the version row. Both
 * steps run on the caller's transaction, so the caller commits or rolls back the schema and its
 * marker together.
 */
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Returns;

internal static class ReturnSchema
{
    public static void Apply(SqliteConnection db, SqliteTransaction tx)
    {
        using var q = db.CreateCommand();
        // Microsoft.Data.Sqlite refuses to run a command on a connection with an open transaction
        // unless the command is attached to that transaction.
        q.Transaction = tx;
        q.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE version=11";
        // SQLite returns COUNT(*) as a 64-bit integer, so the cast to long holds; any nonzero
        // count means this migration already ran.
        if ((long)q.ExecuteScalar()! != 0) return;

        // IF NOT EXISTS lets the batch succeed even when some tables exist without the version
        // row; the final INSERT supplies two values, so schema_migrations must accept exactly
        // those.
        q.CommandText = """
        CREATE TABLE IF NOT EXISTS sale_returns(
            id TEXT PRIMARY KEY,
            original_sale_id TEXT NOT NULL REFERENCES sales(id),
            branch_id TEXT NOT NULL,
            terminal_id TEXT NOT NULL REFERENCES terminals(id),
            shift_id TEXT NOT NULL,
            operator_id TEXT NOT NULL,
            supervisor_id TEXT,
            return_type TEXT NOT NULL,
            reason TEXT NOT NULL,
            total_returned_cents INTEGER NOT NULL,
            refund_method TEXT NOT NULL,
            customer_document TEXT,
            status TEXT NOT NULL,
            created_at INTEGER NOT NULL
        );

        CREATE TABLE IF NOT EXISTS sale_return_items(
            id TEXT PRIMARY KEY,
            return_id TEXT NOT NULL REFERENCES sale_returns(id),
            sale_item_id TEXT NOT NULL,
            product_id TEXT NOT NULL,
            quantity_returned REAL NOT NULL,
            unit_price_cents INTEGER NOT NULL,
            discount_cents INTEGER NOT NULL,
            refund_amount_cents INTEGER NOT NULL
        );

        CREATE TABLE IF NOT EXISTS customer_credits(
            id TEXT PRIMARY KEY,
            code TEXT UNIQUE NOT NULL,
            return_id TEXT REFERENCES sale_returns(id),
            customer_document TEXT,
            amount_cents INTEGER NOT NULL,
            remaining_cents INTEGER NOT NULL,
            expires_at INTEGER NOT NULL,
            status TEXT NOT NULL,
            created_at INTEGER NOT NULL
        );

        CREATE TABLE IF NOT EXISTS reversal_events(
            id TEXT PRIMARY KEY,
            sale_id TEXT NOT NULL,
            target_type TEXT NOT NULL,
            target_id TEXT NOT NULL,
            amount_cents INTEGER NOT NULL,
            reason TEXT NOT NULL,
            operator_id TEXT NOT NULL,
            supervisor_id TEXT,
            created_at INTEGER NOT NULL
        );

        CREATE INDEX IF NOT EXISTS idx_returns_original ON sale_returns(original_sale_id);
        CREATE INDEX IF NOT EXISTS idx_credits_code ON customer_credits(code);
        CREATE INDEX IF NOT EXISTS idx_reversals_sale ON reversal_events(sale_id);

        INSERT INTO schema_migrations VALUES(11, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
        """;
        q.ExecuteNonQuery();
    }
}
