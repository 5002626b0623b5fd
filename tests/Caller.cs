/*
 * Defines what the tests build on: an Item with a six-part key, a context on a named PostgreSQL
 * database, and one repository per key width. It adds two repositories exposing the transaction
 * scope, a library, and loggers that keep entries in memory. DatabaseTest recreates each class's
 * database once per process and hands out fresh contexts, so checks read saved rows rather than
 * tracked ones.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using Sellerix.DAL.IRepositories.Core;
using Sellerix.DAL.Repositories.Core;
using Sellerix.DAL.Repositories.Core.BaseRepositories;
using Sellerix.DAL.Repositories.Core.DbHelper;
using Sellerix.Logger;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace Repositories.Core.Tests;

// The parts that a caller of the library holds: an entity, a context, repositories and a library.

public class Item
{
    /// <summary>
    /// K1 to K6 form the composite key; each keyed repository matches a leading run of them and
    /// leaves the rest zero on creation.
    /// </summary>
    public int K1 { get; set; }
    public int K2 { get; set; }
    public int K3 { get; set; }
    public int K4 { get; set; }
    public int K5 { get; set; }
    public int K6 { get; set; }
    public string? Name { get; set; }
}

public class TestContext(string database, ILogger<BaseEntityContext>? logger = null)
    : BaseEntityContext(new DbContextOptionsBuilder().UseNpgsql(Connection(database)).Options, logger!)
{
    public TestContext() : this("repositories") { }

    /// <summary>
    /// The environment variable, or a local default when it is unset, gives the host and
    /// credentials, and the database name is always replaced by the argument.
    /// </summary>
    public static string Connection(string database) =>
        new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("POSTGRES_CONNECTION")
            ?? "Host=localhost;Username=postgres;Password=postgres") { Database = database }.ConnectionString;

    /// <summary>
    /// The table name items is what LibraryTests expects GetTableName&lt;Item&gt; to return.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<Item>().ToTable("items").HasKey(e => new { e.K1, e.K2, e.K3, e.K4, e.K5, e.K6 });

    /// <summary>
    /// Each entry becomes an Npgsql parameter named by its key, which the SQL refers to with a
    /// leading @.
    /// </summary>
    protected override object[] CreateParameters(Dictionary<string, object> dictionary) =>
        dictionary.Select(p => (object)new NpgsqlParameter(p.Key, p.Value)).ToArray();
}

public interface IOneKeyRepository : IRepository<Item, int> { }

public interface ITwoKeyRepository : IRepository<Item, int, int> { }

/// <summary>
/// No class implements this, and LibraryTests uses it to check the error Get raises.
/// </summary>
public interface IUnusedRepository : IRepository { }

public class OneKeyRepository(BaseEntityContext context) : BaseRepository<Item, int>(context), IOneKeyRepository
{
    protected override Expression<Func<Item, bool>> ByPk(int k1) => e => e.K1 == k1;
    /// <summary>
    /// FindOrCreateAsync(1) therefore creates Item(1,0,0,0,0,0), and what Add returns is also what
    /// the caller gets back.
    /// </summary>
    protected override Item CreateDefault(int k1) => Add(new Item { K1 = k1 });
}

public class TwoKeyRepository(BaseEntityContext context) : BaseRepository<Item, int, int>(context), ITwoKeyRepository
{
    protected override Expression<Func<Item, bool>> ByPk(int k1, int k2) => e => e.K1 == k1 && e.K2 == k2;
    protected override Item CreateDefault(int k1, int k2) => Add(new Item { K1 = k1, K2 = k2 });
}

/// <summary>
/// From three keys up there is no repository interface, so tests construct these directly instead
/// of asking the library.
/// </summary>
public class ThreeKeyRepository(BaseEntityContext context) : BaseRepository<Item, int, int, int>(context)
{
    protected override Expression<Func<Item, bool>> ByPk(int k1, int k2, int k3) => e => e.K1 == k1 && e.K2 == k2 && e.K3 == k3;
    protected override Item CreateDefault(int k1, int k2, int k3) => Add(new Item { K1 = k1, K2 = k2, K3 = k3 });
}

public class FourKeyRepository(BaseEntityContext context) : BaseRepository<Item, int, int, int, int>(context)
{
    protected override Expression<Func<Item, bool>> ByPk(int k1, int k2, int k3, int k4) =>
        e => e.K1 == k1 && e.K2 == k2 && e.K3 == k3 && e.K4 == k4;
    protected override Item CreateDefault(int k1, int k2, int k3, int k4) => Add(new Item { K1 = k1, K2 = k2, K3 = k3, K4 = k4 });
}

public class FiveKeyRepository(BaseEntityContext context) : BaseRepository<Item, int, int, int, int, int>(context)
{
    protected override Expression<Func<Item, bool>> ByPk(int k1, int k2, int k3, int k4, int k5) =>
        e => e.K1 == k1 && e.K2 == k2 && e.K3 == k3 && e.K4 == k4 && e.K5 == k5;
    protected override Item CreateDefault(int k1, int k2, int k3, int k4, int k5) =>
        Add(new Item { K1 = k1, K2 = k2, K3 = k3, K4 = k4, K5 = k5 });
}

public class SixKeyRepository(BaseEntityContext context) : BaseRepository<Item, int, int, int, int, int, int>(context)
{
    protected override Expression<Func<Item, bool>> ByPk(int k1, int k2, int k3, int k4, int k5, int k6) =>
        e => e.K1 == k1 && e.K2 == k2 && e.K3 == k3 && e.K4 == k4 && e.K5 == k5 && e.K6 == k6;
    protected override Item CreateDefault(int k1, int k2, int k3, int k4, int k5, int k6) =>
        Add(new Item { K1 = k1, K2 = k2, K3 = k3, K4 = k4, K5 = k5, K6 = k6 });
}

/// <summary>Runs work through the transaction scope of the repository family.</summary>
public class ScopeRepository(TestContext context, ILogger logger) : BaseRepository<Item>(context)
{
    /// <summary>
    /// Hands the work, the context and this logger to CustomTransactionScope; ScopeTests check that
    /// the work commits or rolls back and that the failure is logged as Error.
    /// </summary>
    public void Run(Action<BaseEntityContext> work) => CustomTransactionScope(work, context, logger);
}

/// <summary>Runs work through the transaction scope that logs through InternalLog.</summary>
public class InternalLogScopeRepository(TestContext context) : Sellerix.DAL.Repositories.Core.BaseRepository(context)
{
    public override int Count() => Context.Set<Item>().Count();
    public override Task<int> CountAsync(CancellationToken? cancellationToken = null) => Context.Set<Item>().CountAsync();
    /// <summary>
    /// Without a logger argument, ScopeTests expect the failure to reach the log given to
    /// InternalLog.Init.
    /// </summary>
    public void Run(Action<BaseEntityContext> work) => CustomTransactionScope(work, context);
}

public class Library(TestContext context) : RepositoryLibrary<TestContext, IBaseDbContext, IRepository>(context);

// Test helpers.

public class ListLogger(LogLevel minimum) : ILogger<BaseEntityContext>
{
    public readonly List<(LogLevel Level, string Message, Exception? Error)> Entries = new();
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    /// <summary>
    /// Log itself records whatever it is given; only callers that ask IsEnabled first are filtered
    /// by minimum.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel >= minimum;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // The list is locked while adding because log calls can come from more than one thread.
        lock (Entries) Entries.Add((logLevel, formatter(state, exception), exception));
    }
}

public class ListLog : ILog
{
    public readonly List<(Sellerix.Logger.LogLevel Level, string Message, Exception? Error)> Entries = new();
    public void Log(Sellerix.Logger.LogLevel level, string message, Exception? exception = null) => Entries.Add((level, message, exception));
}

/// <summary>Each test class works on a database of its own, made anew once per run.</summary>
public abstract class DatabaseTest
{
    /// <summary>
    /// This is static so the record outlives the separate instance xUnit makes per test, and the
    /// lock is needed because test classes can run in parallel.
    /// </summary>
    private static readonly HashSet<string> Created = new();
    private readonly string _database;

    protected DatabaseTest(string database)
    {
        _database = database;
        lock (Created)
        {
            // Add is false for a name already set up in this process, so only the first test of a
            // class rebuilds it; other constructors wait on the lock until it is ready.
            if (!Created.Add(database)) return;
            using var context = new TestContext(database);
            context.Database.EnsureDeleted();
            context.Database.EnsureCreated();
        }
    }

    protected TestContext NewContext(ILogger<BaseEntityContext>? logger = null) => new(_database, logger);

    /// <summary>
    /// A separate context answers from the database, not from unsaved changes in the test's own
    /// context.
    /// </summary>
    protected bool Stored(int k1)
    {
        using var context = NewContext();
        return context.Set<Item>().Any(e => e.K1 == k1);
    }
}
