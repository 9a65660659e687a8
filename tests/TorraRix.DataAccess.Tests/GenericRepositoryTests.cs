/*
 * Checks GenericRepository's behaviour through MainRepository instances from the shared
 * TestDatabase fixture. Each step opens its own repository in a using block, so what one step
 * saved is read back through a separate context, not a tracked entity. Titles and ids are unique
 * per test, so tests sharing the class database don't disturb each other. Repositories act for the
 * fixture's seeded user unless given another profile.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Error;

namespace TorraRix.DataAccess.Tests;

/// <summary>
/// 007's GenericRepository, run through MainRepository on PostgreSQL.
/// </summary>
public class GenericRepositoryTests(TestDatabase db) : IClassFixture<TestDatabase>
{
    /// <summary>
    /// A unique token value per call, expiring one day after creation.
    /// </summary>
    static ApiToken Token(string title) => new() { Title = title, Token = Guid.NewGuid().ToString("N"), ExpirationDate = DateTime.UtcNow.AddDays(1) };

    [Fact]
    public void SaveInsertsNewAndUpdatesStoredEntities()
    {
        var stored = Token("stored");
        using (var repo = db.Repository<ApiToken>()) { repo.Insert(stored); repo.SaveChanges(); }
        stored.Title = "stored-changed";
        var fresh = Token("fresh");

        // Save gets one entity already stored, whose title changed after its first save, and one
        // never stored; one SaveChanges must update the first and insert the second.
        using (var repo = db.Repository<ApiToken>()) { repo.Save(stored, fresh); repo.SaveChanges(); }

        using var read = db.Repository<ApiToken>();
        Assert.Equal("stored-changed", read.GetById(stored.Id).Title);
        Assert.Equal("fresh", read.GetById(fresh.Id).Title);
    }

    [Fact]
    public void CanceledInsertStoresNothing()
    {
        var token = Token("canceled");
        using (var repo = db.Repository<ApiToken>())
        {
            // Setting Cancel in BeforeInsert drops the entity, so SaveChanges writes nothing and
            // GetById returns null.
            repo.BeforeInsert += (_, e) => e.Cancel = true;
            repo.Insert(token);
            repo.SaveChanges();
        }

        using var read = db.Repository<ApiToken>();
        Assert.Null(read.GetById(token.Id));
    }

    [Fact]
    public void AfterInsertFiresOnceAfterTheSave()
    {
        var calls = 0;
        using var repo = db.Repository<ApiToken>();
        repo.AfterInsert += (_, _) => calls++;
        repo.Insert(Token("after-insert"));
        // Insert alone doesn't raise AfterInsert; it comes with SaveChanges, and a second
        // SaveChanges with nothing pending doesn't raise it again, so the count ends at 1.
        Assert.Equal(0, calls);
        repo.SaveChanges();
        repo.SaveChanges();
        Assert.Equal(1, calls);
    }

    [Fact]
    public void AfterDeleteByPredicateGetsTheDeletedRowsAtOnce()
    {
        var token = Token("deleted");
        using (var repo = db.Repository<ApiToken>()) { repo.Insert(token); repo.SaveChanges(); }

        var seen = new List<string>();
        using var del = db.Repository<ApiToken>();
        // Deleting by predicate runs at once, without SaveChanges, returns the number of rows
        // removed and passes all removed entities to one AfterDelete event.
        del.AfterDelete += (_, e) => seen.AddRange(e.Entities.Select(t => t.Title));
        Assert.Equal(1, del.Delete(t => t.Id == token.Id));
        Assert.Equal(["deleted"], seen);
    }

    [Fact]
    public void GetAllFiltersAndLoadsNavigations()
    {
        using var repo = db.Repository<User>();
        // The second argument names a navigation to load, so Account comes back filled with the
        // seeded account.
        var user = Assert.Single(repo.GetAll(u => u.Id == db.User.Id, u => u.Account));
        Assert.Equal("Acme", user.Account.Name);
    }

    [Fact]
    public void QueryIsSortedAndPaged()
    {
        var prefix = $"page-{Guid.NewGuid():N}-";
        using (var repo = db.Repository<ApiToken>())
        {
            repo.Insert(Enumerable.Range(1, 5).Select(i => Token(prefix + i)));
            repo.SaveChanges();
        }

        using var read = db.Repository<ApiToken>();
        // Page and size are both 2, sorted by title descending: the five titles order as 5, 4, 3,
        // 2, 1, the first page takes 5 and 4, so the second holds 3 and 2, while Total still
        // counts all five matches.
        var page = read.Set().Where(t => t.Title.StartsWith(prefix))
            .ToDTOCollection(new DTOFilterOption(2, 2, new DTOSortOption(nameof(ApiToken.Title), true)));
        Assert.Equal(5, page.Total);
        Assert.Equal([prefix + 3, prefix + 2], page.Data.Select(t => t.Title));
    }

    [Fact]
    public void DeletingAReferencedRowFailsAndKeepsIt()
    {
        var cloud = new CloudAccount { AccountId = db.Account.Id, UserId = db.User.Id, CloudType = CloudProvider.Wasabi, Name = "w", Active = true };
        var cycle = new SyncCycle();
        // The transfer references both the cycle and the cloud account, so the cycle row cannot be
        // removed.
        var transfer = new Transfer { UserId = db.User.Id, SourceCloudAccountId = cloud.Id, DestinationCloudAccountId = cloud.Id, SyncCycleId = cycle.Id };
        using (var ctx = db.Context(null))
        {
            ctx.AddRange(cloud, cycle, transfer);
            ctx.SaveChanges();
        }

        using (var repo = db.Repository<SyncCycle>())
        {
            // The foreign key error from PostgreSQL is expected as a TorraRixException whose
            // message mentions the foreign key, and the cycle stays stored.
            var ex = Assert.ThrowsAny<TorraRixException>(() => repo.Delete(c => c.Id == cycle.Id));
            Assert.Contains("foreign key", ex.Message);
        }

        using var read = db.Repository<SyncCycle>();
        Assert.NotNull(read.GetById(cycle.Id));
    }
}
