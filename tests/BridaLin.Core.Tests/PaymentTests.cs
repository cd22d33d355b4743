/*
 * Drives one sale through a split payment: cash, card and PIX are taken against a
 * SplitPaymentSession until the sale total is covered, then the card payment is refunded and the
 * refusals are checked. Every accepted payment should appear both as a sale_payments_v2 row and as
 * a vault-protected outbox message, so the counts tie each call to its database writes. The online
 * probe is a closure over a local flag, which lets the test switch the service offline part way
 * through.
 */
using BridaLin.Core.Payments;

namespace BridaLin.Core.Tests;

public class PaymentTests
{
    static PaymentRequest Request(PaymentMethod method, long amount, long received = 0, int installments = 1)
        => new("VENDA-1", TestStore.Company, TestStore.Branch, TestStore.Terminal, TestStore.Operator, method, amount, received, installments);

    [Fact]
    public async Task Payments_Split_Refund_Find_AndRefusals()
    {
        using var store = new TestStore();
        var total = FiscalTests.RecordSale(store, "VENDA-1");
        var online = true;
        // The lambda reads the local on every call, so setting online to false later changes what
        // the service sees without building a new one.
        var payments = new PaymentService(store.Database, store.Vault, isOnlineProbe: () => online);
        var session = new SplitPaymentSession("VENDA-1", total, []);

        // Cash may exceed what is owed: 1000 handed over for 500 gives 500 change.
        var cash = await payments.ProcessPaymentAsync(session, Request(PaymentMethod.CASH, 500, received: 1000));
        Assert.Equal((500L, 1000L, 500L, PaymentStatus.CONFIRMED), (cash.AmountCents, cash.ReceivedCents, cash.ChangeCents, cash.Status));
        var card = await payments.ProcessPaymentAsync(session, Request(PaymentMethod.CREDIT_CARD, 800, installments: 2));
        Assert.Equal(("TEF_MODERNO", 8), (card.ProviderName, card.Nsu!.Length));
        // Card and PIX may not exceed what is still owed.
        await Assert.ThrowsAsync<InvalidOperationException>(() => payments.ProcessPaymentAsync(session, Request(PaymentMethod.PIX, 700)));
        // PIX 700 was refused, so 600 is exactly what remained: 500 + 800 + 600 covers the 1900
        // total.
        var pix = await payments.ProcessPaymentAsync(session, Request(PaymentMethod.PIX, 600));
        Assert.True(session.IsFullyPaid);
        Assert.Equal(500L, session.TotalChangeCents);
        Assert.Equal(3L, store.Scalar("SELECT COUNT(*) FROM sale_payments_v2 WHERE sale_id='VENDA-1' AND status='CONFIRMED'"));
        Assert.Equal(3L, store.Scalar("SELECT COUNT(*) FROM outbox WHERE kind='payment.confirmed'"));
        // Outbox payloads are stored protected, and the sale id shows only after Unprotect; the
        // row id is "OUT-PAY-" plus the payment id.
        Assert.Contains("VENDA-1", store.Vault.Unprotect((string)store.Scalar("SELECT payload FROM outbox WHERE id=$id", ("$id", "OUT-PAY-" + pix.Id))!));
        // Once the session is fully paid, even cash is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => payments.ProcessPaymentAsync(session, Request(PaymentMethod.CASH, 100)));

        // The refund is a new payment pointing at the card, and the card itself turns REFUNDED,
        // which is why a second refund of it is refused.
        var refund = await payments.RefundPaymentAsync(card.Id, TestStore.Terminal, TestStore.Company, TestStore.Branch);
        Assert.Equal((PaymentStatus.REFUNDED, card.Id, 800L), (refund.Status, refund.OriginalPaymentId, refund.AmountCents));
        Assert.Equal(PaymentStatus.REFUNDED, payments.FindPaymentById(card.Id)!.Status);
        Assert.Equal(1L, store.Scalar("SELECT COUNT(*) FROM outbox WHERE kind='payment.refunded'"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => payments.RefundPaymentAsync(card.Id, TestStore.Terminal, TestStore.Company, TestStore.Branch));
        Assert.Null(payments.FindPaymentById("PAY-NAO-EXISTE"));
        // The sale lists four payments: the three originals and the refund row.
        Assert.Equal(new[] { cash.Id, card.Id, pix.Id, refund.Id }.Order(), payments.ListPaymentsBySale("VENDA-1").Select(p => p.Id).Order());

        // A zero amount is refused as an argument error on a fresh session.
        await Assert.ThrowsAsync<ArgumentException>(() => payments.ProcessPaymentAsync(new SplitPaymentSession("VENDA-1", total, []), Request(PaymentMethod.CASH, 0)));
        online = false;
        var pixOffline = await Assert.ThrowsAsync<InvalidOperationException>(() => payments.ProcessPaymentAsync(new SplitPaymentSession("VENDA-1", total, []), Request(PaymentMethod.PIX, 600)));
        Assert.Contains("offline", pixOffline.Message);
        // Neither refused call wrote a row: the three payments plus the refund remain.
        Assert.Equal(4L, store.Scalar("SELECT COUNT(*) FROM sale_payments_v2"));
    }
}
