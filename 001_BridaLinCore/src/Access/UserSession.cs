/*
 * Records one user's session on a terminal with that user's name, login, role and permissions;
 * EndedAt may be null.
 */
namespace BridaLin.Core.Access;

public sealed record UserSession(
    string Id,
    string TerminalId,
    string UserId,
    string CompanyId,
    string BranchId,
    string UserName,
    string UserLogin,
    UserRole Role,
    UserPermissions Permissions,
    long StartedAt,
    long? EndedAt,
    SessionStatus Status
);
