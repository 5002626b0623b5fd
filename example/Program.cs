/*
 * Runs the repository library end to end against PostgreSQL. It rebuilds an empty database and
 * creates two products through a repository the library hands out. It saves them in one unit of
 * work, then changes one row with raw SQL and reads it back. ExampleContext supplies the
 * connection, the key mapping and the parameter type, and ProductRepository supplies the key
 * lookup.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;
using Sellerix.DAL.IRepositories.Core;
using Sellerix.DAL.Repositories.Core;
using Sellerix.DAL.Repositories.Core.BaseRepositories;
using Sellerix.DAL.Repositories.Core.DbHelper;

await using (var context = new ExampleContext())
{
    // Dropping before creating makes every run start with no rows, so both FindOrCreateAsync calls
    // below create rather than find.
    await context.Database.EnsureDeletedAsync();
    await context.Database.EnsureCreatedAsync();

    var products = new ExampleLibrary(context).Get<IProductRepository>();
    var tea = await products.FindOrCreateAsync("tea");
    var coffee = await products.FindOrCreateAsync("coffee");
    tea.Name = "Tea";
    coffee.Name = "Coffee";
    // Both pending inserts reach the database in this one call, so the list prints coffee =
    // Coffee, tea = Tea and the count prints 2.
    await products.UnitOfWork.SaveChangesAsync();
    Console.WriteLine("Saved: " + string.Join(", ", products.AsNoTracking().OrderBy(p => p.Code).Select(p => p.Code + " = " + p.Name)));
    Console.WriteLine("Count: " + await products.CountAsync());

    // Columns are quoted because PostgreSQL folds unquoted names to lower case. Each dictionary
    // key fills the @-parameter of the same name through CreateParameters, and the result is the
    // number of rows changed, here 1.
    var changed = context.ExecuteSql("UPDATE products SET \"Name\" = @name WHERE \"Code\" = @code",
        new Dictionary<string, object> { ["name"] = "Green tea", ["code"] = "tea" });
    // No tracking is needed to see the raw update, because a tracking lookup hands back the
    // instance already held, still named Tea.
    var row = await products.FindAsync("tea", asNoTracking: true);
    Console.WriteLine($"Changed {changed} row: {row!.Code} = {row.Name}");
}

public class Product
{
    public string Code { get; set; } = "";
    public string? Name { get; set; }
}

public class ExampleContext(ILogger<BaseEntityContext> logger)
    : BaseEntityContext(new DbContextOptionsBuilder().UseNpgsql(Connection).Options, logger)
{
    /// <summary>
    /// This is static so the base-constructor call can use it, and the database is always named
    /// example, whatever the variable says.
    /// </summary>
    private static readonly string Connection =
        new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("POSTGRES_CONNECTION")
            ?? "Host=localhost;Username=postgres;Password=postgres") { Database = "example" }.ConnectionString;

    public ExampleContext() : this(new ConsoleLogger()) { }

    protected override void OnModelCreating(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<Product>().ToTable("products").HasKey(p => p.Code);

    protected override object[] CreateParameters(Dictionary<string, object> dictionary) =>
        dictionary.Select(p => (object)new NpgsqlParameter(p.Key, p.Value)).ToArray();
}

public interface IProductRepository : IRepository<Product, string> { }

public class ProductRepository(BaseEntityContext context) : BaseRepository<Product, string>(context), IProductRepository
{
    protected override Expression<Func<Product, bool>> ByPk(string code) => p => p.Code == code;
    protected override Product CreateDefault(string code) => Add(new Product { Code = code });
}

public class ExampleLibrary(ExampleContext context) : RepositoryLibrary<ExampleContext, IBaseDbContext, IRepository>(context);

/// <summary>Writes what the library logs at Information and above to the console.</summary>
public class ConsoleLogger : ILogger<BaseEntityContext>
{
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    /// <summary>
    /// Debug entries, where raw SQL and command logs go, are dropped here.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
        Console.WriteLine($"{logLevel}: {formatter(state, exception)}");
}
