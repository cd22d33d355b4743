/*
 * Promotion kinds and the targets a promotion can apply to: product, section or cart.
 */
namespace BridaLin.Core.Promotions
{
    public enum PromotionType
    {
        DISCOUNT_PERCENT, DISCOUNT_AMOUNT, PROMOTIONAL_PRICE, TAKE_N_PAY_M,
        SPECIAL_CUSTOMER, CART_DISCOUNT
    }

    public enum PromotionTargetType { PRODUCT, SECTION, CART }
}
