using Microsoft.Data.Sqlite;

namespace BridaLin.Core.Offline;

/// <summary>
/// Comandos parametrizados curtos. Valor nulo vira DBNull; com tx nulo o comando fica na
/// transacao pendente da conexao (CreateCommand ja a atribui).
/// </summary>
internal static class Sql
{
    public static SqliteCommand Cmd(SqliteConnection db, SqliteTransaction? tx, string sql, params (string, object?)[] args)
    {
        var cmd = db.CreateCommand();
        if (tx is not null) cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    public static void Run(SqliteConnection db, SqliteTransaction? tx, string sql, params (string, object?)[] args)
    {
        using var cmd = Cmd(db, tx, sql, args);
        cmd.ExecuteNonQuery();
    }

    public static object? Value(SqliteConnection db, SqliteTransaction? tx, string sql, params (string, object?)[] args)
    {
        using var cmd = Cmd(db, tx, sql, args);
        return cmd.ExecuteScalar();
    }
}
