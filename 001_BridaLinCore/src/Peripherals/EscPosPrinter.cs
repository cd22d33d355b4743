/*
 * Builds raw ESC/POS byte streams for a thermal receipt printer: a preformatted fiscal receipt, a
 * non-fiscal receipt, a cash movement slip, a shift reconciliation slip and a hardware test page.
 * Each builder opens a MemoryStream, writes the init command, may write the drawer pulse, then
 * interleaves the shared command arrays with text lines. All text goes through the private
 * WriteLine helper. Because alignment and bold commands remain in effect on the printer until
 * changed, each builder brackets and resets them in a fixed order. Each builder ends with a line
 * feed command and an optional cut, and returns the finished byte array.
 */
using System.Text;
using BridaLin.Core.Fiscal;

namespace BridaLin.Core.Peripherals;

public static class EscPosPrinter
{
    /// <summary>
    /// Single-byte encoding shared by every text line, so accented Portuguese letters such as Ç or
    /// Ã each become one byte; characters outside Latin-1 are replaced by the encoder's fallback.
    /// </summary>
    private static readonly Encoding ReceiptEncoding = Encoding.GetEncoding("ISO-8859-1");

    // ESC/POS Control Codes
    public static readonly byte[] CmdInit = new byte[] { 0x1B, 0x40 };
    /// <summary>
    /// Alignment stays active for every following line until another alignment command is written,
    /// which is why the builders switch back to left before body text.
    /// </summary>
    public static readonly byte[] CmdAlignLeft = new byte[] { 0x1B, 0x61, 0x00 };
    public static readonly byte[] CmdAlignCenter = new byte[] { 0x1B, 0x61, 0x01 };
    public static readonly byte[] CmdAlignRight = new byte[] { 0x1B, 0x61, 0x02 };

    /// <summary>
    /// Bold on and off are written as a pair around the emphasised lines; a missing off would leave
    /// all later text bold.
    /// </summary>
    public static readonly byte[] CmdBoldOn = new byte[] { 0x1B, 0x45, 0x01 };
    public static readonly byte[] CmdBoldOff = new byte[] { 0x1B, 0x45, 0x00 };

    public static readonly byte[] CmdDoubleHeightOn = new byte[] { 0x1D, 0x21, 0x01 }; // Height x2
    public static readonly byte[] CmdDoubleWidthHeightOn = new byte[] { 0x1D, 0x21, 0x11 }; // Width x2, Height x2
    public static readonly byte[] CmdNormalSize = new byte[] { 0x1D, 0x21, 0x00 };

    public static readonly byte[] CmdCutPaper = new byte[] { 0x1D, 0x56, 0x42, 0x00 }; // Partial cut with feed

