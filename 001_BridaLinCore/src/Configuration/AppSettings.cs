/*
 * Holds the terminal's connection settings as JSON and validates them on both load and save, so an
 * invalid file is neither accepted nor written.
 */
using System.Text.Json;

namespace BridaLin.Core.Configuration;

public sealed record AppSettings(
    string Environment, string BaseUrl,
    string? CompanyId = null, string? BranchId = null, string? TerminalId = null)
{
    public void Validate()
    {
        if (Environment is not ("development" or "staging" or "production"))
            throw new ArgumentException("Ambiente inválido.");
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || (uri.Scheme != "https" && !(Environment == "development" && uri.Scheme == "http" && uri.IsLoopback)))
            throw new ArgumentException("Use HTTPS; HTTP apenas em loopback no desenvolvimento. Não inclua credenciais na URL.");
    }

    public static AppSettings Load(string path)
    {
        // A JSON literal null deserializes to null and becomes an InvalidDataException.
        var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Configuração ausente.");
        settings.Validate();
        return settings;
    }

    public void Save(string path)
    {
        Validate();
        File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
