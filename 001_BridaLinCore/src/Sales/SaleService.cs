/*
 * Runs the point-of-sale flow for one sale, which is held in memory as a CurrentSale record.
 * Scanner text is parsed into a quantity and a code, the catalog prices each line, and the same
 * sale instance is then edited in place by adding, repricing, cancelling, discounting and setting
 * the customer. Every edit except SetCustomer requires the sale to be OPEN. A sale can be stored
 * in the suspended_sales table and later taken back out, or it can be cancelled. Completion hands
 * the active lines to the offline store. Access rules decide when a supervisor is needed, and the
 * lifecycle steps and item cancellation are recorded through the access audit.
 */
using BridaLin.Core.Access;
using BridaLin.Core.Catalog;
using BridaLin.Core.Storage;

namespace BridaLin.Core.Sales;

/// <summary>
/// Serviço de Vendas (PDV).
/// 
/// Agrega catálogo de produtos, autenticação e persistência offline
/// para operacionalizar o fluxo comercial in-store.
/// </summary>
public sealed class SaleService
{
    private readonly LocalDatabase _db;
    private readonly CatalogService _catalog;
    private readonly AccessService _access;
    /// <summary>
    /// Every timestamp this service writes comes from this clock, so a test can pass a fixed
    /// TimeProvider to control them.
    /// </summary>
    private readonly System.TimeProvider _clock;

    public SaleService(
        LocalDatabase database,
        CatalogService catalog,
        AccessService access,
        System.TimeProvider? clock = null)
    {
        _db = database;
        _catalog = catalog;
        _access = access;
        // When no clock is given, the system clock is used.
        _clock = clock ?? System.TimeProvider.System;
    }

    /// <summary>
    /// Each read takes a fresh reading and returns whole Unix seconds in UTC. StartSale reads it
    /// once for CreatedAt and again for UpdatedAt.
    /// </summary>
    private long Now => _clock.GetUtcNow().ToUnixTimeSeconds();

    #region 1. Scanner Input & Parsing

    /// <summary>
    /// Processa entrada do usuário com prefixo de quantidade N*barcode.
    /// Ex: "5*7891000100100" -> (5, "7891000100100")
    /// </summary>
    public static (decimal quantity, string code) ParseScannerInput(string? rawInput)
    {
        // Blank or null input gives quantity 1 and an empty code, and the catalog lookup receives
        // that empty code.
        if (string.IsNullOrWhiteSpace(rawInput))
            return (1.0m, "");

        var trim = rawInput.Trim();
        var starIndex = trim.IndexOf('*');
        
        // The star must have text on both sides. "*789" and "789*" are not treated as prefixes, so
        // they fall through and become quantity 1 with the whole trimmed text as the code.
        if (starIndex > 0 && starIndex < trim.Length - 1)
        {
            var qStr = trim[..starIndex].Trim();
            var codeStr = trim[(starIndex + 1)..].Trim();
            
            // Invariant culture is tried before the current culture, so "1.5*789" gives (1.5,
            // "789") whatever the machine locale is. It takes no thousands separator, so "1,5"
            // reaches the current culture (1.5 in pt-BR) instead of reading as 15.
            if (decimal.TryParse(qStr, System.Globalization.NumberStyles.Float, 
                System.Globalization.CultureInfo.InvariantCulture, out var qtd) ||
                decimal.TryParse(qStr, System.Globalization.NumberStyles.Any, 
                System.Globalization.CultureInfo.CurrentCulture, out qtd))
            {
                // A quantity of zero or less is rejected, and so is text that is not a number. For
                // example, "0*789" or "x*789" returns (1, "0*789") or (1, "x*789") unchanged.
                if (qtd > 0) return (qtd, codeStr);
            }
        }
        
        return (1.0m, trim);
    }

    #endregion

    #region 2. Sessão e Itens (Core do PDV)

    /// <summary>
    /// Inicia uma nova venda vinculada à gaveta/terminal e operador.
    /// </summary>
    public CurrentSale StartSale(string terminalId, string shiftId, string operatorId, 
        string? customerDoc = null, string? customerName = null)
    {
        // The company and branch are taken from the terminal record, so each later catalog lookup
        // is scoped to that terminal's branch.
        var terminal = _access.GetTerminalInfo(terminalId);
        // If the terminal has no active session, the operator id is used as the display name.
        var userName = _access.GetActiveSession(terminalId)?.UserName ?? operatorId;

        var sale = new CurrentSale(
            Id: Guid.NewGuid().ToString(),
            TerminalId: terminalId,
            CompanyId: terminal.CompanyId,
            BranchId: terminal.BranchId,
            ShiftId: shiftId,
            OperatorId: operatorId,
            OperatorName: userName,
            CustomerDocument: customerDoc,
            CustomerName: customerName,
            Items: new(),
            GeneralDiscountCents: 0,
            Status: SaleStatus.OPEN,
            CreatedAt: Now,
            UpdatedAt: Now
        );
        // The sale is not written anywhere at this point. Only SuspendSale and CompleteSale
        // persist it.
        return sale;
    }

