/*
 * Checks raw SQL execution with and without parameter values, and the logging around it: raw SQL
 * at Debug, slow commands as errors, and a query count when a context is disposed.
 */
using Microsoft.Extensions.Logging;
using Xunit;

namespace Repositories.Core.Tests;

public class SqlTests() : DatabaseTest("sql")
{
    private const string Rename = "UPDATE items SET \"Name\" = @name WHERE \"K1\" = @key";

    [Fact]
    public async Task ExecuteSqlWithValuesOrWithout()
    {
        var context = NewContext();
        context.AddRange(new Item { K1 = 1 }, new Item { K1 = 2 });
        context.SaveChanges();

        Assert.Equal(1, context.ExecuteSql(Rename, new Dictionary<string, object> { ["name"] = "one", ["key"] = 1 }));
        Assert.Equal(1, await context.ExecuteSqlAsync(Rename, new Dictionary<string, object> { ["name"] = "two", ["key"] = 2 }, default));
        // An empty dictionary runs the SQL without parameters, and K1 < 3 matches rows 1 and 2, so
        // 2 rows change.
        Assert.Equal(2, context.ExecuteSql("UPDATE items SET \"Name\" = upper(\"Name\") WHERE \"K1\" < 3", new Dictionary<string, object>()));
        Assert.Equal(1, await context.ExecuteSqlAsync("DELETE FROM items WHERE \"K1\" = 2", null!, default));
        // Row 2 was deleted, so the only row left under 3 is row 1, renamed one and then
        // upper-cased to ONE.
        Assert.Equal("ONE", NewContext().Set<Item>().Single(e => e.K1 < 3).Name);
    }

    [Fact]
    public void DebugLoggerGetsRawSqlAndEntityFrameworkLog()
    {
        var debug = new ListLogger(LogLevel.Debug);
        var information = new ListLogger(LogLevel.Information);
        // Runs the same command through a Debug and an Information logger; only the Debug one
        // should receive raw SQL and Executed DbCommand lines.
        foreach (var logger in new[] { debug, information })
            using (var context = NewContext(logger))
                context.ExecuteSql("SELECT 1");

        Assert.Contains(debug.Entries, e => e.Level == LogLevel.Debug && e.Message == "SELECT 1");
        Assert.Contains(debug.Entries, e => e.Level == LogLevel.Debug && e.Message.Contains("Executed DbCommand"));
        Assert.DoesNotContain(information.Entries, e => e.Level == LogLevel.Debug || e.Message.Contains("Executed DbCommand"));
    }

    [Fact]
    public void InterceptorLogsSlowCommandsAsErrorsWithTheirSql()
    {
        var logger = new ListLogger(LogLevel.Information);
        using (var context = NewContext(logger))
        {
            context.ExecuteSql("SELECT 1");
            context.ExecuteSql("SELECT 2");
            // A 0.3-second sleep is slow enough to be logged as an error, while SELECT 1 and
            // SELECT 2 are not.
            context.ExecuteSql("SELECT pg_sleep(0.3)");
        }

        // SELECT p matches only the pg_sleep command text inside the logged message.
        var slow = Assert.Single(logger.Entries, e => e.Level == LogLevel.Error && e.Message.Contains("SELECT p"));
        Assert.StartsWith("CommandInterceptor.[TestContext].Text. Log slow query: duration=", slow.Message);
        Assert.DoesNotContain(logger.Entries, e => e.Message.Contains("SELECT 2"));
    }

    [Fact]
    public async Task InterceptorLogsTheCountOnDisposeByBand()
    {
        const string line = "CommandInterceptor.[TestContext] - run queries count: ";
        var few = new ListLogger(LogLevel.Debug);
        using (var context = NewContext(few))
            context.ExecuteSql("SELECT 1");
        var many = new ListLogger(LogLevel.Debug);
        await using (var context = NewContext(many))
            for (var i = 0; i < 10; i++)
                await context.ExecuteSqlAsync("SELECT 1", default);

        Assert.Equal(LogLevel.Debug, Assert.Single(few.Entries, e => e.Message.StartsWith(line)).Level);
        var count = Assert.Single(many.Entries, e => e.Message.StartsWith(line));
        Assert.Equal(LogLevel.Error, count.Level);
        Assert.EndsWith("Dangerous query limit!!!", count.Message);
    }
}
