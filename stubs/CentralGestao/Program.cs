// Stands in for the Central Gestão server, the ERP that the till (BridaLin.Core's ErpClient/ErpPdv,
// HttpEventTransport and CentralClient) talks to, which can't be had here. State lives in memory, loaded at
// start from dados-iniciais.json beside this file. Start it with
//   dotnet run --project stubs/CentralGestao -- --urls http://127.0.0.1:5080
// (optionally --seed <path to another seed file>).
using System.Text.Json;
using CentralGestao;

await CentralGestaoServer.Build(args).RunAsync();

namespace CentralGestao
{
    public static class CentralGestaoServer
    {
        /// <summary>Builds the server from its args; a caller may hand in the state (so a restart keeps it).</summary>
        public static WebApplication Build(string[] args, Central? central = null)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            var s = central ?? Central.FromFile(app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "dados-iniciais.json"));

            app.Use(async (http, next) =>
            {
                try { await next(http); }
                catch (Exception ex)
                {
                    if (http.Response.HasStarted) throw;
                    var (status, message) = ex is Fail f ? (f.Status, f.Message) : (500, "Erro interno do Central Gestão.");
                    http.Response.Clear();
                    http.Response.StatusCode = status;
                    await http.Response.WriteAsJsonAsync(new { error = message });
                }
            });

            IResult Do(Func<IResult> job) { lock (s) return job(); }
            IResult Branch(HttpContext h, Func<Ctx, IResult> job) => Do(() => job(s.Who(h)));

            var health = () => Central.Ok(new { status = "ok", service = "Central Gestão (substituto)" });
            app.MapGet("/api/health", health);
            app.MapGet("/api/pdv/v1/health", health);
            app.MapPost("/api/pdv/v1/events", (HttpContext h, JsonElement b) => Do(() => s.Event(h, b)));

            app.MapPost("/api/auth/login", (JsonElement b) => Do(() => s.Login(b)));
            app.MapPost("/api/auth/switch-context", (HttpContext h, JsonElement b) => Do(() => s.SwitchContext(s.Who(h, branch: false), b)));
            app.MapGet("/api/auth/me", (HttpContext h) => Do(() => s.Me(s.Who(h, branch: false))));
            app.MapGet("/api/company-access", (HttpContext h) => Branch(h, s.Access));

            app.MapGet("/api/fiscal/nfce65/pos-config", (HttpContext h) => Branch(h, s.NfceConfig));
            app.MapGet("/api/pix-mp/config", (HttpContext h) => Branch(h, s.PixConfig));
            app.MapGet("/api/pos/scale-config", (HttpContext h) => Branch(h, s.ScaleConfig));

            app.MapPost("/api/pdv-caixa/state", (HttpContext h, JsonElement b) => Branch(h, c => s.FrontState(c, b)));
            app.MapPost("/api/pdv-caixa/open", (HttpContext h, JsonElement b) => Branch(h, c => s.FrontOpen(c, b)));
            app.MapPost("/api/pdv-caixa/movement", (HttpContext h, JsonElement b) => Branch(h, c => s.FrontMovement(c, b)));
            app.MapPost("/api/pdv-caixa/close", (HttpContext h, JsonElement b) => Branch(h, c => s.FrontClose(c, b)));
            app.MapGet("/api/pdv-caixa/sessions/{id}/report", (HttpContext h, string id) => Branch(h, c => s.SessionReport(c, id)));

            app.MapPost("/api/pos/setup", (HttpContext h) => Branch(h, s.Terminals));
            app.MapGet("/api/pos/active-session", (HttpContext h, string? terminal_id) => Branch(h, c => s.ActiveSession(c, terminal_id)));
            app.MapPost("/api/pos/open-session", (HttpContext h, JsonElement b) => Branch(h, c => s.PosOpen(c, b)));
            app.MapPost("/api/pos/cash-movement", (HttpContext h, JsonElement b) => Branch(h, c => s.PosMovement(c, b)));
            app.MapPost("/api/pos/closing-preview", (HttpContext h, JsonElement b) => Branch(h, c => s.ClosingPreview(c, b)));
            app.MapPost("/api/pos/close-session", (HttpContext h, JsonElement b) => Branch(h, c => s.CloseSession(c, b)));

            app.MapGet("/api/pos/catalog", (HttpContext h, int? page, int? limit) => Branch(h, c => s.Catalog(c, page, limit)));
            app.MapGet("/api/customers", (HttpContext h, string? search, int? limit, string? status) => Branch(h, c => s.Customers(c, search, limit, status)));

            app.MapPost("/api/pos/sales", (HttpContext h, JsonElement b) => Branch(h, c => s.CreateSale(c, b)));
            app.MapPost("/api/pos/sales/batch-sync", (HttpContext h, JsonElement b) => Branch(h, c => s.BatchSync(c, b)));
            app.MapGet("/api/pos/sales", (HttpContext h, int? limit, int? page) => Branch(h, c => s.RecentSales(c, limit, page)));
            app.MapPost("/api/pos/sales/{id}/cancel", (HttpContext h, string id, JsonElement b) => Branch(h, c => s.CancelSale(c, id, b)));

            app.MapPost("/api/fiscal/nfce65/sales/{id}/issue", (HttpContext h, string id, JsonElement b) => Branch(h, c => s.IssueNfce(c, id, b)));
            app.MapGet("/api/fiscal/nfce65/documents", (HttpContext h, int? limit) => Branch(h, c => s.Documents(c, limit)));
            app.MapGet("/api/fiscal/nfce65/documents/{id}", (HttpContext h, string id) => Branch(h, c => s.Document(c, id)));
            app.MapPost("/api/fiscal/nfce65/documents/{id}/cancel", (HttpContext h, string id, JsonElement b) => Branch(h, c => s.CancelNfce(c, id, b)));
            app.MapGet("/api/fiscal/nfce65/documents/{id}/danfe", (HttpContext h, string id) => Branch(h, c => s.Danfe(c, id)));

            app.MapPost("/api/pix-mp/charges", (HttpContext h, JsonElement b) => Branch(h, c => s.CreatePix(c, b)));
            app.MapGet("/api/pix-mp/charges/{id}", (HttpContext h, string id) => Branch(h, c => s.Pix(c, id)));
            app.MapPost("/api/pix-mp/charges/{id}/cancel", (HttpContext h, string id) => Branch(h, c => s.CancelPix(c, id)));
            app.MapPost("/api/pix-mp/charges/{id}/simulate-paid", (HttpContext h, string id) => Branch(h, c => s.SimulatePixPaid(c, id)));
            return app;
        }
    }
}