    /// <summary>
    /// Adiciona um item à venda corrente resolvendo o código de barras e scanner.
    /// </summary>
    public (SaleItemLine newItem, CurrentSale updatedSale) AddItem(
        CurrentSale sale, string input, decimal? explicitQuantity = null)
    {
        if (sale.Status != SaleStatus.OPEN)
            throw new InvalidOperationException("Nao e possivel adicionar itens em uma venda encerrada ou suspensa.");

        // A positive explicit quantity skips the star parsing entirely, so the trimmed input is
        // used as the code as it stands. A null, zero or negative explicit quantity falls back to
        // ParseScannerInput.
        var (qty, code) = explicitQuantity.HasValue && explicitQuantity > 0 
            ? (explicitQuantity.Value, input.Trim()) 
            : ParseScannerInput(input);

        // The catalog returns the quantity, prices, total and unit information. The line is built
        // from those values rather than from the parsed quantity.
        var resolved = _catalog.ResolveItem(sale.CompanyId, sale.BranchId, code, qty);
        
        // In this class, lines are only ever added or replaced in place, never removed, so Count +
        // 1 gives each new line a sequence number that has not been used. Cancelled lines still
        // count toward it.
        var item = new SaleItemLine(
            Sequence: sale.Items.Count + 1,
            ProductId: resolved.ProductId,
            Description: resolved.Description,
            Section: resolved.Section,
            Unit: resolved.Unit,
            Quantity: resolved.Quantity,
            UnitPriceCents: resolved.UnitPriceCents,
            DiscountCents: 0,
            TotalCents: resolved.TotalCents,
            BarcodeUsed: resolved.BarcodeUsed,
            IsWeighed: resolved.IsWeighed,
            IsCancelled: false,
            CancelReason: null,
            CancelledByUserId: null
        );

        // In-Memory mutation of the list since it's a session object
        sale.Items.Add(item);

        // The returned sale is the same instance that was passed in, now holding the new line.
        return (item, sale);
    }

    /// <summary>
    /// Altera a quantidade de um item ativo na venda.
    /// </summary>
    public SaleItemLine ChangeItemQuantity(CurrentSale sale, int sequence, decimal newQuantity)
    {
        return ChangeQuantity(sale, sequence, newQuantity);
    }

    public SaleItemLine ChangeQuantity(CurrentSale sale, int sequence, decimal newQuantity)
    {
        if (sale.Status != SaleStatus.OPEN)
            throw new InvalidOperationException("Venda nao esta aberta.");
        if (newQuantity <= 0)
            throw new ArgumentException("Quantidade deve ser maior que zero.");

        // The lookup matches only active lines. Asking again for a cancelled sequence number
        // throws instead of bringing the line back.
        var existing = sale.Items.FirstOrDefault(i => i.Sequence == sequence && !i.IsCancelled);
        if (existing == null)
            throw new KeyNotFoundException($"Item de sequencia #{sequence} nao encontrado ou ja cancelado.");

        // The line is priced again from the stored barcode, so the current catalog price replaces
        // the old unit price. The line's DiscountCents and Sequence are carried over unchanged.
        var resolved = _catalog.ResolveItem(sale.CompanyId, sale.BranchId, existing.BarcodeUsed, newQuantity);
        
        var updated = existing with 
        {
            Quantity = resolved.Quantity,
            UnitPriceCents = resolved.UnitPriceCents,
            TotalCents = resolved.TotalCents
        };

        // Records are immutable, so the old line is replaced at its own index, which keeps the
        // list order and the sequence numbers as they were.
        var idx = sale.Items.IndexOf(existing);
        sale.Items[idx] = updated;

        return updated;
    }

