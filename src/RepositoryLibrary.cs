/*
 * Hands out repositories that all share one database context, creating each on first request and
 * reusing it afterwards. Get looks up a per-type cache. On a miss, GetBaseRepository picks a
 * concrete repository class from the scanned types, builds it with the context, and Add stores it
 * under the requested type. The parameterless constructor creates its own context.
 */
namespace Sellerix.DAL.Repositories.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DbHelper;
using IRepositories.Core;
using Microsoft.EntityFrameworkCore;

public class RepositoryLibrary<TContext, TIBaseContext, TIRepository>
    : IBaseRepositoryLibrary<TIBaseContext, TIRepository>, IBaseRepositoryLibrary<TIRepository>
    where TContext : TIBaseContext, IEFDbContext, IDisposable, new()
    where TIBaseContext : IReadOnlyBaseDbContext
    where TIRepository : IRepository
{
    public TIBaseContext BaseContext => Context;

    public TContext Context { get; }

    /// <summary>
    /// Keyed by the requested type rather than the concrete class, so two interfaces served by one
    /// class give two separate instances.
    /// </summary>
    private readonly Dictionary<Type, IRepository> _cache = new();

    private Type[] _repoTypes;

    public RepositoryLibrary()
        : this(new TContext())
    {
    }

    public RepositoryLibrary(TContext context)
    {
        Context = context;
    }

    public TRepository Get<TRepository>()
        where TRepository : TIRepository
    {
        if (_cache.TryGetValue(typeof(TRepository), out var cached))
        {
            return (TRepository)cached;
        }

        IRepository repository = GetBaseRepository<TRepository>();
        Add<TRepository>(repository);
        return (TRepository)repository;
    }

    public string GetTableName<TEntity>()
        where TEntity : class =>
        Context.Set<TEntity>()
            .EntityType.GetTableName();

    private void Add<TRepository>(IRepository repository) => _cache.Add(typeof(TRepository), repository);

    private BaseRepositories.BaseRepository GetBaseRepository<TRepository>()
        where TRepository : IRepository
    {
        // Built on the first cache miss and then reused for every later request, so GetTypes runs
        // once per instance.
        _repoTypes ??= GetTypes<TRepository>().Where(t =>
                typeof(IRepository).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
            .ToArray();
        // When several classes match, the first one in the scanned array wins.
        var repoType = _repoTypes.FirstOrDefault(t => typeof(TRepository).IsAssignableFrom(t));
        if (repoType == null)
        {
            throw new Exception("There are no repository that implements " + typeof(TRepository).Name + ".");
        }

        // The matched class needs a public constructor taking the context and must derive from
        // BaseRepositories.BaseRepository, or creation or the cast throws.
        return (BaseRepositories.BaseRepository)Activator.CreateInstance(repoType, Context)!;
    }

    /// <summary>
    /// By default this scans the assembly of the runtime type, which for a subclass is the
    /// subclass's assembly.
    /// </summary>
    protected virtual Type[] GetTypes<TRepository>()
        where TRepository : IRepository =>
        GetType().Assembly.GetTypes();
}
