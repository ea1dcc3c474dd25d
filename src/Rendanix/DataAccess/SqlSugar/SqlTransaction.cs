using Microsoft.Extensions.DependencyInjection;
using SqlSugar;

namespace Rendanix.DataAccess.SqlSugar;

/// <summary>
/// A transaction on the SqlSugar client of one DI scope, so it covers the writes of that scope's
/// repositories and of no other scope. Commit or rollback of one never begun does nothing.
/// </summary>
public sealed class SqlTransaction : IDisposable
{
    public SqlTransaction(IServiceProvider serviceProvider)
    {
        Client = serviceProvider.GetRequiredService<ISqlSugarClient>();
    }

    public ISqlSugarClient Client { get; }

    public void BeginTransaction() => Client.Ado.BeginTran();

    public Task BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        BeginTransaction();
        return Task.CompletedTask;
    }

    public void Commit() => Client.Ado.CommitTran();

    public Task CommitAsync(CancellationToken cancellationToken = default)
    {
        Commit();
        return Task.CompletedTask;
    }

    public void Rollback() => Client.Ado.RollbackTran();

    public Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        Rollback();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rolls back what was not committed; the client itself stays with its scope.
    /// </summary>
    public void Dispose() => Rollback();
}
