/*
 * Immutable summary of company sales, discounts, returns, payment totals and pending counts.
 */
namespace BridaLin.Core.Monitoring;
using System.Collections.Generic;

/// <summary>
/// Record equality compares PaymentMethodsBreakdown by reference, not by its entries.
/// </summary>
public sealed record CompanyFinancialOverview(
    long ConfirmedSalesCents,
    long PendingSalesCents,
    int TotalSalesCount,
    int TotalItemsSold,
    long TotalDiscountsCents,
    long TotalReturnsCents,
    Dictionary<string, long> PaymentMethodsBreakdown,
    int OpenShiftsCount,
    int PendingFiscalCount);
