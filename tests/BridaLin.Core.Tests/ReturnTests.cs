/*
 * Tests returns against a completed sale: the original is found by sale id, by spaced access key
 * or by invoice number, items are returned for cash or for a credit voucher, and the voucher is
 * redeemed until spent. The first test runs a real shift, sale, fiscal invoice and cash payment,
 * so the cash refund shows in the drawer's expected balance. The second records a discounted sale
 * directly and checks that a full return refunds the discounted amount, not the gross.
 */
using BridaLin.Core.Access;
using BridaLin.Core.Catalog;
using BridaLin.Core.Finance;
using BridaLin.Core.Fiscal;
using BridaLin.Core.Offline;
using BridaLin.Core.Payments;
using BridaLin.Core.Returns;
using BridaLin.Core.Sales;

namespace BridaLin.Core.Tests;

public class ReturnTests
{
    const string T = TestStore.Terminal;

    [Fact]
    public async Task ReturnsItemsForCashAndForAVoucher()
    {
        using var store = new TestStore();
        var access = new AccessService(store.Database);
        var session = store.Session();
        var catalog = new CatalogService(store.Database);
        catalog.SyncCatalogSnapshot(CatalogTests.Snapshot());
        var shifts = new CashShiftService(store.Database, access);
        // The shift opens with 10000 in the drawer, the base of the expected balance checked
        // below.
        var shift = shifts.OpenShift(T, session, 10000);
        var sales = new SaleService(store.Database, catalog, access);
        var sale = sales.StartSale(T, shift.Id, session.UserId);
        sales.AddItem(sale, "4*7891000100100");
        sales.AddItem(sale, "2*7894900011517");
        var recorded = sales.CompleteSale(sale, new OfflineStore(store.Database, store.Vault), TestStore.OperatorPin);
        shifts.RecordSalePayment(shift.Id, T, session.UserId, PaymentMethodGroup.CASH, recorded.TotalCents, sale.Id);

        var config = new FiscalCompanyConfig(TestStore.Company, TestStore.Branch, "Mercado Exemplo Ltda", "Mercado Exemplo",
            "12.345.678/0001-95", "123456789", null, "SP", 35, 3550308, "Rua A", "10", null, "01000000", 1,
            FiscalEnvironment.HOMOLOGACAO, "000001", "CSC-TESTE", 1, 123);
        // The invoice takes its number, 123, from the config, and its cash payment matches the
        // 11798 sale total (4 × 2500 + 2 × 899).
        var invoice = await new FiscalService(store.Database, store.Vault).IssueInvoiceAsync(new FiscalInvoiceInput(sale.Id, T, config,
            FiscalIssueMode.NORMAL, [new(1, "P1", "7891000100100", "Arroz Tipo 1 5kg", "10063021", "5102", "UN", 4, 2500, 0, 10000),
                                     new(2, "P3", "7894900011517", "Refrigerante Cola 2L", "22021000", "5102", "UN", 2, 899, 0, 1798)],
            [new("PAG-1", sale.Id, T, PaymentMethod.CASH, 11798, 11798, 0, 1, PaymentStatus.CONFIRMED, null, null, null, null,
                 CardBrand.UNKNOWN, null, null, null, null, 0, 0)]));

        var returns = new ReturnService(store.Database);
        var original = returns.FindOriginalSale(sale.Id)!;
        // The access key is split into groups of four joined by spaces, so the lookup must ignore
        // the spaces; "123" finds the sale by invoice number.
        Assert.Equal(sale.Id, returns.FindOriginalSale(string.Join(" ", invoice.AccessKey.Chunk(4).Select(c => new string(c))))!.SaleId);
        Assert.Equal(sale.Id, returns.FindOriginalSale("123")!.SaleId);
        Assert.Equal((11798L, invoice.AccessKey, 123L), (original.TotalCents, original.AccessKey, original.InvoiceNumber));
        Assert.Equal([(4m, 2500L), (2m, 899L)], original.Items.Select(i => (i.AvailableQuantity, i.NetUnitRefundCents)));
        string rice = original.Items[0].SaleItemId, cola = original.Items[1].SaleItemId;

        // Builds a partial return of one line with a supervisor and a customer document; only the
        // refund method, line and quantity vary.
        ReturnInput Input(RefundMethod method, string item, string product, decimal quantity) => new(sale.Id, TestStore.Branch, T, shift.Id,
            session.UserId, TestStore.Supervisor, ReturnType.PARTIAL_RETURN, method, "Produto avariado", [new(item, product, quantity)], "12345678909");

        var cash = returns.ProcessReturn(Input(RefundMethod.CASH, rice, "P1", 1));
        Assert.Equal((2500L, null), (cash.TotalRefundCents, cash.CreditVoucherCode));
        // After one rice unit only three remain, so returning four is refused.
        Assert.Throws<InvalidOperationException>(() => returns.ProcessReturn(Input(RefundMethod.CASH, rice, "P1", 4)));
        // The refund leaves the drawer, and the shift can still be read and bled.
        Assert.Equal(10000L + 11798 - 2500, shifts.GetActiveShift(T)!.ExpectedCashInDrawerCents);
        shifts.Bleed(shift.Id, session, 1000, "Recolhimento", TestStore.Approval("sangria"));

        var voucher = returns.ProcessReturn(Input(RefundMethod.CUSTOMER_CREDIT_VOUCHER, cola, "P3", 2));
        Assert.Equal(1798L, voucher.TotalRefundCents);
        // The voucher code is looked up in lower case, so the lookup ignores case.
        var credit = returns.GetCustomerCredit(voucher.CreditVoucherCode!.ToLowerInvariant())!;
        Assert.Equal((voucher.ReturnId, 1798L, "ACTIVE"), (credit.ReturnId, credit.RemainingCents, credit.Status));
        // 1798 − 1000 leaves 798: 799 is refused with nothing spent, and 798 empties the voucher,
        // which turns EXHAUSTED.
        Assert.True(returns.RedeemCustomerCredit(voucher.CreditVoucherCode, 1000, "VENDA-2"));
        Assert.False(returns.RedeemCustomerCredit(voucher.CreditVoucherCode, 799, "VENDA-3"));
        Assert.True(returns.RedeemCustomerCredit(voucher.CreditVoucherCode, 798, "VENDA-3"));
        Assert.Equal("EXHAUSTED", returns.GetCustomerCredit(voucher.CreditVoucherCode)!.Status);

        // Returned quantities reduce what is available: 4 − 1 = 3 rice and 2 − 2 = 0 cola.
        Assert.Equal([3m, 0m], returns.FindOriginalSale(sale.Id)!.Items.Select(i => i.AvailableQuantity));
        Assert.Equal(2L, store.Scalar("SELECT COUNT(*) FROM outbox WHERE kind='sale_return' AND company_id=$c", ("$c", TestStore.Company)));
    }

