/*
 * Declares immutable record shapes for terminal sync: health metrics, reconciliation conflicts,
 * upstream event batches and server acknowledgements that refer back to events by EventId.
 */
namespace BridaLin.Core.Sync;

public sealed record SyncMetricsRecord(
    string TerminalId,
    int PendingCount,
    long? LastSyncAt,
    long? LastSuccessAt,
    int FailureCount,
    long ReplicationLagSeconds,
    string HealthStatus);

public sealed record ReconciliationConflictRecord(
    string Id,
    string EntityType,
    string EntityId,
    string ErrorCode,
    string? Details,
    string Resolution,
    long? ResolvedAt,
    long CreatedAt);

public sealed record UpstreamEventItem(
    string EventId,
    string Kind,
    string PayloadJson,
    string Hash,
    long Timestamp);

/// <summary>
/// Events is a List, so this record's generated value equality compares it by reference, not
/// element by element.
/// </summary>
public sealed record UpstreamBatchPayload(
    string TerminalId,
    string DeviceId,
    string CompanyId,
    string BranchId,
    List<UpstreamEventItem> Events);

/// <summary>
/// Message defaults to null, so callers may leave it out when constructing an acknowledgement.
/// </summary>
public sealed record ServerSyncAck(
    string EventId,
    string Status,
    string ReceiptId,
    string? Message = null);
