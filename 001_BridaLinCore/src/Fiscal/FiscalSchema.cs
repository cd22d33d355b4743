/*
 * Applies schema migration 9, which adds the fiscal profile, invoice and event-log tables and the
 * invoice indexes, inside a transaction supplied by the caller. It skips all work when
 * schema_migrations already holds version 9. Otherwise it runs every statement as one command and
 * then records version 9, so committing or rolling back all of it is left to the caller's
 * transaction.
 */
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Fiscal;

internal static class FiscalSchema
{
    public static void Apply(SqliteConnection db, SqliteTransaction tx)
    {
        using var cmd = db.CreateCommand();
        // Microsoft.Data.Sqlite requires a command to carry the connection's active transaction,
        // so this assignment cannot be dropped while tx is open.
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE version=9";
        // SQLite returns COUNT as a 64-bit integer, hence the cast to long. A non-zero count makes
        // repeated calls do nothing.
        if ((long)cmd.ExecuteScalar()! != 0) return;
        // IF NOT EXISTS on every table and index keeps the script from failing on objects that
        // already exist. The final INSERT stamps the version with the current UTC time in ISO-8601
        // form with fractional seconds.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS fiscal_profiles(
    id TEXT PRIMARY KEY,
    company_id TEXT NOT NULL REFERENCES companies(id),
    branch_id TEXT NOT NULL REFERENCES branches(id),
    terminal_id TEXT NOT NULL,
    legal_name TEXT NOT NULL,
    trade_name TEXT NOT NULL,
    cnpj TEXT NOT NULL,
    state_registration TEXT NOT NULL,
    municipal_registration TEXT,
    state_uf TEXT NOT NULL,
    state_code_ibge INTEGER NOT NULL,
    city_code_ibge INTEGER NOT NULL,
    street TEXT NOT NULL,
    number TEXT NOT NULL,
    district TEXT,
    postal_code TEXT NOT NULL,
    tax_regime_crt INTEGER NOT NULL DEFAULT 1,
    environment INTEGER NOT NULL DEFAULT 2,
    csc_token_id TEXT NOT NULL,
    csc_token_value TEXT NOT NULL,
    allocated_series INTEGER NOT NULL,
    next_invoice_number INTEGER NOT NULL DEFAULT 1,
    created_at INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS fiscal_invoices(
    id TEXT PRIMARY KEY,
    sale_id TEXT NOT NULL REFERENCES sales(id),
    terminal_id TEXT NOT NULL REFERENCES terminals(id),
    access_key TEXT NOT NULL UNIQUE,
    model INTEGER NOT NULL DEFAULT 65,
    series INTEGER NOT NULL,
    invoice_number INTEGER NOT NULL,
    issue_mode INTEGER NOT NULL,
    status TEXT NOT NULL,
    xml_content TEXT NOT NULL,
    digest_value TEXT NOT NULL,
    qr_code_url TEXT NOT NULL,
    protocol_number TEXT,
    contingency_reason TEXT,
    issued_at INTEGER NOT NULL,
    authorized_at INTEGER,
    cancelled_at INTEGER,
    created_at INTEGER NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_fiscal_invoices_sale ON fiscal_invoices(sale_id);
CREATE INDEX IF NOT EXISTS idx_fiscal_invoices_key ON fiscal_invoices(access_key);
CREATE INDEX IF NOT EXISTS idx_fiscal_invoices_status ON fiscal_invoices(status);

CREATE TABLE IF NOT EXISTS fiscal_events_log(
    id TEXT PRIMARY KEY,
    invoice_id TEXT NOT NULL REFERENCES fiscal_invoices(id),
    event_type TEXT NOT NULL,
    status_code INTEGER,
    status_message TEXT NOT NULL,
    protocol_number TEXT,
    payload_xml TEXT,
    created_at INTEGER NOT NULL
);

INSERT INTO schema_migrations VALUES(9, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));";
        // One call runs all the statements in order, so a failure in any of them leaves the
        // version row unwritten.
        cmd.ExecuteNonQuery();
    }
}
