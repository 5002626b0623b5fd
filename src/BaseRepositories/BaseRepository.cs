/*
 * Provides generic repositories over an Entity Framework Core context. A non-generic base holds
 * the context and exposes it as the unit of work, a generic layer wraps one DbSet for add, remove,
 * count and LINQ queries, and two more layers add lookups by a composite key of five or four
 * parts. Each keyed subclass supplies ByPk, an expression that filters database queries and, once
 * compiled, also filters entities the change tracker holds as Added. FindAll and FindOrCreate look
 * in the pending added entities first, then in the database, and only then add a new entity.
 * Nothing here saves; callers commit through UnitOfWork.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Sellerix.DAL.IRepositories.Core;
using Sellerix.DAL.Repositories.Core.DbHelper;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Transactions = System.Transactions;

namespace Sellerix.DAL.Repositories.Core.BaseRepositories
{

    /// <summary>
    /// Holds the one context that serves both the queries and the unit of work, so changes made
    /// through a repository are saved by whoever saves UnitOfWork.
    /// </summary>
    public abstract class BaseRepository: IRepository
    {
        private readonly BaseEntityContext _context;

        protected IEFDbContext Context { get => _context; }

        /// <summary>
        /// The context itself is the unit of work, so saving it also commits pending changes made
        /// by any other repository that shares this context.
        /// </summary>
        public IUnitOfWork UnitOfWork => _context;

        protected BaseRepository(BaseEntityContext context)
        {
            // A null context fails here, at construction, rather than at the first query.
            _context = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Runs the action inside an ambient System.Transactions scope. An exception is logged and
        /// rethrown, and the scope ends without Complete, so the work is not committed and the
        /// caller gets the error.
        /// </summary>
        protected static void CustomTransactionScope(Action<BaseEntityContext> action, BaseEntityContext entity, ILogger logger)
        {
            using var transaction = new Transactions.TransactionScope();
            try
            {
                action(entity);
                transaction.Complete();
            }
            catch (Exception error)
            {
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(error, string.Empty);

                transaction.Dispose();
                // A bare throw keeps the original exception and its stack trace.
                throw;
            }
        }

        #region Count

        /// <summary>
        /// Left abstract because this level has no entity type; the generic subclass counts its
        /// DbSet.
        /// </summary>
        public abstract int Count();

        public abstract Task<int> CountAsync(CancellationToken? cancellationToken = default);

        #endregion
    }

    /// <summary>
    /// Binds a repository to one entity type and makes it an IQueryable of that type, so callers
    /// can write LINQ directly against the repository.
    /// </summary>
    public abstract class BaseRepository<TEntry> : BaseRepository, IRepository<TEntry>
        where TEntry : class
    {
        protected DbSet<TEntry> DbSet { get; private set; }

        public BaseRepository(BaseEntityContext context)
            : base(context)
        {
            // Resolved once here, while Select asks the context for the set again on every call.
            DbSet = context.Set<TEntry>();
        }

        /// <summary>
        /// Expression and Provider both come from Select, so a subclass that overrides Select
        /// changes every LINQ query written against the repository.
        /// </summary>
        public System.Linq.Expressions.Expression Expression => Select().Expression;

        public Type ElementType => typeof(TEntry);

        public IQueryProvider Provider => Select().Provider;

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public virtual IEnumerator<TEntry> GetEnumerator()
        {
            return Select().GetEnumerator();
        }

        /// <summary>
        /// The default query is the whole set. Add, Remove and Count use DbSet directly and are not
        /// affected by an override.
        /// </summary>
        protected virtual IQueryable<TEntry> Select()
        {
            return Context.Set<TEntry>();
        }

        #region Add

        public TEntry Add(TEntry entry)
        {
            // Only marks the entry Added in the change tracker; it reaches the database when the
            // unit of work saves. Returns the tracked entity instance.
            return DbSet.Add(entry).Entity;
        }

        public void AddRange(IEnumerable<TEntry> entries)
        {
            DbSet.AddRange(entries);
        }

        #endregion

        #region Remove

        public TEntry? Remove(TEntry? entry)
        {
            // A null entry returns null without touching the tracker, so Remove by key can pass a
            // missed lookup straight through.
            return entry == null ? default : DbSet.Remove(entry).Entity;
        }

        public void Remove(IEnumerable<TEntry>? entries)
        {
            // A null list is ignored and never passed to RemoveRange.
            if (entries != null)
                DbSet.RemoveRange(entries);
        }

        #endregion

        /// <summary>
        /// Lists entities of this type that are tracked as Added and not yet saved. They exist only
        /// in memory, so a database query cannot return them.
        /// </summary>
        protected IEnumerable<TEntry> Added() => Context.Added<TEntry>().Select(entry => entry.Entity);

        #region Count
        public override int Count()
        {
            return DbSet.Count();
        }

        public override Task<int> CountAsync(CancellationToken? cancellationToken = default)
        {
            // A null token becomes CancellationToken.None; every async method here follows the
            // same rule.
            return DbSet.CountAsync(cancellationToken ?? CancellationToken.None);
        }
        #endregion
    }

    /// <summary>
    /// Repository for entities keyed by five values. The new() constraint lets CreateDefault
    /// construct an entity.
    /// </summary>
    public abstract class BaseRepository<TEntry, TPk1, TPk2, TPk3, TPk4, TPk5> : BaseRepository<TEntry>, IRepository<TEntry, TPk1, TPk2, TPk3, TPk4, TPk5>
        where TEntry : class, new()
    {
        #region Abstract

        /// <summary>
        /// The expression must translate to SQL for QueryByPk and must also compile to run in
        /// memory for QueryAddedByPk.
        /// </summary>
        protected abstract Expression<Func<TEntry, bool>> ByPk(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5);

        #endregion

        #region Ctor

        protected BaseRepository(BaseEntityContext dbContext)
               : base(dbContext)
        { }

        #endregion

        #region Any

        [Obsolete("Please use 'AnyAsync'")]
        public bool Any(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5) =>
            QueryByPk(pk1, pk2, pk3, pk4, pk5).Any();

        #endregion

        #region Any

        public Task<bool> AnyAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, CancellationToken? cancellationToken = default) =>
            QueryByPk(pk1, pk2, pk3, pk4, pk5).AnyAsync(cancellationToken ?? CancellationToken.None);

        #endregion

        #region Count

        [Obsolete("Please use 'CountAsync'")]
        public int Count(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5) =>
            QueryByPk(pk1, pk2, pk3, pk4, pk5).Count();

        public Task<int> CountAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, CancellationToken? cancellationToken = default) =>
             QueryByPk(pk1, pk2, pk3, pk4, pk5).CountAsync(cancellationToken ?? CancellationToken.None);

        #endregion

        #region Find

        [Obsolete("Please use 'FindAsync'")]
        public TEntry? Find(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, bool asNoTracking = false)
        {
            // With asNoTracking the entity comes back untracked, so edits to it are not saved by
            // the unit of work.
            return asNoTracking
                ? QueryByPk(pk1, pk2, pk3, pk4, pk5).AsNoTracking().FirstOrDefault()
                : QueryByPk(pk1, pk2, pk3, pk4, pk5).FirstOrDefault();
        }

        public Task<TEntry?> FindAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, bool asNoTracking = false, CancellationToken? cancellationToken = default) =>
             asNoTracking
                ? QueryByPk(pk1, pk2, pk3, pk4, pk5).AsNoTracking().FirstOrDefaultAsync(cancellationToken ?? CancellationToken.None)
                : QueryByPk(pk1, pk2, pk3, pk4, pk5).FirstOrDefaultAsync(cancellationToken ?? CancellationToken.None);

        /// <summary>
        /// Searches only the pending added entities and never queries the database.
        /// </summary>
        private TEntry? FindAdded(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5) =>
            QueryAddedByPk(pk1, pk2, pk3, pk4, pk5).FirstOrDefault();

        [Obsolete("Please use 'FindAllAsync'")]
        public TEntry? FindAll(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, bool asNoTracking = false)
        {
            var entry = FindAdded(pk1, pk2, pk3, pk4, pk5);

            // Example: an entity added with key (1, 2, 3, 4, 5) and not yet saved is returned from
            // FindAdded, while Find alone would query the database and miss it.
            return entry ?? Find(pk1, pk2, pk3, pk4, pk5, asNoTracking);
        }

        public async Task<TEntry?> FindAllAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, bool asNoTracking = false, CancellationToken? cancellationToken = default)
        {
            var entry = FindAdded(pk1, pk2, pk3, pk4, pk5);

            // The added-entity search runs synchronously; only the database fallback is awaited.
            return entry ?? await FindAsync(pk1, pk2, pk3, pk4, pk5, asNoTracking, cancellationToken ?? CancellationToken.None);
        }

        #endregion

        #region FindOrCreate

        [Obsolete("Please use 'FindOrCreateAsync'")]
        public TEntry FindOrCreate(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5)
        {
            var entry = FindAll(pk1, pk2, pk3, pk4, pk5);

            // A new entity is added only when neither the pending added entities nor the database
            // hold the key.
            return entry ?? CreateDefault(pk1, pk2, pk3, pk4, pk5);
        }

        public async Task<TEntry> FindOrCreateAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, CancellationToken? cancellationToken = default)
        {
            // Passes asNoTracking as false, so an existing entity comes back tracked and edits to
            // it are saved.
            var entry = await FindAllAsync(pk1, pk2, pk3, pk4, pk5, false, cancellationToken);

            return entry ?? CreateDefault(pk1, pk2, pk3, pk4, pk5);
        }

        /// <summary>
        /// The key values are not applied here. An override should set them, so that a later lookup
        /// by the same key matches the new entity through ByPk.
        /// </summary>
        protected virtual TEntry CreateDefault(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5) =>
            Add(new TEntry());

        #endregion

        #region Remove

        [Obsolete("Please use 'RemoveAsync'")]
        public TEntry? Remove(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5)
        {
            var entry = Find(pk1, pk2, pk3, pk4, pk5);

            return Remove(entry);
        }

        public async Task<TEntry?> RemoveAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, CancellationToken? cancellationToken = default)
        {
            // Looks only in the database, so an entity still pending as Added is not removed this
            // way; a missing key yields null.
            var entry = await FindAsync(pk1, pk2, pk3, pk4, pk5, cancellationToken: cancellationToken);

            return Remove(entry);
        }
        #endregion

        #region Private

        private IEnumerable<TEntry> QueryAddedByPk(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5) =>
            Added().Where(ByPk(pk1, pk2, pk3, pk4, pk5).Compile());

        /// <summary>
        /// Stays an IQueryable so that the key filter becomes part of the database query.
        /// </summary>
        private IQueryable<TEntry> QueryByPk(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5) =>
            DbSet.Where(ByPk(pk1, pk2, pk3, pk4, pk5));

        #endregion
    }

    /// <summary>
    /// Same design as the five-key repository, for entities keyed by four values.
    /// </summary>
    public abstract class BaseRepository<TEntry, TPk1, TPk2, TPk3, TPk4> : BaseRepository<TEntry>, IRepository<TEntry, TPk1, TPk2, TPk3, TPk4>
        where TEntry : class, new()
    {
        #region Abstract

        protected abstract Expression<Func<TEntry, bool>> ByPk(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4);

        #endregion

        #region Ctor

        protected BaseRepository(BaseEntityContext dbContext)
               : base(dbContext)
        { }

        #endregion

        #region Any

        [Obsolete("Please use 'AnyAsync'")]
        public bool Any(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4) =>
            QueryByPk(pk1, pk2, pk3, pk4).Any();

        #endregion

        #region Any

        public Task<bool> AnyAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, CancellationToken? cancellationToken = default) =>
            QueryByPk(pk1, pk2, pk3, pk4).AnyAsync(cancellationToken ?? CancellationToken.None);

        #endregion

        #region Count

        [Obsolete("Please use 'CountAsync'")]
        public int Count(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4) =>
            QueryByPk(pk1, pk2, pk3, pk4).Count();

        public Task<int> CountAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, CancellationToken? cancellationToken = default) =>
             QueryByPk(pk1, pk2, pk3, pk4).CountAsync(cancellationToken ?? CancellationToken.None);

        #endregion

        #region Find

        [Obsolete("Please use 'FindAsync'")]
        public TEntry? Find(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, bool asNoTracking = false)
        {
            return asNoTracking
                ? QueryByPk(pk1, pk2, pk3, pk4).AsNoTracking().FirstOrDefault()
                : QueryByPk(pk1, pk2, pk3, pk4).FirstOrDefault();
        }

        public Task<TEntry?> FindAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, bool asNoTracking = false, CancellationToken? cancellationToken = default) =>
             asNoTracking
                ? QueryByPk(pk1, pk2, pk3, pk4).AsNoTracking().FirstOrDefaultAsync(cancellationToken ?? CancellationToken.None)
                : QueryByPk(pk1, pk2, pk3, pk4).FirstOrDefaultAsync(cancellationToken ?? CancellationToken.None);

        private TEntry? FindAdded(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4) =>
            QueryAddedByPk(pk1, pk2, pk3, pk4).FirstOrDefault();

        [Obsolete("Please use 'FindAllAsync'")]
        public TEntry? FindAll(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, bool asNoTracking = false)
        {
            var entry = FindAdded(pk1, pk2, pk3, pk4);

            // Pending added entities win over database rows with the same key.
            return entry ?? Find(pk1, pk2, pk3, pk4, asNoTracking);
        }

        public async Task<TEntry?> FindAllAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, bool asNoTracking = false, CancellationToken? cancellationToken = default)
        {
            var entry = FindAdded(pk1, pk2, pk3, pk4);

            return entry ?? await FindAsync(pk1, pk2, pk3, pk4, asNoTracking, cancellationToken ?? CancellationToken.None);
        }

        #endregion

        #region FindOrCreate

        [Obsolete("Please use 'FindOrCreateAsync'")]
        public TEntry FindOrCreate(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4)
        {
            var entry = FindAll(pk1, pk2, pk3, pk4);

            return entry ?? CreateDefault(pk1, pk2, pk3, pk4);
        }

        public async Task<TEntry> FindOrCreateAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, CancellationToken? cancellationToken = default)
        {
            var entry = await FindAllAsync(pk1, pk2, pk3, pk4, false, cancellationToken);

            return entry ?? CreateDefault(pk1, pk2, pk3, pk4);
        }

        /// <summary>
        /// As with five keys, an override should copy the key values into the new entity.
        /// </summary>
        protected virtual TEntry CreateDefault(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4) =>
            Add(new TEntry());

        #endregion

        #region Remove

        [Obsolete("Please use 'RemoveAsync'")]
        public TEntry? Remove(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4)
        {
            var entry = Find(pk1, pk2, pk3, pk4);

            return Remove(entry);
        }

        public async Task<TEntry?> RemoveAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, CancellationToken? cancellationToken = default)
        {
            var entry = await FindAsync(pk1, pk2, pk3, pk4, cancellationToken: cancellationToken);

            return Remove(entry);
        }
        #endregion

        #region Private

        private IEnumerable<TEntry> QueryAddedByPk(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4) =>
            Added().Where(ByPk(pk1, pk2, pk3, pk4).Compile());

        private IQueryable<TEntry> QueryByPk(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4) =>
            DbSet.Where(ByPk(pk1, pk2, pk3, pk4));

        #endregion
    }
}
