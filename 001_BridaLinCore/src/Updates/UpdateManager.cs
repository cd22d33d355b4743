using BridaLin.Core.Sync;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaLin.Core.Updates;

/// <summary>
/// Representa o manifesto de atualização da versão do aplicativo.
/// </summary>
public sealed record AppUpdateManifest(
    string Version,
    string DownloadUrl,
    string Sha256Hash,
    string ReleaseNotes,
    bool Mandatory,
    long ReleasedAt,
    string MinSupportedVersion
);

/// <summary>
/// Resultado da verificação de atualizações.
/// </summary>
public sealed record UpdateCheckResult(
    bool HasUpdate,
    AppUpdateManifest? Manifest,
    string? CurrentVersion,
    string? StatusMessage
);

/// <summary>
/// Resultado da aplicação de uma atualização.
/// </summary>
public sealed record UpdateApplyResult(
    bool Success,
    string? OldVersion,
    string? TargetVersion,
    string? BackupPath,
    string? ErrorMessage,
    bool RolledBack
);

/// <summary>
/// Gerenciador de atualização e versionamento do PDV.
/// </summary>
public sealed class UpdateManager
{
    /// <summary>
    /// Versão atual do aplicativo.
    /// </summary>
    public const string CurrentAppVersion = "1.0.0";

    /// <summary>
    /// Verifica se a versão candidata é mais recente que a versão atual.
    /// </summary>
    public static bool IsNewerVersion(string currentVersion, string candidateVersion)
    {
        // An empty or blank candidate never counts as newer. The current version must not be null,
        // or TrimStart throws.
        if (string.IsNullOrWhiteSpace(candidateVersion))
        {
            return false;
        }

        // Limpar prefixo 'v' se existir (ex: "v1.0.1" -> "1.0.1")
        var cleanCurrent = currentVersion.TrimStart('v', 'V');
        // Every leading v or V is removed, so "vV2.0" becomes "2.0".
        var cleanCandidate = candidateVersion.TrimStart('v', 'V');

        // Version.TryParse needs two to four numeric parts, so "2" falls through to the text
        // comparison. A pre-release suffix ("-beta") is set aside for the numeric comparison; with
        // equal numbers a release is newer than its pre-release. Parts left out count as lower than
        // zero: "1.0" against "1.0.0" reports the candidate as newer.
        var curCore = cleanCurrent.Split('-')[0];
        var candCore = cleanCandidate.Split('-')[0];
        if (Version.TryParse(curCore, out var cur) && Version.TryParse(candCore, out var cand))
        {
            if (cand != cur) return cand > cur;
            if (candCore == cleanCandidate || curCore == cleanCurrent) return curCore != cleanCurrent;
        }

        // Se os formatos de versão não são compatíveis (ou são duas pré-versões do mesmo número), comparar textualmente
        return string.Compare(cleanCandidate, cleanCurrent, StringComparison.OrdinalIgnoreCase) > 0;
    }

    /// <summary>
    /// Verifica se a atualização pode ser aplicada de forma segura, abortando caso haja venda em curso.
    /// </summary>
    public static bool CanApplyUpdate(bool isSaleInProgress, out string? reason)
    {
        // The reason is non-null exactly when the result is false.
        if (isSaleInProgress)
        {
            reason = "OPERAÇÃO BLOQUEADA: Há uma venda em andamento no terminal. " +
                     "Conclua ou cancele o cupom fiscal antes de atualizar o sistema.";
            return false;
        }

        reason = null;
        return true;
    }

