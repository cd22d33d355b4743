/*
 * Holds a shift and its cash movements and derives every total on demand from the movement list,
 * so nothing is cached and each property access rescans Movements. Sales are split by payment
 * method group, and expected drawer cash combines the opening fund with supplies, bleeds and cash
 * sales only.
 */
namespace BridaLin.Core.Finance;

using System.Linq;
using System.Collections.Generic;

public sealed record ShiftDetails(
    string Id,
    string TerminalId,
    string CompanyId,
    string BranchId,
    string OperatorId,
    string OperatorName,
    long OpenedAt,
    long InitialFundCents,
    long? ClosedAt,
    string? ClosedByUserId,
    ShiftStatus Status,
    List<CashMovement> Movements)
{
    public long TotalSuppliesCents => Movements.Where(m => m.MovementType == CashMovementType.SUPRIMENTO).Sum(m => m.AmountCents);
    /// <summary>
    /// Bleeds are summed as stored and then subtracted in ExpectedCashInDrawerCents.
    /// </summary>
    public long TotalBleedsCents => Movements.Where(m => m.MovementType == CashMovementType.SANGRIA).Sum(m => m.AmountCents);

    public long TotalCashSalesCents => Movements.Where(m => m.MovementType == CashMovementType.VENDA && m.PaymentMethod == PaymentMethodGroup.CASH).Sum(m => m.AmountCents);
    public long TotalPixSalesCents => Movements.Where(m => m.MovementType == CashMovementType.VENDA && m.PaymentMethod == PaymentMethodGroup.PIX).Sum(m => m.AmountCents);
    public long TotalDebitSalesCents => Movements.Where(m => m.MovementType == CashMovementType.VENDA && m.PaymentMethod == PaymentMethodGroup.DEBIT_CARD).Sum(m => m.AmountCents);
    public long TotalCreditSalesCents => Movements.Where(m => m.MovementType == CashMovementType.VENDA && m.PaymentMethod == PaymentMethodGroup.CREDIT_CARD).Sum(m => m.AmountCents);
    /// <summary>
    /// VOUCHER and OTHER share one bucket.
    /// </summary>
    public long TotalOtherSalesCents => Movements.Where(m => m.MovementType == CashMovementType.VENDA && (m.PaymentMethod == PaymentMethodGroup.VOUCHER || m.PaymentMethod == PaymentMethodGroup.OTHER)).Sum(m => m.AmountCents);

    /// <summary>
    /// Example: 10000 fund + 2000 supplies - 3000 bleeds + 5000 cash sales gives 14000; PIX and
    /// card sales never enter the drawer.
    /// </summary>
    public long ExpectedCashInDrawerCents => InitialFundCents + TotalSuppliesCents - TotalBleedsCents + TotalCashSalesCents;
    public long TotalSalesAllMethodsCents => TotalCashSalesCents + TotalPixSalesCents + TotalDebitSalesCents + TotalCreditSalesCents + TotalOtherSalesCents;
}
