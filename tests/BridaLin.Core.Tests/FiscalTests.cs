/*
 * Tests for issuing, cancelling and printing NFC-e invoices. Each test builds a store, records
 * sales through OfflineStore and saves the fiscal profile from Profile. It then passes Input for
 * the same sale to FiscalService, NfceGenerator or DanfeReceiptFormatter and checks the access
 * key, XML, QR code URL, database rows and ESC/POS bytes. RecordSale, Profile and Input are also
 * used by MonitoringTests to seed fiscal data.
 */
using System.Text;
using BridaLin.Core.Fiscal;
using BridaLin.Core.Offline;
using BridaLin.Core.Payments;
using BridaLin.Core.Peripherals;

namespace BridaLin.Core.Tests;

public class FiscalTests
{
    /// <summary>Records a sale of two lines (2 × 4,50 + 1 × 10,00) through OfflineStore and returns its total.</summary>
    internal static long RecordSale(TestStore store, string saleId)
        => new OfflineStore(store.Database, store.Vault).RecordSale(new SaleRequest(saleId, TestStore.Terminal, "TURNO-1",
            TestStore.Operator, "PAG-" + saleId, "cash", [new SaleLine("P1", 2, 450), new SaleLine("P2", 1, 1000)]), TestStore.OperatorPin).TotalCents;

    /// <summary>
    /// next becomes NextInvoiceNumber, so a test can make numbering start at any value, such as 41.
    /// </summary>
    internal static FiscalCompanyConfig Profile(long next = 1) => new(TestStore.Company, TestStore.Branch, "Mercado Exemplo Ltda",
        "Mercado Exemplo", "12.345.678/0001-95", "123.456.789.110", null, "SP", 35, 3550308, "Rua A", "10", "Centro", "01001-000",
        1, FiscalEnvironment.HOMOLOGACAO, "000001", "CSC-SEGREDO", 1, next);

    /// <summary>
    /// Item totals are 900 and 1 000 − 100 = 900, so the invoice total is 1 800. The cash payment
    /// records 2 000 paid and 200 change. The second item has no barcode and empty classification
    /// codes, and its description contains an ampersand that must be escaped.
    /// </summary>
    internal static FiscalInvoiceInput Input(string saleId, FiscalCompanyConfig config, string? cpf = null) => new(saleId, TestStore.Terminal,
        config, FiscalIssueMode.NORMAL,
        [new FiscalItemInput(1, "P1", "7891234567895", "Arroz 1kg", "1006.30.21", "5102", "UN", 2, 450, 0, 900),
         new FiscalItemInput(2, "P2", null, "Feijão & Cia", "", "", "UN", 1, 1000, 100, 900)],
        [new PaymentRecord("PAG-" + saleId, saleId, TestStore.Terminal, PaymentMethod.CASH, 1800, 2000, 200, 1,
            PaymentStatus.CONFIRMED, null, null, "DINHEIRO_LOCAL", null, CardBrand.UNKNOWN, null, null, null, null, 0, 0)], cpf);

    /// <summary>
    /// Weights run 2 to 9 from the rightmost digit and then restart at 2. For "123" the sum is 3·2
    /// + 2·3 + 1·4 = 16, 16 % 11 = 5 and the digit is 6. A result of 10 or 11 becomes 0.
    /// </summary>
    static int Modulo11(string digits)
    {
        int sum = 0;
        for (int i = digits.Length - 1, w = 2; i >= 0; i--, w = w == 9 ? 2 : w + 1) sum += (digits[i] - '0') * w;
        var dv = 11 - sum % 11;
        return dv >= 10 ? 0 : dv;
    }

