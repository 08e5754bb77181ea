// Stand-in for Yi.Framework.SqlSugarCore: the db context, the repositories and the module that wires them to SQLite.
using System.Linq.Expressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using SqlSugar.Sqlite;
using Volo.Abp.Modularity;
using Yi.Framework.SqlSugarCore.Abstractions;

namespace Yi.Framework.SqlSugarCore;

public class SqlSugarDbContext(ISqlSugarClient client) : ISqlSugarDbContext
{
    public ISqlSugarClient SqlSugarClient => client;
}

public class SqlSugarRepository<TEntity>(ISqlSugarDbContext context) : ISqlSugarRepository<TEntity> where TEntity : class
{
    public ISqlSugarClient _Db => context.SqlSugarClient;
    public ISugarQueryable<TEntity> _DbQueryable => _Db.Queryable<TEntity>();

    public Task<TEntity> GetSingleAsync(Expression<Func<TEntity, bool>> whereExpression) => _DbQueryable.Where(whereExpression).SingleAsync();
    public Task<bool> IsAnyAsync(Expression<Func<TEntity, bool>> whereExpression) => _DbQueryable.AnyAsync(whereExpression);
    public Task<bool> InsertAsync(TEntity insertObj) => InsertRangeAsync([insertObj]);

    // Rows without a Guid key get a new one; a default CreationTime is filled in by the insert.
    public async Task<bool> InsertRangeAsync(List<TEntity> insertObjs)
    {
        var key = EntityMap.Of(typeof(TEntity)).IdColumn;
        if (key?.Property.PropertyType == typeof(Guid))
        {
            foreach (var entity in insertObjs.Where(e => (Guid)key.Get(e)! == Guid.Empty))
            {
                key.Property.SetValue(entity, Guid.NewGuid());
            }
        }
        return await _Db.Insertable(insertObjs).ExecuteCommandAsync() > 0;
    }

    public async Task<bool> UpdateAsync(TEntity updateObj) => await _Db.Updateable(updateObj).ExecuteCommandAsync() > 0;
    // Soft-delete entities (ISoftDelete) only get IsDeleted = true, as RbacRoleAppService's name/code check expects.
    public async Task<bool> DeleteAsync(Expression<Func<TEntity, bool>> whereExpression) =>
        typeof(Volo.Abp.ISoftDelete).IsAssignableFrom(typeof(TEntity))
            ? await _Db.Updateable<TEntity>().SetColumns(SoftDeleted()).Where(whereExpression).ExecuteCommandAsync() > 0
            : await _Db.Deleteable<TEntity>().Where(whereExpression).ExecuteCommandAsync() > 0;

    private static Expression<Func<TEntity, TEntity>> SoftDeleted() => Expression.Lambda<Func<TEntity, TEntity>>(
        Expression.MemberInit(Expression.New(typeof(TEntity)), Expression.Bind(typeof(TEntity).GetProperty("IsDeleted")!, Expression.Constant(true))),
        Expression.Parameter(typeof(TEntity), "x"));
}

public class SqlSugarRepository<TEntity, TKey>(ISqlSugarDbContext context)
    : SqlSugarRepository<TEntity>(context), ISqlSugarRepository<TEntity, TKey> where TEntity : class
{
    public Task<TEntity> GetByIdAsync(TKey id)
    {
        var key = EntityMap.Of(typeof(TEntity)).IdColumn ?? throw new InvalidOperationException($"{typeof(TEntity).Name} has no key.");
        var x = Expression.Parameter(typeof(TEntity), "x");
        var test = Expression.Equal(Expression.Property(x, key.Property), Expression.Convert(Expression.Constant(id, typeof(TKey)), key.Property.PropertyType));
        return _DbQueryable.FirstAsync(Expression.Lambda<Func<TEntity, bool>>(test, x));
    }
}

public class YiFrameworkSqlSugarCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        context.Services.AddScoped(_ => new SugarConnection(ConnectionString(configuration)));
        context.Services.AddScoped<ISqlSugarClient>(sp => new SqliteSugarClient(sp.GetRequiredService<SugarConnection>()));
        context.Services.AddScoped<ISqlSugarDbContext, SqlSugarDbContext>();
        context.Services.AddTransient(typeof(ISqlSugarRepository<>), typeof(SqlSugarRepository<>));
        context.Services.AddTransient(typeof(ISqlSugarRepository<,>), typeof(SqlSugarRepository<,>));
    }

    private static string ConnectionString(IConfiguration configuration) =>
        configuration.GetConnectionString("Default") ?? throw new InvalidOperationException("ConnectionStrings:Default is not set.");
}
