namespace Sellerix.DAL.IRepositories.Core;

/// <summary>
/// Raw SQL, with provider parameters or with named values that the context turns into them.
/// </summary>
public interface IReadOnlyBaseDbContext
{
    int ExecuteSql(string sql, params object[] parameters);

    Task<int> ExecuteSqlAsync(string sql, CancellationToken cancellationToken, params object[] parameters);

    int ExecuteSql(string sql, Dictionary<string, object> dictionary);

    Task<int> ExecuteSqlAsync(string sql, Dictionary<string, object> dictionary, CancellationToken cancellationToken);
}

public interface IBaseDbContext : IReadOnlyBaseDbContext
{
}
