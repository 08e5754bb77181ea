// Stand-in for SqlSugar (SqlSugarCore): the query builders of 1 to 7 joined tables.
using System.Linq.Expressions;

namespace SqlSugar;

/// <summary>
/// Declares only part of SqlSugar's ISugarQueryable&lt;T&gt;; calls to members or overloads it
/// leaves out will not compile against this stub.
/// </summary>
public interface ISugarQueryable<T>
{
    ISugarQueryable<T> Where(Expression<Func<T, bool>> expression);
    ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression);
    ISugarQueryable<T> OrderBy(string orderByText);
    ISugarQueryable<T> OrderBy(Expression<Func<T, object>> expression, OrderByType type = OrderByType.Asc);
    ISugarQueryable<T> OrderByIF(bool isOrderBy, string orderByText);
    ISugarQueryable<T> OrderByDescending(Expression<Func<T, object>> expression);
    ISugarQueryable<T> GroupBy(Expression<Func<T, object>> expression);
    ISugarQueryable<T> Distinct();
    ISugarQueryable<T> Take(int num);
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression);
    ISugarQueryable<T, T2> InnerJoin<T2>(Expression<Func<T, T2, bool>> joinExpression);
    ISugarQueryable<T, T2> LeftJoin<T2>(Expression<Func<T, T2, bool>> joinExpression);
    Task<List<T>> ToListAsync();
    Task<List<T>> ToPageListAsync(int pageIndex, int pageSize);
    Task<List<T>> ToPageListAsync(int pageIndex, int pageSize, RefAsync<int> totalNumber);
    int Count();
    Task<int> CountAsync();
    Task<bool> AnyAsync();
    Task<bool> AnyAsync(Expression<Func<T, bool>> expression);
    Task<T> FirstAsync();
    Task<T> FirstAsync(Expression<Func<T, bool>> expression);
    Task<T> SingleAsync();
}

public interface ISugarQueryable<T, T2>
{
    /// <summary>
    /// Accepts only a two-table lambda, while SqlSugar also offers Where over the first table
    /// alone; likewise the five-table Where further down takes only a four-table lambda.
    /// </summary>
    ISugarQueryable<T, T2> Where(Expression<Func<T, T2, bool>> expression);
    ISugarQueryable<T, T2> WhereIF(bool isWhere, Expression<Func<T, T2, bool>> expression);
    ISugarQueryable<T, T2> OrderBy(string orderByText);
    ISugarQueryable<T, T2> OrderBy(Expression<Func<T, T2, object>> expression, OrderByType type = OrderByType.Asc);
    ISugarQueryable<T, T2> OrderByDescending(Expression<Func<T, T2, object>> expression);
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, TResult>> expression);
    Task<int> CountAsync();
    ISugarQueryable<T, T2, T3> InnerJoin<T3>(Expression<Func<T, T2, T3, bool>> joinExpression);
    ISugarQueryable<T, T2, T3> LeftJoin<T3>(Expression<Func<T, T2, T3, bool>> joinExpression);
}

public interface ISugarQueryable<T, T2, T3>
{
    ISugarQueryable<T, T2, T3> Where(Expression<Func<T, bool>> expression);
    ISugarQueryable<T, T2, T3> Where(Expression<Func<T, T2, T3, bool>> expression);
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, T3, TResult>> expression);
    ISugarQueryable<T, T2, T3, T4> InnerJoin<T4>(Expression<Func<T, T2, T3, T4, bool>> joinExpression);
    ISugarQueryable<T, T2, T3, T4> LeftJoin<T4>(Expression<Func<T, T2, T3, T4, bool>> joinExpression);
}

public interface ISugarQueryable<T, T2, T3, T4>
{
    ISugarQueryable<T, T2, T3, T4> Where(Expression<Func<T, bool>> expression);
    ISugarQueryable<T, T2, T3, T4> Where(Expression<Func<T, T2, T3, T4, bool>> expression);
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, T3, T4, TResult>> expression);
    ISugarQueryable<T, T2, T3, T4, T5> InnerJoin<T5>(Expression<Func<T, T2, T3, T4, T5, bool>> joinExpression);
    ISugarQueryable<T, T2, T3, T4, T5> LeftJoin<T5>(Expression<Func<T, T2, T3, T4, T5, bool>> joinExpression);
}

public interface ISugarQueryable<T, T2, T3, T4, T5>
{
    ISugarQueryable<T, T2, T3, T4, T5> Where(Expression<Func<T, T2, T3, T4, bool>> expression);
    ISugarQueryable<T, T2, T3, T4, T5> WhereIF(bool isWhere, Expression<Func<T, T2, T3, T4, bool>> expression);
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, T3, T4, T5, TResult>> expression);
    ISugarQueryable<T, T2, T3, T4, T5, T6> InnerJoin<T6>(Expression<Func<T, T2, T3, T4, T5, T6, bool>> joinExpression);
    ISugarQueryable<T, T2, T3, T4, T5, T6> LeftJoin<T6>(Expression<Func<T, T2, T3, T4, T5, T6, bool>> joinExpression);
}

public interface ISugarQueryable<T, T2, T3, T4, T5, T6>
{
    ISugarQueryable<T, T2, T3, T4, T5, T6> Where(Expression<Func<T, T2, T3, T4, T5, T6, bool>> expression);
    ISugarQueryable<T, T2, T3, T4, T5, T6> WhereIF(bool isWhere, Expression<Func<T, T2, T3, T4, T5, T6, bool>> expression);
    ISugarQueryable<T, T2, T3, T4, T5, T6> GroupBy(Expression<Func<T, T2, T3, T4, T5, T6, object>> expression);
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, T3, T4, T5, T6, TResult>> expression);
    Task<int> CountAsync();
    ISugarQueryable<T, T2, T3, T4, T5, T6, T7> LeftJoin<T7>(Expression<Func<T, T2, T3, T4, T5, T6, T7, bool>> joinExpression);
}

public interface ISugarQueryable<T, T2, T3, T4, T5, T6, T7>
{
    ISugarQueryable<T, T2, T3, T4, T5, T6, T7> Where(Expression<Func<T, T2, T3, T4, T5, T6, T7, bool>> expression);
    ISugarQueryable<T, T2, T3, T4, T5, T6, T7> WhereIF(bool isWhere, Expression<Func<T, T2, T3, T4, T5, T6, T7, bool>> expression);
    ISugarQueryable<T, T2, T3, T4, T5, T6, T7> OrderBy(Expression<Func<T, T2, T3, T4, T5, T6, T7, object>> expression, OrderByType type = OrderByType.Asc);
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, T3, T4, T5, T6, T7, TResult>> expression);
    Task<int> CountAsync();
}
