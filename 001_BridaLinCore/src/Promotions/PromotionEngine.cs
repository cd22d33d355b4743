/*
 * Computes discounts for a sale from promotions, coupons and loyalty records kept in a local
 * SQLite database, and stores those records. Each save method upserts one row in its own
 * transaction, and each read opens a fresh connection per call. EvaluateSale loads the active
 * promotions once. It then prices each line with a take-N-pay-M rule, else a direct product or
 * section rule, else the member discount. Next it spreads one cart rule over the lines and then
 * checks and applies a coupon against what remains, writing the results back into the sale's
 * items. RedeemCoupon records a coupon's use separately, and PromotionSchema creates the tables
 * once, keyed by migration version 7.
 */
using Microsoft.Data.Sqlite;
using BridaLin.Core.Offline;
using BridaLin.Core.Sales;
using BridaLin.Core.Storage;

namespace BridaLin.Core.Promotions;

/// <summary>
/// Holds no state of its own beyond the database handle and clock, so every call works only from
/// what is stored at that moment.
/// </summary>
public sealed class PromotionEngine
{
    /// <summary>
    /// Source of connections; every method opens and disposes its own connection, so no connection
    /// outlives a call.
    /// </summary>
    private readonly LocalDatabase _db;
    /// <summary>
    /// Supplies both the UTC instant used for validity checks and the local weekday used by the
    /// day-of-week mask; a fixed TimeProvider makes evaluations repeatable.
    /// </summary>
    private readonly TimeProvider _clock;

    public PromotionEngine(LocalDatabase database, TimeProvider? clock = null)
    {
        _db = database;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Unix seconds, the same unit as the valid_from, valid_until, expires_at and created_at
    /// columns, so comparisons against them need no conversion.
    /// </summary>
    private long Now => _clock.GetUtcNow().ToUnixTimeSeconds();

    // --- Gestão de Regras e Cupons (Tabelas) ---

    public void SavePromotion(Promotion p)
    {
        // Upsert keyed by id: on conflict the company, branch and created_at of the existing row
        // are kept, and every other column is overwritten.
        using var db = _db.Open();
        using var tx = db.BeginTransaction();

        // The percent is stored as a double in a REAL column and read back as decimal, so a value
        // with many decimal places may not return exactly.
        Sql.Run(db, tx, @"INSERT INTO promotions(
    id, company_id, branch_id, name, description, promotion_type, target_type, target_id,
    discount_percent, discount_amount_cents, promotional_price_cents, take_n, pay_m,
    min_cart_total_cents, valid_from, valid_until, days_of_week_mask, priority, is_cumulative, is_active, created_at)
VALUES($id, $c, $b, $name, $desc, $ptype, $ttype, $tid, $dpct, $damt, $pprice, $tn, $pm, $mincart, $vfrom, $vuntil, $days, $prio, $cum, $act, $now)
ON CONFLICT(id) DO UPDATE SET
    name=$name, description=$desc, promotion_type=$ptype, target_type=$ttype, target_id=$tid,
    discount_percent=$dpct, discount_amount_cents=$damt, promotional_price_cents=$pprice,
    take_n=$tn, pay_m=$pm, min_cart_total_cents=$mincart, valid_from=$vfrom, valid_until=$vuntil,
    days_of_week_mask=$days, priority=$prio, is_cumulative=$cum, is_active=$act",
            ("$id", p.Id), ("$c", p.CompanyId), ("$b", p.BranchId), ("$name", p.Name), ("$desc", p.Description ?? (object)DBNull.Value),
            ("$ptype", p.Type.ToString()), ("$ttype", p.TargetType.ToString()), ("$tid", p.TargetId ?? (object)DBNull.Value),
            ("$dpct", (double)p.DiscountPercent), ("$damt", p.DiscountAmountCents), ("$pprice", p.PromotionalPriceCents),
            ("$tn", p.TakeN), ("$pm", p.PayM), ("$mincart", p.MinCartTotalCents), ("$vfrom", p.ValidFrom), ("$vuntil", p.ValidUntil),
            ("$days", p.DaysOfWeekMask), ("$prio", p.Priority), ("$cum", p.IsCumulative ? 1 : 0), ("$act", p.IsActive ? 1 : 0), ("$now", Now));

        tx.Commit();
    }

