using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Storage;

/// <summary>
/// Utilitarios de verificacao (PRAGMA integrity_check, foreign_key_check), Backup quente e restauracao isolada.
/// </summary>
public static class DatabaseRecovery
{
    public static void Verify(string path)
    {
        // Read-only mode keeps the check from changing the file. With pooling off, the handle is
        // really closed on dispose, which Backup needs before it can move the checked file.
        var b = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var connection = new SqliteConnection(b.ToString());
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA integrity_check";
        // integrity_check answers with the single row "ok" when the file is sound and otherwise
        // lists the problems it found.
        if (!Equals(cmd.ExecuteScalar(), "ok")) throw new InvalidDataException("Integrity check failed");
        cmd.CommandText = "PRAGMA foreign_key_check";
        using var reader = cmd.ExecuteReader();
        // foreign_key_check returns one row per broken reference, so reading even one row means
        // failure.
        if (reader.Read()) throw new InvalidDataException("Foreign key check failed");
    }

    public static void Backup(LocalDatabase source, string destination)
    {
        if (File.Exists(destination)) throw new IOException("Backup ja existe");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // The copy is built under a ".partial" name and renamed to the destination only after
        // Verify passes, so the final name never holds a half-written or unchecked file.
        var tmp = destination + ".partial";
        using (var input = source.Open())
        {
            var b = new SqliteConnectionStringBuilder { DataSource = tmp, Pooling = false };
            using var output = new SqliteConnection(b.ToString());
            output.Open();
            input.BackupDatabase(output);
        }
        Verify(tmp);
        File.Move(tmp, destination);
    }

    public static void Restore(string backup, string newPath)
    {
        // The backup is checked before anything is created, and the new file is checked again
        // after the copy at the end.
        Verify(backup);
        if (File.Exists(newPath)) throw new IOException("Restaure para um novo arquivo; reconciliacao obrigatoria antes de substituir banco ativo.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(newPath))!);
        var sourceBuilder = new SqliteConnectionStringBuilder { DataSource = backup, Mode = SqliteOpenMode.ReadOnly, Pooling = false };
        using var source = new SqliteConnection(sourceBuilder.ToString());
        var destinationBuilder = new SqliteConnectionStringBuilder { DataSource = newPath, Pooling = false };
        using var destination = new SqliteConnection(destinationBuilder.ToString());
        source.Open();
        destination.Open();
        source.BackupDatabase(destination);
        Verify(newPath);
    }
}
