/*
 * Base for repositories sharing one BaseEntityContext, exposed both as the query context and as
 * the unit of work, with a helper that runs work inside a transaction scope.
 */
using Sellerix.DAL.IRepositories.Core;
using Sellerix.DAL.Repositories.Core.DbHelper;
using Sellerix.DAL.Repositories.Core.Helpers;
using Sellerix.Logger;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;

namespace Sellerix.DAL.Repositories.Core
{
    public abstract class BaseRepository : IRepository
    {
        private readonly BaseEntityContext _context;

        protected IEFDbContext Context => _context;

        /// <summary>
        /// Returns the same context object as Context, so both views act on one shared instance.
        /// </summary>
        public IUnitOfWork UnitOfWork => _context;

        protected BaseRepository(BaseEntityContext context)
            => _context = context ?? throw new ArgumentNullException(nameof(context));

        public abstract int Count();
        public abstract Task<int> CountAsync(CancellationToken? cancellationToken = null);

        protected static void CustomTransactionScope(Action<BaseEntityContext> action, BaseEntityContext entity)
        {
            // A default TransactionScope joins any ambient transaction or starts a new one.
            using var scope = new TransactionScope();
            try
            {
                action(entity);
                // This only marks success; the commit happens when the using block disposes the
                // scope.
                scope.Complete();
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so callers learn that the work was rolled back.
                InternalLog.Log.ByLevel(LogLevel.Error, ex);
                // Because Complete was never reached, disposing the scope rolls the transaction
                // back.
                scope.Dispose();
                throw;
            }
        }
    }
}
