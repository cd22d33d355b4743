/*
 * Defines the sale and cash-register state records read from the ERP server, plus JSON extension
 * helpers that read fields leniently. Missing, null or undefined properties count as absent and
 * yield null, empty text, zero, false, a default element or an empty sequence instead of throwing.
 * Str is the base reader, so numbers parse whether sent as JSON numbers or strings.
 */
using System.Text.Json;

namespace BridaLin.Core.Erp;

/// <summary>
/// Leitura das APIs ERP que alimentam os paineis de vendas (<c>_painelVendas</c>, <c>_painelContas</c>)
/// e o estado das caixas (<c>_gestaoCaixa</c>, <c>_relatorioMovimentoCaixa</c>).
/// </summary>
public sealed record ErpServerSale(string Id, long SaleNumber, string Status, decimal Total,
    string CreatedAt, string PaymentSummary, string FiscalStatus, string CustomerName);

internal static class Json
{
    /// <summary>As rotas do servidor costumam responder campos numericos como strings do MySQL.</summary>
    public static bool Has(this JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null && v.ValueKind != JsonValueKind.Undefined;
    /// <summary>
    /// Non-string values come back as raw JSON text: the number 12.50 yields "12.50", so Dec and
    /// Long can parse them.
    /// </summary>
    public static string? Str(this JsonElement e, string name) =>
        !e.Has(name) ? null : e.GetProperty(name).ValueKind == JsonValueKind.String ? e.GetProperty(name).GetString() : e.GetProperty(name).GetRawText();
    public static string Text(this JsonElement e, string name) => e.Str(name) ?? "";
    /// <summary>
    /// Parsing uses the invariant culture, and text that does not parse yields 0.
    /// </summary>
    public static decimal Dec(this JsonElement e, string name) =>
        decimal.TryParse(e.Str(name), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0m;
    /// <summary>
    /// Integer parsing is tried first, then decimal parsing with truncation, so "42.9" yields 42
    /// and unparsable text yields 0.
    /// </summary>
    public static long Long(this JsonElement e, string name) =>
        long.TryParse(e.Str(name), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? v
            : decimal.TryParse(e.Str(name), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) ? (long)d : 0L;
    /// <summary>
    /// Only JSON true, a nonzero number, or the strings "1", "true" and "True" count as true, so
    /// "TRUE" or "yes" give false.
    /// </summary>
    public static bool Bool(this JsonElement e, string name) =>
        e.Has(name) && (e.GetProperty(name).ValueKind == JsonValueKind.True
            || (e.GetProperty(name).ValueKind == JsonValueKind.Number && e.GetProperty(name).GetDecimal() != 0m)
            || (e.GetProperty(name).ValueKind == JsonValueKind.String && e.GetProperty(name).GetString() is "1" or "true" or "True"));
    /// <summary>
    /// Returns a default element when the field is absent or not an object, and Has rejects that
    /// element, so chained reads like Obj("x").Text("y") give "" rather than throwing.
    /// </summary>
    public static JsonElement Obj(this JsonElement e, string name) => e.Has(name) && e.GetProperty(name).ValueKind == JsonValueKind.Object ? e.GetProperty(name) : default;
    /// <summary>
    /// Yields an empty sequence when the field is missing or not an array.
    /// </summary>
    public static IEnumerable<JsonElement> Arr(this JsonElement e, string name) =>
        e.Has(name) && e.GetProperty(name).ValueKind == JsonValueKind.Array ? e.GetProperty(name).EnumerateArray() : Enumerable.Empty<JsonElement>();
}

/// <summary>Estado de caixa para as telas de gestao (<c>_gestaoCaixa</c>).</summary>
public sealed record ErpFrontState(ErpTerminal Terminal, string SessionId, string SessionOwnerId, string SessionOwnerName,
    string OpenedAt, decimal OpeningBalance, bool SessionIsMine, bool Enabled,
    decimal DefaultOpeningBalance, int ReportCopies,
    bool CanOpen, bool CanClose, bool CanWithdraw, bool CanSupply, bool IsAuditor);
