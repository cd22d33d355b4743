/*
 * Wraps the backend's JSON HTTP API for the cash terminal. It covers login and branch context,
 * terminal and cash-session lifecycle, catalog, customers, sale upload, NFC-e fiscal documents and
 * PIX charges. Almost every endpoint goes through Call, which sends via SendRaw and turns HTTP
 * errors and success:false bodies into ErpException. Network failures, timeouts and gateway
 * statuses become ErpOfflineException instead. The bearer token comes from a per-call token
 * argument or, when that is null, from the shared Token property, which this class never assigns.
 * Callers must store the token returned by LoginAsync or SwitchContextAsync themselves.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace BridaLin.Core.Erp;

/// <summary>Cliente do Caixa Front: autentica o colaborador pela empresa selecionada, abre/fecha o mesmo CaixaSessao do /pos/caixa do ERP e importa o catálogo e o setup do terminal.</summary>
public sealed class ErpClient : IDisposable
{
    public const string DefaultServer = "https://pos-backend.example";

    /// <summary>
    /// One HttpClient serves every request from this instance, so its timeout and User-Agent apply
    /// to every endpoint method below.
    /// </summary>
    private readonly HttpClient http;
    public string BaseUrl { get; }
    /// <summary>
    /// Read by SendRaw whenever a method passes a null token, and always by NfceDanfePdfAsync.
    /// Nothing here writes it.
    /// </summary>
    public string? Token { get; set; }

    public ErpClient(string baseUrl, HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        // The address is validated and normalized before any request, so an invalid or non-HTTPS
        // server fails at construction rather than on first use.
        BaseUrl = NormalizeServer(baseUrl);
        // With disposeHandler false, a handler supplied by the caller stays usable after Dispose.
        // The caller still owns it and must dispose it.
        http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // A timeout surfaces from SendRaw as ErpOfflineException, not as a cancellation. The
        // default is 25 seconds.
        http.Timeout = timeout ?? TimeSpan.FromSeconds(25);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("BridaLinCaixa/1.0");
    }

    public static string NormalizeServer(string? value)
    {
        // Null becomes empty, which Uri.TryCreate rejects, so a missing address ends in the same
        // ArgumentException as a malformed one.
        value = (value ?? "").Trim().TrimEnd('/');
        // Addresses carrying user credentials or a query string are refused, because request paths
        // are later appended to the result by plain string concatenation.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query))
            throw new ArgumentException("Endereço do servidor inválido.");
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp))
            throw new ArgumentException("O servidor precisa usar HTTPS.");
        // GetLeftPart(Path) drops any fragment. Uri restores a slash on an empty path, so a
        // host-only address comes back as host plus "/", and the final TrimEnd removes it again.
        // Paths beginning with "/api/..." can then be appended directly.
        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    public void Dispose() => http.Dispose();

    private async Task<(int Status, JsonElement Body)> SendRaw(HttpMethod method, string path, object? body, string? token,
        CancellationToken ct)
    {
        // The full URL is BaseUrl plus the path, and path already carries any escaped segments and
        // query string.
        using var request = new HttpRequestMessage(method, BaseUrl + path);
        // A null token falls back to Token. An empty string is not null, so passing "" suppresses
        // the Authorization header even when Token is set.
        var bearer = token ?? Token;
        if (!string.IsNullOrEmpty(bearer))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        HttpResponseMessage response;
        try
        {
            // SendAsync buffers the whole response by default, so the body is read within the same
            // timeout window.
            response = await http.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            // DNS, connection and TLS failures arrive as HttpRequestException and are reported as
            // offline rather than as a refusal.
            throw new ErpOfflineException("Sem conexão com o Central Gestão.", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new ErpOfflineException("O Central Gestão não respondeu a tempo.", ex);
        }

        using (response)
        {
            // The body is read as text whatever the status, so error bodies from 4xx responses are
            // still available to ErrorText.
            var text = await response.Content.ReadAsStringAsync(ct);
            JsonElement document;
            try
            {
                // Clone detaches the element from the parsed document so it can outlive this
                // method and the document can be disposed. An empty or whitespace body yields a
                // default element (ValueKind Undefined), not an exception.
                using var parsed = string.IsNullOrWhiteSpace(text) ? null : JsonDocument.Parse(text);
                document = parsed is null ? default : parsed.RootElement.Clone();
            }
            catch (JsonException)
            {
                // A non-JSON body on a 5xx status, such as a proxy HTML error page, is treated as
                // an outage. Non-JSON on any lower status is a protocol error and carries that
                // status.
                if ((int)response.StatusCode >= 500)
                    throw new ErpOfflineException("O Central Gestão está indisponível no momento.");
                throw new ErpException("Resposta inválida do Central Gestão.", (int)response.StatusCode);
            }

            // Gateway statuses 502, 503 and 504 count as offline even with a valid JSON body. A
            // 500 or 501 is returned to the caller, and Call then raises ErpException from it.
            if ((int)response.StatusCode is >= 502 and <= 504)
                throw new ErpOfflineException("O Central Gestão está indisponível no momento.");
            // The status is returned unchecked. Callers using SendRaw directly, such as LoginAsync
            // and PingAsync, decide what counts as failure.
            return ((int)response.StatusCode, document);
        }
    }

    /// <summary>
    /// Builds a user-facing message from an error body. It tries "error", then "message", then
    /// "detail", which may be a string or an object with its own "error" or "message". Any other
    /// body shape falls back to a text chosen by status.
    /// </summary>
    private static string ErrorText(JsonElement body, int status)
    {
        if (body.ValueKind == JsonValueKind.Object)
        {
            var text = Json.Str(body, "error") ?? Json.Str(body, "message");
            if (Json.Has(body, "detail"))
            {
                var detail = body.GetProperty("detail");
                // ??= keeps a top-level error or message if one was found, so "detail" is
                // consulted only when both are absent. For example, {"detail":"Caixa fechado"}
                // yields "Caixa fechado".
                text ??= detail.ValueKind == JsonValueKind.Object
                    ? Json.Str(detail, "error") ?? Json.Str(detail, "message")
                    : detail.ValueKind == JsonValueKind.String ? detail.GetString() : null;
            }
            // A blank message counts as none, so a body like {"error":" "} on a 404 still yields
            // the 404 text.
            if (!string.IsNullOrWhiteSpace(text)) return text!;
        }

        // Status 0, used when a throw is not tied to a real HTTP response, falls into the generic
        // branch with "código 0".
        return status switch
        {
            401 => "Sessão expirada. Entre novamente com sua senha.",
            403 => "Seu usuário não tem permissão para esta operação.",
            404 => "Registro não encontrado no Central Gestão.",
            _ => $"O Central Gestão recusou a operação (código {status})."
        };
    }

    /// <summary>
    /// Shared path for JSON endpoints: any status of 400 or above throws with ErrorText's message.
    /// Otherwise the parsed body is returned, which may be a default element when the response was
    /// empty.
    /// </summary>
    private async Task<JsonElement> Call(HttpMethod method, string path, object? body = null, string? token = null,
        CancellationToken ct = default, bool allowFalse = false)
    {
        var (status, json) = await SendRaw(method, path, body, token, ct);
        if (status >= 400)
            throw new ErpException(ErrorText(json, status), status);
        // A 2xx body with "success": false is also a failure unless allowFalse is set. A body
        // without a "success" key passes, as does any non-object body.
        if (!allowFalse && json.ValueKind == JsonValueKind.Object && Json.Has(json, "success") && !Json.Bool(json, "success"))
            throw new ErpException(ErrorText(json, status), status);
        return json;
    }

    /// <summary>Disponibilidade do servidor sem exigir sessão (GET /api/health).</summary>
    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        try
        {
            // The empty token keeps a stored session token off the health check. A 401 there
            // simply yields false, since only status 200 counts as available.
            var (status, _) = await SendRaw(HttpMethod.Get, "/api/health", null, token: "", ct);
            return status == 200;
        }
        catch (ErpOfflineException)
        {
            // Only offline failures are swallowed. A cancellation requested through ct still
            // propagates.
            return false;
        }
    }

    /// <summary>Login do colaborador com e-mail, senha e, se exigido, o código OTP de 6 dígitos.</summary>
    public async Task<ErpLoginResult> LoginAsync(string email, string password, string? otpCode = null, CancellationToken ct = default)
    {
        // A dictionary is used so that "otp_code" can be left out of the JSON entirely when no
        // code is given.
        var payload = new Dictionary<string, object?>
        {
            ["email"] = email.Trim(),
            ["password"] = password
        };
        // The password is sent as typed, while e-mail and OTP code are trimmed.
        if (!string.IsNullOrWhiteSpace(otpCode)) payload["otp_code"] = otpCode.Trim();

        // SendRaw is called directly, not Call, so that a 2xx body with success false and
        // otp_required can be returned as a second-factor prompt instead of being thrown.
        var (status, json) = await SendRaw(HttpMethod.Post, "/api/auth/login", payload, token: "", ct);
        if (status >= 400) throw new ErpException(ErrorText(json, status), status);

        // An OTP prompt is checked before success. A response asking for the code returns without
        // a token, passing along the otp_invalid flag and the server's error or message text.
        if (Json.Bool(json, "otp_required"))
            return new ErpLoginResult(false, true, Json.Bool(json, "otp_invalid"), null, null, Json.Str(json, "error") ?? Json.Str(json, "message"));
        // A 2xx response missing either success or a non-empty token is treated as a refusal and
        // reported through ErrorText.
        if (!Json.Bool(json, "success") || string.IsNullOrEmpty(Json.Str(json, "token")))
            throw new ErpException(ErrorText(json, status), status);

        // The token is returned, not stored. Token stays unchanged until the caller assigns it.
        return new ErpLoginResult(true, false, false, Json.Str(json, "token"), ParseUser(Json.Obj(json, "user")), null);
    }

    private static ErpUser ParseUser(JsonElement u)
    {
        // Each membership pairs a company with one branch. SwitchContextAsync takes the company
        // and branch ids from one of these entries.
        var memberships = Json.Arr(u, "memberships")
            .Select(m => new ErpMembership(Json.Text(m, "company_id"), Json.Text(m, "company_name"),
                Json.Text(m, "branch_id"), Json.Text(m, "branch_name"), Json.Str(m, "branch_code"), Json.Str(m, "role_name")))
            .ToList();
        return new ErpUser(Json.Text(u, "id"), Json.Text(u, "full_name"), Json.Text(u, "email"), memberships,
            Json.Str(u, "active_company_id"), Json.Str(u, "active_branch_id"));
    }

    /// <summary>Renova o JWT escopado na filial da matrícula escolhida.</summary>
    public async Task<string> SwitchContextAsync(string companyId, string branchId, string? token = null, CancellationToken ct = default)
    {
        var json = await Call(HttpMethod.Post, "/api/auth/switch-context",
            new { company_id = companyId, branch_id = branchId }, token, ct);
        // The new token is preferred. Without one, the request's own token or the stored Token is
        // returned as still valid, and only when all three are null does it throw, with status 0.
        return Json.Str(json, "token") ?? token ?? Token ?? throw new ErpException("O Central Gestão não devolveu o acesso da filial.", 0);
    }

    /// <summary>Código/permissões (`resource.action`) do colaborador na filial e se é administrador dela.</summary>
    public async Task<(HashSet<string> Codes, bool Administrator)> PermissionsAsync(string? token = null, CancellationToken ct = default)
    {
        var json = await Call(HttpMethod.Get, "/api/company-access", null, token, ct);
        // JSON null entries give null from GetString and, like empty strings, are dropped. The set
        // also removes duplicates.
        var codes = Json.Arr(json, "permissions").Select(p => p.GetString() ?? "").Where(p => p.Length > 0).ToHashSet();
        return (codes, Json.Bool(json, "administrator"));
    }

    /// <summary>Dados de /api/auth/me da filial ativa.</summary>
    public async Task<JsonElement> MeAsync(CancellationToken ct = default)
    {
        // Returns only the nested "user" object, not the whole response.
        var json = await Call(HttpMethod.Get, "/api/auth/me", null, null, ct);
        return Json.Obj(json, "user");
    }

    // --- Caixa Front: backend de caixa do ERP (/api/pos) --------------------

    /// <summary>Terminais ativos cadastrados na filial ativa.</summary>
    public async Task<List<ErpTerminal>> TerminalsAsync(CancellationToken ct = default)
    {
        // Terminals are read from the setup endpoint, which is called with POST and an empty JSON
        // object as its body.
        var json = await Call(HttpMethod.Post, "/api/pos/setup", new { }, null, ct);
        // Only terminals whose status is exactly "ACTIVE" are kept. The comparison is
        // case-sensitive.
        return Json.Arr(json, "terminals").Select(t => new ErpTerminal(Json.Text(t, "id"), Json.Text(t, "code"),
                Json.Text(t, "name"), Json.Text(t, "status")))
            .Where(t => t.Status == "ACTIVE").ToList();
    }

    /// <summary>Sessão de caixa aberta no terminal (de qualquer operador) ou null se estiver fechado.</summary>
    public async Task<ErpCashSession?> ActiveSessionAsync(string terminalId, CancellationToken ct = default)
    {
        // The terminal id is escaped because it goes into the query string.
        var json = await Call(HttpMethod.Get, "/api/pos/active-session?terminal_id=" + Uri.EscapeDataString(terminalId),
            null, null, ct);
        var session = Json.Obj(json, "active_session");
        // A missing or null "active_session" means the terminal is closed, so the method returns
        // null rather than a record of empty fields.
        if (session.ValueKind != JsonValueKind.Object) return null;
        return new ErpCashSession(
            Json.Text(session, "id"), Json.Text(session, "terminal_id"), Json.Text(session, "user_id"),
            Json.Text(session, "operator_name"), Json.Dec(session, "opening_balance"),
            Json.Str(session, "opened_at"), (int)Json.Long(session, "sales_count"), Json.Dec(session, "sales_total"),
            Json.Bool(session, "is_current_operator"));
    }

    /// <summary>Abre o caixa no terminal já em nome do colaborador logado (user_id vem do backend).</summary>
    public async Task<string> OpenSessionAsync(string terminalId, decimal openingBalance, CancellationToken ct = default)
    {
        var json = await Call(HttpMethod.Post, "/api/pos/open-session",
            new { terminal_id = terminalId, opening_balance = openingBalance }, null, ct);
        // The id is taken from "session_id" first, then from "session.id". If neither is present,
        // the open is reported as unconfirmed with status 0.
        return Json.Str(json, "session_id")
               ?? Json.Str(Json.Obj(json, "session"), "id")
               ?? throw new ErpException("O Central Gestão não confirmou a abertura do caixa.", 0);
    }

    /// <summary>
    /// Posts a cash movement on a legacy session and returns the movement id from the response, or
    /// null when the server sends none.
    /// </summary>
    public async Task<string?> CashMovementAsync(string sessionId, string kind, decimal amount, string reason,
        string? token = null, CancellationToken ct = default)
    {
        var json = await Call(HttpMethod.Post, "/api/pos/cash-movement",
            new { session_id = sessionId, movement_type = kind, amount, reason }, token, ct);
        return Json.Str(json, "id");
    }

    /// <summary>
    /// Converts declared cents to a decimal string with a period separator, whatever the machine
    /// culture. For example, 12345 cents becomes "123.45", where a pt-BR culture would otherwise
    /// produce "123,45".
    /// </summary>
    private static object TendersBody(IEnumerable<ErpClosingTender> tenders) => tenders.Select(t => new
    {
        method = t.Method,
        declared_amount = (t.DeclaredCents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
        receipt_count = t.ReceiptCount
    }).ToList();

    /// <summary>Pré-conferência do fechamento cego.</summary>
    public async Task ClosingPreviewAsync(string companyId, string branchId, string sessionId,
        IEnumerable<ErpClosingTender> tenders, string? token = null, CancellationToken ct = default)
    {
        // The response is discarded. The only outcome is whether Call throws, which happens on an
        // HTTP error or a body with success false.
        await Call(HttpMethod.Post, "/api/pos/closing-preview", new
        {
            session_id = sessionId, company_id = companyId, branch_id = branchId, closing_tenders = TendersBody(tenders)
        }, token, ct);
    }

    public async Task<ErpCloseResult> CloseSessionAsync(string companyId, string branchId, string sessionId,
        IReadOnlyList<ErpClosingTender> tenders, string? notes = null, string? token = null, CancellationToken ct = default)
    {
        // The counted cash is the sum of the cash tenders' cents. For example, two cash entries of
        // 5000 and 2550 cents give 75.50. Non-cash tenders count only in closing_tenders.
        var cash = tenders.Where(t => t.Method == ErpPaymentMethods.Cash).Sum(t => t.DeclaredCents) / 100m;
        // closing_balance_counted is serialized as a JSON number, while each tender's
        // declared_amount goes as a formatted string.
        var json = await Call(HttpMethod.Post, "/api/pos/close-session", new
        {
            session_id = sessionId, company_id = companyId, branch_id = branchId,
            closing_balance_counted = cash, closing_tenders = TendersBody(tenders), notes
        }, token, ct);
        // Fields the server omits fall back differently. The system balance and difference become
        // null, and the counted balance falls back to the locally computed cash.
        return new ErpCloseResult(
            Json.Text(json, "message"),
            Json.Has(json, "closing_balance_system") ? Json.Dec(json, "closing_balance_system") : null,
            Json.Has(json, "closing_balance_counted") ? Json.Dec(json, "closing_balance_counted") : cash,
            Json.Has(json, "cash_difference") ? Json.Dec(json, "cash_difference") : null);
    }

    // --- API oficial do Caixa Front (/api/pdv-caixa/*) ------------------------------------------------

    /// <summary>Estado do terminal, da sessão aberta, das configurações e das permissões do Caixa Front.</summary>
    public async Task<ErpFrontState> FrontStateAsync(string deviceId, string deviceName, CancellationToken ct = default)
    {
        // The device id and name identify this machine to the server, which resolves its terminal
        // from them. No terminal id is sent.
        var json = await Call(HttpMethod.Post, "/api/pdv-caixa/state", new { device_id = deviceId, device_name = deviceName },
            null, ct);
        var t = Json.Obj(json, "terminal");
        var s = Json.Obj(json, "session");
        var settings = Json.Obj(json, "settings");
        var perms = Json.Obj(json, "permissions");
        // Every session field depends on "session" being a JSON object. Without one, the ids and
        // texts are null, the opening balance is 0 and "mine" is false.
        bool hasSession = s.ValueKind == JsonValueKind.Object;
        return new ErpFrontState(
            new ErpTerminal(Json.Text(t, "id"), Json.Text(t, "code"), Json.Text(t, "name"), "ACTIVE"),
            hasSession ? Json.Text(s, "id") : null,
            hasSession ? Json.Str(s, "user_id") : null,
            hasSession ? Json.Str(s, "operator_name") : null,
            hasSession ? Json.Str(s, "opened_at") : null,
            hasSession ? Json.Dec(s, "opening_balance") : 0,
            hasSession && Json.Bool(s, "mine"),
            Json.Bool(settings, "enabled"),
            Json.Dec(settings, "default_opening_balance"),
            (int)Math.Clamp(Json.Long(settings, "report_copies"), 1, 3),
            Json.Bool(perms, "open"), Json.Bool(perms, "close"), Json.Bool(perms, "withdraw"),
            Json.Bool(perms, "supply"), Json.Bool(perms, "audit"));
    }

    /// <summary>Abre o caixa no terminal com o valor inicial informado.</summary>
    public async Task<string> FrontOpenAsync(string deviceId, string deviceName, decimal openingBalance, CancellationToken ct = default)
    {
        // The opening balance is sent as an invariant "0.00" string. For example, 150.5m becomes
        // "150.50".
        var opening = openingBalance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        var json = await Call(HttpMethod.Post, "/api/pdv-caixa/open", new
        {
            device_id = deviceId,
            device_name = deviceName,
            opening_balance = opening
        }, null, ct);
        // Only a top-level "session_id" confirms the open. There is no fallback to a nested
        // session object here.
        return Json.Str(json, "session_id")
               ?? throw new ErpException("O Central Gestão não confirmou a abertura do caixa.", 0);
    }

    /// <summary>Sangria/suprimento idempotente: o mesmo identificador nunca duplica o lançamento em retentativa.</summary>
    public async Task FrontMovementAsync(string sessionId, string kind, decimal amount, string reason,
        string idempotencyKey, string? token = null, CancellationToken ct = default)
    {
        // To avoid a double posting, a retry of the same movement must reuse the same
        // idempotencyKey. A new key per attempt would be treated as a new movement.
        await Call(HttpMethod.Post, "/api/pdv-caixa/movement", new
        {
            session_id = sessionId, type = kind, amount = amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), reason,
            idempotency_key = idempotencyKey
        }, token, ct);
    }

    /// <summary>Fechamento oficial do caixa. O identificador de idempotência protege as retentativas do PDV.</summary>
    public async Task<(string Message, JsonElement Report)> FrontCloseAsync(string sessionId,
        IEnumerable<ErpClosingTender> tenders, string? notes, string idempotencyKey, string? token = null,
        CancellationToken ct = default)
    {
        // Unlike CloseSessionAsync, this sends no counted cash balance and no company or branch.
        // The server works from the session id and the tenders.
        var json = await Call(HttpMethod.Post, "/api/pdv-caixa/close", new
        {
            session_id = sessionId, closing_tenders = TendersBody(tenders), notes, idempotency_key = idempotencyKey
        }, token, ct);
        // The report element is returned as received, for the caller to render or print.
        return (Json.Text(json, "message"), Json.Obj(json, "report"));
    }

    /// <summary>Relatório do turno da sessão informada.</summary>
    public async Task<JsonElement> FrontReportAsync(string sessionId, CancellationToken ct = default)
    {
        // The session id is escaped as a path segment.
        var json = await Call(HttpMethod.Get, "/api/pdv-caixa/sessions/" + Uri.EscapeDataString(sessionId) + "/report",
            null, null, ct);
        return Json.Obj(json, "report");
    }

    /// <summary>Uma página do catálogo detalhado de venda de /api/pos/catalog.</summary>
    public async Task<(List<JsonElement> Products, int TotalPages)> CatalogPageAsync(int page, int limit = 500, CancellationToken ct = default)
    {
        var json = await Call(HttpMethod.Get, $"/api/pos/catalog?page={page}&limit={limit}", null, null, ct);
        // Total pages is never below 1. A missing or zero "total_pages" still reports one page.
        return (Json.Arr(json, "products").ToList(), (int)Math.Max(1, Json.Long(json, "total_pages")));
    }

    /// <summary>Configuração de balança/etiqueta do ERP (/api/pos/scale-config).</summary>
    public async Task<JsonElement> ScaleConfigAsync(CancellationToken ct = default)
    {
        var json = await Call(HttpMethod.Get, "/api/pos/scale-config", null, null, ct);
        return Json.Obj(json, "config");
    }

    // --- Clientes (busca em /api/customers) --

    public async Task<List<ErpCustomer>> SearchCustomersAsync(string query, int limit = 30, CancellationToken ct = default)
    {
        // The search text is trimmed and escaped. The server is asked for active customers only.
        var json = await Call(HttpMethod.Get,
            $"/api/customers?search={Uri.EscapeDataString(query.Trim())}&limit={limit}&status=ACTIVE", null, null, ct);
        // The mobile number is preferred over the landline. The "ACTIVE" filter is applied again
        // locally, with a case-sensitive comparison.
        return Json.Arr(json, "data").Select(c => new ErpCustomer(
                Json.Text(c, "id"), Json.Text(c, "name"), Json.Str(c, "doc_number"),
                Json.Str(c, "cell_phone") ?? Json.Str(c, "phone"), Json.Text(c, "status")))
            .Where(c => c.Status == "ACTIVE").ToList();
    }

    // --- Fila offline: envio em lote e leitura das vendas do terminal --------------------------------

    /// <summary>Envia um lote de vendas, cada uma no formato de POST /api/pos/sales, para /api/pos/sales/batch-sync
    /// e devolve os resultados por venda.</summary>
    public async Task<List<JsonElement>> BatchSyncAsync(IReadOnlyList<JsonElement> sales, CancellationToken ct = default)
    {
        // Each JsonElement is serialized as its own raw JSON, so the sales reach the server
        // exactly as queued. The result list holds whatever per-sale entries the server returns
        // under "results".
        var json = await Call(HttpMethod.Post, "/api/pos/sales/batch-sync", new { sales }, null, ct);
        return Json.Arr(json, "results").ToList();
    }

    /// <summary>POST /api/pos/sales avulso, usado pela fila offline para enviar uma venda detalhada ao Central Gestão.</summary>
    public async Task<(int Status, JsonElement Body)> CreateSaleAsync(JsonElement sale, string? token = null, CancellationToken ct = default)
        => await SendRaw(HttpMethod.Post, "/api/pos/sales", sale, token, ct);

    /// <summary>Mensagem de erro legível a partir do corpo de resposta do Central Gestão.</summary>
    public static string Error(JsonElement body, int status) => ErrorText(body, status);

    /// <summary>
    /// Only the first page of the server's latest sales is fetched. Filtering by terminal happens
    /// locally, so fewer than limit sales may come back.
    /// </summary>
    public async Task<List<ErpServerSale>> RecentSalesAsync(string terminalId, int limit = 100, CancellationToken ct = default)
    {
        // The limit is kept between 1 and 100. For example, a request for 500 asks for 100.
        var json = await Call(HttpMethod.Get, $"/api/pos/sales?limit={Math.Clamp(limit, 1, 100)}&page=1", null, null, ct);
        // The terminal comparison is exact, so sales whose terminal_id differs in any character
        // are dropped.
        return Json.Arr(json, "sales").Where(s => Json.Text(s, "terminal_id") == terminalId).Select(s => new ErpServerSale(
                Json.Text(s, "id"), Json.Long(s, "sale_number"), Json.Text(s, "status"), Json.Dec(s, "grand_total"),
                Json.Text(s, "created_at"), Json.Str(s, "payment_method_summary"),
                Json.Str(s, "fiscal_status"), Json.Str(s, "customer_name")))
            .ToList();
    }

    /// <summary>Cancela no servidor uma venda já sincronizada (POST /api/pos/sales/{id}/cancel).</summary>
    public async Task CancelServerSaleAsync(string saleId, string reason, bool refundConfirmed, string? refundReference = null,
        string? token = null, CancellationToken ct = default)
        => await Call(HttpMethod.Post, "/api/pos/sales/" + Uri.EscapeDataString(saleId) + "/cancel", new
        {
            reason, refund_confirmed = refundConfirmed, refund_reference = refundReference
        }, token, ct);

    // --- NFC-e (Modelo 65) do PDV Central: mesma API usada pelo Nova Venda no ERP --------------------

    /// <summary>Se a unidade tem emissão automática de NFC-e 65 ligada e configurada.</summary>
    public async Task<ErpNfceConfig> NfceConfigAsync(CancellationToken ct = default)
    {
        // Reads the unit's NFC-e settings: whether it is configured, auto-issue, the environment
        // and whether issuing is allowed.
        var json = await Call(HttpMethod.Get, "/api/fiscal/nfce65/pos-config", null, null, ct);
        return new ErpNfceConfig(Json.Bool(json, "configured"), Json.Bool(json, "auto_issue"),
            Json.Text(json, "environment"), Json.Bool(json, "can_issue"));
    }

    /// <summary>Emite a NFC-e da venda já enviada ao ERP por `serverSaleId` (/api/pos/sales). Depende de rede.</summary>
    public async Task<ErpNfceDocument> IssueNfceAsync(string serverSaleId, string? consumerDoc, CancellationToken ct = default)
    {
        // Two requests: issue, then fetch the full document by the returned id. If the second
        // request throws, the exception propagates even though the issue request already
        // succeeded.
        var (id, _) = await IssueNfceRawAsync(serverSaleId, consumerDoc, ct);
        return await NfceDocumentAsync(id, ct);
    }

    /// <summary>Como `IssueNfceAsync`, mas devolve apenas o id do documento e o status bruto da emissão,
    /// sem consultar o documento detalhado.</summary>
    public async Task<(string Id, string Status)> IssueNfceRawAsync(string serverSaleId, string? consumerDoc, CancellationToken ct = default)
    {
        // With no consumer document, the body is an empty JSON object "{}", not null.
        var payload = new Dictionary<string, object?>();
        if (!string.IsNullOrWhiteSpace(consumerDoc)) payload["consumer_doc"] = consumerDoc;
        var json = await Call(HttpMethod.Post, "/api/fiscal/nfce65/sales/" + Uri.EscapeDataString(serverSaleId) + "/issue",
            payload, null, ct);
        // The document id is read from the top level or from "document.id". Without either, the
        // method throws with status 0.
        var id = Json.Str(json, "id") ?? Json.Str(Json.Obj(json, "document"), "id")
            ?? throw new ErpException("O Central Gestão não devolveu a NFC-e.", 0);
        // A missing status is returned as an empty string rather than null.
        return (id, Json.Str(json, "status") ?? "");
    }

    public async Task<ErpNfceDocument> NfceDocumentAsync(string documentId, CancellationToken ct = default)
    {
        var json = await Call(HttpMethod.Get, "/api/fiscal/nfce65/documents/" + Uri.EscapeDataString(documentId), null, null, ct);
        return ParseNfce(Json.Obj(json, "document"));
    }

    /// <summary>
    /// Posts the named action for the document, then re-reads the document so the result reflects
    /// the state after the action.
    /// </summary>
    public async Task<ErpNfceDocument> NfceActionAsync(string documentId, string action, string? reason = null,
        string? token = null, CancellationToken ct = default)
    {
        var path = $"/api/fiscal/nfce65/documents/{Uri.EscapeDataString(documentId)}/{action}";
        // A reason is sent only when given. Otherwise the body is an empty JSON object.
        var body = reason != null ? (object)new { reason } : new { };
        await Call(HttpMethod.Post, path, body, token, ct);
        return await NfceDocumentAsync(documentId, ct);
    }

    public async Task<List<ErpNfceDocument>> NfceListAsync(int limit = 50, CancellationToken ct = default)
    {
        var json = await Call(HttpMethod.Get, $"/api/fiscal/nfce65/documents?limit={limit}", null, null, ct);
        // The list is read from "documents" when that key exists, otherwise from "data".
        return (Json.Has(json, "documents") ? Json.Arr(json, "documents") : Json.Arr(json, "data")).Select(ParseNfce).ToList();
    }

    /// <summary>DANFE NFC-e 80 mm em tira, como o backend entrega (inclui o QR Code oficial).</summary>
    public async Task<byte[]> NfceDanfePdfAsync(string documentId, CancellationToken ct = default)
    {
        // This method bypasses SendRaw because the body is binary, not JSON. It sends no Accept
        // header.
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api/fiscal/nfce65/documents/" + Uri.EscapeDataString(documentId) + "/danfe");
        // Always uses the stored Token. This method has no per-call token argument.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        try
        {
            using var response = await http.SendAsync(request, ct);
            // Any non-success status, 5xx included, becomes ErpException with that status. Only
            // network failures and timeouts are reported as offline.
            if (!response.IsSuccessStatusCode)
                throw new ErpException("Não foi possível baixar o DANFE da NFC-e.", (int)response.StatusCode);
            // The whole file is read into memory and returned as received.
            return await response.Content.ReadAsByteArrayAsync(ct);
        }
        catch (HttpRequestException ex)
        {
            throw new ErpOfflineException("Sem conexão com o Central Gestão.", ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new ErpOfflineException("O Central Gestão não respondeu a tempo.", ex);
        }
    }

    /// <summary>
    /// Maps one document object into a record. Missing optional parts fall back to defaults instead
    /// of throwing.
    /// </summary>
    internal static ErpNfceDocument ParseNfce(JsonElement d)
    {
        var emitterJson = Json.Obj(d, "emitter");
        // The emitter is null when the document has no "emitter" object.
        var emitter = emitterJson.ValueKind == JsonValueKind.Object ? new ErpNfceEmitter(
            Json.Text(emitterJson, "name"), Json.Text(emitterJson, "trade_name"), Json.Text(emitterJson, "cnpj"), Json.Text(emitterJson, "ie"),
            Json.Text(emitterJson, "street"), Json.Text(emitterJson, "number"), Json.Text(emitterJson, "district"),
            Json.Text(emitterJson, "city"), Json.Text(emitterJson, "uf")) : null;
        var totals = Json.Obj(d, "totals");
        var items = Json.Arr(d, "items").Select(i => new ErpNfceItem(
            Json.Text(i, "code"), Json.Text(i, "description"), Json.Text(i, "quantity"), Json.Text(i, "unit"),
            Json.Text(i, "unit_price"), Json.Str(i, "discount") ?? "0.00", Json.Text(i, "total"))).ToList();
        // Payments are kept as pairs of the "tPag" code and the "vPag" value.
        var payments = Json.Arr(d, "payments").Select(p => (Method: Json.Text(p, "tPag"), Value: Json.Dec(p, "vPag"))).ToList();
        var consumerNode = Json.Obj(d, "consumer");
        var consumerDoc = Json.Str(d, "consumer_doc");
        // The top-level consumer_doc wins. Otherwise a non-empty consumer CPF is used, and failing
        // that the consumer CNPJ.
        if (string.IsNullOrWhiteSpace(consumerDoc) && consumerNode.ValueKind == JsonValueKind.Object)
            consumerDoc = Json.Str(consumerNode, "cpf") is { Length: > 0 } cpf ? cpf : Json.Str(consumerNode, "cnpj");
        // Without a "totals" object, ProductsTotal falls back to the document total, while
        // Discount and ApproxTaxes become 0. SaleNumber stays null when the key is absent.
        // StatusLabel falls back to status, IssuedAt to created_at, and TpEmis to "1".
        return new ErpNfceDocument(
            Id: Json.Text(d, "id"),
            Status: Json.Text(d, "status"),
            StatusLabel: Json.Str(d, "status_label") ?? Json.Text(d, "status"),
            Environment: Json.Text(d, "environment"),
            Series: (int)Json.Long(d, "series"),
            Number: Json.Long(d, "number"),
            AccessKey: Json.Text(d, "access_key"),
            Protocol: Json.Str(d, "protocol"),
            AuthorizedAt: Json.Str(d, "authorized_at"),
            IssuedAt: Json.Str(d, "issued_at") ?? Json.Str(d, "created_at"),
            TpEmis: Json.Str(d, "tp_emis") ?? "1",
            Total: Json.Dec(d, "total"),
            ProductsTotal: totals.ValueKind == JsonValueKind.Object ? Json.Dec(totals, "products") : Json.Dec(d, "total"),
            Discount: totals.ValueKind == JsonValueKind.Object ? Json.Dec(totals, "discount") : 0,
            Change: Json.Dec(d, "change"),
            ApproxTaxes: totals.ValueKind == JsonValueKind.Object ? Json.Dec(totals, "approx_taxes") : 0,
            QrCode: Json.Text(d, "qr_code"),
            ConsultUrl: Json.Text(d, "consult_url"),
            ConsumerDoc: consumerDoc,
            ContingencyReason: Json.Str(d, "contingency_reason"),
            Message: Json.Str(d, "xmotivo"),
            Emitter: emitter, Items: items, Payments: payments,
            PosSaleId: Json.Str(d, "pos_sale_id"),
            SaleNumber: Json.Has(d, "sale_number") ? Json.Long(d, "sale_number") : null);
    }

    /// <summary>Se o estabelecimento tem credenciais Mercado Pago PIX configuradas e ativas.</summary>
    public async Task<bool> PixConfiguredAsync(CancellationToken ct = default)
    {
        try
        {
            // allowFalse keeps a body with success false from throwing, so that body is read as
            // "not enabled" instead.
            var json = await Call(HttpMethod.Get, "/api/pix-mp/config", null, null, ct, allowFalse: true);
            // "enabled" is accepted either at the top level or inside a nested "config" object.
            return Json.Bool(json, "enabled") || Json.Bool(Json.Obj(json, "config"), "enabled");
        }
        catch (ErpException)
        {
            // Any ErpException, such as a 403 or 404, is reported as PIX not being configured.
            return false;
        }
    }

    /// <summary>Gera cobrança PIX dinâmica no Mercado Pago (origem POS).</summary>
    public async Task<ErpPixCharge> CreatePixChargeAsync(decimal amount, string originRef, CancellationToken ct = default)
    {
        // The amount is serialized as a JSON number, unlike the "0.00" strings used by the cash
        // endpoints. The origin is always "POS", and originRef is passed through as given.
        var json = await Call(HttpMethod.Post, "/api/pix-mp/charges",
            new { amount, origin = "POS", origin_ref = originRef }, null, ct);
        // The charge may arrive nested under "charge" or as the top-level object. Both shapes are
        // parsed the same way.
        return ParsePix(Json.Has(json, "charge") ? Json.Obj(json, "charge") : json);
    }

    /// <summary>Consulta o status da cobrança PIX.</summary>
    public async Task<ErpPixCharge> PixChargeAsync(string chargeId, CancellationToken ct = default)
    {
        // The charge id is escaped as a path segment.
        var json = await Call(HttpMethod.Get, "/api/pix-mp/charges/" + Uri.EscapeDataString(chargeId), null, null, ct);
        return ParsePix(Json.Has(json, "charge") ? Json.Obj(json, "charge") : json);
    }

    /// <summary>Cancela a cobrança PIX.</summary>
    public async Task CancelPixChargeAsync(string chargeId, CancellationToken ct = default)
        => await Call(HttpMethod.Post, "/api/pix-mp/charges/" + Uri.EscapeDataString(chargeId) + "/cancel", new { },
            null, ct, allowFalse: true);

    /// <summary>Simula o pagamento da cobrança PIX.</summary>
    public async Task SimulatePixPaidAsync(string chargeId, CancellationToken ct = default)
        => await Call(HttpMethod.Post, "/api/pix-mp/charges/" + Uri.EscapeDataString(chargeId) + "/simulate-paid", new { },
            null, ct);

    /// <summary>
    /// Reads id, status, amount, the QR code text and image, and the expiry. The last three are
    /// optional.
    /// </summary>
    private static ErpPixCharge ParsePix(JsonElement c)
        => new(Json.Text(c, "id"), Json.Text(c, "status"), Json.Dec(c, "amount"),
            Json.Str(c, "qr_code"), Json.Str(c, "qr_base64"), Json.Str(c, "expires_at"));
}
