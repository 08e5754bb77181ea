// Stand-in for SqlSugar (SqlSugarCore): the client, write builders, raw SQL and the helpers used inside query lambdas.
using System.Linq.Expressions;

namespace SqlSugar;

public interface ISqlSugarClient
{
    ISugarQueryable<T> Queryable<T>();
    ISugarQueryable<T, T2> Queryable<T, T2>(Expression<Func<T, T2, bool>> joinExpression);
    ISugarQueryable<T, T2, T3, T4> Queryable<T, T2, T3, T4>(Expression<Func<T, T2, T3, T4, bool>> joinExpression);
    IInsertable<T> Insertable<T>(T entity) where T : class;
    IInsertable<T> Insertable<T>(List<T> entities) where T : class;
    IUpdateable<T> Updateable<T>(T entity) where T : class;
    IUpdateable<T> Updateable<T>() where T : class;
    IDeleteable<T> Deleteable<T>() where T : class;
    EntityMaintenance EntityMaintenance { get; }
    IAdo Ado { get; }
}

public interface IInsertable<T>
{
    Task<int> ExecuteCommandAsync();
}

public interface IUpdateable<T>
{
    IUpdateable<T> SetColumns(Expression<Func<T, T>> columns);
    IUpdateable<T> Where(Expression<Func<T, bool>> expression);
    Task<int> ExecuteCommandAsync();
}

public interface IDeleteable<T>
{
    IDeleteable<T> Where(Expression<Func<T, bool>> expression);
    IDeleteable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression);
    Task<int> ExecuteCommandAsync();
}

public interface IAdo
{
    Task<List<T>> SqlQueryAsync<T>(string sql, object parameters);
}

public class EntityMaintenance
{
    public EntityInfo GetEntityInfo<T>() => new(Sqlite.EntityMap.Of(typeof(T)).Info);
}

public class EntityInfo(List<EntityColumnInfo> columns)
{
    public List<EntityColumnInfo> Columns { get; } = columns;
}

public class EntityColumnInfo
{
    public string PropertyName { get; set; } = "";
    public string DbColumnName { get; set; } = "";
    public bool IsIgnore { get; set; }
}

public class RefAsync<T>
{
    public RefAsync(T value) => Value = value;
    public T Value { get; set; } = default!;
    public static implicit operator RefAsync<T>(T value) => new(value);
    public static implicit operator T(RefAsync<T> value) => value.Value;
}

public enum OrderByType
{
    Asc,
    Desc
}

// Usable in query lambdas, which run in memory; AggregateCount is replaced by the group's count.
public static class SqlFunc
{
    /// <summary>
    /// Computes the value directly in .NET, while SqlSugar's SqlFunc methods are only translated
    /// into SQL and throw when run as code.
    /// </summary>
    public static string ToLower(string? value) => value?.ToLowerInvariant()!;

    public static string ToString(object? value) => Sqlite.SugarValues.ToText(value)!;

    public static int AggregateCount<TValue>(TValue value) =>
        throw new NotSupportedException("SqlFunc.AggregateCount is only valid in Select after GroupBy.");
}
