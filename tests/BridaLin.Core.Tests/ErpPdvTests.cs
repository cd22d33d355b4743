using System.Text.Json;
using BridaLin.Core.Erp;
using BridaLin.Core.Sales;
using BridaLin.Core.Storage;
using CentralGestao;

namespace BridaLin.Core.Tests;

/// <summary>Each till job through ErpPdv, as the desktop windows call it, against the Central Gestão stand-in.</summary>
public class ErpPdvTests
{
    /// <summary>
    /// One cash payment of 5000 cents, used as the tender for small sales so that each leaves
    /// change.
    /// </summary>
    private static readonly ErpPayment[] Cash50 = [new("DINHEIRO", 5000)];

    [Fact]
    public async Task Login_AsksForTheOtp_RefusesAWrongPassword_AndChoosesTheBranch()
    {
        await using var till = await Till.StartAsync();
        var pdv = till.Pdv;
        // A wrong password fails at the server with 401, and its message reaches the till
        // unchanged.
        var wrong = await Assert.ThrowsAsync<ErpException>(() => pdv.LoginAsync(Till.Fiscal, "senha-errada"));
        Assert.Equal((401, "E-mail ou senha inválidos."), (wrong.Status, wrong.Message));

        // The fiscal user has a TOTP secret, so the right password alone only asks for the code
        // and leaves the till without a user.
        var asked = await pdv.LoginAsync(Till.Fiscal, Till.FiscalPassword);
        Assert.True(asked.OtpRequired);
        Assert.False(asked.OtpInvalid);
        Assert.Null(pdv.UserId);
        var code = Tools.Totp(Till.FiscalTotp, DateTimeOffset.UtcNow);
        // Adding 500000 modulo one million always gives a different six-digit code: 123456 becomes
        // 623456, and 700000 becomes 200000.
        var badCode = ((int.Parse(code) + 500_000) % 1_000_000).ToString("000000");
        Assert.True((await pdv.LoginAsync(Till.Fiscal, Till.FiscalPassword, badCode)).OtpInvalid);

        var done = await pdv.LoginAsync(Till.Fiscal, Till.FiscalPassword, code);
        Assert.True(done.Success);
        Assert.Equal("Beatriz Fiscal", pdv.UserName);
        // The user has a single membership. Selecting it loads the permissions and the branch's
        // NFC-e, PIX, scale and terminal settings checked below.
        await pdv.SelectMembershipAsync(Assert.Single(pdv.Memberships));

        Assert.Equal(("EMP-1", "FIL-1", "Loja Centro"), (pdv.CompanyId, pdv.BranchId, pdv.BranchName));
        Assert.True(pdv.Can("fiscal.cancel"));
        Assert.False(pdv.Can("pos.config"));
        Assert.True(pdv.NfceAvailable);
        Assert.Equal("2", pdv.NfceConfig!.Environment);
        Assert.True(pdv.PixEnabled);
        Assert.Equal(new ErpPdv.ScaleLabelConfig(true, "2", 5, 6, true, true), pdv.Scale);
        Assert.True(pdv.IsReady);
        // Ready means a terminal is chosen, while no front session is open yet and the default
        // float is 100.
        Assert.Equal(("Caixa 01", (string?)null, 100m), (pdv.TerminalName, pdv.Front!.SessionId, pdv.Front.DefaultOpeningBalance));
        Assert.True(pdv.Front.CanWithdraw);
    }

