/*
 * Supplies key-based lookups for repositories whose entities are identified by one, two, three or
 * six values, on top of the single-type BaseRepository<TEntry>. Each class gets one predicate from
 * its subclass through the abstract ByPk and uses it two ways: as an expression that EF runs
 * against DbSet, and compiled to a delegate that scans what Added() returns. Any, Count, Find and
 * Remove look only at the database. FindAll checks Added() first and falls back to Find, and
 * FindOrCreate falls back further to CreateDefault, which adds a new entity. Each operation has an
 * obsolete synchronous form and an async form with an optional token.
 */
using Microsoft.EntityFrameworkCore;
using Sellerix.DAL.IRepositories.Core;
using Sellerix.DAL.Repositories.Core.DbHelper;
using System.Linq.Expressions;

namespace Sellerix.DAL.Repositories.Core.BaseRepositories;

/// <summary>
/// Keyed by a single value of type TPk; every lookup goes through the predicate a subclass returns
/// from ByPk(pk).
/// </summary>
public abstract class BaseRepository<TEntry, TPk>(BaseEntityContext dbContext) : BaseRepository<TEntry>(dbContext), IRepository<TEntry, TPk>
    where TEntry : class, new()
{
    #region #Any

    #region Sync

    /// <summary>
    /// check exist any <see cref="TEntry" /> items
    /// </summary>
    [Obsolete("Please use 'AnyAsync'")]
    public bool Any(TPk pk) {
        // Queries only the database set, so an entity that Added() yields but the database does
        // not yet hold is not seen; FindAll is the lookup that includes those.
        var query = QueryByPk(pk);
        return query.Any();
    }

    #endregion


    #region Async

    /// <summary>
    /// check exist any <see cref="TEntry" /> items
    /// </summary>
    public Task<bool> AnyAsync(TPk pk, CancellationToken? cancellationToken = default) {
        var query = QueryByPk(pk);
        // A null token becomes CancellationToken.None, so callers may omit it or pass null
        // explicitly.
        return query.AnyAsync(cancellationToken ?? CancellationToken.None);
    }

    #endregion

    #endregion

    #region #Count

    #region Sync

    /// <summary>
    /// check exist count <see cref="TEntry" /> items
    /// </summary>
    [Obsolete("Please use 'CountAsync'")]
    public int Count(TPk pk) {
        var query = QueryByPk(pk);
        // Counts every stored row the ByPk predicate matches; with a predicate that pins a unique
        // key this is 0 or 1, but a looser predicate can give more.
        return query.Count();
    }

    #endregion


    #region Async

    /// <summary>
    /// check exist count <see cref="TEntry" /> items
    /// </summary>
    public Task<int> CountAsync(TPk pk, CancellationToken? cancellationToken = default) {
        var query = QueryByPk(pk);
        return query.CountAsync(cancellationToken ?? CancellationToken.None);
    }

    #endregion

    #endregion

    #region #Find

    #region Sync

    /// <summary>
    /// Find <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'FindAsync'")]
    public TEntry? Find(TPk pk, bool asNoTracking = false) {
        IQueryable<TEntry> query = QueryByPk(pk);
        // With asNoTracking the returned entity is not attached to the context, so changes made to
        // it are not picked up; the default false returns a tracked entity.
        if (asNoTracking) {
            query = query.AsNoTracking();
        }

        // No ordering is applied, so if ByPk matches several rows, which one comes back is not
        // fixed; null when none match.
        return query.FirstOrDefault();
    }

    #endregion


    #region Async

    /// <summary>
    /// Find <see cref="TEntry" /> item
    /// </summary>
    public Task<TEntry?> FindAsync(TPk pk, bool asNoTracking = false, CancellationToken? cancellationToken = default) {
        IQueryable<TEntry> query = QueryByPk(pk);
        if (asNoTracking) {
            query = query.AsNoTracking();
        }

        // Same query as Find, awaited; the token, or None when null, is passed to EF's async
        // execution.
        return query.FirstOrDefaultAsync(cancellationToken ?? CancellationToken.None);
    }

    #endregion

    #endregion

    #region #FindAll

    /// <summary>
    /// Scans in memory only what Added() returns, without a database round trip; returns the first
    /// match or null.
    /// </summary>
    private TEntry? FindAdded(TPk pk) {
        var query = QueryAddedByPk(pk);
        return query.FirstOrDefault();
    }


    #region Sync

    /// <summary>
    /// Find added or stored <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'FindAllAsync'")]
    public TEntry? FindAll(TPk pk, bool asNoTracking = false) {
        // Pending entities are checked first, so an entity added earlier is found before it is
        // stored; e.g. if ByPk(7) matches an entity from Added(), it is returned and Find is never
        // called.
        var entry = FindAdded(pk);
        // asNoTracking only affects this database fallback; an entity from Added() is returned as
        // is.
        entry ??= Find(pk, asNoTracking);
        return entry;
    }

    #endregion


    #region Async

    /// <summary>
    /// Find added or stored <see cref="TEntry" /> item
    /// </summary>
    public async Task<TEntry?> FindAllAsync(TPk pk, bool asNoTracking = false, CancellationToken? cancellationToken = default) {
        // FindAdded runs synchronously before any await; only the database fallback is
        // asynchronous.
        var entry = FindAdded(pk);
        entry ??= await FindAsync(pk, asNoTracking, cancellationToken);
        return entry;
    }

    #endregion

    #endregion

    #region #FindOrCreate

    #region Sync

    /// <summary>
    /// Find / Create <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'FindOrCreateAsync'")]
    public TEntry FindOrCreate(TPk pk) {
        // FindAll runs with asNoTracking false, so a stored entity comes back tracked; a new
        // entity is only created when neither Added() nor the database has a match.
        var entry = FindAll(pk);
        entry ??= CreateDefault(pk);
        return entry;
    }

    #endregion


    #region Async

    /// <summary>
    /// Find / Create <see cref="TEntry" /> item
    /// </summary>
    public async Task<TEntry> FindOrCreateAsync(TPk pk, CancellationToken? cancellationToken = default) {
        var item = await FindAllAsync(pk, cancellationToken: cancellationToken);
        // The token is passed by name because asNoTracking sits between pk and the token in
        // FindAllAsync's parameter list.
        item ??= CreateDefault(pk);
        return item;
    }

    #endregion

    #endregion

    #region #Remove

    #region Sync

    /// <summary>
    /// Remove <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'RemoveAsync'")]
    public TEntry? Remove(TPk pk) {
        // Find is called with tracking and against the database only, so an entity that exists
        // only in Added() is not found here and null is passed on.
        var item = Find(pk);
        // base. binds the call to the inherited overload taking the entity rather than this one
        // taking the key; what happens for a null item is decided there.
        return base.Remove(item);
    }

    #endregion


    #region Async

    /// <summary>
    /// Remove <see cref="TEntry" /> item
    /// </summary>
    public async Task<TEntry?> RemoveAsync(TPk pk, CancellationToken? cancellationToken = default) {
        // As in Remove: database lookup with tracking, then the entity, or null, goes to the
        // inherited Remove.
        var item = await FindAsync(pk, cancellationToken: cancellationToken);
        return base.Remove(item);
    }

    #endregion

    #endregion

    #region #CreateDefault

    /// <summary>
    /// FindOrCreate calls this only after both lookups return null. The default ignores pk and
    /// hands a parameterless new TEntry() to Add, returning Add's result, so key properties are not
    /// set from pk; an override that needs the new entity keyed must set them itself.
    /// </summary>
    protected virtual TEntry CreateDefault(TPk pk) {
        return Add(new TEntry());
    }

    #endregion

    #region #ByPk (AsQuery)

    /// <summary>
    /// One predicate serves both query paths, so it must be translatable by EF and also correct as
    /// compiled code; e.g. a subclass returning e =&gt; e.Id == pk yields, for pk 7, a database
    /// filter on Id = 7 and an in-memory Id == 7 test over Added().
    /// </summary>
    protected abstract Expression<Func<TEntry, bool>> ByPk(TPk pk);

    private IEnumerable<TEntry> QueryAddedByPk(TPk pk) {
        // Compile turns the expression into a delegate because Added() is searched in memory, not
        // translated by EF; the expression is built and compiled again on each call.
        var predicate = ByPk(pk).Compile();
        return Added().Where(predicate);
    }

    private IQueryable<TEntry> QueryByPk(TPk pk) {
        // The expression is passed uncompiled so EF translates it and filtering happens in the
        // database; nothing runs until the caller executes the query.
        return DbSet.Where(ByPk(pk));
    }

    #endregion
}

