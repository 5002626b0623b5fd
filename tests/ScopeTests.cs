/*
 * Checks that both transaction scopes commit work that returns and roll back work that saved and
 * then threw. They must rethrow the same exception and log it as Error to their own sink.
 */
using Microsoft.Extensions.Logging;
using Sellerix.DAL.Repositories.Core.DbHelper;
using Xunit;

namespace Repositories.Core.Tests;

public class ScopeTests() : DatabaseTest("scope")
{
    /// <summary>Work that returns is committed; work that saves and then throws is rolled back and rethrown.</summary>
    private void CommitsOrRollsBack(Action<Action<BaseEntityContext>> run, int key, Exception failure)
    {
        run(context => { context.Add(new Item { K1 = key }); context.SaveChanges(); });
        Assert.Same(failure, Assert.ThrowsAny<Exception>(() => run(context => { context.Add(new Item { K1 = key + 1 }); context.SaveChanges(); throw failure; })));
        Assert.True(Stored(key));
        // key + 1 was saved inside the scope before the throw, so its absence proves a rollback
        // rather than a change that was never saved.
        Assert.False(Stored(key + 1));
    }

    [Fact]
    public void ScopeLogsToItsLogger()
    {
        var logger = new ListLogger(LogLevel.Information);
        var failure = new InvalidOperationException("work failed");
        CommitsOrRollsBack(new ScopeRepository(NewContext(), logger).Run, 1, failure);
        Assert.Equal(LogLevel.Error, Assert.Single(logger.Entries, e => e.Error == failure).Level);
    }

    [Fact]
    public void ScopeLogsThroughInternalLog()
    {
        var log = new ListLog();
        // InternalLog is set through a static Init, so this log receives the scope's entries.
        Sellerix.DAL.Repositories.Core.InternalLog.Init(log);
        var failure = new InvalidOperationException("work failed");
        CommitsOrRollsBack(new InternalLogScopeRepository(NewContext()).Run, 3, failure);
        Assert.Equal(Sellerix.Logger.LogLevel.Error, Assert.Single(log.Entries, e => e.Error == failure).Level);
    }
}