    [Fact]
    public async Task Offline_TheLastUserSellsAndTheSaleIsSentWhenTheServerIsBack()
    {
        await using var till = await Till.StartAsync();
        await till.ReadyAsync();
        await till.Central.StopAsync();

        // A new ErpPdv on the same database acts as a restarted till and logs in the last user
        // from what the first instance stored.
        using var restarted = new ErpPdv(till.Store.Database, new WindowsVault());
        var login = await restarted.LoginAsync(Till.Operator, Till.OperatorPassword);
        Assert.True(login.Success);
        Assert.False(restarted.Online);
        // The front state comes back from the stored copy, equal to what the online till held.
        Assert.Equal(till.Pdv.Front, restarted.Front);
        // Another user has nothing stored on this till, so offline login fails.
        await Assert.ThrowsAsync<ErpOfflineException>(() => restarted.LoginAsync(Till.Manager, Till.ManagerPassword));

        // Rice plus a 1,25 kg cheese label comes to 27,90 + 62,38 = 90,28, paid with 100,00.
        var id = Till.Record(restarted, [Till.Rice, "2001230012502"], [new("DINHEIRO", 10000)]);
        var outcome = await restarted.SendSaleAsync(id);
        // With the server down the send neither succeeds nor is rejected, so the sale stays
        // PENDING for a later retry.
        Assert.False(outcome.Sent || outcome.Rejected);
        Assert.Equal("PENDING", restarted.QueuedSale(id)!.Status);

        await till.Central.RestartAsync();
        // After the restart SendPendingAsync flushes the queue: the sale gets the first server
        // number and the till is online again.
        var sent = Assert.Single(await restarted.SendPendingAsync());
        Assert.True(sent.Sent);
        Assert.Equal(1, sent.SaleNumber);
        Assert.Equal("SYNCED", restarted.QueuedSale(id)!.Status);
        Assert.True(restarted.Online);
    }

    [Fact]
    public async Task Catalog_SyncsAndResolvesEveryKindOfCode()
    {
        await using var till = await Till.StartAsync();
        await till.LoginAsync();
        var pdv = till.Pdv;
        // The sync returns the number of products imported, which matches the local count.
        Assert.Equal(5, await pdv.SyncCatalogAsync());
        Assert.Equal(5, pdv.LocalCatalogInfo()!.Products);

        var rice = pdv.ResolveItem(Till.Rice);
        Assert.Equal(("PRD-ARROZ", 1m, 2790L, false), (rice.ProductId, rice.Quantity, rice.UnitPriceCents, rice.IsWeighed));
        // Two of the milk box code make 24 units, priced per unit at 4,99.
        var box = pdv.ResolveItem(Till.MilkBox, 2);
        Assert.Equal(("PRD-LEITE", 24m, 499L), (box.ProductId, box.Quantity, box.UnitPriceCents));
        // Codes match regardless of case.
        Assert.Equal("PRD-PAO", pdv.ResolveItem("pf500").ProductId);
        var label = pdv.ResolveItem("2001230012502");
        Assert.Equal(("PRD-QUEIJO", 1.25m, 4990L, true), (label.ProductId, label.Quantity, label.UnitPriceCents, label.IsWeighed));
        // The same label as above with only its last digit changed is refused as malformed.
        Assert.Throws<ArgumentException>(() => pdv.ResolveItem("2001230012503"));
        // Typing the PLU with a weight gives a weighed item of exactly that quantity.
        var weighed = pdv.ResolveItem("00123", 0.35m);
        Assert.Equal(("PRD-QUEIJO", 0.35m, true), (weighed.ProductId, weighed.Quantity, weighed.IsWeighed));
        Assert.Throws<InvalidOperationException>(() => pdv.ResolveItem("7890000000017"));
        // Rice is sold by the unit, so half a unit is refused.
        Assert.Throws<ArgumentException>(() => pdv.ResolveItem(Till.Rice, 0.5m));

        var milk = Assert.Single(pdv.SearchProducts("leite"));
        // Search results pair the id and the price in cents with one barcode, and for milk that
        // barcode is the box code.
        Assert.Equal(("PRD-LEITE", 499L, Till.MilkBox), (milk.id, milk.priceCents, milk.barcode));
        Assert.Equal("PF500", Assert.Single(pdv.SearchProducts("PF5")).barcode);
        // A search with no match returns an empty list, not an error.
        Assert.Empty(pdv.SearchProducts("Sacola"));
    }