/// <summary>
/// Same operations as the single-key class, for entities identified by six values passed
/// positionally, pk1 through pk6, in the order ByPk expects.
/// </summary>
public abstract class BaseRepository<TEntry, TPk1, TPk2, TPk3, TPk4, TPk5, TPk6>(BaseEntityContext dbContext) : BaseRepository<TEntry>(dbContext), IRepository<TEntry, TPk1, TPk2, TPk3, TPk4, TPk5, TPk6>
    where TEntry : class, new()
{
    #region #Any

    #region Sync

    /// <summary>
    /// check exist any <see cref="TEntry" /> items
    /// </summary>
    [Obsolete("Please use 'AnyAsync'")]
    public bool Any(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6) {
        var query = QueryByPk(pk1, pk2, pk3, pk4, pk5, pk6);
        // Database only; pending entities from Added() do not count toward the result.
        return query.Any();
    }

    #endregion


    #region Async

    /// <summary>
    /// check exist any <see cref="TEntry" /> items
    /// </summary>
    public Task<bool> AnyAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, CancellationToken? cancellationToken = default) {
        var query = QueryByPk(pk1, pk2, pk3, pk4, pk5, pk6);
        return query.AnyAsync(cancellationToken ?? CancellationToken.None);
    }

    #endregion

    #endregion

    #region #Count

    #region Sync

    /// <summary>
    /// check exist count <see cref="TEntry" /> items
    /// </summary>
    [Obsolete("Please use 'CountAsync'")]
    public int Count(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6) {
        var query = QueryByPk(pk1, pk2, pk3, pk4, pk5, pk6);
        // Counts stored rows matching all six values; pending entities are not included.
        return query.Count();
    }

    #endregion


    #region Async

    /// <summary>
    /// check exist count <see cref="TEntry" /> items
    /// </summary>
    public Task<int> CountAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, CancellationToken? cancellationToken = default) {
        var query = QueryByPk(pk1, pk2, pk3, pk4, pk5, pk6);
        return query.CountAsync(cancellationToken ?? CancellationToken.None);
    }

    #endregion

    #endregion

    #region #Find

    #region Sync

    /// <summary>
    /// Find <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'FindAsync'")]
    public TEntry? Find(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, bool asNoTracking = false) {
        IQueryable<TEntry> query = QueryByPk(pk1, pk2, pk3, pk4, pk5, pk6);
        if (asNoTracking) {
            query = query.AsNoTracking();
        }

        // First match from the database, tracked unless asNoTracking is set; null when the six
        // values match no row.
        return query.FirstOrDefault();
    }

    #endregion


    #region Async

    /// <summary>
    /// Find <see cref="TEntry" /> item
    /// </summary>
    public Task<TEntry?> FindAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, bool asNoTracking = false, CancellationToken? cancellationToken = default) {
        IQueryable<TEntry> query = QueryByPk(pk1, pk2, pk3, pk4, pk5, pk6);
        if (asNoTracking) {
            query = query.AsNoTracking();
        }

        return query.FirstOrDefaultAsync(cancellationToken ?? CancellationToken.None);
    }

    #endregion

    #endregion

    #region #FindAll

    private TEntry? FindAdded(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6) {
        var query = QueryAddedByPk(pk1, pk2, pk3, pk4, pk5, pk6);
        // First match among pending entities only, or null.
        return query.FirstOrDefault();
    }


    #region Sync

    /// <summary>
    /// Find added or stored <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'FindAllAsync'")]
    public TEntry? FindAll(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, bool asNoTracking = false) {
        var entry = FindAdded(pk1, pk2, pk3, pk4, pk5, pk6);
        // Falls back to the database only when no entity from Added() matches the six values.
        entry ??= Find(pk1, pk2, pk3, pk4, pk5, pk6, asNoTracking);
        return entry;
    }

    #endregion


    #region Async

    /// <summary>
    /// Find added or stored <see cref="TEntry" /> item
    /// </summary>
    public async Task<TEntry?> FindAllAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, bool asNoTracking = false, CancellationToken? cancellationToken = default) {
        var entry = FindAdded(pk1, pk2, pk3, pk4, pk5, pk6);
        entry ??= await FindAsync(pk1, pk2, pk3, pk4, pk5, pk6, asNoTracking, cancellationToken);
        return entry;
    }

    #endregion

    #endregion

    #region #FindOrCreate

    #region Sync

    /// <summary>
    /// Find / Create <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'FindOrCreateAsync'")]
    public TEntry FindOrCreate(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6) {
        var entry = FindAll(pk1, pk2, pk3, pk4, pk5, pk6);
        // Reached only when both lookups return null; the six values are forwarded so an override
        // can set them on the new entity.
        entry ??= CreateDefault(pk1, pk2, pk3, pk4, pk5, pk6);
        return entry;
    }

    #endregion


    #region Async

    /// <summary>
    /// Find / Create <see cref="TEntry" /> item
    /// </summary>
    public async Task<TEntry> FindOrCreateAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, CancellationToken? cancellationToken = default) {
        var item = await FindAllAsync(pk1, pk2, pk3, pk4, pk5, pk6, cancellationToken: cancellationToken);
        item ??= CreateDefault(pk1, pk2, pk3, pk4, pk5, pk6);
        return item;
    }

    #endregion

    #endregion

    #region #Remove

    #region Sync

    /// <summary>
    /// Remove <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'RemoveAsync'")]
    public TEntry? Remove(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6) {
        var item = Find(pk1, pk2, pk3, pk4, pk5, pk6);
        // Within this class Remove(item) can only bind to the inherited entity overload, since the
        // key overload here takes six arguments.
        return Remove(item);
    }

    #endregion


    #region Async

    /// <summary>
    /// Remove <see cref="TEntry" /> item
    /// </summary>
    public async Task<TEntry?> RemoveAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, CancellationToken? cancellationToken = default) {
        var item = await FindAsync(pk1, pk2, pk3, pk4, pk5, pk6, cancellationToken: cancellationToken);
        return Remove(item);
    }

    #endregion

    #endregion

    #region #CreateDefault

    /// <summary>
    /// This default leaves the new entity's keys as new TEntry() sets them; pk1 to pk6 are unused.
    /// </summary>
    protected virtual TEntry CreateDefault(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6) {
        return Add(new TEntry());
    }

    #endregion

    #region #ByPk (AsQuery)

    protected abstract Expression<Func<TEntry, bool>> ByPk(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6);

    private IEnumerable<TEntry> QueryAddedByPk(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6) {
        // Compiled for the in-memory scan over Added(); rebuilt on every call.
        var predicate = ByPk(pk1, pk2, pk3, pk4, pk5, pk6).Compile();
        return Added().Where(predicate);
    }

    private IQueryable<TEntry> QueryByPk(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6) {
        // Left as an expression so EF translates the predicate into the database query.
        return DbSet.Where(ByPk(pk1, pk2, pk3, pk4, pk5, pk6));
    }

    #endregion
}

