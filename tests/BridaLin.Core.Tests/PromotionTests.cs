/*
 * Checks the promotion engine against a synced catalog and sales built through SaleService: item
 * rules (take N pay M, percent, fixed amount, promotional price by section), cart rules with a
 * minimum, day-of-week masks, priority fallback, coupons and loyalty. EvaluateSale writes per-line
 * discounts and the final total into the sale and returns the applied discounts with the totals,
 * so both sides are asserted. Inactive or expired promotions stay out of the active list, and a
 * coupon already used up or not yet started makes evaluation throw.
 */
using BridaLin.Core.Access;
using BridaLin.Core.Catalog;
using BridaLin.Core.Promotions;
using BridaLin.Core.Sales;

namespace BridaLin.Core.Tests;

public class PromotionTests
{
    const string C = TestStore.Company, B = TestStore.Branch;

    /// <summary>
    /// Fills every unused figure with zero; with validUntil left at 0 the promotion stays in force,
    /// as the active list shows.
    /// </summary>
    static Promotion Promo(string id, PromotionType type, PromotionTargetType target, string targetId, decimal pct = 0,
        long amount = 0, long price = 0, int takeN = 0, int payM = 0, long validUntil = 0, bool active = true)
        => new(id, C, B, "Promo " + id, "", type, target, targetId, pct, amount, price, takeN, payM, 0, 0, validUntil, IsActive: active);