    /// <summary>
    /// Cancela um item ativo da venda.
    /// Exige autorizacao de supervisor de acordo com as politicas de acesso.
    /// </summary>
    public SaleItemLine CancelItem(CurrentSale sale, int sequence, 
        BridaLin.Core.Access.UserSession session, 
        string reason, 
        BridaLin.Core.Access.SupervisorAuthorization? supervisorAuth = null)
    {
        if (sale.Status != SaleStatus.OPEN)
            throw new InvalidOperationException("Venda nao esta aberta.");

        var existing = sale.Items.FirstOrDefault(i => i.Sequence == sequence && !i.IsCancelled);
        if (existing == null)
            throw new KeyNotFoundException($"Item #{sequence} nao encontrado ou ja cancelado.");

        _access.GetTerminalInfo(sale.TerminalId);
        // Only the flag saying a supervisor is required is used here. If it is set and no
        // authorization is given, the method throws before the line or the audit changes.
        var (_, requires) = _access.EvaluateAction(sale.TerminalId, session, "cancel_item");
        
        if (requires && supervisorAuth == null)
            throw new UnauthorizedAccessException("Cancelamento de item exige autorizacao expressa de supervisor.");

        // The audit names the supervisor when one approved, otherwise the operator; the line keeps
        // that user's id.
        var cancelledBy = supervisorAuth?.SupervisorName ?? session.UserName;

        // The cancelled line stays in the list with IsCancelled set. This keeps its sequence
        // number taken and leaves it out of active counts and of completion.
        var cancelled = existing with 
        { 
            IsCancelled = true, 
            CancelReason = reason.Trim(), 
            CancelledByUserId = supervisorAuth?.SupervisorId ?? session.UserId 
        };

        var idx = sale.Items.IndexOf(existing);
        sale.Items[idx] = cancelled;

        // The audit always lists the session user as the actor, while the payload names the person
        // who actually approved the cancellation.
        _access.RecordAudit(sale.TerminalId, sale.CompanyId, sale.BranchId, session.UserId, 
            "ITEM_CANCELLED", 
            System.Text.Json.JsonSerializer.Serialize(new { 
                saleId = sale.Id, 
                sequence, 
                product = existing.Description, 
                cancelledBy, 
                reason 
            }));

        return cancelled;
    }

    /// <summary>
    /// Aplica um desconto geral absoluto na venda.
    /// Exige autorizacao de supervisor se violar o limite do operador.
    /// </summary>
    public void ApplyGeneralDiscount(CurrentSale sale, long discountCents, 
        BridaLin.Core.Access.UserSession session, 
        BridaLin.Core.Access.SupervisorAuthorization? supervisorAuth = null)
    {
        if (sale.Status != SaleStatus.OPEN)
            throw new InvalidOperationException("Venda nao esta aberta.");
        if (discountCents < 0)
            throw new ArgumentException("Desconto nao pode ser negativo.");

        // A subtotal of zero still accepts a discount of zero, which is how an existing discount
        // gets cleared.
        var subtotal = sale.SubtotalCents;
        if (subtotal <= 0 && discountCents > 0)
            throw new InvalidOperationException("Subtotal zerado nao aceita desconto.");

        // The percentage is worked out from the requested amount before any capping. For example,
        // 1500 against a subtotal of 10000 gives 15, and that 15 is what the discount policy
        // checks.
        decimal pct = subtotal > 0 ? ((decimal)discountCents / subtotal) * 100 : 0;
        
        var (_, requires) = _access.EvaluateAction(sale.TerminalId, session, "discount", pct);
        if (requires && supervisorAuth == null)
            throw new UnauthorizedAccessException($"Desconto geral de {pct:N1}% exige autorizacao de supervisor.");

        // Update mutable via reflection or rebuild since Sale has init/get properties on record
        var property = typeof(CurrentSale).GetProperty(nameof(CurrentSale.GeneralDiscountCents));
        // The discount is an absolute amount that replaces any previous one rather than adding to
        // it. It is capped at the subtotal, so asking for 12000 against 10000 stores 10000.
        var capped = Math.Min(subtotal, discountCents);
        property?.SetValue(sale, capped);
    }

    /// <summary>
    /// Associa cliente a venda (CPF/CNPJ).
    /// </summary>
    public void SetCustomer(CurrentSale sale, string? customerDoc, string? customerName = null)
    {
        if (sale.Status != SaleStatus.OPEN)
            throw new InvalidOperationException("Venda nao esta aberta.");

        var docProperty = typeof(CurrentSale).GetProperty(nameof(CurrentSale.CustomerDocument));
        var nameProperty = typeof(CurrentSale).GetProperty(nameof(CurrentSale.CustomerName));
        // Blank text clears the field to null, so calling this with nulls removes the customer
        // from the sale.
        docProperty?.SetValue(sale, string.IsNullOrWhiteSpace(customerDoc) ? null : customerDoc.Trim());
        nameProperty?.SetValue(sale, string.IsNullOrWhiteSpace(customerName) ? null : customerName.Trim());
    }

