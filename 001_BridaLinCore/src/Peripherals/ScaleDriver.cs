/*
 * Turns a serial scale's raw reply into a ScaleReading. GetEnquiryBytes gives the byte to send,
 * and ParseResponse decodes the ASCII reply and hands it to one parser chosen by protocol. Elgin
 * reuses the Toledo parser, and unknown protocols fall back to plain digit parsing. Every failure
 * comes back as an unsuccessful reading with a message instead of an exception.
 */
using System.Buffers;
using System.Globalization;
using System.IO.Ports;
using System.Linq;

namespace BridaLin.Core.Peripherals;

public static class ScaleDriver
{
    // Bytes de controle padrão para solicitação de peso
    public const byte ENQ = 0x05;
    public const byte STX = 0x02;
    public const byte ETX = 0x03;

    /// <summary>
    /// Both switch arms yield the same single byte, so every protocol is sent ENQ.
    /// </summary>
    public static byte[] GetEnquiryBytes(ScaleProtocol protocol)
    {
        // Todos os protocolos suportados recebem o byte 05h
        return protocol switch
        {
            ScaleProtocol.TOLEDO_P03 or ScaleProtocol.ELGIN_DP => new byte[] { ENQ },
            _ => new byte[] { ENQ }
        };
    }

    public static ScaleReading ParseResponse(byte[] buffer, ScaleProtocol protocol)
    {
        if (buffer == null || buffer.Length == 0)
            return new ScaleReading(false, 0, false, false, true, "", "Sem resposta da balança serial.");

        string raw = System.Text.Encoding.ASCII.GetString(buffer).Trim();

        return protocol switch
        {
            ScaleProtocol.TOLEDO_P03 => ParseToledoP03(buffer, raw),
            ScaleProtocol.FILIZOLA_P05 => ParseFilizolaP05(buffer, raw),
            ScaleProtocol.URANO_POP => ParseUrano(raw),
            ScaleProtocol.ELGIN_DP => ParseElgin(buffer, raw),
            _ => ParseGenericDigits(raw)
        };
    }

    public static ScaleReading ParseToledoP03(byte[] buffer, string raw)
    {
        // The instability and overload checks run before digit extraction, so a reply starting
        // with 'I' or 'S' never yields a weight even if it contains digits.
        if (raw.Contains("INST") || raw.Contains("IIIII") || raw.StartsWith('I'))
            return new ScaleReading(false, 0, false, false, false, raw, "Peso instável na balança.");
        
        if (raw.Contains("SOBRE") || raw.Contains("OVER") || raw.Contains("SSSSS") || raw.StartsWith('S'))
            return new ScaleReading(false, 0, false, true, false, raw, "Sobrecarga na balança.");

        // Filtra apenas os dígitos do peso líquido
        string digits = new string(raw.Where(char.IsDigit).ToArray());
        // Replies with fewer than three digits are rejected. For example, digits "01500" give 1500
        // / 1000 = 1.5 kg.
        if (digits.Length < 3)
            return new ScaleReading(false, 0, false, false, true, raw, "Formato de peso inválido da balança.");

        if (long.TryParse(digits, out long units))
        {
            decimal weightKg = units / 1000.0m; // P03 Toledo envia o peso em gramas
            bool isZero = weightKg == 0;
            return new ScaleReading(true, weightKg, true, false, isZero, raw, null);
        }

        return new ScaleReading(false, 0, false, false, false, raw, "Não foi possível converter os bytes de peso.");
    }

    public static ScaleReading ParseFilizolaP05(byte[] buffer, string raw)
    {
        // Exemplo: "ST GS 001.500 kg"
        string digits = new string(raw.Where(char.IsDigit).ToArray());
        if (digits.Length >= 5)
        {
            // Only the last five digits are kept. For example, "ST GS 001.500 kg" gives digits
            // "001500" and tail "01500", so the weight is 1.5 kg. Any higher digits are dropped.
            string tail = digits[^5..];
            if (long.TryParse(tail, out long units))
            {
                decimal weightKg = units / 1000.0m;
                return new ScaleReading(true, weightKg, true, false, weightKg == 0, raw, null);
            }
        }
        return new ScaleReading(false, 0, false, false, false, raw, "Formato Filizola inválido.");
    }

    public static ScaleReading ParseUrano(string raw)
    {
        // The comma becomes a period so that "1,250" reads as 1.25 kg rather than as a
        // thousands-separated 1250. A value parsed here is taken as kilograms directly, with no
        // division.
        if (decimal.TryParse(raw.Replace(',', '.').Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal w))
            return new ScaleReading(true, w, true, false, w == 0, raw, null);
        
        // Alternativa se tiver apenas dígitos, assume KG com 3 casas decimais
        if (long.TryParse(new string(raw.Where(char.IsDigit).ToArray()), out long units))
        {
            // This path is reached only when the decimal parse fails. A reply with no digits fails
            // TryParse and falls through to the error.
            decimal weightKg = units / 1000m;
            return new ScaleReading(true, weightKg, true, false, units == 0, raw, null);
        }
        return new ScaleReading(false, 0, false, false, false, raw, "Formato Urano inválido.");
    }

    public static ScaleReading ParseElgin(byte[] buffer, string raw)
    {
        return ParseToledoP03(buffer, raw);
    }

    private static ScaleReading ParseGenericDigits(string raw)
    {
        // There is no length check here, so a single digit "5" gives 0.005 kg.
        if (long.TryParse(new string(raw.Where(char.IsDigit).ToArray()), out long units))
        {
            decimal weightKg = units / 1000.0m;
            return new ScaleReading(true, weightKg, true, false, weightKg == 0, raw, null);
        }
        return new ScaleReading(false, 0, false, false, false, raw, "Protocolo desconhecido.");
    }
}
