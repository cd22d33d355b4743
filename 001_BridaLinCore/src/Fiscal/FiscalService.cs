/*
 * Keeps one fiscal profile per company and branch in SQLite, issues NFC-e invoices and cancels
 * them. Issuing validates the input and builds the access key, XML, digest and QR code URL through
 * NfceGenerator. It then writes the invoice row, an event log row, the profile counter increment
 * and a vault-protected outbox entry in one transaction. Cancelling finds the invoice by access
 * key, checks its status and age, and writes the status change, log row and outbox entry together.
 * All methods share the injected database, vault, clock and online probe, and each issue call
 * should get a freshly read config from GetFiscalConfig.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using BridaLin.Core.Offline;
using BridaLin.Core.Storage;

namespace BridaLin.Core.Fiscal
{
    /// <summary>
    /// Orquestrador de Negócios e Serviços do Ecossistema Fiscal (NFC-e Model 65)
    /// - Persiste perfis e configurações fiscais por filial.
    /// - Calcula chaves de acesso e URLs de QR Code da NFC-e.
    /// - Suporta fallback offline imediato (Contingência Offline) caso a SEFAZ esteja offline.
    /// - Salva as invoices e os payloads em Outbox SQLite transacional.
    /// </summary>
    public sealed class FiscalService
    {
        /// <summary>
        /// Opened once per public method call; every method disposes its connection and transaction
        /// before returning.
        /// </summary>
        private LocalDatabase _database;
        /// <summary>
        /// Wraps each outbox payload before it is stored, so the outbox never holds the raw
        /// serialized JSON.
        /// </summary>
        private WindowsVault _vault;
        /// <summary>
        /// Feeds Now and the issue timestamp; a fake TimeProvider makes key dates and the 24-hour
        /// cancel window testable.
        /// </summary>
        private readonly TimeProvider _clock;
        /// <summary>
        /// Asked once per issue call whether to keep NORMAL mode or switch to offline contingency.
        /// </summary>
        private readonly Func<bool> _isOnlineProbe;

        /// <summary>
        /// With no probe given, the default always reports online, so automatic contingency never
        /// happens unless a probe is supplied.
        /// </summary>
        public FiscalService(LocalDatabase database, WindowsVault vault, TimeProvider? clock = null, Func<bool>? isOnlineProbe = null)
        {
            _database = database;
            _vault = vault;
            _clock = clock ?? TimeProvider.System;
            _isOnlineProbe = isOnlineProbe ?? (() => true);
        }

        /// <summary>
        /// Unix seconds in UTC; each read calls the clock again, so several uses within one method
        /// can differ by a second.
        /// </summary>
        private long Now => _clock.GetUtcNow().ToUnixTimeSeconds();

        /// <summary>
        /// Salva ou atualiza o perfil fiscal de uma filial/empresa no banco SQLite.
        /// </summary>
        public void SaveFiscalProfile(FiscalCompanyConfig config)
        {
            // The profile id is built as PROF-{CompanyId}-{BranchId}, so saving the same company
            // and branch again updates the existing row instead of adding one. The update leaves
            // company_id, branch_id, terminal_id and created_at as first written.
            using var con = _database.Open();
            // A single statement, but if it throws before Commit, disposing the transaction
            // without committing leaves no row written.
            using var tx = con.BeginTransaction();

            // Cnpj, StateRegistration and StateUf are trimmed, so null values for them throw
            // before any SQL runs. UF is also upper-cased: " sp " is stored as "SP". The
            // environment enum is stored as its int value.
            Sql.Run(con, tx,
                @"INSERT INTO fiscal_profiles(
    id, company_id, branch_id, terminal_id, legal_name, trade_name, cnpj,
    state_registration, municipal_registration, state_uf, state_code_ibge, city_code_ibge,
    street, number, district, postal_code,
    tax_regime_crt, environment, csc_token_id, csc_token_value,
    allocated_series, next_invoice_number, created_at)
VALUES(
    $id, $cid, $bid, $tid, $legal, $trade, $cnpj,
    $ie, $im, $uf, $scod, $ccod,
    $street, $nro, $district, $cep,
    $crt, $env, $cscId, $cscVal,
    $ser, $next, $now)
ON CONFLICT(id) DO UPDATE SET
    legal_name=$legal, trade_name=$trade, cnpj=$cnpj, state_registration=$ie, municipal_registration=$im,
    state_uf=$uf, state_code_ibge=$scod, city_code_ibge=$ccod,
    street=$street, number=$nro, district=$district, postal_code=$cep,
    tax_regime_crt=$crt, environment=$env, csc_token_id=$cscId,
    csc_token_value=$cscVal, allocated_series=$ser, next_invoice_number=$next",
                ("$id", $"PROF-{config.CompanyId}-{config.BranchId}"),
                ("$cid", config.CompanyId),
                ("$bid", config.BranchId),
                ("$tid", "TERM-ALL"), // Default: aplicado a todos os terminais da filial
                ("$legal", config.LegalName),
                ("$trade", config.TradeName),
                ("$cnpj", config.Cnpj.Trim()),
                ("$ie", config.StateRegistration.Trim()),
                ("$uf", config.StateUf.Trim().ToUpperInvariant()),
                ("$scod", config.StateCodeIbge),
                ("$ccod", config.CityCodeIbge),
                ("$im", config.MunicipalRegistration),
                ("$street", config.Street),
                ("$nro", config.Number),
                ("$district", config.District),
                ("$cep", config.PostalCode),
                ("$crt", config.TaxRegimeCrt),
                ("$env", (int)config.Environment),
                ("$cscId", config.CscTokenId),
                ("$cscVal", config.CscTokenValue),
                ("$ser", config.AllocatedSeries),
                ("$next", config.NextInvoiceNumber),
                ("$now", Now));

            // The profile becomes visible to GetFiscalConfig only after this commit.
            tx.Commit();
        }

        /// <summary>
        /// Recupera o perfil fiscal configurado para a filial atual do PDV.
        /// </summary>
        public FiscalCompanyConfig? GetFiscalConfig(string companyId, string branchId)
        {
            // Looks up by company and branch columns, not by the PROF- id, and reads only the
            // first matching row.
            using var con = _database.Open();
            using var cmd = Sql.Cmd(con, null,
                @"SELECT company_id, branch_id, legal_name, trade_name, cnpj, state_registration,
       state_uf, state_code_ibge, city_code_ibge, tax_regime_crt, environment,
       csc_token_id, csc_token_value, allocated_series, next_invoice_number,
       municipal_registration, street, number, district, postal_code
FROM fiscal_profiles
WHERE company_id=$c AND branch_id=$b",
                ("$c", companyId), ("$b", branchId));

            // Columns 15 (municipal registration) and 18 (district) are the only ones checked for
            // NULL. A NULL in any other column makes its Get call throw instead of returning a
            // partial config.
            using var reader = cmd.ExecuteReader();
            // Null means no profile was saved for this company and branch.
            if (!reader.Read()) return null;

            // Arguments are positional and must follow the FiscalCompanyConfig constructor order.
            // The address columns come last in the SELECT, so a parameter's position does not match
            // its column index.
            return new FiscalCompanyConfig(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.IsDBNull(15) ? null : reader.GetString(15),
                reader.GetString(6),
                reader.GetInt32(7),
                reader.GetInt32(8),
                reader.GetString(16),
                reader.GetString(17),
                reader.IsDBNull(18) ? null : reader.GetString(18),
                reader.GetString(19),
                reader.GetInt32(9),
                (FiscalEnvironment)reader.GetInt32(10),
                reader.GetString(11),
                reader.GetString(12),
                reader.GetInt32(13),
                reader.GetInt64(14));
        }

        /// <summary>
        /// Emite de forma assíncrona uma NFC-e padrão SEFAZ.
        /// </summary>
        public async Task<FiscalInvoiceResult> IssueInvoiceAsync(FiscalInvoiceInput input, CancellationToken cancellationToken = default)
        {
            await Task.CompletedTask;

            // Both checks run before the probe, clock or database are touched, so rejected input
            // leaves no trace.
            if (input.Items.Count == 0)
                throw new ArgumentException("NFC-e requer ao menos um item de mercadoria.");

            if (input.Payments.Count == 0)
                throw new ArgumentException("NFC-e requer ao menos uma forma de pagamento quitada.");

            // Only NORMAL is switched when offline. Any other requested mode is kept as given
            // whether online or not.
            var isOnline = _isOnlineProbe();
            var mode = input.IssueMode;

            // Se offline, faz o fallback imediato e automático para contingência offline tpEmis 9
            if (!isOnline && mode == FiscalIssueMode.NORMAL)
            {
                mode = FiscalIssueMode.CONTINGENCY_OFFLINE;
            }

            // One timestamp is shared by the access key, XML, QR code, IssuedAt and AuthorizedAt,
            // so they all carry the same instant.
            var now = _clock.GetUtcNow();
            // Random.Next excludes the upper bound, so the value is 8 digits from 10000000 to
            // 99999998.
            var randomNumber = System.Random.Shared.Next(10000000, 99999999);

            // The CNPJ is stripped of '.', '/' and '-' before going into the key. For example,
            // "11.222.333/0001-44" becomes "11222333000144".
            var accessKey = NfceGenerator.GenerateAccessKey(
                input.Config.StateCodeIbge,
                now,
                input.Config.Cnpj.Replace(".", "").Replace("-", "").Replace("/", ""),
                input.Config.AllocatedSeries,
                input.Config.NextInvoiceNumber,
                mode,
                randomNumber);

            // The digest returned with the XML is reused in the QR code URL and stored with the
            // invoice.
            var (xmlContent, digestValue) = NfceGenerator.BuildNfceXml(input, accessKey, now, mode);

            // The QR total is summed from item TotalCents only; payments are checked for presence
            // but not added here.
            var totalNfce = input.Items.Sum(i => i.TotalCents);
            var qrCodeUrl = NfceGenerator.GenerateQrCodeUrl(
                accessKey,
                input.Config.Environment,
                mode,
                now,
                totalNfce,
                digestValue,
                input.Config.CscTokenId,
                input.Config.CscTokenValue,
                input.Config.StateUf);

            // Simulação de Resposta SEFAZ
            string? protocol = null;
            // protocol and authTime stay null in contingency, and the insert below turns them into
            // NULL columns.
            FiscalInvoiceStatus status;
            string authMessage;
            long? authTime = null;

            // Only a NORMAL mode (requested, and online) yields AUTHORIZED with a protocol and
            // authorization time.
            if (mode == FiscalIssueMode.NORMAL)
            {
                // Protocolo de autorização simulado
                protocol = $"1{input.Config.StateCodeIbge}{DateTime.UtcNow:yy}{System.Random.Shared.Next(100000000, 999999999)}";
                status = FiscalInvoiceStatus.AUTHORIZED;
                authMessage = "Autorizado o uso da NF-e (cStat: 100)";
                authTime = now.ToUnixTimeSeconds();
            }
            else
            {
                // Every non-NORMAL mode ends here: CONTINGENCY_PENDING with no protocol and
                // AuthorizedAt null.
                status = FiscalInvoiceStatus.CONTINGENCY_PENDING;
                authMessage = "Emitida em contingência offline (tpEmis: 9). Transmissão pendente.";
            }

            // Number comes from the caller's config, not from the stored counter. The UPDATE below
            // only adds one to the stored value, so each call needs a freshly read config or the
            // same number is issued again. InvoiceId is made from the whole access key.
            var result = new FiscalInvoiceResult(
                InvoiceId: "NFC-" + accessKey,
                AccessKey: accessKey,
                Series: input.Config.AllocatedSeries,
                Number: input.Config.NextInvoiceNumber,
                IssueMode: mode,
                Status: status,
                XmlContent: xmlContent,
                DigestValue: digestValue,
                QrCodeUrl: qrCodeUrl,
                ProtocolNumber: protocol,
                AuthorizationMessage: authMessage,
                IssuedAt: now.ToUnixTimeSeconds(),
                AuthorizedAt: authTime);

            // The invoice insert, event log, counter increment and outbox insert share this
            // transaction, so a failure in any of them before Commit writes none of them.
            using var con = _database.Open();
            using var tx = con.BeginTransaction();

            // The model column is fixed at 65 and status is stored by enum name, which is what
            // CancelInvoiceAsync compares against. The event id below keeps the first 20
            // characters of "EVT-" plus a 32-hex GUID, i.e. "EVT-" and 16 hex digits. Its status
            // code is 100 for NORMAL and 999 otherwise.
            Sql.Run(con, tx,
                @"INSERT INTO fiscal_invoices(
    id, sale_id, terminal_id, access_key, model, series, invoice_number,
    issue_mode, status, xml_content, digest_value, qr_code_url, protocol_number,
    contingency_reason, issued_at, authorized_at, created_at)
VALUES(
    $id, $sid, $tid, $key, 65, $ser, $num,
    $mode, $st, $xml, $dig, $qr, $prot,
    $creason, $iss, $auth, $now)",
                ("$id", result.InvoiceId),
                ("$sid", input.SaleId),
                ("$tid", input.TerminalId),
                ("$key", result.AccessKey),
                ("$ser", result.Series),
                ("$num", result.Number),
                ("$mode", (int)result.IssueMode),
                ("$st", result.Status.ToString()),
                ("$xml", result.XmlContent),
                ("$dig", result.DigestValue),
                ("$qr", result.QrCodeUrl),
                ("$prot", (object?)result.ProtocolNumber ?? DBNull.Value),
                ("$creason", (object?)input.ContingencyReason ?? DBNull.Value),
                ("$iss", result.IssuedAt),
                ("$auth", (object?)result.AuthorizedAt ?? DBNull.Value),
                ("$now", Now));

            // Criar evento de log fiscal de resposta da SEFAZ
            Sql.Run(con, tx,
                @"INSERT INTO fiscal_events_log(id, invoice_id, event_type, status_code, status_message, protocol_number, created_at)
VALUES($id, $invid, $etype, $scod, $smsg, $prot, $now)",
                ("$id", ("EVT-" + Guid.NewGuid().ToString("N")).Substring(0, 20)),
                ("$invid", result.InvoiceId),
                ("$etype", mode == FiscalIssueMode.NORMAL ? "AUTORIZACAO" : "CONTINGENCIA"),
                ("$scod", mode == FiscalIssueMode.NORMAL ? 100 : 999),
                ("$smsg", result.AuthorizationMessage ?? "OK"),
                ("$prot", (object?)result.ProtocolNumber ?? DBNull.Value),
                ("$now", Now));

            // Incrementar o próximo número fiscal da série no perfil da filial
            Sql.Run(con, tx,
                @"UPDATE fiscal_profiles
SET next_invoice_number = next_invoice_number + 1
WHERE company_id=$c AND branch_id=$b",
                ("$c", input.Config.CompanyId),
                ("$b", input.Config.BranchId));

            // Colocar na Outbox para sincronização remota segura da nota gerada
            var json = System.Text.Json.JsonSerializer.Serialize(result);
            // The whole result is serialized first, XML included, and only the vault output is
            // written to the outbox payload column.
            var protectedPayload = _vault.Protect(json);

            // The outbox id is derived from the invoice id, so with INSERT OR IGNORE a second row
            // with the same id is skipped silently. created_at here is ISO text from SQLite's own
            // clock, unlike the Unix seconds used by the other tables.
            Sql.Run(con, tx,
                @"INSERT OR IGNORE INTO outbox(id, company_id, branch_id, terminal_id, kind, payload, state, attempts, created_at)
VALUES($id, $c, $b, $t, 'fiscal.invoice_emitted', $p, 'pending', 0, strftime('%Y-%m-%dT%H:%M:%fZ','now'))",
                ("$id", "OUT-FISCAL-" + result.InvoiceId),
                ("$c", input.Config.CompanyId),
                ("$b", input.Config.BranchId),
                ("$t", input.TerminalId),
                ("$p", protectedPayload));

            // After this, the incremented counter is in the profile, so the caller must re-read
            // the config before issuing the next invoice.
            tx.Commit();
            return result;
        }

        /// <summary>
        /// Executa o cancelamento de NFC-e autorizada na SEFAZ (evento 110111).
        /// </summary>
        public async Task<FiscalInvoiceResult> CancelInvoiceAsync(string accessKey, string reason, string terminalId, string companyId, string branchId, CancellationToken cancellationToken = default)
        {
            await Task.CompletedTask;

            // The length is counted before trimming, so surrounding spaces count toward the 15
            // characters. A 14-character reason is rejected.
            if (string.IsNullOrWhiteSpace(reason) || reason.Length < 15)
                throw new ArgumentException("Motivo do cancelamento fiscal deve ter no mínimo 15 caracteres (exigência SEFAZ).");

            using var con = _database.Open();
            using var tx = con.BeginTransaction();

            // Buscar nota no banco
            using var cmd = Sql.Cmd(con, tx,
                "SELECT id, status, issued_at, series, invoice_number, xml_content, digest_value, qr_code_url FROM fiscal_invoices WHERE access_key=$k",
                ("$k", accessKey));

            // The invoice is found by access key; an unknown key throws before anything is
            // written, and the transaction is rolled back on dispose.
            using var reader = cmd.ExecuteReader();
            if (!reader.Read())
                throw new KeyNotFoundException($"NFC-e com chave '{accessKey}' não encontrada.");

            var invoiceId = reader.GetString(0);
            var currentStatus = reader.GetString(1);
            var issuedAt = reader.GetInt64(2);
            var series = reader.GetInt32(3);
            var number = reader.GetInt64(4);
            var xml = reader.GetString(5);
            var digest = reader.GetString(6);
            var qr = reader.GetString(7);

            // Only an already CANCELLED status is refused, so CONTINGENCY_PENDING invoices also
            // pass. The age check below uses strict greater-than. Issued at t, a cancel at t+86400
            // is allowed and one at t+86401 is refused.
            if (currentStatus == FiscalInvoiceStatus.CANCELLED.ToString())
                throw new InvalidOperationException("NFC-e já se encontra cancelada.");

            // SEFAZ restriction: cancel must happen within 24 hours of issuance
            if (Now - issuedAt > 86400)
                throw new InvalidOperationException("Prazo legal para cancelamento de NFC-e expirado (limite de 24 horas).");

            // Protocolo de cancelamento
            var cancellationProtocol = $"135{DateTime.UtcNow:yy}{System.Random.Shared.Next(100000000, 999999999)}";

            // The status text 'CANCELLED' matches the enum name checked above, so a second cancel
            // of this invoice fails. The following log id keeps 20 characters of "EVT-CNC-" plus a
            // GUID, i.e. 12 hex digits, and the logged reason is trimmed.
            Sql.Run(con, tx,
                "UPDATE fiscal_invoices SET status='CANCELLED', cancelled_at=$now WHERE id=$id",
                ("$now", Now),
                ("$id", invoiceId));

            // Log do evento de resposta
            Sql.Run(con, tx,
                @"INSERT INTO fiscal_events_log(id, invoice_id, event_type, status_code, status_message, protocol_number, created_at)
VALUES($id, $invid, 'CANCELAMENTO', 135, $smsg, $prot, $now)",
                ("$id", ("EVT-CNC-" + Guid.NewGuid().ToString("N")).Substring(0, 20)),
                ("$invid", invoiceId),
                ("$smsg", "Cancelamento homologado: " + reason.Trim()),
                ("$prot", cancellationProtocol),
                ("$now", Now));

            // Coloca na Outbox o cancelamento
            var cancelResult = new { InvoiceId = invoiceId, AccessKey = accessKey, Reason = reason, ProtocolNumber = cancellationProtocol, CancelledAt = Now };
            // The outbox payload is an anonymous object with the untrimmed reason and a fresh Now,
            // protected by the vault like the issue payload.
            var protectedCancel = _vault.Protect(System.Text.Json.JsonSerializer.Serialize(cancelResult));

            // The "OUT-FISCAL-CNC-" prefix keeps this id distinct from the issue entry, so both
            // outbox rows can exist for one invoice. Company, branch and terminal come from the
            // arguments, not from the stored invoice.
            Sql.Run(con, tx,
                @"INSERT OR IGNORE INTO outbox(id, company_id, branch_id, terminal_id, kind, payload, state, attempts, created_at)
VALUES($id, $c, $b, $t, 'fiscal.invoice_cancelled', $p, 'pending', 0, strftime('%Y-%m-%dT%H:%M:%fZ','now'))",
                ("$id", "OUT-FISCAL-CNC-" + invoiceId),
                ("$c", companyId),
                ("$b", branchId),
                ("$t", terminalId),
                ("$p", protectedCancel));

            // The status change, log row and outbox entry become visible together here.
            tx.Commit();

            // Built from the stored row plus the cancellation data. IssueMode is always reported
            // as NORMAL, and AuthorizedAt holds a fresh Now taken at cancellation, not the
            // original authorization time.
            return new FiscalInvoiceResult(
                InvoiceId: invoiceId,
                AccessKey: accessKey,
                Series: series,
                Number: number,
                IssueMode: FiscalIssueMode.NORMAL,
                Status: FiscalInvoiceStatus.CANCELLED,
                XmlContent: xml,
                DigestValue: digest,
                QrCodeUrl: qr,
                ProtocolNumber: cancellationProtocol,
                AuthorizationMessage: "Cancelamento de NF-e homologado (cStat: 135)",
                IssuedAt: issuedAt,
                AuthorizedAt: Now);
        }
    }
}