    [Fact]
    public void AFullReturnOfADiscountedSaleRefundsWhatWasPaid()
    {
        using var store = new TestStore();
        // R$ 149,35 less R$ 5,00: R$ 144,35 paid, the discount spread as 251 + 90 + 159 over the lines.
        var recorded = new OfflineStore(store.Database, store.Vault).RecordSale(new("VENDA-DESC", T, "TURNO-1", TestStore.Operator, "PAG-1", "CASH",
            [new("P1", 3, 2500), new("P3", 3, 899), new("P2", 0.9495m, 4990)], DiscountCents: 500), TestStore.OperatorPin);
        var returns = new ReturnService(store.Database);
        var items = returns.FindOriginalSale("VENDA-DESC")!.Items;
        Assert.Equal([251L, 90, 159], items.Select(i => i.DiscountCents));
        // Returning every line at its full quantity refunds the 14435 actually paid, the gross
        // less the spread discount.
        var result = returns.ProcessReturn(new("VENDA-DESC", TestStore.Branch, T, "TURNO-1", TestStore.Operator, TestStore.Supervisor, ReturnType.FULL_RETURN,
            RefundMethod.CUSTOMER_CREDIT_VOUCHER, "Cliente desistiu", [.. items.Select(i => new ReturnItemInput(i.SaleItemId, i.ProductId, i.OriginalQuantity))]));
        Assert.Equal((14435L, 14435L), (recorded.TotalCents, result.TotalRefundCents));
    }
}
