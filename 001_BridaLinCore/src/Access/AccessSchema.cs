/*
 * Applies schema migration 3, which adds tables for companies, branches, terminal registrations,
 * users, user sessions, supervisor authorizations and a security audit log. Apply checks the
 * schema_migrations table for version 3 and returns early if it is there. Otherwise it runs one
 * multi-statement batch that creates the tables and indexes and then records version 3. Everything
 * runs inside the transaction the caller supplies, so the caller must already have the
 * schema_migrations table and an open transaction on the same connection.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Access;

// === IDENTIDADE, PERMISSÕES E SESSÕES ===
// Schema do contexto da empresa. Substitui configuração manual do terminal:
// empresa, filial, licença, usuários e sessão passam a ser dados canônicos.

internal static class AccessSchema
{
    /// <summary>
    /// Runs at most once per database: the schema_migrations row inserted at the end of the batch
    /// is the only thing that makes later calls return early.
    /// </summary>
    public static void Apply(SqliteConnection db, SqliteTransaction tx)
    {
        using var cmd = db.CreateCommand();
        // Microsoft.Data.Sqlite rejects a command that runs without the connection's pending
        // transaction, so the command must be bound to tx before it executes.
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE version=3";
        // SQLite returns COUNT(*) as a boxed 64-bit integer, so the cast is to long. For example,
        // if version 3 is already recorded the count is 1, and the method returns without running
        // the batch.
        if ((long)cmd.ExecuteScalar()! != 0) return;

        // The users key combines id, company_id and branch_id, so the same id can appear in
        // different branches. A login is unique only within one company and branch. The CHECK
        // constraints limit role, activation_status and session status to the listed words. The
        // nullable ended_at column marks a session that is still open. The migration row stores
        // the current UTC time as an ISO-8601 string with fractional seconds.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS companies(
                id TEXT PRIMARY KEY,
                legal_name TEXT NOT NULL,
                trade_name TEXT NOT NULL,
                document_cnpj TEXT NOT NULL,
                state TEXT NOT NULL,
                is_active INTEGER NOT NULL DEFAULT 1,
                created_at INTEGER NOT NULL
            );

            CREATE TABLE IF NOT EXISTS branches(
                id TEXT PRIMARY KEY,
                company_id TEXT NOT NULL REFERENCES companies(id),
                code TEXT NOT NULL,
                name TEXT NOT NULL,
                document_cnpj TEXT NOT NULL,
                state TEXT NOT NULL,
                is_active INTEGER NOT NULL DEFAULT 1,
                created_at INTEGER NOT NULL
            );

            CREATE TABLE IF NOT EXISTS terminal_registrations(
                terminal_id TEXT PRIMARY KEY REFERENCES terminals(id),
                company_id TEXT NOT NULL REFERENCES companies(id),
                branch_id TEXT NOT NULL REFERENCES branches(id),
                terminal_number INTEGER NOT NULL,
                terminal_name TEXT NOT NULL,
                machine_name TEXT NOT NULL,
                machine_uuid TEXT NOT NULL,
                activation_status TEXT NOT NULL CHECK(activation_status IN ('PENDING','ACTIVATED','REVOKED')),
                activation_code_hash TEXT,
                licensed_until INTEGER NOT NULL,
                last_contact INTEGER NOT NULL,
                policies_json TEXT NOT NULL,
                created_at INTEGER NOT NULL,
                updated_at INTEGER NOT NULL
            );

            CREATE TABLE IF NOT EXISTS users(
                id TEXT NOT NULL,
                company_id TEXT NOT NULL REFERENCES companies(id),
                branch_id TEXT NOT NULL REFERENCES branches(id),
                login TEXT NOT NULL,
                name TEXT NOT NULL,
                role TEXT NOT NULL CHECK(role IN ('OPERATOR','SUPERVISOR','ADMIN')),
                permissions_json TEXT NOT NULL,
                protected_credentials TEXT NOT NULL,
                is_active INTEGER NOT NULL DEFAULT 1,
                expires_at INTEGER NOT NULL,
                failed_attempts INTEGER NOT NULL DEFAULT 0,
                locked_until INTEGER NOT NULL DEFAULT 0,
                last_seen INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY(id, company_id, branch_id),
                UNIQUE(company_id, branch_id, login)
            );

            CREATE TABLE IF NOT EXISTS user_sessions(
                id TEXT PRIMARY KEY,
                terminal_id TEXT NOT NULL REFERENCES terminals(id),
                user_id TEXT NOT NULL,
                company_id TEXT NOT NULL REFERENCES companies(id),
                branch_id TEXT NOT NULL REFERENCES branches(id),
                role TEXT NOT NULL,
                started_at INTEGER NOT NULL,
                ended_at INTEGER,
                status TEXT NOT NULL CHECK(status IN ('ACTIVE','SWITCHED','CLOSED'))
            );

            CREATE TABLE IF NOT EXISTS supervisor_authorizations(
                id TEXT PRIMARY KEY,
                terminal_id TEXT NOT NULL REFERENCES terminals(id),
                supervisor_id TEXT NOT NULL,
                supervisor_name TEXT NOT NULL,
                target_user_id TEXT NOT NULL,
                action_kind TEXT NOT NULL,
                reason TEXT NOT NULL,
                authorized_at INTEGER NOT NULL,
                details_json TEXT NOT NULL
            );

            CREATE TABLE IF NOT EXISTS security_audit_log(
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                terminal_id TEXT NOT NULL,
                company_id TEXT NOT NULL,
                branch_id TEXT NOT NULL,
                user_id TEXT,
                event_type TEXT NOT NULL,
                details_json TEXT NOT NULL,
                machine_name TEXT NOT NULL,
                created_at INTEGER NOT NULL
            );

            CREATE INDEX IF NOT EXISTS idx_users_login ON users(company_id, branch_id, login);
            CREATE INDEX IF NOT EXISTS idx_sessions_terminal ON user_sessions(terminal_id, status);
            CREATE INDEX IF NOT EXISTS idx_audit_terminal ON security_audit_log(terminal_id, created_at);

            INSERT INTO schema_migrations VALUES(3, strftime('%Y-%m-%dT%H:%M:%fZ','now'));
            """;
        // ExecuteNonQuery runs every statement in order. If the caller rolls back, the version 3
        // row is discarded too, so a later call runs the batch again. IF NOT EXISTS keeps that
        // rerun from failing on tables or indexes that already exist.
        cmd.ExecuteNonQuery();
    }
}