    /// <summary>
    /// Upsert keyed by id; company and branch of an existing coupon are left unchanged on update.
    /// </summary>
    public void SaveCoupon(Coupon c)
    {
        using var db = _db.Open();
        using var tx = db.BeginTransaction();

        // The code is stored trimmed and upper-cased, which is the same form FindCoupon searches
        // with, so lookups ignore case and surrounding spaces.
        Sql.Run(db, tx, @"INSERT INTO coupons(id, company_id, branch_id, code, discount_percent, discount_amount_cents, min_purchase_cents, max_uses, used_count, valid_from, valid_until, is_active)
VALUES($id, $c, $b, $code, $dpct, $damt, $minp, $maxu, $ucnt, $vfrom, $vuntil, $act)
ON CONFLICT(id) DO UPDATE SET
    code=$code, discount_percent=$dpct, discount_amount_cents=$damt, min_purchase_cents=$minp,
    max_uses=$maxu, used_count=$ucnt, valid_from=$vfrom, valid_until=$vuntil, is_active=$act",
            ("$id", c.Id), ("$c", c.CompanyId), ("$b", c.BranchId), ("$code", c.Code.Trim().ToUpperInvariant()),
            ("$dpct", (double)c.DiscountPercent), ("$damt", c.DiscountAmountCents), ("$minp", c.MinPurchaseCents),
            ("$maxu", c.MaxUses), ("$ucnt", c.UsedCount), ("$vfrom", c.ValidFrom), ("$vuntil", c.ValidUntil), ("$act", c.IsActive ? 1 : 0));

        tx.Commit();
    }

    /// <summary>
    /// Upsert keyed by id; the CPF is stored trimmed but with any dots and dashes kept, which is
    /// why FindCustomer matches both forms.
    /// </summary>
    public void SaveCustomerLoyalty(CustomerLoyalty cl)
    {
        using var db = _db.Open();
        using var tx = db.BeginTransaction();

        Sql.Run(db, tx, @"INSERT INTO customer_loyalty(id, company_id, document_cpf, customer_name, loyalty_tier, special_discount_percent, offline_authorized, cached_balance_cents, expires_at)
VALUES($id, $c, $cpf, $name, $tier, $disc, $off, $bal, $exp)
ON CONFLICT(id) DO UPDATE SET
    document_cpf=$cpf, customer_name=$name, loyalty_tier=$tier, special_discount_percent=$disc,
    offline_authorized=$off, cached_balance_cents=$bal, expires_at=$exp",
            ("$id", cl.Id), ("$c", cl.CompanyId), ("$cpf", cl.DocumentCpf.Trim()), ("$name", cl.CustomerName),
            ("$tier", cl.LoyaltyTier), ("$disc", (double)cl.SpecialDiscountPercent), ("$off", cl.OfflineAuthorized ? 1 : 0),
            ("$bal", cl.CachedBalanceCents), ("$exp", cl.ExpiresAt));

        tx.Commit();
    }

    // --- Consultas Rápidas (Read Models) ---

