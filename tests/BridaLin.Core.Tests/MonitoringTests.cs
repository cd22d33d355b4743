/*
 * Tests for the monitoring views, which aggregate terminals, sales, payments, shifts and fiscal
 * invoices per company and branch. Register inserts extra terminals with a chosen last-contact
 * time, so connectivity can be derived from contact age, pending sync and revocation. The main
 * test seeds a lagging sync, a cash payment, a contingency invoice and a shift. It then checks the
 * overview, the money totals, the shift report after closing and the CSV export. The other tests
 * check operator naming, branch separation and that company scope limits revocation.
 */
using BridaLin.Core.Access;
using BridaLin.Core.Finance;
using BridaLin.Core.Fiscal;
using BridaLin.Core.Monitoring;
using BridaLin.Core.Offline;
using BridaLin.Core.Payments;
using BridaLin.Core.Sync;

namespace BridaLin.Core.Tests;

public class MonitoringTests
{
    /// <summary>
    /// lastContact is in Unix seconds and drives the connectivity state the overview reports.
    /// </summary>
    static void Register(TestStore store, string terminal, int number, long lastContact)
    {
        // The terminal row gives company and branch, and the registration row gives number, name,
        // status and last contact.
        store.Exec("INSERT INTO terminals(id, company_id, branch_id) VALUES($t, $c, $b)", ("$t", terminal), ("$c", TestStore.Company), ("$b", TestStore.Branch));
        store.Exec("INSERT INTO terminal_registrations VALUES($t, $c, $b, $n, $name, 'PC', 'uuid', 'ACTIVATED', NULL, 4102444800, $last, '{}', 0, 0)",
            ("$t", terminal), ("$c", TestStore.Company), ("$b", TestStore.Branch), ("$n", number), ("$name", "Caixa " + number), ("$last", lastContact));
    }

