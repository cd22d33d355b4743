/*
 * Runs one till shift through CashShiftService on a throwaway TestStore database: opening, a
 * supply, cash and PIX sale payments, a supervised bleed, a close with a justified cash shortfall
 * and a supervised reopen. Each step relies on the drawer balance the steps before it left. The
 * last assertion reads shift_sync_events in sequence order to check that each state change queued
 * one event, in the order the steps ran.
 */
using BridaLin.Core.Access;
using BridaLin.Core.Finance;

namespace BridaLin.Core.Tests;

public class CashShiftTests
{
    [Fact]
    public void RunsAShiftFromOpeningToClosingAndReopening()
    {
        using var store = new TestStore();
        var session = store.Session();
        var shifts = new CashShiftService(store.Database, new AccessService(store.Database));

        var shift = shifts.OpenShift(TestStore.Terminal, session, 10000);
        // A second opening on the same terminal is refused while the first shift is active,
        // whatever float it asks for.
        Assert.Throws<InvalidOperationException>(() => shifts.OpenShift(TestStore.Terminal, session, 0));

        shifts.Supply(shift.Id, session, 5000, "Reforco de troco");
        shifts.RecordSalePayment(shift.Id, TestStore.Terminal, session.UserId, PaymentMethodGroup.CASH, 3000, "V1");
        shifts.RecordSalePayment(shift.Id, TestStore.Terminal, session.UserId, PaymentMethodGroup.PIX, 2500, "V2");
        var active = shifts.GetActiveShift(TestStore.Terminal)!;
        // The expected drawer is the 10000 float + 5000 supply + 3000 cash sale = 18000. The 2500
        // PIX payment is one of the four movements but never enters the drawer.
        Assert.Equal((shift.Id, "Ana Operadora", 4, 18000L), (active.Id, active.OperatorName, active.Movements.Count, active.ExpectedCashInDrawerCents));

        // The amount is checked before the approval: 18001 exceeds the 18000 in the drawer and
        // fails as an invalid operation even without approval. Only the covered 8000 reaches the
        // missing-approval refusal.
        Assert.Throws<InvalidOperationException>(() => shifts.Bleed(shift.Id, session, 18001, "Recolhimento", null));
        Assert.Throws<UnauthorizedAccessException>(() => shifts.Bleed(shift.Id, session, 8000, "Recolhimento", null));
        // With approval the bleed stores the approval's id and the drawer drops to 10000.
        var bleed = shifts.Bleed(shift.Id, session, 8000, "Recolhimento", TestStore.Approval("sangria"));
        Assert.Equal("AUT-sangria", bleed.SupervisorAuthId);

        var declared = new Dictionary<PaymentMethodGroup, long> { [PaymentMethodGroup.CASH] = 9950, [PaymentMethodGroup.PIX] = 2500 };
        // Declaring 9950 against the 10000 expected leaves a -50 difference, and a close with no
        // justification for that method is refused.
        Assert.Throws<InvalidOperationException>(() => shifts.CloseShift(shift.Id, session, declared));
        var report = shifts.CloseShift(shift.Id, session, declared,
            new() { [PaymentMethodGroup.CASH] = "Troco dado a mais" });
        // Total sales of 5500 cover both methods (3000 cash + 2500 PIX), while expected cash is
        // the 10000 left after the 8000 bleed.
        Assert.Equal((10000L, 5500L, 8000L), (report.ExpectedCashCents, report.TotalSalesCents, report.TotalBleedsCents));
        Assert.Equal(-50L, report.MethodsSummary.Single(m => m.Method == PaymentMethodGroup.CASH).DifferenceCents);
        Assert.Contains("Justificativa: Troco dado a mais", report.FormattedTextReport);
        Assert.Null(shifts.GetActiveShift(TestStore.Terminal));

        var reopened = shifts.ReopenShift(shift.Id, session, TestStore.Approval("reopen"), "Conferencia refeita");
        Assert.Equal((ShiftStatus.REOPENED, 10000L), (reopened.Status, reopened.ExpectedCashInDrawerCents));
        Assert.Equal("shift.opened,shift.supply,shift.bleed,shift.closed,shift.reopened",
            store.Scalar("SELECT group_concat(kind) FROM (SELECT kind FROM shift_sync_events ORDER BY sequence)"));
    }
}
