/*
 * Finance enums for shift states, cash movement kinds and grouped payment method categories.
 */
namespace BridaLin.Core.Finance
{
    public enum ShiftStatus { OPEN, CLOSED, REOPENED }
    public enum CashMovementType { ABERTURA, SUPRIMENTO, SANGRIA, VENDA, AJUSTE }
    public enum PaymentMethodGroup { CASH, PIX, DEBIT_CARD, CREDIT_CARD, VOUCHER, OTHER }
}