    [Fact]
    public async Task ProductSearch_AWeighedProductChosenByItsIdIsResolved()
    {
        await using var till = await Till.StartAsync();
        await till.LoginAsync();
        await till.Pdv.SyncCatalogAsync();
        // The search shows no code for a weighed product, so the dialog hands back its id.
        var cheese = Assert.Single(till.Pdv.SearchProducts("queijo"));
        var chosen = till.Pdv.ResolveItem(cheese.barcode ?? cheese.id);
        // Resolved by id, the cheese is still a weighed item, and no label was read, so it carries
        // no scale details.
        Assert.Equal(("PRD-QUEIJO", true, (string?)null), (chosen.ProductId, chosen.IsWeighed, chosen.ScaleDetails));
    }

    [Fact]
    public async Task WeighedSale_TotalDiscountAndReceiptAddUpFromTheRoundedLines()
    {
        await using var till = await Till.StartAsync();
        await till.ReadyAsync();
        var pdv = till.Pdv;
        var sale = pdv.StartSale();
        // Three labels of 1,250 kg at R$ 49,90 (62,375 each, shown as 62,38) and 5 g (0,2495, shown as 0,25).
        for (var i = 0; i < 3; i++) pdv.AddItem(sale, "2001230012502");
        pdv.AddItem(sale, "00123", 0.005m);
        // Each line is rounded on its own: 3 × 6238 + 25 = 18739. Pricing the 3,755 kg unrounded
        // would give 187,3745, and the sale total follows the rounded lines.
        Assert.Equal((18739L, 18739L), (sale.Items.Sum(i => i.TotalCents), ErpPdv.TotalCents(sale)));

        // A discount of 18737 leaves the 2 cents that line rounding added.
        pdv.SetGeneralDiscount(sale, 18737);
        Assert.Equal((2L, 18737L), (ErpPdv.TotalCents(sale), ErpPdv.DiscountCents(sale)));
        var id = pdv.RecordSale(sale, [new("DINHEIRO", 2)], null, null, false);
        var receipt = JsonDocument.Parse(pdv.QueuedSale(id)!.ReceiptJson!).RootElement;
        // The receipt lines are reduced so they still add up to the 0,02 total after the discount.
        Assert.Equal((0.02m, 0.02m), (receipt.GetProperty("total").GetDecimal(),
            receipt.GetProperty("items").EnumerateArray().Sum(i => i.GetProperty("total").GetDecimal())));
    }

    [Fact]
    public async Task Cash_OpensAndTakesAWithdrawalAuthorizedByTheManager()
    {
        await using var till = await Till.StartAsync();
        await till.ReadyAsync();
        var pdv = till.Pdv;
        // The set-up till has an open session that belongs to this operator, who may not withdraw
        // without approval.
        Assert.NotNull(pdv.CashSessionId);
        Assert.True(pdv.Front!.SessionIsMine);
        Assert.False(pdv.Can("pos.cash_withdraw"));

        // Without a token the server refuses the withdrawal with 403.
        var refused = await Assert.ThrowsAsync<ErpException>(() => pdv.CashMovementAsync(true, 30m, "Recolhimento ao cofre"));
        Assert.Equal(403, refused.Status);
        // The operator can't authorize itself (403). The fiscal user has TOTP and gave no code, so
        // the answer is 428.
        var notBoss = await Assert.ThrowsAsync<ErpException>(() => pdv.AuthorizeSupervisorAsync(Till.Operator, Till.OperatorPassword, null, "pos.cash_withdraw"));
        Assert.Equal(403, notBoss.Status);
        var needsOtp = await Assert.ThrowsAsync<ErpException>(() => pdv.AuthorizeSupervisorAsync(Till.Fiscal, Till.FiscalPassword, null, "pos.cash_withdraw"));
        Assert.Equal(428, needsOtp.Status);

        var token = await pdv.AuthorizeSupervisorAsync(Till.Manager, Till.ManagerPassword, null, "pos.cash_withdraw");
        // The reason is stored trimmed, and expected cash falls from the 100 float to 70.
        await pdv.CashMovementAsync(true, 30m, " Recolhimento ao cofre ", token);
        var report = await pdv.SessionReportAsync(pdv.CashSessionId!);
        var withdrawal = Assert.Single(report.GetProperty("withdrawals").EnumerateArray());
        Assert.Equal((30m, "Recolhimento ao cofre"), (withdrawal.GetProperty("amount").GetDecimal(), withdrawal.GetProperty("reason").GetString()));
        Assert.Equal(70m, report.GetProperty("expected_cash").GetDecimal());
    }

