using Microsoft.EntityFrameworkCore.Storage;

namespace Sellerix.DAL.IRepositories.Core;

/// <summary>
/// Saving, discarding and explicit transactions of a context, as a repository hands them out.
/// </summary>
public interface IUnitOfWork
{
    int SaveChanges();

    Task<int> SaveChangesAsync(CancellationToken cancellationToken = new());

    Task<bool> SaveEntitiesAsync(CancellationToken cancellationToken = new());

    void DiscardChanges();

    Task<Guid> BeginTransactionAsync();

    Task CommitTransactionAsync(Guid transactionId);

    Task RollbackTransactionAsync();

    bool HasActiveTransaction { get; }

    IDbContextTransaction? GetCurrentTransaction();
}

public interface IUnitOfWorkWithExecutionStrategy
{
    Task<T> ExecuteTransactionWithDefaultStrategy<T>(Func<CancellationToken, Task<T>> transactionProcedure, CancellationToken cancellationToken);
}
