/*
 * Covers the update path a till follows: reading a release manifest and comparing versions,
 * refusing to apply while a sale is open, checking a package against its SHA-256, and backing up
 * and rolling back the data folder. A second test copies the live SQLite database while a
 * connection is open, verifies the copy and restores it to a new file. It also checks that neither
 * backup nor restore overwrites an existing file.
 */
using System.Security.Cryptography;
using BridaLin.Core.Storage;
using BridaLin.Core.Updates;

namespace BridaLin.Core.Tests;

public class UpdateAndBackupTests
{
    [Fact]
    public void Updates_Check_Gate_Integrity_BackupAndRollback()
    {
        using var store = new TestStore();
        const string manifest = """
            {"version":"v1.2.0","downloadUrl":"https://127.0.0.1/bridalin-1.2.0.zip","sha256Hash":"00","releaseNotes":"Pix automático",
             "mandatory":true,"releasedAt":1740787200,"minSupportedVersion":"1.0.0"}
            """;
        // The manifest names v1.2.0 against the current 1.0.0, so an update is reported; the
        // leading "v" does not block the comparison, since 1.2.0 finds no update.
        var check = UpdateManager.CheckUpdateFromManifest(UpdateManager.CurrentAppVersion, manifest);
        Assert.True(check.HasUpdate);
        Assert.Equal(("v1.2.0", true), (check.Manifest!.Version, check.Manifest.Mandatory));
        Assert.False(UpdateManager.CheckUpdateFromManifest("1.2.0", manifest).HasUpdate);
        // Version parts compare as numbers, so 1.0.10 is newer than 1.0.9 even though it sorts
        // lower as text.
        Assert.True(UpdateManager.IsNewerVersion("1.0.9", "1.0.10"));
        // Unparsable JSON gives a result with no manifest instead of throwing.
        Assert.Null(UpdateManager.CheckUpdateFromManifest("1.0.0", "não é json").Manifest);

        Assert.False(UpdateManager.CanApplyUpdate(isSaleInProgress: true, out var reason));
        Assert.Contains("venda em andamento", reason);
        Assert.True(UpdateManager.CanApplyUpdate(false, out reason));
        Assert.Null(reason);

        var package = Path.Combine(store.Folder, "pacote.zip");
        File.WriteAllBytes(package, [1, 2, 3, 4]);
        // BitConverter.ToString gives uppercase hex pairs joined by dashes, and the check accepts
        // that form lowercased.
        var hash = BitConverter.ToString(SHA256.HashData(File.ReadAllBytes(package)));
        Assert.True(UpdateManager.VerifyPackageIntegrity(package, hash.ToLowerInvariant()));
        Assert.False(UpdateManager.VerifyPackageIntegrity(package, new string('0', 64)));
        // A missing package file returns false instead of throwing.
        Assert.False(UpdateManager.VerifyPackageIntegrity(package + ".falta", hash));

        var data = Path.Combine(store.Folder, "dados");
        Directory.CreateDirectory(Path.Combine(data, "logs"));
        File.WriteAllText(Path.Combine(data, "config.json"), "{\"v\":1}");
        File.WriteAllText(Path.Combine(data, "logs", "caixa.log"), "abertura");
        // The backup's name carries the version passed in, here the current 1.0.0.
        var backup = UpdateManager.CreateBackup(data, Path.Combine(store.Folder, "backups"), UpdateManager.CurrentAppVersion);
        Assert.StartsWith("backup_v1.0.0_", Path.GetFileName(backup));
        File.WriteAllText(Path.Combine(data, "config.json"), "{\"v\":2}");
        File.Delete(Path.Combine(data, "logs", "caixa.log"));
        File.WriteAllText(Path.Combine(data, "central.db-journal"), "diário novo");
        // Rollback restores the changed file and the deleted log, and removes the journal file
        // that was not in the backup.
        UpdateManager.RollbackFromBackup(backup, data);
        Assert.Equal("{\"v\":1}", File.ReadAllText(Path.Combine(data, "config.json")));
        Assert.Equal("abertura", File.ReadAllText(Path.Combine(data, "logs", "caixa.log")));
        Assert.False(File.Exists(Path.Combine(data, "central.db-journal")));
        // A missing source folder throws before any backup is written.
        Assert.Throws<DirectoryNotFoundException>(() => UpdateManager.CreateBackup(Path.Combine(store.Folder, "nada"), backup, "1.0.0"));
    }

    [Fact]
    public void Backup_OfLiveDatabase_Verify_AndRestoreToNewFile()
    {
        using var store = new TestStore();
        FiscalTests.RecordSale(store, "VENDA-1");
        var backup = Path.Combine(store.Folder, "copias", "central-backup.db");
        // The backup is taken while another connection holds the database open.
        using (var live = store.Database.Open())
        {
            DatabaseRecovery.Backup(store.Database, backup);
        }
        DatabaseRecovery.Verify(backup);
        // Backing up again onto the same path throws instead of overwriting.
        Assert.Throws<IOException>(() => DatabaseRecovery.Backup(store.Database, backup));

        var restored = Path.Combine(store.Folder, "restaurado", "central.db");
        DatabaseRecovery.Restore(backup, restored);
        var database = new LocalDatabase(restored);
        // The restored file reports the same identity as the source and still holds VENDA-1's
        // total.
        Assert.Equal(store.Database.Identity(), database.Identity());
        using (var db = database.Open())
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = "SELECT total_cents FROM sales WHERE id='VENDA-1'";
            Assert.Equal(1900L, cmd.ExecuteScalar());
        }
        // Restoring onto an existing file throws instead of replacing it.
        Assert.Throws<IOException>(() => DatabaseRecovery.Restore(backup, restored));
        File.WriteAllText(Path.Combine(store.Folder, "estragado.db"), "isto não é um banco SQLite");
        // A file that is not a SQLite database fails verification.
        Assert.ThrowsAny<Exception>(() => DatabaseRecovery.Verify(Path.Combine(store.Folder, "estragado.db")));
    }
}
