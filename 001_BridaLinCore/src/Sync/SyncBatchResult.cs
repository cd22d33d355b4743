using System.Net.Http;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Sync;

/// <summary>
/// Resultado de um ciclo de sincronização.
/// </summary>
public sealed record SyncBatchResult(
    int SentCount,
    int ConfirmedCount,
    int FailedCount,
    int DuplicatesIgnoredCount,
    long LagSeconds,
    string? ErrorMessage = null
);