    public List<Promotion> GetActivePromotions(string companyId, string branchId)
    {
        // Returns the promotions valid right now for one company and branch, already in the order
        // EvaluateSale relies on when it takes the first match.
        using var db = _db.Open();
        // A zero valid_from or valid_until means no bound on that side. days_of_week_mask holds
        // one bit per local weekday, bit 0 Sunday to bit 6 Saturday (127 = every day). The ordering
        // puts the highest priority first and the newest first within a priority, so
        // FirstOrDefault picks in that order.
        using var cmd = Sql.Cmd(db, null, @"SELECT id, company_id, branch_id, name, description, promotion_type, target_type, target_id,
       discount_percent, discount_amount_cents, promotional_price_cents, take_n, pay_m,
       min_cart_total_cents, valid_from, valid_until, days_of_week_mask, priority, is_cumulative, is_active
FROM promotions
WHERE company_id=$c AND branch_id=$b AND is_active=1
  AND (valid_from=0 OR valid_from<=$now)
  AND (valid_until=0 OR valid_until>=$now)
  AND (days_of_week_mask & $day)<>0
ORDER BY priority DESC, created_at DESC",
            ("$c", companyId), ("$b", branchId), ("$now", Now), ("$day", 1 << (int)_clock.GetLocalNow().DayOfWeek));

        // Enum.Parse throws if a stored type or target text is not a member name, so one bad row
        // fails the whole read.
        using var r = cmd.ExecuteReader();
        var list = new List<Promotion>();
        while (r.Read())
        {
            // A null description becomes an empty string, while a null target id stays null;
            // is_cumulative is read but not used by EvaluateSale.
            list.Add(new Promotion(
                Id: r.GetString(0), CompanyId: r.GetString(1), BranchId: r.GetString(2), Name: r.GetString(3), Description: r.IsDBNull(4) ? "" : r.GetString(4),
                Type: Enum.Parse<PromotionType>(r.GetString(5)), TargetType: Enum.Parse<PromotionTargetType>(r.GetString(6)), TargetId: r.IsDBNull(7) ? null : r.GetString(7),
                DiscountPercent: (decimal)r.GetDouble(8), DiscountAmountCents: r.GetInt64(9), PromotionalPriceCents: r.GetInt64(10), TakeN: r.GetInt32(11), PayM: r.GetInt32(12),
                MinCartTotalCents: r.GetInt64(13), ValidFrom: r.GetInt64(14), ValidUntil: r.GetInt64(15), DaysOfWeekMask: r.GetInt32(16), Priority: r.GetInt32(17),
                IsCumulative: r.GetInt32(18) == 1, IsActive: r.GetInt32(19) == 1));
        }
        return list;
    }

    /// <summary>
    /// The code is normalized the same way SaveCoupon stores it; with the unique (company_id,
    /// branch_id, code) constraint at most one row can match.
    /// </summary>
    public Coupon? FindCoupon(string companyId, string branchId, string code)
    {
        var normalized = code.Trim().ToUpperInvariant();
        using var db = _db.Open();
        using var cmd = Sql.Cmd(db, null, @"SELECT id, company_id, branch_id, code, discount_percent, discount_amount_cents,
       min_purchase_cents, max_uses, used_count, valid_from, valid_until, is_active
FROM coupons
WHERE company_id=$c AND branch_id=$b AND code=$code AND is_active=1",
            ("$c", companyId), ("$b", branchId), ("$code", normalized));

        using var r = cmd.ExecuteReader();
        // Returns null both for an unknown code and for an inactive coupon, because the query
        // filters on is_active=1.
        if (!r.Read()) return null;

        return new Coupon(
            Id: r.GetString(0), CompanyId: r.GetString(1), BranchId: r.GetString(2), Code: r.GetString(3),
            DiscountPercent: (decimal)r.GetDouble(4), DiscountAmountCents: r.GetInt64(5), MinPurchaseCents: r.GetInt64(6),
            MaxUses: r.GetInt32(7), UsedCount: r.GetInt32(8), ValidFrom: r.GetInt64(9), ValidUntil: r.GetInt64(10), IsActive: r.GetInt32(11) == 1);
    }

    public CustomerLoyalty? FindCustomer(string companyId, string documentCpf)
    {
        // Strips dots and dashes so that an input like "1.2-3" matches a stored "123" and vice
        // versa.
        var cleanCpf = documentCpf.Trim().Replace(".", "").Replace("-", "");
        using var db = _db.Open();
        // The first condition matches the stored text as typed; the second compares both sides
        // with dots and dashes removed, so formatted and unformatted entries find the same record.
        using var cmd = Sql.Cmd(db, null, @"SELECT id, company_id, document_cpf, customer_name, loyalty_tier,
       special_discount_percent, offline_authorized, cached_balance_cents, expires_at
FROM customer_loyalty
WHERE company_id=$c AND (document_cpf=$cpf1 OR REPLACE(REPLACE(document_cpf,'.',''),'-','')=$cpf2)",
            ("$c", companyId), ("$cpf1", documentCpf.Trim()), ("$cpf2", cleanCpf));

        using var r = cmd.ExecuteReader();
        // Returns null when no loyalty record matches; only the first matching row is used.
        if (!r.Read()) return null;

        return new CustomerLoyalty(
            Id: r.GetString(0), CompanyId: r.GetString(1), DocumentCpf: r.GetString(2), CustomerName: r.GetString(3),
            LoyaltyTier: r.GetString(4), SpecialDiscountPercent: (decimal)r.GetDouble(5), OfflineAuthorized: r.GetInt32(6) == 1,
            CachedBalanceCents: r.GetInt64(7), ExpiresAt: r.GetInt64(8));
    }

