/*
 * Runs the same keyed sequence for each key width from one to six, once more through the obsolete
 * synchronous members, and checks the plain add, remove, count and query members. Each test uses
 * its own key value, so rows from other tests in the shared database never match.
 */
using Sellerix.DAL.Repositories.Core.BaseRepositories;
using Xunit;

namespace Repositories.Core.Tests;

public class RepositoryTests() : DatabaseTest("repositories")
{
    /// <summary>
    /// The same steps for every key count: find-or-create twice before saving gives one unsaved
    /// entry, then it is stored, found with and without tracking, removed, and gone.
    /// </summary>
    private static async Task Keyed(BaseRepository<Item> repository, Func<Task<Item>> findOrCreate, Func<Task<bool>> any,
        Func<Task<int>> count, Func<bool, Task<Item?>> find, Func<Task<Item?>> remove, int key)
    {
        var created = await findOrCreate();
        Assert.Same(created, await findOrCreate());
        await repository.UnitOfWork.SaveChangesAsync();

        Assert.True(await any());
        Assert.Equal(1, await count());
        Assert.Same(created, await find(false));
        // With tracking off, the result is a new object built from the stored row, so it differs
        // from created yet carries the same key; K1 suffices because every test fills all its key
        // parts with one number.
        var untracked = await find(true);
        Assert.NotSame(created, untracked);
        Assert.Equal(key, untracked!.K1);

        Assert.Same(created, await remove());
        await repository.UnitOfWork.SaveChangesAsync();
        Assert.False(await any());
        // A second remove after the save finds nothing and returns null instead of throwing.
        Assert.Null(await remove());
    }

    [Fact]
    public Task OneKey()
    {
        var r = new OneKeyRepository(NewContext());
        return Keyed(r, () => r.FindOrCreateAsync(1), () => r.AnyAsync(1), () => r.CountAsync(1), t => r.FindAsync(1, t), () => r.RemoveAsync(1), 1);
    }

    [Fact]
    public Task TwoKeys()
    {
        var r = new TwoKeyRepository(NewContext());
        return Keyed(r, () => r.FindOrCreateAsync(2, 2), () => r.AnyAsync(2, 2), () => r.CountAsync(2, 2), t => r.FindAsync(2, 2, t),
            () => r.RemoveAsync(2, 2), 2);
    }

    [Fact]
    public Task ThreeKeys()
    {
        var r = new ThreeKeyRepository(NewContext());
        return Keyed(r, () => r.FindOrCreateAsync(3, 3, 3), () => r.AnyAsync(3, 3, 3), () => r.CountAsync(3, 3, 3),
            t => r.FindAsync(3, 3, 3, t), () => r.RemoveAsync(3, 3, 3), 3);
    }

    [Fact]
    public Task FourKeys()
    {
        var r = new FourKeyRepository(NewContext());
        return Keyed(r, () => r.FindOrCreateAsync(4, 4, 4, 4), () => r.AnyAsync(4, 4, 4, 4), () => r.CountAsync(4, 4, 4, 4),
            t => r.FindAsync(4, 4, 4, 4, t), () => r.RemoveAsync(4, 4, 4, 4), 4);
    }

    [Fact]
    public Task FiveKeys()
    {
        var r = new FiveKeyRepository(NewContext());
        return Keyed(r, () => r.FindOrCreateAsync(5, 5, 5, 5, 5), () => r.AnyAsync(5, 5, 5, 5, 5), () => r.CountAsync(5, 5, 5, 5, 5),
            t => r.FindAsync(5, 5, 5, 5, 5, t), () => r.RemoveAsync(5, 5, 5, 5, 5), 5);
    }

    [Fact]
    public Task SixKeys()
    {
        var r = new SixKeyRepository(NewContext());
        return Keyed(r, () => r.FindOrCreateAsync(6, 6, 6, 6, 6, 6), () => r.AnyAsync(6, 6, 6, 6, 6, 6),
            () => r.CountAsync(6, 6, 6, 6, 6, 6), t => r.FindAsync(6, 6, 6, 6, 6, 6, t), () => r.RemoveAsync(6, 6, 6, 6, 6, 6), 6);
    }

    [Fact]
    public Task SyncMembers()
    {
        var r = new TwoKeyRepository(NewContext());
        // Task.FromResult wraps the synchronous results so the Keyed steps run unchanged, and key
        // 7 keeps these rows apart from TwoKeys, which uses 2.
        return Keyed(r, () => Task.FromResult(r.FindOrCreate(7, 7)), () => Task.FromResult(r.Any(7, 7)), () => Task.FromResult(r.Count(7, 7)),
            t => Task.FromResult(r.Find(7, 7, t)), () => Task.FromResult(r.Remove(7, 7)), 7);
    }

    [Fact]
    public async Task EntityRepositoryAddsRemovesCountsAndQueries()
    {
        var r = new OneKeyRepository(NewContext());
        // Counting first keeps the later totals right whatever rows other tests have left behind.
        var before = r.Count();
        r.Add(new Item { K1 = 100 });
        r.AddRange([new Item { K1 = 101 }, new Item { K1 = 102 }, new Item { K1 = 103 }]);
        r.UnitOfWork.SaveChanges();
        Assert.Equal(before + 4, await r.CountAsync());
        // K1 > 101 and K1 < 200 picks 102 and 103 and excludes the small keys other tests store.
        Assert.Equal([102, 103], r.Where(e => e.K1 > 101 && e.K1 < 200).OrderBy(e => e.K1).Select(e => e.K1).ToArray());

        r.Remove(r.Single(e => e.K1 == 100));
        // Removes a whole list at once; with 100 already removed, only 101 of the four stays,
        // hence before + 1.
        r.Remove(r.Where(e => e.K1 > 101 && e.K1 < 200).ToList());
        r.UnitOfWork.SaveChanges();
        Assert.Equal(before + 1, r.Count());
        Assert.True(Stored(101));
        Assert.False(Stored(100) || Stored(102));
    }
}