    [Fact]
    public void EvaluatesEveryKindOfPromotion_CouponAndLoyalty()
    {
        using var store = new TestStore();
        var catalog = new CatalogService(store.Database);
        catalog.SyncCatalogSnapshot(CatalogTests.Snapshot());
        catalog.SyncCatalogSnapshot(CatalogTests.Snapshot("2026.2") with
        {
            Products = [new("P6", C, B, "Sabao em Po 1kg", null, "Limpeza", "UN", false, false, false, false, 10),
                        new("P7", C, B, "Pao de Forma", null, "Padaria", "UN", false, false, false, false, 10)],
            Barcodes = [],
            Prices = [new("PR6", "P6", C, B, "UN", 1500), new("PR7", "P7", C, B, "UN", 800)],
        });
        var engine = new PromotionEngine(store.Database);
        engine.SavePromotion(Promo("LEVE3", PromotionType.TAKE_N_PAY_M, PromotionTargetType.PRODUCT, "P1", takeN: 3, payM: 2));
        engine.SavePromotion(Promo("COLA10", PromotionType.DISCOUNT_PERCENT, PromotionTargetType.PRODUCT, "P3", pct: 10));
        engine.SavePromotion(Promo("ACOUGUE", PromotionType.PROMOTIONAL_PRICE, PromotionTargetType.SECTION, "Acougue", price: 3990));
        engine.SavePromotion(Promo("SABAO", PromotionType.DISCOUNT_AMOUNT, PromotionTargetType.PRODUCT, "P6", amount: 300));
        engine.SavePromotion(Promo("PAO-OFF", PromotionType.DISCOUNT_PERCENT, PromotionTargetType.PRODUCT, "P7", pct: 50, active: false));
        // Being inactive and having a past validUntil each keep a bread promotion out of the
        // active list.
        engine.SavePromotion(Promo("PAO-OLD", PromotionType.DISCOUNT_PERCENT, PromotionTargetType.PRODUCT, "P7", pct: 50, validUntil: 1_000_000));
        // The code is stored padded and in lower case, yet it is matched as "BemVindo10" and
        // "bemvindo10" and reported as BEMVINDO10.
        engine.SaveCoupon(new Coupon("CUP-1", C, B, " bemvindo10 ", 10, 0, 5000, 1, 0, 0, 0));
        // The loyalty record holds the document as bare digits while the sale uses a punctuated
        // one, and the loyalty discount still applies.
        engine.SaveCustomerLoyalty(new CustomerLoyalty("FID-1", C, "12345678909", "Maria Cliente", "OURO", 5, false, 0, 0));
        Assert.Equal(["ACOUGUE", "COLA10", "LEVE3", "SABAO"], engine.GetActivePromotions(C, B).Select(p => p.Id).Order());

        var sales = new SaleService(store.Database, catalog, new AccessService(store.Database));
        var sale = sales.StartSale(TestStore.Terminal, "TURNO-1", TestStore.Operator, "123.456.789-09");
        // Quantity prefixes like "3*" and plain product ids like P6 are both accepted as item
        // codes.
        foreach (var code in new[] { "3*7891000100100", "2*7894900011517", "2001230024950", "2*P6", "P7" })
            sales.AddItem(sale, code);

        var result = engine.EvaluateSale(sale, "BemVindo10");
        // Gross 7500 + 1798 + 2495 + 3000 + 800; leve 3 pague 2, 10%, R$ 39,90/kg, R$ 3,00 a unidade, fidelidade 5%.
        Assert.Equal([2500L, 180, 500, 600, 40], sale.Items.Select(i => i.DiscountCents));
        Assert.Equal(["LEVE3", "COLA10", "ACOUGUE", "SABAO", "LOYALTY-CLUB"], result.AppliedDiscounts.Select(d => d.PromotionId));
        // Promotions total 2500 + 180 + 500 + 600 + 40 = 3820, leaving 11773; the 10% coupon takes
        // 1177 (from 1177.3), leaving 10596.
        Assert.Equal((15593L, 3820L, 1177L, 10596L, "BEMVINDO10"),
            (result.TotalOriginalSubtotalCents, result.TotalPromotionsDiscountCents, result.CouponDiscountCents, result.FinalPayableCents, result.AppliedCouponCode));
        Assert.Equal(10596L, sale.FinalTotalCents);
        // Offline loyalty redemption is refused outright.
        Assert.Throws<InvalidOperationException>(() => engine.EvaluateSale(sale, attemptOfflineLoyaltyRedemption: true));

        // Redeeming raises the coupon's use count; with a single use allowed, the next evaluation
        // with it throws.
        engine.RedeemCoupon("CUP-1", sale.Id, TestStore.Terminal, sale.CustomerDocument, result.CouponDiscountCents);
        Assert.Equal(1, engine.FindCoupon(C, B, "bemvindo10")!.UsedCount);
        Assert.Throws<InvalidOperationException>(() => engine.EvaluateSale(sale, "BEMVINDO10"));   // one use only

        // The first figure is the percent asked and the second the limit; going above the limit
        // needs the third flag set, and over 100 is refused even then.
        Assert.True(engine.ValidateManualDiscount(10, 10, false));
        Assert.Throws<UnauthorizedAccessException>(() => engine.ValidateManualDiscount(15, 10, false));
        Assert.True(engine.ValidateManualDiscount(15, 10, true));
        Assert.Throws<ArgumentOutOfRangeException>(() => engine.ValidateManualDiscount(101, 10, true));
    }

