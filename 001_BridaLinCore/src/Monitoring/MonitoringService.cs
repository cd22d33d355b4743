/*
 * Builds monitoring views for one company from the local SQLite database and records changes to
 * terminal activation. The views are a status line per terminal, summed financial figures and a
 * list of recent cash shifts. Each instance method opens its own connection from LocalDatabase,
 * runs parameterized SQL and maps the rows into records, and the database and clock held in fields
 * are the only shared state. Times are kept as Unix seconds read from the injected TimeProvider,
 * so a test clock controls the online window and the written timestamps. A static helper turns a
 * finished MonitoringReportExport into semicolon-separated CSV text.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BridaLin.Core.Access;
using BridaLin.Core.Finance;
using BridaLin.Core.Storage;

namespace BridaLin.Core.Monitoring;

/// <summary>
/// Input to ExportReportToCsv: Title and GeneratedAt become leading '#' lines, Headers the header
/// row, each inner list of Rows one data line, and SummaryText a trailing '#' line.
/// </summary>
public sealed record MonitoringReportExport(
    string Title,
    string GeneratedAt,
    List<string> Headers,
    List<List<string>> Rows,
    string SummaryText
);

public sealed class MonitoringService
{
    private readonly LocalDatabase _database;
    private readonly TimeProvider _clock;

    public MonitoringService(LocalDatabase database, TimeProvider? clock = null)
    {
        _database = database;
        // With no clock given, the real system time is used.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Whole seconds since the Unix epoch, read again on every access, so each row in a loop gets a
    /// fresh value.
    /// </summary>
    private long Now => _clock.GetUtcNow().ToUnixTimeSeconds();

    public List<TerminalOverviewRecord> GetTerminalsOverview(string companyId, string? branchId = null)
    {
        using var conn = _database.Open();
        using var cmd = conn.CreateCommand();
        // app_version is a fixed literal in the SELECT and is not read from any table. Sessions,
        // shifts and sync metrics are LEFT JOINed, so a terminal with none of them still appears
        // with NULLs in those columns.
        var query = @"
    SELECT tr.terminal_id, tr.terminal_number, tr.terminal_name, tr.branch_id,
           b.name, CASE WHEN tr.activation_status = 'ACTIVATED' THEN 1 ELSE 0 END, tr.last_contact,
           '1.0.0' AS app_version,
           COALESCE(u.name, s.user_id), cs.id, cs.status,
           sm.pending_count, sm.replication_lag_seconds, sm.health_status, sm.failure_count
    FROM terminal_registrations tr
    JOIN branches b ON b.id = tr.branch_id
    LEFT JOIN user_sessions s ON s.terminal_id = tr.terminal_id AND s.status = 'ACTIVE'
    LEFT JOIN users u ON u.id = s.user_id AND u.company_id = s.company_id AND u.branch_id = s.branch_id
    LEFT JOIN cash_shifts_v2 cs ON cs.terminal_id = tr.terminal_id AND cs.status IN ('OPEN', 'REOPENED')
    LEFT JOIN sync_metrics sm ON sm.terminal_id = tr.terminal_id
    WHERE tr.company_id = @cid";

        // The branch filter is added only for a non-blank branchId, and otherwise every branch of
        // the company is returned.
        if (!string.IsNullOrWhiteSpace(branchId))
        {
            query += " AND tr.branch_id = @bid";
            cmd.Parameters.AddWithValue("@bid", branchId);
        }
        // ORDER BY is appended after the optional filter so the WHERE clause stays complete before
        // it.
        query += " ORDER BY tr.terminal_number;";

        cmd.CommandText = query;
        cmd.Parameters.AddWithValue("@cid", companyId);

        using var reader = cmd.ExecuteReader();
        var list = new List<TerminalOverviewRecord>();
        while (reader.Read())
        {
            var tid = reader.GetString(0);
            var tnum = reader.GetInt32(1);
            var tname = reader.GetString(2);
            var bidVal = reader.GetString(3);
            var bname = reader.GetString(4);
            var isAct = reader.GetInt32(5) == 1;
            var lastC = reader.GetInt64(6);
            var appV = reader.GetString(7);
            var uName = reader.IsDBNull(8) ? null : reader.GetString(8);
            var sId = reader.IsDBNull(9) ? null : reader.GetString(9);
            // A terminal with no open or reopened shift gets NULL here from the LEFT JOIN, which
            // reads as closed.
            var sOpen = !reader.IsDBNull(10) && reader.GetString(10) != ShiftStatus.CLOSED.ToString();
            // Missing sync metrics read as 0 pending, 0 lag and 0 failures, which lets such a
            // terminal reach ONLINE.
            var pend = reader.IsDBNull(11) ? 0 : reader.GetInt32(11);
            var lag = reader.IsDBNull(12) ? 0L : reader.GetInt64(12);
            var fails = reader.IsDBNull(14) ? 0 : reader.GetInt32(14);

            // Cálculo de status
            var status = TerminalMonitoringStatus.OFFLINE;
            // Checks run in order, so a revoked terminal is never ALERT or ONLINE. For an
            // activated terminal, 4 failures or 601 s of lag give ALERT whatever its last contact.
            // With 2 failures and 30 s of lag, a contact 90 s ago gives ONLINE and one 200 s ago
            // stays OFFLINE.
            if (!isAct) status = TerminalMonitoringStatus.REVOKED;
            else if (fails > 3 || lag > 600) status = TerminalMonitoringStatus.ALERT;
            else if (Now - lastC <= 120) status = TerminalMonitoringStatus.ONLINE;

            list.Add(new TerminalOverviewRecord(
                tid, tnum, tname, bidVal, bname, uName, sOpen, sId, lastC,
                status, pend, lag, appV, isAct
            ));
        }
        return list;
    }

    public CompanyFinancialOverview GetFinancialOverview(string companyId, string? branchId = null)
    {
        using var conn = _database.Open();
        // A blank branchId gives the figures of the whole company, as in GetTerminalsOverview.
        object bid = string.IsNullOrWhiteSpace(branchId) ? DBNull.Value : branchId;

        long totalSales = 0;
        int transCount = 0;
        using (var cmd = conn.CreateCommand())
        {
            // Covers every stored sale of the company's terminals with no date window, and
            // COALESCE yields 0 when there are none.
            cmd.CommandText = @"
    SELECT COUNT(*), COALESCE(SUM(total_cents), 0)
    FROM sales s
    JOIN terminals t ON t.id = s.terminal_id
    WHERE t.company_id = @cid AND (@bid IS NULL OR t.branch_id = @bid);";
            cmd.Parameters.AddWithValue("@cid", companyId);
            cmd.Parameters.AddWithValue("@bid", bid);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                transCount = reader.GetInt32(0);
                totalSales = reader.GetInt64(1);
            }
        }

        int itemsSold = 0;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
    SELECT COALESCE(SUM(si.quantity), 0)
    FROM sale_items si
    JOIN sales s ON s.id = si.sale_id
    JOIN terminals t ON t.id = s.terminal_id
    WHERE t.company_id = @cid AND (@bid IS NULL OR t.branch_id = @bid);";
            cmd.Parameters.AddWithValue("@cid", companyId);
            cmd.Parameters.AddWithValue("@bid", bid);
            // The quantity sum goes through decimal and is cast to int, which drops any fraction:
            // quantities 2.5 and 1 give 3.
            itemsSold = (int)Convert.ToDecimal(cmd.ExecuteScalar());
        }

        long unsynced = 0;
        using (var cmd = conn.CreateCommand())
        {
            // Picks sales whose sale_created event is still PENDENTE, SINCRONIZANDO or ERRO and
            // sums their totals.
            cmd.CommandText = @"
    SELECT COUNT(*), COALESCE(SUM(s.total_cents), 0)
    FROM sync_events se
    JOIN sales s ON s.id = se.sale_id
    JOIN terminals t ON t.id = s.terminal_id
    WHERE t.company_id = @cid AND (@bid IS NULL OR t.branch_id = @bid) AND se.state IN ('PENDENTE', 'SINCRONIZANDO', 'ERRO') AND se.kind = 'sale_created';";
            cmd.Parameters.AddWithValue("@cid", companyId);
            cmd.Parameters.AddWithValue("@bid", bid);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // Only the summed cents are taken, and they become PendingSalesCents.
                unsynced = reader.GetInt64(1);
            }
        }

        long refunded = 0;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
    SELECT COALESCE(SUM(total_returned_cents), 0)
    FROM sale_returns sr
    JOIN terminals t ON t.id = sr.terminal_id
    WHERE t.company_id = @cid AND (@bid IS NULL OR t.branch_id = @bid);";
            cmd.Parameters.AddWithValue("@cid", companyId);
            cmd.Parameters.AddWithValue("@bid", bid);
            // The COALESCE in the SQL already returns 0 for no returns.
            refunded = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
        }

        // Keyed by the method text as stored, and only CONFIRMED payments are summed.
        Dictionary<string, long> methods = new();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
    SELECT method, COALESCE(SUM(amount_cents), 0)
    FROM sale_payments_v2 sp
    JOIN terminals t ON t.id = sp.terminal_id
    WHERE t.company_id = @cid AND (@bid IS NULL OR t.branch_id = @bid) AND sp.status = 'CONFIRMED'
    GROUP BY method;";
            cmd.Parameters.AddWithValue("@cid", companyId);
            cmd.Parameters.AddWithValue("@bid", bid);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // GROUP BY gives one row per method, so no key is written twice.
                methods[reader.GetString(0)] = reader.GetInt64(1);
            }
        }

        int openShifts = 0;
        using (var cmd = conn.CreateCommand())
        {
            // Uses the same OPEN/REOPENED set as the shift join in GetTerminalsOverview.
            cmd.CommandText = @"
    SELECT COUNT(*) FROM cash_shifts_v2 WHERE company_id = @cid AND (@bid IS NULL OR branch_id = @bid) AND status IN ('OPEN', 'REOPENED');";
            cmd.Parameters.AddWithValue("@cid", companyId);
            cmd.Parameters.AddWithValue("@bid", bid);
            openShifts = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        int contingency = 0;
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"
    SELECT COUNT(*) FROM fiscal_invoices fi
    JOIN terminals t ON t.id = fi.terminal_id
    WHERE t.company_id = @cid AND (@bid IS NULL OR t.branch_id = @bid) AND fi.status = 'CONTINGENCY_PENDING';";
            cmd.Parameters.AddWithValue("@cid", companyId);
            cmd.Parameters.AddWithValue("@bid", bid);
            contingency = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }

        // ConfirmedSalesCents is the total of all sales, including those also counted in
        // PendingSalesCents. Discounts are fixed at 0.
        return new CompanyFinancialOverview(
            ConfirmedSalesCents: totalSales,
            PendingSalesCents: unsynced,
            TotalSalesCount: transCount,
            TotalItemsSold: itemsSold,
            TotalDiscountsCents: 0,
            TotalReturnsCents: refunded,
            PaymentMethodsBreakdown: methods,
            OpenShiftsCount: openShifts,
            PendingFiscalCount: contingency
        );
    }

    /// <summary>
    /// Lists the company's most recent shifts, newest opening first, capped at limit rows, with no
    /// branch filter.
    /// </summary>
    public List<CashShiftOverviewRecord> GetCashShiftsReport(string companyId, int limit = 50)
    {
        using var conn = _database.Open();
        using var cmd = conn.CreateCommand();
        // Only the cash (CASH) declaration is joined. A shift without one, such as a still-open
        // shift, shows 0 for expected, declared and difference.
        cmd.CommandText = @"
    SELECT cs.id, cs.terminal_id, COALESCE(u.name, cs.operator_id), cs.opened_at, cs.closed_at,
           cs.initial_fund_cents, cs.status,
           COALESCE(cld.expected_cents, 0), COALESCE(cld.declared_cents, 0), COALESCE(cld.difference_cents, 0)
    FROM cash_shifts_v2 cs
    LEFT JOIN cash_closing_declarations cld ON cld.shift_id = cs.id AND cld.payment_method = 'CASH'
    LEFT JOIN users u ON u.id = cs.operator_id AND u.company_id = cs.company_id AND u.branch_id = cs.branch_id
    WHERE cs.company_id = @cid
    ORDER BY cs.opened_at DESC
    LIMIT @limit;";
        cmd.Parameters.AddWithValue("@cid", companyId);
        cmd.Parameters.AddWithValue("@limit", limit);

        using var reader = cmd.ExecuteReader();
        var list = new List<CashShiftOverviewRecord>();
        while (reader.Read())
        {
            var sid = reader.GetString(0);
            var tid = reader.GetString(1);
            // COALESCE in the SQL falls back to the operator id when no matching user exists.
            var operatorName = reader.GetString(2);
            // Stored Unix seconds are shown in the machine's local time zone as day/month/year
            // with a 24-hour clock.
            var openedAt = DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(3)).ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            // A shift that has not closed keeps a null closedAt.
            var closedAt = reader.IsDBNull(4) ? null : DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(4)).ToLocalTime().ToString("dd/MM/yyyy HH:mm");
            var fund = reader.GetInt64(5);
            var status = reader.GetString(6);
            var expected = reader.GetInt64(7);
            var declared = reader.GetInt64(8);
            var diff = reader.GetInt64(9);

            list.Add(new CashShiftOverviewRecord(
                sid, tid, operatorName, openedAt, closedAt, fund, expected, declared, diff, status
            ));
        }
        return list;
    }

    /// <summary>
    /// Writes the new activation state and its audit entry in one transaction. branchId is only
    /// written to the audit row and does not narrow the update.
    /// </summary>
    public void SetTerminalActiveState(string terminalId, string companyId, string branchId, bool active, string reason, string operatorId)
    {
        using var conn = _database.Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"
    UPDATE terminal_registrations
    SET activation_status = @act, updated_at = @now
    WHERE terminal_id = @t AND company_id = @c;";
        // The enum name is stored as text, matching the 'ACTIVATED' test in GetTerminalsOverview.
        cmd.Parameters.AddWithValue("@act", active ? ActivationStatus.ACTIVATED.ToString() : ActivationStatus.REVOKED.ToString());
        cmd.Parameters.AddWithValue("@now", Now);
        cmd.Parameters.AddWithValue("@t", terminalId);
        cmd.Parameters.AddWithValue("@c", companyId);
        // A terminal of another company, or none, changes nothing and logs nothing.
        if (cmd.ExecuteNonQuery() == 0) throw new InvalidOperationException($"Terminal '{terminalId}' não está registrado nesta empresa.");

        var eventType = active ? AuditEventType.TERMINAL_ACTIVATED.ToString() : AuditEventType.TERMINAL_REVOKED.ToString();
        using (var audit = conn.CreateCommand())
        {
            audit.Transaction = tx;
            audit.CommandText = @"
    INSERT INTO security_audit_log(terminal_id, company_id, branch_id, user_id, event_type, details_json, machine_name, created_at)
    VALUES(@t, @c, @b, @u, @act, @det, @m, @now);";
            audit.Parameters.AddWithValue("@t", terminalId);
            audit.Parameters.AddWithValue("@c", companyId);
            audit.Parameters.AddWithValue("@b", branchId);
            audit.Parameters.AddWithValue("@u", operatorId);
            audit.Parameters.AddWithValue("@act", eventType);
            // Gives details such as {"reason":"...","new_state":false}.
            audit.Parameters.AddWithValue("@det", JsonSerializer.Serialize(new { reason, new_state = active }));
            audit.Parameters.AddWithValue("@m", Environment.MachineName);
            audit.Parameters.AddWithValue("@now", Now);
            audit.ExecuteNonQuery();
            // Commit comes after both writes. If the insert throws, disposing the uncommitted
            // transaction rolls back the status change too.
            tx.Commit();
        }
    }

    // Exportação em CSV (separador ';') sem dependências externas
    public static string ExportReportToCsv(MonitoringReportExport report)
    {
        // Builds the whole text in memory and returns it, without writing any file.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# {report.Title}");
        sb.AppendLine($"# Gerado em: {report.GeneratedAt}");
        // Header names are joined as they are, without quotes.
        sb.AppendLine(string.Join(";", report.Headers));
        foreach (var row in report.Rows)
        {
            // Every cell is quoted and inner quotes are doubled, so the value a"b;c becomes
            // "a""b;c" and its semicolon stays inside the field.
            sb.AppendLine(string.Join(";", row.Select(c => "\"" + c.Replace("\"", "\"\"") + "\"")));
        }
        // An empty line separates the data rows from the summary line.
        sb.AppendLine();
        sb.AppendLine($"# {report.SummaryText}");
        return sb.ToString();
    }
}