    #endregion

    #region 3. Ciclo de Vida da Venda

    /// <summary>
    /// Suspende a venda corrente (JSON blob) em estado recuperavel com persistência física por Terminal.
    /// </summary>
    public void SuspendSale(CurrentSale sale, string? reason = null)
    {
        if (sale.Status != SaleStatus.OPEN)
            throw new InvalidOperationException("Apenas vendas abertas podem ser suspensas.");
        if (sale.ActiveItemCount == 0)
            throw new InvalidOperationException("Nao e possivel suspender uma venda sem itens ativos.");

        // The stored copy is marked SUSPENDED, but the caller's instance is left OPEN by this
        // method.
        var suspended = sale with { Status = SaleStatus.SUSPENDED, UpdatedAt = Now };
        var json = System.Text.Json.JsonSerializer.Serialize(suspended);

        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();
        // Because of the upsert on id, suspending the same sale again overwrites its payload,
        // totals and time. The terminal, operator and customer columns keep the values from the
        // first insert.
        Offline.Sql.Run(conn, tx, """
            INSERT INTO suspended_sales(id, terminal_id, company_id, branch_id, operator_id, customer_doc, payload_json, total_cents, item_count, suspended_at)
            VALUES($id, $t, $c, $b, $op, $doc, $json, $tot, $cnt, $now)
            ON CONFLICT(id) DO UPDATE SET
                payload_json=$json, total_cents=$tot, item_count=$cnt, suspended_at=$now
            """,
            ("$id", sale.Id), ("$t", sale.TerminalId), ("$c", sale.CompanyId), ("$b", sale.BranchId),
            ("$op", sale.OperatorId), ("$doc", (object?)sale.CustomerDocument ?? DBNull.Value), ("$json", json),
            ("$tot", sale.FinalTotalCents), ("$cnt", sale.ActiveItemCount), ("$now", Now));
        // The audit is written only after the row has been committed.
        tx.Commit();

        _access.RecordAudit(sale.TerminalId, sale.CompanyId, sale.BranchId, sale.OperatorId, 
            "SALE_SUSPENDED", 
            System.Text.Json.JsonSerializer.Serialize(new { 
                saleId = sale.Id, 
                items = sale.ActiveItemCount, total = sale.FinalTotalCents, 
                reason 
            }));
    }

    /// <summary>
    /// Lista todas as vendas suspensas empilhadas para o terminal atual.
    /// </summary>
    public List<SuspendedSaleSummary> ListSuspendedSales(string terminalId)
    {
        using var conn = _db.Open();
        // Rows come back newest first. The reader below takes columns by position, so the order of
        // this SELECT list has to match it.
        using var cmd = Offline.Sql.Cmd(conn, null, """
            SELECT id, terminal_id, operator_id, customer_doc, item_count, total_cents, suspended_at
            FROM suspended_sales
            WHERE terminal_id=$t
            ORDER BY suspended_at DESC
            """, ("$t", terminalId));
            
        using var r = cmd.ExecuteReader();
        var res = new List<SuspendedSaleSummary>();
        while (r.Read())
        {
            res.Add(new SuspendedSaleSummary(
                Id: r.GetString(0),
                TerminalId: r.GetString(1),
                OperatorId: r.GetString(2),
                CustomerDocument: r.IsDBNull(3) ? null : r.GetString(3),
                ItemCount: r.GetInt32(4),
                TotalCents: r.GetInt64(5),
                SuspendedAt: r.GetInt64(6)
            ));
        }
        return res;
    }

