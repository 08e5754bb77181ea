// Stand-in for Yi.Framework.SqlSugarCore.Abstractions: the db context and repositories over the SqlSugar client.
using System.Linq.Expressions;
using SqlSugar;
using Volo.Abp.Domain.Repositories;

namespace Yi.Framework.SqlSugarCore.Abstractions;

public interface ISqlSugarDbContext
{
    ISqlSugarClient SqlSugarClient { get; }
}

public interface ISqlSugarRepository<TEntity> : IRepository where TEntity : class
{
    ISugarQueryable<TEntity> _DbQueryable { get; }
    ISqlSugarClient _Db { get; }
    Task<TEntity> GetSingleAsync(Expression<Func<TEntity, bool>> whereExpression);
    Task<bool> IsAnyAsync(Expression<Func<TEntity, bool>> whereExpression);
    Task<bool> InsertAsync(TEntity insertObj);
    Task<bool> InsertRangeAsync(List<TEntity> insertObjs);
    Task<bool> UpdateAsync(TEntity updateObj);
    Task<bool> DeleteAsync(Expression<Func<TEntity, bool>> whereExpression);
}

public interface ISqlSugarRepository<TEntity, TKey> : ISqlSugarRepository<TEntity> where TEntity : class
{
    Task<TEntity> GetByIdAsync(TKey id);
}
