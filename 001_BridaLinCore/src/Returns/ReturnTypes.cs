/*
 * Immutable records for a product return: the request naming the original sale, staff and items,
 * the outcome with its refund total and receipt text, and each sale line's returnable quantity.
 */
namespace BridaLin.Core.Returns;

public sealed record ReturnInput(
    string OriginalSaleId,
    string BranchId,
    string TerminalId,
    string ShiftId,
    string OperatorId,
    string SupervisorId,
    ReturnType Type,
    RefundMethod RefundMethod,
    string Reason,
    List<ReturnItemInput> Items,
    string? CustomerDocument = null,
    string? CustomerName = null);

public sealed record ReturnResult(
    string ReturnId,
    string OriginalSaleId,
    long TotalRefundCents,
    RefundMethod RefundMethod,
    string? CreditVoucherCode,
    long CreatedAt,
    string ReceiptText);

/// <summary>
/// Money fields hold whole cents as long, while quantities are decimal, so fractional quantities
/// fit.
/// </summary>
public sealed record EligibleReturnItem(
    string SaleItemId,
    int Sequence,
    string ProductId,
    string Description,
    decimal OriginalQuantity,
    decimal AlreadyReturnedQuantity,
    decimal AvailableQuantity,
    long UnitPriceCents,
    long DiscountCents,
    long NetUnitRefundCents);
