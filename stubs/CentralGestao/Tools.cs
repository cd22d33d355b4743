// Stands in for the Central Gestão server: the small computations it does (TOTP, NFC-e access key, PIX code, DANFE PDF).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace CentralGestao;

public static class Tools
{
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>RFC 6238 code (HMAC-SHA1, 30 s, 6 digits) of a base32 secret at the given time step offset.</summary>
    public static string Totp(string base32Secret, DateTimeOffset at)
    {
        var key = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var ch in base32Secret.Trim().TrimEnd('=').ToUpperInvariant())
        {
            buffer = (buffer << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(ch);
            bits += 5;
            if (bits >= 8) { key.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        var counter = BitConverter.GetBytes(at.ToUnixTimeSeconds() / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = HMACSHA1.HashData(key.ToArray(), counter);
        var o = hash[^1] & 0x0F;
        var code = ((hash[o] & 0x7F) << 24 | hash[o + 1] << 16 | hash[o + 2] << 8 | hash[o + 3]) % 1_000_000;
        return code.ToString("000000", Inv);
    }

    /// <summary>Accepts the code of the current 30 s step or of the one before/after (clock drift).</summary>
    public static bool TotpOk(string secret, string? code, DateTimeOffset now)
        => code is { Length: 6 } && new[] { -30, 0, 30 }.Any(s => Totp(secret, now.AddSeconds(s)) == code);

    public static byte[] PasswordHash(string password, byte[] salt)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 10_000, HashAlgorithmName.SHA256, 32);

    /// <summary>44-digit NFC-e access key: cUF AAMM CNPJ mod serie nNF tpEmis cNF and the mod-11 check digit.</summary>
    public static string AccessKey(string uf, DateTimeOffset at, string cnpj, int series, long number, string tpEmis)
    {
        var cnf = RandomNumberGenerator.GetInt32(10_000_000, 100_000_000).ToString(Inv);
        var body = $"{uf}{at:yyMM}{cnpj}65{series:000}{number:000000000}{tpEmis}{cnf}";
        int sum = 0, weight = 2;
        for (var i = body.Length - 1; i >= 0; i--) { sum += (body[i] - '0') * weight; weight = weight == 9 ? 2 : weight + 1; }
        var rest = sum % 11;
        return body + (rest < 2 ? 0 : 11 - rest);
    }

    /// <summary>PIX "copia e cola" (EMV BR Code) for a charge, with its CRC16-CCITT.</summary>
    public static string PixCode(string key, string name, string city, decimal amount, string txid)
    {
        static string F(string id, string v) => id + v.Length.ToString("00", Inv) + v;
        static string Cut(string v, int n) => v.Length > n ? v[..n] : v;
        var payload = F("00", "01") + F("01", "12") + F("26", F("00", "br.gov.bcb.pix") + F("01", key)) + F("52", "0000")
            + F("53", "986") + F("54", amount.ToString("0.00", Inv)) + F("58", "BR") + F("59", Cut(name, 25))
            + F("60", Cut(city, 15)) + F("62", F("05", Cut(txid, 25))) + "6304";
        ushort crc = 0xFFFF;
        foreach (var b in Encoding.UTF8.GetBytes(payload))
        {
            crc ^= (ushort)(b << 8);
            for (var i = 0; i < 8; i++) crc = (ushort)((crc & 0x8000) != 0 ? (crc << 1) ^ 0x1021 : crc << 1);
        }
        return payload + crc.ToString("X4", Inv);
    }

    /// <summary>A one-page PDF (Courier, 80 mm strip) holding the given lines of text.</summary>
    public static byte[] Pdf(IReadOnlyList<string> lines)
    {
        var height = 40 + lines.Count * 9;
        var text = new StringBuilder($"BT /F1 7 Tf 9 TL 8 {height - 20} Td\n");
        foreach (var line in lines)
            text.Append('(').Append(line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") '\n");
        text.Append("ET");
        var content = Encoding.Latin1.GetBytes(text.ToString());
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 227 {height}] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Courier /Encoding /WinAnsiEncoding >>",
            $"<< /Length {content.Length} >>\nstream\n" + Encoding.Latin1.GetString(content) + "\nendstream",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:0000000000} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
