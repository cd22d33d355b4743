/*
 * Opens the point-of-sale SQLite database and builds its schema. Every caller gets a fresh open
 * connection from Open and must dispose it; foreign key enforcement is switched on for each one
 * through the connection string. Migrate runs in one transaction. Version 1 creates the base
 * tables, version 2 creates the one-row device identity and a matching terminals row, and then
 * each context schema applies its own tables in a fixed order. Identity reads the key that version
 * 2 stored and fails with a clear message when Migrate has not run.
 */
using Microsoft.Data.Sqlite;
using BridaLin.Core.Access;
using BridaLin.Core.Catalog;
using BridaLin.Core.Customers;
using BridaLin.Core.Finance;
using BridaLin.Core.Fiscal;
using BridaLin.Core.Payments;
using BridaLin.Core.Peripherals;
using BridaLin.Core.Promotions;
using BridaLin.Core.Returns;
using BridaLin.Core.Sales;
using BridaLin.Core.Sync;

namespace BridaLin.Core.Storage;

/// <summary>Identidade deste computador, criada uma vez pelo Migrate.</summary>
public sealed record LocalIdentity(string DeviceKey);

/// <summary>
/// Banco SQLite local do PDV. Open devolve uma conexao ja aberta que o chamador descarta.
/// </summary>
public sealed class LocalDatabase
{
    /// <summary>
    /// Built once in the constructor and reused by every Open.
    /// </summary>
    private readonly string connectionString;

