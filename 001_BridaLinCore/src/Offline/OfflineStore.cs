/*
 * Records one finished sale in the local database inside a single transaction. It first checks the
 * operator PIN against the stored protected credential. If the sale Id already exists it returns
 * the stored total; otherwise it writes the sale, its items, one payment and a pending sync event
 * together. The same IDataProtector that reads the credential also protects the event payload,
 * while the payload hash is taken over the unprotected JSON. If any step throws, the transaction
 * is disposed without Commit and none of the rows are kept.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BridaLin.Core.Storage;

namespace BridaLin.Core.Offline;

/// <summary>
/// Grava a venda concluida no banco local, numa transacao, com o evento que o SyncEngine envia
/// depois. A mesma venda (mesmo Id) gravada de novo nao duplica nada.
/// </summary>
public sealed class OfflineStore
{
    private readonly LocalDatabase _database;
    private readonly IDataProtector _protector;
    private readonly TimeProvider _clock;

    public OfflineStore(LocalDatabase database, IDataProtector protector, TimeProvider? clock = null)
    {
        _database = database;
        _protector = protector;
        _clock = clock ?? TimeProvider.System;
    }

    private long Now => _clock.GetUtcNow().ToUnixTimeSeconds();

    /// <summary>SHA-256 em hexadecimal do texto UTF-8.</summary>
    public static string Hash(string payload) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();

    public SaleResult RecordSale(SaleRequest request, string operatorPin)
    {
        using var db = _database.Open();
        using var tx = db.BeginTransaction();

        // O PIN do operador e conferido com a credencial protegida que veio da Central.
        var credential = Sql.Value(db, tx, """
            SELECT u.protected_credentials FROM users u
            JOIN terminal_registrations tr ON tr.company_id = u.company_id AND tr.branch_id = u.branch_id
            WHERE u.id=$op AND tr.terminal_id=$t AND u.is_active=1
            """, ("$op", request.OperatorId), ("$t", request.TerminalId)) as string;
        string? pin;
        // Any failure to unprotect, like a missing or inactive user, leaves pin null, so all these
        // cases end in the same UnauthorizedAccessException.
        try { pin = credential is null ? null : _protector.Unprotect(credential); }
        catch { pin = null; }
        if (pin != operatorPin)
            throw new UnauthorizedAccessException("PIN do operador invalido.");

        // The replay check comes after the PIN check, so a repeated call with a wrong PIN still
        // fails. A valid repeat returns the stored total with the flag true and writes nothing.
        if (Sql.Value(db, tx, "SELECT total_cents FROM sales WHERE id=$id", ("$id", request.Id)) is long stored)
            return new SaleResult(request.Id, stored, true);

        // Each line is rounded to whole cents before summing, and then the sale discount is
        // subtracted. Example: quantity 0.375 at 1999 cents gives 749.625, rounded away from zero
        // to 750; two such lines with a 100-cent discount total 1400.
        long total = request.Items.Sum(i => (long)decimal.Round(i.Quantity * i.UnitCents, 0, MidpointRounding.AwayFromZero)) - request.DiscountCents;
        // The sale row goes in first because sale_items and payments reference sales(id). With
        // foreign keys on, its terminal id must already exist in terminals.
        Sql.Run(db, tx, """
            INSERT INTO sales(id, terminal_id, shift_id, operator_id, total_cents, created_at)
            VALUES($id, $t, $s, $op, $total, $now)
            """, ("$id", request.Id), ("$t", request.TerminalId), ("$s", request.ShiftId),
            ("$op", request.OperatorId), ("$total", total), ("$now", Now));
        // The array index becomes the line number, which together with sale_id forms the
        // sale_items key.
        for (var line = 0; line < request.Items.Length; line++)
        {
            var item = request.Items[line];
            Sql.Run(db, tx, """
                INSERT INTO sale_items(sale_id, line, product_id, quantity, unit_cents)
                VALUES($sale, $line, $p, $q, $u)
                """, ("$sale", request.Id), ("$line", line), ("$p", item.ProductId), ("$q", item.Quantity), ("$u", item.UnitCents));
        }
        // No column list is given, so the values follow the table's column order: id, sale_id,
        // method, amount_cents. The whole total is recorded as one payment.
        Sql.Run(db, tx, "INSERT INTO payments VALUES($id, $sale, $method, $amount)",
            ("$id", request.PaymentId), ("$sale", request.Id), ("$method", request.Method), ("$amount", total));

        var payload = JsonSerializer.Serialize(request);
        // The event starts as PENDENTE; attempts, next_attempt and lease_until take their table
        // defaults.
        Sql.Run(db, tx, """
            INSERT INTO sync_events(id, sale_id, kind, protected_payload, payload_hash, state, created_at)
            VALUES($id, $sale, 'sale_created', $p, $h, 'PENDENTE', $now)
            """, ("$id", Guid.NewGuid().ToString()), ("$sale", request.Id), ("$p", _protector.Protect(payload)),
            ("$h", Hash(payload)), ("$now", Now));
        tx.Commit();
        // false marks a newly written sale.
        return new SaleResult(request.Id, total, false);
    }
}
