/*
 * Creates the catalog tables and indexes as schema migration 4, inside a transaction the caller
 * supplies. Products are keyed by id, company and branch together, so the same product id can
 * exist in several branches, and barcodes and prices point back to that three-part key. Scale
 * settings and sync state hold one row per company and branch. The companies, branches and
 * schema_migrations tables must already exist.
 */
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Catalog;

internal static class CatalogSchema
{
    public static void Apply(SqliteConnection db, SqliteTransaction tx)
    {
        using var c=db.CreateCommand();c.Transaction=tx;
        // The migration counts as applied once a version 4 row exists, and returning early keeps a
        // second call from running the script again.
        c.CommandText=@"SELECT COUNT(*) FROM schema_migrations WHERE version=4";
        if((long)c.ExecuteScalar()!=0)return;
        // Each statement uses IF NOT EXISTS, and the version row is inserted last in the same
        // script on the same transaction, so if the caller rolls back, the tables and the version
        // mark are undone together. Prices are stored as positive whole cents, so the CHECK
        // refuses a zero price.
        c.CommandText=@"CREATE TABLE IF NOT EXISTS catalog_products(
    id TEXT NOT NULL,
    company_id TEXT NOT NULL REFERENCES companies(id),
    branch_id TEXT NOT NULL REFERENCES branches(id),
    description TEXT NOT NULL,
    short_description TEXT,
    section TEXT NOT NULL DEFAULT 'Geral',
    primary_unit TEXT NOT NULL DEFAULT 'UN',
    is_weighed INTEGER NOT NULL DEFAULT 0,
    allow_fractional INTEGER NOT NULL DEFAULT 0,
    is_blocked INTEGER NOT NULL DEFAULT 0,
    requires_batch_expiry INTEGER NOT NULL DEFAULT 0,
    info_stock_quantity REAL NOT NULL DEFAULT 0.0,
    created_at INTEGER NOT NULL,
    updated_at INTEGER NOT NULL,
    PRIMARY KEY(id, company_id, branch_id)
);

CREATE TABLE IF NOT EXISTS catalog_barcodes(
    barcode TEXT NOT NULL,
    product_id TEXT NOT NULL,
    company_id TEXT NOT NULL,
    branch_id TEXT NOT NULL,
    unit TEXT NOT NULL,
    multiplier REAL NOT NULL DEFAULT 1.0,
    is_plu INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY(barcode, company_id, branch_id),
    FOREIGN KEY(product_id, company_id, branch_id) REFERENCES catalog_products(id, company_id, branch_id)
);

CREATE TABLE IF NOT EXISTS catalog_prices(
    id TEXT PRIMARY KEY,
    product_id TEXT NOT NULL,
    company_id TEXT NOT NULL,
    branch_id TEXT NOT NULL,
    unit TEXT NOT NULL,
    price_cents INTEGER NOT NULL CHECK(price_cents > 0),
    min_quantity REAL NOT NULL DEFAULT 1.0,
    valid_from INTEGER NOT NULL DEFAULT 0,
    valid_until INTEGER NOT NULL DEFAULT 0,
    price_table_version TEXT NOT NULL DEFAULT '1.0',
    is_active INTEGER NOT NULL DEFAULT 1,
    FOREIGN KEY(product_id, company_id, branch_id) REFERENCES catalog_products(id, company_id, branch_id)
);

CREATE TABLE IF NOT EXISTS catalog_scale_configs(
    company_id TEXT NOT NULL,
    branch_id TEXT NOT NULL,
    prefix TEXT NOT NULL DEFAULT '2',
    item_code_length INTEGER NOT NULL DEFAULT 5,
    embedded_type TEXT NOT NULL DEFAULT 'PRICE',
    weight_divisor REAL NOT NULL DEFAULT 1000.0,
    PRIMARY KEY(company_id, branch_id)
);

CREATE TABLE IF NOT EXISTS catalog_sync_state(
    company_id TEXT NOT NULL,
    branch_id TEXT NOT NULL,
    last_sync_timestamp INTEGER NOT NULL,
    price_table_version TEXT NOT NULL,
    item_count INTEGER NOT NULL,
    PRIMARY KEY(company_id, branch_id)
);

CREATE INDEX IF NOT EXISTS idx_cat_products_lookup ON catalog_products(company_id, branch_id, id);
CREATE INDEX IF NOT EXISTS idx_cat_products_desc ON catalog_products(company_id, branch_id, description);
CREATE INDEX IF NOT EXISTS idx_cat_barcodes_lookup ON catalog_barcodes(company_id, branch_id, barcode);
CREATE INDEX IF NOT EXISTS idx_cat_barcodes_prod ON catalog_barcodes(company_id, branch_id, product_id);
CREATE INDEX IF NOT EXISTS idx_cat_prices_lookup ON catalog_prices(company_id, branch_id, product_id, is_active, valid_until);

INSERT INTO schema_migrations VALUES(4, strftime('%Y-%m-%dT%H:%M:%fZ','now'));";
        // Every statement in the script runs in this one call.
        c.ExecuteNonQuery();
    }
}
