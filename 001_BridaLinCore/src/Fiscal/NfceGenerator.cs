/*
 * Builds the pieces of an NFC-e (model 65) deterministically: the 44-digit access key with its
 * Modulo 11 check digit, the XML document with a Base64 SHA-1 digest of its text, and the QR code
 * URL. GenerateAccessKey runs first, because BuildNfceXml reads cNF and cDV from fixed positions
 * in that key. GenerateQrCodeUrl takes the same key, and in offline contingency it also hashes a
 * digest value. The class holds no state, and every amount is carried as whole cents until F2
 * formats it with a dot decimal separator.
 */
using BridaLin.Core.Payments;

namespace BridaLin.Core.Fiscal;

/// <summary>
/// Motor determinístico de emissão de NFC-e (modelo 65) sem dependências externas ou rede.
/// Aplica algoritmo de dígito verificador Módulo 11 e cálculos de valores em centavos inteiros.
/// </summary>
public static class NfceGenerator
{
    /// <summary>
    /// Gera a chave de acesso de 44 dígitos da NFC-e com o Dígito Verificador (DV) Módulo 11.
    /// </summary>
    public static string GenerateAccessKey(int stateCodeIbge, DateTimeOffset emissionDate, string cleanCnpj, int series, long invoiceNumber, FiscalIssueMode issueMode, int randomCode)
    {
        // The key has 43 characters before the check digit only if the state code has two digits
        // and the issue mode's integer value has one digit.
        var cUf = stateCodeIbge.ToString("D2");
        var aamm = emissionDate.ToString("yyMM");
        // Pads short values with leading zeros and cuts long ones to their first 14 characters, so
        // "123" becomes "00000000000123".
        var cnpj = cleanCnpj.PadLeft(14, '0').Substring(0, 14);
        var mod = "65";
        // Keeps only the last three digits, so series 1234 becomes "234".
        var ser = (series % 1000).ToString("D3");
        // Reduces the number modulo one billion, so 1234567890 is keyed as "234567890".
        var nNF = (invoiceNumber % 1000000000L).ToString("D9");
        var tpEmis = ((int)issueMode).ToString();
        // Math.Abs throws OverflowException for int.MinValue. Otherwise 123 becomes "00000123".
        var cNF = (System.Math.Abs(randomCode) % 100000000).ToString("D8");

        // Field widths are 2+4+14+2+3+9+1+8 = 43. cNF starts at index 35, and the check digit
        // appended below lands at index 43.
        var key43 = $"{cUf}{aamm}{cnpj}{mod}{ser}{nNF}{tpEmis}{cNF}";
        var cdv = CalculateModulo11(key43);

        return $"{key43}{cdv}";
    }

    /// <summary>
    /// Calcula o dígito verificador da chave fiscal usando o algoritmo Módulo 11 da SEFAZ.
    /// </summary>
    public static int CalculateModulo11(string input)
    {
        var sum = 0;
        var weight = 2;

        // Multiplica dígitos da direita para a esquerda ciclicando pesos 2 a 9
        for (var i = input.Length - 1; i >= 0; i--)
        {
            // Each character's offset from '0' is used as its digit value.
            sum += (input[i] - '0') * weight;
            weight++;
            if (weight > 9) weight = 2;
        }

        // Worked example: for "12", the digit 2 gets weight 2 and the digit 1 gets weight 3, so
        // the sum is 7, the remainder is 7 and the check digit is 4.
        var remainder = sum % 11;
        var dv = 11 - remainder;

        // Remainders 0 and 1 would give 11 and 10, so both become 0. An empty input sums to 0 and
        // also returns 0.
        return dv < 10 ? dv : 0;
    }

    /// <summary>
    /// Gera a URL do QR Code de acordo com os parâmetros técnicos e regras SEFAZ de UF (SP ou RS default).
    /// </summary>
    public static string GenerateQrCodeUrl(
        string accessKey,
        FiscalEnvironment environment,
        FiscalIssueMode issueMode,
        DateTimeOffset emissionDate,
        long totalCents,
        string digestValue,
        string cscTokenId,
        string cscTokenValue,
        string stateUf)
    {
        // The environment's enum value goes straight into the hashed payload.
        var envCode = (int)environment;
        var paddedCsc = cscTokenId.PadLeft(6, '0');

        // Hex-encodes the UTF-8 bytes of the digest string itself, not decoded Base64, so "ab"
        // becomes "6162".
        var digestHex = Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(digestValue)).ToLowerInvariant();

