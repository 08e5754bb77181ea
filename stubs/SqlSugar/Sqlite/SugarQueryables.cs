// Stand-in for SqlSugar (SqlSugarCore): the typed faces of a query of 1 to 7 joined tables.
using System.Linq.Expressions;

namespace SqlSugar.Sqlite;

internal sealed class SugarQueryable<T>(QueryCore core) : ISugarQueryable<T>
{
    public ISugarQueryable<T> Where(Expression<Func<T, bool>> expression)
    {
        core.Where(expression);
        return this;
    }
    public ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression) => isWhere ? Where(expression) : this;
    public ISugarQueryable<T> OrderBy(string orderByText)
    {
        core.OrderBy(orderByText);
        return this;
    }
    public ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc)
    {
        core.OrderBy(expression, type == OrderByType.Desc);
        return this;
    }
    public ISugarQueryable<T> OrderByIF(bool isOrderBy, string orderByText) => isOrderBy ? OrderBy(orderByText) : this;
    public ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression) => OrderBy(expression, OrderByType.Desc);
    public ISugarQueryable<T> GroupBy(Expression<Func<T, object>> expression)
    {
        core.GroupBy(expression);
        return this;
    }
    public ISugarQueryable<T> Distinct()
    {
        core.Distinct();
        return this;
    }
    public ISugarQueryable<T> Take(int num)
    {
        core.Take(num);
        return this;
    }
    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression) => new SugarQueryable<TResult>(core.Select(expression));
    public ISugarQueryable<T, T2> InnerJoin<T2>(Expression<Func<T, T2, bool>> joinExpression) => new SugarQueryable<T, T2>(core.Join(joinExpression, typeof(T2), false));
    public ISugarQueryable<T, T2> LeftJoin<T2>(Expression<Func<T, T2, bool>> joinExpression) => new SugarQueryable<T, T2>(core.Join(joinExpression, typeof(T2), true));
    /// <summary>
    /// The async methods here run the query at once and return an already completed task, unlike
    /// SqlSugar, which awaits the database.
    /// </summary>
    public Task<List<T>> ToListAsync() => Task.FromResult(core.ToList<T>());
    public Task<List<T>> ToPageListAsync(int pageIndex, int pageSize) => Task.FromResult(core.ToPage<T>(pageIndex, pageSize, null));
    public Task<List<T>> ToPageListAsync(int pageIndex, int pageSize, RefAsync<int> totalNumber) => Task.FromResult(core.ToPage<T>(pageIndex, pageSize, totalNumber));
    public int Count() => core.Rows().Count();
    public Task<int> CountAsync() => Task.FromResult(Count());
    public Task<bool> AnyAsync() => Task.FromResult(core.Rows().Any());
    public Task<bool> AnyAsync(Expression<Func<T, bool>> expression) => Task.FromResult(core.Rows(expression).Any());
    public Task<T> FirstAsync() => Task.FromResult(core.Rows().Select(QueryCore.Cast<T>).FirstOrDefault()!);
    public Task<T> FirstAsync(Expression<Func<T, bool>> expression) => Task.FromResult(core.Rows(expression).Select(QueryCore.Cast<T>).FirstOrDefault()!);
    public Task<T> SingleAsync() => Task.FromResult(core.Rows().Select(QueryCore.Cast<T>).SingleOrDefault()!);
}

internal sealed class SugarQueryable<T, T2>(QueryCore core) : ISugarQueryable<T, T2>
{
    public ISugarQueryable<T, T2> Where(Expression<Func<T, T2, bool>> expression)
    {
        core.Where(expression);
        return this;
    }
    public ISugarQueryable<T, T2> WhereIF(bool isWhere, Expression<Func<T, T2, bool>> expression) => isWhere ? Where(expression) : this;
    public ISugarQueryable<T, T2> OrderBy(string orderByText)
    {
        core.OrderBy(orderByText);
        return this;
    }
    public ISugarQueryable<T, T2> OrderBy(Expression<Func<T, T2, object>> expression, OrderByType type = OrderByType.Asc)
    {
        core.OrderBy(expression, type == OrderByType.Desc);
        return this;
    }
    public ISugarQueryable<T, T2> OrderByDescending(Expression<Func<T, T2, object>> expression) => OrderBy(expression, OrderByType.Desc);
    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, TResult>> expression) => new SugarQueryable<TResult>(core.Select(expression));
    public Task<int> CountAsync() => Task.FromResult(core.Rows().Count());
    public ISugarQueryable<T, T2, T3> InnerJoin<T3>(Expression<Func<T, T2, T3, bool>> joinExpression) => new SugarQueryable<T, T2, T3>(core.Join(joinExpression, typeof(T3), false));
    public ISugarQueryable<T, T2, T3> LeftJoin<T3>(Expression<Func<T, T2, T3, bool>> joinExpression) => new SugarQueryable<T, T2, T3>(core.Join(joinExpression, typeof(T3), true));
}

internal sealed class SugarQueryable<T, T2, T3>(QueryCore core) : ISugarQueryable<T, T2, T3>
{
    public ISugarQueryable<T, T2, T3> Where(Expression<Func<T, bool>> expression)
    {
        core.Where(expression);
        return this;
    }
    public ISugarQueryable<T, T2, T3> Where(Expression<Func<T, T2, T3, bool>> expression)
    {
        core.Where(expression);
        return this;
    }
    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, T3, TResult>> expression) => new SugarQueryable<TResult>(core.Select(expression));
    public ISugarQueryable<T, T2, T3, T4> InnerJoin<T4>(Expression<Func<T, T2, T3, T4, bool>> joinExpression) => new SugarQueryable<T, T2, T3, T4>(core.Join(joinExpression, typeof(T4), false));
    public ISugarQueryable<T, T2, T3, T4> LeftJoin<T4>(Expression<Func<T, T2, T3, T4, bool>> joinExpression) => new SugarQueryable<T, T2, T3, T4>(core.Join(joinExpression, typeof(T4), true));
}

