/*
 * Applies schema migration 8 inside a transaction the caller supplies and must commit or roll
 * back. It first checks schema_migrations for version 8; if that row is absent, it creates the
 * payment table, its lookup indexes and a per-branch provider configuration table, then records
 * the version.
 */
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Payments;

internal static class PaymentSchema
{
    // Migration 8
    public static void Apply(SqliteConnection db, SqliteTransaction tx)
    {
        using var cmd = db.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction unless
        // the command is assigned that transaction.
        cmd.Transaction = tx;

        cmd.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE version=8";
        // A nonzero count means the migration already ran, so a repeat call returns without
        // touching the schema.
        if ((long)cmd.ExecuteScalar()! != 0) return;

        // amount_cents must be positive, installments at least one, and status one of seven listed
        // text values; original_payment_id refers back into the same table.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS sale_payments_v2(
                id TEXT PRIMARY KEY,
                sale_id TEXT NOT NULL REFERENCES sales(id),
                terminal_id TEXT NOT NULL REFERENCES terminals(id),
                method TEXT NOT NULL,
                amount_cents INTEGER NOT NULL CHECK(amount_cents > 0),
                received_cents INTEGER NOT NULL CHECK(received_cents >= 0),
                change_cents INTEGER NOT NULL DEFAULT 0 CHECK(change_cents >= 0),
                installments INTEGER NOT NULL DEFAULT 1 CHECK(installments >= 1),
                status TEXT NOT NULL CHECK(status IN ('PENDING','AUTHORIZED','CONFIRMED','REJECTED','TIMEOUT','CANCELLED','REFUNDED')),
                nsu TEXT,
                authorization_code TEXT,
                provider_name TEXT,
                acquirer_name TEXT,
                card_brand TEXT,
                masked_card_number TEXT,
                external_txid TEXT,
                qr_code_payload TEXT,
                error_message TEXT,
                created_at INTEGER NOT NULL,
                confirmed_at INTEGER,
                original_payment_id TEXT REFERENCES sale_payments_v2(id)
            );

            CREATE INDEX IF NOT EXISTS idx_sale_payments_sale ON sale_payments_v2(sale_id);
            CREATE INDEX IF NOT EXISTS idx_sale_payments_nsu ON sale_payments_v2(nsu);
            CREATE INDEX IF NOT EXISTS idx_sale_payments_txid ON sale_payments_v2(external_txid);

            CREATE TABLE IF NOT EXISTS payment_providers_config(
                id TEXT PRIMARY KEY,
                company_id TEXT NOT NULL REFERENCES companies(id),
                branch_id TEXT NOT NULL REFERENCES branches(id),
                provider_type TEXT NOT NULL,
                provider_name TEXT NOT NULL,
                is_enabled INTEGER NOT NULL DEFAULT 1,
                protected_credentials TEXT NOT NULL,
                created_at INTEGER NOT NULL
            );

            INSERT INTO schema_migrations VALUES(8, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
            """;
        // All statements run in one call and the migration row is inserted last, so a failing
        // earlier statement throws before the version is recorded.
        cmd.ExecuteNonQuery();
    }
}
