/*
 * Builds ESC/POS byte streams for a receipt printer: the NFC-e DANFE, a non-fiscal sale receipt, a
 * cash supply or withdrawal slip and a cash-closing report. It can also turn such a stream back
 * into readable text for previews. Each builder creates a Doc for a column width and writes Init
 * first. Alignment and bold are switched by raw command bytes written between text lines, and the
 * stream ends with Feed and an optional Cut. Text lines pass through Plain and Wrap, so only
 * printable ASCII reaches the printer and no line exceeds the column count. Amounts and quantities
 * use pt-BR formatting.
 */
namespace BridaLin.Core.Erp;

using System.Globalization;
using System.Text;
using System.Text.Json;
using BridaLin.Core.Payments;

/// <summary>ESC/POS receipts: DANFE NFC-e 4.00 (operational layout), sales and cash reports.</summary>
public static class ErpReceipts
{
    /// <summary>
    /// FormD splits an accented letter into its base letter plus combining marks, which the loop
    /// then drops, so "Ação" becomes "Acao". Null becomes empty.
    /// </summary>
    public static string Plain(string text)
    {
        var decomposed = (text ?? "").Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
        {
            // Printable ASCII (space to tilde) and newlines pass through. Tabs, other control
            // characters and any remaining non-ASCII become spaces, so Encoding.ASCII in Line and
            // Qr loses nothing.
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c is >= ' ' and <= '~' ? c : c == '\n' ? '\n' : ' ');
        }
        return sb.ToString();
    }

    /// <summary>
    /// pt-BR "N2" groups with dots and uses a decimal comma, so 1234.5 prints as "1.234,50".
    /// </summary>
    public static string Money(decimal value) => value.ToString("N2", Br);

    // ESC/POS commands.
    private static readonly byte[] Init = [0x1B, 0x40];
    private static readonly byte[] Left = [0x1B, 0x61, 0x00];
    private static readonly byte[] Center = [0x1B, 0x61, 0x01];
    private static readonly byte[] BoldOn = [0x1B, 0x45, 0x01];
    private static readonly byte[] BoldOff = [0x1B, 0x45, 0x00];
    private static readonly byte[] Feed = [0x1B, 0x64, 0x04];
    private static readonly byte[] Cut = [0x1D, 0x56, 0x42, 0x00];
    private static readonly byte[] Drawer = [0x1B, 0x70, 0x00, 0x19, 0xFA];
    private static readonly CultureInfo Br = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// Accumulates the byte stream in memory in call order. A raw command such as BoldOn therefore
    /// affects every line written until its matching off command.
    /// </summary>
    private sealed class Doc
    {
        private readonly MemoryStream ms = new();
        public int Cols { get; }
        public Doc(int cols) => Cols = cols;
        public void Raw(byte[] b) => ms.Write(b);

        /// <summary>
        /// Text is cleaned, split at newlines and wrapped to Cols, and each piece ends in "\n". An
        /// empty string still emits one blank line.
        /// </summary>
        public void Line(string text = "")
        {
            foreach (var part in Wrap(Plain(text), Cols))
                ms.Write(Encoding.ASCII.GetBytes(part + "\n"));
        }

        /// <summary>
        /// The bold commands bracket the whole Line call, so every wrapped piece of a long text
        /// prints bold.
        /// </summary>
        public void Bold(string text) { Raw(BoldOn); Line(text); Raw(BoldOff); }
        public void Divider(char c = '-') => Line(new string(c, Cols));

        public void Pair(string left, string right)
        {
            left = Plain(left);
            right = Plain(right);
            // avail keeps at least one space between the two texts. Example with Cols 48 and right
            // "1.234,50" (8 chars): a left text of up to 39 chars is padded to 40 and shares the
            // line. A longer left text prints alone, wrapped, and the right text follows
            // right-aligned on the next line.
            var avail = Cols - right.Length - 1;
            if (left.Length > avail) { Line(left); Line(new string(' ', Math.Max(0, Cols - right.Length)) + right); return; }
            Line(left.PadRight(Cols - right.Length) + right);
        }

        /// <summary>QR Code model 2, byte mode, error correction M (NFC-e QR Code).</summary>
        public void Qr(string data, byte size)
        {
            // The data also goes through Plain, so the ASCII encoding is lossless.
            var bytes = Encoding.ASCII.GetBytes(Plain(data));
            Raw([0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00]);       // model 2
            Raw([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, size]);            // module size (3..7)
            Raw([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31]);            // error correction M
            // The stored length counts the three bytes before the data, split into low and high
            // bytes. For example, 100 data bytes give pl 103, written as 103 and 0. Preview reads
            // these two bytes back.
            int pl = bytes.Length + 3;
            Raw([0x1D, 0x28, 0x6B, (byte)(pl % 256), (byte)(pl / 256), 0x31, 0x50, 0x30]);
            Raw(bytes);
            Raw([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30]);            // print
            Line("");
        }

        public byte[] Bytes => ms.ToArray();
    }

    /// <summary>
    /// Each newline-separated segment is wrapped on its own, and empty segments yield blank lines.
    /// A long line breaks at the last space at or before index cols. If that space lies in the
    /// first half, the line is cut hard at cols instead. With cols 48, a space at index 30 gives a
    /// 30-char piece, while a space at index 10 gives a 48-char piece. Pieces are trimmed at the
    /// break.
    /// </summary>
    private static IEnumerable<string> Wrap(string text, int cols)
    {
        foreach (var raw in text.Split('\n'))
        {
            var line = raw;
            if (line.Length == 0)
            {
                yield return "";
                continue;
            }
            while (line.Length > cols)
            {
                int cut = line.LastIndexOf(' ', cols);
                if (cut <= cols / 2)
                    cut = cols;
                yield return line[..cut].TrimEnd();
                line = line[cut..].TrimStart();
            }
            yield return line;
        }
    }

    /// <summary>
    /// Maps a tPag payment code to its printed label. Unmatched codes, null included, print as
    /// "Outros".
    /// </summary>
    private static string PaymentName(string tPag) => tPag switch
    {
        "01" => "Dinheiro",
        "02" => "Cheque",
        "03" => "Cartao de Credito",
        "04" => "Cartao de Debito",
        "05" => "Credito Loja",
        "10" => "Vale Alimentacao",
        "11" => "Vale Refeicao",
        "12" => "Vale Presente",
        "13" => "Vale Combustivel",
        "15" => "Boleto",
        "16" => "Deposito",
        "17" => "PIX",
        "18" => "Transferencia",
        "19" => "Fidelidade/Cashback",
        "90" => "Sem pagamento",
        _ => "Outros",
    };

    /// <summary>
    /// Formats only text of exactly 14 characters; for example, "11222333000144" becomes
    /// "11.222.333/0001-44". Any other length is returned unchanged.
    /// </summary>
    private static string Cnpj(string d) => d.Length == 14
        ? $"{d[..2]}.{d[2..5]}.{d[5..8]}/{d[8..12]}-{d[12..]}"
        : d;

    private static string FormatDoc(string d)
    {
        // Non-digits are dropped first. 11 digits get the xxx.xxx.xxx-xx pattern, 14 go through
        // Cnpj, and any other length prints as bare digits.
        var digits = new string((d ?? "").Where(char.IsDigit).ToArray());
        return digits.Length == 11
            ? $"{digits[..3]}.{digits[3..6]}.{digits[6..9]}-{digits[9..]}"
            : digits.Length == 14 ? Cnpj(digits) : digits;
    }

    /// <summary>
    /// Quantities are parsed with the invariant culture: "2.000" prints "2", "1.5" prints "1,5",
    /// and "0.3333" rounds to "0,333". Text that does not parse is printed as given.
    /// </summary>
    private static string Qty(string q) =>
        decimal.TryParse(q, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? v.ToString(v == decimal.Truncate(v) ? "0" : "0.###", Br)
            : q;

    /// <summary>
    /// Invariant text such as "12.5" prints as "12,50"; unparseable text passes through unchanged.
    /// </summary>
    private static string Dec(string v) =>
        decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? Money(d) : v;

    /// <summary>
    /// AssumeUniversal reads a timestamp without an offset as UTC, and the result is shown in the
    /// machine's local time. Unparseable input is echoed, and null gives an empty string.
    /// </summary>
    private static string When(string iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss", Br)
            : iso ?? "";

    /// <summary>
    /// Appends "Z" when the text has neither "Z" nor "+", so bare timestamps are read as UTC. Null
    /// becomes an empty string, which fails to parse and prints "--:--".
    /// </summary>
    private static string HourOf(string utc) =>
        DateTimeOffset.TryParse(utc + (utc != null && !utc.EndsWith('Z') && !utc.Contains('+') ? "Z" : ""),
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
            ? d.ToLocalTime().ToString("HH:mm", Br)
            : "--:--";

    /// <summary>DANFE NFC-e 4.00 in the operational layout.</summary>
    public static byte[] Nfce(ErpNfceDocument n, int cols = 48, bool cut = true, bool openDrawer = false, bool via2 = false)
    {
        // The drawer bytes go right after Init, before anything prints. A null Emitter skips the
        // company header.
        var doc = new Doc(cols);
        doc.Raw(Init);
        if (openDrawer) doc.Raw(Drawer);
        doc.Raw(Center);
        if (n.Emitter is { } em)
        {
            doc.Bold(em.Name);
            if (!string.IsNullOrWhiteSpace(em.TradeName) && em.TradeName != em.Name)
                doc.Line(em.TradeName);
            doc.Line($"CNPJ: {Cnpj(em.Cnpj)}  IE: {em.Ie}");
            doc.Line($"{em.Street}, {em.Number} - {em.District}");
            doc.Line($"{em.City} - {em.Uf}");
        }
        doc.Divider();
        doc.Bold("DANFE NFC-e - Documento Auxiliar da");
        doc.Bold("Nota Fiscal de Consumidor Eletronica");
        // The homologation and contingency warnings are independent and can both print.
        if (n.IsHomologation)
        {
            doc.Bold("EMITIDA EM AMBIENTE DE HOMOLOGACAO");
            doc.Bold("SEM VALOR FISCAL");
        }
        if (n.IsContingency)
            doc.Bold("EMITIDA EM CONTINGENCIA - Pendente de autorizacao");
        if (via2) doc.Line("(2a via)");
        doc.Divider();

        // Items table (operational layout): code + description, then qty-aligned total.
        doc.Raw(Left);
        doc.Line("# COD DESCRICAO   QTD UN x VL UNIT = VL TOTAL");
        int seq = 1;
        foreach (var it in n.Items)
        {
            // Items are numbered from 001 in list order. The amounts line is right-aligned; when
            // it is longer than cols, the padding drops to zero and Line wraps it.
            doc.Line($"{seq++:000} {it.Code} {it.Description}");
            var qty = $"{Qty(it.Quantity)} {it.Unit} x {Dec(it.UnitPrice)} = {Dec(it.Total)}";
            doc.Line(new string(' ', Math.Max(0, cols - qty.Length)) + qty);
        }
        doc.Divider();
        doc.Pair("Qtde. total de itens", n.Items.Count.ToString(Br));
        doc.Pair("Valor total R$", Money(n.ProductsTotal));
        if (n.Discount > 0) doc.Pair("Descontos R$", Money(n.Discount));
        // Bold is toggled outside Pair because Pair may emit two lines.
        doc.Raw(BoldOn);
        doc.Pair("Valor a Pagar R$", Money(n.Total));
        doc.Raw(BoldOff);
        doc.Pair("FORMA PAGAMENTO", "VALOR PAGO R$");
        foreach (var (forma, valor) in n.Payments)
            doc.Pair(PaymentName(forma), Money(valor));
        if (n.Change > 0) doc.Pair("Troco R$", Money(n.Change));
        doc.Divider();

        doc.Raw(Center);
        doc.Line("Consulte pela Chave de Acesso em");
        doc.Line(string.IsNullOrWhiteSpace(n.ConsultUrl) ? "www.sefaz.gov.br/nfce" : n.ConsultUrl);
        // Prints the access key in space-separated groups of four. A 44-character key gives 11
        // groups; characters past the last full group are not printed.
        doc.Line(string.Join(" ", Enumerable.Range(0, n.AccessKey.Length / 4)
            .Select(k => n.AccessKey.Substring(k * 4, 4))));
        doc.Divider();
        doc.Line(string.IsNullOrWhiteSpace(n.ConsumerDoc) ? "CONSUMIDOR NAO IDENTIFICADO" : $"CONSUMIDOR - CPF/CNPJ {FormatDoc(n.ConsumerDoc)}");
        doc.Divider();

        doc.Bold($"NFC-e n. {n.Number}  Serie {n.Series}");
        doc.Line($"Emissao: {When(n.IssuedAt)}");
        // The protocol and authorization date print only for an authorized note with a nonblank
        // protocol.
        if (n.IsAuthorized && !string.IsNullOrWhiteSpace(n.Protocol))
        {
            doc.Line("Protocolo de autorizacao: " + n.Protocol);
            doc.Line("Data de autorizacao: " + When(n.AuthorizedAt));
        }
        doc.Line("");
        if (!string.IsNullOrWhiteSpace(n.QrCode))
            doc.Qr(n.QrCode, cols >= 48 ? (byte)5 : (byte)4);
        if (n.ApproxTaxes > 0)
            doc.Line("Tributos totais incidentes (Lei Federal 12.741/2012): R$ " + Money(n.ApproxTaxes));

        doc.Raw(Feed);
        if (cut) doc.Raw(Cut);
        return doc.Bytes;
    }

    /// <summary>Sale receipt (non-fiscal), from the ReceiptData JSON saved in the sale.</summary>
    public static byte[] SaleReceipt(string receiptJson, string saleNumber, string status,
        int cols = 48, bool cut = true, bool openDrawer = false, bool copy = false)
    {
        // Parse throws on invalid JSON. The document is disposed when the method returns, after
        // every value has been read.
        using var json = JsonDocument.Parse(receiptJson);
        var r = json.RootElement;
        var doc = new Doc(cols);
        doc.Raw(Init);
        if (openDrawer) doc.Raw(Drawer);
        doc.Raw(Center);
        doc.Bold(Json.Text(r, "company"));
        doc.Line(Json.Text(r, "branch"));
        doc.Divider();
        doc.Bold("CUPOM DE VENDA - NAO E DOCUMENTO FISCAL");
        if (copy) doc.Line("(2a via)");
        doc.Raw(Left);
        // A null saleNumber falls back to the number stored in the JSON.
        doc.Line($"Venda: {saleNumber ?? Json.Text(r, "number")}   {Json.Text(r, "at")}");
        doc.Line("Caixa: " + Json.Text(r, "terminal"));
        doc.Line("Operador: " + Json.Text(r, "operator_name"));
        // A customer name takes precedence; the consumer document prints only when no name is
        // stored.
        var customer = Json.Str(r, "customer");
        if (!string.IsNullOrEmpty(customer))
            doc.Line("Cliente: " + customer);
        else if (!string.IsNullOrEmpty(Json.Str(r, "consumer_doc")))
            doc.Line("CPF/CNPJ: " + FormatDoc(Json.Str(r, "consumer_doc")!));
        doc.Divider();
        int seq = 1;
        foreach (var it in Json.Arr(r, "items"))
        {
            doc.Line($"{seq++:000} {Json.Text(it, "description")}");
            var qty = $"{Qty(Json.Text(it, "quantity"))} {Json.Text(it, "unit")} x {Money(Json.Dec(it, "unit_price"))} = {Money(Json.Dec(it, "total"))}";
            doc.Line(new string(' ', Math.Max(0, cols - qty.Length)) + qty);
        }
        doc.Divider();
        if (Json.Dec(r, "discount") > 0) doc.Pair("Descontos R$", Money(Json.Dec(r, "discount")));
        doc.Raw(BoldOn);
        doc.Pair("TOTAL R$", Money(Json.Dec(r, "total")));
        doc.Raw(BoldOff);
        // Payment method texts print as stored; unlike Nfce, they do not go through PaymentName.
        foreach (var p in Json.Arr(r, "payments"))
            doc.Pair(Json.Text(p, "method"), Money(Json.Dec(p, "amount")));
        if (Json.Dec(r, "change") > 0) doc.Pair("Troco R$", Money(Json.Dec(r, "change")));
        doc.Divider();
        doc.Raw(Center);
        // The caller's status text is the last printed line, centered.
        doc.Line(status);
        doc.Raw(Feed);
        if (cut) doc.Raw(Cut);
        return doc.Bytes;
    }

    /// <summary>Cash reinforcement (supply) or bleed (withdrawal) slip.</summary>
    public static byte[] CashMovement(string company, string branch, string terminal, string operatorName,
        bool withdrawal, decimal amount, string reason, string authorizedBy, int cols = 48, bool cut = true)
    {
        var doc = new Doc(cols);
        doc.Raw(Init);
        doc.Raw(Center);
        doc.Bold(company);
        doc.Line(branch);
        doc.Divider();
        doc.Bold(withdrawal ? "COMPROVANTE DE SANGRIA" : "COMPROVANTE DE SUPRIMENTO");
        doc.Raw(Left);
        // The slip shows the machine's local clock at print time, not a time supplied by the
        // caller.
        doc.Line(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", Br));
        doc.Line("Caixa: " + terminal);
        doc.Line("Operador: " + operatorName);
        if (!string.IsNullOrWhiteSpace(authorizedBy))
            doc.Line("Autorizado por: " + authorizedBy);
        doc.Line("Motivo: " + reason);
        doc.Raw(BoldOn);
        doc.Pair("VALOR R$", Money(amount));
        doc.Raw(BoldOff);
        doc.Line("");
        doc.Line("");
        // The signature line is at most 36 characters, and shorter on narrow paper.
        doc.Line(new string('_', Math.Min(cols, 36)));
        doc.Line("Assinatura");
        doc.Raw(Feed);
        if (cut) doc.Raw(Cut);
        return doc.Bytes;
    }

    /// <summary>Cash closing record, from the register_closings.report JSON.</summary>
    public static byte[] CashReport(JsonElement r, string company, string branch,
        int cols = 48, bool cut = true, string? copyLabel = null)
    {
        var doc = new Doc(cols);
        doc.Raw(Init);
        doc.Raw(Center);
        doc.Bold(company);
        doc.Line(branch);
        doc.Divider('=');
        doc.Bold("FECHAMENTO DE CAIXA");
        if (copyLabel != null) doc.Line(copyLabel);
        doc.Raw(Left);
        doc.Divider('=');
        doc.Line("Caixa: " + Json.Text(r, "terminal"));
        doc.Line("Operador: " + Json.Text(r, "operator"));
        // Appending "Z" marks the stored time as UTC. A missing value passes null, which prints an
        // empty time.
        doc.Line("Abertura: " + When(Json.Str(r, "opened_at") is { } openedAt ? openedAt + "Z" : null));
        doc.Line("Fechamento: " + When(Json.Str(r, "closed_at") is { } closedAt ? closedAt + "Z" : null));
        doc.Pair("Fundo de troco R$", Money(Json.Dec(r, "opening_balance")));
        doc.Divider();
        doc.Pair("Vendas registradas", Json.Long(r, "sale_count").ToString(Br));
        doc.Pair("Vendas canceladas", Json.Long(r, "cancelled_count").ToString(Br));
        var nfce = Json.Obj(r, "nfce");
        // A status missing from the nfce object counts as 0. The authorized line always prints;
        // the contingency and cancelled lines print only when nonzero.
        long Count(string key) => Json.Has(nfce, key) ? Json.Long(nfce, key) : 0;
        if (nfce.ValueKind == JsonValueKind.Object)
        {
            doc.Pair("NFC-e autorizadas", Count("NFCE_AUTHORIZED").ToString(Br));
            if (Count("NFCE_CONTINGENCY") > 0) doc.Pair("NFC-e em contingencia", Count("NFCE_CONTINGENCY").ToString(Br));
            if (Count("NFCE_CANCELLED") > 0) doc.Pair("NFC-e canceladas", Count("NFCE_CANCELLED").ToString(Br));
        }
        // Prints one movement section: a header with the count, one line per movement with its
        // local time and reason, and a total. The total is summed here, not read from the report.
        void Movements(string title, string key)
        {
            var items = Json.Arr(r, key).ToList();
            doc.Divider();
            doc.Line($"{title}: {items.Count}");
            decimal tot = 0;
            foreach (var m in items)
            {
                tot += Json.Dec(m, "amount");
                doc.Pair("  " + HourOf(Json.Str(m, "created_at")) + " " + Json.Text(m, "reason"),
                    Money(Json.Dec(m, "amount")));
            }
            doc.Pair("Total " + title.ToLowerInvariant() + " R$", Money(tot));
        }
        Movements("Sangrias", "withdrawals");
        Movements("Suprimentos", "supplies");

        doc.Divider();
        doc.Line("CONTAGEM DO OPERADOR (fechamento cego)");
        decimal totalDeclared = 0;
        // Blind mode is the default and is off only when the report has "blind" set to false.
        // While it is on, system amounts, differences and the expected-cash block stay hidden.
        bool blind = !Json.Has(r, "blind") || Json.Bool(r, "blind");
        foreach (var l in Json.Arr(r, "declared"))
        {
            // TOTAL CONTADO is the sum of the declared amounts listed per method.
            totalDeclared += Json.Dec(l, "declared_amount");
            var label = ErpPaymentMethods.Label(Json.Text(l, "method"));
            long n = Json.Long(l, "receipt_count");
            // The receipt count is appended only when it is positive.
            doc.Pair(label + (n > 0 ? $" ({n} comprov.)" : ""), Money(Json.Dec(l, "declared_amount")));
            if (!blind && Json.Has(l, "system_amount"))
                doc.Pair("   sistema / diferenca",
                    Money(Json.Dec(l, "system_amount")) + " / " + Money(Json.Dec(l, "difference")));
        }
        doc.Raw(BoldOn);
        doc.Pair("TOTAL CONTADO R$", Money(totalDeclared));
        doc.Raw(BoldOff);
        if (!blind)
        {
            doc.Divider();
            doc.Pair("Total vendido R$", Money(Json.Dec(r, "sales_total")));
            doc.Pair("Dinheiro esperado R$", Money(Json.Dec(r, "expected_cash")));
            doc.Pair("Dinheiro contado R$", Money(Json.Dec(r, "counted_cash")));
            doc.Raw(BoldOn);
            doc.Pair("Diferenca no dinheiro R$", Money(Json.Dec(r, "cash_difference")));
            doc.Raw(BoldOff);
        }
        // Notes print only when present and nonempty. Newlines become spaces so the note wraps as
        // one paragraph.
        if (Json.Str(r, "notes") is { Length: > 0 } notes)
        {
            doc.Divider();
            doc.Line("Observacao: " + notes.Replace('\n', ' '));
        }
        doc.Divider();
        doc.Line("Conferencia pelo responsavel no Central Gestao:");
        doc.Line("Revisao de caixas fechados.");
        doc.Line("");
        doc.Line("");
        doc.Line(new string('_', Math.Min(cols, 40)));
        doc.Line("Operador(a): " + Json.Text(r, "operator"));
        doc.Line("");
        doc.Line("");
        doc.Line(new string('_', Math.Min(cols, 40)));
        doc.Line("Responsavel pela conferencia");
        doc.Line("");
        doc.Line("Recebido em ____/____/______ as ____:____");
        doc.Raw(Feed);
        if (cut) doc.Raw(Cut);
        return doc.Bytes;
    }

    /// <summary>Human-readable rendering of the ESC/POS stream (tests and UI preview).</summary>
    public static string Preview(byte[] escpos)
    {
        // Walks the stream byte by byte, copying text bytes as characters and skipping command
        // bytes. Stored QR data is shown as "[QR:...]".
        var sb = new StringBuilder();
        for (int i = 0; i < escpos.Length; i++)
        {
            byte b = escpos[i];
            if (b == 0x1B)
            {
                // ESC '@' has no parameter, ESC 'p' (drawer) three, the others one: skip them too.
                int step = escpos[i + 1] == 0x40 ? 1 : escpos[i + 1] switch { 0x70 => 4, _ => 2 };
                i += step;
            }
            else if (b == 0x1D)
            {
                // For these commands, the two bytes after the header give the length of the rest.
                // Only the command with 0x50 at offset 6, the one Qr writes its data with, is
                // shown, as the len - 3 bytes after its three-byte prefix.
                if (escpos[i + 1] == 0x28 && escpos[i + 2] == 0x6B)
                {
                    int len = escpos[i + 3] + escpos[i + 4] * 256;
                    if (escpos[i + 6] == 0x50)
                        sb.Append("[QR:").Append(Encoding.ASCII.GetString(escpos, i + 8, len - 3)).Append("]\n");
                    // Skips the five header bytes plus len, the loop adding one, and lands on the
                    // first byte after the command.
                    i += 4 + len;
                }
                else
                    i += escpos[i + 1] == 0x56 ? 3 : 2;
            }
            else
                sb.Append((char)b);
        }
        return sb.ToString();
    }
}