    /// <summary>
    /// Records one coupon use for a sale and bumps the coupon's counter.
    /// </summary>
    public void RedeemCoupon(string couponId, string saleId, string terminalId, string? customerDoc, long discountCents)
    {
        using var db = _db.Open();
        // Both writes share one transaction, so the redemption row and the used_count increment
        // are committed together or not at all.
        using var tx = db.BeginTransaction();

        Sql.Run(db, tx, @"INSERT INTO coupon_redemptions(id, coupon_id, sale_id, terminal_id, customer_doc, discount_cents, redeemed_at)
VALUES($id, $cid, $sid, $t, $doc, $disc, $now)",
            ("$id", Guid.NewGuid().ToString()), ("$cid", couponId), ("$sid", saleId), ("$t", terminalId), ("$doc", customerDoc ?? (object)DBNull.Value),
            ("$disc", discountCents), ("$now", Now));

        // The increment happens in SQL rather than from a read value, so the stored count is
        // raised by one relative to whatever is in the row at that moment.
        Sql.Run(db, tx, "UPDATE coupons SET used_count = used_count + 1 WHERE id=$id",
            ("$id", couponId));

        tx.Commit();
    }

    // --- Motor de Cálculo e Aplicação Automática ---

    public PromotionEvaluationResult EvaluateSale(CurrentSale sale, string? couponCode = null, bool attemptOfflineLoyaltyRedemption = false)
    {
        // Loaded once per evaluation; later lookups filter this in-memory list, so a promotion
        // saved mid-evaluation is not seen.
        var allPromos = GetActivePromotions(sale.CompanyId, sale.BranchId);
        var discountDetails = new List<AppliedDiscountDetail>();
        CustomerLoyalty? customer = null;

        // Without a customer document no loyalty record is looked up, which disables both the
        // member discount and offline redemption.
        if (!string.IsNullOrWhiteSpace(sale.CustomerDocument))
        {
            customer = FindCustomer(sale.CompanyId, sale.CustomerDocument);
        }

        long gross = 0;
        long totalItemDiscount = 0;

        // --- Avaliação item a item ---
        // Item rules with a minimum cart total count only once the cart's gross reaches it.
        long cartGross = sale.SubtotalCents;
        // Only take-N-pay-M rules whose minimum is met by the sale's SubtotalCents are kept; the
        // ordering from GetActivePromotions is preserved.
        var takeNPayMPromos = allPromos.Where(p => p.Type == PromotionType.TAKE_N_PAY_M && cartGross >= p.MinCartTotalCents).ToList();

        // Lines are visited by index so each updated record can be written back into the same slot
        // of sale.Items.
        for (int i = 0; i < sale.Items.Count; i++)
        {
            var item = sale.Items[i];
            // Cancelled lines add nothing to gross and keep their previous discount and total.
            if (item.IsCancelled) continue;

            // Quantity may be fractional, so the line gross is rounded to whole cents away from
            // zero, e.g. 0.3335 x 1000 = 333.5, rounded to 334.
            long itemGrossTotal = (long)decimal.Round(item.Quantity * item.UnitPriceCents, 0, MidpointRounding.AwayFromZero);
            gross += itemGrossTotal;

            long calculatedItemDiscount = 0;
            Promotion? appliedPromo = null;

            // 1. Checa promoção "Leve N Pague M"
            var takeNPayMPromo = takeNPayMPromos.FirstOrDefault(p => p.TargetType == PromotionTargetType.PRODUCT && p.TargetId == item.ProductId);
            // Applies only when at least one full set is bought and N is greater than M; otherwise
            // the line falls through to the direct rules.
            if (takeNPayMPromo is not null && item.Quantity >= takeNPayMPromo.TakeN && takeNPayMPromo.TakeN > takeNPayMPromo.PayM)
            {
                // Para cada N comprado, N - M são isentos
                int fullSetsCount = (int)decimal.Truncate(item.Quantity / takeNPayMPromo.TakeN);
                // Example: take 3 pay 2 with quantity 7 gives 2 full sets, so 2 x (3 - 2) = 2 free
                // units, and at 500 cents each a discount of 1000.
                int freeItemsCount = fullSetsCount * (takeNPayMPromo.TakeN - takeNPayMPromo.PayM);
                
                calculatedItemDiscount = (long)decimal.Round(freeItemsCount * item.UnitPriceCents, 0, MidpointRounding.AwayFromZero);
                appliedPromo = takeNPayMPromo;
            }

            // A direct rule is consulted only when take-N-pay-M produced no discount, so the two
            // never stack on one line.
            if (calculatedItemDiscount == 0)
            {
                // 2. Checa Promoção por Item ou Seção (só os tipos tratados abaixo)
                var directPromo = allPromos.FirstOrDefault(p => 
                    p.Type is PromotionType.DISCOUNT_PERCENT or PromotionType.DISCOUNT_AMOUNT or PromotionType.PROMOTIONAL_PRICE && cartGross >= p.MinCartTotalCents &&
                    ((p.TargetType == PromotionTargetType.PRODUCT && p.TargetId == item.ProductId) ||
                    (p.TargetType == PromotionTargetType.SECTION && p.TargetId == item.Section)));

                // Only the highest-ordered matching rule is used; a product rule does not outrank
                // a section rule unless it comes earlier in that order.
                if (directPromo is not null)
                {
                    switch (directPromo.Type)
                    {
                        case PromotionType.DISCOUNT_PERCENT:
                            // Percent of the line gross, e.g. 10% of 1999 = 199.9, rounded to 200.
                            calculatedItemDiscount = (long)decimal.Round(itemGrossTotal * (directPromo.DiscountPercent / 100m), 0, MidpointRounding.AwayFromZero);
                            appliedPromo = directPromo;
                            break;

                        case PromotionType.DISCOUNT_AMOUNT:
                            // The amount is per unit, so 2.5 units at 100 off each gives 250.
                            calculatedItemDiscount = (long)decimal.Round(item.Quantity * directPromo.DiscountAmountCents, 0, MidpointRounding.AwayFromZero);
                            appliedPromo = directPromo;
                            break;

                        case PromotionType.PROMOTIONAL_PRICE:
                            // A promotional price at or above the unit price yields no discount,
                            // which leaves the line open to the member discount below.
                            if (directPromo.PromotionalPriceCents < item.UnitPriceCents)
                            {
                                long diffPerUnit = item.UnitPriceCents - directPromo.PromotionalPriceCents;
                                calculatedItemDiscount = (long)decimal.Round(item.Quantity * diffPerUnit, 0, MidpointRounding.AwayFromZero);
                                appliedPromo = directPromo;
                            }
                            break;
                    }
                }
            }

            // 3. Sem promoção aplicada, usa o desconto de Cliente Especial
            if (calculatedItemDiscount == 0 && customer is not null && customer.SpecialDiscountPercent > 0m && (customer.ExpiresAt == 0 || Now <= customer.ExpiresAt))
            {
                // The member discount is used only when no promotion produced a discount for this
                // line and the membership has not expired (an ExpiresAt of zero never expires). It
                // is a percent of the line gross, e.g. 5% of 1499 = 74.95, which rounds to 75.
                calculatedItemDiscount = (long)decimal.Round(itemGrossTotal * (customer.SpecialDiscountPercent / 100m), 0, MidpointRounding.AwayFromZero);
                // Recorded under the fixed id "LOYALTY-CLUB" and type SPECIAL_CUSTOMER.
                discountDetails.Add(new AppliedDiscountDetail(item.Sequence, item.ProductId, "LOYALTY-CLUB", $"Clube Fidelidade ({customer.LoyaltyTier})", PromotionType.SPECIAL_CUSTOMER, itemGrossTotal, calculatedItemDiscount, itemGrossTotal - calculatedItemDiscount));
            }
            else if (appliedPromo is not null && calculatedItemDiscount > 0)
            {
                // Caps the promotion discount at the line gross before it is recorded, so the
                // detail's net total is never negative.
                calculatedItemDiscount = Math.Min(itemGrossTotal, calculatedItemDiscount);
                discountDetails.Add(new AppliedDiscountDetail(item.Sequence, item.ProductId, appliedPromo.Id, appliedPromo.Name, appliedPromo.Type, itemGrossTotal, calculatedItemDiscount, itemGrossTotal - calculatedItemDiscount));
            }

            // Garante que o desconto do item nunca seja maior que o valor total da linha
            calculatedItemDiscount = Math.Min(itemGrossTotal, calculatedItemDiscount);
            // Accumulates line discounts; the cart rule and the coupon below use gross minus this
            // sum as their base.
            totalItemDiscount += calculatedItemDiscount;

            // Atualiza Item
            var updated = item with { DiscountCents = calculatedItemDiscount, TotalCents = itemGrossTotal - calculatedItemDiscount };
            // Records are replaced rather than mutated; TotalCents here becomes the base for the
            // cart rule's proportional split.
            sale.Items[i] = updated;
        }

        // --- Regra de carrinho (CART_DISCOUNT) ---
        // The first active cart rule whose minimum the cart, net of the line discounts, reaches. A
        // percent takes precedence over the amount, as on coupons, and the discount is spread over
        // the active lines in proportion to their totals; the cumulative split adds up exactly.
        long cartBase = gross - totalItemDiscount;
        // Only CART_DISCOUNT rules targeting CART are considered, and none when the net cart is
        // zero, which also keeps the division in the split from seeing a zero base.
        var cartPromo = allPromos.FirstOrDefault(p => p.Type == PromotionType.CART_DISCOUNT && p.TargetType == PromotionTargetType.CART && cartBase > 0 && cartBase >= p.MinCartTotalCents);
        if (cartPromo is not null)
        {
            // Capped at cartBase so the cart rule cannot take the cart below zero.
            long cartDiscount = Math.Min(cartBase, cartPromo.DiscountPercent > 0m
                ? (long)decimal.Round(cartBase * (cartPromo.DiscountPercent / 100m), 0, MidpointRounding.AwayFromZero) : cartPromo.DiscountAmountCents);
            long seen = 0, spread = 0;
            for (int i = 0; i < sale.Items.Count; i++)
            {
                var item = sale.Items[i];
                if (item.IsCancelled) continue;
                seen += item.TotalCents;
                // Each line gets the cumulative share so far minus what was already handed out.
                // Example: a discount of 100 over lines of 100 and 200 (base 300) gives 33 and
                // then 100 - 33 = 67.
                long share = cartDiscount * seen / cartBase - spread;
                spread += share;
                // A line whose share rounds down to zero gets no detail entry and keeps its
                // totals.
                if (share == 0) continue;
                discountDetails.Add(new AppliedDiscountDetail(item.Sequence, item.ProductId, cartPromo.Id, cartPromo.Name, cartPromo.Type, item.TotalCents, share, item.TotalCents - share));
                sale.Items[i] = item with { DiscountCents = item.DiscountCents + share, TotalCents = item.TotalCents - share };
            }
            // Added to the line total so the coupon base below is already net of the cart rule.
            totalItemDiscount += cartDiscount;
        }

        // --- Avaliação do Cupom Geral da Venda ---
        long generalDiscount = 0;
        string? appliedCoupon = null;

        if (!string.IsNullOrWhiteSpace(couponCode))
        {
            // Any failed coupon check throws instead of returning, so the whole evaluation fails
            // and the item updates already written into the sale remain.
            var coupon = FindCoupon(sale.CompanyId, sale.BranchId, couponCode);
            if (coupon is null)
                throw new KeyNotFoundException($"Cupom de desconto '{couponCode}' nao cadastrado.");
            
            // FindCoupon already filters out inactive coupons, so such a coupon reaches the
            // not-found error above.
            if (!coupon.IsActive)
                throw new InvalidOperationException($"Cupom '{couponCode}' esta inativo.");
            
            // A ValidFrom or ValidUntil of zero means no bound on that side. Times are compared in
            // Unix seconds.
            if (coupon.ValidFrom > 0 && Now < coupon.ValidFrom)
                throw new InvalidOperationException($"Cupom '{couponCode}' valido somente a partir de {DateTimeOffset.FromUnixTimeSeconds(coupon.ValidFrom):dd/MM/yyyy}.");
            if (coupon.ValidUntil > 0 && Now > coupon.ValidUntil)
                throw new InvalidOperationException($"Cupom '{couponCode}' expirou em {DateTimeOffset.FromUnixTimeSeconds(coupon.ValidUntil):dd/MM/yyyy}.");
            
            // A MaxUses of zero rejects every use; the count is the stored one, without a lock
            // held across evaluation and RedeemCoupon.
            if (coupon.UsedCount >= coupon.MaxUses)
                throw new InvalidOperationException($"Cupom '{couponCode}' ja atingiu o limite de utilizacao ({coupon.UsedCount}/{coupon.MaxUses}).");

            // Net of line and cart discounts, so a coupon's minimum applies to what the customer
            // would pay before the coupon.
            long purchaseBase = gross - totalItemDiscount;
            if (purchaseBase < coupon.MinPurchaseCents)
                throw new InvalidOperationException($"Valor da compra (R$ {purchaseBase / 100m:N2}) e inferior ao minimo exigido pelo cupom (R$ {coupon.MinPurchaseCents / 100m:N2}).");

            if (coupon.DiscountPercent > 0m)
            {
                // Example: 10% of a 12345 base is 1234.5, rounded to 1235.
                generalDiscount = (long)decimal.Round(purchaseBase * (coupon.DiscountPercent / 100m), 0, MidpointRounding.AwayFromZero);
            }
            else if (coupon.DiscountAmountCents > 0)
            {
                // A percent takes precedence over a fixed amount; with neither set the coupon
                // passes all checks but grants zero.
                generalDiscount = coupon.DiscountAmountCents;
            }

            // Capped at the base so the coupon cannot push the total below zero.
            generalDiscount = Math.Min(purchaseBase, generalDiscount);
            appliedCoupon = coupon.Code;

            // Aplica no sale base
            typeof(CurrentSale).GetProperty("GeneralDiscountCents")?.SetValue(sale, generalDiscount);
        }

        // --- Método "Resgate" de Ponto/Bônus (exige autorização) ---
        if (attemptOfflineLoyaltyRedemption)
        {
            // Only gates the attempt; no balance is read or deducted here, and the totals are
            // unaffected.
            if (customer is null || !customer.OfflineAuthorized)
                throw new InvalidOperationException("Resgate de fidelidade/pontos bloqueado em operacao offline sem autorizacao previa.");
        }

        long totalDiscount = totalItemDiscount + generalDiscount;
        // Floored at zero, although the caps above already keep each discount within its base.
        long netTotal = Math.Max(0L, gross - totalDiscount);

        // The detail list holds one entry per line and rule that produced a discount, and none for
        // the coupon, which is reported only as a sale-level amount.
        return new PromotionEvaluationResult(gross, totalItemDiscount, generalDiscount, netTotal, discountDetails, appliedCoupon);
    }

