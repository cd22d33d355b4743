/*
 * Drives one till sale from start to finish through the catalog, access, cash shift, sale and
 * offline services on a single migrated database, then checks the values returned and the rows
 * those services wrote. Each action that needs a supervisor is tried first without an approval and
 * then with one, so the test shows which steps are gated. A second test checks that scanner
 * quantities accept either decimal separator under a comma culture.
 */
using System.Globalization;
using BridaLin.Core.Access;
using BridaLin.Core.Catalog;
using BridaLin.Core.Finance;
using BridaLin.Core.Offline;
using BridaLin.Core.Sales;
using BridaLin.Core.Storage;

namespace BridaLin.Core.Tests;

public class SaleTests
{
    [Fact]
    public void SellsFromScanToRecordedSale_AsTheReadmeWiresIt()
    {
        // TestStore has migrated central.db in its folder and put the Central's rows in place.
        using var store = new TestStore();
        var folder = store.Folder;
        var snapshot = CatalogTests.Snapshot();

        // The README's example, statement for statement, with the sale's other steps in between.
        var database = new LocalDatabase(Path.Combine(folder, "central.db"));
        database.Migrate();
        var vault = new WindowsVault();

        var catalog = new CatalogService(database);
        catalog.SyncCatalogSnapshot(snapshot);
        var access = new AccessService(database);
        // The session is the SES-1 row that TestStore inserted, so the operator is OP-1 with PIN
        // 1234.
        var session = access.GetActiveSession("PDV-01")!;

        var shifts = new CashShiftService(database, access);
        // The opening fund of 10000 cents is the base of the drawer total checked at the end:
        // 10000 plus the 8495 cash payment gives 18495.
        var shift = shifts.OpenShift("PDV-01", session, initialFundCents: 10000);

        var sales = new SaleService(database, catalog, access);
        var sale = sales.StartSale("PDV-01", shift.Id, session.UserId);
        sales.AddItem(sale, "2*7891000100100");

        // The parser trims surrounding spaces and splits on the asterisk into a decimal quantity
        // and the code.
        Assert.Equal((5m, "7891000100100"), SaleService.ParseScannerInput(" 5*7891000100100 "));
        sales.AddItem(sale, "7894900011517");
        sales.AddItem(sale, "2001230024950");                     // picanha 0,5 kg, R$ 24,95
        Assert.Equal(7500L, sales.ChangeQuantity(sale, 1, 3).TotalCents);

        // The operator's default permissions do not cover cancelling an item, so the call throws
        // until an approval for "cancel_item" is passed.
        Assert.Throws<UnauthorizedAccessException>(() => sales.CancelItem(sale, 2, session, "Cliente desistiu"));
        Assert.True(sales.CancelItem(sale, 2, session, "Cliente desistiu", TestStore.Approval("cancel_item")).IsCancelled);
        Assert.Equal(9995L, sale.SubtotalCents);

        // 15% is above the terminal's 10%.
        Assert.Throws<UnauthorizedAccessException>(() => sales.ApplyGeneralDiscount(sale, 1500, session));
        sales.ApplyGeneralDiscount(sale, 1500, session, TestStore.Approval("discount"));
        sales.SetCustomer(sale, " 123.456.789-09 ", "Maria Cliente");
        // The discount of 1500 brings 9995 down to 8495, and the customer document is kept
        // trimmed, as the suspended-sale check shows.
        Assert.Equal(8495L, sale.FinalTotalCents);

        sales.SuspendSale(sale, "Cliente foi buscar a carteira");
        // The suspended listing counts only the two live lines and leaves out the cancelled one.
        var suspended = Assert.Single(sales.ListSuspendedSales("PDV-01"));
        Assert.Equal((sale.Id, 2, 8495L, "123.456.789-09"), (suspended.Id, suspended.ItemCount, suspended.TotalCents, suspended.CustomerDocument));
        sale = sales.ResumeSale("PDV-01", sale.Id);
        Assert.Empty(sales.ListSuspendedSales("PDV-01"));
        Assert.Equal((SaleStatus.OPEN, 8495L), (sale.Status, sale.FinalTotalCents));

        var other = sales.StartSale("PDV-01", shift.Id, session.UserId);
        sales.AddItem(other, "P3");
        // Cancelling a whole sale is gated too and needs an approval for "cancel_sale".
        Assert.Throws<UnauthorizedAccessException>(() => sales.CancelSale(other, session, "Desistencia"));
        sales.CancelSale(other, session, "Desistencia", TestStore.Approval("cancel_sale"));
        Assert.Equal(SaleStatus.CANCELLED, other.Status);

        var offline = new OfflineStore(database, vault);
        // A wrong PIN throws and leaves the sale open, so the PIN is checked before anything is
        // recorded.
        Assert.Throws<UnauthorizedAccessException>(() => sales.CompleteSale(sale, offline, operatorPin: "0000"));
        Assert.Equal(SaleStatus.OPEN, sale.Status);
        var result = sales.CompleteSale(sale, offline, operatorPin: "1234", paymentMethod: "cash");
        // The payment is recorded on the shift apart from CompleteSale, and the drawer's expected
        // cash checked at the end depends on this call.
        shifts.RecordSalePayment(shift.Id, "PDV-01", session.UserId, PaymentMethodGroup.CASH, result.TotalCents, result.Id);

        // The false flag means the sale was newly recorded, not found already recorded.
        Assert.Equal(new SaleResult(sale.Id, 8495, false), result);
        Assert.Equal(SaleStatus.COMPLETED, sale.Status);
        // The same sale sent again (a second window still holding it open) is not recorded twice.
        Assert.True(sales.CompleteSale(sale with { Status = SaleStatus.OPEN }, offline, "1234").AlreadyRecorded);

        Assert.Equal(8495L, store.Scalar("SELECT total_cents FROM sales WHERE id=$id AND shift_id=$s", ("$id", sale.Id), ("$s", shift.Id)));
        // Only the P1 and P2 rows exist in sale_items; neither the cancelled line nor the
        // cancelled second sale's P3 is there.
        Assert.Equal("P1:3.0:2500,P2:0.5:4990", store.Scalar("SELECT group_concat(product_id || ':' || quantity || ':' || unit_cents) FROM (SELECT * FROM sale_items ORDER BY line)"));
        Assert.Equal(8495L, store.Scalar("SELECT SUM(amount_cents) FROM payments WHERE sale_id=$id AND method='cash'", ("$id", sale.Id)));
        // A single sync event after two completions shows that the repeat did not queue a second
        // upload.
        Assert.Equal(1L, store.Scalar("SELECT COUNT(*) FROM sync_events WHERE sale_id=$id", ("$id", sale.Id)));
        // Both completion attempts are audited, including the repeat.
        Assert.Equal("ITEM_CANCELLED,SALE_SUSPENDED,SALE_RESUMED,SALE_CANCELLED,SALE_COMPLETED,SALE_COMPLETED",
            store.Scalar("SELECT group_concat(event_type) FROM (SELECT event_type FROM security_audit_log WHERE event_type LIKE '%SALE%' OR event_type LIKE 'ITEM%' ORDER BY id)"));
        Assert.Equal(18495L, shifts.GetActiveShift("PDV-01")!.ExpectedCashInDrawerCents);
    }

    [Fact]
    public void ScannerQuantity_ReadsTheDecimalCommaTypedAtABrazilianTill()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // Setting CurrentCulture changes it for the whole thread, which is why the previous
            // culture is restored in finally.
            CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
            Assert.Equal((1.5m, "789"), SaleService.ParseScannerInput("1,5*789"));
            // The dot form must parse as well, so the parser does not depend on the current
            // culture alone.
            Assert.Equal((1.5m, "789"), SaleService.ParseScannerInput("1.5*789"));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
