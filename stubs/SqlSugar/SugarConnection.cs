// Stand-in for SqlSugar (SqlSugarCore): the one SQLite connection of a request scope, with the
// transaction of its unit of work.
using Microsoft.Data.Sqlite;

namespace SqlSugar.Sqlite;

public sealed class SugarConnection : IDisposable
{
    public SugarConnection(string connectionString)
    {
        Connection = new SqliteConnection(connectionString);
        Connection.Open();
    }

    public SqliteConnection Connection { get; }

    public SqliteTransaction? Transaction { get; private set; }

    public void Begin() => Transaction ??= Connection.BeginTransaction();

    public void Commit()
    {
        Transaction?.Commit();
        Transaction = null;
    }

    public void Rollback()
    {
        Transaction?.Rollback();
        Transaction = null;
    }

    public void Dispose()
    {
        Transaction?.Dispose();
        Connection.Dispose();
    }
}