    /// <summary>
    /// Returns true or throws; it never returns false, so callers treat an exception as the
    /// refusal.
    /// </summary>
    public bool ValidateManualDiscount(decimal discountPercent, decimal maxAllowedPercent, bool supervisorAuthorized)
    {
        // Range check runs first, so an out-of-range percent is rejected even with supervisor
        // authorization.
        if (discountPercent > 100m || discountPercent < 0m)
            throw new ArgumentOutOfRangeException(nameof(discountPercent), "Percentual de desconto invalido.");
        
        if (discountPercent > maxAllowedPercent && !supervisorAuthorized)
            throw new UnauthorizedAccessException($"Desconto de {discountPercent:N1}% excede o limite permitido ({maxAllowedPercent:N1}%) e requer autorizacao do supervisor.");

        return true;
    }
}

/// <summary>
/// Schema SQLite com versionamento de esquema local idempotente.
/// </summary>
internal static class PromotionSchema
{
    /// <summary>
    /// Runs inside the caller's transaction, so the tables and the version 7 marker are committed
    /// together; it needs schema_migrations to exist already.
    /// </summary>
    public static void Apply(SqliteConnection db, SqliteTransaction tx)
    {
        using var check = db.CreateCommand();
        check.Transaction = tx;
        check.CommandText = "SELECT COUNT(*) FROM schema_migrations WHERE version=7";
        var applied = (long)check.ExecuteScalar()!;
        // Once version 7 is recorded the whole script is skipped, so changes to the statements
        // below never reach databases that already ran it.
        if (applied != 0) return;

        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Zero in the validity columns means unbounded and 127 in days_of_week_mask means every
        // day, matching the filters in GetActivePromotions. The unique keys back the single-row
        // lookups in FindCoupon and FindCustomer.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS promotions(
    id TEXT PRIMARY KEY,
    company_id TEXT NOT NULL REFERENCES companies(id),
    branch_id TEXT NOT NULL REFERENCES branches(id),
    name TEXT NOT NULL,
    description TEXT,
    promotion_type TEXT NOT NULL,
    target_type TEXT NOT NULL,
    target_id TEXT,
    discount_percent REAL NOT NULL DEFAULT 0.0,
    discount_amount_cents INTEGER NOT NULL DEFAULT 0,
    promotional_price_cents INTEGER NOT NULL DEFAULT 0,
    take_n INTEGER NOT NULL DEFAULT 0,
    pay_m INTEGER NOT NULL DEFAULT 0,
    min_cart_total_cents INTEGER NOT NULL DEFAULT 0,
    valid_from INTEGER NOT NULL DEFAULT 0,
    valid_until INTEGER NOT NULL DEFAULT 0,
    days_of_week_mask INTEGER NOT NULL DEFAULT 127,
    priority INTEGER NOT NULL DEFAULT 0,
    is_cumulative INTEGER NOT NULL DEFAULT 0,
    is_active INTEGER NOT NULL DEFAULT 1,
    created_at INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS coupons(
    id TEXT PRIMARY KEY,
    company_id TEXT NOT NULL REFERENCES companies(id),
    branch_id TEXT NOT NULL REFERENCES branches(id),
    code TEXT NOT NULL,
    discount_percent REAL NOT NULL DEFAULT 0.0,
    discount_amount_cents INTEGER NOT NULL DEFAULT 0,
    min_purchase_cents INTEGER NOT NULL DEFAULT 0,
    max_uses INTEGER NOT NULL DEFAULT 1,
    used_count INTEGER NOT NULL DEFAULT 0,
    valid_from INTEGER NOT NULL DEFAULT 0,
    valid_until INTEGER NOT NULL DEFAULT 0,
    is_active INTEGER NOT NULL DEFAULT 1,
    UNIQUE(company_id, branch_id, code)
);

CREATE TABLE IF NOT EXISTS coupon_redemptions(
    id TEXT PRIMARY KEY,
    coupon_id TEXT NOT NULL REFERENCES coupons(id),
    sale_id TEXT NOT NULL,
    terminal_id TEXT NOT NULL,
    customer_doc TEXT,
    discount_cents INTEGER NOT NULL,
    redeemed_at INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS customer_loyalty(
    id TEXT PRIMARY KEY,
    company_id TEXT NOT NULL REFERENCES companies(id),
    document_cpf TEXT NOT NULL,
    customer_name TEXT NOT NULL,
    loyalty_tier TEXT NOT NULL DEFAULT 'STANDARD',
    special_discount_percent REAL NOT NULL DEFAULT 0.0,
    offline_authorized INTEGER NOT NULL DEFAULT 0,
    cached_balance_cents INTEGER NOT NULL DEFAULT 0,
    expires_at INTEGER NOT NULL DEFAULT 0,
    UNIQUE(company_id, document_cpf)
);

CREATE INDEX IF NOT EXISTS idx_promotions_lookup ON promotions(company_id, branch_id, is_active, target_type);
CREATE INDEX IF NOT EXISTS idx_coupons_lookup ON coupons(company_id, branch_id, code, is_active);
CREATE INDEX IF NOT EXISTS idx_customer_loyalty_cpf ON customer_loyalty(company_id, document_cpf);

INSERT INTO schema_migrations VALUES(7, strftime('%Y-%m-%dT%H:%M:%fZ','now'));";
        // Executes every statement of the script through one command, including the version 7 row.
        cmd.ExecuteNonQuery();
    }
}
