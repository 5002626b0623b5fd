/*
 * Checks the unit of work on a repository's context: saving and discarding, a duplicate key
 * failing on save, and transactions that are reused, committed, refused or rolled back. It also
 * covers the default execution strategy and the entity state helpers.
 */
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Repositories.Core.Tests;

public class UnitOfWorkTests() : DatabaseTest("unit_of_work")
{
    [Fact]
    public async Task SaveAndDiscard()
    {
        var r = new OneKeyRepository(NewContext());
        r.Add(new Item { K1 = 1 });
        Assert.Equal(1, r.UnitOfWork.SaveChanges());
        r.Add(new Item { K1 = 2 });
        Assert.True(await r.UnitOfWork.SaveEntitiesAsync());
        r.Add(new Item { K1 = 3 });
        // Discarding drops the pending add of 3, so the following save writes 0 rows.
        r.UnitOfWork.DiscardChanges();
        Assert.Equal(0, await r.UnitOfWork.SaveChangesAsync());
        Assert.True(Stored(1) && Stored(2));
        Assert.False(Stored(3));
    }

    [Fact]
    public void FailingSaveChangesComesBackAsException()
    {
        var r = new OneKeyRepository(NewContext());
        r.Add(new Item { K1 = 4 });
        r.UnitOfWork.SaveChanges();
        // A new context does not track item 4, so the duplicate is caught only by the database's
        // unique constraint and surfaces as DbUpdateException.
        r = new OneKeyRepository(NewContext());
        r.Add(new Item { K1 = 4 });
        var error = Assert.Throws<DbUpdateException>(() => r.UnitOfWork.SaveChanges());
        Assert.Contains("duplicate key value violates unique constraint", error.InnerException!.Message);
    }

    [Fact]
    public async Task TransactionCommitsOrRollsBack()
    {
        var r = new OneKeyRepository(NewContext());
        var id = await r.UnitOfWork.BeginTransactionAsync();
        // Beginning again while a transaction is open returns the same id instead of nesting.
        Assert.Equal(id, await r.UnitOfWork.BeginTransactionAsync());
        Assert.Equal(id, r.UnitOfWork.GetCurrentTransaction()!.TransactionId);
        r.Add(new Item { K1 = 10 });
        // Committing also saves the pending add of 10, which is never saved separately.
        await r.UnitOfWork.CommitTransactionAsync(id);
        Assert.False(r.UnitOfWork.HasActiveTransaction);

        await r.UnitOfWork.BeginTransactionAsync();
        r.Add(new Item { K1 = 11 });
        await r.UnitOfWork.SaveChangesAsync();
        // Item 11 was saved inside the transaction, so rolling back removes it from the database.
        await r.UnitOfWork.RollbackTransactionAsync();
        Assert.False(r.UnitOfWork.HasActiveTransaction);
        Assert.True(Stored(10));
        Assert.False(Stored(11));
    }

    [Fact]
    public async Task CommitRefusesOtherIdsAndRollsBackAFailingSave()
    {
        var r = new OneKeyRepository(NewContext());
        r.Add(new Item { K1 = 12 });
        r.UnitOfWork.SaveChanges();
        await Assert.ThrowsAsync<ArgumentNullException>(() => r.UnitOfWork.CommitTransactionAsync(Guid.Empty));

        var id = await r.UnitOfWork.BeginTransactionAsync();
        // A wrong id throws but leaves the transaction open, as the later commit with id shows.
        await Assert.ThrowsAsync<InvalidOperationException>(() => r.UnitOfWork.CommitTransactionAsync(Guid.NewGuid()));
        r.Add(new Item { K1 = 13 });
        await r.UnitOfWork.SaveChangesAsync();
        r.UnitOfWork.DiscardChanges();
        r.Add(new Item { K1 = 12 });
        // The re-added 12 clashes with the row saved before the transaction, so the failing commit
        // rolls back and 13, saved inside it, is gone.
        await Assert.ThrowsAsync<DbUpdateException>(() => r.UnitOfWork.CommitTransactionAsync(id));
        Assert.False(r.UnitOfWork.HasActiveTransaction);
        Assert.False(Stored(13));
    }

    [Fact]
    public async Task ExecutionStrategyCommitsRollsBackAndRefusesInsideATransaction()
    {
        var context = NewContext();
        var r = new OneKeyRepository(context);
        // The lambda's result passes through, so item 20 gives 20 - 13 = 7, and the item is
        // stored.
        Assert.Equal(7, await context.ExecuteTransactionWithDefaultStrategy(_ => Task.FromResult(r.Add(new Item { K1 = 20 }).K1 - 13), default));

        var failure = new ApplicationException();
        Assert.Same(failure, await Assert.ThrowsAsync<ApplicationException>(() => context.ExecuteTransactionWithDefaultStrategy<int>(async ct =>
        {
            r.Add(new Item { K1 = 21 });
            await context.SaveChangesAsync(ct);
            throw failure;
        }, default)));
        Assert.False(context.HasActiveTransaction);

        await context.BeginTransactionAsync();
        // With a transaction already open, the strategy throws instead of starting its own.
        await Assert.ThrowsAsync<InvalidOperationException>(() => context.ExecuteTransactionWithDefaultStrategy(_ => Task.FromResult(0), default));
        Assert.True(Stored(20));
        Assert.False(Stored(21));
    }

    [Fact]
    public void AddedAndChangeState()
    {
        var context = NewContext();
        var saved = new OneKeyRepository(context).Add(new Item { K1 = 30 });
        context.SaveChanges();
        var added = new OneKeyRepository(context).Add(new Item { K1 = 31 });
        saved.Name = "modified";
        // Only the newly added item is listed; saved, though modified, is not in the Added state.
        Assert.Equal([added], context.Added<Item>().Select(e => e.Entity));

        var other = NewContext();
        // ChangeState attaches an item this context never loaded as Modified, so saving updates
        // row 30 with the detached name.
        other.ChangeState(new Item { K1 = 30, Name = "detached" }, EntityState.Modified);
        other.SaveChanges();
        Assert.Equal("detached", NewContext().Set<Item>().Single(e => e.K1 == 30).Name);
    }
}
