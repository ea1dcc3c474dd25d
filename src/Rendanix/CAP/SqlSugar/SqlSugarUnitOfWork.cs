/*
 * Implements Furion's unit of work around a SqlSugar transaction and ties CAP publishing into it
 * when CAP is available. BeginTransaction picks the request's services or the root provider and
 * creates the SqlTransaction. Only when both a dispatcher and a publisher resolve does it begin
 * that transaction and attach a SqlSugarTransaction to the publisher. Commit, rollback and
 * completion then go through the CAP transaction if one was attached, and otherwise straight to
 * the SqlTransaction.
 */
using Rendanix.DataAccess.SqlSugar;
using DotNetCore.CAP;
using DotNetCore.CAP.Transport;
using Furion.DatabaseAccessor;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Rendanix.CAP.SqlSugar;

public sealed class SqlSugarUnitOfWork : IUnitOfWork
{
    private readonly IServiceProvider _provider;

    public SqlSugarUnitOfWork(IServiceProvider provider)
    {
        _provider = provider;
    }

    /// <summary>
    /// Set by BeginTransaction and read by the later calls, so BeginTransaction must run first on
    /// the same instance.
    /// </summary>
    private ICapTransaction? _capTransaction;
    private SqlTransaction? _transaction;

    /// <summary>
    /// 开始事务
    /// </summary>
    /// <param name="context"></param>
    /// <param name="unitOfWork"></param>
    public void BeginTransaction(FilterContext context, UnitOfWorkAttribute unitOfWork)
    {
        // Prefers the request's scoped services, so the publisher whose Transaction is set is the
        // one this request uses. It falls back to the injected provider when there is no HTTP
        // context.
        var service = context?.HttpContext?.RequestServices != null
            ? context.HttpContext.RequestServices
            : _provider;

        var dispatcher = service.GetService<IDispatcher>();
        var publisher = service.GetService<ICapPublisher>();

        _transaction = new SqlTransaction(service);
        
        if (_transaction != null && dispatcher != null && publisher != null)
        {
            _transaction.BeginTransaction();
            _capTransaction = new SqlSugarTransaction(dispatcher, _transaction);
            // Attaching the transaction means messages published in this request are stored inside
            // it and dispatched only after commit.
            publisher.Transaction = _capTransaction;
        }
    }

    /// <summary>
    /// 提交事务
    /// </summary>
    /// <param name="resultContext"></param>
    /// <param name="unitOfWork"></param>
    public void CommitTransaction(FilterContext resultContext, UnitOfWorkAttribute unitOfWork)
    {
        if (_capTransaction != null)
        {
            // Committing through the CAP wrapper commits the database first and then flushes the
            // queued messages.
            _capTransaction.Commit();
        }
        else
        {
            _transaction?.Commit();
        }
    }

    /// <summary>
    /// 回滚事务
    /// </summary>
    /// <param name="resultContext"></param>
    /// <param name="unitOfWork"></param>
    public void RollbackTransaction(FilterContext resultContext, UnitOfWorkAttribute unitOfWork)
    {
        if (_capTransaction != null)
        {
            _capTransaction.Rollback();
        }
        else
        {
            _transaction?.Rollback();
        }
    }

    public void OnCompleted(FilterContext context, FilterContext resultContext)
    {
        if (_capTransaction != null)
        {
            // Disposing the CAP transaction disposes the SqlSugar client it holds.
            _capTransaction.Dispose();
        }
        else
        {
            _transaction?.Dispose();
        }
    }
}
