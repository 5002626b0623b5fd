/*
 * Abstracts the EF Core context operations a repository needs: pending added entries, per-type
 * entity sets, and entry state changes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Sellerix.DAL.Repositories.Core.DbHelper;

public interface IEFDbContext
{
    IEnumerable<EntityEntry<TEntity>> Added<TEntity>() where TEntity : class;

    DbSet<TEntity> Set<TEntity>() where TEntity : class;

    void ChangeState<TEntry>(TEntry entry, EntityState state) where TEntry : class;
}
