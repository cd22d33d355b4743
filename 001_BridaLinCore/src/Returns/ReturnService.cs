/*
 * Handles sales returns on top of a local SQLite store: it finds an original sale, works out how
 * much of each line can still be returned at its net-of-discount price, records a return, and
 * manages credit vouchers. FindOriginalSale and ProcessReturn both call
 * CalculateEligibleReturnItems, which reads the sale's lines and subtracts earlier completed
 * returns. ProcessReturn validates the request against those figures and writes the return header,
 * its items, a reversal event, an optional cash outflow or voucher and an outbox row in one
 * transaction. It then builds a printable receipt. GetCustomerCredit and RedeemCustomerCredit read
 * and spend vouchers by code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using BridaLin.Core.Storage;
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Returns;

/// <summary>
/// Keeps no state but the database handle, and each public method opens and disposes its own
/// connection.
/// </summary>
public sealed class ReturnService
{
    private readonly LocalDatabase _database;

    public ReturnService(LocalDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Returns the newest sale that matches the query, or null when nothing matches, with its
    /// eligible return lines already computed.
    /// </summary>
    public OriginalSaleSummary? FindOriginalSale(string query)
    {
        // Spaces, dashes, dots and slashes are removed only for the access-key match, so a key
        // typed as "1234 5678-90" is compared as "1234567890".
        var cleanQuery = query.Trim().Replace(" ", "").Replace("-", "").Replace(".", "").Replace("/", "");
        using var db = _database.Open();
        
        using var cmd = db.CreateCommand();
        // A sale matches by its id or its invoice number against the trimmed query, or by its
        // access key against the cleaned one. The LEFT JOIN keeps sales with no fiscal invoice,
        // which then leave the key and number null.
        cmd.CommandText = @"
    SELECT s.id, s.terminal_id, s.shift_id, s.total_cents, s.created_at,
           fi.access_key, fi.invoice_number
    FROM sales s
    LEFT JOIN fiscal_invoices fi ON fi.sale_id = s.id
    WHERE s.id = @q OR fi.access_key = @clean OR CAST(fi.invoice_number AS TEXT) = @q
    ORDER BY s.created_at DESC
    LIMIT 1;";
        cmd.Parameters.AddWithValue("@q", query.Trim());
        cmd.Parameters.AddWithValue("@clean", cleanQuery);

        using var reader = cmd.ExecuteReader();
        // With no matching row the method returns null before any item query runs.
        if (!reader.Read()) return null;

        var saleId = reader.GetString(0);
        var terminalId = reader.GetString(1);
        var shiftId = reader.GetString(2);
        var totalCents = reader.GetInt64(3);
        var createdAt = reader.GetInt64(4);
        var accessKey = reader.IsDBNull(5) ? null : reader.GetString(5);
        var invoiceNumber = reader.IsDBNull(6) ? (long?)null : reader.GetInt64(6);

        // The reader is closed before CalculateEligibleReturnItems runs further commands on the
        // same connection.
        reader.Close();

        // Fetch eligible items
        var eligibleItems = CalculateEligibleReturnItems(db, saleId);

        return new OriginalSaleSummary(
            saleId,
            terminalId,
            shiftId,
            totalCents,
            createdAt,
            null, // No customer document is read, so the summary always carries null here.
            accessKey,
            invoiceNumber,
            eligibleItems
        );
    }

    /// <summary>
    /// Builds one EligibleReturnItem per sale line, in line order, with the quantity still
    /// returnable and the net unit value after the sale's discount. It runs on the caller's open
    /// connection, and an unknown sale yields an empty list.
    /// </summary>
    public List<EligibleReturnItem> CalculateEligibleReturnItems(SqliteConnection db, string saleId)
    {
        // 1. Fetch original sale items
        using var itemsCmd = db.CreateCommand();
        itemsCmd.CommandText = @"
    SELECT si.line, si.product_id, COALESCE(cp.description, 'Produto ' || si.product_id), si.quantity, si.unit_cents, s.total_cents
    FROM sale_items si
    JOIN sales s ON s.id = si.sale_id
    LEFT JOIN catalog_products cp ON cp.id = si.product_id
    WHERE si.sale_id = @sid
    ORDER BY si.line;";
        itemsCmd.Parameters.AddWithValue("@sid", saleId);

        using var itemsReader = itemsCmd.ExecuteReader();
        // SaleItemId has the form "saleId:line" with the stored line value. It must match the
        // sale_item_id written into sale_return_items for earlier returns to be subtracted. Line
        // is reported one higher than that stored value.
        var rawItems = new List<(string SaleItemId, int Line, string ProductId, string Description, decimal OriginalQty, long UnitCents, long TotalCents)>();
        long saleTotal = 0;
        while (itemsReader.Read())
        {
            var line = itemsReader.GetInt32(0);
            var productId = itemsReader.GetString(1);
            var desc = itemsReader.GetString(2);
            var qty = Convert.ToDecimal(itemsReader.GetDouble(3));
            var unit = itemsReader.GetInt64(4);
            // Every row carries the same sale total, so the last one read is kept. With no rows it
            // stays 0.
            saleTotal = itemsReader.GetInt64(5);
            // The gross line total is quantity times unit price rounded half away from zero, e.g.
            // 1.5 × 333 = 499.5, which becomes 500.
            var total = (long)Math.Round(qty * unit, MidpointRounding.AwayFromZero);
            
            // We use line number as the SaleItemId key link
            rawItems.Add(ValueTuple.Create($"{saleId}:{line}", line + 1, productId, desc, qty, unit, total));
        }
        itemsReader.Close();

        // 2. Fetch historical returns for this sale
        using var returnsCmd = db.CreateCommand();
        // Only returns with status COMPLETED count toward the returned quantity, and ProcessReturn
        // always writes that status, so each committed return lowers the later availability.
        returnsCmd.CommandText = @"
    SELECT sri.sale_item_id, SUM(sri.quantity_returned)
    FROM sale_return_items sri
    JOIN sale_returns sr ON sr.id = sri.return_id
    WHERE sr.original_sale_id = @sid AND sr.status = 'COMPLETED'
    GROUP BY sri.sale_item_id;";
        returnsCmd.Parameters.AddWithValue("@sid", saleId);

        using var returnsReader = returnsCmd.ExecuteReader();
        var returnedMap = new Dictionary<string, decimal>();
        while (returnsReader.Read())
        {
            // Quantities are stored as REAL and converted to decimal, so all later quantity
            // arithmetic is in decimal.
            returnedMap[returnsReader.GetString(0)] = Convert.ToDecimal(returnsReader.GetDouble(1));
        }
        returnsReader.Close();

        // 3. Merge
        // sales.total_cents is net of the sale's discount, so that discount (the lines' sum less the
        // total) is spread over the lines in proportion to their totals. The split is cumulative, so
        // the line shares add up to it exactly.
        long grossSum = rawItems.Sum(i => i.TotalCents), saleDiscount = grossSum - saleTotal, seen = 0, spread = 0;
        var eligible = new List<EligibleReturnItem>();
        foreach (var ri in rawItems)
        {
            // A line with no earlier returns has 0 returned, so all of its original quantity is
            // available.
            var returned = returnedMap.TryGetValue(ri.SaleItemId, out var q) ? q : 0m;
            var avail = ri.OriginalQty - returned;
            if (avail < 0) avail = 0; // safety clamps

            // Net refund per unit derived from the line total less its share of the sale's discount
            seen += ri.TotalCents;
            // Integer division floors each cumulative share. For a 100-cent discount over three
            // 100-cent lines, the shares are 100*100/300 = 33, then 66 - 33 = 33, then 100 - 66 =
            // 34, which sum to 100. With no lines, or a gross sum of 0, the discount share is 0.
            var discountTotal = grossSum > 0 ? saleDiscount * seen / grossSum - spread : 0L;
            spread += discountTotal;
            // The net unit value is the rounded net line total divided back by the quantity, for
            // example 500 / 1.5 = 333.33, which becomes 333. A zero quantity falls back to the
            // gross unit price so there is no division by zero.
            var discUnit = ri.OriginalQty > 0 ? (long)Math.Round((ri.TotalCents - discountTotal) / ri.OriginalQty, MidpointRounding.AwayFromZero) : ri.UnitCents;

            eligible.Add(new EligibleReturnItem(
                ri.SaleItemId,
                ri.Line,
                ri.ProductId,
                ri.Description,
                ri.OriginalQty,
                returned,
                avail,
                ri.UnitCents,
                discountTotal,
                discUnit
            ));
        }

        return eligible;
    }

    /// <summary>
    /// Validates the request against the current eligible quantities, writes every record of the
    /// return in one transaction, and then formats the receipt. Any exception before Commit leaves
    /// the database unchanged, because disposing an uncommitted transaction rolls it back.
    /// </summary>
    public ReturnResult ProcessReturn(ReturnInput input)
    {
        // The reason is checked after trimming, so "  ok  " fails while "Troca" passes. The
        // trimmed text is what gets stored.
        if (string.IsNullOrWhiteSpace(input.Reason) || input.Reason.Trim().Length < 5)
            throw new ArgumentException("O motivo da devolução deve ter no mínimo 5 caracteres.");

        if (input.Items == null || input.Items.Count == 0)
            throw new InvalidOperationException("Selecione ao menos um item para devolução.");

        using var db = _database.Open();
        // The eligible quantities are read on the same connection that opened this transaction.
        using var transaction = db.BeginTransaction();

        // 1. Get original sale eligible quantities
        var eligibleList = CalculateEligibleReturnItems(db, input.OriginalSaleId);
        var eligibleDict = eligibleList.ToDictionary(e => e.SaleItemId);

        // 2. Validate and calculate total
        long totalRefundCents = 0;
        var validatedItems = new List<(ReturnItemInput In, EligibleReturnItem Eligible, long Refund)>();

        foreach (var inItem in input.Items)
        {
            // Zero or negative quantities are skipped rather than rejected. A request made up only
            // of such items therefore fails later on the zero-total check.
            if (inItem.QuantityToReturn <= 0) continue;

            if (!eligibleDict.TryGetValue(inItem.SaleItemId, out var eligible))
                throw new InvalidOperationException($"Item {inItem.SaleItemId} não pertence à venda original.");

            // Because a zero-quantity sale line has 0 available, any positive request for it is
            // rejected here, before the division by OriginalQuantity below.
            if (inItem.QuantityToReturn > eligible.AvailableQuantity)
                throw new InvalidOperationException($"Quantidade solicitada ({inItem.QuantityToReturn}) excede o saldo disponível ({eligible.AvailableQuantity}) do item '{eligible.Description}'.");

            // The refund is the quantity's share of what was paid for the line (its total less its
            // share of the sale's discount), taken cumulatively over the line's returns so that the
            // whole line, returned at once or in parts, refunds exactly that net.
            var lineNet = (long)Math.Round(eligible.OriginalQuantity * eligible.UnitPriceCents, MidpointRounding.AwayFromZero) - eligible.DiscountCents;
            // With lineNet 100 over quantity 3, returning one unit at a time gives round(33.3) - 0
            // = 33, then round(66.7) - 33 = 34, then 100 - 67 = 33. The three refunds add up to
            // exactly 100.
            var refundLineCents = (long)Math.Round((eligible.AlreadyReturnedQuantity + inItem.QuantityToReturn) * lineNet / eligible.OriginalQuantity, MidpointRounding.AwayFromZero)
                - (long)Math.Round(eligible.AlreadyReturnedQuantity * lineNet / eligible.OriginalQuantity, MidpointRounding.AwayFromZero);
            totalRefundCents += refundLineCents;
            
            validatedItems.Add((inItem, eligible, refundLineCents));
        }

        // The total covers only the items kept in the loop above.
        if (totalRefundCents <= 0)
            throw new InvalidOperationException("O valor total da devolução deve ser maior que zero.");

        // The id is "RET-" followed by the first 16 hex digits of a new GUID, upper-cased, 20
        // characters in all.
        var returnId = $"RET-{Guid.NewGuid():N}".Substring(0, 20).ToUpperInvariant();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Insert sale_return header
        using var cmdHeader = db.CreateCommand();
        cmdHeader.Transaction = transaction;
        cmdHeader.CommandText = @"
    INSERT INTO sale_returns(
        id, original_sale_id, branch_id, terminal_id, shift_id, operator_id, supervisor_id,
        return_type, reason, total_returned_cents, refund_method, customer_document, status, created_at
    ) VALUES(
        @id, @sale, @branch, @term, @shift, @op, @sup,
        @type, @reason, @total, @method, @doc, 'COMPLETED', @now
    );";
        cmdHeader.Parameters.AddWithValue("@id", returnId);
        cmdHeader.Parameters.AddWithValue("@sale", input.OriginalSaleId);
        cmdHeader.Parameters.AddWithValue("@branch", input.BranchId);
        cmdHeader.Parameters.AddWithValue("@term", input.TerminalId);
        cmdHeader.Parameters.AddWithValue("@shift", input.ShiftId);
        cmdHeader.Parameters.AddWithValue("@op", input.OperatorId);
        // An absent supervisor or customer document is stored as NULL, not as an empty string.
        cmdHeader.Parameters.AddWithValue("@sup", (object?)input.SupervisorId ?? DBNull.Value);
        cmdHeader.Parameters.AddWithValue("@type", input.Type.ToString());
        cmdHeader.Parameters.AddWithValue("@reason", input.Reason.Trim());
        cmdHeader.Parameters.AddWithValue("@total", totalRefundCents);
        cmdHeader.Parameters.AddWithValue("@method", input.RefundMethod.ToString());
        cmdHeader.Parameters.AddWithValue("@doc", (object?)input.CustomerDocument ?? DBNull.Value);
        cmdHeader.Parameters.AddWithValue("@now", now);
        cmdHeader.ExecuteNonQuery();

        // Insert sale_return_items lines
        foreach (var (inItem, eligible, refundCents) in validatedItems)
        {
            using var cmdItem = db.CreateCommand();
            cmdItem.Transaction = transaction;
            cmdItem.CommandText = @"
    INSERT INTO sale_return_items(
        id, return_id, sale_item_id, product_id, quantity_returned,
        unit_price_cents, discount_cents, refund_amount_cents
    ) VALUES(
        @id, @ret, @sitem, @prod, @qty,
        @unit, @disc, @refund
    );";
            cmdItem.Parameters.AddWithValue("@id", $"RTI-{Guid.NewGuid():N}".Substring(0, 20));
            cmdItem.Parameters.AddWithValue("@ret", returnId);
            cmdItem.Parameters.AddWithValue("@sitem", inItem.SaleItemId);
            cmdItem.Parameters.AddWithValue("@prod", inItem.ProductId);
            // The quantity is written as a double, matching the REAL column that
            // CalculateEligibleReturnItems reads back with GetDouble.
            cmdItem.Parameters.AddWithValue("@qty", (double)inItem.QuantityToReturn);
            cmdItem.Parameters.AddWithValue("@unit", eligible.UnitPriceCents);
            // discount_cents holds the whole line's share of the sale discount, not only the part
            // that falls on the returned quantity.
            cmdItem.Parameters.AddWithValue("@disc", eligible.DiscountCents);
            cmdItem.Parameters.AddWithValue("@refund", refundCents);
            cmdItem.ExecuteNonQuery();
        }

        // 3. Register cash refund & credit voucher
        string? voucherCode = null;

        // Insert reversal_events
        using var cmdRev = db.CreateCommand();
        cmdRev.Transaction = transaction;
        cmdRev.CommandText = @"
    INSERT INTO reversal_events(
        id, sale_id, target_type, target_id, amount_cents, reason, operator_id, supervisor_id, created_at
    ) VALUES(
        @id, @sale, 'SALE_RETURN', @ret, @amount, @reason, @op, @sup, @now
    );";
        cmdRev.Parameters.AddWithValue("@id", $"REV-{Guid.NewGuid():N}".Substring(0, 20));
        cmdRev.Parameters.AddWithValue("@sale", input.OriginalSaleId);
        cmdRev.Parameters.AddWithValue("@ret", returnId);
        cmdRev.Parameters.AddWithValue("@amount", totalRefundCents);
        cmdRev.Parameters.AddWithValue("@reason", input.Reason.Trim());
        cmdRev.Parameters.AddWithValue("@op", input.OperatorId);
        cmdRev.Parameters.AddWithValue("@sup", (object?)input.SupervisorId ?? DBNull.Value);
        cmdRev.Parameters.AddWithValue("@now", now);
        cmdRev.ExecuteNonQuery();

        // 3.1 Cash Outflow (Sangria)
        if (input.RefundMethod == RefundMethod.CASH)
        {
            using var cmdCash = db.CreateCommand();
            cmdCash.Transaction = transaction;
            cmdCash.CommandText = @"
    INSERT INTO cash_movements_v2(
        id, shift_id, terminal_id, operator_id, movement_type, payment_method, amount_cents, reason, supervisor_auth_id, created_at
    ) VALUES(
        @id, @shift, @term, @op, 'SANGRIA', 'CASH', @amount, @reason, @sup, @now
    );";
            // The movement id is derived from the return id, so there is exactly one cash outflow
            // per cash return, for the full refunded amount.
            cmdCash.Parameters.AddWithValue("@id", $"MOV-RET-{returnId}");
            cmdCash.Parameters.AddWithValue("@shift", input.ShiftId);
            cmdCash.Parameters.AddWithValue("@term", input.TerminalId);
            cmdCash.Parameters.AddWithValue("@op", input.OperatorId);
            cmdCash.Parameters.AddWithValue("@amount", totalRefundCents);
            cmdCash.Parameters.AddWithValue("@reason", $"Estorno em dinheiro da Devolução #{returnId} (Venda #{input.OriginalSaleId})");
            cmdCash.Parameters.AddWithValue("@sup", (object?)input.SupervisorId ?? DBNull.Value);
            cmdCash.Parameters.AddWithValue("@now", now);
            cmdCash.ExecuteNonQuery();
        }

        // 3.2 Credit Voucher Generation
        if (input.RefundMethod == RefundMethod.CUSTOMER_CREDIT_VOUCHER)
        {
            // The upper bound of GetInt32 is exclusive, so codes run from VALE-100000 to
            // VALE-999998. The code is already upper case, which matches how lookups normalise the
            // input.
            voucherCode = $"VALE-{RandomNumberGenerator.GetInt32(100000, 999999)}";
            // Expiry is stored in Unix seconds: 30 × 24 × 3600 = 2,592,000 seconds after creation.
            var expiresAt = now + (30L * 24 * 3600); // 30 days

            using var cmdVoucher = db.CreateCommand();
            cmdVoucher.Transaction = transaction;
            cmdVoucher.CommandText = @"
    INSERT INTO customer_credits(
        id, code, return_id, customer_document, amount_cents, remaining_cents, expires_at, status, created_at
    ) VALUES(
        @id, @code, @ret, @doc, @amount, @amount, @exp, 'ACTIVE', @now
    );";
            cmdVoucher.Parameters.AddWithValue("@id", $"CRD-{Guid.NewGuid():N}".Substring(0, 20));
            cmdVoucher.Parameters.AddWithValue("@code", voucherCode);
            cmdVoucher.Parameters.AddWithValue("@ret", returnId);
            cmdVoucher.Parameters.AddWithValue("@doc", (object?)input.CustomerDocument ?? DBNull.Value);
            cmdVoucher.Parameters.AddWithValue("@amount", totalRefundCents);
            cmdVoucher.Parameters.AddWithValue("@exp", expiresAt);
            cmdVoucher.Parameters.AddWithValue("@now", now);
            cmdVoucher.ExecuteNonQuery();
        }

        // 3.3 Outbox offline synchronization
        using var cmdOutbox = db.CreateCommand();
        cmdOutbox.Transaction = transaction;
        // The company is looked up from the branch inside the insert, so an unknown branch id
        // leaves company_id NULL. The payload is a small JSON object with the return id, sale id,
        // amount and method name.
        cmdOutbox.CommandText = @"
    INSERT INTO outbox(id, company_id, branch_id, terminal_id, kind, payload, state, attempts, created_at)
    VALUES(@oid, (SELECT company_id FROM branches WHERE id=@branch), @branch, @term, 'sale_return', @payload, 'pending', 0, @nowStr);";
        cmdOutbox.Parameters.AddWithValue("@oid", $"OUT-{returnId}");
        cmdOutbox.Parameters.AddWithValue("@branch", input.BranchId);
        cmdOutbox.Parameters.AddWithValue("@term", input.TerminalId);
        cmdOutbox.Parameters.AddWithValue("@payload", $"{{\"return_id\":\"{returnId}\",\"original_sale_id\":\"{input.OriginalSaleId}\",\"amount_cents\":{totalRefundCents},\"method\":\"{input.RefundMethod}\"}}");
        // Unlike the other tables, the outbox stores created_at as an ISO 8601 UTC string rather
        // than Unix seconds.
        cmdOutbox.Parameters.AddWithValue("@nowStr", DateTimeOffset.UtcNow.ToString("O"));
        cmdOutbox.ExecuteNonQuery();

        // Everything written above becomes visible together only at this point. The receipt is
        // built after the commit, so a formatting failure cannot undo the return.
        transaction.Commit();

        // Format receipt string
        var receipt = FormatReturnReceipt(returnId, input, validatedItems, totalRefundCents, voucherCode);

        // CreatedAt is the same Unix timestamp stored in the return and reversal records.
        // VoucherCode is null unless the refund method is a credit voucher.
        return new ReturnResult(
            returnId,
            input.OriginalSaleId,
            totalRefundCents,
            input.RefundMethod,
            voucherCode,
            now,
            receipt
        );
    }

    /// <summary>
    /// Returns the voucher with the given code, or null if none exists, whatever its status or
    /// expiry.
    /// </summary>
    public CustomerCreditRecord? GetCustomerCredit(string code)
    {
        using var db = _database.Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = @"
    SELECT id, code, return_id, customer_document, amount_cents, remaining_cents, expires_at, status, created_at
    FROM customer_credits
    WHERE code = @c;";
        // Trimming and upper-casing let " vale-123456 " find VALE-123456.
        cmd.Parameters.AddWithValue("@c", code.Trim().ToUpperInvariant());
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        return new CustomerCreditRecord(
            reader.GetString(0),
            reader.GetString(1),
            reader.IsDBNull(2) ? null : reader.GetString(2),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.GetInt64(4),
            reader.GetInt64(5),
            reader.GetInt64(6),
            reader.GetString(7),
            reader.GetInt64(8)
        );
    }

    /// <summary>
    /// Spends part or all of a voucher inside one transaction. It returns false and changes nothing
    /// when the code is unknown, not ACTIVE, short of funds or expired.
    /// </summary>
    public bool RedeemCustomerCredit(string code, long amountCents, string saleId)
    {
        using var db = _database.Open();
        using var transaction = db.BeginTransaction();

        using var cmdSelect = db.CreateCommand();
        cmdSelect.Transaction = transaction;
        cmdSelect.CommandText = "SELECT id, remaining_cents, expires_at, status FROM customer_credits WHERE code = @c;";
        cmdSelect.Parameters.AddWithValue("@c", code.Trim().ToUpperInvariant());
        using var reader = cmdSelect.ExecuteReader();
        // Returning false disposes the transaction without committing it, so no write happens on
        // any rejected path.
        if (!reader.Read())
            return false;

        var id = reader.GetString(0);
        var remaining = reader.GetInt64(1);
        var expiresAt = reader.GetInt64(2);
        var status = reader.GetString(3);
        reader.Close();

        // A voucher with 5000 cents remaining can pay 5000 but not 5001. Only ACTIVE vouchers can
        // be spent.
        if (status != "ACTIVE" || remaining < amountCents)
            return false;

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The comparison is strict, so a voucher can still be spent in the exact second it
        // expires.
        if (now > expiresAt)
            return false;

        var nextRemaining = remaining - amountCents;
        // Spending the full balance, e.g. 5000 of 5000, marks the voucher EXHAUSTED. Any remainder
        // keeps it ACTIVE for later use.
        var nextStatus = nextRemaining == 0 ? "EXHAUSTED" : "ACTIVE";

        using var cmdUpdate = db.CreateCommand();
        cmdUpdate.Transaction = transaction;
        cmdUpdate.CommandText = "UPDATE customer_credits SET remaining_cents = @rem, status = @st WHERE id = @id;";
        cmdUpdate.Parameters.AddWithValue("@rem", nextRemaining);
        cmdUpdate.Parameters.AddWithValue("@st", nextStatus);
        cmdUpdate.Parameters.AddWithValue("@id", id);
        cmdUpdate.ExecuteNonQuery();

        transaction.Commit();
        return true;
    }

    /// <summary>
    /// Lays out a 48-column plain-text receipt listing the validated items, the total, the refund
    /// method and the reason, plus a voucher block when a code was issued. Money is formatted from
    /// cents as reais with two decimals.
    /// </summary>
    private static string FormatReturnReceipt(
        string returnId,
        ReturnInput input,
        List<(ReturnItemInput In, EligibleReturnItem Eligible, long Refund)> items,
        long totalRefundCents,
        string? voucherCode)
    {
        var separator = new string('=', 48);
        var lineSep = new string('-', 48);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine(separator);
        sb.AppendLine("COMPROVANTE DE DEVOLUÇÃO / TROCA");
        sb.AppendLine("BRIDALIN CAIXA - CONTROLE DE PÓS-VENDA");
        sb.AppendLine(separator);
        sb.AppendLine($"DEVOLUÇÃO:   {returnId}");
        sb.AppendLine($"VENDA ORIG:  {input.OriginalSaleId}");
        sb.AppendLine($"DATA / HORA: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine($"TERMINAL:    {input.TerminalId}  TURNO: {input.ShiftId}");
        sb.AppendLine($"OPERADOR:    {input.OperatorId}");
        if (!string.IsNullOrWhiteSpace(input.SupervisorId))
            sb.AppendLine($"SUPERVISOR:  {input.SupervisorId}");
        sb.AppendLine(lineSep);
        sb.AppendLine("ITENS DEVOLVIDOS:");

        foreach (var item in items)
        {
            // Descriptions are cut to 28 characters so that, after the 8-wide product id and a
            // space, the first line of each item stays within 48 columns.
            var desc = item.Eligible.Description.Length > 28 ? item.Eligible.Description.Substring(0, 28) : item.Eligible.Description;
            sb.AppendLine($"{item.In.ProductId.PadRight(8)} {desc}");
            // The printed unit value is the rounded net unit. Quantity times this value can
            // therefore differ by a cent from the refund printed on the right.
            var qtyLine = $"  Qtd: {item.In.QuantityToReturn:N3} x R$ {item.Eligible.NetUnitRefundCents / 100m:N2}";
            // The refund is right-aligned so the quantity line plus the amount fill exactly 48
            // columns.
            var totalText = $"R$ {item.Refund / 100m:N2}".PadLeft(48 - qtyLine.Length);
            sb.AppendLine($"{qtyLine}{totalText}");
        }

        sb.AppendLine(lineSep);
        sb.AppendLine($"TOTAL REEMBOLSADO:   R$ {totalRefundCents / 100m:N2}");
        sb.AppendLine($"FORMA DE REEMBOLSO:  {input.RefundMethod}");
        sb.AppendLine($"MOTIVO:              {input.Reason}");

        // A voucher code exists only for credit-voucher refunds, so this block is printed for
        // those alone. Its expiry date is counted from the local time of printing.
        if (!string.IsNullOrWhiteSpace(voucherCode))
        {
            sb.AppendLine(separator);
            sb.AppendLine("VALE-CRÉDITO GERADO PARA PRÓXIMAS COMPRAS:");
            sb.AppendLine($"CÓDIGO: {voucherCode}");
            sb.AppendLine($"VALOR:  R$ {totalRefundCents / 100m:N2}");
            sb.AppendLine($"VALIDADE: 30 DIAS (até {DateTime.Now.AddDays(30):dd/MM/yyyy})");
            sb.AppendLine(separator);
        }

        sb.AppendLine(lineSep);
        sb.AppendLine("\n___________________________________");
        sb.AppendLine("Assinatura do Cliente / Operador");
        sb.AppendLine(separator);

        return sb.ToString();
    }
}