    public LocalDatabase(string path)
    {
        // With ForeignKeys set, Microsoft.Data.Sqlite turns on foreign_keys for each opened
        // connection. Inserts into sales, cash_shifts, products and prices then fail unless their
        // terminal_id exists in terminals.
        connectionString = new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true }.ToString();
    }

    public SqliteConnection Open()
    {
        // A new connection object is created for each call; this class keeps none of them.
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Versoes 1 e 2 sao as tabelas-base (terminais, vendas, fila) e a identidade local; 3 a 13
    /// sao os schemas de cada contexto. Tudo numa transacao; rodar de novo nao muda nada.
    /// </summary>
    public void Migrate()
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        // The table is created before it is counted, so the first run on an empty file gets 0
        // instead of a missing-table error. ExecuteScalar yields the COUNT because CREATE TABLE
        // returns no rows.
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS schema_migrations(version INTEGER PRIMARY KEY, applied_at TEXT NOT NULL);" +
                          "SELECT COUNT(*) FROM schema_migrations WHERE version=1";
        // Each version is applied only when its row is absent, so a second Migrate skips it.
        if ((long)cmd.ExecuteScalar()! == 0)
        {
            // Money columns hold integer cents and most times are Unix seconds; outbox.created_at
            // and schema_migrations.applied_at hold text instead.
            cmd.CommandText = """
                CREATE TABLE IF NOT EXISTS terminals(
                    id TEXT PRIMARY KEY,
                    company_id TEXT,
                    branch_id TEXT,
                    created_at INTEGER NOT NULL DEFAULT (strftime('%s','now'))
                );

                CREATE TABLE IF NOT EXISTS sales(
                    id TEXT PRIMARY KEY,
                    terminal_id TEXT NOT NULL REFERENCES terminals(id),
                    shift_id TEXT NOT NULL,
                    operator_id TEXT NOT NULL,
                    total_cents INTEGER NOT NULL,
                    created_at INTEGER NOT NULL
                );

                CREATE TABLE IF NOT EXISTS sale_items(
                    sale_id TEXT NOT NULL REFERENCES sales(id),
                    line INTEGER NOT NULL,
                    product_id TEXT NOT NULL,
                    quantity REAL NOT NULL,
                    unit_cents INTEGER NOT NULL,
                    PRIMARY KEY(sale_id, line)
                );

                CREATE TABLE IF NOT EXISTS payments(
                    id TEXT PRIMARY KEY,
                    sale_id TEXT NOT NULL REFERENCES sales(id),
                    method TEXT NOT NULL,
                    amount_cents INTEGER NOT NULL
                );

                CREATE TABLE IF NOT EXISTS cash_shifts(
                    id TEXT PRIMARY KEY,
                    terminal_id TEXT NOT NULL REFERENCES terminals(id),
                    operator_id TEXT NOT NULL,
                    opened_at INTEGER NOT NULL,
                    closed_at INTEGER
                );

                CREATE TABLE IF NOT EXISTS products(
                    id TEXT NOT NULL,
                    terminal_id TEXT NOT NULL REFERENCES terminals(id),
                    description TEXT NOT NULL,
                    expires_at INTEGER NOT NULL,
                    PRIMARY KEY(id, terminal_id)
                );

                CREATE TABLE IF NOT EXISTS prices(
                    product_id TEXT NOT NULL,
                    terminal_id TEXT NOT NULL REFERENCES terminals(id),
                    cents INTEGER NOT NULL,
                    expires_at INTEGER NOT NULL,
                    PRIMARY KEY(product_id, terminal_id)
                );

                CREATE TABLE IF NOT EXISTS sync_events(
                    sequence INTEGER PRIMARY KEY AUTOINCREMENT,
                    id TEXT NOT NULL UNIQUE,
                    sale_id TEXT NOT NULL,
                    kind TEXT NOT NULL,
                    protected_payload TEXT NOT NULL,
                    payload_hash TEXT NOT NULL,
                    state TEXT NOT NULL DEFAULT 'PENDENTE',
                    attempts INTEGER NOT NULL DEFAULT 0,
                    next_attempt INTEGER NOT NULL DEFAULT 0,
                    lease_until INTEGER NOT NULL DEFAULT 0,
                    depends_on TEXT,
                    receipt TEXT,
                    created_at INTEGER NOT NULL
                );

                CREATE TABLE IF NOT EXISTS sync_cursor(
                    company_id TEXT NOT NULL,
                    branch_id TEXT NOT NULL,
                    resource TEXT NOT NULL,
                    cursor TEXT,
                    UNIQUE(company_id, branch_id, resource)
                );

                CREATE TABLE IF NOT EXISTS outbox(
                    id TEXT PRIMARY KEY,
                    company_id TEXT NOT NULL,
                    branch_id TEXT NOT NULL,
                    terminal_id TEXT NOT NULL,
                    kind TEXT NOT NULL,
                    payload TEXT NOT NULL,
                    state TEXT NOT NULL,
                    attempts INTEGER NOT NULL DEFAULT 0,
                    created_at TEXT NOT NULL
                );

                CREATE INDEX IF NOT EXISTS idx_sync_events_state ON sync_events(state, next_attempt);

                INSERT INTO schema_migrations VALUES(1, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
                """;
            // The version 1 marker row is inserted by the same batch, so the tables and their
            // marker commit together.
            cmd.ExecuteNonQuery();
        }

        cmd.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE version=2";
        if ((long)cmd.ExecuteScalar()! == 0)
        {
            // A identidade nasce uma vez; o terminal local tem o mesmo id, para as tabelas que
            // referenciam terminals(id).
            var key = Guid.NewGuid().ToString();
            // INSERT OR IGNORE keeps this step from failing if a terminals row with that id
            // already exists. The CHECK on local_identity allows only the row with id 1.
            Offline.Sql.Run(db, tx, """
                CREATE TABLE IF NOT EXISTS local_identity(
                    id INTEGER PRIMARY KEY CHECK(id = 1),
                    device_key TEXT NOT NULL,
                    created_at INTEGER NOT NULL
                );
                INSERT INTO local_identity VALUES(1, $key, strftime('%s','now'));
                INSERT OR IGNORE INTO terminals(id) VALUES($key);
                INSERT INTO schema_migrations VALUES(2, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
                """, ("$key", key));
        }

        // The context schemas run after versions 1 and 2, in this order and inside the same
        // transaction. If any of them throws, Commit is never reached, and the whole migration,
        // including a newly created identity, is rolled back when the transaction is disposed.
        AccessSchema.Apply(db, tx);
        CatalogSchema.Apply(db, tx);
        SalesSchema.Apply(db, tx);
        FinanceSchema.Apply(db, tx);
        PromotionSchema.Apply(db, tx);
        PaymentSchema.Apply(db, tx);
        FiscalSchema.Apply(db, tx);
        PeripheralSchema.Apply(db, tx);
        ReturnSchema.Apply(db, tx);
        CustomerSchema.Apply(db, tx);
        SyncSchema.Apply(db, tx);
        tx.Commit();
    }

    public LocalIdentity Identity()
    {
        using var db = Open();
        // The table check comes first so that an unmigrated file gives the
        // InvalidOperationException below rather than a SQLite missing-table error. COUNT comes
        // back as a long, hence the 1L pattern.
        return Offline.Sql.Value(db, null, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='local_identity'") is 1L
            && Offline.Sql.Value(db, null, "SELECT device_key FROM local_identity WHERE id=1") is string key
            ? new LocalIdentity(key)
            : throw new InvalidOperationException("Banco local sem identidade: execute Migrate.");
    }
}