internal sealed class SugarQueryable<T, T2, T3, T4>(QueryCore core) : ISugarQueryable<T, T2, T3, T4>
{
    public ISugarQueryable<T, T2, T3, T4> Where(Expression<Func<T, bool>> expression)
    {
        core.Where(expression);
        return this;
    }
    public ISugarQueryable<T, T2, T3, T4> Where(Expression<Func<T, T2, T3, T4, bool>> expression)
    {
        core.Where(expression);
        return this;
    }
    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, T3, T4, TResult>> expression) => new SugarQueryable<TResult>(core.Select(expression));
    public ISugarQueryable<T, T2, T3, T4, T5> InnerJoin<T5>(Expression<Func<T, T2, T3, T4, T5, bool>> joinExpression) => new SugarQueryable<T, T2, T3, T4, T5>(core.Join(joinExpression, typeof(T5), false));
    public ISugarQueryable<T, T2, T3, T4, T5> LeftJoin<T5>(Expression<Func<T, T2, T3, T4, T5, bool>> joinExpression) => new SugarQueryable<T, T2, T3, T4, T5>(core.Join(joinExpression, typeof(T5), true));
}

internal sealed class SugarQueryable<T, T2, T3, T4, T5>(QueryCore core) : ISugarQueryable<T, T2, T3, T4, T5>
{
    public ISugarQueryable<T, T2, T3, T4, T5> Where(Expression<Func<T, T2, T3, T4, bool>> expression)
    {
        core.Where(expression);
        return this;
    }
    public ISugarQueryable<T, T2, T3, T4, T5> WhereIF(bool isWhere, Expression<Func<T, T2, T3, T4, bool>> expression) => isWhere ? Where(expression) : this;
    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, T3, T4, T5, TResult>> expression) => new SugarQueryable<TResult>(core.Select(expression));
    public ISugarQueryable<T, T2, T3, T4, T5, T6> InnerJoin<T6>(Expression<Func<T, T2, T3, T4, T5, T6, bool>> joinExpression) => new SugarQueryable<T, T2, T3, T4, T5, T6>(core.Join(joinExpression, typeof(T6), false));
    public ISugarQueryable<T, T2, T3, T4, T5, T6> LeftJoin<T6>(Expression<Func<T, T2, T3, T4, T5, T6, bool>> joinExpression) => new SugarQueryable<T, T2, T3, T4, T5, T6>(core.Join(joinExpression, typeof(T6), true));
}

internal sealed class SugarQueryable<T, T2, T3, T4, T5, T6>(QueryCore core) : ISugarQueryable<T, T2, T3, T4, T5, T6>
{
    public ISugarQueryable<T, T2, T3, T4, T5, T6> Where(Expression<Func<T, T2, T3, T4, T5, T6, bool>> expression)
    {
        core.Where(expression);
        return this;
    }
    public ISugarQueryable<T, T2, T3, T4, T5, T6> WhereIF(bool isWhere, Expression<Func<T, T2, T3, T4, T5, T6, bool>> expression) => isWhere ? Where(expression) : this;
    public ISugarQueryable<T, T2, T3, T4, T5, T6> GroupBy(Expression<Func<T, T2, T3, T4, T5, T6, object>> expression)
    {
        core.GroupBy(expression);
        return this;
    }
    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, T3, T4, T5, T6, TResult>> expression) => new SugarQueryable<TResult>(core.Select(expression));
    public Task<int> CountAsync() => Task.FromResult(core.Rows().Count());
    public ISugarQueryable<T, T2, T3, T4, T5, T6, T7> LeftJoin<T7>(Expression<Func<T, T2, T3, T4, T5, T6, T7, bool>> joinExpression) => new SugarQueryable<T, T2, T3, T4, T5, T6, T7>(core.Join(joinExpression, typeof(T7), true));
}

internal sealed class SugarQueryable<T, T2, T3, T4, T5, T6, T7>(QueryCore core) : ISugarQueryable<T, T2, T3, T4, T5, T6, T7>
{
    public ISugarQueryable<T, T2, T3, T4, T5, T6, T7> Where(Expression<Func<T, T2, T3, T4, T5, T6, T7, bool>> expression)
    {
        core.Where(expression);
        return this;
    }
    public ISugarQueryable<T, T2, T3, T4, T5, T6, T7> WhereIF(bool isWhere, Expression<Func<T, T2, T3, T4, T5, T6, T7, bool>> expression) => isWhere ? Where(expression) : this;
    public ISugarQueryable<T, T2, T3, T4, T5, T6, T7> OrderBy(Expression<Func<T, T2, T3, T4, T5, T6, T7, object>> expression, OrderByType type = OrderByType.Asc)
    {
        core.OrderBy(expression, type == OrderByType.Desc);
        return this;
    }
    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, T3, T4, T5, T6, T7, TResult>> expression) => new SugarQueryable<TResult>(core.Select(expression));
    public Task<int> CountAsync() => Task.FromResult(core.Rows().Count());
}