        // int.Parse strips the zeros PadLeft added, so id "000001" appears as 1. A non-numeric id
        // throws FormatException. Contingency adds the day of emission, vNF and digVal before the id.
        var hashPayload = issueMode == FiscalIssueMode.CONTINGENCY_OFFLINE
            ? $"{accessKey}|2|{envCode}|{emissionDate:dd}|{F2(totalCents)}|{digestHex}|{int.Parse(paddedCsc)}"
            : $"{accessKey}|2|{envCode}|{int.Parse(paddedCsc)}";
        // The CSC follows the last field directly, with no '|' before it.
        var hashBytes = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(hashPayload + cscTokenValue));
        // The lowercase hex SHA-1 hash is appended as the last pipe-separated field of the p
        // parameter.
        var hashHex = Convert.ToHexString(hashBytes).ToLowerInvariant();

        // The UF comparison ignores case, and every UF other than SP gets the RS addresses.
        var baseUrl = stateUf.ToUpperInvariant() == "SP"
            ? (environment == FiscalEnvironment.PRODUCAO ? "https://www.nfce.fazenda.sp.gov.br/qrcode" : "https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode")
            : (environment == FiscalEnvironment.PRODUCAO ? "https://www.sefaz.rs.gov.br/NFCE/NFCE-COM.aspx" : "https://www.sefaz.rs.gov.br/NFCE/NFCE-COM-HML.aspx");

        // Parâmetros separados por pipe '|'
        return $"{baseUrl}?p={hashPayload}|{hashHex}";
    }

    /// <summary>
    /// Converte centavos para representação financeira string formatada com duas casas decimais.
    /// </summary>
    private static string F2(long cents) => (cents / 100m).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Formats decimals such as the ICMS rate the same way, so 18 becomes "18.00". The long
    /// overload divides by 100 first, so 12345 becomes "123.45".
    /// </summary>
    private static string F2(decimal val) => val.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Codifica texto para conteúdo de elemento XML.
    /// </summary>
    private static string Esc(string? value) => System.Security.SecurityElement.Escape(value ?? string.Empty);

    /// <summary>
    /// Constrói o XML da NF-e modelo 65 (Versão 4.00).
    /// Inclui dados de Emitente, Destinatário, Itens (prod, icms), Pagamentos e informações adicionais.
    /// Suporta modo offline de contingência (tpEmis=9) quando overrideMode informado.
    /// </summary>
    public static (string Xml, string Digest) BuildNfceXml(FiscalInvoiceInput input, string accessKey, DateTimeOffset emissionDate, FiscalIssueMode? overrideMode = null)
    {
        // An explicit override takes precedence over the mode stored on the input, and it also
        // decides whether the contingency fields are written.
        var effectiveIssueMode = overrideMode ?? input.IssueMode;
        var sb = new System.Text.StringBuilder();
        // The zzz offset keeps the emission offset, for example "-03:00".
        var dhEmi = emissionDate.ToString("yyyy-MM-ddTHH:mm:sszzz");
        // Both substrings throw ArgumentOutOfRangeException if the key is shorter than 44
        // characters.
        var cNF = accessKey.Substring(35, 8);
        var cDv = accessKey.Substring(43, 1);
        // Strips the usual CNPJ punctuation so only the digits are written.
        var cleanCnpj = input.Config.Cnpj.Replace(".", "").Replace("-", "").Replace("/", "");

        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.Append("<NFe xmlns=\"http://www.portalfiscal.inf.br/nfe\">");
        // The element Id is "NFe" followed by the same access key the caller generated.
        sb.Append($"<infNFe Id=\"NFe{accessKey}\" versao=\"4.00\">");

        // Tag <ide>
        sb.Append("<ide>");
        sb.Append($"<cUF>{input.Config.StateCodeIbge}</cUF>");
        sb.Append($"<cNF>{cNF}</cNF>");
        sb.Append("<natOp>VENDA DE MERCADORIA</natOp>");
        sb.Append("<mod>65</mod>");
        sb.Append($"<serie>{input.Config.AllocatedSeries}</serie>");
        // The number is written unreduced, while the key holds it modulo one billion, so the two
        // match only below one billion.
        sb.Append($"<nNF>{input.Config.NextInvoiceNumber}</nNF>");
        sb.Append($"<dhEmi>{dhEmi}</dhEmi>");
        sb.Append("<tpNF>1</tpNF>");
        sb.Append("<idDest>1</idDest>");
        sb.Append($"<cMunFG>{input.Config.CityCodeIbge}</cMunFG>");
        sb.Append("<tpImp>4</tpImp>"); // DANFE NFC-e em Papel Térmico 80mm
        sb.Append($"<tpEmis>{(int)effectiveIssueMode}</tpEmis>");
        sb.Append($"<cDV>{cDv}</cDV>");
        sb.Append($"<tpAmb>{(int)input.Config.Environment}</tpAmb>");
        sb.Append("<finNFe>1</finNFe>");
        sb.Append("<indFinal>1</indFinal>");
        sb.Append("<indPres>1</indPres>");
        sb.Append("<procEmi>0</procEmi>");
        sb.Append("<verProc>BridaLin 1.0</verProc>");

        // tpEmis=9 (Contingência offline): dhCont + xJust
        if (effectiveIssueMode == FiscalIssueMode.CONTINGENCY_OFFLINE)
        {
            // FromUnixTimeSeconds gives an offset of zero, so dhCont ends in "+00:00" even when
            // dhEmi carries a local offset. Without a stored timestamp, the emission instant is
            // used.
            var dhCont = DateTimeOffset.FromUnixTimeSeconds(input.ContingencyTimestamp ?? emissionDate.ToUnixTimeSeconds())
                .ToString("yyyy-MM-ddTHH:mm:sszzz");
            // A blank reason falls back to a fixed justification, and a given reason is trimmed.
            var xJust = string.IsNullOrWhiteSpace(input.ContingencyReason) ? "Problemas de comunicacao com a SEFAZ" : input.ContingencyReason.Trim();
            sb.Append($"<dhCont>{dhCont}</dhCont>");
            sb.Append($"<xJust>{Esc(xJust)}</xJust>");
        }

        sb.Append("</ide>");

        // Tag <emit>
        sb.Append("<emit>");
        sb.Append($"<CNPJ>{Esc(cleanCnpj)}</CNPJ>");
        sb.Append($"<xNome>{Esc(input.Config.LegalName)}</xNome>");
        if (!string.IsNullOrWhiteSpace(input.Config.TradeName))
        {
            sb.Append($"<xFant>{Esc(input.Config.TradeName)}</xFant>");
        }
        sb.Append("<enderEmit>");
        sb.Append($"<xLgr>{Esc(input.Config.Street)}</xLgr>");
        sb.Append($"<nro>{Esc(input.Config.Number)}</nro>");
        sb.Append($"<xBairro>{Esc(input.Config.District)}</xBairro>");
        sb.Append($"<cMun>{input.Config.CityCodeIbge}</cMun>");
        sb.Append($"<UF>{Esc(input.Config.StateUf)}</UF>");
        // Removes only hyphens from the postal code.
        sb.Append($"<CEP>{Esc(input.Config.PostalCode.Replace("-", ""))}</CEP>");
        sb.Append("</enderEmit>");
        sb.Append($"<IE>{Esc(input.Config.StateRegistration.Replace(".", "").Replace("-", ""))}</IE>");
        sb.Append($"<CRT>{input.Config.TaxRegimeCrt}</CRT>");
        sb.Append("</emit>");

        // Tag <dest> (Opcional em consumidor)
        if (!string.IsNullOrWhiteSpace(input.CustomerCpfOrCnpj))
        {
            var cleanDest = input.CustomerCpfOrCnpj.Replace(".", "").Replace("-", "").Replace("/", "");
            sb.Append("<dest>");
            // Exactly 11 characters after cleaning is treated as a CPF. Any other length is
            // written as a CNPJ.
            if (cleanDest.Length == 11)
            {
                sb.Append($"<CPF>{Esc(cleanDest)}</CPF>");
            }
            else
            {
                sb.Append($"<CNPJ>{Esc(cleanDest)}</CNPJ>");
            }
            if (!string.IsNullOrWhiteSpace(input.CustomerName))
            {
                sb.Append($"<xNome>{Esc(input.CustomerName)}</xNome>");
            }
            // The recipient is always flagged with indIEDest 9.
            sb.Append("<indIEDest>9</indIEDest>"); // Não contribuinte de ICMS
            sb.Append("</dest>");
        }

        long totalProdCents = 0;
        long totalDescontoCents = 0;
        long totalBcCents = 0;
        long totalIcmsCents = 0;

        foreach (var item in input.Items)
        {
            // The product value is quantity times unit price, rounded half away from zero, so 1.5
            // × 333 = 499.5 becomes 500 cents.
            var itemProdCents = (long)decimal.Round(item.Quantity * item.UnitPriceCents, 0, MidpointRounding.AwayFromZero);
            totalProdCents += itemProdCents;
            totalDescontoCents += item.DiscountCents;

            sb.Append($"<det nItem=\"{item.ItemNumber}\">");
            sb.Append("<prod>");
            sb.Append($"<cProd>{Esc(item.ProductCode)}</cProd>");
            // A blank barcode or one shorter than 8 characters is written as "SEM GTIN". cEANTrib
            // below follows the same rule.
            sb.Append($"<cEAN>{(string.IsNullOrWhiteSpace(item.EanBarcode) || item.EanBarcode.Length < 8 ? "SEM GTIN" : Esc(item.EanBarcode))}</cEAN>");
            sb.Append($"<xProd>{Esc(item.Description)}</xProd>");
            // A missing NCM defaults to eight zeros, and dots are stripped from a given one.
            sb.Append($"<NCM>{(string.IsNullOrWhiteSpace(item.Ncm) ? "00000000" : Esc(item.Ncm.Replace(".", "")))}</NCM>");
            sb.Append($"<CFOP>{(string.IsNullOrWhiteSpace(item.Cfop) ? "5102" : Esc(item.Cfop))}</CFOP>");
            sb.Append($"<uCom>{Esc(item.Unit)}</uCom>");
            sb.Append($"<qCom>{item.Quantity.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)}</qCom>");
            sb.Append($"<vUnCom>{(item.UnitPriceCents / 100m).ToString("F4", System.Globalization.CultureInfo.InvariantCulture)}</vUnCom>");
            // The item vProd is rebuilt from TotalCents plus the discount, not from itemProdCents.
            // The item sum matches the total vProd only when TotalCents equals itemProdCents minus
            // DiscountCents.
            sb.Append($"<vProd>{F2(item.TotalCents + item.DiscountCents)}</vProd>");
            sb.Append($"<cEANTrib>{(string.IsNullOrWhiteSpace(item.EanBarcode) || item.EanBarcode.Length < 8 ? "SEM GTIN" : Esc(item.EanBarcode))}</cEANTrib>");
            sb.Append($"<uTrib>{Esc(item.Unit)}</uTrib>");
            sb.Append($"<qTrib>{item.Quantity.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)}</qTrib>");
            sb.Append($"<vUnTrib>{(item.UnitPriceCents / 100m).ToString("F4", System.Globalization.CultureInfo.InvariantCulture)}</vUnTrib>");
            if (item.DiscountCents > 0)
            {
                sb.Append($"<vDesc>{F2(item.DiscountCents)}</vDesc>");
            }

            sb.Append("<indTot>1</indTot>");
            sb.Append("</prod>");

            sb.Append("<imposto>");
            sb.Append("<ICMS>");

            // Under CRT 1, items add nothing to the ICMS base or tax, so both totals stay 0.00.
            if (input.Config.TaxRegimeCrt == 1) // SIMPLES NACIONAL
            {
                sb.Append("<ICMSSN102>");
                sb.Append($"<orig>{item.OrigemMercadoria}</orig>");
                sb.Append($"<CSOSN>{item.CsosnOrCst}</CSOSN>");
                sb.Append("</ICMSSN102>");
            }
            else // REGIME NORMAL
            {
                sb.Append("<ICMS00>");
                sb.Append($"<orig>{item.OrigemMercadoria}</orig>");
                sb.Append("<CST>00</CST>");
                sb.Append("<modBC>3</modBC>"); // Valor da Operação
                sb.Append($"<vBC>{F2(item.TotalCents)}</vBC>");
                sb.Append($"<pICMS>{F2(item.IcmsAliquot)}</pICMS>");
                // Tax is the net item total times the rate, rounded to whole cents: 1005 cents at
                // 18 gives 180.9, which becomes 181.
                var vIcms = (long)decimal.Round(item.TotalCents * (item.IcmsAliquot / 100m), 0, MidpointRounding.AwayFromZero);
                sb.Append($"<vICMS>{F2(vIcms)}</vICMS>");
                sb.Append("</ICMS00>");
                totalBcCents += item.TotalCents;
                totalIcmsCents += vIcms;
            }

            sb.Append("</ICMS>");
            sb.Append("<PIS><PISNT><CST>07</CST></PISNT></PIS>");
            sb.Append("<COFINS><COFINSNT><CST>07</CST></COFINSNT></COFINS>");
            sb.Append("</imposto>");
            sb.Append("</det>");
        }

        // Discounts larger than the gross product value make vNF zero rather than negative.
        var totalNfCents = Math.Max(0, totalProdCents - totalDescontoCents);

        sb.Append("<total>");
        sb.Append("<ICMSTot>");
        sb.Append($"<vBC>{F2(totalBcCents)}</vBC>");
        sb.Append($"<vICMS>{F2(totalIcmsCents)}</vICMS>");
        sb.Append("<vICMSDeson>0.00</vICMSDeson>");
        sb.Append("<vFCP>0.00</vFCP>");
        sb.Append("<vBCST>0.00</vBCST>");
        sb.Append("<vST>0.00</vST>");
        sb.Append("<vFCPST>0.00</vFCPST>");
        sb.Append("<vFCPSTRet>0.00</vFCPSTRet>");
        sb.Append($"<vProd>{F2(totalProdCents)}</vProd>");
        sb.Append("<vFrete>0.00</vFrete>");
        sb.Append("<vSeg>0.00</vSeg>");
        sb.Append($"<vDesc>{F2(totalDescontoCents)}</vDesc>");
        sb.Append("<vII>0.00</vII>");
        sb.Append("<vIPI>0.00</vIPI>");
        sb.Append("<vIPIDevol>0.00</vIPIDevol>");
        sb.Append("<vPIS>0.00</vPIS>");
        sb.Append("<vCOFINS>0.00</vCOFINS>");
        sb.Append("<vOutro>0.00</vOutro>");
        sb.Append($"<vNF>{F2(totalNfCents)}</vNF>");
        sb.Append("</ICMSTot>");
        sb.Append("</total>");

        // Tag <pag>
        sb.Append("<pag>");
        long totalTrocoCents = 0;
        foreach (var p in input.Payments)
        {
            // Change is summed across all payments and written once as vTroco.
            totalTrocoCents += p.ChangeCents;
            // Any method not listed, including TEF, is coded "99".
            var tPag = p.Method switch
            {
                PaymentMethod.CASH => "01",
                PaymentMethod.CREDIT_CARD => "03",
                PaymentMethod.DEBIT_CARD => "04",
                PaymentMethod.VOUCHER_ALIMENTACAO => "10",
                PaymentMethod.VOUCHER_REFEICAO => "11",
                PaymentMethod.PIX => "17",
                _ => "99"
            };

            sb.Append("<detPag>");
            sb.Append($"<tPag>{tPag}</tPag>");
            // Change is added back because vPag is the amount tendered: an amount of 4550 with 450
            // change gives vPag 50.00.
            sb.Append($"<vPag>{F2(p.AmountCents + p.ChangeCents)}</vPag>");
            // TEF payments get a card block even though their tPag is "99".
            if (p.Method == PaymentMethod.CREDIT_CARD || p.Method == PaymentMethod.DEBIT_CARD || p.Method == PaymentMethod.TEF)
            {
                sb.Append("<card>");
                sb.Append("<tpIntegra>1</tpIntegra>");
                // cAut is written only when an NSU exists, and it prefers the authorization code,
                // falling back to the NSU.
                if (!string.IsNullOrWhiteSpace(p.Nsu))
                {
                    sb.Append($"<cAut>{Esc(p.AuthorizationCode ?? p.Nsu)}</cAut>");
                }
                sb.Append("</card>");
            }
            sb.Append("</detPag>");
        }

        // vTroco is omitted entirely when no change was given.
        if (totalTrocoCents > 0)
        {
            sb.Append($"<vTroco>{F2(totalTrocoCents)}</vTroco>");
        }
        sb.Append("</pag>");

        sb.Append("<infAdic>");
        sb.Append("<infCpl>Trib aprox R$: 0,00 Fed, R$: 0,00 Est, R$: 0,00 Mun. Fonte: IBPT/empresometro.com.br</infCpl>");
        sb.Append("</infAdic>");

        sb.Append("</infNFe>");
        sb.Append("</NFe>");

        var xml = sb.ToString();
        // The digest covers the whole XML text, including the declaration, and is returned with it
        // so the caller can pass it to GenerateQrCodeUrl.
        var digest = Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(xml)));

        return (xml, digest);
    }
}