/// <summary>
/// Three-value key variant; each method mirrors the single-key version with pk1, pk2 and pk3 handed
/// unchanged to ByPk.
/// </summary>
public abstract class BaseRepository<TEntry, TPk1, TPk2, TPk3>(BaseEntityContext dbContext) : BaseRepository<TEntry>(dbContext), IRepository<TEntry, TPk1, TPk2, TPk3>
    where TEntry : class, new()
{
    #region #Any

    #region Sync

    /// <summary>
    /// check exist any <see cref="TEntry" /> items
    /// </summary>
    [Obsolete("Please use 'AnyAsync'")]
    public bool Any(TPk1 pk1, TPk2 pk2, TPk3 pk3) {
        var query = QueryByPk(pk1, pk2, pk3);
        return query.Any();
    }

    #endregion


    #region Async

    /// <summary>
    /// check exist any <see cref="TEntry" /> items
    /// </summary>
    public Task<bool> AnyAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, CancellationToken? cancellationToken = default) {
        var query = QueryByPk(pk1, pk2, pk3);
        // A null token becomes None; only stored rows are checked.
        return query.AnyAsync(cancellationToken ?? CancellationToken.None);
    }

    #endregion

    #endregion

    #region #Count

    #region Sync

    /// <summary>
    /// check exist count <see cref="TEntry" /> items
    /// </summary>
    [Obsolete("Please use 'CountAsync'")]
    public int Count(TPk1 pk1, TPk2 pk2, TPk3 pk3) {
        var query = QueryByPk(pk1, pk2, pk3);
        return query.Count();
    }

    #endregion


    #region Async

    /// <summary>
    /// check exist count <see cref="TEntry" /> items
    /// </summary>
    public Task<int> CountAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, CancellationToken? cancellationToken = default) {
        var query = QueryByPk(pk1, pk2, pk3);
        // Counts stored rows only; pending entities in Added() are excluded.
        return query.CountAsync(cancellationToken ?? CancellationToken.None);
    }

    #endregion

    #endregion

    #region #Find

    #region Sync

    /// <summary>
    /// Find <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'FindAsync'")]
    public TEntry? Find(TPk1 pk1, TPk2 pk2, TPk3 pk3, bool asNoTracking = false) {
        IQueryable<TEntry> query = QueryByPk(pk1, pk2, pk3);
        if (asNoTracking) {
            query = query.AsNoTracking();
        }

        return query.FirstOrDefault();
    }

    #endregion


    #region Async

    /// <summary>
    /// Find <see cref="TEntry" /> item
    /// </summary>
    public Task<TEntry?> FindAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, bool asNoTracking = false, CancellationToken? cancellationToken = default) {
        IQueryable<TEntry> query = QueryByPk(pk1, pk2, pk3);
        if (asNoTracking) {
            query = query.AsNoTracking();
        }

        // Executes the same query as Find asynchronously; null when no row matches.
        return query.FirstOrDefaultAsync(cancellationToken ?? CancellationToken.None);
    }

    #endregion

    #endregion

    #region #FindAll

    private TEntry? FindAdded(TPk1 pk1, TPk2 pk2, TPk3 pk3) {
        var query = QueryAddedByPk(pk1, pk2, pk3);
        return query.FirstOrDefault();
    }


    #region Sync

    /// <summary>
    /// Find added or stored <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'FindAllAsync'")]
    public TEntry? FindAll(TPk1 pk1, TPk2 pk2, TPk3 pk3, bool asNoTracking = false) {
        var entry = FindAdded(pk1, pk2, pk3);
        // Pending entities win over stored ones: if Added() and the database both hold a match,
        // the pending one is returned.
        entry ??= Find(pk1, pk2, pk3, asNoTracking);
        return entry;
    }

    #endregion


    #region Async

    /// <summary>
    /// Find added or stored <see cref="TEntry" /> item
    /// </summary>
    public async Task<TEntry?> FindAllAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, bool asNoTracking = false, CancellationToken? cancellationToken = default) {
        var entry = FindAdded(pk1, pk2, pk3);
        // Reached only when FindAdded returned null.
        entry ??= await FindAsync(pk1, pk2, pk3, asNoTracking, cancellationToken);
        return entry;
    }

    #endregion

    #endregion

    #region #FindOrCreate

    #region Sync

    /// <summary>
    /// Find / Create <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'FindOrCreateAsync'")]
    public TEntry FindOrCreate(TPk1 pk1, TPk2 pk2, TPk3 pk3) {
        var entry = FindAll(pk1, pk2, pk3);
        entry ??= CreateDefault(pk1, pk2, pk3);
        return entry;
    }

    #endregion


    #region Async

    /// <summary>
    /// Find / Create <see cref="TEntry" /> item
    /// </summary>
    public async Task<TEntry> FindOrCreateAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, CancellationToken? cancellationToken = default) {
        // The token is passed by name to skip asNoTracking, which stays false.
        var item = await FindAllAsync(pk1, pk2, pk3, cancellationToken: cancellationToken);
        item ??= CreateDefault(pk1, pk2, pk3);
        return item;
    }

    #endregion

    #endregion

    #region #Remove

    #region Sync

    /// <summary>
    /// Remove <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'RemoveAsync'")]
    public TEntry? Remove(TPk1 pk1, TPk2 pk2, TPk3 pk3) {
        var item = Find(pk1, pk2, pk3);
        // A key that matches only a pending entity yields null here, because Find does not consult
        // Added().
        return Remove(item);
    }

    #endregion


    #region Async

    /// <summary>
    /// Remove <see cref="TEntry" /> item
    /// </summary>
    public async Task<TEntry?> RemoveAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, CancellationToken? cancellationToken = default) {
        var item = await FindAsync(pk1, pk2, pk3, cancellationToken: cancellationToken);
        return Remove(item);
    }

    #endregion

    #endregion

    #region #CreateDefault

    protected virtual TEntry CreateDefault(TPk1 pk1, TPk2 pk2, TPk3 pk3) {
        // Keys pk1 to pk3 are not applied by this default.
        return Add(new TEntry());
    }

    #endregion

    #region #ByPk (AsQuery)

    protected abstract Expression<Func<TEntry, bool>> ByPk(TPk1 pk1, TPk2 pk2, TPk3 pk3);

    private IEnumerable<TEntry> QueryAddedByPk(TPk1 pk1, TPk2 pk2, TPk3 pk3) {
        // Delegate form for the in-memory scan over Added().
        var predicate = ByPk(pk1, pk2, pk3).Compile();
        return Added().Where(predicate);
    }

    private IQueryable<TEntry> QueryByPk(TPk1 pk1, TPk2 pk2, TPk3 pk3) {
        return DbSet.Where(ByPk(pk1, pk2, pk3));
    }

    #endregion
}