    [Fact]
    public async Task Fiscal_Profile_IssueOnlineAndOffline_Cancel_Danfe()
    {
        using var store = new TestStore();
        RecordSale(store, "VENDA-1");
        RecordSale(store, "VENDA-2");
        var online = true;
        // The probe reads the captured local, so setting online to false later switches issuing to
        // contingency without building a new service.
        var fiscal = new FiscalService(store.Database, store.Vault, isOnlineProbe: () => online);

        fiscal.SaveFiscalProfile(Profile());
        var config = fiscal.GetFiscalConfig(TestStore.Company, TestStore.Branch)!;
        // The value read back shows the profile persisted and that numbering starts at 1.
        Assert.Equal(("Mercado Exemplo", "SP", 35, 1L), (config.TradeName, config.StateUf, config.StateCodeIbge, config.NextInvoiceNumber));

        var first = await fiscal.IssueInvoiceAsync(Input("VENDA-1", config));
        Assert.Equal(FiscalInvoiceStatus.AUTHORIZED, first.Status);
        Assert.NotNull(first.ProtocolNumber);
        // The key starts with the profile's state code 35 and the CNPJ's digits. Index 34 holds
        // the emission-type digit, which is '1' here and '9' in the contingency key below.
        Assert.Matches("^35[0-9]{4}12345678000195650010000000011[0-9]{9}$", first.AccessKey);
        // The 44th digit must be the modulo-11 check digit of the first 43.
        Assert.Equal(Modulo11(first.AccessKey[..43]), first.AccessKey[43] - '0');
        Assert.Contains($"<infNFe Id=\"NFe{first.AccessKey}\"", first.XmlContent);
        // 900 + 900 cents from Input, written with a dot and two decimals.
        Assert.Contains("<vNF>18.00</vNF>", first.XmlContent);
        Assert.StartsWith($"https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode?p={first.AccessKey}|2|2|1|", first.QrCodeUrl);
        // Exactly one outbox row is keyed by the invoice id.
        Assert.Equal(1L, store.Scalar("SELECT COUNT(*) FROM outbox WHERE kind='fiscal.invoice_emitted' AND id=$id", ("$id", "OUT-FISCAL-" + first.InvoiceId)));

        // Second invoice of the same month, offline: contingency tpEmis 9 and the next number.
        online = false;
        config = fiscal.GetFiscalConfig(TestStore.Company, TestStore.Branch)!;
        // The online issue advanced the counter.
        Assert.Equal(2L, config.NextInvoiceNumber);
        var second = await fiscal.IssueInvoiceAsync(Input("VENDA-2", config) with { ContingencyReason = "SEFAZ fora do ar" });
        Assert.Equal((FiscalIssueMode.CONTINGENCY_OFFLINE, FiscalInvoiceStatus.CONTINGENCY_PENDING, 2L), (second.IssueMode, second.Status, second.Number));
        Assert.Null(second.ProtocolNumber);
        Assert.Equal('9', second.AccessKey[34]);
        Assert.Equal(Modulo11(second.AccessKey[..43]), second.AccessKey[43] - '0');
        Assert.Contains("<tpEmis>9</tpEmis>", second.XmlContent);
        Assert.Contains("<xJust>SEFAZ fora do ar</xJust>", second.XmlContent);
        Assert.NotEqual(first.InvoiceId, second.InvoiceId);
        Assert.Equal(2L, store.Scalar("SELECT COUNT(*) FROM fiscal_invoices"));

        // The short justification is refused before any state changes, so the longer one below
        // still cancels.
        await Assert.ThrowsAsync<ArgumentException>(() => fiscal.CancelInvoiceAsync(first.AccessKey, "Erro operador", TestStore.Terminal, TestStore.Company, TestStore.Branch));
        var cancelled = await fiscal.CancelInvoiceAsync(first.AccessKey, "Cliente desistiu da compra", TestStore.Terminal, TestStore.Company, TestStore.Branch);
        Assert.Equal(FiscalInvoiceStatus.CANCELLED, cancelled.Status);
        Assert.Equal("CANCELLED", store.Scalar("SELECT status FROM fiscal_invoices WHERE access_key=$k", ("$k", first.AccessKey)));
        Assert.Equal(1L, store.Scalar("SELECT COUNT(*) FROM outbox WHERE kind='fiscal.invoice_cancelled'"));
        // Cancelling an invoice that is already cancelled is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => fiscal.CancelInvoiceAsync(first.AccessKey, "Cliente desistiu da compra", TestStore.Terminal, TestStore.Company, TestStore.Branch));

        var danfe = DanfeReceiptFormatter.FormatDanfe(second, Input("VENDA-2", config));
        // 44 digits become eleven groups of four separated by single spaces.
        Assert.Equal(string.Join(' ', second.AccessKey.Chunk(4).Select(c => new string(c))), danfe.AccessKeyFormatted);
        Assert.Contains("EMITIDA EM CONTINGÊNCIA", danfe.RawReceiptText);
        Assert.Contains(danfe.AccessKeyFormatted, danfe.RawReceiptText);
        Assert.Equal("CONTINGENCIA", danfe.FooterText);
        var bytes = EscPosPrinter.BuildDanfeEscPos(danfe);
        // The ESC/POS output must open with the init command and end with the paper cut.
        Assert.Equal(EscPosPrinter.CmdInit, bytes[..2]);
        Assert.Equal(EscPosPrinter.CmdCutPaper, bytes[^4..]);
        // The centred title and the total are printed in bold.
        var text = Encoding.Latin1.GetString(bytes);
        Assert.Contains("\u001BE\u0001" + new string(' ', 18) + "DANFE NFC-e\n\u001BE\u0000", text);
        Assert.Contains("\u001BE\u0001VALOR TOTAL A PAGAR:", text);
    }

