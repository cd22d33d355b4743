using System.Text;
using System.Text.Json;
using BridaLin.Core.Authentication;
using BridaLin.Core.Communication;
using BridaLin.Core.Configuration;
using BridaLin.Core.Erp;
using BridaLin.Core.Offline;

namespace BridaLin.Core.Tests;

/// <summary>The rest of the Central's API as the Core's clients call it (ErpClient, HttpEventTransport, CentralClient).</summary>
public class CentralApiTests
{
    /// <summary>
    /// One cash payment of 5000 cents, which covers each single-item sale used here and leaves
    /// change.
    /// </summary>
    private static readonly ErpPayment[] Cash50 = [new("DINHEIRO", 5000)];

    private sealed class Tokens(string token) : IAccessTokenProvider
    {
        public Task<string> GetTokenAsync(CancellationToken cancellationToken) => Task.FromResult(token);
    }

    [Fact]
    public async Task PosSessions_OpenMoveAndCloseWithTheCashDifference()
    {
        await using var till = await Till.StartAsync();
        await till.LoginAsync();
        await till.Pdv.SyncCatalogAsync();
        var (pdv, client, terminal) = (till.Pdv, till.Pdv.Client, till.Pdv.TerminalId!);
        Assert.Null(await client.ActiveSessionAsync(terminal));
        var sessionId = await client.OpenSessionAsync(terminal, 50m);
        await pdv.RefreshCashSessionAsync();
        Assert.Equal(sessionId, pdv.CashSessionId);
        Assert.True((await pdv.SendSaleAsync(Till.Record(pdv, [Till.Rice], Cash50))).Sent);
        var active = await client.ActiveSessionAsync(terminal);
        // The one rice sale paid with 50,00 shows up on the session as one sale totalling 27,90.
        Assert.Equal((sessionId, 50m, 1, 27.90m, true), (active!.Id, active.OpeningBalance, active.SalesCount, active.SalesTotal, active.IsCurrentOperator));

        var refused = await Assert.ThrowsAsync<ErpException>(() => client.CashMovementAsync(sessionId, "SUPRIMENTO", 10m, "Reforço de troco"));
        Assert.Equal(403, refused.Status);
        var token = await pdv.AuthorizeSupervisorAsync(Till.Manager, Till.ManagerPassword, null, "pos.cash_supply");
        Assert.NotNull(await client.CashMovementAsync(sessionId, "SUPRIMENTO", 10m, "Reforço de troco", token));

        // Tenders are declared per method in cents: 9000 cash and no PIX.
        ErpClosingTender[] tenders = [new("DINHEIRO", 9000), new("PIX", 0)];
        await client.ClosingPreviewAsync("EMP-1", "FIL-1", sessionId, tenders);
        var closed = await client.CloseSessionAsync("EMP-1", "FIL-1", sessionId, tenders, "Conferido");
        // System cash is 50 opening + 27,90 sale + 10 supply = 87,90. Counting 90 gives +2,10, the
        // counted amount minus the system amount.
        Assert.Equal((87.90m, 90m, 2.10m), (closed.SystemCash, closed.CountedCash, closed.Difference));
        Assert.StartsWith("Caixa fechado", closed.Message);
        Assert.Null(await client.ActiveSessionAsync(terminal));
        // A closed session no longer shows as active, and closing it a second time is refused.
        await Assert.ThrowsAsync<ErpException>(() => client.CloseSessionAsync("EMP-1", "FIL-1", sessionId, tenders));
    }

    [Fact]
    public async Task Me_AndTerminals_ComeFromTheScopedToken()
    {
        await using var till = await Till.StartAsync();
        await till.LoginAsync();
        // The login token is scoped to a branch, so /me reports FIL-1 as active and the terminal
        // list holds only the terminal the till already chose.
        var me = await till.Pdv.Client.MeAsync();
        Assert.Equal(("USR-OPERADORA", "FIL-1"), (me.GetProperty("id").GetString(), me.GetProperty("active_branch_id").GetString()));
        var terminal = Assert.Single(await till.Pdv.Client.TerminalsAsync());
        Assert.Equal((till.Pdv.TerminalId, "Caixa 01"), (terminal.Id, terminal.Name));
    }

    [Fact]
    public async Task BatchSync_DoesNotDoubleARepeatedSale_AndRecentSalesListsThem()
    {
        await using var till = await Till.StartAsync();
        await till.ReadyAsync();
        var pdv = till.Pdv;
        // Reads the payload the till queued in erp_sales for a recorded sale, so the batch carries
        // real sale payloads.
        JsonElement Payload(string id) => JsonDocument.Parse((string)till.Store.Scalar("SELECT payload FROM erp_sales WHERE local_id=$id", ("$id", id))!).RootElement;
        var first = Payload(Till.Record(pdv, [Till.Rice], Cash50));
        var second = Payload(Till.Record(pdv, [Till.Milk], Cash50));

        // The third entry repeats the first. It also reports success, but with the first sale's id
        // instead of a new sale.
        var results = await pdv.Client.BatchSyncAsync([first, second, first]);
        Assert.Equal(3, results.Count);
        Assert.All(results, r => Assert.True(r.GetProperty("success").GetBoolean()));
        Assert.Equal(results[0].GetProperty("id").GetString(), results[2].GetProperty("id").GetString());

        var recent = await pdv.Client.RecentSalesAsync(pdv.TerminalId!);
        // Only two sales exist after the repeat, listed newest first by number. The older one is
        // the rice sale paid in cash.
        Assert.Equal(new long[] { 2, 1 }, recent.Select(s => s.SaleNumber));
        Assert.Equal(("COMPLETED", 27.90m, "DINHEIRO"), (recent[1].Status, recent[1].Total, recent[1].PaymentSummary));
        // Recent sales are filtered by terminal, so an unknown terminal gets an empty list.
        Assert.Empty(await pdv.Client.RecentSalesAsync("outro-terminal"));
    }

