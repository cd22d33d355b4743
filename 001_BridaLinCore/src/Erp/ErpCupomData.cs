using System.Text.Json.Serialization;

namespace BridaLin.Core.Erp;

/// <summary>Linha de item de um cupom NFC-e.</summary>
public sealed record ErpNfceItem(
    string Code,
    string Description,
    string Quantity,
    string Unit,
    string UnitPrice,
    string Discount,
    string Total);

/// <summary>Dados do emitente do cupom NFC-e.</summary>
public sealed record ErpNfceEmitter(
    string Name,
    string TradeName,
    string Cnpj,
    string Ie,
    string Street,
    string Number,
    string District,
    string City,
    string Uf);
