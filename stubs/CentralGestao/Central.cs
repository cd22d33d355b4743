// Stands in for the Central Gestão server: its state (kept in memory, loaded from the seed) and the rules it keeps.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CentralGestao;

/// <summary>A refusal: answered as {"error": message} with this status.</summary>
public sealed class Fail(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>Who is calling: the token's user and, for a scoped token, its company, branch and membership.</summary>
public sealed record Ctx(Usuario User, Empresa? Company, Filial? Branch, Vinculo? Member)
{
    public bool Can(string permission) => Member is { } m && (m.Administrador || m.Permissoes.Contains(permission));
}

public sealed class Central
{
    private sealed class Terminal { public required string Id, BranchId, Code, Name, DeviceId; public string? DeviceName; }
    private sealed record Tender(string Method, decimal Declared, int Count);
    private sealed class Session
    {
        public required string Id, BranchId, TerminalId, UserId, OperatorName;
        public decimal OpeningBalance; public DateTime OpenedAt; public bool Open = true;
        public DateTime? ClosedAt; public string? ClosedBy, CloseKey, Notes, Message; public List<Tender>? Tenders; public object? Report;
    }
    private sealed record Movement(string Id, string SessionId, string Type, decimal Amount, string Reason, string? Key, string UserId, DateTime CreatedAt);
    private sealed record Line(Produto Product, decimal Quantity, decimal UnitPrice, decimal Discount) { public decimal Amount => Round(Quantity * UnitPrice); }
    private sealed record Pay(string Method, decimal Amount, string? PixChargeId);
    private sealed class Sale
    {
        public required string Id, BranchId, Key, TerminalId, SessionId, SellerId; public long Number;
        public string? AuthorizedBy; public Cliente? Customer; public required List<Line> Lines; public required List<Pay> Payments;
        public decimal Total, Change; public string Status = "COMPLETED"; public DateTime CreatedAt;
        public string? CancelReason, CancelledBy; public bool RefundConfirmed; public DateTime? CancelledAt;
    }
    private sealed record Doc(string Id, string BranchId, string SaleId, JsonObject J) { public string Status => (string)J["status"]!; }
    private sealed class Charge
    {
        public required string Id, BranchId, Status, QrCode; public string? OriginRef; public decimal Amount;
        public DateTime ExpiresAt; public DateTime? PaidAt;
    }

    private static readonly string[] Methods = ["DINHEIRO", "PIX", "CARTAO_DEBITO", "CARTAO_CREDITO", "VALE", "A_PRAZO"];
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly Semente seed;
    private readonly Dictionary<string, (byte[] Salt, byte[] Hash)> passwords = [];
    private readonly Dictionary<string, (string UserId, string? CompanyId, string? BranchId)> tokens = [];
    private readonly List<Terminal> terminals = [];
    private readonly List<Session> sessions = [];
    private readonly List<Movement> movements = [];
    private readonly List<Sale> sales = [];
    private readonly List<Doc> docs = [];
    private readonly List<Charge> charges = [];
    private readonly Dictionary<string, (string Hash, object Receipt)> events = [];
    private readonly Dictionary<string, long> saleNumbers = [], nfceNumbers = [];

    public Central(Semente seed)
    {
        this.seed = seed;
        foreach (var u in seed.Usuarios)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            passwords[u.Id] = (salt, Tools.PasswordHash(u.Senha, salt));
        }
    }

    public static Central FromFile(string path) => new(Semente.Load(path));

    // ------------------------------------------------------------------ helpers

    public static IResult Ok(object? body, int status = 200) => Results.Json(body, Plain, statusCode: status);
    private static DateTime Now => DateTime.UtcNow;
    private static string Utc(DateTime t) => t.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    private static string Iso(DateTime t) => new DateTimeOffset(t, TimeSpan.Zero).ToOffset(TimeSpan.FromHours(-3)).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
    private static string NewId(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();
    private static decimal Round(decimal v) => decimal.Round(v, 2, MidpointRounding.AwayFromZero);
    private static string Money(decimal v) => v.ToString("N2", Br);
    private static string Digits(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());
    private static string Fold(string s) => new string(s.Normalize(NormalizationForm.FormD)
        .Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray()).ToLowerInvariant();

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText() : null;
    private static decimal? Dec(JsonElement e, string name) =>
        decimal.TryParse(Str(e, name), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) ? v : null;
    private static decimal Amount(JsonElement e, string name) => Dec(e, name) ?? throw new Fail(422, $"Valor inválido em {name}.");
    private static IEnumerable<JsonElement> Arr(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : [];
    private static string Reason(JsonElement b, int min, string what)
    {
        var reason = Str(b, "reason")?.Trim() ?? "";
        return reason.Length >= min ? reason : throw new Fail(422, $"Informe o motivo {what} com pelo menos {min} caracteres.");
    }

    private Empresa CompanyOf(string id) => seed.Empresas.First(e => e.Id == id);
    private Filial BranchOf(string id) => seed.Empresas.SelectMany(e => e.Filiais).First(f => f.Id == id);

    /// <summary>The caller from the Bearer token; a branch call also needs a token scoped by switch-context.</summary>
    public Ctx Who(HttpContext http, bool branch = true)
    {
        var header = http.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        if (!tokens.TryGetValue(token, out var t)) throw new Fail(401, "Acesso inválido ou vencido. Entre novamente com sua senha.");
        var user = seed.Usuarios.First(u => u.Id == t.UserId);
        var member = user.Vinculos.FirstOrDefault(v => v.EmpresaId == t.CompanyId && v.FilialId == t.BranchId);
        if (branch && member is null) throw new Fail(403, "Escolha a empresa e a filial antes desta operação.");
        return new Ctx(user, member is null ? null : CompanyOf(member.EmpresaId), member is null ? null : BranchOf(member.FilialId), member);
    }

    private string NewToken(string userId, string? companyId, string? branchId)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        tokens[token] = (userId, companyId, branchId);
        return token;
    }

    // ------------------------------------------------------------------ acesso

    public IResult Login(JsonElement b)
    {
        var email = Str(b, "email")?.Trim() ?? "";
        var user = seed.Usuarios.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        if (user is null || !CryptographicOperations.FixedTimeEquals(passwords[user.Id].Hash,
                Tools.PasswordHash(Str(b, "password") ?? "", passwords[user.Id].Salt)))
            throw new Fail(401, "E-mail ou senha inválidos.");
        if (user.SegredoTotp is { } secret)
        {
            var otp = Str(b, "otp_code")?.Trim();
            if (!Tools.TotpOk(secret, otp, DateTimeOffset.UtcNow))
                return Ok(new
                {
                    success = false, otp_required = true, otp_invalid = otp is not null,
                    error = otp is null ? "Informe o código do aplicativo autenticador." : "Código de verificação inválido."
                });
        }
        return Ok(new { success = true, token = NewToken(user.Id, null, null), user = UserJson(user, null) });
    }

    private object UserJson(Usuario u, Ctx? scope) => new
    {
        id = u.Id, full_name = u.NomeCompleto, email = u.Email,
        memberships = u.Vinculos.Select(v => new
        {
            company_id = v.EmpresaId, company_name = CompanyOf(v.EmpresaId).Nome, branch_id = v.FilialId,
            branch_name = BranchOf(v.FilialId).Nome, branch_code = BranchOf(v.FilialId).Codigo, role_name = v.Papel
        }),
        active_company_id = scope?.Company?.Id, active_branch_id = scope?.Branch?.Id
    };

    public IResult SwitchContext(Ctx c, JsonElement b)
    {
        var (company, branch) = (Str(b, "company_id"), Str(b, "branch_id"));
        if (!c.User.Vinculos.Any(v => v.EmpresaId == company && v.FilialId == branch))
            throw new Fail(403, "Seu usuário não tem acesso a esta empresa/filial.");
        return Ok(new { success = true, token = NewToken(c.User.Id, company, branch), company_id = company, branch_id = branch });
    }

    public IResult Access(Ctx c) => Ok(new { permissions = c.Member!.Permissoes, administrator = c.Member.Administrador, role_name = c.Member.Papel });

    public IResult Me(Ctx c) => Ok(new { user = UserJson(c.User, c) });

    // ------------------------------------------------------------------ configurações da filial

    public IResult NfceConfig(Ctx c)
    {
        var n = c.Branch!.Nfce;
        return Ok(new { configured = n is not null, auto_issue = n?.EmissaoAutomatica ?? false, environment = n?.Ambiente, can_issue = n is not null && c.Can("pos.sale") });
    }

    public IResult PixConfig(Ctx c) => Ok(new { enabled = c.Company!.Pix?.Ativo == true, sandbox = c.Company.Pix?.Homologacao == true });

    public IResult ScaleConfig(Ctx c)
    {
        var s = c.Company!.Balanca;
        return Ok(new
        {
            config = s is null ? null : new
            {
                enabled = s.Ativa, prefix = s.Prefixo, code_digits = s.DigitosCodigo, value_digits = s.DigitosValor,
                value_kind = s.TipoValor == "PESO" ? "WEIGHT" : "PRICE", check_digit = s.DigitoVerificador
            }
        });
    }

    // ------------------------------------------------------------------ caixa

    private Terminal TerminalFor(Ctx c, JsonElement b)
    {
        var device = Str(b, "device_id")?.Trim();
        if (string.IsNullOrEmpty(device)) throw new Fail(422, "Informe o identificador do computador (device_id).");
        var t = terminals.FirstOrDefault(x => x.BranchId == c.Branch!.Id && x.DeviceId == device);
        if (t is null)
        {
            var n = terminals.Count(x => x.BranchId == c.Branch!.Id) + 1;
            terminals.Add(t = new Terminal { Id = NewId("TER"), BranchId = c.Branch!.Id, Code = $"PDV-{n:00}", Name = $"Caixa {n:00}", DeviceId = device });
        }
        t.DeviceName = Str(b, "device_name") ?? t.DeviceName;
        return t;
    }

    private Terminal TerminalById(Ctx c, string? id) =>
        terminals.FirstOrDefault(x => x.Id == id && x.BranchId == c.Branch!.Id) ?? throw new Fail(404, "Terminal não encontrado nesta filial.");

    private Session? OpenSessionOf(string terminalId) => sessions.FirstOrDefault(s => s.TerminalId == terminalId && s.Open);

    private Session SessionIn(Ctx c, string? id) =>
        sessions.FirstOrDefault(s => s.Id == id && s.BranchId == c.Branch!.Id) ?? throw new Fail(404, "Caixa não encontrado nesta filial.");

    public IResult FrontState(Ctx c, JsonElement b)
    {
        var t = TerminalFor(c, b);
        var s = OpenSessionOf(t.Id);
        return Ok(new
        {
            terminal = new { id = t.Id, code = t.Code, name = t.Name },
            session = s is null ? null : new
            {
                id = s.Id, user_id = s.UserId, operator_name = s.OperatorName, opened_at = Utc(s.OpenedAt),
                opening_balance = s.OpeningBalance, mine = s.UserId == c.User.Id
            },
            settings = new { enabled = true, default_opening_balance = c.Branch!.FundoDeTrocoPadrao, report_copies = c.Branch.ViasDoRelatorio },
            permissions = new
            {
                open = c.Can("pdvcaixa.use"), close = c.Can("pdvcaixa.use"), withdraw = c.Can("pos.cash_withdraw"),
                supply = c.Can("pos.cash_supply"), audit = c.Member!.Administrador
            }
        });
    }

    private Session OpenOn(Ctx c, Terminal t, decimal opening)
    {
        if (!c.Can("pdvcaixa.use")) throw new Fail(403, "Seu usuário não pode abrir caixa nesta filial.");
        if (opening < 0) throw new Fail(422, "O fundo de troco não pode ser negativo.");
        var s = OpenSessionOf(t.Id);
        if (s is not null && s.UserId != c.User.Id) throw new Fail(409, $"Este caixa já está aberto por {s.OperatorName}.");
        if (s is null)
            sessions.Add(s = new Session
            {
                Id = NewId("CXA"), BranchId = t.BranchId, TerminalId = t.Id, UserId = c.User.Id, OperatorName = c.User.NomeCompleto,
                OpeningBalance = Round(opening), OpenedAt = Now
            });
        return s;
    }

    public IResult FrontOpen(Ctx c, JsonElement b)
    {
        var s = OpenOn(c, TerminalFor(c, b), Amount(b, "opening_balance"));
        return Ok(new { success = true, session_id = s.Id, message = "Caixa aberto." });
    }

    public IResult PosOpen(Ctx c, JsonElement b)
    {
        var s = OpenOn(c, TerminalById(c, Str(b, "terminal_id")), Amount(b, "opening_balance"));
        return Ok(new { success = true, session_id = s.Id, session = new { id = s.Id } });
    }

    public IResult ActiveSession(Ctx c, string? terminalId)
    {
        var s = OpenSessionOf(TerminalById(c, terminalId).Id);
        var live = s is null ? [] : sales.Where(x => x.SessionId == s.Id && x.Status == "COMPLETED").ToList();
        return Ok(new
        {
            active_session = s is null ? null : new
            {
                id = s.Id, terminal_id = s.TerminalId, user_id = s.UserId, operator_name = s.OperatorName, opening_balance = s.OpeningBalance,
                opened_at = Utc(s.OpenedAt), sales_count = live.Count, sales_total = live.Sum(x => x.Total), is_current_operator = s.UserId == c.User.Id
            }
        });
    }

    public IResult Terminals(Ctx c) => Ok(new
    {
        terminals = terminals.Where(t => t.BranchId == c.Branch!.Id)
            .Select(t => new { id = t.Id, code = t.Code, name = t.Name, status = "ACTIVE", device_name = t.DeviceName })
    });

    private Movement Move(Ctx c, string? sessionId, string? type, decimal amount, string? reason, string? key)
    {
        var s = SessionIn(c, sessionId);
        if (!s.Open) throw new Fail(409, "Este caixa já foi fechado.");
        if (key is not null && movements.FirstOrDefault(m => m.Key == key) is { } done) return done;
        var permission = type switch
        {
            "SANGRIA" => "pos.cash_withdraw",
            "SUPRIMENTO" => "pos.cash_supply",
            _ => throw new Fail(422, "Tipo de movimento inválido: use SANGRIA ou SUPRIMENTO.")
        };
        if (!c.Can(permission)) throw new Fail(403, $"{(type == "SANGRIA" ? "Sangria" : "Suprimento")} exige a autorização do gerente.");
        if (amount <= 0) throw new Fail(422, "Informe um valor maior que zero.");
        if (string.IsNullOrWhiteSpace(reason)) throw new Fail(422, "Informe o motivo do movimento.");
        var m = new Movement(NewId("MOV"), s.Id, type, Round(amount), reason.Trim(), key, c.User.Id, Now);
        movements.Add(m);
        return m;
    }

    public IResult FrontMovement(Ctx c, JsonElement b)
        => Ok(new { success = true, id = Move(c, Str(b, "session_id"), Str(b, "type"), Amount(b, "amount"), Str(b, "reason"), Str(b, "idempotency_key")).Id });

    public IResult PosMovement(Ctx c, JsonElement b)
        => Ok(new { success = true, id = Move(c, Str(b, "session_id"), Str(b, "movement_type"), Amount(b, "amount"), Str(b, "reason"), null).Id });

    private static List<Tender> Tenders(JsonElement b) => Arr(b, "closing_tenders").Select(t =>
    {
        var declared = Amount(t, "declared_amount");
        if (declared < 0 || !Methods.Contains(Str(t, "method"))) throw new Fail(422, "Contagem do fechamento inválida.");
        return new Tender(Str(t, "method")!, declared, (int)(Dec(t, "receipt_count") ?? 0));
    }).ToList();

    /// <summary>What the session's sales took per method (cash net of change) and the cash the drawer should hold.</summary>
    private (decimal Expected, Func<string, decimal> System) Figures(Session s)
    {
        var live = sales.Where(x => x.SessionId == s.Id && x.Status == "COMPLETED").ToList();
        decimal System(string m) => live.Sum(x => x.Payments.Where(p => p.Method == m).Sum(p => p.Amount) - (m == "DINHEIRO" ? x.Change : 0));
        var moves = movements.Where(m => m.SessionId == s.Id).ToList();
        var expected = s.OpeningBalance + System("DINHEIRO") + moves.Where(m => m.Type == "SUPRIMENTO").Sum(m => m.Amount)
                       - moves.Where(m => m.Type == "SANGRIA").Sum(m => m.Amount);
        return (expected, m => m == "DINHEIRO" ? expected : System(m));
    }

    private object Report(Session s)
    {
        var all = sales.Where(x => x.SessionId == s.Id).ToList();
        var live = all.Where(x => x.Status == "COMPLETED").ToList();
        var fiscal = docs.Where(d => all.Any(x => x.Id == d.SaleId)).ToList();
        var (expected, system) = Figures(s);
        var counted = s.Tenders?.Where(t => t.Method == "DINHEIRO").Sum(t => t.Declared) ?? 0;
        object Moves(string type) => movements.Where(m => m.SessionId == s.Id && m.Type == type)
            .Select(m => new { amount = m.Amount, reason = m.Reason, created_at = Utc(m.CreatedAt) }).ToList();
        return new
        {
            session_id = s.Id, terminal = terminals.First(t => t.Id == s.TerminalId).Name, @operator = s.OperatorName,
            opened_at = Utc(s.OpenedAt), closed_at = s.ClosedAt is { } at ? Utc(at) : null, opening_balance = s.OpeningBalance,
            sale_count = live.Count, cancelled_count = all.Count - live.Count,
            nfce = new
            {
                NFCE_AUTHORIZED = fiscal.Count(d => d.Status == "AUTHORIZED"), NFCE_CONTINGENCY = fiscal.Count(d => d.Status == "CONTINGENCY"),
                NFCE_CANCELLED = fiscal.Count(d => d.Status == "CANCELLED")
            },
            withdrawals = Moves("SANGRIA"), supplies = Moves("SUPRIMENTO"), blind = BranchOf(s.BranchId).FechamentoCego,
            declared = (s.Tenders ?? []).Select(t => new
            {
                method = t.Method, declared_amount = t.Declared, receipt_count = t.Count,
                system_amount = system(t.Method), difference = t.Declared - system(t.Method)
            }),
            sales_total = live.Sum(x => x.Total), expected_cash = expected, counted_cash = counted, cash_difference = counted - expected,
            notes = s.Notes
        };
    }

    private void Close(Ctx c, Session s, List<Tender> tenders, string? notes, string? key)
    {
        if (!(s.UserId == c.User.Id && c.Can("pdvcaixa.use")) && !c.Member!.Administrador)
            throw new Fail(403, "Só quem abriu o caixa ou o gerente pode fechá-lo.");
        (s.Open, s.ClosedAt, s.ClosedBy, s.CloseKey, s.Tenders, s.Notes) = (false, Now, c.User.Id, key, tenders, notes);
        s.Report = Report(s);
        s.Message = $"Caixa fechado com sucesso. Vendas: {sales.Count(x => x.SessionId == s.Id && x.Status == "COMPLETED")}.";
    }

    public IResult FrontClose(Ctx c, JsonElement b)
    {
        var s = SessionIn(c, Str(b, "session_id"));
        var key = Str(b, "idempotency_key");
        if (!s.Open && (key is null || key != s.CloseKey)) throw new Fail(409, "Este caixa já foi fechado.");
        if (s.Open) Close(c, s, Tenders(b), Str(b, "notes"), key);
        return Ok(new { success = true, message = s.Message, report = s.Report });
    }

    public IResult SessionReport(Ctx c, string id)
    {
        var s = SessionIn(c, id);
        return Ok(new { report = s.Report ?? Report(s) });
    }

    private Session PosSession(Ctx c, JsonElement b)
    {
        var s = SessionIn(c, Str(b, "session_id"));
        if (Str(b, "company_id") != c.Company!.Id || Str(b, "branch_id") != c.Branch!.Id)
            throw new Fail(403, "A empresa/filial informada não é a do seu acesso.");
        return s.Open ? s : throw new Fail(409, "Este caixa já foi fechado.");
    }

    public IResult ClosingPreview(Ctx c, JsonElement b)
    {
        var s = PosSession(c, b);
        var (expected, system) = Figures(s);
        var tenders = Tenders(b);
        var counted = tenders.Where(t => t.Method == "DINHEIRO").Sum(t => t.Declared);
        return Ok(new
        {
            success = true, session_id = s.Id, closing_balance_system = expected, closing_balance_counted = counted, cash_difference = counted - expected,
            tenders = tenders.Select(t => new { method = t.Method, declared_amount = t.Declared, system_amount = system(t.Method) })
        });
    }

    public IResult CloseSession(Ctx c, JsonElement b)
    {
        var s = PosSession(c, b);
        var expected = Figures(s).Expected;
        Close(c, s, Tenders(b), Str(b, "notes"), null);
        var counted = Dec(b, "closing_balance_counted") ?? s.Tenders!.Where(t => t.Method == "DINHEIRO").Sum(t => t.Declared);
        return Ok(new
        {
            success = true, message = s.Message, closing_balance_system = expected, closing_balance_counted = counted,
            cash_difference = counted - expected, report = s.Report
        });
    }

    // ------------------------------------------------------------------ catálogo e clientes

    public IResult Catalog(Ctx c, int? page, int? limit)
    {
        var size = Math.Clamp(limit ?? 100, 1, 1000);
        var number = Math.Max(page ?? 1, 1);
        var all = seed.Produtos.Where(p => p.EmpresaId == c.Company!.Id).OrderBy(p => p.Descricao, StringComparer.Ordinal).ToList();
        return Ok(new
        {
            products = all.Skip((number - 1) * size).Take(size).Select(p => new
            {
                id = p.Id, description = p.Descricao, short_description = p.DescricaoCurta, section = p.Secao, unit = p.Unidade,
                price = p.PrecoPromocional ?? p.Preco, regular_price = p.Preco, promotional_price = p.PrecoPromocional,
                weighable = p.Pesavel, allows_fraction = p.Fracionado || p.Pesavel, stock = p.Estoque,
                code_internal = p.CodigoInterno, scale_code = p.CodigoBalanca,
                barcodes = p.CodigosDeBarras.Select(x => new { barcode = x.Codigo, factor = x.Fator })
            }),
            page = number, limit = size, total = all.Count, total_pages = Math.Max(1, (all.Count + size - 1) / size)
        });
    }

    private static string CustomerStatus(Cliente x) => x.Situacao == "ATIVO" ? "ACTIVE" : "INACTIVE";

    public IResult Customers(Ctx c, string? search, int? limit, string? status)
    {
        var text = Fold((search ?? "").Trim());
        var digits = Digits(search);
        var found = seed.Clientes.Where(x => x.EmpresaId == c.Company!.Id && (string.IsNullOrEmpty(status) || CustomerStatus(x) == status))
            .Where(x => text.Length == 0 || Fold(x.Nome).Contains(text)
                        || digits.Length > 0 && new[] { x.Documento, x.Celular, x.Telefone }.Any(v => Digits(v).Contains(digits)))
            .ToList();
        return Ok(new
        {
            data = found.Take(Math.Clamp(limit ?? 30, 1, 100)).Select(x => new
            {
                id = x.Id, name = x.Nome, doc_number = x.Documento, cell_phone = x.Celular, phone = x.Telefone, status = CustomerStatus(x)
            }),
            total = found.Count
        });
    }

    // ------------------------------------------------------------------ vendas

    /// <summary>Validates and records one sale (POST /api/pos/sales); a known idempotency key gives back the original sale.</summary>
    private (Sale Sale, bool Repeated) ApplySale(Ctx c, JsonElement b)
    {
        var branch = c.Branch!.Id;
        var key = Str(b, "idempotency_key") ?? Str(b, "client_sale_uuid");
        if (string.IsNullOrWhiteSpace(key)) throw new Fail(422, "Venda sem chave de idempotência (idempotency_key).");
        if (sales.FirstOrDefault(x => x.BranchId == branch && x.Key == key) is { } known) return (known, true);

        var terminal = terminals.FirstOrDefault(t => t.Id == Str(b, "terminal_id") && t.BranchId == branch)
                       ?? throw new Fail(422, "O terminal desta venda não está cadastrado nesta filial.");
        var session = sessions.FirstOrDefault(s => s.Id == Str(b, "session_id") && s.TerminalId == terminal.Id)
                      ?? throw new Fail(422, "O caixa desta venda não foi encontrado neste terminal.");
        if (!session.Open) throw new Fail(409, "O caixa desta venda já foi fechado.");
        if (!c.Can("pos.sale")) throw new Fail(403, "Seu usuário não tem permissão para vender.");

        var lines = Arr(b, "items").Select(i =>
        {
            var product = seed.Produtos.FirstOrDefault(p => p.Id == Str(i, "product_id") && p.EmpresaId == c.Company!.Id)
                          ?? throw new Fail(422, $"Produto {Str(i, "product_id")} não encontrado no Central Gestão.");
            var line = new Line(product, Dec(i, "quantity") ?? 0, Dec(i, "unit_price") ?? -1, Dec(i, "discount_amount") ?? 0);
            if (line.Quantity <= 0 || line.UnitPrice < 0 || line.Discount < 0 || line.Discount > line.Amount)
                throw new Fail(422, $"Item inválido na venda: {product.Descricao}.");
            return line;
        }).ToList();
        if (lines.Count == 0) throw new Fail(422, "A venda não tem itens.");
        if (lines.Any(l => l.Discount > 0) && !c.Can("pos.discount"))
            throw new Fail(403, "Desconto exige a autorização do gerente (permissão pos.discount).");
        var total = Round(lines.Sum(l => l.Amount) - lines.Sum(l => l.Discount));

        var pays = Arr(b, "payments").Select(p => new Pay(Str(p, "payment_method") ?? "", Dec(p, "amount") ?? 0, Str(p, "pix_charge_id"))).ToList();
        if (pays.Count == 0 || pays.Any(p => p.Amount <= 0 || !Methods.Contains(p.Method))) throw new Fail(422, "Formas de pagamento inválidas.");
        var change = pays.Sum(p => p.Amount) - total;
        if (change < -0.01m) throw new Fail(422, $"Pagamento menor que o total da venda (R$ {Money(total)}).");
        change = Math.Max(0, change);
        if (change > pays.Where(p => p.Method == "DINHEIRO").Sum(p => p.Amount) + 0.01m) throw new Fail(422, "Só pagamento em dinheiro pode ter troco.");

        Cliente? customer = null;
        if (Str(b, "customer_id") is { } customerId)
        {
            customer = seed.Clientes.FirstOrDefault(x => x.Id == customerId && x.EmpresaId == c.Company!.Id);
            if (customer is null || CustomerStatus(customer) != "ACTIVE") throw new Fail(422, "Cliente não encontrado ou inativo.");
        }
        else if (pays.Any(p => p.Method is "VALE" or "A_PRAZO")) throw new Fail(422, "Vale e crediário exigem cliente cadastrado.");

        foreach (var p in pays.Where(p => p.PixChargeId is not null))
        {
            var charge = ChargeOrNull(branch, p.PixChargeId);
            if (charge is null || charge.Status != "PAID") throw new Fail(422, "A cobrança PIX informada não está paga.");
            if (charge.Amount != p.Amount) throw new Fail(422, "O valor do PIX não confere com a cobrança.");
            if (sales.Any(x => x.Payments.Any(q => q.PixChargeId == charge.Id))) throw new Fail(409, "Esta cobrança PIX já foi usada em outra venda.");
        }

        var sale = new Sale
        {
            Id = NewId("VEN"), BranchId = branch, Key = key, TerminalId = terminal.Id, SessionId = session.Id, SellerId = session.UserId,
            AuthorizedBy = c.User.Id == session.UserId ? null : c.User.Id, Customer = customer, Lines = lines, Payments = pays,
            Total = total, Change = change, CreatedAt = Now, Number = saleNumbers[branch] = saleNumbers.GetValueOrDefault(branch) + 1
        };
        sales.Add(sale);
        return (sale, false);
    }

    public IResult CreateSale(Ctx c, JsonElement b)
    {
        var (sale, repeated) = ApplySale(c, b);
        return Ok(new { success = true, id = sale.Id, sale_number = sale.Number, status = sale.Status, duplicate = repeated }, repeated ? 200 : 201);
    }

    public IResult BatchSync(Ctx c, JsonElement b) => Ok(new
    {
        results = Arr(b, "sales").Select(x =>
        {
            try
            {
                var (sale, repeated) = ApplySale(c, x);
                return (object)new { idempotency_key = sale.Key, success = true, id = sale.Id, sale_number = sale.Number, duplicate = repeated };
            }
            catch (Fail f) { return new { idempotency_key = Str(x, "idempotency_key"), success = false, status = f.Status, error = f.Message }; }
        }).ToList()
    });

    public IResult RecentSales(Ctx c, int? limit, int? page)
    {
        var size = Math.Clamp(limit ?? 50, 1, 100);
        var list = sales.Where(x => x.BranchId == c.Branch!.Id).OrderByDescending(x => x.Number).ToList();
        return Ok(new
        {
            sales = list.Skip((Math.Max(page ?? 1, 1) - 1) * size).Take(size).Select(x => new
            {
                id = x.Id, sale_number = x.Number, status = x.Status, grand_total = x.Total, created_at = Utc(x.CreatedAt),
                payment_method_summary = string.Join(", ", x.Payments.Select(p => p.Method).Distinct()),
                fiscal_status = docs.LastOrDefault(d => d.SaleId == x.Id)?.Status, customer_name = x.Customer?.Nome, terminal_id = x.TerminalId
            }),
            total = list.Count
        });
    }

    private Sale SaleIn(Ctx c, string id) =>
        sales.FirstOrDefault(x => x.Id == id && x.BranchId == c.Branch!.Id) ?? throw new Fail(404, "Venda não encontrada nesta filial.");

    public IResult CancelSale(Ctx c, string id, JsonElement b)
    {
        var sale = SaleIn(c, id);
        if (!c.Can("pos.cancel")) throw new Fail(403, "Cancelar venda exige a permissão pos.cancel.");
        if (sale.Status == "CANCELLED") return Ok(new { success = true, status = sale.Status, message = "A venda já estava cancelada." });
        if (docs.Any(d => d.SaleId == sale.Id && d.Status is "AUTHORIZED" or "CONTINGENCY"))
            throw new Fail(409, "Cancele antes a NFC-e desta venda.");
        (sale.CancelReason, sale.RefundConfirmed) = (Reason(b, 15, "do cancelamento"), Str(b, "refund_confirmed") is "true" or "1");
        (sale.Status, sale.CancelledAt, sale.CancelledBy) = ("CANCELLED", Now, c.User.Id);
        return Ok(new { success = true, status = sale.Status, message = "Venda cancelada." });
    }

    // ------------------------------------------------------------------ NFC-e

    private static string TPag(string method) => method switch
    {
        "DINHEIRO" => "01", "CARTAO_CREDITO" => "03", "CARTAO_DEBITO" => "04", "A_PRAZO" => "05", "VALE" => "10", "PIX" => "17", _ => "99"
    };

    public IResult IssueNfce(Ctx c, string saleId, JsonElement b)
    {
        var sale = SaleIn(c, saleId);
        var cfg = c.Branch!.Nfce ?? throw new Fail(422, "A NFC-e não está configurada nesta filial.");
        if (!c.Can("pos.sale")) throw new Fail(403, "Seu usuário não pode emitir NFC-e.");
        if (docs.LastOrDefault(d => d.SaleId == sale.Id && d.Status is not ("REJECTED" or "DENIED")) is { } existing)
            return Ok(new { success = true, id = existing.Id, status = existing.Status, document = existing.J });
        if (sale.Status == "CANCELLED") throw new Fail(409, "Venda cancelada não pode ter NFC-e.");
        var consumer = Str(b, "consumer_doc") is { } raw ? Digits(raw) : null;
        if (consumer is not null && consumer.Length is not (11 or 14)) throw new Fail(422, "CPF/CNPJ do consumidor inválido.");

        var number = nfceNumbers[c.Branch.Id] = nfceNumbers.GetValueOrDefault(c.Branch.Id) + 1;
        var now = Now;
        var local = new DateTimeOffset(now, TimeSpan.Zero).ToOffset(TimeSpan.FromHours(-3));
        var key = Tools.AccessKey(cfg.CodigoUf, local, cfg.Emitente.Cnpj, cfg.Serie, number, "1");
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes($"{key}|2|{cfg.Ambiente}|{cfg.CscId}{cfg.Csc}")));
        var e = cfg.Emitente;
        // Every issued NFC-e is recorded here as AUTHORIZED at once, with a fixed xmotivo and a
        // protocol built from the UF code, year and number. Under the NFC-e standard, the
        // authorization and its protocol come from the state tax authority (SEFAZ), which can also
        // reject or deny the note.
        var doc = new Doc(NewId("NFC"), c.Branch.Id, sale.Id, JsonSerializer.SerializeToNode(new
        {
            status = "AUTHORIZED", status_label = "Autorizada", environment = cfg.Ambiente, series = cfg.Serie, number,
            access_key = key, protocol = $"1{cfg.CodigoUf}{local:yy}{number:0000000000}", authorized_at = Iso(now), issued_at = Iso(now),
            tp_emis = "1", total = sale.Total, change = sale.Change,
            totals = new { products = sale.Lines.Sum(l => l.Amount), discount = sale.Lines.Sum(l => l.Discount), approx_taxes = 0m },
            qr_code = $"{cfg.UrlConsulta}?p={key}|2|{cfg.Ambiente}|{cfg.CscId}|{hash}", consult_url = cfg.UrlConsulta,
            consumer_doc = consumer, xmotivo = "Autorizado o uso da NF-e",
            emitter = new { name = e.RazaoSocial, trade_name = e.NomeFantasia, cnpj = e.Cnpj, ie = e.Ie, street = e.Logradouro, number = e.Numero, district = e.Bairro, city = e.Cidade, uf = e.Uf },
            items = sale.Lines.Select(l => new
            {
                code = l.Product.CodigoInterno ?? l.Product.CodigosDeBarras.FirstOrDefault()?.Codigo ?? l.Product.Id, description = l.Product.Descricao,
                quantity = l.Quantity.ToString("0.000", Tools.Inv), unit = l.Product.Unidade, unit_price = l.UnitPrice.ToString("0.00", Tools.Inv),
                discount = l.Discount.ToString("0.00", Tools.Inv), total = Round(l.Amount - l.Discount).ToString("0.00", Tools.Inv)
            }),
            payments = sale.Payments.Select(p => new { tPag = TPag(p.Method), vPag = p.Amount }),
            pos_sale_id = sale.Id, sale_number = sale.Number
        }, Plain)!.AsObject());
        doc.J["id"] = doc.Id;
        docs.Add(doc);
        return Ok(new { success = true, id = doc.Id, status = doc.Status, document = doc.J }, 201);
    }

    private Doc DocIn(Ctx c, string id) =>
        docs.FirstOrDefault(d => d.Id == id && d.BranchId == c.Branch!.Id) ?? throw new Fail(404, "NFC-e não encontrada nesta filial.");

    public IResult Document(Ctx c, string id) => Ok(new { document = DocIn(c, id).J });

    public IResult Documents(Ctx c, int? limit) => Ok(new
    {
        documents = docs.Where(d => d.BranchId == c.Branch!.Id).Reverse().Take(Math.Clamp(limit ?? 50, 1, 500)).Select(d => d.J)
    });

    public IResult CancelNfce(Ctx c, string id, JsonElement b)
    {
        var doc = DocIn(c, id);
        if (!c.Can("fiscal.cancel")) throw new Fail(403, "Cancelar NFC-e exige a permissão fiscal.cancel.");
        if (doc.Status is not ("AUTHORIZED" or "CONTINGENCY")) throw new Fail(409, $"A NFC-e não pode ser cancelada na situação {doc.Status}.");
        // The NFC-e is marked CANCELLED here as soon as the reason passes the length check. Under
        // the NFC-e standard, a cancellation is an event that the state tax authority (SEFAZ) has
        // to accept.
        var reason = Reason(b, 15, "do cancelamento");
        (doc.J["status"], doc.J["status_label"], doc.J["xmotivo"]) = ("CANCELLED", "Cancelada", "Cancelamento de NF-e homologado");
        (doc.J["cancel_reason"], doc.J["cancelled_at"]) = (reason, Iso(Now));
        return Ok(new { success = true, status = doc.Status, document = doc.J });
    }

    /// <summary>The DANFE NFC-e as a plain PDF holding the document's text (the Central's renderer is not rebuilt).</summary>
    public IResult Danfe(Ctx c, string id)
    {
        var j = DocIn(c, id).J;
        string T(JsonNode? n, string name) => n?[name]?.ToString() ?? "";
        var e = j["emitter"];
        var lines = new List<string>
        {
            T(e, "name"), $"CNPJ {T(e, "cnpj")}  IE {T(e, "ie")}", $"{T(e, "street")}, {T(e, "number")} - {T(e, "district")} - {T(e, "city")}/{T(e, "uf")}",
            "DANFE NFC-e - Documento Auxiliar da Nota Fiscal", "de Consumidor Eletrônica"
        };
        if (T(j, "environment") == "2") lines.Add("EMITIDA EM AMBIENTE DE HOMOLOGAÇÃO - SEM VALOR FISCAL");
        foreach (var i in j["items"]!.AsArray())
            lines.Add($"{T(i, "code")} {T(i, "description")} {T(i, "quantity")} {T(i, "unit")} x {T(i, "unit_price")} = {T(i, "total")}");
        lines.Add($"Valor total R$ {T(j, "total")}");
        foreach (var p in j["payments"]!.AsArray()) lines.Add($"Pagamento {T(p, "tPag")}: R$ {T(p, "vPag")}");
        lines.Add($"Troco R$ {T(j, "change")}");
        lines.Add("Consulte pela chave de acesso em " + T(j, "consult_url"));
        lines.Add(T(j, "access_key"));
        lines.Add(T(j, "consumer_doc") is { Length: > 0 } cpf ? "CONSUMIDOR CPF/CNPJ: " + cpf : "CONSUMIDOR NÃO IDENTIFICADO");
        lines.Add($"NFC-e nº {T(j, "number")} Série {T(j, "series")} {T(j, "issued_at")}");
        lines.Add("Protocolo de autorização: " + T(j, "protocol"));
        if (T(j, "status") == "CANCELLED") lines.Add("NFC-e CANCELADA");
        return Results.File(Tools.Pdf(lines), "application/pdf", $"danfe-{T(j, "access_key")}.pdf");
    }

    // ------------------------------------------------------------------ PIX

    private Charge? ChargeOrNull(string branchId, string? id)
    {
        var charge = charges.FirstOrDefault(x => x.Id == id && x.BranchId == branchId);
        if (charge is { Status: "PENDING" } && charge.ExpiresAt <= Now) charge.Status = "EXPIRED";
        return charge;
    }

    private Charge ChargeIn(Ctx c, string id) => ChargeOrNull(c.Branch!.Id, id) ?? throw new Fail(404, "Cobrança PIX não encontrada nesta filial.");

    private static object PixJson(Charge x) => new
    {
        charge = new
        {
            id = x.Id, status = x.Status, amount = x.Amount, qr_code = x.QrCode, qr_base64 = (string?)null,
            expires_at = Iso(x.ExpiresAt), paid_at = x.PaidAt is { } at ? Iso(at) : null, origin_ref = x.OriginRef
        }
    };

    public IResult CreatePix(Ctx c, JsonElement b)
    {
        var pix = c.Company!.Pix is { Ativo: true } p ? p : throw new Fail(422, "O PIX não está configurado nesta empresa.");
        var amount = Round(Dec(b, "amount") ?? 0);
        if (amount <= 0) throw new Fail(422, "Informe um valor de PIX maior que zero.");
        var id = NewId("PIX");
        var charge = new Charge
        {
            Id = id, BranchId = c.Branch!.Id, Amount = amount, OriginRef = Str(b, "origin_ref"), Status = "PENDING",
            ExpiresAt = Now.AddMinutes(30), QrCode = Tools.PixCode(pix.Chave, c.Company.Nome, pix.Cidade, amount, id.Replace("-", ""))
        };
        charges.Add(charge);
        return Ok(PixJson(charge), 201);
    }

    public IResult Pix(Ctx c, string id) => Ok(PixJson(ChargeIn(c, id)));

    public IResult CancelPix(Ctx c, string id)
    {
        var charge = ChargeIn(c, id);
        if (charge.Status == "PAID") return Ok(new { success = false, error = "Cobrança PIX já paga não pode ser cancelada." });
        if (charge.Status == "PENDING") charge.Status = "CANCELLED";
        return Ok(new { success = charge.Status == "CANCELLED", status = charge.Status });
    }

    public IResult SimulatePixPaid(Ctx c, string id)
    {
        var charge = ChargeIn(c, id);
        if (c.Company!.Pix?.Homologacao != true) throw new Fail(403, "A simulação de pagamento só existe em homologação.");
        if (charge.Status is not ("PENDING" or "PAID")) throw new Fail(409, $"A cobrança PIX está {charge.Status} e não pode ser paga.");
        // In this stub a charge turns PAID only through this call, and only when the company's PIX
        // is in homologation. In the PIX system a real payment is confirmed by the payment service
        // provider once the payer's transfer settles.
        if (charge.Status == "PENDING") (charge.Status, charge.PaidAt) = ("PAID", Now);
        return Ok(PixJson(charge));
    }

    // ------------------------------------------------------------------ eventos do PDV (/api/pdv/v1)

    /// <summary>Keeps each event once, by its Idempotency-Key, and answers its durable receipt (the same one on a repeat).</summary>
    public IResult Event(HttpContext http, JsonElement b)
    {
        Who(http, branch: false);
        var key = http.Request.Headers["Idempotency-Key"].ToString();
        if (string.IsNullOrWhiteSpace(key)) throw new Fail(400, "Informe o cabeçalho Idempotency-Key.");
        if (Str(b, "eventId") != key) throw new Fail(422, "O eventId precisa ser igual ao Idempotency-Key.");
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Str(b, "payload") ?? ""))).ToLowerInvariant();
        if (!string.Equals(Str(b, "payloadHash"), hash, StringComparison.OrdinalIgnoreCase))
            throw new Fail(422, "O payloadHash não confere com o conteúdo do evento.");
        if (events.TryGetValue(key, out var known))
            return known.Hash == hash ? Ok(known.Receipt) : throw new Fail(409, "Este Idempotency-Key já foi usado com outro conteúdo.");
        var receipt = new { eventId = key, payloadHash = hash, receiptId = NewId("REC"), durable = true, receivedAt = Iso(Now) };
        events[key] = (hash, receipt);
        return Ok(receipt, 201);
    }
}
