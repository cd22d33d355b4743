/*
 * Builds a throwaway store for each test: a new temp folder holding a migrated central.db seeded
 * with one company, one branch, an activated terminal, an operator and a supervisor whose PINs
 * pass through the vault, and an active operator session. Tests read and write rows through Exec
 * and Scalar, which each open their own connection, and build supervisor approvals with Approval.
 * Disposing clears the connection pools before deleting the folder.
 */
using System.Text.Json;
using BridaLin.Core.Access;
using BridaLin.Core.Offline;
using BridaLin.Core.Storage;

namespace BridaLin.Core.Tests;

/// <summary>
/// A migrated LocalDatabase in a temp folder, with the rows that come from the Central (company,
/// branch, registered terminal, users with their protected PIN and an active session) given as input.
/// </summary>
internal sealed class TestStore : IDisposable
{
    /// <summary>
    /// These ids match the seeded rows, so tests pass them to services as the terminal's company,
    /// branch and users.
    /// </summary>
    public const string Company = "EMP-1", Branch = "FIL-1", Terminal = "PDV-01";
    public const string Operator = "OP-1", Supervisor = "SUP-1", OperatorPin = "1234";

    /// <summary>
    /// A new GUID for each instance keeps tests from sharing a database file.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "bridalin-" + Guid.NewGuid().ToString("N"));
    public LocalDatabase Database { get; }
    public WindowsVault Vault { get; } = new();

    /// <summary>
    /// Policies and operator permissions default to new instances, and a test passes its own to
    /// change what the terminal allows or what the operator may do without approval.
    /// </summary>
    public TestStore(TerminalPolicies? policies = null, UserPermissions? operatorPermissions = null)
    {
        Directory.CreateDirectory(Folder);
        Database = new LocalDatabase(Path.Combine(Folder, "central.db"));
        Database.Migrate();
        Exec("INSERT INTO companies VALUES($c, 'Mercado Exemplo Ltda', 'Mercado Exemplo', '12345678000195', 'SP', 1, 0)", ("$c", Company));
        Exec("INSERT INTO branches VALUES($b, $c, '001', 'Loja Centro', '12345678000195', 'SP', 1, 0)", ("$b", Branch), ("$c", Company));
        Exec("INSERT INTO terminals(id, company_id, branch_id) VALUES($t, $c, $b)", ("$t", Terminal), ("$c", Company), ("$b", Branch));
        // The terminal's policies are stored as JSON in the registration row.
        Exec("""
            INSERT INTO terminal_registrations VALUES($t, $c, $b, 1, 'Caixa 01', 'PC-CAIXA-01', 'uuid-1', 'ACTIVATED', NULL, 4102444800,
                strftime('%s','now'), $p, 0, 0)
            """, ("$t", Terminal), ("$c", Company), ("$b", Branch), ("$p", JsonSerializer.Serialize(policies ?? new TerminalPolicies())));
        // The operator's PIN is OperatorPin, the one that sale completion and offline recording
        // check.
        AddUser(Operator, "operador", "Ana Operadora", UserRole.OPERATOR, operatorPermissions ?? new UserPermissions(), OperatorPin);
        // The supervisor may cancel items and sales and may configure, using PIN 9999.
        AddUser(Supervisor, "supervisor", "Carlos Supervisor", UserRole.SUPERVISOR,
            new UserPermissions(CanCancelItem: true, CanCancelSale: true, CanConfigure: true), "9999");
        // The session is ACTIVE with no end time, so Session and GetActiveSession find it for the
        // terminal.
        Exec("INSERT INTO user_sessions VALUES('SES-1', $t, $u, $c, $b, 'OPERATOR', strftime('%s','now'), NULL, 'ACTIVE')",
            ("$t", Terminal), ("$u", Operator), ("$c", Company), ("$b", Branch));
    }

    public void AddUser(string id, string login, string name, UserRole role, UserPermissions permissions, string pin)
        => Exec("INSERT INTO users(id, company_id, branch_id, login, name, role, permissions_json, protected_credentials, expires_at) VALUES($id, $c, $b, $l, $n, $r, $p, $cred, 4102444800)",
            ("$id", id), ("$c", Company), ("$b", Branch), ("$l", login), ("$n", name), ("$r", role.ToString()),
            ("$p", JsonSerializer.Serialize(permissions)), ("$cred", Vault.Protect(pin)));

    public void Exec(string sql, params (string, object?)[] args)
    {
        using var db = Database.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // A null argument is sent as DBNull so that SQLite receives NULL.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public object? Scalar(string sql, params (string, object?)[] args)
    {
        using var db = Database.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        // ExecuteScalar returns the first column of the first row, and SQLite integers arrive as
        // long, which is why tests compare against values such as 1L and 8495L.
        return cmd.ExecuteScalar();
    }

    public UserSession Session() => new AccessService(Database).GetActiveSession(Terminal)!;

    /// <summary>The supervisor's approval as the till builds it once SUP-1 has confirmed.</summary>
    public static SupervisorAuthorization Approval(string action) => new("AUT-" + action, Terminal, Supervisor,
        "Carlos Supervisor", Operator, action, "Autorizado no caixa", DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "{}");

    public void Dispose()
    {
        // Pooled connections can keep central.db open, so the pools are cleared first to let the
        // folder be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // A failed delete leaves the temp folder behind rather than failing the test during
        // cleanup.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
