/*
 * Holds a user's login, role, permissions, active flag and expiry; as a record it compares by
 * value.
 */
namespace BridaLin.Core.Access;

public sealed record UserProfile(
    string Id,
    string CompanyId,
    string BranchId,
    string Login,
    string Name,
    UserRole Role,
    UserPermissions Permissions,
    bool IsActive,
    long ExpiresAt
);
