/*
 * Stores customers, sales orders with their items, and installment receivables in a SQLite
 * database reached through LocalDatabase, with each method opening and disposing its own
 * connection. Writes that touch several rows run in one transaction committed as the last step, so
 * a failure before commit leaves none of them written. BillOrderToSale moves an order to BILLED
 * once, reading and updating inside one transaction. CreateInstallmentTitles splits a financed
 * amount into dated titles and raises the customer's used credit by the same total.
 * ListTitlesBySale reads those titles back, and FormatCarnetReceipt turns a customer and titles
 * into fixed-width printable text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using BridaLin.Core.Storage;

namespace BridaLin.Core.Customers
{
    public sealed class CustomerService
    {
        /// <summary>
        /// Database handle shared by every method; each call opens its own connection from it, so
        /// no connection or transaction outlives a single method call.
        /// </summary>
        private readonly LocalDatabase _database;

        public CustomerService(LocalDatabase database)
        {
            _database = database;
        }

        // ==================================================================
        // 1. CADASTRO E MEMORIAL DE CLIENTES
        // ==================================================================
        public void SaveCustomer(CustomerRecord customer)
        {
            // Upserts by id: a new id inserts every column, while an existing id overwrites only
            // the fields listed in the conflict clause. updated_at is taken from the clock in UTC
            // Unix seconds, not from the record.
            using var conn = _database.Open();
            using var transaction = conn.BeginTransaction();

            using var command = conn.CreateCommand();
            command.Transaction = transaction;

            // Company, branch, document and used credit are set only on the first insert; the update
            // branch leaves them as they are, so a record read before CreateInstallmentTitles ran
            // keeps that increase.
            command.CommandText = @"
    INSERT INTO customers(
        id, company_id, branch_id, name, document_cpf_cnpj, phone, email, address,
        credit_limit_cents, used_credit_cents, is_blocked, block_reason, loyalty_points, updated_at
    ) VALUES(
        @id, @cid, @bid, @name, @doc, @phone, @email, @addr,
        @limit, @used, @blocked, @reason, @points, @updated
    )
    ON CONFLICT(id) DO UPDATE SET
        name = excluded.name,
        phone = excluded.phone,
        email = excluded.email,
        address = excluded.address,
        credit_limit_cents = excluded.credit_limit_cents,
        is_blocked = excluded.is_blocked,
        block_reason = excluded.block_reason,
        loyalty_points = excluded.loyalty_points,
        updated_at = excluded.updated_at;";

            command.Parameters.AddWithValue("@id", customer.Id);
            command.Parameters.AddWithValue("@cid", customer.CompanyId);
            command.Parameters.AddWithValue("@bid", customer.BranchId);
            command.Parameters.AddWithValue("@name", customer.Name);
            // The document is trimmed before storage, but because the update branch does not touch
            // document_cpf_cnpj, the trimmed value is written only on the first insert.
            command.Parameters.AddWithValue("@doc", customer.DocumentCpfCnpj.Trim());
            // Optional contact fields map null to DBNull so the column holds SQL NULL, which the
            // readers turn back into null through IsDBNull.
            command.Parameters.AddWithValue("@phone", (object?)customer.Phone ?? DBNull.Value);
            command.Parameters.AddWithValue("@email", (object?)customer.Email ?? DBNull.Value);
            command.Parameters.AddWithValue("@addr", (object?)customer.Address ?? DBNull.Value);
            command.Parameters.AddWithValue("@limit", customer.CreditLimitCents);
            command.Parameters.AddWithValue("@used", customer.UsedCreditCents);
            // Stored as 1 or 0; the readers treat only 1 as blocked.
            command.Parameters.AddWithValue("@blocked", customer.IsBlocked ? 1 : 0);
            command.Parameters.AddWithValue("@reason", (object?)customer.BlockReason ?? DBNull.Value);
            command.Parameters.AddWithValue("@points", customer.LoyaltyPoints);
            command.Parameters.AddWithValue("@updated", DateTimeOffset.UtcNow.ToUnixTimeSeconds());

            command.ExecuteNonQuery();
            transaction.Commit();
        }

        /// <summary>
        /// Returns at most 25 customers ordered by name. A row matches on a substring of its name
        /// or phone, an exact id, or a document equal to the query once separators are removed. A
        /// blank query becomes "%%", which matches every name, so it lists the first 25 customers.
        /// The query must not be null, since Trim is called on it.
        /// </summary>
        public List<CustomerRecord> SearchCustomers(string query)
        {
            // Separators are stripped from the query and from the stored document alike, so a CPF/CNPJ
            // matches whether it was saved or typed formatted or as bare digits.
            var cleanDoc = query.Trim().Replace(".", "").Replace("-", "").Replace("/", "").Replace(" ", "");
            using var conn = _database.Open();
            using var command = conn.CreateCommand();

            command.CommandText = @"
    SELECT id, company_id, branch_id, name, document_cpf_cnpj, phone, email, address,
           credit_limit_cents, used_credit_cents, is_blocked, block_reason, loyalty_points, updated_at
    FROM customers
    WHERE name LIKE @q OR REPLACE(REPLACE(REPLACE(REPLACE(document_cpf_cnpj, '.', ''), '-', ''), '/', ''), ' ', '') = @clean OR phone LIKE @q OR id = @raw
    ORDER BY name
    LIMIT 25;";

            // The trimmed query is wrapped in % for a substring LIKE, and any % or _ the user
            // types keeps its wildcard meaning. SQLite LIKE ignores case for ASCII letters by
            // default, so "ana" finds "Ana".
            command.Parameters.AddWithValue("@q", $"%{query.Trim()}%");
            // Example: "12.345.678/0001-90" becomes "12345678000190", which equals a stored
            // "12.345.678/0001-90" after the REPLACE chain in the WHERE clause.
            command.Parameters.AddWithValue("@clean", cleanDoc);
            // The id is compared exactly after trimming, with no LIKE.
            command.Parameters.AddWithValue("@raw", query.Trim());

            using var reader = command.ExecuteReader();
            var list = new List<CustomerRecord>();
            while (reader.Read())
            {
                // Column order here must match both the SELECT list and the CustomerRecord
                // constructor. Columns 5, 6, 7 and 11 go through IsDBNull; the rest are read as
                // non-null.
                list.Add(new CustomerRecord(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetString(6), reader.IsDBNull(7) ? null : reader.GetString(7),
                    reader.GetInt64(8), reader.GetInt64(9), reader.GetInt32(10) == 1, reader.IsDBNull(11) ? null : reader.GetString(11),
                    reader.GetInt32(12), reader.GetInt64(13)));
            }
            return list;
        }

        /// <summary>
        /// Exact-id lookup that returns null when no row exists. CheckCreditAvailability and
        /// CreateInstallmentTitles both call it, and each call uses its own connection.
        /// </summary>
        public CustomerRecord? GetCustomerById(string id)
        {
            using var conn = _database.Open();
            using var command = conn.CreateCommand();
            command.CommandText = @"
    SELECT id, company_id, branch_id, name, document_cpf_cnpj, phone, email, address,
           credit_limit_cents, used_credit_cents, is_blocked, block_reason, loyalty_points, updated_at
    FROM customers WHERE id = @id;";
            command.Parameters.AddWithValue("@id", id);
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            return new CustomerRecord(
                reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4),
                reader.IsDBNull(5) ? null : reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetString(6), reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.GetInt64(8), reader.GetInt64(9), reader.GetInt32(10) == 1, reader.IsDBNull(11) ? null : reader.GetString(11),
                reader.GetInt32(12), reader.GetInt64(13));
        }

        /// <summary>
        /// The checks run in order: unknown customer, then block, then amount. A missing customer
        /// reports 0 available, and a blocked one reports its block reason, or a default message
        /// when the reason is null. A request equal to the available credit passes, because only a
        /// strictly larger request is refused. The last constructor argument is true on every
        /// refusal and false on approval. Nothing is written here, and CreateInstallmentTitles
        /// repeats only the existence and block checks.
        /// </summary>
        public CreditCheckResult CheckCreditAvailability(string customerId, long requestedCents)
        {
            var customer = GetCustomerById(customerId);
            if (customer == null) return new CreditCheckResult(false, 0, requestedCents, false, "Cliente não cadastrado no sistema.", true);
            if (customer.IsBlocked) return new CreditCheckResult(false, customer.AvailableCreditCents, requestedCents, true, customer.BlockReason ?? "Cliente bloqueado para compras a prazo.", true);
            if (requestedCents > customer.AvailableCreditCents)
            {
                // Cents are shown in reais by dividing by 100m; for example, 15050 cents becomes
                // 150.50, formatted with two decimals under the current culture.
                return new CreditCheckResult(false, customer.AvailableCreditCents, requestedCents, false, 
                    $"Valor solicitado (R$ {requestedCents / 100m:N2}) excede o limite disponível (R$ {customer.AvailableCreditCents / 100m:N2}).", true);
            }
            return new CreditCheckResult(true, customer.AvailableCreditCents, requestedCents, false, null, false);
        }

        // ==================================================================
        // 2. ORÇAMENTOS E PEDIDOS — CONTROLE ANTI-FATURAMENTO DUPLO
        // ==================================================================
        public void SaveOrder(SalesOrderRecord order)
        {
            // Upserts the order header and its items in one transaction. Saving an existing id
            // updates only status, billed_sale_id and billed_at, so the number, customer and
            // amounts keep their first saved values. Items use DO NOTHING on an id conflict, so a
            // stored item is never changed. Items missing from order.Items are never deleted; only
            // new item ids are added.
            using var conn = _database.Open();
            using var transaction = conn.BeginTransaction();

            using var command = conn.CreateCommand();
            command.Transaction = transaction;

            command.CommandText = @"
    INSERT INTO sales_orders(
        id, order_number, company_id, branch_id, customer_id, customer_name, customer_document,
        status, gross_cents, discount_cents, net_cents, billed_sale_id, created_at, billed_at
    ) VALUES(
        @id, @num, @cid, @bid, @cuid, @cname, @cdoc,
        @status, @gross, @disc, @net, @bsale, @created, @billed
    )
    ON CONFLICT(id) DO UPDATE SET
        status = excluded.status,
        billed_sale_id = excluded.billed_sale_id,
        billed_at = excluded.billed_at;";

            command.Parameters.AddWithValue("@id", order.Id);
            command.Parameters.AddWithValue("@num", order.OrderNumber);
            command.Parameters.AddWithValue("@cid", order.CompanyId);
            command.Parameters.AddWithValue("@bid", order.BranchId);
            // Customer id and document may be null, but CustomerName is always written.
            command.Parameters.AddWithValue("@cuid", (object?)order.CustomerId ?? DBNull.Value);
            command.Parameters.AddWithValue("@cname", order.CustomerName);
            command.Parameters.AddWithValue("@cdoc", (object?)order.CustomerDocument ?? DBNull.Value);
            command.Parameters.AddWithValue("@status", order.Status);
            command.Parameters.AddWithValue("@gross", order.GrossCents);
            command.Parameters.AddWithValue("@disc", order.DiscountCents);
            command.Parameters.AddWithValue("@net", order.NetCents);
            command.Parameters.AddWithValue("@bsale", (object?)order.BilledSaleId ?? DBNull.Value);
            command.Parameters.AddWithValue("@created", order.CreatedAt);
            command.Parameters.AddWithValue("@billed", (object?)order.BilledAt ?? DBNull.Value);
            command.ExecuteNonQuery();

            // Itens do Pedido
            foreach (var item in order.Items)
            {
                // Each item command joins the same transaction, so a failure on any item also
                // discards the header, since Commit is not reached before the transaction is
                // disposed.
                using var cItem = conn.CreateCommand();
                cItem.Transaction = transaction;
                cItem.CommandText = @"
    INSERT INTO sales_order_items(id, order_id, product_id, description, quantity, unit_price_cents, discount_cents, total_cents)
    VALUES(@id, @oid, @pid, @desc, @qty, @unit, @disc, @tot)
    ON CONFLICT(id) DO NOTHING;";
                cItem.Parameters.AddWithValue("@id", item.Id);
                // order_id comes from the order, not from the item, so every item lands under this
                // order.
                cItem.Parameters.AddWithValue("@oid", order.Id);
                cItem.Parameters.AddWithValue("@pid", item.ProductId);
                cItem.Parameters.AddWithValue("@desc", item.Description);
                // Quantity is stored as a double and read back through Convert.ToDecimal in
                // FindOrder.
                cItem.Parameters.AddWithValue("@qty", (double)item.Quantity);
                cItem.Parameters.AddWithValue("@unit", item.UnitPriceCents);
                cItem.Parameters.AddWithValue("@disc", item.DiscountCents);
                cItem.Parameters.AddWithValue("@tot", item.TotalCents);
                cItem.ExecuteNonQuery();
            }

            transaction.Commit();
        }

        /// <summary>
        /// Looks up an order whose number or id equals the trimmed argument, with LIMIT 1 returning
        /// a single row if several match. Returns null when nothing matches. Otherwise a second
        /// query loads the items.
        /// </summary>
        public SalesOrderRecord? FindOrder(string orderNumberOrId)
        {
            using var conn = _database.Open();
            using var command = conn.CreateCommand();
            command.CommandText = @"
    SELECT id, order_number, company_id, branch_id, customer_id, customer_name, customer_document,
           status, gross_cents, discount_cents, net_cents, billed_sale_id, created_at, billed_at
    FROM sales_orders
    WHERE (order_number = @q OR id = @q)
    LIMIT 1;";
            command.Parameters.AddWithValue("@q", orderNumberOrId.Trim());

            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;

            // Every header column is copied into locals before the reader closes, because the
            // record is built only after the items have been read.
            var orderId = reader.GetString(0);
            var orderNum = reader.GetString(1);
            var comp = reader.GetString(2);
            var branch = reader.GetString(3);
            var cuid = reader.IsDBNull(4) ? null : reader.GetString(4);
            var cname = reader.GetString(5);
            var cdoc = reader.IsDBNull(6) ? null : reader.GetString(6);
            var stat = reader.GetString(7);
            var gross = reader.GetInt64(8);
            var disc = reader.GetInt64(9);
            var net = reader.GetInt64(10);
            var bsale = reader.IsDBNull(11) ? null : reader.GetString(11);
            var created = reader.GetInt64(12);
            long? billed = reader.IsDBNull(13) ? null : reader.GetInt64(13);

            // The header reader must be closed before another command runs on the same connection.
            reader.Close();

            // The items query has no ORDER BY, so the list follows whatever order SQLite returns.
            using var cItems = conn.CreateCommand();
            cItems.CommandText = @"
    SELECT id, order_id, product_id, description, quantity, unit_price_cents, discount_cents, total_cents
    FROM sales_order_items WHERE order_id = @oid;";
            cItems.Parameters.AddWithValue("@oid", orderId);
            using var rItems = cItems.ExecuteReader();
            var items = new List<SalesOrderItemRecord>();
            while (rItems.Read())
            {
                // Convert.ToDecimal rounds the double to at most 15 significant digits, so a
                // quantity such as 0.1 comes back as 0.1m.
                items.Add(new SalesOrderItemRecord(
                    rItems.GetString(0), rItems.GetString(1), rItems.GetString(2), rItems.GetString(3),
                    Convert.ToDecimal(rItems.GetDouble(4)), rItems.GetInt64(5), rItems.GetInt64(6), rItems.GetInt64(7)));
            }

            return new SalesOrderRecord(orderId, orderNum, comp, branch, cuid, cname, cdoc, stat, gross, disc, net, bsale, created, billed, items);
        }

        /// <summary>
        /// Marks an order as billed against one sale, at most once, with the read and the update
        /// sharing one transaction. It throws if the id is unknown, or if the order already has
        /// status BILLED or a non-blank billed_sale_id; either one alone blocks a second billing.
        /// </summary>
        public void BillOrderToSale(string orderId, string saleId)
        {
            using var conn = _database.Open();
            using var transaction = conn.BeginTransaction();

            using var check = conn.CreateCommand();
            check.Transaction = transaction;
            check.CommandText = "SELECT status, billed_sale_id FROM sales_orders WHERE id = @id;";
            check.Parameters.AddWithValue("@id", orderId);
            using var r = check.ExecuteReader();
            if (!r.Read()) throw new InvalidOperationException("Pedido não localizado.");
            var currentStatus = r.GetString(0);
            var currentBill = r.IsDBNull(1) ? null : r.GetString(1);
            // Closing the reader lets the update command run on the same connection and
            // transaction.
            r.Close();

            // The message appends currentBill, which is empty when the status alone is BILLED and
            // no sale id is stored.
            if (currentStatus == "BILLED" || !string.IsNullOrWhiteSpace(currentBill))
                throw new InvalidOperationException("Este pedido já foi faturado anteriormente na venda #" + currentBill + ". Faturamento duplo proibido.");

            using var update = conn.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = @"
    UPDATE sales_orders
    SET status = 'BILLED', billed_sale_id = @sid, billed_at = @now
    WHERE id = @id;";
            update.Parameters.AddWithValue("@sid", saleId);
            // billed_at uses UTC Unix seconds, the same clock as updated_at in SaveCustomer.
            update.Parameters.AddWithValue("@now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            update.Parameters.AddWithValue("@id", orderId);
            update.ExecuteNonQuery();

            transaction.Commit();
        }

        // ==================================================================
        // 3. CONTAS A RECEBER — CARNÊ E CONFISSÃO DE DÍVIDA
        // ==================================================================
        public List<ReceivableTitleRecord> CreateInstallmentTitles(string customerId, string saleId, long financedAmountCents, int installmentsCount, int firstDueDays = 30, int intervalDays = 30)
        {
            // Inputs are validated before any database work: at least one installment and a
            // positive amount. The customer must then exist and not be blocked; this lookup uses
            // its own connection before the transaction below opens. All titles and the
            // used-credit increase are written in one transaction, so either all of them appear or
            // none do.
            if (installmentsCount <= 0) throw new ArgumentException("Número de parcelas deve ser no mínimo 1.");
            if (financedAmountCents <= 0) throw new ArgumentException("Valor financiado a prazo deve ser maior que zero.");

            var customer = GetCustomerById(customerId) ?? throw new InvalidOperationException("Cliente não cadastrado.");
            if (customer.IsBlocked) throw new InvalidOperationException($"Cliente bloqueado para crediário: {customer.BlockReason}");

            using var conn = _database.Open();
            using var transaction = conn.BeginTransaction();

            // Example: 10000 cents in 3 installments gives a base of 3333 and a rest of 1.
            // Installment 1 carries 3334 and the others 3333, summing back to 10000. The remainder
            // always goes to the first installment only.
            long baseCents = financedAmountCents / installmentsCount;
            long restCents = financedAmountCents % installmentsCount;
            // One timestamp serves every title and the credit update, so all rows of one call
            // share created_at.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var titles = new List<ReceivableTitleRecord>();
            // Due dates start from today's local date plus firstDueDays. With the defaults,
            // installment i falls due 30 + (i - 1) * 30 days from today, so the third is due 90
            // days out.
            var baseDate = DateTime.Now.Date.AddDays(firstDueDays);

            for (int i = 1; i <= installmentsCount; i++)
            {
                long instAmount = baseCents + (i == 1 ? restCents : 0);
                // Stored as yyyy-MM-dd text, which sorts in date order and is the form
                // FormatCarnetReceipt parses.
                var dueDate = baseDate.AddDays((i - 1) * intervalDays).ToString("yyyy-MM-dd");
                // "TIT-" plus the first 16 hex digits of a new GUID, uppercased, for 20 characters
                // in all.
                var titleId = $"TIT-{Guid.NewGuid():N}".Substring(0, 20).ToUpperInvariant();

                using var cTitle = conn.CreateCommand();
                cTitle.Transaction = transaction;
                cTitle.CommandText = @"
    INSERT INTO customer_receivable_titles(
        id, customer_id, sale_id, installment_number, total_installments,
        amount_cents, due_date, status, paid_at, created_at
    ) VALUES(
        @id, @cid, @sid, @inst, @tot,
        @amt, @due, 'OPEN', NULL, @now
    );";
                cTitle.Parameters.AddWithValue("@id", titleId);
                cTitle.Parameters.AddWithValue("@cid", customerId);
                cTitle.Parameters.AddWithValue("@sid", saleId);
                cTitle.Parameters.AddWithValue("@inst", i);
                cTitle.Parameters.AddWithValue("@tot", installmentsCount);
                cTitle.Parameters.AddWithValue("@amt", instAmount);
                cTitle.Parameters.AddWithValue("@due", dueDate);
                cTitle.Parameters.AddWithValue("@now", now);
                cTitle.ExecuteNonQuery();

                // The returned records mirror the inserted rows, so callers can print them without
                // calling ListTitlesBySale.
                titles.Add(new ReceivableTitleRecord(titleId, customerId, saleId, i, installmentsCount, instAmount, dueDate, "OPEN", null, now));
            }

            // Atualizar crédito em uso do cliente de forma atômica
            using var cCreditUp = conn.CreateCommand();
            cCreditUp.Transaction = transaction;
            cCreditUp.CommandText = @"
    UPDATE customers
    SET used_credit_cents = used_credit_cents + @amt, updated_at = @now
    WHERE id = @cid;";
            // Adds the whole financed amount in SQL to the stored value, rather than writing a
            // value computed in C#, so the increase builds on whatever the row holds at that
            // moment.
            cCreditUp.Parameters.AddWithValue("@amt", financedAmountCents);
            cCreditUp.Parameters.AddWithValue("@now", now);
            cCreditUp.Parameters.AddWithValue("@cid", customerId);
            cCreditUp.ExecuteNonQuery();

            transaction.Commit();
            return titles;
        }

        /// <summary>
        /// Returns every title of one sale ordered by installment number, or an empty list when
        /// there are none. paid_at is the only column read as nullable.
        /// </summary>
        public List<ReceivableTitleRecord> ListTitlesBySale(string saleId)
        {
            using var conn = _database.Open();
            using var command = conn.CreateCommand();
            command.CommandText = @"
    SELECT id, customer_id, sale_id, installment_number, total_installments,
           amount_cents, due_date, status, paid_at, created_at
    FROM customer_receivable_titles
    WHERE sale_id = @sid
    ORDER BY installment_number;";
            command.Parameters.AddWithValue("@sid", saleId);
            using var reader = command.ExecuteReader();
            var list = new List<ReceivableTitleRecord>();
            while (reader.Read())
            {
                list.Add(new ReceivableTitleRecord(
                    reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetInt32(3), reader.GetInt32(4),
                    reader.GetInt64(5), reader.GetString(6), reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetInt64(8), reader.GetInt64(9)));
            }
            return list;
        }

        /// <summary>
        /// Builds the printable text from its arguments alone, without touching the database.
        /// widthCols sets the length of the divider lines.
        /// </summary>
        public static string FormatCarnetReceipt(CustomerRecord customer, string saleId, List<ReceivableTitleRecord> titles, int widthCols = 48)
        {
            var divider = new string('=', widthCols);
            var div2 = new string('-', widthCols);
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(divider);
            sb.AppendLine("CARNÊ DE CREDIÁRIO / CONFISSÃO DE DÍVIDA");
            sb.AppendLine("SUPERMERCADO EXEMPLO — CONTROLE INTERNO");
            sb.AppendLine(divider);
            sb.AppendLine($"CLIENTE:   {customer.Name}");
            sb.AppendLine($"CPF/CNPJ:  {customer.DocumentCpfCnpj}");
            sb.AppendLine($"VENDA Nº:  {saleId}");
            sb.AppendLine($"DATA:      {DateTime.Now:dd/MM/yyyy HH:mm}");
            sb.AppendLine(div2);
            // The total is summed from the titles passed in, so it always equals what the listed
            // installments add up to.
            var financedTotal = titles.Sum(t => t.AmountCents);
            sb.AppendLine($"TOTAL FINANCIADO: R$ {financedTotal / 100m:N2} em {titles.Count}x");
            sb.AppendLine(div2);
            foreach (var title in titles)
            {
                // DueDate is parsed from the yyyy-MM-dd text written by CreateInstallmentTitles
                // and reprinted as dd/MM/yyyy. D2 pads the numbers, so installment 3 of 10 prints
                // as 03/10.
                sb.AppendLine($"PARCELA {title.InstallmentNumber:D2}/{title.TotalInstallments:D2} — VENCIMENTO: {DateTime.Parse(title.DueDate):dd/MM/yyyy}");
                sb.AppendLine($"VALOR: R$ {title.AmountCents / 100m:N2}   | TÍTULO: {title.Id}");
                sb.AppendLine("Linha Digitável: 00000.00000 00000.000000 00000.000000 1 0000000000");
                // Repeats "- " widthCols / 2 times: a width of 48 gives 48 characters, while an
                // odd width such as 47 gives 46.
                sb.AppendLine(string.Concat(Enumerable.Repeat("- ", widthCols / 2)));
            }
            sb.AppendLine("Reconheço e pagarei a quantia acima nas datas");
            sb.AppendLine("de seus respectivos vencimentos.");
            // The leading \n puts an empty line above the signature rule.
            sb.AppendLine("\n___________________________________");
            sb.AppendLine("Assinatura do Devedor / Emitente");
            sb.AppendLine(divider);
            return sb.ToString();
        }
    }
}
