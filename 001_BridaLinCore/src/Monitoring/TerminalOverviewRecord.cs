/*
 * Immutable per-terminal monitoring row combining branch, operator, shift, connectivity, sync
 * backlog and version data.
 */
namespace BridaLin.Core.Monitoring;

/// <summary>
/// Nothing here ties whether ShiftId is null to IsShiftOpen.
/// </summary>
public sealed record TerminalOverviewRecord(
    string TerminalId,
    int TerminalNumber,
    string TerminalName,
    string BranchId,
    string BranchName,
    string? ActiveOperator,
    bool IsShiftOpen,
    string? ShiftId,
    long? LastSeenAt,
    TerminalMonitoringStatus Connectivity,
    int PendingSyncCount,
    long ReplicationLagSeconds,
    string? AppVersion,
    bool IsActive);
