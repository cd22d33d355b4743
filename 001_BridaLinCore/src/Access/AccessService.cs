/*
 * Reads the terminal registration and the active user session from the local SQLite tables,
 * decides whether an action is allowed and whether it needs a supervisor, and writes security
 * audit rows. Each method opens its own connection through LocalDatabase and disposes it before
 * returning. No state is shared between calls apart from the database and the clock.
 * EvaluateAction calls GetTerminalInfo, so it throws for an unregistered terminal just as
 * GetTerminalInfo does.
 */
using System.Text.Json;
using BridaLin.Core.Offline;
using BridaLin.Core.Storage;

namespace BridaLin.Core.Access;

/// <summary>
/// Le o registro do terminal e a sessao ativa que vieram da Central, avalia a politica de cada
/// acao e grava a trilha de auditoria.
/// </summary>
public sealed class AccessService
{
    private readonly LocalDatabase _database;
    /// <summary>
    /// Can be injected so the time is fixed; without one the system clock is used.
    /// </summary>
    private readonly TimeProvider _clock;

    public AccessService(LocalDatabase database, TimeProvider? clock = null)
    {
        _database = database;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Unix time in whole seconds, the unit written to the audit table's created_at column.
    /// </summary>
    private long Now => _clock.GetUtcNow().ToUnixTimeSeconds();

    public TerminalInfo GetTerminalInfo(string terminalId)
    {
        using var db = _database.Open();
        using var cmd = Sql.Cmd(db, null, """
            SELECT terminal_id, company_id, branch_id, terminal_number, terminal_name, machine_name, machine_uuid,
                   activation_status, licensed_until, last_contact, policies_json
            FROM terminal_registrations WHERE terminal_id=$t
            """, ("$t", terminalId));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException($"Terminal '{terminalId}' nao esta registrado.");
        // The reader is read by column position, so the column order of the SELECT above must not
        // change. An unknown activation_status text makes Enum.Parse throw, and a policies_json
        // holding JSON null falls back to default policies.
        return new TerminalInfo(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt32(3), r.GetString(4), r.GetString(5), r.GetString(6),
            Enum.Parse<ActivationStatus>(r.GetString(7)), r.GetInt64(8), r.GetInt64(9),
            JsonSerializer.Deserialize<TerminalPolicies>(r.GetString(10)) ?? new TerminalPolicies());
    }

    public UserSession? GetActiveSession(string terminalId)
    {
        using var db = _database.Open();
        // A session is found only when its user exists in the same company and branch. When
        // several sessions are ACTIVE, the most recently started one wins.
        using var cmd = Sql.Cmd(db, null, """
            SELECT s.id, s.terminal_id, s.user_id, s.company_id, s.branch_id, u.name, u.login, s.role,
                   u.permissions_json, s.started_at, s.ended_at, s.status
            FROM user_sessions s
            JOIN users u ON u.id = s.user_id AND u.company_id = s.company_id AND u.branch_id = s.branch_id
            WHERE s.terminal_id=$t AND s.status='ACTIVE'
            ORDER BY s.started_at DESC LIMIT 1
            """, ("$t", terminalId));
        using var r = cmd.ExecuteReader();
        // Having no active session gives null instead of an exception, unlike GetTerminalInfo.
        if (!r.Read()) return null;
        // ended_at may be NULL for an open session, so it is mapped to a nullable long.
        return new UserSession(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6),
            Enum.Parse<UserRole>(r.GetString(7)),
            JsonSerializer.Deserialize<UserPermissions>(r.GetString(8)) ?? new UserPermissions(),
            r.GetInt64(9), r.IsDBNull(10) ? null : r.GetInt64(10), Enum.Parse<SessionStatus>(r.GetString(11)));
    }

    /// <summary>
    /// Allowed e a permissao da sessao; RequiresSupervisor quando nao ha permissao ou quando a
    /// politica do terminal exige supervisor para a acao.
    /// </summary>
    public (bool Allowed, bool RequiresSupervisor) EvaluateAction(string terminalId, UserSession session, string action, decimal? percent = null)
    {
        // The policies are read from the database on every call, so a change in
        // terminal_registrations applies to the next evaluation.
        var policies = GetTerminalInfo(terminalId).Policies;
        var permissions = session.Permissions;
        // Cancelling an item and cancelling a sale share one supervisor policy but check different
        // permissions.
        var (allowed, policy) = action switch
        {
            "sangria" => (permissions.CanSangria, policies.RequireSupervisorForSangria),
            "close_shift" => (permissions.CanCloseShift, policies.RequireSupervisorForShiftClose),
            "cancel_item" => (permissions.CanCancelItem, policies.RequireSupervisorForCancellation),
            "cancel_sale" => (permissions.CanCancelSale, policies.RequireSupervisorForCancellation),
            "discount" => (permissions.CanApplyDiscount,
                policies.RequireSupervisorForDiscountAboveMax && percent > policies.MaxDiscountPercent),
            _ => throw new ArgumentException($"Acao desconhecida: {action}")
        };
        // A missing permission always requires a supervisor; otherwise the policy decides.
        // Example: CanApplyDiscount true, RequireSupervisorForDiscountAboveMax true,
        // MaxDiscountPercent 10 and percent 15 give (true, true). With percent null the lifted
        // comparison is false, so the result is (true, false).
        return (allowed, !allowed || policy);
    }

    public void RecordAudit(string terminalId, string companyId, string branchId, string userId, string eventType, string detailsJson)
    {
        using var db = _database.Open();
        // The machine name comes from the local environment, not from the terminal registration.
        Sql.Run(db, null, """
            INSERT INTO security_audit_log(terminal_id, company_id, branch_id, user_id, event_type, details_json, machine_name, created_at)
            VALUES($t, $c, $b, $u, $e, $d, $m, $now)
            """, ("$t", terminalId), ("$c", companyId), ("$b", branchId), ("$u", userId), ("$e", eventType),
            ("$d", detailsJson), ("$m", Environment.MachineName), ("$now", Now));
    }
}
