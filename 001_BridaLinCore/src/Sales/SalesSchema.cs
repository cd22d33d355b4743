/*
 * Applies schema migration version 5, which adds the table holding suspended sale snapshots and
 * the per-terminal shortcut configuration.
 */
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Sales;

/// <summary>
/// Schema de migração para o Fluxo de Vendas.
/// Adiciona tabelas de persistência de vendas suspensas e atalhos de venda rápida por terminal.
/// </summary>
internal static class SalesSchema
{
    public static void Apply(SqliteConnection db, SqliteTransaction tx)
    {
        using var exists = db.CreateCommand();
        exists.Transaction = tx;
        exists.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE version=5";
        // Once the version 5 marker row exists, the method does nothing, so it is safe to call on
        // every start.
        if ((long)exists.ExecuteScalar()! != 0) return;

        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // The tables, the index and the marker row are written inside the caller's transaction, so
        // they are committed together. The index on terminal and suspension time serves the
        // listing query, which filters by terminal and sorts by time. The shortcut table allows
        // one row per terminal.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS suspended_sales(
                id TEXT PRIMARY KEY,
                terminal_id TEXT NOT NULL REFERENCES terminals(id),
                company_id TEXT NOT NULL REFERENCES companies(id),
                branch_id TEXT NOT NULL REFERENCES branches(id),
                operator_id TEXT NOT NULL,
                customer_doc TEXT,
                payload_json TEXT NOT NULL,
                total_cents INTEGER NOT NULL,
                item_count INTEGER NOT NULL,
                suspended_at INTEGER NOT NULL
            );

            CREATE TABLE IF NOT EXISTS sale_shortcuts_config(
                terminal_id TEXT PRIMARY KEY REFERENCES terminals(id),
                shortcuts_json TEXT NOT NULL,
                updated_at INTEGER NOT NULL
            );

            CREATE INDEX IF NOT EXISTS idx_suspended_terminal ON suspended_sales(terminal_id, suspended_at);

            INSERT INTO schema_migrations VALUES(5, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
            """;
        cmd.ExecuteNonQuery();
    }
}