    [Fact]
    public void CartRuleAppliesOnceTheCartReachesItsMinimum()
    {
        using var store = new TestStore();
        var catalog = new CatalogService(store.Database);
        catalog.SyncCatalogSnapshot(CatalogTests.Snapshot());
        var engine = new PromotionEngine(store.Database);
        // A CART target needs no target id, hence null.
        engine.SavePromotion(Promo("CARRINHO5", PromotionType.CART_DISCOUNT, PromotionTargetType.CART, null!, pct: 5) with { MinCartTotalCents = 10000 });
        engine.SavePromotion(Promo("CARRINHO10", PromotionType.CART_DISCOUNT, PromotionTargetType.CART, null!, amount: 1000) with { MinCartTotalCents = 20000, Priority = 1 });

        var sales = new SaleService(store.Database, catalog, new AccessService(store.Database));
        var sale = sales.StartSale(TestStore.Terminal, "TURNO-1", TestStore.Operator);
        sales.AddItem(sale, "4*7891000100100");
        sales.AddItem(sale, "7894900011517");
        // 10899 reaches R$ 100,00 but not R$ 200,00: 5% = 544.95, spread 500 + 45 over the lines.
        var result = engine.EvaluateSale(sale);
        // 4 × 2500 + 899 = 10899; 5% of 10000 is 500 and of 899 is 44.95, rounded to 45, giving
        // 545 in all.
        Assert.Equal((10899L, 545L, 10354L), (result.TotalOriginalSubtotalCents, result.TotalPromotionsDiscountCents, result.FinalPayableCents));
        Assert.Equal([("CARRINHO5", 500L), ("CARRINHO5", 45L)], result.AppliedDiscounts.Select(d => (d.PromotionId, d.DiscountCents)));
        Assert.Equal(10354L, sale.FinalTotalCents);

        // Four more rice bring the cart to 20899, past both minimums, yet only one cart rule
        // applies: CARRINHO10, set to Priority 1, with a flat 1000.
        sales.AddItem(sale, "4*7891000100100");
        result = engine.EvaluateSale(sale);
        Assert.Equal((1000L, 19899L), (result.TotalPromotionsDiscountCents, result.FinalPayableCents));
        Assert.All(result.AppliedDiscounts, d => Assert.Equal("CARRINHO10", d.PromotionId));
    }

    [Fact]
    public void ItemRulesKeepToTheirDaysAndMinimum_FallBackToTheNextRule_AndCouponsWaitForTheirStart()
    {
        using var store = new TestStore();
        var catalog = new CatalogService(store.Database);
        catalog.SyncCatalogSnapshot(CatalogTests.Snapshot());
        var engine = new PromotionEngine(store.Database);
        // One bit per day, Sunday at bit 0; 127 sets all seven bits, so 127 & ~today means every
        // day but this one.
        int today = 1 << (int)TimeProvider.System.GetLocalNow().DayOfWeek;
        engine.SavePromotion(Promo("LEVE3", PromotionType.TAKE_N_PAY_M, PromotionTargetType.PRODUCT, "P1", takeN: 3, payM: 2) with { Priority = 1 });
        engine.SavePromotion(Promo("ARROZ5", PromotionType.DISCOUNT_PERCENT, PromotionTargetType.PRODUCT, "P1", pct: 5));
        engine.SavePromotion(Promo("OUTRO-DIA", PromotionType.DISCOUNT_PERCENT, PromotionTargetType.PRODUCT, "P3", pct: 50) with { DaysOfWeekMask = 127 & ~today, Priority = 2 });
        engine.SavePromotion(Promo("COLA-MIN", PromotionType.DISCOUNT_PERCENT, PromotionTargetType.PRODUCT, "P3", pct: 20) with { MinCartTotalCents = 100000, Priority = 1 });
        engine.SavePromotion(Promo("BEBIDAS10", PromotionType.DISCOUNT_PERCENT, PromotionTargetType.SECTION, "Bebidas", pct: 10) with { DaysOfWeekMask = today });
        // The coupon's start lies ahead of now, so evaluating with it is refused.
        engine.SaveCoupon(new Coupon("CUP-F", C, B, "FUTURO", 10, 0, 0, 1, 0, 4_102_444_800, 0));

        var sales = new SaleService(store.Database, catalog, new AccessService(store.Database));
        var sale = sales.StartSale(TestStore.Terminal, "TURNO-1", TestStore.Operator);
        sales.AddItem(sale, "2*7891000100100");
        sales.AddItem(sale, "7894900011517");
        // Two units don't reach leve 3: 5% of 5000. Not today's rule nor the R$ 1000 minimum: 10% of 899.
        var result = engine.EvaluateSale(sale);
        // The cart is 2 × 2500 + 899 = 5899; each line takes the next rule that actually applies,
        // so a higher priority does not win when its rule fails its test; 89.9 rounds to 90.
        Assert.Equal([("ARROZ5", 250L), ("BEBIDAS10", 90L)], result.AppliedDiscounts.Select(d => (d.PromotionId, d.DiscountCents)));
        Assert.Throws<InvalidOperationException>(() => engine.EvaluateSale(sale, "FUTURO"));
    }
}
