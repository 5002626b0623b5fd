/*
 * Checks that the library builds each repository on its own context, caches it, and reports
 * missing implementations and table names.
 */
using Sellerix.DAL.IRepositories.Core;
using Xunit;

namespace Repositories.Core.Tests;

public class LibraryTests
{
    [Fact]
    public void GetBuildsEachRepositoryOnceOnTheLibraryContext()
    {
        var library = new Library(new TestContext("library"));
        var oneKey = library.Get<IOneKeyRepository>();
        var twoKeys = library.Get<ITwoKeyRepository>();

        Assert.IsType<OneKeyRepository>(oneKey);
        Assert.IsType<TwoKeyRepository>(twoKeys);
        // A second Get for the same interface returns the cached instance, not a new repository.
        Assert.Same(oneKey, library.Get<IOneKeyRepository>());
        Assert.Same(library.Context, oneKey.UnitOfWork);
        Assert.Same(library.Context, twoKeys.UnitOfWork);
        Assert.Same(library.Context, ((IBaseRepositoryLibrary<IBaseDbContext, IRepository>)library).BaseContext);
    }

    [Fact]
    public void GetWithoutAClassAndTableName()
    {
        var library = new Library(new TestContext("library"));
        // Get throws a plain Exception naming the interface when no class implements it.
        var error = Assert.Throws<Exception>(() => library.Get<IUnusedRepository>());
        Assert.Equal("There are no repository that implements IUnusedRepository.", error.Message);
        Assert.Equal("items", library.GetTableName<Item>());
    }
}
