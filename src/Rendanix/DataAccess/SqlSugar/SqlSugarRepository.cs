using System.Linq.Expressions;
using Rendanix.Model;
using Rendanix.Model.Request;
using SqlSugar;

namespace Rendanix.DataAccess.SqlSugar;

public interface ISqlSugarRepository<T> where T : class, new()
{
    ISqlSugarClient Context { get; }

    ISugarQueryable<T> AsQueryable();

    IUpdateable<T> AsUpdateable();

    IDeleteable<T> AsDeleteable();

    Task<bool> InsertAsync(T entity);

    Task<int> CountAsync(Expression<Func<T, bool>> whereExpression);

    /// <summary>
    /// Sets the members listed in columns on each row that matches, computed from that row; true when a
    /// row changed.
    /// </summary>
    Task<bool> UpdateAsync(Expression<Func<T, T>> columns, Expression<Func<T, bool>> whereExpression,
        bool ignoreNullColumns = false, CancellationToken cancellationToken = default);
}

/// <summary>
/// Works through the SqlSugar client of its DI scope.
/// </summary>
public class SqlSugarRepository<T> : ISqlSugarRepository<T> where T : class, new()
{
    public SqlSugarRepository(ISqlSugarClient context)
    {
        Context = context;
    }

    public ISqlSugarClient Context { get; }

    public ISugarQueryable<T> AsQueryable() => Context.Queryable<T>();

    public IUpdateable<T> AsUpdateable() => Context.Updateable<T>();

    public IDeleteable<T> AsDeleteable() => Context.Deleteable<T>();

    public async Task<bool> InsertAsync(T entity) => await Context.Insertable(entity).ExecuteCommandAsync() > 0;

    public Task<int> CountAsync(Expression<Func<T, bool>> whereExpression) =>
        AsQueryable().Where(whereExpression).CountAsync();

    public async Task<bool> UpdateAsync(Expression<Func<T, T>> columns, Expression<Func<T, bool>> whereExpression,
        bool ignoreNullColumns = false, CancellationToken cancellationToken = default) =>
        await AsUpdateable().SetColumns(columns).IgnoreNullColumns(ignoreNullColumns).Where(whereExpression)
            .ExecuteCommandAsync(cancellationToken) > 0;
}

public static class SqlSugarQueryableExtensions
{
    /// <summary>
    /// The page that the request asks for, counted from 0, with the number of rows on all pages.
    /// </summary>
    public static async Task<PagedList<T>> ToPagedListAsync<T>(this ISugarQueryable<T> query, PageRequest request) =>
        new()
        {
            Items = await query.Skip(request.Page * request.Size).Take(request.Size).ToListAsync(),
            Page = request.Page,
            PageSize = request.Size,
            Total = await query.CountAsync()
        };
}
