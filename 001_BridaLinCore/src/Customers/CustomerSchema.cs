/*
 * Applies migration 12 inside the caller's transaction. It counts schema_migrations rows for
 * version 12 and returns at once if any exist. Otherwise one script creates the customer,
 * sales-order, order-item and receivable-title tables with their indexes, then records version 12.
 * The check, the tables and the version row share the transaction, so they commit or roll back
 * together. schema_migrations must already exist and, since the INSERT names no columns, take
 * exactly a version and a timestamp.
 */
namespace BridaLin.Core.Customers;

using Microsoft.Data.Sqlite;

internal static class CustomerSchema
{
    public static void Apply(SqliteConnection db, SqliteTransaction tx)
    {
        using var check = db.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction unless
        // that transaction is assigned, so both commands are bound to tx.
        check.Transaction = tx;
        check.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE version=12";
        // SQLite returns COUNT(*) as a long; any nonzero count means the migration already ran.
        if ((long)check.ExecuteScalar()! != 0) return;

        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Money is kept as integer cents; only item quantity is REAL. IF NOT EXISTS lets the
        // script pass when a table already exists without the version row.
        cmd.CommandText = """
CREATE TABLE IF NOT EXISTS customers(
    id TEXT PRIMARY KEY,
    company_id TEXT NOT NULL REFERENCES companies(id),
    branch_id TEXT NOT NULL REFERENCES branches(id),
    name TEXT NOT NULL,
    document_cpf_cnpj TEXT UNIQUE NOT NULL,
    phone TEXT,
    email TEXT,
    address TEXT,
    credit_limit_cents INTEGER NOT NULL DEFAULT 0,
    used_credit_cents INTEGER NOT NULL DEFAULT 0,
    is_blocked INTEGER NOT NULL DEFAULT 0,
    block_reason TEXT,
    loyalty_points INTEGER NOT NULL DEFAULT 0,
    updated_at INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS sales_orders(
    id TEXT PRIMARY KEY,
    order_number TEXT UNIQUE NOT NULL,
    company_id TEXT NOT NULL REFERENCES companies(id),
    branch_id TEXT NOT NULL REFERENCES branches(id),
    customer_id TEXT REFERENCES customers(id),
    customer_name TEXT NOT NULL,
    customer_document TEXT,
    status TEXT NOT NULL,
    gross_cents INTEGER NOT NULL,
    discount_cents INTEGER NOT NULL,
    net_cents INTEGER NOT NULL,
    billed_sale_id TEXT,
    created_at INTEGER NOT NULL,
    billed_at INTEGER
);

CREATE TABLE IF NOT EXISTS sales_order_items(
    id TEXT PRIMARY KEY,
    order_id TEXT NOT NULL REFERENCES sales_orders(id),
    product_id TEXT NOT NULL,
    description TEXT NOT NULL,
    quantity REAL NOT NULL,
    unit_price_cents INTEGER NOT NULL,
    discount_cents INTEGER NOT NULL,
    total_cents INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS customer_receivable_titles(
    id TEXT PRIMARY KEY,
    customer_id TEXT NOT NULL REFERENCES customers(id),
    sale_id TEXT NOT NULL REFERENCES sales(id),
    installment_number INTEGER NOT NULL,
    total_installments INTEGER NOT NULL,
    amount_cents INTEGER NOT NULL,
    due_date TEXT NOT NULL,
    status TEXT NOT NULL DEFAULT 'OPEN',
    paid_at INTEGER,
    created_at INTEGER NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_customers_doc ON customers(document_cpf_cnpj);
CREATE INDEX IF NOT EXISTS idx_orders_number ON sales_orders(order_number);
CREATE INDEX IF NOT EXISTS idx_orders_status ON sales_orders(status);
CREATE INDEX IF NOT EXISTS idx_titles_cust ON customer_receivable_titles(customer_id, status);

INSERT INTO schema_migrations VALUES(12, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'));
""";
        cmd.ExecuteNonQuery();
    }
}
