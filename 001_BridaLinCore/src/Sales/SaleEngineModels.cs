namespace BridaLin.Core.Sales;

/// <summary>
/// Venda em andamento no PDV.
/// Valores monetários em centavos (long).
/// </summary>
public sealed record CurrentSale(
    string Id,
    string TerminalId,
    string CompanyId,
    string BranchId,
    string ShiftId,
    string OperatorId,
    string OperatorName,
    string? CustomerDocument,
    string? CustomerName,
    List<SaleItemLine> Items,
    long GeneralDiscountCents,
    SaleStatus Status,
    long CreatedAt,
    long UpdatedAt)
{
    /// <summary>Subtotal só de itens ativos (antes de descontos).</summary>
    public long SubtotalCents => Items
        .Where(i => !i.IsCancelled)
        .Sum(i => i.Quantity > 0
            ? (long)decimal.Round(i.Quantity * i.UnitPriceCents, 0, MidpointRounding.AwayFromZero)
            : 0L);

    /// <summary>Soma dos descontos por item ativo.</summary>
    public long ItemsDiscountCents => Items.Where(i => !i.IsCancelled).Sum(i => i.DiscountCents);

    /// <summary>Total de descontos (itens + geral).</summary>
    public long TotalDiscountCents => ItemsDiscountCents + GeneralDiscountCents;

    /// <summary>Total final = subtotal - todos os descontos (mínimo 0).</summary>
    public long FinalTotalCents => Math.Max(0, SubtotalCents - TotalDiscountCents);

    /// <summary>Quantidade de itens ativos (não cancelados).</summary>
    public int ActiveItemCount => Items.Count(i => !i.IsCancelled);
}

/// <summary>
/// Resumo de uma venda suspensa para exibição em lista.
/// </summary>
public sealed record SuspendedSaleSummary(
    string Id,
    string TerminalId,
    string OperatorId,
    string? CustomerDocument,
    int ItemCount,
    long TotalCents,
    long SuspendedAt);

/// <summary>
/// Atalhos de teclado configuráveis para as principais ações do PDV.
/// Strings como "F2", "F5", "Enter", "Esc", etc.
/// </summary>
public sealed record SaleShortcutKeys(
    string SearchProduct = "F2",
    string ChangeQuantity = "F3",
    string CustomerDocument = "F5",
    string SuspendResume = "F6",
    string CancelItem = "F7",
    string Payment = "F8",
    string CancelSale = "F9",
    string QuickPriceCheck = "F10");
