/*
 * Sync health states and the three directions a sync can run.
 */
namespace BridaLin.Core.Sync
{
    public enum SyncStatus { IDLE, SYNCING, HEALTHY, DEGRADED, OFFLINE, ERROR }
    public enum SyncDirection { DOWNSTREAM_ERP_TO_PDV, UPSTREAM_PDV_TO_ERP, FULL_RECONCILIATION }
}
