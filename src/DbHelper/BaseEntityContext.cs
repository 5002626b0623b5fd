/*
 * Provides an EF Core context that also serves as the unit of work and manages at most one
 * explicit database transaction at a time. That transaction lives in _currentTransaction.
 * BeginTransactionAsync opens it or returns the id of the one already open, CommitTransactionAsync
 * saves pending changes and commits it, and RollbackTransactionAsync undoes it; the last two
 * dispose it and clear the field. ExecuteTransactionWithDefaultStrategy runs a procedure under the
 * provider's execution strategy, opening and committing a transaction inside each attempt.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Sellerix.DAL.IRepositories.Core;
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Sellerix.DAL.Repositories.Core.DbHelper
{
    public abstract class BaseEntityContext : ReadOnlyBaseEntityContext, IBaseDbContext, IUnitOfWork, IUnitOfWorkWithExecutionStrategy
    {
        /// <summary>
        /// Null when no transaction is open. It is set by BeginTransactionAsync and
        /// ExecuteTransactionWithDefaultStrategy and cleared after a commit or rollback.
        /// </summary>
        private IDbContextTransaction? _currentTransaction;

        public IDbContextTransaction? GetCurrentTransaction() => _currentTransaction;

        public bool HasActiveTransaction => _currentTransaction is not null;

        protected BaseEntityContext(DbContextOptions options, ILogger<BaseEntityContext> logger)
            : base(options, logger)
        {
        }

        public override int SaveChanges()
        {
            try
            {
                return base.SaveChanges();
            }
            catch (Exception)
            {
                // Rethrows the original exception, so callers keep its type, inner exception (the
                // provider's error) and stack trace.
                throw;
            }
        }

        /// <summary>
        /// Returns true whenever the save completes; a failed save throws rather than returning
        /// false.
        /// </summary>
        public async Task<bool> SaveEntitiesAsync(CancellationToken cancellationToken = new())
        {
            await base.SaveChangesAsync(cancellationToken);
            return true;
        }

        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = new())
        {
            try
            {
                return base.SaveChangesAsync(cancellationToken);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Detaches every tracked entity, so pending adds, edits and removals are dropped without
        /// touching the database.
        /// </summary>
        public void DiscardChanges() =>
            ChangeTracker.Clear();

        public async Task CommitTransactionAsync(Guid transactionId)
        {
            if (transactionId.Equals(Guid.Empty))
                throw new ArgumentNullException(nameof(transactionId));

            // Accepts only the id of the open transaction. With none open, the comparison is
            // against null and this throws.
            if (transactionId != _currentTransaction?.TransactionId)
                throw new InvalidOperationException($"Transaction {transactionId} is not current");

            try
            {
                await SaveChangesAsync();
                await _currentTransaction!.CommitAsync();
            }
            catch
            {
                // If the save or the commit fails, the transaction is rolled back and the error
                // rethrown.
                await RollbackTransactionAsync();
                throw;
            }
            finally
            {
                // The rollback in the catch may already have cleared the field, hence the null
                // check.
                if (_currentTransaction != null)
                {
                    _currentTransaction.Dispose();
                    _currentTransaction = null;
                }
            }
        }

        public async Task RollbackTransactionAsync()
        {
            if (_currentTransaction is null)
                return;

            try
            {
                await _currentTransaction.RollbackAsync();
            }
            finally
            {
                if (_currentTransaction != null)
                {
                    _currentTransaction.Dispose();
                    _currentTransaction = null;
                }
            }
        }

        public async Task<Guid> BeginTransactionAsync()
        {
            // While a transaction is open, a second caller gets the same id, and the first commit
            // ends it for both.
            if (_currentTransaction is not null)
                return _currentTransaction.TransactionId;

            _currentTransaction = await Database.BeginTransactionAsync(IsolationLevel.ReadCommitted);

            return _currentTransaction.TransactionId;
        }

        public async Task<T> ExecuteTransactionWithDefaultStrategy<T>(Func<CancellationToken, Task<T>> transactionProcedure, CancellationToken cancellationToken)
        {
            // Refuses to start while a transaction from BeginTransactionAsync is still open.
            if (_currentTransaction is not null)
                throw new InvalidOperationException($"Can't execute new transaction strategy while another transaction strategy for {_currentTransaction} is in use");

            var strategy = Database.CreateExecutionStrategy();

            // An execution strategy may run the lambda again after a transient failure, so
            // transactionProcedure must be safe to repeat; each attempt begins its own
            // transaction.
            return await strategy.ExecuteAsync(
                async ct =>
                {
                    _currentTransaction = await Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);

                    try
                    {
                        var result = await transactionProcedure(ct);

                        // The commit also saves pending changes and clears _currentTransaction
                        // before the result is returned.
                        await CommitTransactionAsync(_currentTransaction!.TransactionId);
                        return result;
                    }
                    catch
                    {
                        await RollbackTransactionAsync();
                        throw;
                    }
                }, cancellationToken);
        }


    }
}