    // Cash drawer: pin 2, 50ms on / 500ms off pulse
    public static readonly byte[] CmdOpenDrawer = new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA };

    // Feed Lines
    public static readonly byte[] CmdFeed3Lines = new byte[] { 0x1B, 0x64, 0x03 };
    public static readonly byte[] CmdFeed5Lines = new byte[] { 0x1B, 0x64, 0x05 };

    /// <summary>
    /// Returns a copy so a caller that modifies the result cannot change the shared static array.
    /// </summary>
    public static byte[] GetDrawerKickBytes() => (byte[])CmdOpenDrawer.Clone();

    public static byte[] GetCutPaperBytes() => (byte[])CmdCutPaper.Clone();

    /// <summary>
    /// Takes receipt text that is already laid out and only adds emphasis. Lines are copied as they
    /// are, and the column count does not trim or pad them.
    /// </summary>
    public static byte[] BuildDanfeEscPos(
        DanfeReceiptContent receiptContent,
        int widthCols = 48,
        bool cutPaper = true,
        bool openDrawer = false)
    {
        using var ms = new MemoryStream();
        ms.Write(CmdInit);

        if (openDrawer)
        {
            // Written right after init and ahead of any text, so the drawer opens before printing
            // starts.
            ms.Write(CmdOpenDrawer);
        }

        // Parse raw receipt lines and apply formatting emphasis
        using var sr = new StringReader(receiptContent.RawReceiptText);
        string? line;
        // ReadLine splits on CR, LF or CRLF, and each line is re-emitted with LF only; an empty
        // RawReceiptText yields no lines, leaving only the init, optional drawer pulse, feed and
        // cut.
        while ((line = sr.ReadLine()) != null)
        {
            // Apply simple heuristic highlighting
            if (line.TrimStart().StartsWith("DANFE NFC-e") || line.Contains("VALOR TOTAL A PAGAR") || line.Contains("EMITIDA EM CONTINGÊNCIA"))
            {
                // Lines that start with the DANFE heading or contain the total-to-pay or
                // contingency text are wrapped in bold; matching is case-sensitive.
                ms.Write(CmdBoldOn);
                WriteLine(ms, line);
                ms.Write(CmdBoldOff);
            }
            else if (line.Contains("=====") || line.Contains("-----"))
            {
                WriteLine(ms, line);
            }
            else
            {
                WriteLine(ms, line);
            }
        }

        // The feed comes before the optional cut, so the cut falls below the last printed line.
        ms.Write(CmdFeed3Lines);
        if (cutPaper)
        {
            ms.Write(CmdCutPaper);
        }

        return ms.ToArray();
    }

    public static byte[] BuildNonFiscalReceipt(
        string title,
        IEnumerable<string> lines,
        int widthCols = 48,
        bool cutPaper = true,
        bool openDrawer = false)
    {
        using var ms = new MemoryStream();

        ms.Write(CmdInit);

        if (openDrawer)
        {
            ms.Write(CmdOpenDrawer);
        }

        // Both rules are exactly widthCols characters long; zero gives empty lines and a negative
        // value makes the string constructor throw.
        string separator = new('=', widthCols);
        string thinSeparator = new('-', widthCols);

        ms.Write(CmdAlignCenter);
        ms.Write(CmdBoldOn);
        WriteLine(ms, separator);
        WriteLine(ms, "COMPROVANTE NÃO FISCAL");
        // Uppercased with invariant culture, so the result does not depend on the machine locale.
        WriteLine(ms, title.ToUpperInvariant());
        ms.Write(CmdBoldOff);

        // Timestamp comes from the local clock at build time, not from any value passed in.
        WriteLine(ms, $"{DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        WriteLine(ms, thinSeparator);
        // Body lines print left-aligned and are not wrapped or truncated to widthCols.
        ms.Write(CmdAlignLeft);

        foreach (string line in lines)
        {
            WriteLine(ms, line);
        }

        WriteLine(ms, separator);
        ms.Write(CmdAlignCenter);
        WriteLine(ms, "BRIDALIN CAIXA - SUPORTE OPERACIONAL");
        ms.Write(CmdFeed3Lines);

        if (cutPaper)
        {
            ms.Write(CmdCutPaper);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Unlike the other builders, this one opens the drawer by default.
    /// </summary>
    public static byte[] BuildCashMovementReceipt(
        string movementType,
        string operatorName,
        decimal amount,
        string reason,
        string terminalId,
        int widthCols = 48,
        bool cutPaper = true,
        bool openDrawer = true)
    {
        using var ms = new MemoryStream();
        ms.Write(CmdInit);

        if (openDrawer)
        {
            ms.Write(CmdOpenDrawer);
        }

        string separator = new('=', widthCols);
        string thinSeparator = new('-', widthCols);

        ms.Write(CmdAlignCenter);
        ms.Write(CmdBoldOn);
        WriteLine(ms, separator);
        WriteLine(ms, "COMPROVANTE DE " + movementType.ToUpperInvariant());
        WriteLine(ms, "CONTROLE INTERNO DE CAIXA");
        ms.Write(CmdBoldOff);

        WriteLine(ms, thinSeparator);
        ms.Write(CmdAlignLeft);
        WriteLine(ms, $"DATA / HORA: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        WriteLine(ms, "TERMINAL:    " + terminalId);
        WriteLine(ms, "OPERADOR:    " + operatorName);
        WriteLine(ms, thinSeparator);

        ms.Write(CmdBoldOn);
        // N2 uses the current culture: 1234.5 prints as 1.234,50 under pt-BR and as 1,234.50 under
        // invariant culture.
        WriteLine(ms, $"VALOR:       R$ {amount:N2}");
        ms.Write(CmdBoldOff);

        WriteLine(ms, "MOTIVO:      " + reason);
        WriteLine(ms, thinSeparator);

        ms.Write(CmdAlignCenter);
        // The feed sits between the details and the underscore line, leaving blank paper above it
        // for a handwritten signature.
        ms.Write(CmdFeed3Lines);
        // Fixed 35-character signature line, independent of widthCols.
        WriteLine(ms, "___________________________________");
        WriteLine(ms, "Assinatura do Operador / Fiscal");
        WriteLine(ms, separator);

        if (cutPaper)
        {
            ms.Write(CmdCutPaper);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Only formats the figures it is given; difference and calculated cash are not derived from
    /// the other arguments here.
    /// </summary>
    public static byte[] BuildCashShiftSummaryReceipt(
        string title,
        string operatorName,
        string terminalId,
        DateTime openedAt,
        DateTime? closedAt,
        decimal openingBalance,
        decimal declaredCash,
        decimal calculatedCash,
        decimal differenceCash,
        int widthCols = 48,
        bool cutPaper = true,
        bool openDrawer = false)
    {
        using var ms = new MemoryStream();
        ms.Write(CmdInit);

        if (openDrawer)
        {
            ms.Write(CmdOpenDrawer);
        }

        string separator = new('=', widthCols);
        string thinSeparator = new('-', widthCols);

        ms.Write(CmdAlignCenter);
        ms.Write(CmdBoldOn);
        WriteLine(ms, separator);
        WriteLine(ms, title.ToUpperInvariant());
        WriteLine(ms, "CONCILIAÇÃO OPERACIONAL DE TURNO");
        ms.Write(CmdBoldOff);

        WriteLine(ms, thinSeparator);
        ms.Write(CmdAlignLeft);
        WriteLine(ms, "TERMINAL:      " + terminalId);
        WriteLine(ms, "OPERADOR:      " + operatorName);
        WriteLine(ms, $"ABERTURA:      {openedAt:dd/MM/yyyy HH:mm:ss}");
        // The closing time line is omitted while closedAt is null, such as for a shift that is
        // still open.
        if (closedAt.HasValue)
        {
            WriteLine(ms, $"FECHAMENTO:    {closedAt.Value:dd/MM/yyyy HH:mm:ss}");
        }
        WriteLine(ms, thinSeparator);

        WriteLine(ms, $"FUNDO INICIAL:  R$ {openingBalance:N2}");
        WriteLine(ms, $"VALOR APURADO:  R$ {calculatedCash:N2}");
        WriteLine(ms, $"DECLARADO:      R$ {declaredCash:N2}");

        ms.Write(CmdBoldOn);
        // The sign is always written explicitly: -12.5 prints as -R$ 12,50 under pt-BR, and zero
        // prints as +R$ 0,00.
        string diffStr = differenceCash >= 0 ? $"+R$ {differenceCash:N2}" : $"-R$ {Math.Abs(differenceCash):N2}";
        WriteLine(ms, "DIFERENÇA:      " + diffStr);
        ms.Write(CmdBoldOff);
        WriteLine(ms, thinSeparator);

        ms.Write(CmdAlignCenter);
        ms.Write(CmdFeed3Lines);
        WriteLine(ms, "___________________________________");
        WriteLine(ms, "Conferência e Visto de Fechamento");
        WriteLine(ms, separator);

        if (cutPaper)
        {
            ms.Write(CmdCutPaper);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Cutting follows config.AutoCutPaper rather than a parameter, and the drawer is never pulsed.
    /// The rule width comes from widthCols, not from config.PaperWidthCols.
    /// </summary>
    public static byte[] BuildHardwareTestReceipt(
        PeripheralConfigRecord config,
        int widthCols = 48)
    {
        using var ms = new MemoryStream();
        ms.Write(CmdInit);

        string separator = new('=', widthCols);
        string thinSeparator = new('-', widthCols);

        ms.Write(CmdAlignCenter);
        ms.Write(CmdBoldOn);
        WriteLine(ms, separator);
        WriteLine(ms, "TESTE DE COMUNICAÇÃO DE IMPRESSORA");
        WriteLine(ms, "BRIDALIN CAIXA - HARDWARE TEST");
        ms.Write(CmdBoldOff);

        WriteLine(ms, thinSeparator);
        ms.Write(CmdAlignLeft);
        // Enum values print as their member names.
        WriteLine(ms, $"TIPO:       {config.Type}");
        WriteLine(ms, "DISPOSITIVO:" + config.DeviceName);
        WriteLine(ms, "FABRICANTE: " + config.Brand);
        WriteLine(ms, "MODELO:     " + config.Model);
        WriteLine(ms, $"PORTA:      {config.PortType} ({config.PortName})");
        WriteLine(ms, $"BAUD RATE:  {config.BaudRate} bps");
        WriteLine(ms, $"COLUNAS:    {config.PaperWidthCols} colunas");
        WriteLine(ms, "CORTE AUTO: " + (config.AutoCutPaper ? "SIM" : "NÃO"));
        WriteLine(ms, "GAVETA:     " + (config.AutoOpenDrawerOnCash ? "SIM" : "NÃO"));
        WriteLine(ms, $"DATA/HORA:  {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        WriteLine(ms, thinSeparator);

        ms.Write(CmdBoldOn);
        WriteLine(ms, "TESTE DE TEXTO NORMAL: 1234567890");
        // Accented letters here show on paper whether the Latin-1 mapping matches the printer's
        // code page.
        WriteLine(ms, "TESTE DE CARACTERES: A B C Ç Ã É Ó Ú");
        ms.Write(CmdBoldOff);

        WriteLine(ms, separator);
        ms.Write(CmdAlignCenter);
        WriteLine(ms, "COMUNICAÇÃO REALIZADA COM SUCESSO!");
        ms.Write(CmdFeed3Lines);

        if (config.AutoCutPaper)
        {
            ms.Write(CmdCutPaper);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Appends LF only, with no CR, and writes the encoded bytes at the stream's current position.
    /// </summary>
    private static void WriteLine(MemoryStream ms, string text)
    {
        var bytes = ReceiptEncoding.GetBytes(text + "\n");
        ms.Write(bytes, 0, bytes.Length);
    }
}
