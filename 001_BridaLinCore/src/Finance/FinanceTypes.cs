/*
 * Immutable records: one cash movement row, and one payment method's expected, declared and
 * difference amounts in cents, with an optional justification, at shift closing.
 */
namespace BridaLin.Core.Finance;

public sealed record CashMovement(string Id, string ShiftId, string TerminalId, string OperatorId,
    CashMovementType MovementType, PaymentMethodGroup PaymentMethod, long AmountCents,
    string Reason, string? SupervisorAuthId, long CreatedAt);

public sealed record PaymentMethodSummary(PaymentMethodGroup Method, long ExpectedCents,
    long DeclaredCents, long DifferenceCents, string? Justification);