    [Fact]
    public async Task Sale_WithChange_IsSyncedOnce_AndAnUnauthorizedDiscountIsRejected()
    {
        await using var till = await Till.StartAsync();
        await till.ReadyAsync();
        var pdv = till.Pdv;
        var sale = pdv.StartSale();
        pdv.AddItem(sale, Till.Rice);
        pdv.AddItem(sale, Till.Milk, 2);
        var id = pdv.RecordSale(sale, Cash50, null, null, false);
        Assert.Equal(SaleStatus.COMPLETED, sale.Status);
        // Rice 27,90 + 2 × 4,99 = 37,88, paid with 50,00, leaves 12,12 change on the receipt.
        Assert.Equal(12.12m, JsonDocument.Parse(pdv.QueuedSale(id)!.ReceiptJson!).RootElement.GetProperty("change").GetDecimal());

        var sent = await pdv.SendSaleAsync(id);
        Assert.True(sent.Sent);
        Assert.Equal(1, sent.SaleNumber);
        // The reply was lost: the sale is still queued and goes again with its key.
        till.Store.Exec("UPDATE erp_sales SET status='PENDING' WHERE local_id=$id", ("$id", id));
        var again = Assert.Single(await pdv.SendPendingAsync());
        // The resend carries the same key, so the server returns the same id and number instead of
        // creating a second sale.
        Assert.Equal((sent.ServerId, 1L), (again.ServerId, again.SaleNumber));

        var discounted = pdv.StartSale();
        pdv.AddItem(discounted, Till.Rice);
        // A 2,90 discount without a token is recorded locally, but the server refuses it and names
        // the missing pos.discount permission.
        pdv.SetGeneralDiscount(discounted, 290);
        var rejectedId = pdv.RecordSale(discounted, Cash50, null, null, false);
        var rejected = await pdv.SendSaleAsync(rejectedId);
        Assert.True(rejected.Rejected);
        Assert.Contains("pos.discount", rejected.Error);
        Assert.Equal("REJECTED", pdv.QueuedSale(rejectedId)!.Status);

        var next = await pdv.SendSaleAsync(Till.Record(pdv, [Till.Milk], Cash50));
        // The rejected sale took no number, so the next accepted sale is number 2.
        Assert.Equal(2, next.SaleNumber);
    }

    [Fact]
    public async Task Nfce_IsIssued_AndCancelledWithItsSale()
    {
        await using var till = await Till.StartAsync();
        await till.ReadyAsync();
        var pdv = till.Pdv;
        // 27,90 is paid with 30,00, and the buyer's document is given in its formatted form.
        var id = Till.Record(pdv, [Till.Rice], [new("DINHEIRO", 3000)], wantNfce: true, consumerDoc: "529.982.247-25");
        await pdv.SendSaleAsync(id);

        var doc = await pdv.IssueNfceAsync(id);
        Assert.True(doc.IsAuthorized);
        Assert.Matches("^[0-9]{44}$", doc.AccessKey);
        // The note stores the document as digits only and carries the 2,10 change.
        Assert.Equal(("52998224725", 27.90m, 2.10m), (doc.ConsumerDoc, doc.Total, doc.Change));
        Assert.Equal("Arroz Tipo 1 5kg", Assert.Single(doc.Items!).Description);
        // The single payment entry holds the tendered 30, not the 27,90 total.
        Assert.Equal(("01", 30m), Assert.Single(doc.Payments!));
        Assert.Equal("AUTHORIZED", pdv.QueuedSale(id)!.NfceStatus);
        Assert.Contains("SEM VALOR FISCAL", ErpReceipts.Preview(ErpReceipts.Nfce(doc)));
        // Issuing again returns the note already issued rather than a second one.
        Assert.Equal(doc.Id, (await pdv.IssueNfceAsync(id)).Id);

        var token = await pdv.AuthorizeSupervisorAsync(Till.Manager, Till.ManagerPassword, null, "fiscal.cancel");
        await pdv.CancelSaleAsync(id, "Cliente desistiu da compra", true, token);
        Assert.True(pdv.IsCancelled(id));
        Assert.Equal("CANCELLED", pdv.QueuedSale(id)!.NfceStatus);
        var report = await pdv.SessionReportAsync(pdv.CashSessionId!);
        // After the cancellation the session report counts the sale as cancelled, not sold, and
        // counts one cancelled NFC-e.
        Assert.Equal((0, 1, 1), (report.GetProperty("sale_count").GetInt32(), report.GetProperty("cancelled_count").GetInt32(),
            report.GetProperty("nfce").GetProperty("NFCE_CANCELLED").GetInt32()));
    }

