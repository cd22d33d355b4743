namespace BridaLin.Core.Catalog;

/// <summary>
/// Dados parseados de um código de barras de balança EAN-13.
/// </summary>
public sealed record ParsedScaleBarcode(
    string ItemCode,
    EmbeddedDataType EmbeddedType,
    long? EmbeddedValueCents,   // para PRICE type
    decimal? EmbeddedWeightKg,  // para WEIGHT type
    string RawBarcode);

/// <summary>
/// Parser de códigos de barras gerados por balanças de supermercado (EAN-13).
/// Layout típico: [prefix(1)] [item_code(6)] [value(5)] [check_digit(1)]
/// </summary>
public static class ScaleBarcodeParser
{
    /// <summary>
    /// Tenta parsear o barcode contra a configuração. Retorna false se não
    /// bater com o prefix da balança.
    /// </summary>
    public static bool TryParse(string barcode, ScaleBarcodeConfig config, out ParsedScaleBarcode? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(barcode)) return false;

        string normalized = barcode.Trim();
        // Only full 13-character EAN-13 codes are accepted, after surrounding whitespace is
        // trimmed.
        if (normalized.Length != 13) return false;

        // Verificar prefix
        if (!normalized.StartsWith(config.Prefix, StringComparison.Ordinal))
            return false;

        int itemCodeLen = config.ItemCodeLength;
        // Value digits fill the positions after the one-character prefix and the item code,
        // stopping before the check digit. An item code length of 6 gives 12 - 7 = 5.
        int valueLen = 12 - (1 + itemCodeLen);

        if (valueLen <= 0 || (1 + itemCodeLen + valueLen) > 13)
            return false;

        // Extrair item_code
        string itemCodeRaw = normalized.Substring(1, itemCodeLen);
        // Remover zeros à esquerda para buscar o produto
        string itemCode = itemCodeRaw.TrimStart('0');
        // An all-zero item code keeps its raw digits, so the lookup key is never empty.
        if (string.IsNullOrEmpty(itemCode)) itemCode = itemCodeRaw;

        // Extrair valor embutido
        string valueStr = normalized.Substring(1 + itemCodeLen, valueLen);
        // A leading sign would still parse, so negative values are rejected explicitly.
        if (!long.TryParse(valueStr, out long numericValue) || numericValue < 0)
            return false;

        if (config.EmbeddedType == EmbeddedDataType.PRICE)
        {
            // Valor em centavos
            result = new ParsedScaleBarcode(itemCode, EmbeddedDataType.PRICE, numericValue, null, normalized);
            return true;
        }
        else
        {
            // Peso em kg: numericValue / divisor
            // Ex: 2500 / 1000 = 2.5 kg
            decimal divisor = config.WeightDivisor > 0 ? config.WeightDivisor : 1000m;
            // A non-positive divisor falls back to 1000, and the weight is kept to 4 decimals. For
            // example, 01234 gives 1.234 kg.
            decimal kg = Math.Round(numericValue / divisor, 4, MidpointRounding.AwayFromZero);
            result = new ParsedScaleBarcode(itemCode, EmbeddedDataType.WEIGHT, null, kg, normalized);
            return true;
        }
    }
}
