/*
 * Contracts for a repository library: Get resolves a repository from its interface type,
 * GetTableName reports an entity's mapped table, and the two-parameter form also exposes the
 * shared context.
 */
namespace Sellerix.DAL.IRepositories.Core;

/// <summary>
/// Hands out one repository per requested interface.
/// </summary>
public interface IBaseRepositoryLibrary<TIRepository>
    where TIRepository : IRepository
{
    TRepository Get<TRepository>()
        where TRepository : TIRepository;

    string GetTableName<TEntity>()
        where TEntity : class;
}

public interface IBaseRepositoryLibrary<TIBaseContext, TIRepository> : IBaseRepositoryLibrary<TIRepository>
    where TIBaseContext : IReadOnlyBaseDbContext
    where TIRepository : IRepository
{
    TIBaseContext BaseContext { get; }
}