    /// <summary>
    /// Retoma uma venda suspensa recuperando os itens guardados no payload_json.
    /// </summary>
    public CurrentSale ResumeSale(string terminalId, string saleId)
    {
        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();
        // Matching on terminal as well means a sale suspended on one terminal cannot be found from
        // another.
        using var cmd = Offline.Sql.Cmd(conn, tx, "SELECT payload_json FROM suspended_sales WHERE id=$id AND terminal_id=$t",
            ("$id", saleId), ("$t", terminalId));
        var json = (string?)cmd.ExecuteScalar();
        if (json == null)
            throw new KeyNotFoundException($"Venda suspensa '{saleId}' nao encontrada para este terminal.");

        // The read and the delete share one transaction, so a suspended sale can be resumed only
        // once and leaves the table when it is resumed.
        Offline.Sql.Run(conn, tx, "DELETE FROM suspended_sales WHERE id=$id", ("$id", saleId));
        tx.Commit();

        var sale = System.Text.Json.JsonSerializer.Deserialize<CurrentSale>(json)!;
        // The payload was saved as SUSPENDED, so it is reopened here with a new UpdatedAt.
        var resumed = sale with { Status = SaleStatus.OPEN, UpdatedAt = Now };

        _access.RecordAudit(terminalId, resumed.CompanyId, resumed.BranchId, resumed.OperatorId, 
            "SALE_RESUMED", 
            System.Text.Json.JsonSerializer.Serialize(new { 
                saleId,
                items = resumed.ActiveItemCount, total = resumed.FinalTotalCents 
            }));

        return resumed;
    }

    /// <summary>
    /// Cancela totalmente a venda corrente. Exige autorizacao de supervisor expresa por politica.
    /// </summary>
    public void CancelSale(CurrentSale sale, BridaLin.Core.Access.UserSession session, 
        string reason, BridaLin.Core.Access.SupervisorAuthorization? supervisorAuth = null)
    {
        if (sale.Status != SaleStatus.OPEN)
            throw new InvalidOperationException("Venda nao esta aberta.");

        var (_, requires) = _access.EvaluateAction(sale.TerminalId, session, "cancel_sale");
        if (requires && supervisorAuth == null)
            throw new UnauthorizedAccessException("Cancelamento de venda exige autorizacao expressa de supervisor.");

        // The status change is applied to the caller's instance and is not persisted by this
        // method. The items remain in the list.
        var property = typeof(CurrentSale).GetProperty(nameof(CurrentSale.Status));
        property?.SetValue(sale, SaleStatus.CANCELLED);

        _access.RecordAudit(sale.TerminalId, sale.CompanyId, sale.BranchId, session.UserId, 
            "SALE_CANCELLED", 
            System.Text.Json.JsonSerializer.Serialize(new { 
                saleId = sale.Id, 
                reason, 
                supervisor = supervisorAuth?.SupervisorName 
            }));
    }

    /// <summary>
    /// Finaliza a venda e a grava no Offline Store.
    /// </summary>
    public BridaLin.Core.Offline.SaleResult CompleteSale(CurrentSale sale, 
        BridaLin.Core.Offline.OfflineStore store,
        string operatorPin,
        string paymentMethod = "cash",
        string? paymentId = null)
    {
        if (sale.Status != SaleStatus.OPEN)
            throw new InvalidOperationException("Venda nao esta aberta para conclusao.");
        if (sale.ActiveItemCount == 0)
            throw new InvalidOperationException("Nao e possivel finalizar uma venda sem itens ativos.");

        // When no payment id is given, a new GUID is generated and used both in the request and in
        // the audit.
        paymentId ??= Guid.NewGuid().ToString();

        // Only active lines are sent, and each one carries just the product, quantity and unit
        // price. Discounts reach the store only as the sale-level total.
        var offlineItems = sale.Items
            .Where(i => !i.IsCancelled)
            .Select(i => new BridaLin.Core.Offline.SaleLine(
                ProductId: i.ProductId,
                Quantity: i.Quantity,
                UnitCents: i.UnitPriceCents
            ))
            .ToArray();

        var request = new BridaLin.Core.Offline.SaleRequest(
            Id: sale.Id,
            TerminalId: sale.TerminalId,
            ShiftId: sale.ShiftId,
            OperatorId: sale.OperatorId,
            PaymentId: paymentId,
            Method: paymentMethod,
            Items: offlineItems,
            DiscountCents: sale.TotalDiscountCents
        );

        // The status moves to COMPLETED only after this call returns. If the store throws, the
        // sale stays OPEN.
        var result = store.RecordSale(request, operatorPin);
        
        var property = typeof(CurrentSale).GetProperty(nameof(CurrentSale.Status));
        property?.SetValue(sale, SaleStatus.COMPLETED);

        // The audited total is the one the store computed, not the sale's own total.
        _access.RecordAudit(sale.TerminalId, sale.CompanyId, sale.BranchId, sale.OperatorId, 
            "SALE_COMPLETED", 
            System.Text.Json.JsonSerializer.Serialize(new { 
                saleId = sale.Id, 
                totalCents = result.TotalCents, 
                paymentMethod,
                paymentId
            }));

        return result;
    }

    #endregion
}
