/*
 * Adapts a CAP transaction to EF Core's IDbContextTransaction by forwarding commit, rollback and
 * dispose to it. Going through the CAP transaction keeps CAP's message flushing on EF-style calls.
 * The CAP transaction's DbTransaction must be an IDbContextTransaction, because the constructor
 * copies its TransactionId and Instance unwraps the ADO.NET transaction from it.
 */
using DotNetCore.CAP;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Microsoft.EntityFrameworkCore.Storage;

internal class CapEFDbTransaction : IDbContextTransaction, IInfrastructure<System.Data.Common.DbTransaction>
{
    private readonly ICapTransaction _transaction;

    public CapEFDbTransaction(ICapTransaction transaction)
    {
        _transaction = transaction;
        // The cast throws InvalidCastException when DbTransaction holds any other type.
        var trans = (IDbContextTransaction)_transaction.DbTransaction;
        TransactionId = trans.TransactionId;
    }

    public void Dispose()
    {
        _transaction.Dispose();
    }

    public void Commit()
    {
        _transaction.Commit();
    }

    public void Rollback()
    {
        _transaction.Rollback();
    }

    public Task CommitAsync(CancellationToken cancellationToken = default)
    {
        return _transaction.CommitAsync(cancellationToken);
    }

    public Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        return _transaction.RollbackAsync(cancellationToken);
    }

    public Guid TransactionId { get; }

    public ValueTask DisposeAsync()
    {
        // Runs the synchronous Dispose on the thread pool and returns a ValueTask over that work.
        return new ValueTask(Task.Run(() => _transaction.Dispose()));
    }

    public System.Data.Common.DbTransaction Instance
    {
        get
        {
            var internalTransaction = (IDbContextTransaction)_transaction.DbTransaction;
            return internalTransaction.GetDbTransaction();
        }
    }
}
