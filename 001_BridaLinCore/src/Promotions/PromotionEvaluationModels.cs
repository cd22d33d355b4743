using System;
using System.Collections.Generic;

namespace BridaLin.Core.Promotions;

/// <summary>
/// Representa os dados de fidelidade vinculados ao CPF do cliente apresentados no terminal.
/// </summary>
public sealed record CustomerLoyalty(
    string Id,
    string CompanyId,
    string DocumentCpf,
    string CustomerName,
    string LoyaltyTier,
    decimal SpecialDiscountPercent,
    bool OfflineAuthorized,
    long CachedBalanceCents,
    long ExpiresAt
);

/// <summary>
/// Detalha um desconto aplicado em um item específico no carrinho/venda.
/// </summary>
public sealed record AppliedDiscountDetail(
    int ItemSequence,
    string ProductId,
    string PromotionId,
    string PromotionName,
    PromotionType Type,
    long OriginalPriceCents,
    long DiscountCents,
    long FinalPriceCents
);

/// <summary>
/// Resultado consolidado da avaliação de todas as promoções aplicáveis ao carrinho e do cupom.
/// </summary>
public sealed record PromotionEvaluationResult(
    long TotalOriginalSubtotalCents,
    long TotalPromotionsDiscountCents,
    long CouponDiscountCents,
    long FinalPayableCents,
    List<AppliedDiscountDetail> AppliedDiscounts,
    string? AppliedCouponCode
);