    [Fact]
    public async Task Fiscal_Rules_Validation_CustomerAnd24HourLimit()
    {
        using var store = new TestStore();
        RecordSale(store, "VENDA-1");
        var clock = new TestClock(DateTimeOffset.UtcNow);
        var fiscal = new FiscalService(store.Database, store.Vault, clock);
        fiscal.SaveFiscalProfile(Profile(next: 41));
        var config = fiscal.GetFiscalConfig(TestStore.Company, TestStore.Branch)!;

        // Both incomplete inputs fail validation, and the count below shows no row was written.
        await Assert.ThrowsAsync<ArgumentException>(() => fiscal.IssueInvoiceAsync(Input("VENDA-1", config) with { Items = [] }));
        await Assert.ThrowsAsync<ArgumentException>(() => fiscal.IssueInvoiceAsync(Input("VENDA-1", config) with { Payments = [] }));
        Assert.Equal(0L, store.Scalar("SELECT COUNT(*) FROM fiscal_invoices"));

        var input = Input("VENDA-1", config, "123.456.789-09") with { CustomerName = "João & Filhos" };
        var invoice = await fiscal.IssueInvoiceAsync(input);
        Assert.Equal(41L, invoice.Number);
        // The CPF is stored as digits only and the customer name is XML-escaped.
        Assert.Contains("<dest><CPF>12345678909</CPF><xNome>João &amp; Filhos</xNome>", invoice.XmlContent);
        Assert.Equal(42L, fiscal.GetFiscalConfig(TestStore.Company, TestStore.Branch)!.NextInvoiceNumber);
        var danfe = DanfeReceiptFormatter.FormatDanfe(invoice, input);
        // The DANFE prints the CPF as the input gave it, punctuation included.
        Assert.Contains("CONSUMIDOR: CPF/CNPJ 123.456.789-09", danfe.RawReceiptText);
        Assert.Contains($"Protocolo de Autorizacao: {invoice.ProtocolNumber}", danfe.RawReceiptText);
        Assert.DoesNotContain("CONTINGÊNCIA", danfe.RawReceiptText);

        // A key with no stored invoice raises KeyNotFoundException, not a validation error.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => fiscal.CancelInvoiceAsync(new string('3', 44), "Cliente desistiu da compra", TestStore.Terminal, TestStore.Company, TestStore.Branch));
        // Moving the test clock 25 hours past the issue puts the invoice outside the cancellation
        // window.
        clock.Now += TimeSpan.FromHours(25);
        await Assert.ThrowsAsync<InvalidOperationException>(() => fiscal.CancelInvoiceAsync(invoice.AccessKey, "Cliente desistiu da compra", TestStore.Terminal, TestStore.Company, TestStore.Branch));
        // The refused cancellation leaves the invoice authorised.
        Assert.Equal("AUTHORIZED", store.Scalar("SELECT status FROM fiscal_invoices"));
    }

    [Fact]
    public void Fiscal_Profile_KeepsEmitterAddress()
    {
        using var store = new TestStore();
        var fiscal = new FiscalService(store.Database, store.Vault);
        var profile = Profile() with { MunicipalRegistration = "1234567", District = "Vila Nova", PostalCode = "04567-890" };
        fiscal.SaveFiscalProfile(profile);
        // Record equality checks every field, including the optional address ones, after the round
        // trip.
        Assert.Equal(profile, fiscal.GetFiscalConfig(TestStore.Company, TestStore.Branch));
    }

    [Fact]
    public void Fiscal_Xml_RegimeNormal_TotalsSumItemIcms()
    {
        // With CRT 3 and an 18 % rate, each 9.00 base gives 1.62 ICMS. The totals add up to 18.00
        // and 3.24.
        var input = Input("VENDA-1", Profile() with { TaxRegimeCrt = 3 });
        input = input with { Items = input.Items.Select(i => i with { IcmsAliquot = 18 }).ToList() };
        var (xml, _) = NfceGenerator.BuildNfceXml(input, new string('3', 44), DateTimeOffset.UtcNow);
        // A count of 2 means both items carry their own ICMS group.
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Count(xml, "<vBC>9.00</vBC><pICMS>18.00</pICMS><vICMS>1.62</vICMS>"));
        Assert.Contains("<ICMSTot><vBC>18.00</vBC><vICMS>3.24</vICMS>", xml);
    }

    [Fact]
    public void Fiscal_QrCode_OnlineAndContingency()
    {
        var key = new string('3', 44);
        var day = new DateTimeOffset(2025, 3, 7, 15, 0, 0, TimeSpan.Zero);
        static string Sha1(string text) => Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        // Only the mode changes between the two URLs. The amount of 1 800 cents, the digest
        // "ab+/=", the CSC id and the CSC are fixed.
        string Url(FiscalIssueMode mode) => NfceGenerator.GenerateQrCodeUrl(key, FiscalEnvironment.HOMOLOGACAO, mode, day, 1800, "ab+/=", "000001", "CSC-SEGREDO", "SP");

        // In the online URL the payload is hashed with the CSC appended, and the hex SHA-1 is the
        // last field.
        var online = $"{key}|2|2|1";
        Assert.Equal($"https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode?p={online}|{Sha1(online + "CSC-SEGREDO")}", Url(FiscalIssueMode.NORMAL));
        // digVal is the hex of the digest's characters: "ab+/=" is 61 62 2b 2f 3d.
        var offline = $"{key}|2|2|07|18.00|61622b2f3d|1";
        Assert.Equal($"https://www.homologacao.nfce.fazenda.sp.gov.br/qrcode?p={offline}|{Sha1(offline + "CSC-SEGREDO")}", Url(FiscalIssueMode.CONTINGENCY_OFFLINE));
    }
}
