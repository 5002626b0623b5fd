/*
 * Declares keyed repository contracts for entities found by one to six key values. Each level
 * offers the same operations by key: existence, count, lookup, find-or-create and removal. Each
 * comes in an async form taking an optional cancellation token and in a synchronous form marked
 * obsolete that names its replacement. All extend IRepository<TEntry>, so they keep its query,
 * count and UnitOfWork members, as the example uses them through IProductRepository.
 */
namespace Sellerix.DAL.IRepositories.Core;

/// <summary>
/// The key values are whatever the implementing repository matches on, not necessarily the entity's
/// full primary key. The tests' OneKeyRepository compares only K1 of a six-column key, so
/// Item(1,0,0,0,0,0) and Item(1,5,0,0,0,0) both match key 1 there.
/// </summary>
public interface IRepository<TEntry, TPk> : IRepository<TEntry>
    where TEntry : class
{
    /// <summary>
    /// Every synchronous member is obsolete, so builds treating warnings as errors must use the
    /// async form; the tests still call the sync ones to check they behave the same.
    /// </summary>
    [Obsolete("Please use 'AnyAsync'")]
    bool Any(TPk pk);

    /// <summary>
    /// True once a matching row is saved; after removal and a save the tests see false.
    /// </summary>
    Task<bool> AnyAsync(TPk pk, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'CountAsync'")]
    int Count(TPk pk);

    Task<int> CountAsync(TPk pk, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindAsync'")]
    TEntry? Find(TPk pk, bool asNoTracking = false);

    /// <summary>
    /// With asNoTracking false, the tests get back the very instance FindOrCreateAsync made; with
    /// true, they get a separate object read from the stored row with the same key values.
    /// </summary>
    Task<TEntry?> FindAsync(TPk pk, bool asNoTracking = false, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindAllAsync'")]
    TEntry? FindAll(TPk pk, bool asNoTracking = false);

    Task<TEntry?> FindAllAsync(TPk pk, bool asNoTracking = false, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindOrCreateAsync'")]
    TEntry FindOrCreate(TPk pk);

    /// <summary>
    /// Calling it twice before saving returns the same unsaved instance, so a pending creation is
    /// found rather than added again. Nothing reaches the database until UnitOfWork saves.
    /// </summary>
    Task<TEntry> FindOrCreateAsync(TPk pk, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'RemoveAsync'")]
    TEntry? Remove(TPk pk);

    /// <summary>
    /// Returns the removed instance, the same one earlier lookups tracked, or null when no row
    /// matches; the delete happens on the next save.
    /// </summary>
    Task<TEntry?> RemoveAsync(TPk pk, CancellationToken? cancellationToken = default);
}

/// <summary>
/// The two-key form has the same operations, each taking pk1 then pk2; the repository's ByPk
/// decides which columns they are compared with.
/// </summary>
public interface IRepository<TEntry, TPk1, TPk2> : IRepository<TEntry>
    where TEntry : class
{
    [Obsolete("Please use 'AnyAsync'")]
    bool Any(TPk1 pk1, TPk2 pk2);

    Task<bool> AnyAsync(TPk1 pk1, TPk2 pk2, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'CountAsync'")]
    int Count(TPk1 pk1, TPk2 pk2);

    Task<int> CountAsync(TPk1 pk1, TPk2 pk2, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindAsync'")]
    TEntry? Find(TPk1 pk1, TPk2 pk2, bool asNoTracking = false);

    Task<TEntry?> FindAsync(TPk1 pk1, TPk2 pk2, bool asNoTracking = false, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindAllAsync'")]
    TEntry? FindAll(TPk1 pk1, TPk2 pk2, bool asNoTracking = false);

    Task<TEntry?> FindAllAsync(TPk1 pk1, TPk2 pk2, bool asNoTracking = false, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindOrCreateAsync'")]
    TEntry FindOrCreate(TPk1 pk1, TPk2 pk2);

    Task<TEntry> FindOrCreateAsync(TPk1 pk1, TPk2 pk2, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'RemoveAsync'")]
    TEntry? Remove(TPk1 pk1, TPk2 pk2);

    Task<TEntry?> RemoveAsync(TPk1 pk1, TPk2 pk2, CancellationToken? cancellationToken = default);
}

/// <summary>
/// Three key values, pk1 to pk3, given in the order the implementation's ByPk and CreateDefault
/// take them.
/// </summary>
public interface IRepository<TEntry, TPk1, TPk2, TPk3> : IRepository<TEntry>
    where TEntry : class
{
    [Obsolete("Please use 'AnyAsync'")]
    bool Any(TPk1 pk1, TPk2 pk2, TPk3 pk3);

    Task<bool> AnyAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'CountAsync'")]
    int Count(TPk1 pk1, TPk2 pk2, TPk3 pk3);

    Task<int> CountAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindAsync'")]
    TEntry? Find(TPk1 pk1, TPk2 pk2, TPk3 pk3, bool asNoTracking = false);

    Task<TEntry?> FindAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, bool asNoTracking = false, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindAllAsync'")]
    TEntry? FindAll(TPk1 pk1, TPk2 pk2, TPk3 pk3, bool asNoTracking = false);

    Task<TEntry?> FindAllAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, bool asNoTracking = false, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindOrCreateAsync'")]
    TEntry FindOrCreate(TPk1 pk1, TPk2 pk2, TPk3 pk3);

    Task<TEntry> FindOrCreateAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'RemoveAsync'")]
    TEntry? Remove(TPk1 pk1, TPk2 pk2, TPk3 pk3);

    Task<TEntry?> RemoveAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, CancellationToken? cancellationToken = default);
}

/// <summary>
/// Four key values; the tests' FourKeyRepository fills K1 to K4 from them and leaves K5 and K6 zero
/// on creation.
/// </summary>
public interface IRepository<TEntry, TPk1, TPk2, TPk3, TPk4> : IRepository<TEntry>
    where TEntry : class
{
    [Obsolete("Please use 'AnyAsync'")]
    bool Any(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4);

    Task<bool> AnyAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'CountAsync'")]
    int Count(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4);

    Task<int> CountAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindAsync'")]
    TEntry? Find(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, bool asNoTracking = false);

    Task<TEntry?> FindAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, bool asNoTracking = false, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindAllAsync'")]
    TEntry? FindAll(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, bool asNoTracking = false);

    Task<TEntry?> FindAllAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, bool asNoTracking = false, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindOrCreateAsync'")]
    TEntry FindOrCreate(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4);

    Task<TEntry> FindOrCreateAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'RemoveAsync'")]
    TEntry? Remove(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4);

    Task<TEntry?> RemoveAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, CancellationToken? cancellationToken = default);
}

/// <summary>
/// Five key values, with asNoTracking and the token after them, so positional calls must pass all
/// five keys first.
/// </summary>
public interface IRepository<TEntry, TPk1, TPk2, TPk3, TPk4, TPk5> : IRepository<TEntry>
    where TEntry : class
{
    [Obsolete("Please use 'AnyAsync'")]
    bool Any(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5);

    Task<bool> AnyAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'CountAsync'")]
    int Count(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5);

    Task<int> CountAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindAsync'")]
    TEntry? Find(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, bool asNoTracking = false);

    Task<TEntry?> FindAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, bool asNoTracking = false, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindAllAsync'")]
    TEntry? FindAll(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, bool asNoTracking = false);

    Task<TEntry?> FindAllAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, bool asNoTracking = false, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindOrCreateAsync'")]
    TEntry FindOrCreate(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5);

    Task<TEntry> FindOrCreateAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'RemoveAsync'")]
    TEntry? Remove(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5);

    Task<TEntry?> RemoveAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, CancellationToken? cancellationToken = default);
}

/// <summary>
/// Six key values, the widest form; with Item's six-column key, this is the only level whose values
/// cover the whole primary key.
/// </summary>
public interface IRepository<TEntry, TPk1, TPk2, TPk3, TPk4, TPk5, TPk6> : IRepository<TEntry>
    where TEntry : class
{
    [Obsolete("Please use 'AnyAsync'")]
    bool Any(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6);

    Task<bool> AnyAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'CountAsync'")]
    int Count(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6);

    Task<int> CountAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindAsync'")]
    TEntry? Find(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, bool asNoTracking = false);

    Task<TEntry?> FindAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, bool asNoTracking = false, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindAllAsync'")]
    TEntry? FindAll(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, bool asNoTracking = false);

    Task<TEntry?> FindAllAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, bool asNoTracking = false, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'FindOrCreateAsync'")]
    TEntry FindOrCreate(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6);

    Task<TEntry> FindOrCreateAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, CancellationToken? cancellationToken = default);

    [Obsolete("Please use 'RemoveAsync'")]
    TEntry? Remove(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6);

    Task<TEntry?> RemoveAsync(TPk1 pk1, TPk2 pk2, TPk3 pk3, TPk4 pk4, TPk5 pk5, TPk6 pk6, CancellationToken? cancellationToken = default);
}
