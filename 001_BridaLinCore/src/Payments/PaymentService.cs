/*
 * Coordinates each payment step of a sale. ProcessPaymentAsync validates a request against a
 * SplitPaymentSession, picks an adapter by method and, once the adapter approves, writes the
 * payment row and a vault-protected outbox event in one SQLite transaction before appending the
 * record to the session. RefundPaymentAsync reloads a confirmed payment, asks the adapter for that
 * method to cancel it, then in one transaction marks the original REFUNDED, inserts a linked
 * refund row and queues a refund event. FindPaymentById and ListPaymentsBySale read
 * sale_payments_v2 back through ReadPaymentRow. The adapter map, clock and connectivity probe are
 * shared by all these calls.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BridaLin.Core.Offline;
using BridaLin.Core.Payments.Adapters;
using BridaLin.Core.Storage;

namespace BridaLin.Core.Payments;

/// <summary>
/// Gerencia pagamentos (dinheiro, Pix, cartão) e o pagamento dividido (split).
/// Registra as parcelas pagas incrementalmente na tabela sale_payments_v2 e emite o evento offline.
/// </summary>
public sealed class PaymentService
{
    /// <summary>
    /// Each operation opens its own connection from this database, and no connection is held
    /// between calls.
    /// </summary>
    private LocalDatabase db;
    /// <summary>
    /// Used here only to protect the JSON payload written to the outbox.
    /// </summary>
    private WindowsVault vault;
    /// <summary>
    /// Supplies the Unix-second timestamps for created_at and confirmed_at; defaults to the system
    /// clock.
    /// </summary>
    private readonly TimeProvider clock;
    /// <summary>
    /// Handed to the Pix and card adapters that GetAdapter creates; defaults to always online.
    /// </summary>
    private readonly Func<bool> isOnlineProbe;

    /// <summary>
    /// Filled by RegisterAdapter; a later registration for the same method replaces the earlier
    /// one.
    /// </summary>
    private readonly Dictionary<PaymentMethod, IPaymentAdapter> adapters = new();

    public PaymentService(LocalDatabase database, WindowsVault vault, TimeProvider? clock = null, Func<bool>? isOnlineProbe = null)
    {
        this.db = database;
        this.vault = vault;
        this.clock = clock ?? TimeProvider.System;
        this.isOnlineProbe = isOnlineProbe ?? (() => true);
    }

    private long Now => clock.GetUtcNow().ToUnixTimeSeconds();

    /// <summary>Registra adaptador de pagamento customizado.</summary>
    public void RegisterAdapter(PaymentMethod method, IPaymentAdapter adapter) => adapters[method] = adapter;

    /// <summary>
    /// A registered adapter wins. Otherwise a fresh built-in adapter is created on every call, and
    /// all card and voucher methods share a TefPaymentAdapter configured for CIELO. Any other
    /// method throws NotSupportedException.
    /// </summary>
    private IPaymentAdapter GetAdapter(PaymentMethod method)
    {
        if (adapters.TryGetValue(method, out var adapter)) return adapter;

        return method switch
        {
            PaymentMethod.CASH => new CashPaymentAdapter(),
            PaymentMethod.PIX => new PixPaymentAdapter(isOnlineProbe),
            PaymentMethod.DEBIT_CARD or PaymentMethod.CREDIT_CARD or PaymentMethod.TEF or PaymentMethod.VOUCHER_ALIMENTACAO or PaymentMethod.VOUCHER_REFEICAO => new TefPaymentAdapter("CIELO", isOnlineProbe, false),
            _ => throw new NotSupportedException($"Método de pagamento {method} não suportado.")
        };
    }

    /// <summary>
    /// Realiza um pagamento e o confirma no banco local SQLite offline.
    /// Registra cada framento pago incrementalmente para suportar pagamentos split.
    /// </summary>
    public async Task<PaymentRecord> ProcessPaymentAsync(SplitPaymentSession session, PaymentRequest request, CancellationToken cancellationToken = default)
    {
        // These checks run before any adapter call, so a failing check leaves no trace in the
        // database or the session.
        if (request.AmountCents <= 0)
            throw new ArgumentException("Valor a ser pago deve ser maior que zero.");

        if (session.IsFullyPaid)
            throw new InvalidOperationException("Venda já está com o valor total quitado.");

        // Only non-cash methods are limited to the remaining balance; a cash request may carry an
        // AmountCents above it. Example: with 3000 remaining, a card request for 3500 throws here.
        if (request.Method != PaymentMethod.CASH && request.AmountCents > session.RemainingCents)
        {
            throw new InvalidOperationException($"Valor informado (R$ {request.AmountCents / 100m:N2}) excede o saldo restante da venda (R$ {session.RemainingCents / 100m:N2}).");
        }

        var adapter = GetAdapter(request.Method);
        var response = await adapter.ProcessPaymentAsync(request, cancellationToken);

        // A declined or offline response becomes an exception, so nothing is stored and the
        // session is unchanged.
        if (!response.Success)
        {
            throw new InvalidOperationException("Pagamento não aprovado: " + (response.ErrorMessage ?? "Transação recusada."));
        }

        // Keeps PAY- plus the first 18 hex digits of a GUID, 22 characters in all.
        var id = $"PAY-{Guid.NewGuid():N}"[..22];
        // AmountCents comes from the adapter's paid amount, not from the request. ReceivedCents
        // falls back to that amount when the request gave none. ConfirmedAt is set only for a
        // CONFIRMED status.
        var record = new PaymentRecord(
            Id: id,
            SaleId: request.SaleId,
            TerminalId: request.TerminalId,
            Method: request.Method,
            AmountCents: response.PaidAmountCents,
            ReceivedCents: request.ReceivedCents > 0 ? request.ReceivedCents : response.PaidAmountCents,
            ChangeCents: response.ChangeCents,
            Installments: request.Installments,
            Status: response.Status,
            Nsu: response.Nsu,
            AuthorizationCode: response.AuthorizationCode,
            ProviderName: response.ProviderName,
            AcquirerName: response.AcquirerName,
            CardBrand: response.CardBrand,
            MaskedCardNumber: response.MaskedCardNumber,
            ExternalTxId: response.TransactionId,
            QrCodePayload: response.QrCodePayload,
            ErrorMessage: null,
            CreatedAt: Now,
            ConfirmedAt: response.Status == PaymentStatus.CONFIRMED ? Now : null,
            OriginalPaymentId: null);

        // The payment row, the optional cash row and the outbox event commit together; if anything
        // throws before Commit, disposing the transaction leaves it uncommitted.
        using (var con = db.Open())
        using (var tx = con.BeginTransaction())
        {
            // Nullable fields are bound as DBNull so their columns store NULL. Enums are stored by
            // name, which ReadPaymentRow parses back.
            Sql.Run(con, tx, @"INSERT INTO sale_payments_v2(
    id, sale_id, terminal_id, method, amount_cents, received_cents, change_cents,
    installments, status, nsu, authorization_code, provider_name, acquirer_name,
    card_brand, masked_card_number, external_txid, qr_code_payload, error_message,
    created_at, confirmed_at)
VALUES(
    $id, $sid, $tid, $m, $amt, $rec, $chg,
    $inst, $st, $nsu, $auth, $prov, $acq,
    $brand, $mask, $txid, $qr, $err,
    $now, $cnow)",
                ("$id", record.Id),
                ("$sid", record.SaleId),
                ("$tid", record.TerminalId),
                ("$m", record.Method.ToString()),
                ("$amt", record.AmountCents),
                ("$rec", record.ReceivedCents),
                ("$chg", record.ChangeCents),
                ("$inst", record.Installments),
                ("$st", record.Status.ToString()),
                ("$nsu", record.Nsu ?? (object)DBNull.Value),
                ("$auth", record.AuthorizationCode ?? (object)DBNull.Value),
                ("$prov", record.ProviderName ?? (object)DBNull.Value),
                ("$acq", record.AcquirerName ?? (object)DBNull.Value),
                ("$brand", record.CardBrand.ToString()),
                ("$mask", record.MaskedCardNumber ?? (object)DBNull.Value),
                ("$txid", record.ExternalTxId ?? (object)DBNull.Value),
                ("$qr", record.QrCodePayload ?? (object)DBNull.Value),
                ("$err", DBNull.Value),
                ("$now", record.CreatedAt),
                ("$cnow", record.ConfirmedAt ?? (object)DBNull.Value));

            // Cash payments are also written to the payments table. Any exception from that write
            // is caught, and the method goes on to the outbox insert and the commit.
            if (record.Method == PaymentMethod.CASH)
            {
                try
                {
                    Sql.Run(con, tx,
                        "INSERT OR REPLACE INTO payments VALUES($id, $sid, 'cash', $amt)",
                        ("$id", record.Id),
                        ("$sid", record.SaleId),
                        ("$amt", record.AmountCents));
                }
                catch { }
            }

            // Enfileirar sincronização via Outbox (evento offline de parcela de pagamento confirmado)
            var jsonPayments = JsonSerializer.Serialize(record);
            // The serialized PaymentRecord passes through the vault before it is stored as the
            // outbox payload.
            var enc = vault.Protect(jsonPayments);

            // The outbox id is derived from the payment id, and INSERT OR IGNORE keeps an existing
            // row with that id. created_at here is ISO-8601 text produced by SQLite, unlike the
            // Unix seconds stored in sale_payments_v2.
            Sql.Run(con, tx,
                @"INSERT OR IGNORE INTO outbox(id, company_id, branch_id, terminal_id, kind, payload, state, attempts, created_at)
VALUES($id, $c, $b, $t, 'payment.confirmed', $p, 'pending', 0, strftime('%Y-%m-%dT%H:%M:%fZ','now'))",
                ("$id", "OUT-PAY-" + record.Id),
                ("$c", request.CompanyId),
                ("$b", request.BranchId),
                ("$t", request.TerminalId),
                ("$p", enc));

            tx.Commit();
        }

        // The session learns of the payment only after the commit has succeeded.
        session.Payments.Add(record);
        return record;
    }

    /// <summary>
    /// Estorna/Cancela um pagamento de forma síncronizada na operadora e no SQLite local.
    /// </summary>
    public async Task<PaymentRecord> RefundPaymentAsync(string paymentId, string terminalId, string companyId, string branchId, CancellationToken cancellationToken = default)
    {
        // The original is reloaded from the database, so its status reflects any earlier refund.
        var original = FindPaymentById(paymentId) ?? throw new KeyNotFoundException("Pagamento '" + paymentId + "' não encontrado.");

        // Refund rows are stored as REFUNDED and refunded originals are updated to REFUNDED, so
        // neither passes this check again.
        if (original.Status != PaymentStatus.CONFIRMED)
        {
            throw new InvalidOperationException($"Apenas pagamentos confirmados podem ser estornados (status atual: {original.Status}).");
        }

        var adapter = GetAdapter(original.Method);
        // The provider receives the stored external transaction id, falling back to the local
        // payment id.
        var response = await adapter.CancelPaymentAsync(original.ExternalTxId ?? original.Id, original.Nsu, original.AmountCents, cancellationToken);

        if (!response.Success)
        {
            throw new InvalidOperationException("Estorno não aprovado pelo provedor: " + response.ErrorMessage);
        }

        // REF- plus 18 GUID hex digits. The refund keeps the original amount, has zero received
        // and change, and points back through OriginalPaymentId.
        var id = $"REF-{Guid.NewGuid():N}"[..22];
        var refundRecord = new PaymentRecord(
            Id: id,
            SaleId: original.SaleId,
            TerminalId: terminalId,
            Method: original.Method,
            AmountCents: original.AmountCents,
            ReceivedCents: 0,
            ChangeCents: 0,
            Installments: original.Installments,
            Status: PaymentStatus.REFUNDED,
            Nsu: response.Nsu ?? original.Nsu,
            AuthorizationCode: response.AuthorizationCode ?? "ESTORNO-OK",
            ProviderName: original.ProviderName,
            AcquirerName: original.AcquirerName,
            CardBrand: original.CardBrand,
            MaskedCardNumber: original.MaskedCardNumber,
            ExternalTxId: response.TransactionId,
            QrCodePayload: null,
            ErrorMessage: null,
            CreatedAt: Now,
            ConfirmedAt: Now,
            OriginalPaymentId: original.Id);

        // The provider cancellation above has already happened by this point. Marking the
        // original, inserting the refund row and queuing the event share this one transaction.
        using (var con = db.Open())
        using (var tx = con.BeginTransaction())
        {
            // Atualiza status original do registro
            Sql.Run(con, tx, "UPDATE sale_payments_v2 SET status='REFUNDED' WHERE id=$id",
                ("$id", original.Id));

            // Insere registro de estorno
            Sql.Run(con, tx,
                @"INSERT INTO sale_payments_v2(
    id, sale_id, terminal_id, method, amount_cents, received_cents, change_cents,
    installments, status, nsu, authorization_code, provider_name, acquirer_name,
    card_brand, masked_card_number, external_txid, error_message, created_at, confirmed_at, original_payment_id)
VALUES(
    $id, $sid, $tid, $m, $amt, 0, 0,
    $inst, 'REFUNDED', $nsu, $auth, $prov, $acq,
    $brand, $mask, $txid, NULL, $now, $now, $orig)",
                ("$id", refundRecord.Id),
                ("$sid", refundRecord.SaleId),
                ("$tid", refundRecord.TerminalId),
                ("$m", refundRecord.Method.ToString()),
                ("$amt", refundRecord.AmountCents),
                ("$inst", refundRecord.Installments),
                ("$nsu", refundRecord.Nsu ?? (object)DBNull.Value),
                ("$auth", refundRecord.AuthorizationCode ?? (object)DBNull.Value),
                ("$prov", refundRecord.ProviderName ?? (object)DBNull.Value),
                ("$acq", refundRecord.AcquirerName ?? (object)DBNull.Value),
                ("$brand", refundRecord.CardBrand.ToString()),
                ("$mask", refundRecord.MaskedCardNumber ?? (object)DBNull.Value),
                ("$txid", refundRecord.ExternalTxId ?? (object)DBNull.Value),
                ("$now", Now),
                ("$orig", original.Id));

            // Follows the same outbox pattern as payments, with kind payment.refunded and id
            // OUT-REF- plus the refund id.
            var jsonPayments = JsonSerializer.Serialize(refundRecord);
            var enc = vault.Protect(jsonPayments);
            Sql.Run(con, tx,
                @"INSERT OR IGNORE INTO outbox(id, company_id, branch_id, terminal_id, kind, payload, state, attempts, created_at)
VALUES($id, $c, $b, $t, 'payment.refunded', $p, 'pending', 0, strftime('%Y-%m-%dT%H:%M:%fZ','now'))",
                ("$id", "OUT-REF-" + refundRecord.Id),
                ("$c", companyId),
                ("$b", branchId),
                ("$t", terminalId),
                ("$p", enc));

            tx.Commit();
        }

        return refundRecord;
    }

    /// <summary>
    /// Recupera um PaymentRecord pelo Id.
    /// </summary>
    public PaymentRecord? FindPaymentById(string id)
    {
        // Opens its own connection, and the read runs without a transaction.
        using var con = db.Open();
        using var cmd = Sql.Cmd(con, null,
            "SELECT id, sale_id, terminal_id, method, amount_cents, received_cents, change_cents, installments, status, nsu, authorization_code, provider_name, acquirer_name, card_brand, masked_card_number, external_txid, qr_code_payload, error_message, created_at, confirmed_at, original_payment_id FROM sale_payments_v2 WHERE id=$id",
            ("$id", id));

        using var r = cmd.ExecuteReader();
        // Returns null when no row matches the id.
        if (!r.Read()) return null;

        return ReadPaymentRow(r);
    }

    /// <summary>
    /// Recupera todos os pagamentos de uma venda específica.
    /// </summary>
    public List<PaymentRecord> ListPaymentsBySale(string saleId)
    {
        using var con = db.Open();
        // Returns both original payments and their refund rows, ordered by creation time in Unix
        // seconds; a sale with no payments gives an empty list.
        using var cmd = Sql.Cmd(con, null,
            "SELECT id, sale_id, terminal_id, method, amount_cents, received_cents, change_cents, installments, status, nsu, authorization_code, provider_name, acquirer_name, card_brand, masked_card_number, external_txid, qr_code_payload, error_message, created_at, confirmed_at, original_payment_id FROM sale_payments_v2 WHERE sale_id=$sid ORDER BY created_at ASC",
            ("$sid", saleId));

        using var r = cmd.ExecuteReader();
        var list = new List<PaymentRecord>();
        while (r.Read())
        {
            list.Add(ReadPaymentRow(r));
        }
        return list;
    }

    /// <summary>
    /// Column indexes follow the order of the SELECT lists in FindPaymentById and
    /// ListPaymentsBySale, so changing either list means changing these reads.
    /// </summary>
    private static PaymentRecord ReadPaymentRow(SqliteDataReader r)
    {
        var id = r.GetString(0);
        var saleId = r.GetString(1);
        var terminalId = r.GetString(2);
        // Enum.Parse throws if a stored method or status name is not a member of the enum.
        var method = Enum.Parse<PaymentMethod>(r.GetString(3));
        var amountCents = r.GetInt64(4);
        var receivedCents = r.GetInt64(5);
        var changeCents = r.GetInt64(6);
        var installments = r.GetInt32(7);
        var status = Enum.Parse<PaymentStatus>(r.GetString(8));
        var nsu = r.IsDBNull(9) ? null : r.GetString(9);
        var auth = r.IsDBNull(10) ? null : r.GetString(10);
        var prov = r.IsDBNull(11) ? null : r.GetString(11);
        var acq = r.IsDBNull(12) ? null : r.GetString(12);
        var brandStr = r.GetString(13);
        // An unrecognised card brand falls back to the enum's default value instead of throwing.
        var brand = Enum.TryParse<CardBrand>(brandStr, out var b) ? b : default;
        var mask = r.IsDBNull(14) ? null : r.GetString(14);
        var extTx = r.IsDBNull(15) ? null : r.GetString(15);
        var qr = r.IsDBNull(16) ? null : r.GetString(16);
        var err = r.IsDBNull(17) ? null : r.GetString(17);
        var createdAt = r.GetInt64(18);
        // confirmed_at is NULL for payments that were not CONFIRMED when stored.
        var confirmedAt = r.IsDBNull(19) ? null : (long?)r.GetInt64(19);
        var orig = r.IsDBNull(20) ? null : r.GetString(20);

        return new PaymentRecord(id, saleId, terminalId, method, amountCents, receivedCents, changeCents, installments, status, nsu, auth, prov, acq, brand, mask, extTx, qr, err, createdAt, confirmedAt, orig);
    }
}
