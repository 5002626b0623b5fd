namespace Sellerix.DAL.IRepositories.Core;

public interface IRepository
{
    IUnitOfWork UnitOfWork { get; }

    int Count();

    Task<int> CountAsync(CancellationToken? cancellationToken = null);
}

/// <summary>
/// A repository over one entity set, which can itself be queried with LINQ.
/// </summary>
public interface IRepository<TEntry> : IRepository, IQueryable<TEntry>
    where TEntry : class
{
    TEntry Add(TEntry entry);

    void AddRange(IEnumerable<TEntry> entries);

    TEntry? Remove(TEntry? entry);

    void Remove(IEnumerable<TEntry>? entries);
}
