/*
 * Wraps a SqlSugar SqlTransaction as a CAP transaction, exposing it as DbTransaction and its
 * client as Context. A commit finishes the database commit before Flush, so messages queued during
 * the transaction reach the dispatcher only once the data is committed. Rollbacks never flush, and
 * Dispose releases the client rather than the transaction.
 */
using System.Data.Common;
using Rendanix.DataAccess.SqlSugar;
using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Transport;
using SqlSugar;

namespace DotNetCore.CAP;

public class SqlSugarTransaction : CapTransactionBase
{
    private readonly SqlTransaction _transaction;

    public SqlSugarTransaction(IDispatcher dispatcher, SqlTransaction transaction)
        : base(dispatcher)
    {
        _transaction = transaction;
        Context = _transaction.Client;
        DbTransaction = _transaction;
    }

    public ISqlSugarClient Context { get; set; }

    public override void Commit()
    {
        _transaction?.Commit();
        // Runs after the commit, so a commit that throws leaves the queued messages unsent.
        Flush();
    }

    public override async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        if (_transaction != null)
        {
            await _transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        Flush();
    }

    public override void Dispose()
    {
        Context.Dispose();
    }

    public override void Rollback()
    {
        _transaction?.Rollback();
    }

    public override async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        if (_transaction != null)
        {
            await _transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