    [Fact]
    public async Task Pix_IsPaidThroughTheSimulation_AndPaysASale_AnotherIsCancelled()
    {
        await using var till = await Till.StartAsync();
        await till.ReadyAsync();
        var pdv = till.Pdv;
        var sale = pdv.StartSale();
        pdv.AddItem(sale, Till.Rice);
        // The charge is asked for in cents and comes back PENDING with the amount in reais.
        var charge = await pdv.CreatePixAsync(ErpPdv.TotalCents(sale), sale.Id);
        Assert.Equal(("PENDING", 27.90m, false), (charge.Status, charge.Amount, charge.IsFinal));
        Assert.StartsWith("000201", charge.QrCode);

        await pdv.Client.SimulatePixPaidAsync(charge.Id);
        Assert.True((await pdv.PixStatusAsync(charge.Id)).IsPaid);
        // The PIX payment carries the charge id, which ties the sale to the paid charge.
        var id = pdv.RecordSale(sale, [new("PIX", 2790, charge.Id)], null, null, false);
        Assert.True((await pdv.SendSaleAsync(id)).Sent);

        var other = await pdv.CreatePixAsync(1000, pdv.StartSale().Id);
        // Cancelling a pending charge makes it final and unpaid.
        await pdv.CancelPixAsync(other.Id);
        var cancelled = await pdv.PixStatusAsync(other.Id);
        Assert.Equal("CANCELLED", cancelled.Status);
        Assert.True(cancelled.IsFinal && !cancelled.IsPaid);
    }

    [Fact]
    public async Task Customers_AreSearched_AndASaleIsSuspendedAndResumed()
    {
        await using var till = await Till.StartAsync();
        await till.LoginAsync();
        var pdv = till.Pdv;
        await pdv.SyncCatalogAsync();
        var maria = Assert.Single(await pdv.SearchCustomersAsync("maria"));
        Assert.Equal("Maria da Silva — 52998224725", maria.Display);
        // Search matches part of a formatted document, a phone fragment and name words regardless
        // of case, while "João" finds nothing.
        Assert.Equal("CLI-MARIA", Assert.Single(await pdv.SearchCustomersAsync("529.982")).Id);
        Assert.Equal("CLI-MARIA", Assert.Single(await pdv.SearchCustomersAsync("98765-4321")).Id);
        Assert.Equal("CLI-MERCEARIA", Assert.Single(await pdv.SearchCustomersAsync("sao jorge")).Id);
        Assert.Empty(await pdv.SearchCustomersAsync("João"));

        var sale = pdv.StartSale();
        pdv.AddItem(sale, Till.Rice);
        pdv.AddItem(sale, Till.Milk);
        pdv.Suspend(sale, maria, null);
        var suspended = Assert.Single(pdv.ListSuspended());
        // Two items at 27,90 + 4,99 = 32,89, shown with the customer's display text.
        Assert.Equal((2, 3289L, maria.Display), (suspended.Items, suspended.TotalCents, suspended.Customer));
        var (resumed, customer, _) = pdv.Resume(suspended.Id);
        Assert.Equal((2, 3289L, "CLI-MARIA"), (resumed.ActiveItemCount, ErpPdv.TotalCents(resumed), customer!.Id));
        // Resuming takes the sale off the suspended list.
        Assert.Empty(pdv.ListSuspended());
    }

