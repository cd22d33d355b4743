using BridaLin.Core.Erp;
using BridaLin.Core.Storage;
using CentralGestao;
using Microsoft.AspNetCore.Builder;

namespace BridaLin.Core.Tests;

/// <summary>The Central Gestão stand-in (stubs/CentralGestao) listening on a free loopback port; a restart keeps its state and port.</summary>
internal sealed class StandIn : IAsyncDisposable
{
    public Central State { get; } = Central.FromFile(Path.Combine(AppContext.BaseDirectory, "dados-iniciais.json"));
    public string Url { get; private set; } = "";
    private WebApplication? app;

    public static async Task<StandIn> StartAsync()
    {
        var standIn = new StandIn();
        await standIn.ListenAsync(0);
        return standIn;
    }

    private async Task ListenAsync(int port)
    {
        app = CentralGestaoServer.Build(["--urls", $"http://127.0.0.1:{port}"], State);
        await app.StartAsync();
        Url = app.Urls.First();
    }

    public Task RestartAsync() => ListenAsync(new Uri(Url).Port);

    public async Task StopAsync()
    {
        await app!.StopAsync();
        await app.DisposeAsync();
        app = null;
    }

    public async ValueTask DisposeAsync()
    {
        if (app is not null) await StopAsync();
    }
}

/// <summary>A till as the desktop builds it: ErpPdv over a LocalDatabase in a temp folder, pointed at the stand-in.</summary>
internal sealed class Till : IAsyncDisposable
{
    public const string Operator = "ana@bompreco.com.br", OperatorPassword = "caixa123";
    public const string Manager = "carlos@bompreco.com.br", ManagerPassword = "gerente123";
    public const string Fiscal = "bia@bompreco.com.br", FiscalPassword = "fiscal123", FiscalTotp = "JBSWY3DPEHPK3PXP";
    public const string Rice = "7891000100103", Milk = "7896051111111", MilkBox = "17896051111118";

    public StandIn Central { get; private init; } = null!;
    public TestStore Store { get; } = new();
    public ErpPdv Pdv { get; private set; } = null!;

    public static async Task<Till> StartAsync()
    {
        var till = new Till { Central = await StandIn.StartAsync() };
        till.Pdv = new ErpPdv(till.Store.Database, new WindowsVault(), till.Central.Url);
        return till;
    }

    /// <summary>Logs in and picks Loja Centro (FIL-1), as the login window does.</summary>
    public async Task LoginAsync(string email = Operator, string password = OperatorPassword)
    {
        await Pdv.LoginAsync(email, password);
        await Pdv.SelectMembershipAsync(Pdv.Memberships.First(m => m.BranchId == "FIL-1"));
    }

    /// <summary>Logged in as the operator, catalog synced and the cash open with R$ 100,00.</summary>
    public async Task ReadyAsync()
    {
        await LoginAsync();
        await Pdv.SyncCatalogAsync();
        await Pdv.OpenCashAsync(100m);
    }

    /// <summary>Records (not yet sends) a sale of the given codes paid as given.</summary>
    public static string Record(ErpPdv pdv, string[] codes, ErpPayment[] payments, bool wantNfce = false, string? consumerDoc = null)
    {
        var sale = pdv.StartSale();
        foreach (var code in codes) pdv.AddItem(sale, code);
        return pdv.RecordSale(sale, payments, null, consumerDoc, wantNfce);
    }

    public async ValueTask DisposeAsync()
    {
        Pdv.Dispose();
        await Central.DisposeAsync();
        Store.Dispose();
    }
}
