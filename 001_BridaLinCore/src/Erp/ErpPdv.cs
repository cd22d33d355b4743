/*
 * Runs a point-of-sale till against a remote ERP server and keeps a local SQLite copy of
 * everything the till needs to sell offline. Login, the company and branch choice, and the
 * terminal's cash session are fetched through ErpClient and mirrored into the erp_kv key-value
 * table, which LoadState reads back at start-up. The catalog is downloaded whole into local
 * tables, and items are resolved and priced from them. Each finished sale is written to erp_sales
 * as PENDING first; SendPendingAsync then pushes the queue under a lock, with a fixed idempotency
 * key per sale. Synced sales can get an NFC-e or be cancelled, and closing the cash session needs
 * that session's queue to be empty.
 */
using System.Globalization;
using System.Text.Json;
using BridaLin.Core.Offline;
using BridaLin.Core.Sales;
using BridaLin.Core.Storage;
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Erp;

/// <summary>
/// Regras do caixa: cadastro de estabelecimento, catálogo local, venda offline,
/// abertura e fechamento de caixa.
///
/// A venda é gravada no SQLite local ANTES de ir ao servidor. Sem internet o caixa
/// continua vendendo; quando a conexão volta, a fila é enviada com chave de idempotência.
/// </summary>
public sealed class ErpPdv : IDisposable
{
    /// <summary>
    /// Local SQLite access. Each method here opens its own connection and disposes it, so no
    /// connection is shared between calls.
    /// </summary>
    private readonly LocalDatabase database;
    /// <summary>
    /// Protects the stored bearer token and the per-sale authorization tokens before they reach the
    /// database.
    /// </summary>
    private readonly IDataProtector protector;
    private readonly TimeProvider clock;

    /// <summary>
    /// ChangeServer disposes and replaces this client, so a reference kept elsewhere can point to a
    /// disposed client.
    /// </summary>
    public ErpClient Client { get; private set; }

    /// <summary>Central Gestão em uso agora (muda ao trocar o endereço do servidor).</summary>
    public string Server => Client.BaseUrl;
    /// <summary>
    /// Single-slot semaphore taken by SendAsync, so two pushes of the pending queue never run
    /// together and a sale is not posted by two loops at once.
    /// </summary>
    private readonly SemaphoreSlim sendLock = new(1, 1);

    public string? UserId { get; private set; }
    public string? UserName { get; private set; }
    public string? Email { get; private set; }

    public string? CompanyId { get; private set; }
    public string? CompanyName { get; private set; }
    public string? BranchId { get; private set; }
    public string? BranchName { get; private set; }
    public string? TerminalId { get; private set; }
    public string? TerminalName { get; private set; }
    /// <summary>
    /// Set only for a session opened on this computer (see ApplyFront). RecordSale,
    /// CashMovementAsync and CloseCashAsync refuse to work without it.
    /// </summary>
    public string? CashSessionId { get; private set; }

    /// <summary>
    /// Companies and branches the user may enter. They are saved as JSON at login and reused
    /// offline.
    /// </summary>
    public IReadOnlyList<ErpMembership> Memberships { get; private set; } = [];
    public HashSet<string> Permissions { get; private set; } = [];
    public bool IsAdministrator { get; private set; }
    /// <summary>
    /// Set after server calls: true after any answer, false after ErpOfflineException.
    /// IssuePendingNfceAsync skips its work while it is false.
    /// </summary>
    public bool Online { get; private set; }
    /// <summary>
    /// Once true, Remote and SendLockedAsync refuse every server call until a successful LoginAsync
    /// clears it.
    /// </summary>
    public bool NeedsPassword { get; private set; }
    public ErpNfceConfig? NfceConfig { get; private set; }
    public bool PixEnabled { get; private set; }
    public ScaleLabelConfig? Scale { get; private set; }

    /// <param name="server">Endereço do Central Gestão. Omitido, usa o último salvo (ou o padrão).</param>
    public ErpPdv(LocalDatabase database, IDataProtector protector, string? server = null,
                  HttpMessageHandler? handler = null, TimeProvider? clock = null)
    {
        this.database = database;
        this.protector = protector;
        // Every timestamp in this class comes from this provider, so an injected TimeProvider
        // replaces the system clock throughout.
        this.clock = clock ?? TimeProvider.System;
        // The tables must exist before Get reads the saved server address on the next line.
        EnsureSchema();

        var saved = Get("server");
        // An explicit server wins over the saved one, and the saved one wins over the built-in
        // default address.
        Client = new ErpClient(server ?? saved ?? "https://erp.example", handler);
        // Only an explicit address is persisted, in the client's normalized form. Later starts
        // without an argument then reuse it.
        if (server is not null) Set("server", Client.BaseUrl);
        // Runs after Client is built because LoadState assigns Client.Token.
        LoadState();
    }

    /// <summary>
    /// Only the HTTP client is disposed. Database connections are opened and closed per call.
    /// </summary>
    public void Dispose() => Client.Dispose();

    /// <summary>
    /// Unix seconds. This is the unit of the created_at, synced_at and cancelled_at columns and of
    /// catalog_synced_at.
    /// </summary>
    private long Now => clock.GetUtcNow().ToUnixTimeSeconds();

