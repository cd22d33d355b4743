/*
 * Manages a terminal's cash-drawer shift in a local SQLite database. It covers opening with an
 * initial change fund, cash supplies and bleeds, recording sale payments, closing with per-method
 * declared amounts, and reopening a closed shift. Opening, supply, bleed, close and reopen each
 * write their rows together with a 'PENDENTE' shift_sync_events row in one transaction, then
 * record an audit entry through AccessService after commit; sale payments only insert a movement.
 * GetActiveShift loads the terminal's single OPEN or REOPENED shift with its movements, and
 * Supply, Bleed and CloseShift use that snapshot to check the shift id and to get the expected
 * totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BridaLin.Core.Access;
using BridaLin.Core.Storage;
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Finance;

/// <summary>
/// Stateless apart from its injected dependencies. Every public method opens its own connection and
/// transaction, so calls don't share database state in memory.
/// </summary>
public sealed class CashShiftService
{
    /// <summary>
    /// Source of fresh SqliteConnection objects. Each method disposes the one it opens.
    /// </summary>
    private readonly LocalDatabase db;
    private readonly AccessService access;
    /// <summary>
    /// Lets callers supply their own clock; when none is given, TimeProvider.System is used.
    /// </summary>
    private readonly TimeProvider clock;

    public CashShiftService(LocalDatabase database, AccessService access, TimeProvider? clock = null)
    {
        db = database;
        this.access = access;
        this.clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// UTC Unix seconds, read anew on each access. Within one method, different rows and payloads
    /// get separate reads of the clock, which can differ by a second.
    /// </summary>
    private long Now => clock.GetUtcNow().ToUnixTimeSeconds();

    /// <summary>
    /// Zero is accepted as a fund; only negative values are rejected. The shift row, its legacy
    /// mirror, the ABERTURA movement and the sync event commit together or not at all.
    /// </summary>
    public ShiftDetails OpenShift(string terminalId, UserSession session, long initialFundCents)
    {
        if (initialFundCents < 0)
            throw new ArgumentException("Fundo de troco inicial nao pode ser negativo.");

        // Supplies the company and branch ids stored on the shift, sent in the sync payload and
        // used for the audit entry.
        var info = access.GetTerminalInfo(terminalId);
        using var conn = db.Open();
        using var tx = conn.BeginTransaction();

        // 1 – Already open?
        object? existing = Offline.Sql.Value(conn, tx,
            "SELECT COUNT(*) FROM cash_shifts_v2\n" +
            "WHERE terminal_id=$t AND status IN ('OPEN','REOPENED')", ("$t", terminalId));
        
        // A COUNT(*) result is cast to long?; a null result makes the comparison false, so the
        // open goes on. This check and the insert below share one transaction.
        if ((long?)existing > 0)
            throw new InvalidOperationException("Ja existe um turno de caixa aberto neste terminal. Faca o fechamento antes de iniciar um novo.");

        // 2 – Create shift
        string shiftId = Guid.NewGuid().ToString();

        // New shifts start as 'OPEN' with every closing column NULL. CloseShift later fills them
        // in and ReopenShift clears them again.
        Offline.Sql.Run(conn, tx,
            "INSERT INTO cash_shifts_v2(id, terminal_id, company_id, branch_id, operator_id, opened_at, initial_fund_cents, closed_at, closed_by_user_id, closing_summary_json, status)\n" +
            "VALUES($id, $t, $c, $b, $op, $now, $fund, NULL, NULL, NULL, 'OPEN')",
            ("$id", shiftId), ("$t", terminalId), ("$c", info.CompanyId),
            ("$b", info.BranchId), ("$op", session.UserId),
            ("$now", Now), ("$fund", initialFundCents));

        // Also insert into legacy cash_shifts for backwards compatibility.
        Offline.Sql.Run(conn, tx,
            "INSERT OR REPLACE INTO cash_shifts(id, terminal_id, operator_id, opened_at, closed_at)\n" +
            "VALUES($id, $t, $op, $now, NULL)",
            ("$id", shiftId), ("$t", terminalId), ("$op", session.UserId), ("$now", Now));

        // 3 – Opening movement (fundo de troco inicial)
        string initMovId = Guid.NewGuid().ToString();
        // This in-memory copy of the opening movement is returned to the caller, so the returned
        // details need no re-read. The same values are inserted just below.
        var initMov = new CashMovement(initMovId, shiftId, terminalId, session.UserId,
            CashMovementType.ABERTURA, PaymentMethodGroup.CASH, initialFundCents,
            "Fundo de Troco Inicial", null, Now);

        // Records the initial fund as a CASH movement of type ABERTURA, so it is part of the
        // shift's movement list like any other cash entry.
        Offline.Sql.Run(conn, tx,
            "INSERT INTO cash_movements_v2(id, shift_id, terminal_id, operator_id, movement_type, payment_method, amount_cents, reason, supervisor_auth_id, created_at)\n" +
            "VALUES($id, $s, $t, $op, 'ABERTURA', 'CASH', $amt, $reason, NULL, $now)",
            ("$id", initMovId), ("$s", shiftId), ("$t", terminalId),
            ("$op", session.UserId), ("$amt", initialFundCents),
            ("$reason", "Fundo de Troco Inicial"), ("$now", Now));

        // 4 – Sync event + audit
        string syncId = Guid.NewGuid().ToString();
        // The anonymous type's property names become the JSON keys of the 'shift.opened' event
        // payload.
        string payload = JsonSerializer.Serialize(new { shiftId, terminalId, companyId = info.CompanyId, branchId = info.BranchId, operatorId = session.UserId, openedAt = Now, initialFundCents });
        // The hash is stored next to the payload it was computed from, in the same row.
        string hash = Offline.OfflineStore.Hash(payload);
        // Every sync event starts with state 'PENDENTE', zero attempts and next_attempt 0.
        Offline.Sql.Run(conn, tx,
            "INSERT INTO shift_sync_events(id, shift_id, kind, payload, payload_hash, state, attempts, next_attempt, created_at)\n" +
            "VALUES($id, $s, 'shift.opened', $p, $h, 'PENDENTE', 0, 0, $now)",
            ("$id", syncId), ("$s", shiftId), ("$p", payload), ("$h", hash), ("$now", Now));
        // Commits all four inserts at once. If any insert throws before this point, the
        // using-disposed transaction is not committed.
        tx.Commit();

        // Runs after commit and outside the transaction. If auditing throws, the shift is already
        // saved.
        access.RecordAudit(terminalId, info.CompanyId, info.BranchId, session.UserId,
            "SHIFT_OPENED", JsonSerializer.Serialize(new { shiftId, initialFundCents }));

        // Built from local values. The operator name comes from the session, not from the users
        // table as in GetActiveShift.
        return new ShiftDetails(shiftId, terminalId, info.CompanyId, info.BranchId,
            session.UserId, session.UserName, Now, initialFundCents, null, null,
            ShiftStatus.OPEN, new List<CashMovement> { initMov });
    }

    /// <summary>
    /// Returns null when the terminal has no OPEN or REOPENED shift. LIMIT 1 picks a single row if
    /// several match.
    /// </summary>
    public ShiftDetails? GetActiveShift(string terminalId)
    {
        using var conn = db.Open();
        // The LEFT JOIN matches the operator only within the shift's own company and branch. A
        // shift still loads when no user row matches.
        using var command = Offline.Sql.Cmd(conn, null,
            "SELECT s.id, s.terminal_id, s.company_id, s.branch_id, s.operator_id,\n" +
            "       u.name, s.opened_at, s.initial_fund_cents, s.closed_at, s.closed_by_user_id, s.status\n" +
            "FROM cash_shifts_v2 s\n" +
            "LEFT JOIN users u ON u.id=s.operator_id AND u.company_id=s.company_id AND u.branch_id=s.branch_id\n" +
            "WHERE s.terminal_id=$t AND s.status IN ('OPEN','REOPENED')\n" +
            "LIMIT 1", ("$t", terminalId));
            
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;

        string shiftId = reader.GetString(0);
        string compId = reader.GetString(2);
        string branchId = reader.GetString(3);
        string operatorId = reader.GetString(4);
        // With no matching user, the operator id is shown in place of a name.
        string operatorName = reader.IsDBNull(5) ? operatorId : reader.GetString(5);
        long openedAt = reader.GetInt64(6);
        long fund = reader.GetInt64(7);
        long? closedAt = reader.IsDBNull(8) ? null : reader.GetInt64(8);
        string? closedBy = reader.IsDBNull(9) ? null : reader.GetString(9);
        // Throws if the stored status text isn't a ShiftStatus member name.
        ShiftStatus status = Enum.Parse<ShiftStatus>(reader.GetString(10));

        // Loads the movement list on the same connection. The returned details carry every
        // movement of the shift.
        var movements = GetMovements(conn, shiftId);

        return new ShiftDetails(shiftId, terminalId, compId, branchId, operatorId,
            operatorName, openedAt, fund, closedAt, closedBy, status, movements);
    }

    /// <summary>
    /// Orders by created_at in whole seconds. SQL leaves the order of rows with the same second
    /// unspecified.
    /// </summary>
    private List<CashMovement> GetMovements(SqliteConnection conn, string shiftId)
    {
        using var command = Offline.Sql.Cmd(conn, null,
            "SELECT id, shift_id, terminal_id, operator_id, movement_type, payment_method, amount_cents, reason, supervisor_auth_id, created_at\n" +
            "FROM cash_movements_v2\n" +
            "WHERE shift_id=$s\n" +
            "ORDER BY created_at ASC", ("$s", shiftId));
            
        using var reader = command.ExecuteReader();
        var result = new List<CashMovement>();
        while (reader.Read())
        {
            // The reason column is read as non-null text, and supervisor_auth_id may be NULL. Type
            // and payment method must parse as enum names.
            result.Add(new CashMovement(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                Enum.Parse<CashMovementType>(reader.GetString(4)),
                Enum.Parse<PaymentMethodGroup>(reader.GetString(5)),
                reader.GetInt64(6), reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.GetInt64(9)));
        }
        return result;
    }

    /// <summary>
    /// The trimmed reason must have at least 3 characters; for example, "  ok " trims to "ok"
    /// (length 2) and is rejected. The amount must be at least 1 cent.
    /// </summary>
    public CashMovement Supply(string shiftId, UserSession session, long amountCents, string reason)
    {
        if (amountCents <= 0)
            throw new ArgumentException("Valor do suprimento deve ser positivo.");
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)
            throw new ArgumentException("Motivo do suprimento e obrigatorio.");

        // The shift is looked up through the session's terminal, so a shift id from another
        // terminal or a closed shift fails here.
        var shift = GetActiveShift(session.TerminalId);
        if (shift == null || shift.Id != shiftId)
            throw new InvalidOperationException("Turno nao esta aberto ou nao pertence a este terminal.");

        string movId = Guid.NewGuid().ToString();

        // A second connection, opened after GetActiveShift has disposed its own.
        using var conn = db.Open();
        using var tx = conn.BeginTransaction();

        // Supplies are always CASH movements. The trimmed reason is stored.
        Offline.Sql.Run(conn, tx,
            "INSERT INTO cash_movements_v2(id, shift_id, terminal_id, operator_id, movement_type, payment_method, amount_cents, reason, supervisor_auth_id, created_at)\n" +
            "VALUES($id, $s, $t, $op, 'SUPRIMENTO', 'CASH', $amt, $reason, NULL, $now)",
            ("$id", movId), ("$s", shiftId), ("$t", session.TerminalId),
            ("$op", session.UserId), ("$amt", amountCents), ("$reason", reason.Trim()), ("$now", Now));

        string syncId = Guid.NewGuid().ToString();
        // Payload for the 'shift.supply' event. It carries the movement id so the event can be
        // matched to its row.
        string payload = JsonSerializer.Serialize(new { shiftId, movementId = movId, amountCents, reason = reason.Trim(), operatorId = session.UserId, createdAt = Now });
        string hash = Offline.OfflineStore.Hash(payload);
        Offline.Sql.Run(conn, tx,
            "INSERT INTO shift_sync_events(id, shift_id, kind, payload, payload_hash, state, attempts, next_attempt, created_at)\n" +
            "VALUES($id, $s, 'shift.supply', $p, $h, 'PENDENTE', 0, 0, $now)",
            ("$id", syncId), ("$s", shiftId), ("$p", payload), ("$h", hash), ("$now", Now));
        // The movement and its sync event commit together.
        tx.Commit();

        // Company and branch come from the shift snapshot read before the insert.
        access.RecordAudit(session.TerminalId, shift.CompanyId, shift.BranchId, session.UserId,
            "CASH_SUPPLY", JsonSerializer.Serialize(new { shiftId, movementId = movId, amountCents, reason = reason.Trim() }));

        // Mirrors the inserted row without re-reading it.
        return new CashMovement(movId, shiftId, session.TerminalId, session.UserId,
            CashMovementType.SUPRIMENTO, PaymentMethodGroup.CASH, amountCents, reason.Trim(), null, Now);
    }

    /// <summary>
    /// Same amount and reason rules as Supply, plus a cap at the expected cash in the drawer and an
    /// optional supervisor requirement.
    /// </summary>
    public CashMovement Bleed(string shiftId, UserSession session, long amountCents, string reason, SupervisorAuthorization? supervisorAuth)
    {
        if (amountCents <= 0)
            throw new ArgumentException("Valor da sangria deve ser positivo.");
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 3)
            throw new ArgumentException("Motivo da sangria e obrigatorio.");

        var shift = GetActiveShift(session.TerminalId);
        if (shift == null || shift.Id != shiftId)
            throw new InvalidOperationException("Turno nao esta aberto ou nao pertence a este terminal.");

        // A bleed equal to the expected cash is allowed. For example, with 15000 cents expected, a
        // bleed of 20000 throws, and the message shows both values divided by 100 with N2 in the
        // current culture.
        if (amountCents > shift.ExpectedCashInDrawerCents)
        {
            throw new InvalidOperationException(
                $"Valor da sangria (R$ {(decimal)amountCents / 100:N2}) excede o saldo disponivel em dinheiro na gaveta (R$ {(decimal)shift.ExpectedCashInDrawerCents / 100:N2}).");
        }

        // Only the second element of the tuple is used. When it is true, a null supervisorAuth is
        // rejected; when one is given, its Id goes into the row and the payload.
        var (_, required) = access.EvaluateAction(session.TerminalId, session, "sangria");
        if (required && supervisorAuth == null)
            throw new UnauthorizedAccessException("Sangria de caixa exige autorizacao de supervisor.");

        string movId = Guid.NewGuid().ToString();

        using var conn = db.Open();
        using var tx = conn.BeginTransaction();

        // Without an authorization, supervisor_auth_id is written as DBNull.
        Offline.Sql.Run(conn, tx,
            "INSERT INTO cash_movements_v2(id, shift_id, terminal_id, operator_id, movement_type, payment_method, amount_cents, reason, supervisor_auth_id, created_at)\n" +
            "VALUES($id, $s, $t, $op, 'SANGRIA', 'CASH', $amt, $reason, $auth, $now)",
            ("$id", movId), ("$s", shiftId), ("$t", session.TerminalId),
            ("$op", session.UserId), ("$amt", amountCents), ("$reason", reason.Trim()),
            ("$auth", (object?)supervisorAuth?.Id ?? DBNull.Value), ("$now", Now));

        string syncId = Guid.NewGuid().ToString();
        // supervisorAuthId serializes as null when no authorization was passed.
        string payload = JsonSerializer.Serialize(new { shiftId, movementId = movId, amountCents, reason = reason.Trim(), supervisorAuthId = supervisorAuth?.Id, operatorId = session.UserId, createdAt = Now });
        string hash = Offline.OfflineStore.Hash(payload);
        Offline.Sql.Run(conn, tx,
            "INSERT INTO shift_sync_events(id, shift_id, kind, payload, payload_hash, state, attempts, next_attempt, created_at)\n" +
            "VALUES($id, $s, 'shift.bleed', $p, $h, 'PENDENTE', 0, 0, $now)",
            ("$id", syncId), ("$s", shiftId), ("$p", payload), ("$h", hash), ("$now", Now));
        tx.Commit();

        // The audit detail holds the supervisor's name, while the database row and sync payload
        // hold the authorization Id.
        access.RecordAudit(session.TerminalId, shift.CompanyId, shift.BranchId, session.UserId,
            "CASH_BLEED", JsonSerializer.Serialize(new { shiftId, movementId = movId, amountCents, reason = reason.Trim(), supervisor = supervisorAuth?.SupervisorName }));

        return new CashMovement(movId, shiftId, session.TerminalId, session.UserId,
            CashMovementType.SANGRIA, PaymentMethodGroup.CASH, amountCents, reason.Trim(),
            supervisorAuth?.Id, Now);
    }

    /// <summary>
    /// Writes one VENDA movement per call. Unlike Supply and Bleed, it doesn't check that the shift
    /// is active and writes no sync event or audit entry.
    /// </summary>
    public void RecordSalePayment(string shiftId, string terminalId, string operatorId,
        PaymentMethodGroup method, long amountCents, string saleId)
    {
        // Zero or negative amounts return without writing anything and without an error.
        if (amountCents <= 0) return;
        using var conn = db.Open();
        using var tx = conn.BeginTransaction();
        string id = Guid.NewGuid().ToString();
        Offline.Sql.Run(conn, tx,
            "INSERT INTO cash_movements_v2(id, shift_id, terminal_id, operator_id, movement_type, payment_method, amount_cents, reason, supervisor_auth_id, created_at)\n" +
            "VALUES($id, $s, $t, $op, 'VENDA', $method, $amt, $sale, NULL, $now)",
            ("$id", id), ("$s", shiftId), ("$t", terminalId), ("$op", operatorId),
            ("$method", method.ToString()), ("$amt", amountCents),
            ("$sale", "Venda #" + saleId), ("$now", Now));
        // The transaction wraps a single insert.
        tx.Commit();
    }

    /// <summary>
    /// Builds one summary per PaymentMethodGroup value, checks that each difference has a
    /// justification, and only then writes the declarations, the CLOSED status, the legacy
    /// closed_at and the sync event in one transaction.
    /// </summary>
    public ShiftClosingReport CloseShift(string shiftId, UserSession session, Dictionary<PaymentMethodGroup, long> declaredByMethod, Dictionary<PaymentMethodGroup, string>? justifications = null, SupervisorAuthorization? supervisorAuth = null)
    {
        var shift = GetActiveShift(session.TerminalId);
        if (shift == null || shift.Id != shiftId)
            throw new InvalidOperationException("Turno nao encontrado ou ja encerrado.");

        // Same supervisor rule as Bleed, evaluated for the "close_shift" action.
        var (_, required) = access.EvaluateAction(session.TerminalId, session, "close_shift");
        if (required && supervisorAuth == null)
            throw new UnauthorizedAccessException("Fechamento de caixa exige autorizacao de supervisor.");

        // With no dictionary passed, every nonzero difference fails for lack of a justification.
        justifications ??= new Dictionary<PaymentMethodGroup, string>();

        // Iterates every enum member, so methods the caller didn't declare still get a summary and
        // a declaration row.
        var methods = Enum.GetValues<PaymentMethodGroup>();
        var summaries = new List<PaymentMethodSummary>();

        foreach (var method in methods)
        {
            // CASH, PIX, debit and credit come from ShiftDetails totals. VOUCHER and OTHER are
            // summed here from the VENDA movements of that method. Any other member expects 0.
            long expected = method switch
            {
                PaymentMethodGroup.CASH => shift.ExpectedCashInDrawerCents,
                PaymentMethodGroup.PIX => shift.TotalPixSalesCents,
                PaymentMethodGroup.DEBIT_CARD => shift.TotalDebitSalesCents,
                PaymentMethodGroup.CREDIT_CARD => shift.TotalCreditSalesCents,
                PaymentMethodGroup.VOUCHER => shift.Movements.Where(m => m.MovementType == CashMovementType.VENDA && m.PaymentMethod == PaymentMethodGroup.VOUCHER).Sum(m => m.AmountCents),
                PaymentMethodGroup.OTHER => shift.Movements.Where(m => m.MovementType == CashMovementType.VENDA && m.PaymentMethod == PaymentMethodGroup.OTHER).Sum(m => m.AmountCents),
                _ => 0
            };

            // A method missing from the dictionary counts as declared 0. For example, CASH
            // expected 15000 and not declared gives a difference of -15000.
            declaredByMethod.TryGetValue(method, out long declared);
            long diff = declared - expected;

            justifications.TryGetValue(method, out string? just);
            // Any nonzero difference needs a non-blank justification. The exception comes before
            // the transaction opens, so a failed check writes nothing.
            if (diff != 0 && string.IsNullOrWhiteSpace(just))
            {
                // A positive difference (declared above expected) is labeled "Sobra", and a
                // negative one "Falta".
                string sinal = diff > 0 ? "Sobra" : "Falta";
                throw new InvalidOperationException($"Diferenca apurada em {method} ({sinal} de R$ {(decimal)Math.Abs(diff) / 100:N2}). Justificativa e obrigatoria.");
            }

            summaries.Add(new PaymentMethodSummary(method, expected, declared, diff, just));
        }

        // Opened only after every method has passed validation.
        using var conn = db.Open();
        using var tx = conn.BeginTransaction();

        // One declaration row per summary, each with a fresh id. A null justification is written
        // as DBNull.
        foreach (var s in summaries)
        {
            Offline.Sql.Run(conn, tx,
                "INSERT INTO cash_closing_declarations(id, shift_id, payment_method, expected_cents, declared_cents, difference_cents, justification, declared_at)\n" +
                "VALUES($id, $s, $m, $exp, $dec, $diff, $just, $now)",
                ("$id", Guid.NewGuid().ToString()), ("$s", shiftId), ("$m", s.Method.ToString()),
                ("$exp", s.ExpectedCents), ("$dec", s.DeclaredCents), ("$diff", s.DifferenceCents),
                ("$just", (object?)s.Justification ?? DBNull.Value), ("$now", Now));
        }

        // The same summaries are kept as JSON on the shift row and sent in the sync payload.
        string jsonSummaries = JsonSerializer.Serialize(summaries);
        // Marks the shift CLOSED, so GetActiveShift stops returning it and the terminal can open a
        // new shift.
        Offline.Sql.Run(conn, tx,
            "UPDATE cash_shifts_v2\n" +
            "SET status='CLOSED', closed_at=$now, closed_by_user_id=$op, closing_summary_json=$json\n" +
            "WHERE id=$id",
            ("$now", Now), ("$op", session.UserId), ("$json", jsonSummaries), ("$id", shiftId));

        // Keeps the legacy cash_shifts row's closed_at in step with the v2 table.
        Offline.Sql.Run(conn, tx,
            "UPDATE cash_shifts SET closed_at=$now WHERE id=$id",
            ("$now", Now), ("$id", shiftId));

        string syncId = Guid.NewGuid().ToString();
        // Payload for the 'shift.closed' event, including the full per-method summaries.
        string payload = JsonSerializer.Serialize(new { shiftId, terminalId = session.TerminalId, closedAt = Now, operatorId = session.UserId, summaries });
        string hash = Offline.OfflineStore.Hash(payload);
        Offline.Sql.Run(conn, tx,
            "INSERT INTO shift_sync_events(id, shift_id, kind, payload, payload_hash, state, attempts, next_attempt, created_at)\n" +
            "VALUES($id, $s, 'shift.closed', $p, $h, 'PENDENTE', 0, 0, $now)",
            ("$id", syncId), ("$s", shiftId), ("$p", payload), ("$h", hash), ("$now", Now));
        // Commits the declarations, both updates and the sync event together.
        tx.Commit();

        // Totals come from the snapshot loaded at the start of the method.
        access.RecordAudit(session.TerminalId, shift.CompanyId, shift.BranchId, session.UserId,
            "SHIFT_CLOSED", JsonSerializer.Serialize(new { shiftId, totalSales = shift.TotalSalesAllMethodsCents, expectedCash = shift.ExpectedCashInDrawerCents }));

        // Builds the printable receipt from the same snapshot and summaries.
        string reportText = FormatClosingTextReport(shift, summaries, session.UserName);
        // Closing time is a new read of Now, separate from the closed_at written above.
        return new ShiftClosingReport(shiftId, session.TerminalId, shift.CompanyId, shift.BranchId,
            shift.OperatorId, shift.OperatorName, shift.OpenedAt, Now, session.UserName,
            shift.InitialFundCents, shift.TotalSuppliesCents, shift.TotalBleedsCents,
            shift.TotalSalesAllMethodsCents, shift.ExpectedCashInDrawerCents, summaries, reportText);
    }

    /// <summary>
    /// Needs a supervisor authorization and a trimmed reason of at least 5 characters. It also
    /// requires that the terminal has no active shift and that the shift is CLOSED on this
    /// terminal.
    /// </summary>
    public ShiftDetails ReopenShift(string shiftId, UserSession session, SupervisorAuthorization supervisorAuth, string reason)
    {
        if (string.IsNullOrWhiteSpace(reason) || reason.Trim().Length < 5)
            throw new ArgumentException("Motivo da reabertura e obrigatorio (minimo 5 caracteres).");

        using var conn = db.Open();
        using var tx = conn.BeginTransaction();

        // Reopening is refused while any other shift on the terminal is OPEN or REOPENED, which
        // keeps at most one active shift per terminal.
        object? existing = Offline.Sql.Value(conn, tx,
            "SELECT COUNT(*) FROM cash_shifts_v2\n" +
            "WHERE terminal_id=$t AND status IN ('OPEN','REOPENED')", ("$t", session.TerminalId));
        
        if ((long?)existing > 0)
            throw new InvalidOperationException("Nao e possivel reabrir: ja existe outro turno ativo neste terminal.");

        object? currentStatus = Offline.Sql.Value(conn, tx,
            "SELECT status FROM cash_shifts_v2\n" +
            "WHERE id=$id AND terminal_id=$t", ("$id", shiftId), ("$t", session.TerminalId));

        // A missing row gives a non-string result, and any status other than exactly "CLOSED"
        // fails too.
        if (currentStatus is not string statusText || statusText != "CLOSED")
            throw new InvalidOperationException("Turno nao encontrado, nao pertence a este terminal ou nao esta encerrado.");

        // Clears the closing columns but keeps closing_summary_json and the declaration rows. The
        // WHERE clause repeats the CLOSED condition inside the transaction.
        Offline.Sql.Run(conn, tx,
            "UPDATE cash_shifts_v2\n" +
            "SET status='REOPENED', closed_at=NULL, closed_by_user_id=NULL\n" +
            "WHERE id=$id AND terminal_id=$t AND status='CLOSED'", ("$id", shiftId), ("$t", session.TerminalId));

        // Clears the legacy closed_at, mirroring the close.
        Offline.Sql.Run(conn, tx,
            "UPDATE cash_shifts SET closed_at=NULL WHERE id=$id", ("$id", shiftId));

        string movId = Guid.NewGuid().ToString();
        // Records the reopening as a zero-amount CASH movement of type AJUSTE, with the supervisor
        // authorization and a "Reabertura de Turno: " reason prefix.
        Offline.Sql.Run(conn, tx,
            "INSERT INTO cash_movements_v2(id, shift_id, terminal_id, operator_id, movement_type, payment_method, amount_cents, reason, supervisor_auth_id, created_at)\n" +
            "VALUES($id, $s, $t, $op, 'AJUSTE', 'CASH', 0, $reason, $auth, $now)",
            ("$id", movId), ("$s", shiftId), ("$t", session.TerminalId),
            ("$op", session.UserId), ("$reason", "Reabertura de Turno: " + reason.Trim()),
            ("$auth", supervisorAuth.Id), ("$now", Now));

        // Payload for the 'shift.reopened' event, with the trimmed reason and the authorization
        // Id.
        string syncId = Guid.NewGuid().ToString();
        string payload = JsonSerializer.Serialize(new { shiftId, terminalId = session.TerminalId, reopenedAt = Now, supervisorAuthId = supervisorAuth.Id, reason = reason.Trim() });
        string hash = Offline.OfflineStore.Hash(payload);
        Offline.Sql.Run(conn, tx,
            "INSERT INTO shift_sync_events(id, shift_id, kind, payload, payload_hash, state, attempts, next_attempt, created_at)\n" +
            "VALUES($id, $s, 'shift.reopened', $p, $h, 'PENDENTE', 0, 0, $now)",
            ("$id", syncId), ("$s", shiftId), ("$p", payload), ("$h", hash), ("$now", Now));
        // Commits the status change, the legacy update, the AJUSTE movement and the sync event
        // together.
        tx.Commit();

        // Re-read after commit. The null-forgiving operator relies on this shift now being
        // REOPENED on the session's terminal.
        var shift = GetActiveShift(session.TerminalId)!;

        // The audit detail carries the supervisor's name rather than the authorization Id.
        access.RecordAudit(session.TerminalId, shift.CompanyId, shift.BranchId, session.UserId,
            "SHIFT_REOPENED", JsonSerializer.Serialize(new { shiftId, reason = reason.Trim(), supervisor = supervisorAuth.SupervisorName }));

        // The returned details include the new AJUSTE movement.
        return shift;
    }

    /// <summary>
    /// Builds a fixed-width text receipt. Cents are divided by 100 as decimal and formatted with N2
    /// in the current culture; for example, 12345 cents prints as 123.45, right-aligned in 10
    /// characters.
    /// </summary>
    private string FormatClosingTextReport(ShiftDetails shift, List<PaymentMethodSummary> summaries, string closedByName)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("==================================================");
        sb.AppendLine("         BRIDALIN — COMPROVANTE DE FECHAMENTO   ");
        sb.AppendLine("==================================================");
        sb.AppendLine($"Empresa: {shift.CompanyId}   |   Filial: {shift.BranchId}");
        sb.AppendLine($"Terminal: {shift.TerminalId}");
        sb.AppendLine($"Turno ID: {shift.Id}");
        sb.AppendLine($"Operador Abertura: {shift.OperatorName} ({shift.OperatorId})");
        sb.AppendLine($"Operador Fechamento: {closedByName}");
        // Converts Unix seconds to the machine's local time zone for display.
        sb.AppendLine($"Abertura: {DateTimeOffset.FromUnixTimeSeconds(shift.OpenedAt).ToLocalTime():dd/MM/yyyy HH:mm:ss}");
        // Reads Now again, so the printed closing time can differ by a second from the stored
        // closed_at.
        sb.AppendLine($"Fechamento: {DateTimeOffset.FromUnixTimeSeconds(Now).ToLocalTime():dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine("--------------------------------------------------");
        sb.AppendLine("RESUMO DO FLUXO FINANCEIRO:");
        sb.AppendLine($"  Fundo de Troco Inicial:   R$ {(decimal)shift.InitialFundCents / 100,10:N2}");
        sb.AppendLine($"  (+) Total Suprimentos:    R$ {(decimal)shift.TotalSuppliesCents / 100,10:N2}");
        sb.AppendLine($"  (-) Total Sangrias:       R$ {(decimal)shift.TotalBleedsCents / 100,10:N2}");
        sb.AppendLine($"  (+) Vendas em Dinheiro:   R$ {(decimal)shift.TotalCashSalesCents / 100,10:N2}");
        sb.AppendLine("--------------------------------------------------");
        sb.AppendLine($"  (=) SALDO PREVISTO EM DINHEIRO: R$ {(decimal)shift.ExpectedCashInDrawerCents / 100,10:N2}");
        sb.AppendLine("--------------------------------------------------");
        sb.AppendLine("CONFERENCIA DE MEIOS DE PAGAMENTO:");
        // The column headings line up with the widths used in the loop below: name padded to 13
        // and amounts right-aligned to 7 and 10.
        sb.AppendLine("MEIO           PREVISTO    DECLARADO    DIFERENCA");
        foreach (var s in summaries)
        {
            // Zero prints as "OK". Otherwise the signed difference is printed, so a shortage shows
            // as a negative amount.
            string diffText = s.DifferenceCents == 0 ? "OK" : $"R$ {(decimal)s.DifferenceCents / 100:N2}";
            // The method name is the enum member name, left-aligned in 13 characters.
            sb.AppendLine($"{s.Method,-13} R$ {(decimal)s.ExpectedCents / 100,7:N2}  R$ {(decimal)s.DeclaredCents / 100,7:N2}  {diffText,10}");
            // Adds a justification line only under methods that have one.
            if (!string.IsNullOrWhiteSpace(s.Justification))
            {
                sb.AppendLine($"   Justificativa: {s.Justification}");
            }
        }
        sb.AppendLine("--------------------------------------------------");
        // Uses the all-methods sales total from the shift snapshot.
        sb.AppendLine($"TOTAL GERAL DE VENDAS: R$ {(decimal)shift.TotalSalesAllMethodsCents / 100:N2}");
        sb.AppendLine("==================================================");
        // Leaves blank space and a line for the operator's handwritten signature.
        sb.AppendLine("\n\n_____________________________________________");
        sb.AppendLine($"Assinatura do Operador: {closedByName}\n");
        
        // Returns the full receipt text, which CloseShift passes into the ShiftClosingReport.
        return sb.ToString();
    }
}
