/*
 * Creates the peripheral tables (device configs per terminal and an action log) as schema
 * migration 10. The caller's connection and transaction are used throughout, so the tables, the
 * index and the migration marker commit or roll back together.
 */
using Microsoft.Data.Sqlite;
using BridaLin.Core.Offline;

namespace BridaLin.Core.Peripherals;

internal static class PeripheralSchema
{
    /// <summary>
    /// Expects the schema_migrations table to exist, since the check query reads it before anything
    /// is created.
    /// </summary>
    public static void Apply(SqliteConnection db, SqliteTransaction tx)
    {
        using var check = db.CreateCommand();
        check.Transaction = tx;
        check.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE version=10";
        // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long; a nonzero count
        // means version 10 is already recorded, so a second call does nothing.
        if ((long)check.ExecuteScalar()! != 0) return;

        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // All statements run from one command text; the closing INSERT gives only a version and an
        // ISO-8601 UTC timestamp, so schema_migrations must have exactly those two columns in that
        // order.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS peripheral_configs(
                id TEXT PRIMARY KEY,
                terminal_id TEXT NOT NULL REFERENCES terminals(id),
                peripheral_type TEXT NOT NULL,
                device_name TEXT NOT NULL,
                brand TEXT NOT NULL,
                model TEXT NOT NULL,
                port_type TEXT NOT NULL,
                port_name TEXT NOT NULL,
                baud_rate INTEGER NOT NULL DEFAULT 9600,
                data_bits INTEGER NOT NULL DEFAULT 8,
                parity TEXT NOT NULL DEFAULT 'None',
                stop_bits INTEGER NOT NULL DEFAULT 1,
                paper_width_cols INTEGER NOT NULL DEFAULT 48,
                auto_cut_paper INTEGER NOT NULL DEFAULT 1,
                auto_open_drawer INTEGER NOT NULL DEFAULT 1,
                is_enabled INTEGER NOT NULL DEFAULT 1,
                created_at INTEGER NOT NULL
            );

            CREATE TABLE IF NOT EXISTS peripheral_logs(
                id TEXT PRIMARY KEY,
                terminal_id TEXT NOT NULL REFERENCES terminals(id),
                peripheral_type TEXT NOT NULL,
                action TEXT NOT NULL,
                success INTEGER NOT NULL,
                details TEXT,
                created_at INTEGER NOT NULL
            );

            CREATE INDEX IF NOT EXISTS idx_peripheral_configs_term ON peripheral_configs(terminal_id, peripheral_type);

            INSERT INTO schema_migrations VALUES(10, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
            """;
        cmd.ExecuteNonQuery();
    }
}