    private void EnsureSchema()
    {
        using var cx = database.Open();
        using var cmd = cx.CreateCommand();
        // erp_kv holds all state and settings as text. erp_sales is the outgoing sale queue:
        // status moves from PENDING to SYNCED or REJECTED, and the UNIQUE idempotency key ties
        // each row to one server-side sale.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS erp_kv(key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS erp_sales(
                local_id TEXT PRIMARY KEY,
                idempotency_key TEXT NOT NULL UNIQUE,
                company_id TEXT NOT NULL, branch_id TEXT NOT NULL, terminal_id TEXT NOT NULL,
                session_id TEXT NOT NULL, user_id TEXT NOT NULL,
                total_cents INTEGER NOT NULL, change_cents INTEGER NOT NULL DEFAULT 0,
                payload TEXT NOT NULL, receipt TEXT NOT NULL,
                auth_token TEXT,
                status TEXT NOT NULL DEFAULT 'PENDING' CHECK(status IN ('PENDING','SYNCED','REJECTED')),
                server_id TEXT, sale_number INTEGER, last_error TEXT, attempts INTEGER NOT NULL DEFAULT 0,
                created_at INTEGER NOT NULL, synced_at INTEGER,
                consumer_doc TEXT, want_nfce INTEGER NOT NULL DEFAULT 0,
                nfce_status TEXT, nfce_id TEXT, nfce_error TEXT);
            CREATE INDEX IF NOT EXISTS idx_erp_sales_status ON erp_sales(status, created_at);
            CREATE INDEX IF NOT EXISTS idx_erp_sales_session ON erp_sales(session_id, status);
            """;
        cmd.ExecuteNonQuery();

        // Colunas do cancelamento offline. Banco já criado ganha as colunas aqui.
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info('erp_sales') WHERE name='cancelled_at'";
        if (Convert.ToInt32(cmd.ExecuteScalar()) == 0)
        {
            cmd.CommandText =
                "ALTER TABLE erp_sales ADD COLUMN cancelled_at INTEGER; " +
                "ALTER TABLE erp_sales ADD COLUMN cancel_reason TEXT;";
            cmd.ExecuteNonQuery();
        }
    }

    // ------------------------------------------------------------------ estado

    private string? Get(string key)
    {
        using var cx = database.Open();
        // A missing key returns null. Every value is stored as text.
        return Sql.Value(cx, null, "SELECT value FROM erp_kv WHERE key=$k", ("$k", key)) as string;
    }

    private void Set(string key, string? value)
    {
        using var cx = database.Open();
        // Writing null deletes the key, so Get returns null for it afterwards rather than an empty
        // string.
        if (value is null)
            Sql.Run(cx, null, "DELETE FROM erp_kv WHERE key=$k", ("$k", key));
        else
            Sql.Run(cx, null,
                "INSERT INTO erp_kv(key,value) VALUES($k,$v) ON CONFLICT(key) DO UPDATE SET value=$v",
                ("$k", key), ("$v", value));
    }

    /// <summary>
    /// Secrets pass through the protector before storage. A null value still deletes the key.
    /// </summary>
    private void SetSecret(string key, string? value) => Set(key, value is null ? null : protector.Protect(value));

    private string? GetSecret(string key)
    {
        var enc = Get(key);
        if (enc is null) return null;
        // A value that cannot be unprotected is treated as absent. The token is then simply gone,
        // and a new login is needed.
        try { return protector.Unprotect(enc); } catch { return null; }
    }

    /// <summary>
    /// Rebuilds every property from erp_kv. It is called at construction and after
    /// Logout(forgetDevice), so memory matches the database.
    /// </summary>
    private void LoadState()
    {
        UserId = Get("user_id");
        UserName = Get("user_name");
        Email = Get("email");
        CompanyId = Get("company_id");
        CompanyName = Get("company_name");
        BranchId = Get("branch_id");
        BranchName = Get("branch_name");
        TerminalId = Get("terminal_id");
        TerminalName = Get("terminal_name");
        CashSessionId = Get("cash_session_id");
        IsAdministrator = Get("administrator") == "1";
        // RefreshPermissionsAsync stores the permissions joined by commas. An absent key yields an
        // empty set.
        Permissions = [.. (Get("permissions") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)];

        // Each JSON value is parsed on its own and falls back to empty or null on a parse error,
        // so one corrupt entry does not stop the till from starting.
        try { Memberships = System.Text.Json.JsonSerializer.Deserialize<List<ErpMembership>>(Get("memberships") ?? "[]") ?? new List<ErpMembership>(); }
        catch { Memberships = []; }

        try
        {
            var raw = Get("nfce_config");
            NfceConfig = raw is null ? null : System.Text.Json.JsonSerializer.Deserialize<ErpNfceConfig>(raw);
        }
        catch { NfceConfig = null; }

        try
        {
            var raw = Get("scale_config");
            Scale = raw is null ? null : System.Text.Json.JsonSerializer.Deserialize<ScaleLabelConfig>(raw);
        }
        catch { Scale = null; }

        PixEnabled = Get("pix_enabled") == "1";

        try
        {
            var raw = Get("front_state");
            Front = raw is null ? null : System.Text.Json.JsonSerializer.Deserialize<Erp.ErpFrontState>(raw);
        }
        catch { Front = null; }

        // Restores the bearer token, so a saved session can call the server without a new login.
        Client.Token = GetSecret("token");
    }

    /// <summary>
    /// These three values are enough for the offline login path in LoginAsync.
    /// </summary>
    public bool HasSavedLogin => UserId is not null && CompanyId is not null && BranchId is not null;
    /// <summary>
    /// Selling also needs the terminal, which only ApplyFront sets, from the server's front state.
    /// </summary>
    public bool IsReady => HasSavedLogin && TerminalId is not null;
    /// <summary>
    /// Administrators pass every permission check, whatever the permission set holds.
    /// </summary>
    public bool Can(string permission) => IsAdministrator || Permissions.Contains(permission);

    /// <summary>
    /// Layout of scale labels: Prefix, then CodeDigits of product code, then ValueDigits read as
    /// grams or as cents depending on ValueIsWeight, and, when CheckDigit is set, a verified EAN-13
    /// check digit.
    /// </summary>
    public sealed record ScaleLabelConfig(bool Enabled, string Prefix, int CodeDigits, int ValueDigits, bool ValueIsWeight, bool CheckDigit);

    private void RequireContext()
    {
        // Guards operations that need company, branch and terminal. The messages are shown to the
        // operator.
        if (CompanyId is null || BranchId is null) throw new InvalidOperationException("Entre no sistema e escolha a empresa e a filial.");
        if (TerminalId is null) throw new InvalidOperationException("O caixa deste computador ainda não foi preparado no Central Gestão. Conecte a internet e entre de novo.");
    }

    // ------------------------------------------------------------------ login e contexto

    private static string HashPassword(string password, byte[] salt)
        => Convert.ToBase64String(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            System.Text.Encoding.UTF8.GetBytes(password), salt, 210000, System.Security.Cryptography.HashAlgorithmName.SHA256, 32));

    /// <summary>
    /// Guarda uma prova local da senha usada no último acesso realizado neste PC.
    /// Assim é possível reabrir o caixa quando o Central Gestão está indisponível,
    /// mantendo o bloqueio para qualquer outro usuário/senha.
    /// </summary>
    private void SaveOfflineCredential(string email, string password)
    {
        // A fresh random salt is drawn on each save, so the stored hash changes on every online
        // login, even with the same password.
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        // The email is trimmed and lower-cased, so the offline match ignores case and surrounding
        // spaces.
        Set("offline_email", email.Trim().ToLowerInvariant());
        Set("offline_salt", Convert.ToBase64String(salt));
        Set("offline_hash", HashPassword(password, salt));
    }

    private bool OfflineCredentialMatches(string email, string password)
    {
        // The email must equal the one from the last online login after the same normalization.
        // Otherwise no hash work is done.
        if (!string.Equals(Get("offline_email"), email.Trim().ToLowerInvariant(), StringComparison.Ordinal)) return false;
        var salt = Get("offline_salt");
        var hash = Get("offline_hash");
        if (salt is null || hash is null) return false;
        // Recomputes PBKDF2 with the stored salt and compares the two hashes in constant time.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            Convert.FromBase64String(hash),
            Convert.FromBase64String(HashPassword(password, Convert.FromBase64String(salt))));
    }

    /// <summary>Troca o endereço do servidor (outra filial, operação em treinamento, etc.).</summary>
    public void ChangeServer(string server)
    {
        var normalized = ErpClient.NormalizeServer(server);
        // If the normalized address is unchanged, nothing happens and the session is kept.
        if (normalized == Client.BaseUrl) return;
        Client.Dispose();
        // The new client is built from the address alone.
        Client = new ErpClient(normalized);
        Set("server", normalized);
        // Switching server drops the token and all user, company, branch, terminal, session and
        // offline-credential keys.
        Logout(forgetDevice: true);
    }

    public async Task<ErpLoginResult> LoginAsync(string email, string password, string? otpCode = null, CancellationToken ct = default)
    {
        // Only an empty password is refused here. A password made only of spaces passes this
        // check.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            throw new ArgumentException("Informe e-mail e senha.");

        try
        {
            var result = await Client.LoginAsync(email, password, otpCode, ct);
            // An unsuccessful result, such as an OTP challenge, returns before anything is stored.
            if (!result.Success) return result; // desafio de OTP, sem estado salvo
            var user = result.User!;
            // Compared before UserId is overwritten, to tell whether the saved cash session
            // belongs to the same person.
            var sameUser = UserId == user.Id;
            Client.Token = result.Token;
            SetSecret("token", result.Token);
            UserId = user.Id; UserName = user.FullName; Email = user.Email;
            Memberships = user.Memberships;
            Set("user_id", UserId); Set("user_name", UserName); Set("email", Email);
            Set("memberships", System.Text.Json.JsonSerializer.Serialize(Memberships));
            // Each successful online login refreshes the offline proof with the password that the
            // server just accepted.
            SaveOfflineCredential(email, password);
            Online = true; NeedsPassword = false;
            // A different user never inherits the previous user's open cash session.
            if (!sameUser) { Set("cash_session_id", null); CashSessionId = null; }

            // Se já tinha empresa/filial escolhidas, mantém se ainda forem válidas.
            if (CompanyId is not null && BranchId is not null
                && Memberships.Any(m => m.CompanyId == CompanyId && m.BranchId == BranchId))
                await SelectMembershipAsync(Memberships.First(m => m.CompanyId == CompanyId && m.BranchId == BranchId), ct);
            else
            {
                // With no still-valid previous choice, company and branch are cleared, so the
                // screen has to ask for a membership.
                CompanyId = BranchId = null;
                Set("company_id", null); Set("branch_id", null);
            }
            return result;
        }
        catch (ErpOfflineException)
        {
            // Sem conexão: se é o último usuário conhecido, libera o uso do caixa offline.
            // Qualquer outro usuário/senha continua exigindo internet.
            if (HasSavedLogin && OfflineCredentialMatches(email, password))
            {
                // Offline entry keeps the saved company, branch, terminal and session. Only the
                // last user whose stored proof matches reaches this point.
                Online = false; NeedsPassword = false;
                return new ErpLoginResult(true, false, false, null, null,
                    "Sem conexão com o Central Gestão. Vendendo sem internet: as vendas serão enviadas quando a conexão voltar.");
            }

            // Any other user or password gets an offline error rather than a wrong-password
            // answer.
            throw new ErpOfflineException(
                "Sem conexão com o Central Gestão. Sem internet só entra o último usuário que usou este caixa.");
        }
    }

    public async Task SelectMembershipAsync(ErpMembership membership, CancellationToken ct = default)
    {
        // The server returns a token scoped to this company and branch, and it replaces the login
        // token.
        var token = await Client.SwitchContextAsync(membership.CompanyId, membership.BranchId, null, ct);
        Client.Token = token;
        SetSecret("token", token);

        // Compared before the new values are stored. A change clears the terminal and the cash
        // session, which belonged to the old branch.
        var changed = BranchId != membership.BranchId || CompanyId != membership.CompanyId;

        CompanyId = membership.CompanyId; CompanyName = membership.CompanyName;
        BranchId = membership.BranchId; BranchName = membership.BranchName;
        Set("company_id", CompanyId); Set("company_name", CompanyName);
        Set("branch_id", BranchId); Set("branch_name", BranchName);
        if (changed) { TerminalId = TerminalName = CashSessionId = null; Set("terminal_id", null); Set("terminal_name", null); Set("cash_session_id", null); }

        // Mirrors company and branch into the local companies and branches rows before permissions
        // and settings are loaded.
        EnsureLocalEstablishment();
        await RefreshPermissionsAsync(ct);
        // Checked after the context switch because permissions are per branch. On failure, the new
        // company and branch stay saved, but settings and the session are not refreshed.
        if (!Can("pdvcaixa.use"))
            throw new ErpException("Seu usuário não tem permissão para usar o PDV Caixa nesta filial. " +
                "Peça ao administrador do Central Gestão a permissão \"PDV Caixa — Supermercado: entrar e vender\".", 403);
        await RefreshSettingsAsync(ct);
        // Loads terminal and cash session through ApplyFront. On success, IsReady becomes true.
        await RefreshCashSessionAsync(ct);
    }

    private async Task RefreshPermissionsAsync(CancellationToken ct)
    {
        // Stored both in memory and in erp_kv, so Can keeps working offline after a restart.
        var (permissions, admin) = await Client.PermissionsAsync(null, ct);
        Permissions = permissions; IsAdministrator = admin;
        Set("permissions", string.Join(',', permissions));
        Set("administrator", admin ? "1" : "0");
    }

    public async Task RefreshSettingsAsync(CancellationToken ct = default)
    {
        // A failing NFC-e config request stores a disabled config, so NfceAvailable turns false
        // rather than keeping old values.
        try { NfceConfig = await Client.NfceConfigAsync(ct); Set("nfce_config", System.Text.Json.JsonSerializer.Serialize(NfceConfig)); }
        catch (ErpException) { NfceConfig = new ErpNfceConfig(false, false, "", false); Set("nfce_config", System.Text.Json.JsonSerializer.Serialize(NfceConfig)); }

        // This call has no catch here, so its exception leaves the scale settings below
        // unrefreshed.
        PixEnabled = await Client.PixConfiguredAsync(ct);
        Set("pix_enabled", PixEnabled ? "1" : "0");

        try
        {
            var scale = await Client.ScaleConfigAsync(ct);
            // A non-object answer means no scale labels. Missing fields default to prefix "2" and
            // WEIGHT, and any value_kind other than WEIGHT reads the label value as money.
            Scale = scale.ValueKind == System.Text.Json.JsonValueKind.Object
                ? new ScaleLabelConfig(Json.Bool(scale, "enabled"), Json.Str(scale, "prefix") ?? "2",
                    (int)Json.Long(scale, "code_digits"), (int)Json.Long(scale, "value_digits"),
                    (Json.Str(scale, "value_kind") ?? "WEIGHT") == "WEIGHT", Json.Bool(scale, "check_digit"))
                : null;
        }
        catch (ErpException) { Scale = null; }
        // Null deletes the stored scale config, so LoadState also reads null on the next start.
        Set("scale_config", Scale is null ? null : System.Text.Json.JsonSerializer.Serialize(Scale));
    }

    /// <summary>
    /// Stable per database: the device key from the database identity, with dashes removed and
    /// "pc-" in front. The server identifies this computer's till by it.
    /// </summary>
    public string DeviceId => "pc-" + database.Identity().DeviceKey.Replace("-", "");
    public string DeviceName => (Environment.MachineName ?? "").Trim();

    /// <summary>
    /// Last front state received from the server. It is kept in erp_kv as JSON and restored by
    /// LoadState.
    /// </summary>
    public Erp.ErpFrontState? Front { get; private set; }

    private void ApplyFront(Erp.ErpFrontState state)
    {
        Front = state;
        TerminalId = state.Terminal.Id;
        TerminalName = state.Terminal.Name;
        Set("terminal_id", TerminalId);
        Set("terminal_name", TerminalName);
        // Só é MEU caixa se a sessão aberta pertence a este computador.
        CashSessionId = state.SessionIsMine ? state.SessionId : null;
        Set("cash_session_id", CashSessionId);
        Set("front_state", System.Text.Json.JsonSerializer.Serialize(state));
    }

    /// <summary>Esquece o acesso; com forgetDevice, apaga também o estado salvo no computador.</summary>
    public void Logout(bool forgetDevice = false)
    {
        // Without forgetDevice, the user data stays. HasSavedLogin remains true, so the offline
        // login still works.
        Client.Token = null;
        SetSecret("token", null);
        if (forgetDevice)
        {
            // Keys not in this list survive, such as server, front_state, nfce_config,
            // scale_config, pix_enabled and suspended sales. LoadState then reloads those.
            foreach (var key in new[] { "user_id", "user_name", "email", "memberships", "company_id", "company_name",
                "branch_id", "branch_name", "terminal_id", "terminal_name", "cash_session_id", "permissions", "administrator",
                "offline_email", "offline_salt", "offline_hash" })
                Set(key, null);
            LoadState();
        }
    }

    /// <summary>
    /// Garante a existência local da <b>empresa</b> e da <b>filial</b> escolhidas no Central
    /// Gestão. O cadastro é mantido pelo Central Gestão; o registro local é apenas de referência.
    /// </summary>
    private void EnsureLocalEstablishment()
    {
        // Upserts keep the company and branch rows present for local tables that refer to them. An
        // existing row only gets its names updated.
        using var cx = database.Open();
        Sql.Run(cx, null,
            """
            INSERT INTO companies(id, legal_name, trade_name, document_cnpj, state, is_active, created_at)
            VALUES($id, $n, $n, '', '', 1, $now) ON CONFLICT(id) DO UPDATE SET legal_name=$n, trade_name=$n
            """,
            ("$id", CompanyId!), ("$n", CompanyName ?? CompanyId!), ("$now", Now));
        Sql.Run(cx, null,
            """
            INSERT INTO branches(id, company_id, code, name, document_cnpj, state, is_active, created_at)
            VALUES($id, $c, '', $n, '', '', 1, $now) ON CONFLICT(id) DO UPDATE SET name=$n
            """,
            ("$id", BranchId!), ("$c", CompanyId!), ("$n", BranchName ?? BranchId!), ("$now", Now));
    }

    /// <summary>Indisponibilidade do Central Gestão (sem rede) versus recusa real (senha, permissão).</summary>
    private async Task<T> Remote<T>(Func<Task<T>> action)
    {
        // Fails before any network call once a 401 was seen, so the screen must collect the
        // password first.
        if (NeedsPassword) throw new ErpException("O acesso ao Central Gestão venceu. Digite sua senha para continuar.", 401);
        try
        {
            var result = await action();
            // Any completed call shows the server is reachable.
            Online = true;
            return result;
        }
        catch (ErpOfflineException) { Online = false; throw; }
        catch (ErpException e) when (e.IsUnauthorized)
        {
            // A 401 means the server did answer, so Online stays true while NeedsPassword blocks
            // later calls.
            Online = true;
            NeedsPassword = true;
            throw new ErpException("O acesso ao Central Gestão venceu. Digite sua senha para continuar.", 401);
        }
    }

    // ------------------------------------------------------------------ caixa

    /// <summary>
    /// Confere as credenciais de um gerente/coordenador para autorizar uma operação sensível
    /// (desconto alto, sangria, suprimento, fechamento) e devolve o token de quem autorizou.
    /// </summary>
    public async Task<string> AuthorizeSupervisorAsync(string email, string password, string? otpCode, string permission, CancellationToken ct = default)
    {
        // Needs the operator's company and branch, because the supervisor's token is switched into
        // that same context.
        RequireContext();
        // A separate client, so the supervisor login never replaces the operator's token on
        // Client. It is disposed on return.
        using var supervisor = new ErpClient(Client.BaseUrl);
        var login = await supervisor.LoginAsync(email, password, otpCode, ct);
        // When OTP is needed, this throws status 428, with a message saying whether the code was
        // wrong or missing.
        if (login.OtpRequired) throw new ErpException(login.OtpInvalid ? "Código de verificação inválido." : "Informe o código de verificação do gerente.", 428);
        var token = await supervisor.SwitchContextAsync(CompanyId!, BranchId!, login.Token, ct);
        var (permissions, admin) = await supervisor.PermissionsAsync(token, ct);
        // The permission is checked with the supervisor's token in the operator's branch. The
        // returned token travels with the operation it authorizes, as in RecordSale's
        // authorizationToken.
        if (!admin && !permissions.Contains(permission))
            throw new ErpException("Este usuário também não tem permissão para autorizar esta operação.", 403);
        return token;
    }

    /// <summary>
    /// Pergunta ao Central Gestão o estado do caixa deste computador e guarda a resposta.
    /// </summary>
    public async Task<Erp.ErpFrontState> RefreshCashSessionAsync(CancellationToken ct = default)
    {
        // TerminalId is not required here, because this call is what obtains it.
        if (CompanyId is null || BranchId is null) throw new InvalidOperationException("Entre no sistema e escolha a empresa e a filial.");
        var state = await Remote(() => Client.FrontStateAsync(DeviceId, DeviceName, ct));
        ApplyFront(state);
        return state;
    }

    public async Task OpenCashAsync(decimal openingBalance, CancellationToken ct = default)
    {
        if (CompanyId is null || BranchId is null) throw new InvalidOperationException("Entre no sistema e escolha a empresa e a filial.");
        // Zero is accepted as an opening float; only negative values are refused.
        if (openingBalance < 0) throw new ArgumentException("O fundo de troco não pode ser negativo.");
        await Remote(() => Client.FrontOpenAsync(DeviceId, DeviceName, openingBalance, ct));
        // The server's front state, not the open call's reply, decides CashSessionId.
        await RefreshCashSessionAsync(ct);
        if (CashSessionId is null)
            // Resposta sem erro, mas sem caixa aberto para este computador.
            throw new ErpException("O Central Gestão não confirmou a abertura do caixa.", 0);
    }

    /// <summary>Sangria (dinheiro sai do caixa) ou suprimento (dinheiro entra), ambos com autorização do gerente.</summary>
    public async Task CashMovementAsync(bool withdrawal, decimal amount, string reason, string? supervisorToken = null, CancellationToken ct = default)
    {
        if (CashSessionId is null) throw new InvalidOperationException("Abra o caixa primeiro.");
        if (amount <= 0) throw new ArgumentException("Informe um valor maior que zero.");
        if (string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("Informe o motivo.");
        // A fresh key per call, so each call of this method is a separate movement for the server.
        var key = "mov_" + Guid.NewGuid().ToString("N");
        await Remote(async () =>
        {
            await Client.FrontMovementAsync(CashSessionId, withdrawal ? "SANGRIA" : "SUPRIMENTO",
                amount, reason.Trim(), key, supervisorToken, ct);
            return true;
        });
    }

    /// <summary>Último resultado de fechamento feito neste computador (resumo para impressão).</summary>
    public System.Text.Json.JsonElement? LastCloseReport
    {
        get
        {
            // Written by CloseCashAsync after a successful close, and kept until the next one.
            var raw = Get("last_close_report");
            if (raw is null) return null;
            // Clone lets the element be used after this parse's document is no longer referenced.
            return System.Text.Json.JsonDocument.Parse(raw).RootElement.Clone();
        }
    }

    /// <summary>Pede o resumo de um caixa (o atual ou um já fechado) ao Central Gestão.</summary>
    public async Task<System.Text.Json.JsonElement> SessionReportAsync(string sessionId, CancellationToken ct = default)
        => await Remote(() => Client.FrontReportAsync(sessionId, ct));

    /// <summary>
    /// Counts pending sales of one session. CloseCashAsync uses it to block the close.
    /// </summary>
    public int PendingCountForSession(string? sessionId = null)
    {
        using var cx = database.Open();
        // Defaults to the open session. With none open, it compares against an empty string.
        return Convert.ToInt32(Sql.Value(cx, null,
            "SELECT COUNT(*) FROM erp_sales WHERE status='PENDING' AND session_id=$s", ("$s", sessionId ?? CashSessionId ?? "")));
    }

    /// <param name="tenders">Total recebido (já descontado o troco) por forma de pagamento.</param>
    /// <returns>Dados para imprimir o comprovante de fechamento.</returns>
    public async Task<(string receipt, System.Text.Json.JsonElement report)> CloseCashAsync(
        IReadOnlyList<ErpClosingTender> tenders, string? notes = null, string? supervisorToken = null, CancellationToken ct = default)
    {
        if (CashSessionId is null) throw new InvalidOperationException("Não há caixa aberto por você neste computador.");
        // Conferência só vale se TUDO que foi vendido já foi enviado.
        await SendPendingAsync(ct);
        // Counted after the send attempt. Sales that failed to send, for example offline, block
        // the close, while REJECTED ones are not counted.
        if (PendingCountForSession() > 0)
            throw new InvalidOperationException("Ainda há vendas deste caixa que não chegaram ao Central Gestão. " +
                "Conecte a internet e envie as vendas antes de fechar.");

        // One tender per method in ClosingOrder. Methods the operator left out are sent as zero,
        // and tenders with a method outside ClosingOrder are left out.
        var all = ErpPaymentMethods.ClosingOrder
            .Select(m => tenders.FirstOrDefault(t => t.Method == m) ?? new ErpClosingTender(m, 0, 0)).ToList();

        // A chave do fechamento fica salva junto com o caixa: se a resposta se perder, o
        // fechamento pode ser refeito sem o servidor criar outro nem o mesmo ser feito em dobro.
        var session = CashSessionId!;
        // Reuses a key left by an earlier failed close of this session. A new key is made only on
        // the first try.
        var key = Get("closing_key:" + session) ?? "close_" + Guid.NewGuid().ToString("N");
        Set("closing_key:" + session, key);

        var (receipt, report) = await Remote(() => Client.FrontCloseAsync(session, all, notes, key, supervisorToken, ct));
        // Stored before the session is cleared, so LastCloseReport can reprint it.
        Set("last_close_report", report.GetRawText());
        // The key is removed only after success, so a failed close keeps it for the retry.
        Set("closing_key:" + session, null);
        CashSessionId = null; Set("cash_session_id", null);
        return (receipt, report);
    }

    // ------------------------------------------------------------------ catálogo

    public sealed record CatalogInfo(int Products, long SyncedAt);

    public CatalogInfo? LocalCatalogInfo()
    {
        // Without a chosen company and branch there is nothing to count, so it returns null.
        if (CompanyId is null || BranchId is null) return null;
        using var cx = database.Open();
        var count = Convert.ToInt32(Sql.Value(cx, null,
            "SELECT COUNT(*) FROM catalog_products WHERE company_id=$c AND branch_id=$b", ("$c", CompanyId), ("$b", BranchId)));
        var at = Get($"catalog_synced_at:{CompanyId}:{BranchId}");
        // SyncedAt is 0 when the catalog was never synced or the stored value does not parse.
        return new CatalogInfo(count, long.TryParse(at, out var t) ? t : 0);
    }

    /// <summary>
    /// Baixa o catálogo completo desta filial e substitui o local. Um produto que deixou de
    /// existir no ERP não aparece mais no caixa; preço e código de barras atualizam juntos
    /// (um preço novo nunca convive com o código antigo).
    /// </summary>
    public async Task<int> SyncCatalogAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        if (CompanyId is null || BranchId is null) throw new InvalidOperationException("Escolha a empresa e a filial.");

        var all = new List<System.Text.Json.JsonElement>();
        var page = 1;
        int pages;
        // Pages of 500. Each answer's totalPages decides whether another page is fetched.
        do
        {
            var (items, totalPages) = await Remote(() => Client.CatalogPageAsync(page, 500, ct));
            all.AddRange(items);
            pages = totalPages;
            progress?.Report($"Recebendo produtos do Central Gestão... página {page} de {pages}");
            page++;
        } while (page <= pages);

        // All pages are downloaded before the local tables are touched, so a failure during
        // download leaves the old catalog intact.
        using var db = database.Open();
        // Deletes and inserts share one transaction, so other readers see either the old catalog
        // or the whole new one.
        using var tx = db.BeginTransaction();

        // Prices and barcodes are deleted before products, child rows first.
        Sql.Run(db, tx, "DELETE FROM catalog_prices WHERE company_id=$c AND branch_id=$b", ("$c", CompanyId), ("$b", BranchId));
        Sql.Run(db, tx, "DELETE FROM catalog_barcodes WHERE company_id=$c AND branch_id=$b", ("$c", CompanyId), ("$b", BranchId));
        Sql.Run(db, tx, "DELETE FROM catalog_products WHERE company_id=$c AND branch_id=$b", ("$c", CompanyId), ("$b", BranchId));

        // One timestamp for every row and for catalog_synced_at.
        var now = Now;
        foreach (var p in all)
        {
            var id = Json.Text(p, "id");
            var unit = (Json.Str(p, "unit") ?? "UN").ToUpperInvariant();
            var weighable = Json.Bool(p, "weighable");
            // Reais to cents, with halves away from zero: a price of 4.995 gives 499.5, stored as
            // 500.
            var priceCents = (long)decimal.Round(Json.Dec(p, "price") * 100, 0, MidpointRounding.AwayFromZero);

            // A product without a positive price is stored as blocked, so SearchProducts hides it
            // and ResolveItem refuses it.
            Sql.Run(db, tx,
                """
                INSERT INTO catalog_products(id, company_id, branch_id, description, short_description, section, primary_unit,
                    is_weighed, allow_fractional, is_blocked, requires_batch_expiry, info_stock_quantity, created_at, updated_at)
                VALUES($id,$c,$b,$d,$sd,$sec,$u,$w,$f,$blk,0,$st,$now,$now)
                """,
                ("$id", id), ("$c", CompanyId), ("$b", BranchId),
                ("$d", Json.Text(p, "description")), ("$sd", (object?)Json.Str(p, "short_description") ?? DBNull.Value),
                ("$sec", Json.Str(p, "section") ?? "Geral"), ("$u", unit),
                ("$w", weighable ? 1 : 0), ("$f", Json.Bool(p, "allows_fraction") ? 1 : 0),
                ("$blk", priceCents <= 0 ? 1 : 0), ("$st", (double)Json.Dec(p, "stock")), ("$now", now));

            // Only priced products get a price row. The version PROMOCAO marks that the server
            // sent a promotional_price.
            if (priceCents > 0)
                Sql.Run(db, tx,
                    """
                    INSERT INTO catalog_prices(id, product_id, company_id, branch_id, unit, price_cents, min_quantity, valid_from, valid_until, price_table_version, is_active)
                    VALUES($id,$p,$c,$b,$u,$cents,1,0,0,$ver,1)
                    """,
                    ("$id", $"{CompanyId}:{BranchId}:{id}"), ("$p", id), ("$c", CompanyId), ("$b", BranchId),
                    ("$u", unit), ("$cents", priceCents), ("$ver", Json.Str(p, "promotional_price") is null ? "ERP" : "PROMOCAO"));

            // ON CONFLICT DO NOTHING: when two products share a code in one branch, the first
            // product inserted keeps it.
            void Barcode(string code, decimal factor, bool plu)
            {
                Sql.Run(db, tx,
                    """
                    INSERT INTO catalog_barcodes(barcode, product_id, company_id, branch_id, unit, multiplier, is_plu)
                    VALUES($bar,$p,$c,$b,$u,$m,$plu) ON CONFLICT(barcode, company_id, branch_id) DO NOTHING
                    """,
                    ("$bar", code), ("$p", id), ("$c", CompanyId), ("$b", BranchId), ("$u", unit), ("$m", (double)factor), ("$plu", plu ? 1 : 0));
            }

            // Each barcode sells its packaging. The factor defaults to 1 when it is missing or not
            // positive.
            foreach (var b in Json.Arr(p, "barcodes"))
            {
                var code = Json.Text(b, "barcode").Trim();
                if (code.Length > 0) Barcode(code, Json.Dec(b, "factor") > 0 ? Json.Dec(b, "factor") : 1, false);
            }
            // Internal codes are stored under a "COD:" prefix in upper case, so they cannot
            // collide with real barcodes.
            if (Json.Str(p, "code_internal") is { Length: > 0 } internalCode)
                Barcode("COD:" + internalCode.Trim().ToUpperInvariant(), 1, false);
            // Scale codes of weighable products get "BAL:" plus the code without leading zeros:
            // "00123" becomes BAL:123 and "000" becomes BAL:0. ResolveItem strips label codes the
            // same way.
            if (weighable && Json.Str(p, "scale_code") is { Length: > 0 } scaleCode)
            {
                var digits = scaleCode.Trim().TrimStart('0');
                Barcode("BAL:" + (digits.Length > 0 ? digits : "0"), 1, true);
            }
        }

        // Committed before catalog_synced_at is written, so a failed commit leaves the old sync
        // time.
        tx.Commit();
        Set($"catalog_synced_at:{CompanyId}:{BranchId}", now.ToString(CultureInfo.InvariantCulture));
        progress?.Report($"{all.Count} produtos atualizados.");
        return all.Count;
    }

    /// <summary>Produto do catálogo local com o preço efetivo que entra na venda.</summary>
    private (string id, string desc, string section, string unit, bool weighed, bool fractional, long priceCents, bool blocked)? Product(SqliteConnection db, string id)
    {
        // The effective price is the first active price row, or 0 when there is none.
        using var cmd = Sql.Cmd(db, null,
            """
            SELECT p.id, p.description, p.section, p.primary_unit, p.is_weighed, p.allow_fractional, p.is_blocked,
                   COALESCE((SELECT price_cents FROM catalog_prices pr WHERE pr.product_id=p.id AND pr.company_id=p.company_id AND pr.branch_id=p.branch_id AND pr.is_active=1 LIMIT 1),0)
            FROM catalog_products p WHERE p.id=$id AND p.company_id=$c AND p.branch_id=$b
            """, ("$id", id), ("$c", CompanyId), ("$b", BranchId));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // The tuple order differs from the column order: priceCents is column 7 and blocked is
        // column 6.
        return (r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3),
            r.GetInt64(4) == 1, r.GetInt64(5) == 1, r.GetInt64(7), r.GetInt64(6) == 1);
    }

    /// <summary>
    /// Resolve o texto digitado, bipado ou codificado na etiqueta da balança em um item.
    /// Aceita: EAN-13 comercial, código do ERP, código da balança (PLU),
    /// e etiquetas de balança (prefixo 2, código + peso/valor, dígito verificador EAN).
    /// </summary>
    public ErpResolvedItem ResolveItem(string input, decimal quantity = 1m)
    {
        if (CompanyId is null || BranchId is null) throw new InvalidOperationException("Escolha a empresa e a filial.");
        // Null input becomes empty and is refused on the next line.
        var code = (input ?? "").Trim();
        if (code.Length == 0) throw new ArgumentException("Digite ou passe o código do produto.");
        if (quantity <= 0) throw new ArgumentException("A quantidade precisa ser maior que zero.");

        using var db = database.Open();

        // Exact match in catalog_barcodes for this company and branch. It returns the multiplier
        // through factor, which stays 1 when nothing is found.
        string? CatalogByBarcode(string barcode, out decimal factor)
        {
            factor = 1;
            using var cmd = Sql.Cmd(db, null,
                "SELECT product_id, multiplier FROM catalog_barcodes WHERE barcode=$b AND company_id=$c AND branch_id=$br",
                ("$b", barcode), ("$c", CompanyId), ("$br", BranchId));
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            factor = (decimal)r.GetDouble(1);
            return r.GetString(0);
        }

        // Lookup order is an exact barcode first, then a scale label, then "COD:" and "BAL:"
        // codes, then the product id (handed back by the product search when it shows no code).
        var productId = CatalogByBarcode(code, out var factor);
        string? scaleInfo = null;
        // Códigos por código de barras vendem a EMBALAGEM: o multiplicador converte em
        // unidade do produto (caixa com 12 lata = 12 unidades no estoque).
        var needed = quantity * factor;

        // Etiqueta de balança: <prefixo><código><valor> (EAN-13, 13 dígitos).
        if (productId is null && Scale is { Enabled: true } scale && code.Length == 13 && code.All(char.IsDigit)
            && code.StartsWith(scale.Prefix, StringComparison.Ordinal))
        {
            // With CheckDigit on, a label must pass the EAN-13 check. With it off, the last digit
            // is ignored.
            if (scale.CheckDigit && !Ean13Ok(code)) throw new ArgumentException("Etiqueta de balança com dígito verificador inválido. Passe de novo ou digite o código.");
            // Example with prefix "2", CodeDigits 5 and ValueDigits 6: label 2001230012502 gives
            // code 00123 and value 001250, which is 1250.
            var plu = code.Substring(scale.Prefix.Length, scale.CodeDigits);
            var value = long.Parse(code.Substring(scale.Prefix.Length + scale.CodeDigits, scale.ValueDigits), CultureInfo.InvariantCulture);
            // The code is looked up without leading zeros, as SyncCatalogAsync stores it, so 00123
            // finds BAL:123.
            var digits = plu.TrimStart('0');
            productId = CatalogByBarcode("BAL:" + (digits.Length > 0 ? digits : "0"), out _)
                ?? throw new KeyNotFoundException($"Nenhum produto pesável com o código {plu} na balança. Cadastre o produto como pesável no Central Gestão e informe o código da balança.");

            var product = Product(db, productId) ?? throw new KeyNotFoundException("Produto da etiqueta não encontrado.");
            if (product.priceCents <= 0) throw new InvalidOperationException($"O produto {product.desc} está sem preço de venda.");
            // Checked after the product lookup, so an unknown code is reported before a zero
            // value.
            if (value <= 0) throw new ArgumentException("A etiqueta veio com peso/valor zero.");

            decimal weight;
            if (scale.ValueIsWeight)
            {
                // Weight labels carry grams: 1250 becomes 1.250 kg.
                weight = Math.Round(value / 1000m, 3, MidpointRounding.AwayFromZero);
                scaleInfo = $"Peso da etiqueta: {weight:N3} kg";
            }
            else
            {
                // Price labels carry cents: 1250 is R$ 12.50. At 1000 cents per kg, the weight is
                // 12.50 / 10.00 = 1.250 kg, rounded to three decimals.
                var total = value / 100m;
                weight = Math.Round(total / (product.priceCents / 100m), 3, MidpointRounding.AwayFromZero);
                scaleInfo = $"Valor da etiqueta: R$ {total:N2} ({weight:N3} kg)";
            }

            // The label path returns early, with weighed and fractional set. quantity multiplies
            // the label weight, and no barcode factor is applied.
            return new ErpResolvedItem(product.id, product.desc, product.section, product.unit,
                weight * quantity, product.priceCents, true, true, code, scaleInfo);
        }

        if (productId is null)
        {
            var trimmed = code.TrimStart('0');
            // Fallbacks in order: internal code, then scale code with leading zeros trimmed, then
            // the text itself as a product id.
            productId = CatalogByBarcode("COD:" + code.ToUpperInvariant(), out _)
                ?? CatalogByBarcode("BAL:" + (trimmed.Length > 0 ? trimmed : "0"), out _)
                ?? Product(db, code)?.id;
        }

        if (productId is null) throw new KeyNotFoundException($"Produto com o código {code} não encontrado. Confira o código ou atualize os produtos.");

        var row = Product(db, productId) ?? throw new KeyNotFoundException($"Produto com o código {code} não encontrado.");
        // Blocked and unpriced products are refused even when a barcode found them.
        if (row.blocked || row.priceCents <= 0) throw new InvalidOperationException($"O produto {row.desc} está sem preço de venda no Central Gestão.");
        // Whole units only for products that are neither fractional nor weighed. Two boxes with
        // factor 12 give 24 and pass; 1.5 is refused.
        if (!(row.fractional || row.weighed) && decimal.Truncate(needed) != needed)
            throw new ArgumentException($"O produto {row.desc} não aceita quantidade fracionada.");

        // The quantity already includes the barcode multiplier, and a weighed product is always
        // treated as fractional.
        return new ErpResolvedItem(row.id, row.desc, row.section, row.unit, needed,
            row.priceCents, row.weighed, row.fractional || row.weighed, code, scaleInfo);
    }

    private static bool Ean13Ok(string code)
    {
        if (code.Length != 13 || !code.All(char.IsDigit)) return false;
        // Weights 1 and 3 alternate from index 0. For 200000100000 the sum is 3, so the check
        // digit must be 7.
        var sum = Enumerable.Range(0, 12).Sum(i => (code[i] - '0') * (i % 2 == 1 ? 3 : 1));
        return (10 - sum % 10) % 10 == code[12] - '0';
    }

    /// <summary>Busca no catálogo local para a tela de produtos.</summary>
    public List<(string id, string desc, string unit, long priceCents, string? barcode)> SearchProducts(string text, int limit = 60)
    {
        if (CompanyId is null || BranchId is null) return [];
        using var db = database.Open();
        // Wildcards typed by the user are removed. Empty text becomes "%%", which lists every
        // unblocked product up to limit.
        var like = "%" + (text ?? "").Trim().Replace("%", "").Replace("_", "") + "%";
        // The shown code skips BAL: codes and prefers a real barcode over a COD: one, since the
        // false comparison sorts first.
        using var cmd = Sql.Cmd(db, null,
            """
            SELECT p.id, p.description, p.primary_unit,
                   COALESCE((SELECT price_cents FROM catalog_prices pr WHERE pr.product_id=p.id AND pr.company_id=p.company_id AND pr.branch_id=p.branch_id LIMIT 1),0),
                   (SELECT barcode FROM catalog_barcodes cb WHERE cb.product_id=p.id AND cb.company_id=p.company_id AND cb.branch_id=p.branch_id
                      AND cb.barcode NOT LIKE 'BAL:%' ORDER BY (cb.barcode LIKE 'COD:%'), cb.barcode LIMIT 1)
            FROM catalog_products p
            WHERE p.company_id=$c AND p.branch_id=$b AND p.is_blocked=0
              AND (p.description LIKE $q OR EXISTS(SELECT 1 FROM catalog_barcodes x WHERE x.product_id=p.id AND x.company_id=p.company_id AND x.branch_id=p.branch_id AND x.barcode LIKE $q))
            ORDER BY p.description LIMIT $n
            """, ("$c", CompanyId), ("$b", BranchId), ("$q", like), ("$n", limit));
        using var r = cmd.ExecuteReader();
        var list = new List<(string id, string desc, string unit, long priceCents, string? barcode)>();
        while (r.Read()) list.Add((r.GetString(0), r.GetString(1), r.GetString(2), r.GetInt64(3), r.IsDBNull(4) ? null : r.GetString(4)));
        // A COD: code is shown without its prefix. ResolveItem finds it again by putting COD: back
        // in front.
        return [.. list.Select(l => l.barcode is { } b && b.StartsWith("COD:", StringComparison.Ordinal) ? l with { barcode = b[4..] } : l)];
    }

    // ------------------------------------------------------------------ venda

    public CurrentSale StartSale()
        => new(Guid.NewGuid().ToString("N"), TerminalId ?? "", CompanyId ?? "", BranchId ?? "", CashSessionId ?? "", UserId ?? "", UserName ?? "",
               null, null, [], 0, SaleStatus.OPEN, Now, Now);

    public SaleItemLine AddItem(CurrentSale sale, string input, decimal quantity = 1m)
    {
        if (sale.Status != SaleStatus.OPEN) throw new InvalidOperationException("A venda não está aberta.");
        var resolved = ResolveItem(input, quantity);
        // Sequence is the count plus one, cancelled lines included, so sequences stay unique
        // within a sale.
        var line = new SaleItemLine(
            sale.Items.Count + 1, resolved.ProductId, resolved.Description, resolved.Section, resolved.Unit,
            resolved.Quantity, resolved.UnitPriceCents, 0, LineGrossCents(resolved.Quantity, resolved.UnitPriceCents),
            resolved.CodeUsed, resolved.IsWeighed, false, null, null);
        sale.Items.Add(line);
        return line;
    }

    public SaleItemLine ChangeQuantity(CurrentSale sale, int sequence, decimal quantity)
    {
        // Only active lines can be changed. A cancelled line with the same sequence is skipped.
        var idx = sale.Items.FindIndex(i => i.Sequence == sequence && !i.IsCancelled);
        if (idx < 0) throw new KeyNotFoundException("Item não encontrado na venda.");
        if (quantity <= 0) throw new ArgumentException("A quantidade precisa ser maior que zero.");
        var line = sale.Items[idx];
        // Quantidade fracionada só vale para produto fracionado ou pesável.
        using (var db = database.Open())
        {
            // A product no longer in the local catalog skips the fraction check.
            var product = Product(db, line.ProductId);
            if (product is not null && !product.Value.fractional && !product.Value.weighed && decimal.Truncate(quantity) != quantity)
                throw new ArgumentException($"O produto {line.Description} não aceita quantidade fracionada.");
        }
        // The line discount is capped at the new gross. A 300-cent discount on a line reduced to
        // 250 cents becomes 250, leaving a line total of 0.
        var discount = Math.Min(line.DiscountCents, LineGrossCents(quantity, line.UnitPriceCents));
        var updated = line with { Quantity = quantity, DiscountCents = discount, TotalCents = LineGrossCents(quantity, line.UnitPriceCents) - discount };
        sale.Items[idx] = updated;
        return updated;
    }

    public SaleItemLine CancelItem(CurrentSale sale, int sequence, string reason)
    {
        var idx = sale.Items.FindIndex(i => i.Sequence == sequence && !i.IsCancelled);
        if (idx < 0) throw new KeyNotFoundException("Item não encontrado ou já cancelado.");
        // The line stays in the sale, marked cancelled with the operator, so it keeps its sequence
        // number.
        var updated = sale.Items[idx] with { IsCancelled = true, CancelReason = reason, CancelledByUserId = UserId };
        sale.Items[idx] = updated;
        return updated;
    }

    public void SetGeneralDiscount(CurrentSale sale, long discountCents)
    {
        if (discountCents < 0) throw new ArgumentException("Desconto inválido.");
        // Subtotal of the active lines after their own discounts.
        var subtotal = sale.Items.Where(i => !i.IsCancelled).Sum(i => LineGrossCents(i.Quantity, i.UnitPriceCents) - i.DiscountCents);
        // The discount must leave at least one cent to pay.
        if (discountCents >= subtotal) throw new ArgumentException("O desconto não pode ser igual ou maior que o total da venda.");
        // Assigned through reflection on the property rather than a direct assignment.
        typeof(CurrentSale).GetProperty(nameof(CurrentSale.GeneralDiscountCents))!.SetValue(sale, discountCents);
    }

    /// <summary>
    /// Halves away from zero: 1.235 kg at 899 cents is 1110.265, giving 1110 cents; 0.5 kg at 999
    /// is 499.5, giving 500.
    /// </summary>
    public static long LineGrossCents(decimal quantity, long unitPriceCents) => (long)decimal.Round(quantity * unitPriceCents, 0, MidpointRounding.AwayFromZero);

    /// <summary>Linhas líquidas (item e desconto total na linha, com a parte do desconto geral).</summary>
    private static List<(SaleItemLine line, decimal discount)> ErpLines(CurrentSale sale)
    {
        var actives = sale.Items.Where(i => !i.IsCancelled).ToList();
        if (actives.Count == 0) return [];

        // Values are in reais, each line's gross rounded to cents as the screen and receipt show it.
        var gross = actives.Select(l => LineGrossCents(l.Quantity, l.UnitPriceCents) / 100m).ToList();
        var lineDiscounts = actives.Select(l => l.DiscountCents / 100m).ToList();
        var general = sale.GeneralDiscountCents / 100m;
        // Net base for the proportional split of the general discount.
        var netTotal = gross.Zip(lineDiscounts, (g, d) => g - d).Sum();

        var lines = new List<(SaleItemLine, decimal)>();
        var allocated = 0m;
        for (var i = 0; i < actives.Count; i++)
        {
            var share = 0m;
            // Example: lines of 10.00 and 5.00 with a general discount of 1.00. The first line
            // gets 1.00 × 10 / 15 = 0.666…, rounded up to 0.67. The last line gets the rest, 0.33.
            if (general > 0 && netTotal > 0)
                share = i == actives.Count - 1 ? general - allocated : decimal.Round(general * (gross[i] - lineDiscounts[i]) / netTotal, 2, MidpointRounding.ToPositiveInfinity);
            // Shares round up and never exceed what is left of their line or of the discount, so the
            // last line's rest fits it; only a discount over the lines leaves allocated short.
            share = Math.Min(share, Math.Min(gross[i] - lineDiscounts[i], general - allocated));
            // Running sum that the last line's share is computed from.
            allocated += share;
            lines.Add((actives[i], lineDiscounts[i] + share));
        }
        // Reached when the general discount exceeds the lines' net, so total, payload and receipt
        // all fail rather than show a negative line.
        if (allocated < general) throw new InvalidOperationException("Desconto maior que o valor dos itens.");
        return lines;
    }

    public static long TotalCents(CurrentSale sale)
    {
        // Each line carries its own discount plus its share of the general one.
        var lines = ErpLines(sale);
        // The total is the gross of the active lines, each rounded to cents, minus all line and
        // general discounts.
        return (long)decimal.Round((lines.Sum(l => LineGrossCents(l.line.Quantity, l.line.UnitPriceCents) / 100m) - lines.Sum(l => l.discount)) * 100, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Line and general discounts together, in cents. With the example above this gives 100.
    /// </summary>
    public static long DiscountCents(CurrentSale sale)
        => (long)decimal.Round(ErpLines(sale).Sum(l => l.discount) * 100, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Valida os pagamentos antes da venda: precisa cobrir o total, troco só em dinheiro,
    /// crediário/vale exigem cliente. Retorna o troco em centavos.
    /// </summary>
    public static long ValidatePayments(long totalCents, IReadOnlyList<ErpPayment> payments, ErpCustomer? customer)
    {
        if (payments.Count == 0) throw new InvalidOperationException("Informe a forma de pagamento.");
        if (payments.Any(p => p.AmountCents <= 0)) throw new InvalidOperationException("Pagamento precisa ter valor positivo.");
        var given = payments.Sum(p => p.AmountCents);
        // Example: a total of 4550 with 5000 given leaves change of 450.
        if (given < totalCents) throw new InvalidOperationException($"Falta receber R$ {(totalCents - given) / 100m:N2}.");
        var change = given - totalCents;
        var cash = payments.Where(p => p.Method == ErpPaymentMethods.Cash).Sum(p => p.AmountCents);
        // Change has to fit inside the cash paid. Card 3000 plus cash 2000 for 4550 leaves 450
        // change and is allowed. Card 5000 alone leaves 450 change with no cash and is refused.
        if (change > cash) throw new InvalidOperationException("Só pagamento em dinheiro pode ter troco. Ajuste os valores.");
        var onAccount = payments.Any(p => p.Method == ErpPaymentMethods.OnAccount);
        var voucher = payments.Any(p => p.Method == ErpPaymentMethods.Voucher);
        // On-account and voucher are refused together, whatever the amounts.
        if (onAccount && voucher) throw new InvalidOperationException("Não combine crediário e vale na mesma venda.");
        if ((onAccount || voucher) && customer is null)
            throw new InvalidOperationException((voucher ? "Vale exige cliente cadastrado" : "Venda no crediário exige cliente cadastrado") + " (F5).");
        return change;
    }

    private JsonElement BuildPayload(CurrentSale sale, string key, IReadOnlyList<ErpPayment> payments, ErpCustomer? customer)
    {
        // Amounts go to the server in reais, quantities with three decimals, one entry per active
        // line with its share of the general discount.
        var payload = new Dictionary<string, object?>
        {
            ["terminal_id"] = TerminalId,
            ["session_id"] = CashSessionId,
            ["idempotency_key"] = key,
            ["client_sale_uuid"] = key,
            ["items"] = ErpLines(sale).Select(l => new Dictionary<string, object?>
            {
                ["product_id"] = l.line.ProductId,
                ["quantity"] = decimal.Round(l.line.Quantity, 3),
                ["unit_price"] = l.line.UnitPriceCents / 100m,
                ["discount_amount"] = decimal.Round(l.discount, 2),
            }).ToList(),
            ["payments"] = payments.Select(p =>
            {
                var d = new Dictionary<string, object?>
                {
                    ["payment_method"] = p.Method, ["amount"] = p.AmountCents / 100m,
                };
                // Links the payment to a Pix charge made by CreatePixAsync.
                if (p.PixChargeId is not null) d["pix_charge_id"] = p.PixChargeId;
                return d;
            }).ToList(),
        };
        if (customer is not null) payload["customer_id"] = customer.Id;
        // Serialized once. RecordSale stores its raw text, which is posted unchanged on every send
        // attempt.
        return System.Text.Json.JsonSerializer.SerializeToElement(payload);
    }

    /// <param name="consumerDoc">
    /// CPF/CNPJ do consumidor para a NFC-e; a emissão usa este valor quando ele existir.
    /// </param>
    public string RecordSale(
        CurrentSale sale,
        IReadOnlyList<ErpPayment> payments,
        ErpCustomer? customer,
        string? consumerDoc,
        bool wantNfce,
        string? authorizationToken = null)
    {
        RequireContext();
        // A session must be open on this computer, besides the full context checked just above.
        if (CashSessionId is null) throw new InvalidOperationException("Abra o caixa antes de vender.");
        if (sale.Status != SaleStatus.OPEN) throw new InvalidOperationException("A venda não está aberta.");
        if (sale.ActiveItemCount == 0) throw new InvalidOperationException("A venda não tem itens.");

        var total = TotalCents(sale);
        // The change computed here goes into the row and onto the receipt.
        var change = ValidatePayments(total, payments, customer); // só valida a regra; a divida/vale é lançada pelo ERP

        // Derived from the sale id, so every resend of this row carries the same key and the
        // server can recognize a repeat. CreatePixAsync builds its reference from the same text.
        var key = "pdvcaixa_" + sale.Id;
        var payload = BuildPayload(sale, key, payments, customer);
        // The receipt is built now and stored as JSON, so it can be printed whatever happens to
        // the later send.
        var receipt = System.Text.Json.JsonSerializer.Serialize(new
        {
            number = sale.Id.Substring(0, 8).ToUpperInvariant(),
            company = CompanyName,
            branch = BranchName,
            terminal = TerminalName,
            operator_name = UserName,
            customer = customer?.Display,
            consumer_doc = consumerDoc,
            at = clock.GetLocalNow().ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            items = ErpLines(sale).Select(l => new
            {
                description = l.line.Description,
                quantity = l.line.Quantity,
                unit = l.line.Unit,
                unit_price = l.line.UnitPriceCents / 100m,
                discount = l.discount,
                total = LineGrossCents(l.line.Quantity, l.line.UnitPriceCents) / 100m - l.discount,
            }),
            payments = payments.Select(p => new
            {
                method = ErpPaymentMethods.Label(p.Method),
                amount = p.AmountCents / 100m,
            }),
            total = total / 100m,
            discount = DiscountCents(sale) / 100m,
            change = change / 100m,
        });

        using var cx = database.Open();
        // local_id is the sale id and the primary key, so recording the same sale twice fails on
        // the insert.
        Sql.Run(cx, null,
            """
            INSERT INTO erp_sales(local_id, idempotency_key, company_id, branch_id, terminal_id, session_id, user_id, total_cents, change_cents,
                payload, receipt, auth_token, status, created_at, consumer_doc, want_nfce)
            VALUES($id,$key,$c,$b,$t,$s,$u,$tot,$chg,$p,$r,$auth,'PENDING',$now,$doc,$nfce)
            """,
            ("$id", sale.Id), ("$key", key), ("$c", CompanyId!), ("$b", BranchId!), ("$t", TerminalId!), ("$s", CashSessionId!),
            ("$u", UserId!), ("$tot", total), ("$chg", change), ("$p", payload.GetRawText()), ("$r", receipt),
            // Token de quem autorizou: sai junto com a venda quando ela for enviada.
            ("$auth", authorizationToken is null ? DBNull.Value : (object)protector.Protect(authorizationToken)),
            ("$now", Now), ("$doc", (object?)OnlyDigits(consumerDoc) ?? DBNull.Value),
            ("$nfce", wantNfce ? 1 : 0));
        // Set only after the insert succeeded. If the insert throws, the sale stays OPEN and can
        // be recorded again.
        typeof(CurrentSale).GetProperty(nameof(CurrentSale.Status))!.SetValue(sale, SaleStatus.COMPLETED);
        return sale.Id;
    }

    private static string? OnlyDigits(string? value)
    {
        // Keeps only digits: "123.456.789-09" gives "12345678909". A value with no digits gives
        // null.
        var digits = new string((value ?? "").Where(char.IsDigit).ToArray());
        return digits.Length == 0 ? null : digits;
    }

    /// <summary>
    /// Reads one row by id through ListQueue, whatever its status.
    /// </summary>
    public ErpQueuedSale? QueuedSale(string localId) => ListQueue(limit: 1, localId: localId).FirstOrDefault();

    /// <summary>
    /// Newest first. A null filter is switched off by the "$x IS NULL OR" pattern in the query.
    /// </summary>
    public List<ErpQueuedSale> ListQueue(string? status = null, int limit = 200, string? localId = null)
    {
        using var cx = database.Open();
        using var cmd = Sql.Cmd(cx, null,
            """
            SELECT local_id, idempotency_key, total_cents, status, server_id, sale_number, last_error, attempts, created_at,
                   want_nfce, nfce_status, nfce_id, nfce_error, receipt
            FROM erp_sales WHERE ($st IS NULL OR status=$st) AND ($id IS NULL OR local_id=$id)
            ORDER BY created_at DESC LIMIT $n
            """, ("$st", (object?)status ?? DBNull.Value), ("$id", (object?)localId ?? DBNull.Value), ("$n", limit));
        using var r = cmd.ExecuteReader();
        var list = new List<ErpQueuedSale>();
        while (r.Read())
            list.Add(new ErpQueuedSale(r.GetString(0), r.GetString(1), r.GetInt64(2), r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4), r.IsDBNull(5) ? null : r.GetInt64(5),
                r.IsDBNull(6) ? null : r.GetString(6), r.GetInt32(7), r.GetInt64(8), r.GetInt64(9) == 1,
                r.IsDBNull(10) ? null : r.GetString(10), r.IsDBNull(11) ? null : r.GetString(11),
                r.IsDBNull(12) ? null : r.GetString(12), r.GetString(13)));
        return list;
    }
    public int PendingCount()
    {
        using var cx = database.Open();
        // Counts all pending sales of every company and branch, unlike the send loop, which only
        // sends the current pair.
        return Convert.ToInt32(Sql.Value(cx, null, "SELECT COUNT(*) FROM erp_sales WHERE status='PENDING'"));
    }

    /// <summary>Envia apenas a venda informada.</summary>
    public async Task<ErpSaleOutcome> SendSaleAsync(string localId, CancellationToken ct = default)
    {
        // Reuses the locked send with one id. A sale that is not pending, or that belongs to
        // another company or branch, yields the "not found" outcome.
        var result = (await SendAsync(localId, ct)).FirstOrDefault(o => o.LocalId == localId);
        return result ?? new ErpSaleOutcome(localId, false, false, null, null, "Venda não encontrada na fila.");
    }

    /// <summary>
    /// Envia as vendas pendentes na ordem de data. Uma rejeição definitiva (HTTP 4xx) marca
    /// só aquela venda; erro de rede interrompe a rodada. Chamadas simultâneas esperam a vez.
    /// </summary>
    public async Task<List<ErpSaleOutcome>> SendPendingAsync(CancellationToken ct = default)
        => await SendAsync(null, ct);

    private async Task<List<ErpSaleOutcome>> SendAsync(string? onlyLocalId, CancellationToken ct)
    {
        // Waits for any running send. Cancellation while waiting throws without touching the
        // queue.
        await sendLock.WaitAsync(ct);
        try
        {
            return await SendLockedAsync(onlyLocalId, ct);
        }
        finally { sendLock.Release(); }
    }

    /// <summary>
    /// Reads a batch, posts each sale in turn, and updates erp_sales from each answer. A general
    /// run then issues pending NFC-e.
    /// </summary>
    private async Task<List<ErpSaleOutcome>> SendLockedAsync(string? onlyLocalId, CancellationToken ct)
    {
        var batch = new List<(string localId, string key, JsonElement payload, string? authToken)>();
        using (var cx = database.Open())
        {
            // Oldest first, at most 100 per run, limited to the current company and branch.
            using var cmd = Sql.Cmd(cx, null,
                """
                SELECT local_id, idempotency_key, payload, auth_token FROM erp_sales
                WHERE status='PENDING' AND ($id IS NULL OR local_id=$id) AND company_id=$c AND branch_id=$b
                ORDER BY created_at LIMIT 100
                """, ("$id", (object?)onlyLocalId ?? DBNull.Value), ("$c", CompanyId ?? ""), ("$b", BranchId ?? ""));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                string? authToken = null;
                // An authorization token that cannot be unprotected is sent as no token.
                if (!r.IsDBNull(3)) try { authToken = protector.Unprotect(r.GetString(3)); } catch { }
                // Payloads are read fully and the reader closed before the network loop starts.
                batch.Add((r.GetString(0), r.GetString(1), JsonDocument.Parse(r.GetString(2)).RootElement.Clone(), authToken));
            }
        }

        var outcomes = new List<ErpSaleOutcome>();
        if (batch.Count == 0) return outcomes;
        // Checked only when there is something to send, so an empty queue never throws here.
        if (NeedsPassword) throw new ErpException("O acesso ao Central Gestão venceu. Digite sua senha para continuar.", 401);

        foreach (var item in batch)
        {
            int status;
            JsonElement body;
            try
            {
                (status, body) = await Client.CreateSaleAsync(item.payload, item.authToken, ct);
                Online = true;
            }
            catch (ErpOfflineException ex)
            {
                Online = false;
                // Only the sale being sent gets an attempt counted. It and all later ones in the
                // batch are reported as failed, and the loop stops.
                MarkAttempt([item.localId], ex.Message);
                outcomes.AddRange(batch.SkipWhile(b => b.localId != item.localId).Select(b => new ErpSaleOutcome(b.localId, false, false, null, null, ex.Message)));
                break;
            }

            // A 401 without a supervisor token means the operator's own access expired. The sale
            // stays PENDING and the whole run ends.
            if (status == 401 && item.authToken is null)
            {
                NeedsPassword = true;
                MarkAttempt([item.localId], "Acesso vencido.");
                throw new ErpException("O acesso ao Central Gestão venceu. Digite sua senha para continuar.", 401);
            }

            // Success needs a 2xx status, success=true and a non-empty id or sale_id.
            if (status is >= 200 and < 300 && Json.Bool(body, "success"))
            {
                var serverId = Json.Str(body, "id") ?? Json.Str(body, "sale_id");
                if (serverId is { Length: > 0 })
                {
                    var number = Json.Has(body, "sale_number") ? Json.Long(body, "sale_number") : (long?)null;
                    using var cx = database.Open();
                    // The PENDING condition keeps a row already changed elsewhere from being
                    // overwritten. auth_token is erased once the sale is synced.
                    Sql.Run(cx, null,
                        "UPDATE erp_sales SET status='SYNCED', server_id=$sid, sale_number=$n, synced_at=$now, last_error=NULL, auth_token=NULL," +
                        "    attempts=attempts+1 WHERE local_id=$id AND status='PENDING'",
                        ("$sid", serverId), ("$n", (object?)number ?? DBNull.Value), ("$now", Now), ("$id", item.localId));
                    outcomes.Add(new ErpSaleOutcome(item.localId, true, false, serverId, number, null));
                    continue;
                }
            }

            // A 401 here carried a supervisor token, so it is that authorization that expired.
            var error = status == 401
                ? "A autorização do gerente venceu. Refaça a venda com nova autorização."
                : ErpClient.Error(body, status);
            // Status 5xx or 0 is treated as temporary: the sale stays PENDING for the next run.
            if (status >= 500 || status == 0)
            {
                MarkAttempt([item.localId], error);
                outcomes.Add(new ErpSaleOutcome(item.localId, false, false, null, null, error));
            }
            else
            {
                // Every other status, including a 2xx without success and id, is final. The row
                // stays REJECTED until RetryRejected or DiscardRejected.
                using var cx = database.Open();
                Sql.Run(cx, null,
                    "UPDATE erp_sales SET status='REJECTED', last_error=$e, attempts=attempts+1 WHERE local_id=$id AND status='PENDING'",
                    ("$e", error), ("$id", item.localId));
                outcomes.Add(new ErpSaleOutcome(item.localId, false, true, null, null, error));
            }
        }

        // NFC-e das vendas já enviadas que pediram nota, só no envio geral.
        if (onlyLocalId is null) await IssuePendingNfceAsync(ct);
        return outcomes;
    }

    private void MarkAttempt(IEnumerable<string> ids, string error)
    {
        using var cx = database.Open();
        foreach (var id in ids)
            Sql.Run(cx, null, "UPDATE erp_sales SET attempts=attempts+1, last_error=$e WHERE local_id=$id AND status='PENDING'", ("$e", error), ("$id", id));
    }

    /// <summary>
    /// Puts a rejected sale back in the queue with the same payload and key.
    /// </summary>
    public void RetryRejected(string localId)
    {
        using var cx = database.Open();
        Sql.Run(cx, null, "UPDATE erp_sales SET status='PENDING' WHERE local_id=$id AND status='REJECTED'", ("$id", localId));
    }

    /// <summary>
    /// Deletes the sale locally. Only rejected sales can be removed this way.
    /// </summary>
    public void DiscardRejected(string localId)
    {
        using var cx = database.Open();
        Sql.Run(cx, null, "DELETE FROM erp_sales WHERE local_id=$id AND status='REJECTED'", ("$id", localId));
    }

    /// <summary>
    /// Both flags of the stored config must be true.
    /// </summary>
    public bool NfceAvailable => NfceConfig is { Configured: true, CanIssue: true };

    /// <summary>
    /// Emite a NFC-e de uma venda já enviada ao ERP. A venda segue válida mesmo se a NFC-e
    /// não for emitida na hora.
    /// </summary>
    public async Task<ErpNfceDocument> IssueNfceAsync(string localId, string? consumerDoc = null, CancellationToken ct = default)
    {
        var sale = QueuedSale(localId) ?? throw new KeyNotFoundException("Venda não encontrada.");
        // An NFC-e needs the server's sale id, so unsent or rejected sales are refused.
        if (sale.Status != "SYNCED" || sale.ServerId is null)
            throw new InvalidOperationException("A venda ainda não chegou ao Central Gestão. A NFC-e será emitida quando ela for enviada.");

        // Já existe NFC-e desta venda? Não emite de novo (a SEFAZ rejeitaria por duplicidade):
        // devolve a situação dela.
        if (sale.NfceId is not null && sale.NfceStatus is not "ERROR" and not "REJECTED" and not "DENIED")
        {
            // A note that exists and has not failed is only refreshed from the server, never
            // issued again.
            var existing = await Remote(() => Client.NfceDocumentAsync(sale.NfceId, ct));
            SaveNfce(localId, existing.Status, existing.Id, existing.IsAuthorized ? null : existing.Message);
            return existing;
        }

        // A document passed here wins over the one saved with the sale.
        var doc = consumerDoc;
        if (doc is null)
        {
            using var cx = database.Open();
            doc = Sql.Value(cx, null, "SELECT consumer_doc FROM erp_sales WHERE local_id=$id", ("$id", localId)) as string;
        }

        try
        {
            var (id, situation) = await Remote(() => Client.IssueNfceRawAsync(sale.ServerId, doc, ct));
            // Saved right after issuing, so the note id is kept even if the follow-up query fails.
            SaveNfce(localId, string.IsNullOrEmpty(situation) ? "PENDING" : situation, id, null);
            var issued = await Remote(() => Client.NfceDocumentAsync(id, ct));
            // The authoritative status is read back from the server after issuing. Any message is
            // kept only when the note is not authorized.
            SaveNfce(localId, issued.Status, issued.Id, issued.IsAuthorized ? null : issued.Message);
            return issued;
        }
        catch (ErpException e) when (!e.IsUnauthorized)
        {
            // Se já tinha uma NFC-e anterior, não sobrescreve a situação real dela pela falha
            // desta tentativa.
            var latest = QueuedSale(localId);
            // With no earlier note, the sale gets ERROR. Otherwise the earlier id and status stay
            // and only the error text changes.
            if (latest?.NfceId is null) SaveNfce(localId, "ERROR", null, e.Message);
            else SaveNfce(localId, latest.NfceStatus ?? "PENDING", latest.NfceId, e.Message);
            throw;
        }
    }

    private void SaveNfce(string localId, string status, string? id, string? error)
    {
        using var cx = database.Open();
        // COALESCE keeps the stored note id when null is passed. Status and error are always
        // overwritten.
        Sql.Run(cx, null,
            "UPDATE erp_sales SET nfce_status=$s, nfce_id=COALESCE($id,nfce_id), nfce_error=$e WHERE local_id=$l",
            ("$s", status), ("$id", (object?)id ?? DBNull.Value), ("$e", (object?)error ?? DBNull.Value), ("$l", localId));
    }

    private async Task IssuePendingNfceAsync(CancellationToken ct)
    {
        // Skipped when NFC-e cannot be issued or the last call found the server offline.
        if (!NfceAvailable || !Online) return;
        List<string> ids;
        using (var cx = database.Open())
        {
            // Only synced sales of this company and branch that want a note and have no NFC-e
            // state yet, the 20 oldest.
            using var cmd = Sql.Cmd(cx, null,
                "SELECT local_id FROM erp_sales WHERE status='SYNCED' AND want_nfce=1 AND nfce_status IS NULL AND company_id=$c AND branch_id=$b ORDER BY created_at LIMIT 20",
                ("$c", CompanyId ?? ""), ("$b", BranchId ?? ""));
            using var r = cmd.ExecuteReader();
            ids = [];
            while (r.Read()) ids.Add(r.GetString(0));
        }
        foreach (var id in ids)
        {
            // Offline and unauthorized errors end the round. Any other error moves on to the next
            // sale.
            try { await IssueNfceAsync(id, null, ct); }
            catch (ErpOfflineException) { return; }
            catch (ErpException e) when (e.IsUnauthorized) { return; }
            catch (Exception) { /* fica para a próxima */ }
        }
    }

    // ------------------------------------------------------------------ cancelar venda

    /// <summary>A venda já foi cancelada?</summary>
    public bool IsCancelled(string localId)
    {
        using var cx = database.Open();
        // cancelled_at is an INTEGER column, so a set value comes back as long. NULL or a missing
        // row gives false.
        return Sql.Value(cx, null, "SELECT cancelled_at FROM erp_sales WHERE local_id=$id", ("$id", localId)) is long;
    }

    /// <summary>
    /// Cancela uma venda já enviada ao ERP. Com NFC-e autorizada ou em contingência, a NFC-e
    /// é cancelada na SEFAZ PRIMEIRO e o ERP só é cancelado se a SEFAZ aceitar — assim nunca
    /// fica nota válida para uma venda inexistente.
    /// </summary>
    public async Task CancelSaleAsync(string localId, string reason, bool refundConfirmed, string? token = null, CancellationToken ct = default)
    {
        var sale = QueuedSale(localId) ?? throw new KeyNotFoundException("Venda não encontrada.");
        if (sale.Status != "SYNCED" || sale.ServerId is null)
            throw new InvalidOperationException("Só dá para cancelar venda que já chegou ao Central Gestão.");
        // A sale already marked cancelled locally is refused before any server call.
        if (IsCancelled(localId)) throw new InvalidOperationException("Esta venda já foi cancelada.");
        reason = (reason ?? "").Trim();
        // The reason is counted after trimming. Fewer than 15 characters is refused before any
        // server call.
        if (reason.Length < 15)
            throw new ArgumentException("Descreva o motivo do cancelamento com pelo menos 15 letras (exigência da SEFAZ).");

        // Only an authorized or contingency note is cancelled first. Other note states go straight
        // to the ERP cancel.
        if (sale.NfceId is not null && sale.NfceStatus is "AUTHORIZED" or "CONTINGENCY")
        {
            var nfce = await Remote(() => Client.NfceActionAsync(sale.NfceId, "cancel", reason, token, ct));
            // The note's new state is saved whether or not the cancel worked.
            SaveNfce(localId, nfce.Status, nfce.Id, nfce.Status == "CANCELLED" ? null : nfce.Message);
            // Stops before the ERP is touched, so the sale and its note stay valid together.
            if (nfce.Status != "CANCELLED")
                throw new ErpException($"A NFC-e não foi cancelada: {nfce.Message ?? nfce.StatusLabel}. A venda continua registrada.", 0);
        }

        await Remote(async () =>
        {
            // The supervisor token, if any, goes with the cancel request.
            await Client.CancelServerSaleAsync(sale.ServerId!, reason, refundConfirmed, null, token, ct);
            return true;
        });

        // Marked locally only after both remote steps succeeded. A failure leaves the sale
        // uncancelled, so the cancel can be tried again.
        using var cx = database.Open();
        Sql.Run(cx, null, "UPDATE erp_sales SET cancelled_at=$now, cancel_reason=$r WHERE local_id=$id",
            ("$now", Now), ("$r", reason), ("$id", localId));
    }

    /// <summary>Marca se a venda deve ter NFC-e emitida no próximo envio.</summary>
    public void MarkNfceWanted(string localId, bool wanted)
    {
        using var cx = database.Open();
        // Only matters for the automatic issue while nfce_status is still null.
        Sql.Run(cx, null, "UPDATE erp_sales SET want_nfce=$w WHERE local_id=$id", ("$w", wanted ? 1 : 0), ("$id", localId));
    }

    // ------------------------------------------------------------------ vendas suspensas

    private string SuspendedKey => $"suspended:{CompanyId}:{BranchId}:{TerminalId}";

    /// <summary>
    /// Summary row for the suspended-sales screen. Json holds the full stored entry.
    /// </summary>
    public sealed record SuspendedSale(string Id, string At, int Items, long TotalCents, string? Customer, string Json);

    /// <summary>
    /// Stored form in erp_kv: lines with their sequences and cancel flags, the general discount,
    /// the consumer document and the customer.
    /// </summary>
    private sealed record SuspendedData(string Id, string At, List<SaleItemLine> Items, long GeneralDiscountCents, string? ConsumerDoc, ErpCustomer? Customer);

    /// <summary>
    /// Suspended sales are kept per company, branch and terminal, so another till's list is not
    /// shown here.
    /// </summary>
    public List<SuspendedSale> ListSuspended()
    {
        var data = System.Text.Json.JsonSerializer.Deserialize<List<SuspendedData>>(Get(SuspendedKey) ?? "[]") ?? [];
        return data.Select(x =>
        {
            // A throwaway sale is built only to compute the total through TotalCents.
            var sale = StartSale();
            sale.Items.AddRange(x.Items);
            typeof(CurrentSale).GetProperty(nameof(CurrentSale.GeneralDiscountCents))!.SetValue(sale, x.GeneralDiscountCents);
            // The item count leaves out cancelled lines.
            return new SuspendedSale(x.Id, x.At, x.Items.Count(i => !i.IsCancelled), TotalCents(sale),
                x.Customer?.Display ?? x.ConsumerDoc, System.Text.Json.JsonSerializer.Serialize(x));
        }).ToList();
    }

    public void Suspend(CurrentSale sale, ErpCustomer? customer, string? consumerDoc)
    {
        // A sale whose lines are all cancelled cannot be suspended.
        if (sale.ActiveItemCount == 0) throw new InvalidOperationException("Não há itens para suspender.");
        var data = System.Text.Json.JsonSerializer.Deserialize<List<SuspendedData>>(Get(SuspendedKey) ?? "[]") ?? [];
        // Newest first. The time is local, formatted as day/month hour:minute for display.
        data.Insert(0, new SuspendedData(sale.Id, clock.GetLocalNow().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture),
            [.. sale.Items], sale.GeneralDiscountCents, consumerDoc, customer));
        // The whole list is rewritten on each change.
        Set(SuspendedKey, System.Text.Json.JsonSerializer.Serialize(data));
        // Marking the sale SUSPENDED stops AddItem and RecordSale from using it.
        typeof(CurrentSale).GetProperty(nameof(CurrentSale.Status))!.SetValue(sale, SaleStatus.SUSPENDED);
    }

    /// <summary>Tira a venda da lista (para operar nela). A tela decide o que fazer com a atual.</summary>
    public (CurrentSale sale, ErpCustomer? customer, string? consumerDoc) Resume(string id)
    {
        var data = System.Text.Json.JsonSerializer.Deserialize<List<SuspendedData>>(Get(SuspendedKey) ?? "[]") ?? [];
        var item = data.FirstOrDefault(x => x.Id == id) ?? throw new KeyNotFoundException("Venda suspensa não encontrada.");
        // Removed before the sale is rebuilt, so a resumed sale leaves the list even if the screen
        // then drops it.
        data.Remove(item);
        Set(SuspendedKey, System.Text.Json.JsonSerializer.Serialize(data));

        // A new sale id is issued, so the resumed sale gets a fresh idempotency key when it is
        // recorded.
        var sale = StartSale();
        foreach (var line in item.Items.Where(i => !i.IsCancelled))
            sale.Items.Add(line with { Sequence = sale.Items.Count + 1 });
        // Cancelled lines were dropped and the rest renumbered from 1, then the stored general
        // discount is put back.
        typeof(CurrentSale).GetProperty(nameof(CurrentSale.GeneralDiscountCents))!.SetValue(sale, item.GeneralDiscountCents);
        return (sale, item.Customer, item.ConsumerDoc);
    }

    // ------------------------------------------------------------------ Pix

    public async Task<ErpPixCharge> CreatePixAsync(long amountCents, string saleLocalId, CancellationToken ct = default)
        => await Remote(() => Client.CreatePixChargeAsync(amountCents / 100m, "pdvcaixa_" + saleLocalId, ct));

    /// <summary>
    /// Goes through Remote, so an offline or expired session is reported the same way as for the
    /// other server calls.
    /// </summary>
    public async Task<ErpPixCharge> PixStatusAsync(string chargeId, CancellationToken ct = default)
        => await Remote(() => Client.PixChargeAsync(chargeId, ct));

    /// <summary>
    /// The callback returns true only because Remote needs a result type.
    /// </summary>
    public async Task CancelPixAsync(string chargeId, CancellationToken ct = default)
        => await Remote(async () => { await Client.CancelPixChargeAsync(chargeId, ct); return true; });

    // ------------------------------------------------------------------ clientes

    public async Task<List<ErpCustomer>> SearchCustomersAsync(string text, CancellationToken ct = default)
        => await Remote(() => Client.SearchCustomersAsync(text, 30, ct));
}
