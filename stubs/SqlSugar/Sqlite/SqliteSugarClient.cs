// Stand-in for SqlSugar (SqlSugarCore): the client over the request's SQLite connection; writes are parameterised SQL.
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlSugar.Sqlite;

public sealed class SqliteSugarClient(SugarConnection connection) : ISqlSugarClient, IAdo
{
    public EntityMaintenance EntityMaintenance { get; } = new();
    public IAdo Ado => this;

    public ISugarQueryable<T> Queryable<T>() => new SugarQueryable<T>(QueryCore.Table(this, typeof(T)));

    public ISugarQueryable<T, T2> Queryable<T, T2>(Expression<Func<T, T2, bool>> joinExpression) =>
        Queryable<T>().InnerJoin(joinExpression);

    public ISugarQueryable<T, T2, T3, T4> Queryable<T, T2, T3, T4>(Expression<Func<T, T2, T3, T4, bool>> joinExpression)
        => new SugarQueryable<T, T2, T3, T4>(QueryCore.InnerJoins(this, joinExpression));

    /// <summary>
    /// Runs one INSERT per entity, each inside the request's transaction if one is open.
    /// </summary>
    public IInsertable<T> Insertable<T>(T entity) where T : class => new Write<T>(() => Insert([entity]));
    public IInsertable<T> Insertable<T>(List<T> entities) where T : class => new Write<T>(() => Insert(entities));
    public IUpdateable<T> Updateable<T>(T entity) where T : class => new Updateable<T>(this, entity);
    public IUpdateable<T> Updateable<T>() where T : class => new Updateable<T>(this, null);
    public IDeleteable<T> Deleteable<T>() where T : class => new Deleteable<T>(this);

    Task<List<T>> IAdo.SqlQueryAsync<T>(string sql, object parameters)
    {
        var args = new List<(string, object?)>();
        foreach (var p in parameters?.GetType().GetProperties() ?? [])
        {
            var value = p.GetValue(parameters);
            if (value is IEnumerable list and not string)
            {
                var items = list.Cast<object?>().ToList();
                var names = items.Select((_, i) => $"@{p.Name}{i}").ToList();
                sql = Regex.Replace(sql, $@"@{Regex.Escape(p.Name)}\b", items.Count == 0 ? "NULL" : string.Join(", ", names));
                args.AddRange(names.Zip(items));
            }
            else
            {
                args.Add(("@" + p.Name, value));
            }
        }
        using var cmd = Command(sql, args);
        using var reader = cmd.ExecuteReader();
        var result = new List<T>();
        var simple = SugarValues.IsSimple(typeof(T));
        var props = Enumerable.Range(0, reader.FieldCount).Select(i => typeof(T).GetProperty(reader.GetName(i),
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase)).ToList();
        while (reader.Read())
        {
            if (simple)
            {
                result.Add((T)SugarValues.FromDb(reader.GetValue(0), typeof(T))!);
                continue;
            }
            var row = (T)Activator.CreateInstance(typeof(T), nonPublic: true)!;
            for (var i = 0; i < props.Count; i++)
            {
                props[i]?.SetValue(row, SugarValues.FromDb(reader.GetValue(i), props[i]!.PropertyType));
            }
            result.Add(row);
        }
        return Task.FromResult(result);
    }

    // Every row of the entity's table with its rowid, materialised by column name.
    internal List<(long RowId, object Entity)> Load(EntityMap map)
    {
        using var cmd = Command($"SELECT rowid, * FROM {SugarSchema.Quote(map.Table)}", []);
        using var reader = cmd.ExecuteReader();
        var columns = Enumerable.Range(1, reader.FieldCount - 1)
            .Select(i => (Index: i, Column: map.Columns.FirstOrDefault(c => c.Name.Equals(reader.GetName(i), StringComparison.OrdinalIgnoreCase))))
            .Where(x => x.Column != null).ToList();
        var rows = new List<(long, object)>();
        while (reader.Read())
        {
            var entity = map.Create();
            foreach (var (index, column) in columns)
            {
                column!.Set(entity, reader.GetValue(index));
            }
            rows.Add((reader.GetInt64(0), entity));
        }
        return rows;
    }

    internal int Insert<T>(IEnumerable<T> entities)
    {
        var map = EntityMap.Of(typeof(T));
        var sql = $"INSERT INTO {SugarSchema.Quote(map.Table)} ({string.Join(", ", map.Columns.Select(c => SugarSchema.Quote(c.Name)))}) "
            + $"VALUES ({string.Join(", ", map.Columns.Select((_, i) => "@p" + i))})";
        var count = 0;
        foreach (var entity in entities)
        {
            // Fills a CreationTime still at its default with local DateTime.Now before the insert;
            // SqlSugar's Insertable does not do this by itself and writes the value as given.
            var created = map.Columns.FirstOrDefault(c => c.Property.Name == "CreationTime" && c.Property.PropertyType == typeof(DateTime));
            if (created != null && (DateTime)created.Get(entity!)! == default)
            {
                created.Property.SetValue(entity, DateTime.Now);
            }
            count += Execute(sql, map.Columns.Select((c, i) => ("@p" + i, c.Get(entity!))));
        }
        return count;
    }