    /// <summary>
    /// Verifica o hash SHA256 do pacote baixado para garantir integridade e anti-adulteração.
    /// </summary>
    public static bool VerifyPackageIntegrity(string filePath, string expectedSha256)
    {
        if (!File.Exists(filePath))
        {
            return false;
        }

        using var sha256 = SHA256.Create();
        using var stream = File.OpenRead(filePath);
        var hashBytes = sha256.ComputeHash(stream);
        // ToHexString gives 64 uppercase hex characters with no separators. That is why the
        // comparison below ignores case.
        var fileHash = Convert.ToHexString(hashBytes);

        // Normalizar hashes para comparação (sem diferenciar maiúsculas, removendo traços e espaços nas pontas)
        var cleanExpected = expectedSha256.Replace("-", "").Trim();
        // Only dashes and spaces at the ends are removed from the expected value. Any space inside
        // it makes the check fail.
        return string.Equals(fileHash, cleanExpected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Desserializa um manifesto de atualização do JSON do servidor central.
    /// </summary>
    public static AppUpdateManifest? ParseManifest(string manifestJson)
    {
        try
        {
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };
            // Missing properties keep their defaults, such as a null Version, which then never
            // counts as an update. A JSON "null" literal also returns null.
            return JsonSerializer.Deserialize<AppUpdateManifest>(manifestJson, options);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Processa a resposta do manifesto e compara com a versão local.
    /// </summary>
    public static UpdateCheckResult CheckUpdateFromManifest(string currentVersion, string manifestJson)
    {
        var manifest = ParseManifest(manifestJson);
        if (manifest is null)
        {
            // HasUpdate is false both here and when the system is current. Only a null Manifest
            // tells them apart.
            return new UpdateCheckResult(false, null, currentVersion, "Falha ao processar manifesto de atualização.");
        }

        var hasUpdate = IsNewerVersion(currentVersion, manifest.Version);
        var status = hasUpdate
            ? $"Nova versão {manifest.Version} disponível. ({manifest.ReleaseNotes})"
            : "O sistema está atualizado com a versão mais recente.";

        return new UpdateCheckResult(hasUpdate, manifest, currentVersion, status);
    }

    /// <summary>
    /// Cria uma cópia de segurança completa (backup) da pasta de dados local antes da atualização.
    /// Retorna o caminho da pasta de backup.
    /// </summary>
    public static string CreateBackup(string dataDirectory, string backupRootDirectory, string currentVersion)
    {
        if (!Directory.Exists(dataDirectory))
        {
            throw new DirectoryNotFoundException($"Diretório de dados não encontrado: {dataDirectory}");
        }

        // The name has one-second resolution. Two backups of the same version within one second
        // share a folder and overwrite each other's files.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        var backupName = $"backup_v{currentVersion}_{timestamp}";
        var fullBackupPath = Path.Combine(backupRootDirectory, backupName);

        Directory.CreateDirectory(fullBackupPath);

        // Copiar arquivos recursivamente
        foreach (var file in Directory.GetFiles(dataDirectory, "*.*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(dataDirectory, file);
            var targetFile = Path.Combine(fullBackupPath, relativePath);

            var targetDir = Path.GetDirectoryName(targetFile);
            if (targetDir is not null)
            {
                Directory.CreateDirectory(targetDir);
            }

            File.Copy(file, targetFile, overwrite: true);
        }

        return fullBackupPath;
    }

    /// <summary>
    /// Restaura a pasta de dados local a partir de um backup anterior (Rollback).
    /// </summary>
    public static void RollbackFromBackup(string backupDirectory, string targetDataDirectory)
    {
        if (!Directory.Exists(backupDirectory))
        {
            throw new DirectoryNotFoundException($"Diretório de backup não encontrado: {backupDirectory}");
        }

        Directory.CreateDirectory(targetDataDirectory);

        // Files the backup lacks (written since it was taken, such as a database journal) are removed
        // first, so the data folder holds exactly the backed-up state. Files inside the backup folder
        // itself are kept.
        var backupFolder = Path.GetFullPath(backupDirectory) + Path.DirectorySeparatorChar;
        foreach (var file in Directory.GetFiles(targetDataDirectory, "*.*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(targetDataDirectory, file);
            if (!Path.GetFullPath(file).StartsWith(backupFolder) && !File.Exists(Path.Combine(backupDirectory, relativePath)))
            {
                File.Delete(file);
            }
        }

        foreach (var file in Directory.GetFiles(backupDirectory, "*.*", SearchOption.AllDirectories))
        {
            var relativePath = Path.GetRelativePath(backupDirectory, file);
            var targetFile = Path.Combine(targetDataDirectory, relativePath);

            var targetDir = Path.GetDirectoryName(targetFile);
            if (targetDir is not null)
            {
                Directory.CreateDirectory(targetDir);
            }

            File.Copy(file, targetFile, overwrite: true);
        }
    }
}