/// <summary>
/// Two-value key variant with the same lookup order: FindAll checks Added() first, and the other
/// lookups go to the database.
/// </summary>
public abstract class BaseRepository<TEntry, TPk1, TPk2>(BaseEntityContext dbContext) : BaseRepository<TEntry>(dbContext), IRepository<TEntry, TPk1, TPk2>
    where TEntry : class, new()
{
    #region #Any

    #region Sync

    /// <summary>
    /// check exist any <see cref="TEntry" /> items
    /// </summary>
    [Obsolete("Please use 'AnyAsync'")]
    public bool Any(TPk1 pk1, TPk2 pk2) {
        var query = QueryByPk(pk1, pk2);
        // Database only: true once any stored row matches ByPk(pk1, pk2).
        return query.Any();
    }

    #endregion


    #region Async

    /// <summary>
    /// check exist any <see cref="TEntry" /> items
    /// </summary>
    public Task<bool> AnyAsync(TPk1 pk1, TPk2 pk2, CancellationToken? cancellationToken = default) {
        var query = QueryByPk(pk1, pk2);
        return query.AnyAsync(cancellationToken ?? CancellationToken.None);
    }

    #endregion

    #endregion

    #region #Count

    #region Sync

    /// <summary>
    /// check exist count <see cref="TEntry" /> items
    /// </summary>
    [Obsolete("Please use 'CountAsync'")]
    public int Count(TPk1 pk1, TPk2 pk2) {
        var query = QueryByPk(pk1, pk2);
        return query.Count();
    }

    #endregion


    #region Async

    /// <summary>
    /// check exist count <see cref="TEntry" /> items
    /// </summary>
    public Task<int> CountAsync(TPk1 pk1, TPk2 pk2, CancellationToken? cancellationToken = default) {
        var query = QueryByPk(pk1, pk2);
        return query.CountAsync(cancellationToken ?? CancellationToken.None);
    }

    #endregion

    #endregion

    #region #Find

    #region Sync

    /// <summary>
    /// Find <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'FindAsync'")]
    public TEntry? Find(TPk1 pk1, TPk2 pk2, bool asNoTracking = false) {
        IQueryable<TEntry> query = QueryByPk(pk1, pk2);
        if (asNoTracking) {
            // Untracked results are not attached to the context, so changing them does not affect
            // a later save.
            query = query.AsNoTracking();
        }

        return query.FirstOrDefault();
    }

    #endregion


    #region Async

    /// <summary>
    /// Find <see cref="TEntry" /> item
    /// </summary>
    public Task<TEntry?> FindAsync(TPk1 pk1, TPk2 pk2, bool asNoTracking = false, CancellationToken? cancellationToken = default) {
        IQueryable<TEntry> query = QueryByPk(pk1, pk2);
        if (asNoTracking) {
            query = query.AsNoTracking();
        }

        // The token defaults to None when null, as in the other async methods.
        return query.FirstOrDefaultAsync(cancellationToken ?? CancellationToken.None);
    }

    #endregion

    #endregion

    #region #FindAll

    private TEntry? FindAdded(TPk1 pk1, TPk2 pk2) {
        var query = QueryAddedByPk(pk1, pk2);
        return query.FirstOrDefault();
    }


    #region Sync

    /// <summary>
    /// Find added or stored <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'FindAllAsync'")]
    public TEntry? FindAll(TPk1 pk1, TPk2 pk2, bool asNoTracking = false) {
        var entry = FindAdded(pk1, pk2);
        // asNoTracking applies only to this fallback query.
        entry ??= Find(pk1, pk2, asNoTracking);
        return entry;
    }

    #endregion


    #region Async

    /// <summary>
    /// Find added or stored <see cref="TEntry" /> item
    /// </summary>
    public async Task<TEntry?> FindAllAsync(TPk1 pk1, TPk2 pk2, bool asNoTracking = false, CancellationToken? cancellationToken = default) {
        var entry = FindAdded(pk1, pk2);
        entry ??= await FindAsync(pk1, pk2, asNoTracking, cancellationToken);
        return entry;
    }

    #endregion

    #endregion

    #region #FindOrCreate

    #region Sync

    /// <summary>
    /// Find / Create <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'FindOrCreateAsync'")]
    public TEntry FindOrCreate(TPk1 pk1, TPk2 pk2) {
        var entry = FindAll(pk1, pk2);
        // A new entity is added only when neither Added() nor the database holds a match.
        entry ??= CreateDefault(pk1, pk2);
        return entry;
    }

    #endregion


    #region Async

    /// <summary>
    /// Find / Create <see cref="TEntry" /> item
    /// </summary>
    public async Task<TEntry> FindOrCreateAsync(TPk1 pk1, TPk2 pk2, CancellationToken? cancellationToken = default) {
        // The named token argument keeps asNoTracking at false, so a stored match is returned
        // tracked.
        var item = await FindAllAsync(pk1, pk2, cancellationToken: cancellationToken);
        item ??= CreateDefault(pk1, pk2);
        return item;
    }

    #endregion

    #endregion

    #region #Remove

    #region Sync

    /// <summary>
    /// Remove <see cref="TEntry" /> item
    /// </summary>
    [Obsolete("Please use 'RemoveAsync'")]
    public TEntry? Remove(TPk1 pk1, TPk2 pk2) {
        var item = Find(pk1, pk2);
        // A null result from Find is passed straight to the inherited Remove.
        return Remove(item);
    }

    #endregion


    #region Async

    /// <summary>
    /// Remove <see cref="TEntry" /> item
    /// </summary>
    public async Task<TEntry?> RemoveAsync(TPk1 pk1, TPk2 pk2, CancellationToken? cancellationToken = default) {
        var item = await FindAsync(pk1, pk2, cancellationToken: cancellationToken);
        return Remove(item);
    }

    #endregion

    #endregion

    #region #CreateDefault

    protected virtual TEntry CreateDefault(TPk1 pk1, TPk2 pk2) {
        // Override to set pk1 and pk2 on the new entity; this default does not.
        return Add(new TEntry());
    }

    #endregion

    #region #ByPk (AsQuery)

    protected abstract Expression<Func<TEntry, bool>> ByPk(TPk1 pk1, TPk2 pk2);

    private IEnumerable<TEntry> QueryAddedByPk(TPk1 pk1, TPk2 pk2) {
        var predicate = ByPk(pk1, pk2).Compile();
        // Compiled anew on each call for the in-memory filter.
        return Added().Where(predicate);
    }

    private IQueryable<TEntry> QueryByPk(TPk1 pk1, TPk2 pk2) {
        // EF translates this predicate; the query runs when the caller executes it.
        return DbSet.Where(ByPk(pk1, pk2));
    }

    #endregion
}