    [Fact]
    public async Task CloseCash_SendsTheQueue_KeepsTheReport_AndPrintsIt()
    {
        await using var till = await Till.StartAsync();
        await till.ReadyAsync();
        var pdv = till.Pdv;
        // One sale of 32,89 paid with 50,00: 50,00 goes in and 17,11 change goes out, so the
        // drawer gains 32,89.
        Till.Record(pdv, [Till.Rice, Till.Milk], Cash50);

        // Closing sends the queued sale first, then closes with 130,00 cash, no PIX and the note.
        var (message, report) = await pdv.CloseCashAsync([new("DINHEIRO", 13000), new("PIX", 0)], "Faltou troco");
        Assert.StartsWith("Caixa fechado", message);
        Assert.Null(pdv.CashSessionId);
        Assert.Equal(0, pdv.PendingCount());
        Assert.Equal(report.GetRawText(), pdv.LastCloseReport!.Value.GetRawText());
        // The report lists six declared methods, though only two were given.
        Assert.Equal(6, report.GetProperty("declared").GetArrayLength());
        // Expected cash is 100 + 32,89 = 132,89, so 130 counted is 2,89 short.
        Assert.Equal((1, 132.89m, -2.89m), (report.GetProperty("sale_count").GetInt32(),
            report.GetProperty("expected_cash").GetDecimal(), report.GetProperty("cash_difference").GetDecimal()));

        // The printed sheet uses comma decimals and shows the note as its observation line.
        var sheet = ErpReceipts.Preview(ErpReceipts.CashReport(report, pdv.CompanyName!, pdv.BranchName!));
        Assert.Contains("FECHAMENTO DE CAIXA", sheet);
        Assert.Contains("Operador: Ana Operadora", sheet);
        Assert.Contains("-2,89", sheet);
        Assert.Contains("Observacao: Faltou troco", sheet);
    }

    [Fact]
    public void ValidatePayments_RefusesWhatTheTillMayNotTake()
    {
        var maria = new ErpCustomer("CLI-MARIA", "Maria da Silva", null, null, "ACTIVE");
        // Returns the change in cents: 5000 − 3788 = 1212. An exact A_PRAZO payment for a named
        // customer returns 0.
        Assert.Equal(1212, ErpPdv.ValidatePayments(3788, Cash50, null));
        Assert.Equal(0, ErpPdv.ValidatePayments(3788, [new("A_PRAZO", 3788)], maria));
        // Refused: no payment, a zero amount, cash short of the total, a card paying more than the
        // total, a VALE plus A_PRAZO mix, and VALE alone. The two-payment list gets the customer,
        // so the mix is refused even with one.
        ErpPayment[][] refused =
        [
            [], [new("DINHEIRO", 0)], [new("DINHEIRO", 3000)], [new("CARTAO_CREDITO", 5000)],
            [new("VALE", 2000), new("A_PRAZO", 1788)], [new("VALE", 3788)]
        ];
        foreach (var payments in refused)
            Assert.Throws<InvalidOperationException>(() => ErpPdv.ValidatePayments(3788, payments, payments.Length == 2 ? maria : null));
    }

    [Fact]
    public async Task Unauthorized_SetsNeedsPassword_UntilTheNextLogin()
    {
        await using var till = await Till.StartAsync();
        await till.LoginAsync();
        var pdv = till.Pdv;
        pdv.Client.Token = "acesso-vencido";
        var expired = await Assert.ThrowsAsync<ErpException>(() => pdv.RefreshCashSessionAsync());
        Assert.Equal(401, expired.Status);
        // A 401 marks the till as needing the password again, but not as offline, since the server
        // did answer.
        Assert.True(pdv.NeedsPassword && pdv.Online);

        // A fresh login clears the flag, and the session refresh then works with the new token.
        await pdv.LoginAsync(Till.Operator, Till.OperatorPassword);
        Assert.False(pdv.NeedsPassword);
        Assert.Equal(pdv.TerminalId, (await pdv.RefreshCashSessionAsync()).Terminal.Id);
    }
}
