/*
 * Return kinds and the refund methods available for a return.
 */
namespace BridaLin.Core.Returns
{
    public enum ReturnType { PARTIAL_RETURN, FULL_RETURN, EXCHANGE }
    public enum RefundMethod { CASH, CUSTOMER_CREDIT_VOUCHER, CARD_CHARGEBACK, ORIGINAL_METHOD }
}
