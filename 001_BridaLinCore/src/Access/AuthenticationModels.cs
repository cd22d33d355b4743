/*
 * Access-control vocabulary: enums for user roles, session states, terminal activation states and
 * audit event kinds, plus two immutable records for supervisor authorizations and security audit
 * entries.
 */
namespace BridaLin.Core.Access
{
    public enum UserRole { OPERATOR, SUPERVISOR, ADMIN }
    public enum SessionStatus { ACTIVE, SWITCHED, CLOSED }
    public enum ActivationStatus { PENDING, ACTIVATED, REVOKED }
    public enum AuditEventType { TERMINAL_ACTIVATED, TERMINAL_REVOKED }

    public sealed record SupervisorAuthorization(
        string Id,
        string TerminalId,
        string SupervisorId,
        string SupervisorName,
        string TargetUserId,
        string ActionKind,
        string Reason,
        long AuthorizedAt,
        string Details
    );

    /// <summary>
    /// EventType is a plain string rather than AuditEventType, so it accepts any text.
    /// </summary>
    public sealed record SecurityAuditEntry(
        long Id,
        string TerminalId,
        string CompanyId,
        string BranchId,
        string UserId,
        string EventType,
        string Details,
        string MachineName,
        long CreatedAt
    );
}