    [Fact]
    public async Task Nfce_IsListed_AndItsDanfeHoldsTheDocument()
    {
        await using var till = await Till.StartAsync();
        await till.ReadyAsync();
        var sent = await till.Pdv.SendSaleAsync(Till.Record(till.Pdv, [Till.Rice], Cash50));
        // The second argument is the buyer's document number, which the DANFE must print.
        var doc = await till.Pdv.Client.IssueNfceAsync(sent.ServerId!, "11222333000181");
        Assert.True(doc.IsAuthorized);
        Assert.Equal(doc.AccessKey, Assert.Single(await till.Pdv.Client.NfceListAsync(10)).AccessKey);

        // The PDF bytes are read as Latin-1 text so that plain strings written into it can be
        // searched.
        var pdf = Encoding.Latin1.GetString(await till.Pdv.Client.NfceDanfePdfAsync(doc.Id));
        Assert.StartsWith("%PDF-", pdf);
        Assert.Contains(doc.AccessKey, pdf);
        Assert.Contains("SEM VALOR FISCAL", pdf);
        Assert.Contains("11222333000181", pdf);
    }

    [Fact]
    public async Task WeighedSale_IsRecordedAndInvoicedAtTheTillsTotal()
    {
        await using var till = await Till.StartAsync();
        await till.ReadyAsync();
        var pdv = till.Pdv;
        var sale = pdv.StartSale();
        // Queijo at R$ 49,90: 42,415 + 22,455 + 36,6765 are shown as 42,42 + 22,46 + 36,68 = 101,56.
        foreach (var kg in new[] { 0.850m, 0.450m, 0.735m }) pdv.AddItem(sale, "00123", kg);
        // The 10,16 discount brings the 101,56 of rounded lines down to 91,40, and a discount
        // needs a supervisor's pos.discount token.
        pdv.SetGeneralDiscount(sale, 1016);
        var total = ErpPdv.TotalCents(sale) / 100m;
        var token = await pdv.AuthorizeSupervisorAsync(Till.Manager, Till.ManagerPassword, null, "pos.discount");
        // Paying 110,00 in cash leaves 18,60 change.
        var id = pdv.RecordSale(sale, [new("DINHEIRO", 11000)], null, null, true, token);
        Assert.True((await pdv.SendSaleAsync(id)).Sent);
        // Pricing the 2,035 kg total unrounded would give 101,5465. The stored total must instead
        // equal the till's rounded lines minus the discount.
        Assert.Equal(total, Assert.Single(await pdv.Client.RecentSalesAsync(pdv.TerminalId!)).Total);

        var doc = await pdv.IssueNfceAsync(id);
        Assert.Equal((91.40m, 101.56m, 10.16m, 18.60m), (doc.Total, doc.ProductsTotal, doc.Discount, doc.Change));
        // The discount is spread over the invoice items, so their totals add up to 91,40 rather
        // than 101,56.
        Assert.Equal(total, doc.Items!.Sum(i => decimal.Parse(i.Total, System.Globalization.CultureInfo.InvariantCulture)));
    }

    [Fact]
    public async Task EventTransport_GetsADurableReceipt_OncePerEvent()
    {
        await using var central = await StandIn.StartAsync();
        using var erp = new ErpClient(central.Url);
        var login = await erp.LoginAsync(Till.Operator, Till.OperatorPassword);
        // Settings go through a save-and-load round trip in a temporary file, and the file is
        // deleted right after loading.
        var path = Path.Combine(Path.GetTempPath(), $"bridalin-{Guid.NewGuid():N}.json");
        new AppSettings("development", central.Url, "EMP-1", "FIL-1").Save(path);
        var settings = AppSettings.Load(path);
        File.Delete(path);
        using var http = new HttpClient();

        const string payload = "{\"total_cents\":2790}";
        // The hash comes from OfflineStore.Hash over the payload, and the receipt must echo both
        // the event id and that hash.
        var item = new PendingEvent("evt-0001", "sale-0001", "SALE_COMPLETED", payload, OfflineStore.Hash(payload), "lease-1", 1);
        var receipt = await new HttpEventTransport(http, settings, new Tokens(login.Token!)).SendAsync(item, default);
        Assert.True(receipt.Durable);
        Assert.Equal((item.Id, item.Hash), (receipt.EventId, receipt.PayloadHash));
        // Sending the same event again as a second attempt must give a receipt equal to the first.
        Assert.Equal(receipt, await new HttpEventTransport(http, settings, new Tokens(login.Token!)).SendAsync(item with { Attempt = 2 }, default));

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new HttpEventTransport(http, settings, new Tokens(" ")).SendAsync(item, default));
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpEventTransport(http, settings, new Tokens("forjado")).SendAsync(item, default));
    }

    [Fact]
    public async Task Probe_AnswersFromTheStandIn_AndHttpIsRefusedOutsideDevelopment()
    {
        await using var central = await StandIn.StartAsync();
        using var http = new HttpClient();
        Assert.True(await new CentralClient(http, new AppSettings("development", central.Url)).ProbeAsync());
        await Assert.ThrowsAsync<ArgumentException>(() => new CentralClient(http, new AppSettings("production", central.Url)).ProbeAsync());
        Assert.Throws<ArgumentException>(() => new AppSettings("staging", central.Url).Validate());
    }
}
