/*
 * Declares two immutable positional records for promotion and coupon data, with money kept as
 * whole cents in long fields and no behaviour of their own.
 */
namespace BridaLin.Core.Promotions;

/// <summary>
/// Holds every discount form side by side: percent, fixed cents, promotional price and TakeN/PayM.
/// DaysOfWeekMask defaults to 127, which has its seven low bits set.
/// </summary>
public sealed record Promotion(
    string Id,
    string CompanyId,
    string BranchId,
    string Name,
    string Description,
    PromotionType Type,
    PromotionTargetType TargetType,
    string TargetId,
    decimal DiscountPercent,
    long DiscountAmountCents,
    long PromotionalPriceCents,
    int TakeN,
    int PayM,
    long MinCartTotalCents,
    long ValidFrom,
    long ValidUntil,
    int DaysOfWeekMask = 127,
    int Priority = 0,
    bool IsCumulative = false,
    bool IsActive = true
);

/// <summary>
/// Positional record properties are init-only, so recording a use means creating a copy with a new
/// UsedCount via a with expression.
/// </summary>
public sealed record Coupon(
    string Id,
    string CompanyId,
    string BranchId,
    string Code,
    decimal DiscountPercent,
    long DiscountAmountCents,
    long MinPurchaseCents,
    int MaxUses,
    int UsedCount,
    long ValidFrom,
    long ValidUntil,
    bool IsActive = true
);
