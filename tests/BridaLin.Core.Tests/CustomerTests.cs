/*
 * Tests CustomerService on a TestStore database. It covers search by name or by document in
 * formatted or bare form, credit checks against a limit, and a customer order billed once to a
 * real till sale and split into installment titles printed as a carnet. The order test also uses
 * CatalogService, SaleService and OfflineStore, because billing needs a completed sale and its
 * total.
 */
using BridaLin.Core.Access;
using BridaLin.Core.Catalog;
using BridaLin.Core.Customers;
using BridaLin.Core.Offline;
using BridaLin.Core.Sales;

namespace BridaLin.Core.Tests;

public class CustomerTests
{
    const string C = TestStore.Company, B = TestStore.Branch;

    [Fact]
    public void FindsACustomerSavedWithAFormattedDocument_ByEitherForm()
    {
        using var store = new TestStore();
        var customers = new CustomerService(store.Database);
        customers.SaveCustomer(new CustomerRecord("CLI-3", C, B, "Jose Formatado", "111.444.777-35", null, null, null, 0, 0, false, null, 0, 0));
        // The document was saved with dots and dash, yet both that form and the bare digits find
        // the customer.
        Assert.Equal("CLI-3", Assert.Single(customers.SearchCustomers("111.444.777-35")).Id);
        Assert.Equal("CLI-3", Assert.Single(customers.SearchCustomers("11144477735")).Id);
    }

    [Fact]
    public void BillsACustomersOrderOnce_AndSplitsItIntoACarnet()
    {
        using var store = new TestStore();
        var customers = new CustomerService(store.Database);
        // The document is saved with spaces around it and is later found by its punctuated form.
        customers.SaveCustomer(new CustomerRecord("CLI-1", C, B, "Maria Cliente", " 12345678909 ", "11 99999-0000", null, "Rua A, 10",
            50000, 0, false, null, 0, 0));
        customers.SaveCustomer(new CustomerRecord("CLI-2", C, B, "Joao Devedor", "98765432100", null, null, null,
            50000, 0, true, "Cheque devolvido", 0, 0));
        Assert.Equal("CLI-1", Assert.Single(customers.SearchCustomers("123.456.789-09")).Id);
        Assert.Equal("CLI-2", Assert.Single(customers.SearchCustomers("joao")).Id);
        Assert.Equal("Rua A, 10", customers.GetCustomerById("CLI-1")!.Address);

        // With a limit of 50000 cents, exactly 50000 is approved. One cent more asks for a
        // supervisor override rather than a plain refusal.
        Assert.True(customers.CheckCreditAvailability("CLI-1", 50000).Approved);
        Assert.True(customers.CheckCreditAvailability("CLI-1", 50001).RequiresSupervisorOverride);
        // CLI-2 is blocked with a reason, so even 100 cents is refused and the reason is reported.
        Assert.Equal((false, "Cheque devolvido"), (customers.CheckCreditAvailability("CLI-2", 100).Approved, customers.CheckCreditAvailability("CLI-2", 100).BlockReason));

        customers.SaveOrder(new SalesOrderRecord("PED-1", "1001", C, B, "CLI-1", "Maria Cliente", "12345678909", "APPROVED",
            10000, 0, 10000, null, 0, null, [new("PI-1", "PED-1", "P1", "Arroz Tipo 1 5kg", 4, 2500, 0, 10000)]));
        // Looking up an order by number ignores surrounding spaces.
        var order = customers.FindOrder(" 1001 ")!;
        var line = Assert.Single(order.Items);

        // The till sells what the order holds, then bills the order to that sale.
        var catalog = new CatalogService(store.Database);
        catalog.SyncCatalogSnapshot(CatalogTests.Snapshot());
        var sales = new SaleService(store.Database, catalog, new AccessService(store.Database));
        // The sale starts with the order's customer and sells the order's line: 4 × 2500 = 10000,
        // below the 12-unit wholesale tier.
        var sale = sales.StartSale(TestStore.Terminal, "TURNO-1", TestStore.Operator, order.CustomerDocument, order.CustomerName);
        sales.AddItem(sale, line.ProductId, line.Quantity);
        var recorded = sales.CompleteSale(sale, new OfflineStore(store.Database, store.Vault), TestStore.OperatorPin, "crediario");
        customers.BillOrderToSale(order.Id, sale.Id);
        // An order already billed can't be billed to a second sale.
        Assert.Throws<InvalidOperationException>(() => customers.BillOrderToSale(order.Id, "OUTRA-VENDA"));
        Assert.Equal(("BILLED", sale.Id), (customers.FindOrder("PED-1")!.Status, customers.FindOrder("PED-1")!.BilledSaleId));

        var loaded = customers.GetCustomerById("CLI-1")!;
        // 10000 cents over 3 installments gives 3333 each with 1 cent left over, and the first
        // title takes it.
        var titles = customers.CreateInstallmentTitles("CLI-1", sale.Id, recorded.TotalCents, 3);
        Assert.Equal([3334L, 3333, 3333], titles.Select(t => t.AmountCents));
        Assert.Equal(titles, customers.ListTitlesBySale(sale.Id));
        // Saving the record loaded before the credit sale keeps the financed amount in use.
        customers.SaveCustomer(loaded with { Phone = "11 98888-0000" });
        Assert.Equal(40000L, customers.GetCustomerById("CLI-1")!.AvailableCreditCents);
        // The blocked customer gets no installment titles.
        Assert.Throws<InvalidOperationException>(() => customers.CreateInstallmentTitles("CLI-2", sale.Id, 100, 1));

        var carnet = CustomerService.FormatCarnetReceipt(customers.GetCustomerById("CLI-1")!, sale.Id, titles);
        // Each installment prints as its number out of the total, together with the title's id.
        Assert.Contains("PARCELA 03/03", carnet);
        Assert.Contains(titles[2].Id, carnet);
    }
}
