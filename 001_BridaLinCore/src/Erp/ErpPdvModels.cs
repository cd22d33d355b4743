/*
 * Immutable records carry point-of-sale data: an item resolved from a code, the outcome of sending
 * a sale, and a queued sale with its attempt count and NFC-e state.
 */
using System.Net.Http.Json;

namespace BridaLin.Core.Erp;

public sealed record ErpResolvedItem(
    string ProductId,
    string Description,
    string Section,
    string Unit,
    decimal Quantity,
    long UnitPriceCents,
    bool IsWeighed,
    bool AllowFraction,
    string CodeUsed,
    string ScaleDetails);

public sealed record ErpSaleOutcome(
    string LocalId,
    bool Sent,
    bool Rejected,
    string? ServerId,
    long? SaleNumber,
    string? Error);

/// <summary>
/// Money is held as whole cents in long fields, so totals need no fractional rounding.
/// </summary>
public sealed record ErpQueuedSale(
    string LocalId,
    string IdempotencyKey,
    long TotalCents,
    string Status,
    string? ServerId,
    long? SaleNumber,
    string? LastError,
    int Attempts,
    long CreatedAt,
    bool WantNfce,
    string NfceStatus,
    string? NfceId,
    string? NfceError,
    string? ReceiptJson);
