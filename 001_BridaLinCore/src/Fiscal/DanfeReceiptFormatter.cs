/*
 * Builds the printable text of a 48-column NFC-e consumer receipt from an issued invoice result
 * and its input, and returns it with a few summary strings. FormatDanfe appends the sections in a
 * fixed order into one StringBuilder, adding up subtotal, discounts and change as it walks the
 * items and payments. Center and FormatLine do all of the layout: Center left-pads a line so it
 * sits in the middle, and FormatLine puts a label on the left and a value against the right edge.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Fiscal;

/// <summary>
/// Formata o Documento Auxiliar da Nota Fiscal de Consumidor (DANFE NFC-e) de 48 colunas.
/// </summary>
public static class DanfeReceiptFormatter
{
    public static DanfeReceiptContent FormatDanfe(FiscalInvoiceResult invoice, FiscalInvoiceInput input)
    {
        var sb = new StringBuilder();
        string divider = new string('=', 48);
        string subDivider = new string('-', 48);

        // Formatar Chave de Acesso com espaçamento
        var formattedKeyBuilder = new StringBuilder();
        // Puts a space before every index that is a multiple of four except zero, so the key
        // prints in groups of four, e.g. "12345678" becomes "1234 5678". A spaced key wider than
        // 48 characters is printed uncentered, because Center returns long text unchanged.
        for (int i = 0; i < invoice.AccessKey.Length; i++)
        {
            if (i > 0 && i % 4 == 0) formattedKeyBuilder.Append(' ');
            formattedKeyBuilder.Append(invoice.AccessKey[i]);
        }
        string formattedKey = formattedKeyBuilder.ToString();

        // 1. Cabeçalho Emitente
        sb.AppendLine(divider);
        // The trade name falls back to the legal name only when it is null; an empty trade name
        // makes Center return an empty line.
        sb.AppendLine(Center(input.Config.TradeName ?? input.Config.LegalName, 48));
        sb.AppendLine(Center(input.Config.LegalName, 48));
        sb.AppendLine(Center($"CNPJ: {input.Config.Cnpj}  IE: {input.Config.StateRegistration}", 48));
        sb.AppendLine(Center($"{input.Config.Street}, {input.Config.Number} - {input.Config.District}", 48));
        sb.AppendLine(Center($"{input.Config.StateUf} - CEP: {input.Config.PostalCode}", 48));
        sb.AppendLine(divider);

        // 2. Título DANFE
        sb.AppendLine(Center("DANFE NFC-e", 48));
        sb.AppendLine(Center("Documento Auxiliar da Nota Fiscal de Consumidor Eletrônica", 48));
        sb.AppendLine(Center("NÃO PERMITE APROVEITAMENTO DE CRÉDITO DE ICMS", 48));

        // The contingency banner depends on IssueMode alone, while the authorization block further
        // down depends only on whether a protocol number is present.
        if (invoice.IssueMode == FiscalIssueMode.CONTINGENCY_OFFLINE)
        {
            sb.AppendLine(divider);
            sb.AppendLine(Center("********************************************", 48));
            sb.AppendLine(Center("EMITIDA EM CONTINGÊNCIA", 48));
            sb.AppendLine(Center("Pendente de autorização pelo Fisco", 48));
            sb.AppendLine(Center("********************************************", 48));
        }
        sb.AppendLine(subDivider);

        // 3. Cabeçalho da Tabela de Itens
        sb.AppendLine("#   CODIGO   DESCRICAO");
        sb.AppendLine("    QTD x VL.UNIT (R$)                  TOTAL (R$)");
        sb.AppendLine(subDivider);

        // 4. Itens
        long subtotalCents = 0;
        long totalDiscountCents = 0;

        foreach (var item in input.Items)
        {
            // Rounds half away from zero to whole cents, e.g. quantity 1.5 at 333 cents gives
            // 499.5, which becomes 500. This rounded value feeds the subtotal, while the item line
            // itself prints item.TotalCents.
            long lineTotalCents = (long)Math.Round(item.Quantity * item.UnitPriceCents, 0, MidpointRounding.AwayFromZero);
            subtotalCents += lineTotalCents;
            totalDiscountCents += item.DiscountCents;

            // Linha 1: # | Código | Nome (Truncado em 32 caracteres)
            string itemNumStr = item.ItemNumber.ToString("D3");
            // Pads short codes and cuts long ones, so the code always takes exactly 8 columns.
            string codeStr = item.ProductCode.PadRight(8).Substring(0, 8);
            // With the 3-digit number, the 8-column code and two spaces, a 32-character name keeps
            // the line at 45 columns.
            string nameStr = item.Description.Length > 32 ? item.Description.Substring(0, 32) : item.Description;
            sb.AppendLine($"{itemNumStr} {codeStr} {nameStr}");

            // Linha 2: Quantidade x Valor Unit  ... TOTAL DO ITEM ALINHADO À DIREITA
            string qtyUnitStr = $"{item.Quantity:N3} {item.Unit} x R$ {item.UnitPriceCents / 100m:N2}";
            // Monetary text uses the current culture's N2 format. The 14-column right-aligned
            // total after a 34-column left part fills exactly 48 columns when the left part fits
            // in 34.
            string lineTotalStr = $"R$ {item.TotalCents / 100m:N2}".PadLeft(14);
            
            // Formatar com padding para alinhar na coluna direita de 48
            sb.AppendLine(qtyUnitStr.PadRight(34) + lineTotalStr);

            // Exibir desconto se houver
            if (item.DiscountCents > 0)
            {
                sb.AppendLine($"    Desconto item: -R$ {item.DiscountCents / 100m:N2}");
            }
        }

        sb.AppendLine(subDivider);

        // 5. Totais
        long totalPayCents = Math.Max(0, subtotalCents - totalDiscountCents);
        sb.AppendLine(FormatLine("QTD. TOTAL DE ITENS:", input.Items.Count.ToString(), 48));
        sb.AppendLine(FormatLine("SUBTOTAL:", $"R$ {subtotalCents / 100m:N2}", 48));
        if (totalDiscountCents > 0)
        {
            sb.AppendLine(FormatLine("DESCONTOS:", $"-R$ {totalDiscountCents / 100m:N2}", 48));
        }
        sb.AppendLine(FormatLine("VALOR TOTAL A PAGAR:", $"R$ {totalPayCents / 100m:N2}", 48));
        sb.AppendLine(subDivider);

        // 6. Pagamento
        sb.AppendLine("FORMA DE PAGAMENTO                    VALOR PAGO (R$)");
        long totalChangeCents = 0;
        foreach (var pay in input.Payments)
        {
            totalChangeCents += pay.ChangeCents;
            string payForma = pay.Method switch
            {
                BridaLin.Core.Payments.PaymentMethod.CASH => "Dinheiro",
                BridaLin.Core.Payments.PaymentMethod.PIX => "Pix Dinamico",
                BridaLin.Core.Payments.PaymentMethod.DEBIT_CARD => "Cartao Debito",
                BridaLin.Core.Payments.PaymentMethod.CREDIT_CARD => $"Cartao Credito ({pay.Installments}x)",
                BridaLin.Core.Payments.PaymentMethod.TEF => "TEF Cartao",
                BridaLin.Core.Payments.PaymentMethod.VOUCHER_ALIMENTACAO => "Vale Alimentacao",
                BridaLin.Core.Payments.PaymentMethod.VOUCHER_REFEICAO => "Vale Refeicao",
                _ => pay.Method.ToString()
            };

            // Shows the amount tendered, which is the applied amount plus that payment's change.
            // The change of all payments is summed and printed once as TROCO.
            sb.AppendLine(FormatLine(payForma, $"R$ {(pay.AmountCents + pay.ChangeCents) / 100m:N2}", 48));
        }
        if (totalChangeCents > 0)
        {
            sb.AppendLine(FormatLine("TROCO:", $"R$ {totalChangeCents / 100m:N2}", 48));
        }
        sb.AppendLine(subDivider);

        // 7. Tributos (Lei 12.741/2012)
        sb.AppendLine(Center("Informacao dos Tributos Totais Incidentes", 48));
        sb.AppendLine(Center("(Lei Federal 12.741/2012): R$ 0,00", 48));
        sb.AppendLine(subDivider);

        // 8. Identificação do Consumidor
        if (!string.IsNullOrWhiteSpace(input.CustomerCpfOrCnpj))
        {
            sb.AppendLine(Center($"CONSUMIDOR: CPF/CNPJ {input.CustomerCpfOrCnpj}", 48));
            if (!string.IsNullOrWhiteSpace(input.CustomerName))
            {
                sb.AppendLine(Center(input.CustomerName, 48));
            }
        }
        else
        {
            sb.AppendLine(Center("CONSUMIDOR NAO IDENTIFICADO", 48));
        }
        sb.AppendLine(subDivider);

        // 9. Identificação da Nota
        sb.AppendLine(Center($"NFC-e Serie {invoice.Series}  Nro {invoice.Number:D9}", 48));
        // FromUnixTimeSeconds yields a zero offset, so issue and authorization times print in UTC
        // rather than local time.
        sb.AppendLine(Center($"Emissao: {DateTimeOffset.FromUnixTimeSeconds(invoice.IssuedAt):dd/MM/yyyy HH:mm:ss}", 48));
        sb.AppendLine(Center("Consulte pela Chave de Acesso em:", 48));
        // Only the SP state gets its own consultation address. Every other UF gets the second
        // address.
        sb.AppendLine(Center(input.Config.StateUf == "SP" ? "https://www.nfce.fazenda.sp.gov.br/consulta" : "https://www.sefaz.rs.gov.br/nfce/consulta", 48));
        sb.AppendLine(Center("CHAVE DE ACESSO:", 48));
        sb.AppendLine(Center(formattedKey, 48));
        sb.AppendLine(subDivider);

        // 10. Autorização
        if (!string.IsNullOrWhiteSpace(invoice.ProtocolNumber))
        {
            sb.AppendLine(Center($"Protocolo de Autorizacao: {invoice.ProtocolNumber}", 48));
            // When AuthorizedAt is null, the issue time is printed as the authorization date.
            sb.AppendLine(Center($"Data de Autorizacao: {DateTimeOffset.FromUnixTimeSeconds(invoice.AuthorizedAt ?? invoice.IssuedAt):dd/MM/yyyy HH:mm:ss}", 48));
        }
        else
        {
            sb.AppendLine(Center("DOCUMENTO FISCAL EMITIDO EM CONTINGENCIA", 48));
            sb.AppendLine(Center("Transmissao obrigatoria em ate 24 horas", 48));
        }

        // 11. QR Code de Leitura Impressa
        sb.AppendLine(Center("Consulta via leitor de QR Code:", 48));
        sb.AppendLine(Center(invoice.QrCodeUrl, 48));
        sb.AppendLine(divider);

        // The summary strings fall back to "Consumidor Final" when there is no customer document
        // and to "CONTINGENCIA" when there is no protocol. The last argument is the complete
        // receipt text.
        return new DanfeReceiptContent(
            formattedKey,
            input.Config.LegalName,
            $"{input.Items.Count} itens registrados",
            $"R$ {totalPayCents / 100m:N2}",
            $"{input.Payments.Count} pagamento(s)",
            "Lei 12.741/2012",
            input.CustomerCpfOrCnpj ?? "Consumidor Final",
            invoice.ProtocolNumber ?? "CONTINGENCIA",
            invoice.QrCodeUrl,
            sb.ToString());
    }

    /// <summary>
    /// Pads on the left only, using (width − length) / 2 spaces rounded down. For example, "DANFE
    /// NFC-e" (11 characters) gets 18 leading spaces and no trailing ones. Null or empty text gives
    /// an empty string.
    /// </summary>
    private static string Center(string text, int width)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        if (text.Length >= width) return text;
        int spaces = (width - text.Length) / 2;
        return text.PadLeft(spaces + text.Length);
    }

    /// <summary>
    /// Pads the label so the value ends at column width. For example, right "R$ 10,00" (8
    /// characters) leaves 40 columns for the label. If the label would reach the value, it is cut
    /// to leave one space before it.
    /// </summary>
    private static string FormatLine(string left, string right, int width)
    {
        int rightSpaceLen = width - right.Length;
        if (rightSpaceLen <= left.Length)
        {
            left = left.Substring(0, rightSpaceLen - 1);
        }
        return left.PadRight(rightSpaceLen) + right;
    }
}