    // Sets the given columns on the rows with the given rowids.
    internal int Update(EntityMap map, IEnumerable<(string Column, object? Value)> values, IEnumerable<long> rowIds)
    {
        var set = values.ToList();
        var sql = $"UPDATE {SugarSchema.Quote(map.Table)} SET {string.Join(", ", set.Select((v, i) => $"{SugarSchema.Quote(v.Column)} = @p{i}"))} WHERE rowid = @rowid";
        return set.Count == 0 ? 0 : rowIds.Sum(id => Execute(sql, set.Select((v, i) => ("@p" + i, v.Value)).Append(("@rowid", id))));
    }

    internal int Execute(string sql, IEnumerable<(string, object?)> args)
    {
        using var cmd = Command(sql, args);
        return cmd.ExecuteNonQuery();
    }

    private SqliteCommand Command(string sql, IEnumerable<(string Name, object? Value)> args)
    {
        var cmd = connection.Connection.CreateCommand();
        cmd.Transaction = connection.Transaction;
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
        {
            cmd.Parameters.AddWithValue(name, SugarValues.ToDb(value));
        }
        return cmd;
    }
}

internal sealed class Write<T>(Func<int> run) : IInsertable<T>
{
    public Task<int> ExecuteCommandAsync() => Task.FromResult(run());
}

internal sealed class Updateable<T>(SqliteSugarClient client, T? entity) : IUpdateable<T> where T : class
{
    private readonly List<Func<object?[], bool>> _wheres = [];
    private Expression<Func<T, T>>? _columns;

    public IUpdateable<T> SetColumns(Expression<Func<T, T>> columns)
    {
        _columns = columns;
        return this;
    }
    public IUpdateable<T> Where(Expression<Func<T, bool>> expression)
    {
        _wheres.Add(QueryCore.Predicate(expression));
        return this;
    }

    public Task<int> ExecuteCommandAsync()
    {
        var map = EntityMap.Of(typeof(T));
        if (entity != null && map.IdColumn is { } key && _wheres.Count == 0)
        {
            var set = map.Columns.Where(c => c != key).Select(c => $"{SugarSchema.Quote(c.Name)} = @{c.Property.Name}");
            var sql = $"UPDATE {SugarSchema.Quote(map.Table)} SET {string.Join(", ", set)} WHERE {SugarSchema.Quote(key.Name)} = @{key.Property.Name}";
            return Task.FromResult(client.Execute(sql, map.Columns.Select(c => ("@" + c.Property.Name, c.Get(entity)))));
        }
        // Reads every row of the table and runs the Where lambdas in memory on each entity, where
        // SqlSugar turns them into a SQL WHERE clause; each matching row is then updated by its
        // rowid.
        var rows = client.Load(map).Where(r => _wheres.All(w => w([r.Entity]))).ToList();
        if (entity != null)
        {
            return Task.FromResult(client.Update(map, map.Columns.Select(c => (c.Name, c.Get(entity))), rows.Select(r => r.RowId)));
        }
        if (_columns?.Body is not MemberInitExpression init)
        {
            throw new NotSupportedException("SetColumns needs a member-init body.");
        }
        var make = _columns.Compile();
        var assigned = init.Bindings.Select(b => map.Find(b.Member.Name)
            ?? throw new InvalidOperationException($"{b.Member.Name} is not a mapped column of {map.Table}.")).ToList();
        var count = rows.Sum(r =>
        {
            var updated = make((T)r.Entity);
            return client.Update(map, assigned.Select(c => (c.Name, c.Get(updated))), [r.RowId]);
        });
        return Task.FromResult(count);
    }
}

internal sealed class Deleteable<T>(SqliteSugarClient client) : IDeleteable<T>
{
    private readonly List<Func<object?[], bool>> _wheres = [];

    public IDeleteable<T> Where(Expression<Func<T, bool>> expression)
    {
        _wheres.Add(QueryCore.Predicate(expression));
        return this;
    }
    public IDeleteable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression) => isWhere ? Where(expression) : this;

    public Task<int> ExecuteCommandAsync()
    {
        var map = EntityMap.Of(typeof(T));
        var sql = $"DELETE FROM {SugarSchema.Quote(map.Table)} WHERE rowid = @rowid";
        // As with updates, every row is loaded and the Where lambdas are checked in memory instead
        // of becoming SQL, and each match is deleted with its own DELETE by rowid.
        var rows = client.Load(map).Where(r => _wheres.All(w => w([r.Entity])));
        return Task.FromResult(rows.ToList().Sum(r => client.Execute(sql, [("@rowid", r.RowId)])));
    }
}