    [Fact]
    public async Task Monitoring_Terminals_Financial_Shifts_Revoke_Csv()
    {
        using var store = new TestStore();
        var now = DateTimeOffset.UtcNow;
        Register(store, "PDV-02", 2, now.AddHours(-1).ToUnixTimeSeconds());
        Register(store, "PDV-03", 3, now.ToUnixTimeSeconds());
        Register(store, "PDV-04", 4, now.ToUnixTimeSeconds());
        var monitoring = new MonitoringService(store.Database);

        // A sale recorded 700 s ago that the Central has not taken: PDV-03's sync lags.
        new OfflineStore(store.Database, store.Vault, new TestClock(now.AddSeconds(-700))).RecordSale(new SaleRequest("VENDA-9", "PDV-03", "TURNO-9",
            TestStore.Operator, "PAG-9", "cash", [new SaleLine("P1", 1, 450)]), TestStore.OperatorPin);
        // The failing transport leaves VENDA-9's sync event pending, and it is 700 s old.
        await new SyncEngine(store.Database, store.Vault, new TestTransport { Fail = true }).SyncUpstreamBatchAsync("PDV-03", TestStore.Company, TestStore.Branch);

        FiscalTests.RecordSale(store, "VENDA-1");
        await new PaymentService(store.Database, store.Vault).ProcessPaymentAsync(new SplitPaymentSession("VENDA-1", 1900, []),
            new PaymentRequest("VENDA-1", TestStore.Company, TestStore.Branch, TestStore.Terminal, TestStore.Operator, PaymentMethod.CASH, 1900, 2000));
        var fiscal = new FiscalService(store.Database, store.Vault, isOnlineProbe: () => false);
        fiscal.SaveFiscalProfile(FiscalTests.Profile());
        // The probe reports offline, so this invoice is issued in contingency and counts as
        // pending fiscal work.
        await fiscal.IssueInvoiceAsync(FiscalTests.Input("VENDA-1", FiscalTests.Profile()));

        var access = new AccessService(store.Database);
        var session = store.Session();
        var shifts = new CashShiftService(store.Database, access);
        var shift = shifts.OpenShift(TestStore.Terminal, session, 10000);
        // The 1 900-cent cash sale is added to the shift's cash.
        shifts.RecordSalePayment(shift.Id, TestStore.Terminal, TestStore.Operator, PaymentMethodGroup.CASH, 1900, "VENDA-1");

        monitoring.SetTerminalActiveState("PDV-04", TestStore.Company, TestStore.Branch, false, "Equipamento furtado", TestStore.Supervisor);
        var overview = monitoring.GetTerminalsOverview(TestStore.Company);
        // PDV-02 last spoke an hour ago, PDV-03 is current but has an old pending event, and
        // PDV-04 is revoked.
        Assert.Equal(["PDV-01:ONLINE", "PDV-02:OFFLINE", "PDV-03:ALERT", "PDV-04:REVOKED"], overview.Select(t => $"{t.TerminalId}:{t.Connectivity}"));
        Assert.Equal(("Ana Operadora", true, shift.Id, "Loja Centro"), (overview[0].ActiveOperator, overview[0].IsShiftOpen, overview[0].ShiftId, overview[0].BranchName));
        Assert.Equal((1, false), (overview[2].PendingSyncCount, overview[3].IsActive));
        // A branch with no terminals gives an empty list.
        Assert.Empty(monitoring.GetTerminalsOverview(TestStore.Company, "FIL-OUTRA"));

        monitoring.SetTerminalActiveState("PDV-04", TestStore.Company, TestStore.Branch, true, "Equipamento recuperado", TestStore.Supervisor);
        // Reactivation returns PDV-04 to ONLINE, since its last contact is recent.
        Assert.Equal(TerminalMonitoringStatus.ONLINE, monitoring.GetTerminalsOverview(TestStore.Company)[3].Connectivity);
        // Each state change writes an audit row, read back in id order.
        Assert.Equal("TERMINAL_REVOKED,TERMINAL_ACTIVATED", store.Scalar("SELECT group_concat(event_type) FROM (SELECT event_type FROM security_audit_log WHERE terminal_id='PDV-04' ORDER BY id)"));
        Assert.Contains("Equipamento furtado", (string)store.Scalar("SELECT details_json FROM security_audit_log WHERE event_type='TERMINAL_REVOKED'")!);

        var money = monitoring.GetFinancialOverview(TestStore.Company);
        // 2 350 = 1 900 + 450 across two sales. The items are 2 + 1 + 1 = 4 units.
        Assert.Equal((2350L, 2350L, 2, 4, 1, 1), (money.ConfirmedSalesCents, money.PendingSalesCents, money.TotalSalesCount, money.TotalItemsSold, money.OpenShiftsCount, money.PendingFiscalCount));
        Assert.Equal(1900L, Assert.Single(money.PaymentMethodsBreakdown, m => m.Key == "CASH").Value);

        // 10 000 fund + 1 900 cash = 11 900 expected, against 11 850 declared, a difference of
        // −50.
        shifts.CloseShift(shift.Id, session, new() { [PaymentMethodGroup.CASH] = 11850 }, new() { [PaymentMethodGroup.CASH] = "Moeda faltando" });
        var report = Assert.Single(monitoring.GetCashShiftsReport(TestStore.Company));
        Assert.Equal((10000L, 11900L, 11850L, -50L, "CLOSED"), (report.OpeningFundCents, report.CalculatedCashCents, report.DeclaredCashCents, report.DifferenceCents, report.Status));
        Assert.NotNull(report.ClosedAt);

        var csv = MonitoringService.ExportReportToCsv(new MonitoringReportExport("Turnos de caixa", "01/03/2025 18:00", ["Turno", "Diferença"],
            [[report.ShiftId, "-0,50"], ["Nota \"A\"", "1;2"]], "2 linhas"));
        // Lines starting with # carry title, date and footer, with a blank line before the footer.
        // Cells are separated by semicolons and always quoted, and inner quotes are doubled.
        Assert.Equal($"# Turnos de caixa\n# Gerado em: 01/03/2025 18:00\nTurno;Diferença\n\"{report.ShiftId}\";\"-0,50\"\n\"Nota \"\"A\"\"\";\"1;2\"\n\n# 2 linhas\n",
            csv.ReplaceLineEndings("\n"));
    }

    [Fact]
    public void CashShiftsReport_NamesTheOperator()
    {
        using var store = new TestStore();
        store.Exec("INSERT INTO cash_shifts_v2(id, terminal_id, company_id, branch_id, operator_id, opened_at, initial_fund_cents, status) VALUES('T-1', $t, $c, $b, $o, 2, 0, 'OPEN'), ('T-2', $t, $c, $b, 'OP-9', 1, 0, 'CLOSED')",
            ("$t", TestStore.Terminal), ("$c", TestStore.Company), ("$b", TestStore.Branch), ("$o", TestStore.Operator));
        // The operator with a users row shows by name. 'OP-9' has none and shows as its id. T-1,
        // with the later opened_at, comes first.
        Assert.Equal(["Ana Operadora", "OP-9"], new MonitoringService(store.Database).GetCashShiftsReport(TestStore.Company).Select(r => r.OperatorName));
    }

    [Fact]
    public void Monitoring_OfTwoBranches_KeepsEachBranchApart()
    {
        using var store = new TestStore();
        FiscalTests.RecordSale(store, "VENDA-1");
        store.Exec("INSERT INTO branches VALUES('FIL-2', $c, '002', 'Loja Norte', '12345678000276', 'SP', 1, 0)", ("$c", TestStore.Company));
        store.Exec("INSERT INTO terminals(id, company_id, branch_id) VALUES('PDV-09', $c, 'FIL-2')", ("$c", TestStore.Company));
        // PDV-09 belongs to FIL-2, so each branch has its own terminal, sale and shift.
        store.Exec("INSERT INTO terminal_registrations VALUES('PDV-09', $c, 'FIL-2', 9, 'Caixa 09', 'PC', 'uuid', 'ACTIVATED', NULL, 4102444800, 0, '{}', 0, 0)", ("$c", TestStore.Company));
        store.Exec("INSERT INTO sales(id, terminal_id, shift_id, operator_id, total_cents, created_at) VALUES('VENDA-9', 'PDV-09', 'T-9', 'OP-9', 500, 0)");
        store.Exec("INSERT INTO sale_items(sale_id, line, product_id, quantity, unit_cents) VALUES('VENDA-9', 1, 'P1', 5, 100)");
        // A REOPENED shift counts as open in the figures below.
        store.Exec("INSERT INTO cash_shifts_v2(id, terminal_id, company_id, branch_id, operator_id, opened_at, initial_fund_cents, status) VALUES('T-9', 'PDV-09', $c, 'FIL-2', 'OP-9', 1, 0, 'REOPENED')",
            ("$c", TestStore.Company));
        // The operator now has a users row in both branches, and the per-branch figures below must
        // still count each sale once.
        store.Exec("INSERT INTO users(id, company_id, branch_id, login, name, role, permissions_json, protected_credentials, expires_at) " +
            "SELECT id, company_id, 'FIL-2', login, name, role, permissions_json, protected_credentials, expires_at FROM users WHERE id = $o", ("$o", TestStore.Operator));
        var monitoring = new MonitoringService(store.Database);
        Assert.Equal(["PDV-01", "PDV-09"], monitoring.GetTerminalsOverview(TestStore.Company).Select(t => t.TerminalId));
        var branch = monitoring.GetFinancialOverview(TestStore.Company, TestStore.Branch);
        // 1 900 cents, one sale and 2 + 1 = 3 items, and this branch has no open shift.
        Assert.Equal((1900L, 1, 3, 0), (branch.ConfirmedSalesCents, branch.TotalSalesCount, branch.TotalItemsSold, branch.OpenShiftsCount));
        var other = monitoring.GetFinancialOverview(TestStore.Company, "FIL-2");
        // 500 cents, 5 units and the reopened shift.
        Assert.Equal((500L, 1, 5, 1), (other.ConfirmedSalesCents, other.TotalSalesCount, other.TotalItemsSold, other.OpenShiftsCount));
        var till = Assert.Single(monitoring.GetTerminalsOverview(TestStore.Company, "FIL-2"));
        Assert.Equal(("T-9", true), (till.ShiftId, till.IsShiftOpen));
    }

    [Fact]
    public void SetTerminalActiveState_LeavesAnotherCompanysTerminal()
    {
        using var store = new TestStore();
        store.Exec("INSERT INTO companies VALUES('EMP-2', 'Outra Ltda', 'Outra', '98765432000198', 'SP', 1, 0)");
        store.Exec("INSERT INTO branches VALUES('FIL-9', 'EMP-2', '001', 'Loja Outra', '98765432000198', 'SP', 1, 0)");
        store.Exec("INSERT INTO terminals(id, company_id, branch_id) VALUES('PDV-X', 'EMP-2', 'FIL-9')");
        store.Exec("INSERT INTO terminal_registrations VALUES('PDV-X', 'EMP-2', 'FIL-9', 1, 'Caixa X', 'PC', 'uuid', 'ACTIVATED', NULL, 4102444800, 0, '{}', 0, 0)");
        // The terminal belongs to EMP-2, so a request scoped to the test company is refused.
        Assert.Throws<InvalidOperationException>(() => new MonitoringService(store.Database)
            .SetTerminalActiveState("PDV-X", TestStore.Company, TestStore.Branch, false, "Engano", TestStore.Supervisor));
        // The refusal leaves the registration active and writes no audit row.
        Assert.Equal("ACTIVATED", store.Scalar("SELECT activation_status FROM terminal_registrations WHERE terminal_id='PDV-X'"));
        Assert.Equal(0L, store.Scalar("SELECT COUNT(*) FROM security_audit_log WHERE terminal_id='PDV-X'"));
    }
}
