/*
 * Two test classes. The first builds contexts from three connection strings, without connecting,
 * and checks which EF Core provider MainContextFactory picks. The second runs MainContext on the
 * shared PostgreSQL fixture and checks stored dates, updates, hard and soft deletes and the audit
 * rows. Audits are written only when the context acts for a security profile; the fixture's
 * repositories act for its seeded user, while Context(null) acts for nobody.
 */
using Microsoft.EntityFrameworkCore;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;

namespace TorraRix.DataAccess.Tests;

public class MainContextFactoryTests
{
    /// <summary>
    /// A Host key, or neither Host nor Server, selects PostgreSQL; a Server key selects SQL Server.
    /// </summary>
    [Theory]
    [InlineData("Host=127.0.0.1;Port=5432;Database=d;Username=u;Password=p", "Npgsql.EntityFrameworkCore.PostgreSQL")]
    [InlineData("Database=d;Username=u;Password=p", "Npgsql.EntityFrameworkCore.PostgreSQL")]
    [InlineData("Server=127.0.0.1;Database=d;User Id=u;Password=p", "Microsoft.EntityFrameworkCore.SqlServer")]
    public void ConnectionStringChoosesTheServer(string connectionString, string provider)
    {
        using var ctx = new MainContext(MainContextFactory.CreateContextOptions(connectionString).Options);
        Assert.Equal(provider, ctx.Database.ProviderName);
    }
}

public class MainContextTests(TestDatabase db) : IClassFixture<TestDatabase>
{
    /// <summary>
    /// A fixed expiry with no time zone kind and whole seconds, so the read-back value can be
    /// compared exactly.
    /// </summary>
    ApiToken Token(string title) => new() { Title = title, Token = Guid.NewGuid().ToString("N"), ExpirationDate = new DateTime(2031, 5, 6, 7, 8, 9) };

    Account NewAccount(string name) => new() { Name = name, CreateDate = DateTime.UtcNow, SkipBillingDate = new DateTime(2030, 1, 1), Active = true };

    [Fact]
    public void InsertedRowIsReadBackWithItsDate()
    {
        var token = Token("insert");
        using (var repo = db.Repository<ApiToken>()) { repo.Insert(token); repo.SaveChanges(); }

        using var read = db.Repository<ApiToken>();
        var got = read.GetById(token.Id);
        Assert.Equal(token.Token, got.Token);
        // The date must survive the round trip through PostgreSQL unchanged.
        Assert.Equal(new DateTime(2031, 5, 6, 7, 8, 9), got.ExpirationDate);
    }

    [Fact]
    public void UpdateChangesTheStoredRow()
    {
        var token = Token("before");
        using (var repo = db.Repository<ApiToken>()) { repo.Insert(token); repo.SaveChanges(); }
        token.Title = "after";
        using (var repo = db.Repository<ApiToken>()) { repo.Update(token); repo.SaveChanges(); }

        using var read = db.Repository<ApiToken>();
        Assert.Equal("after", read.GetById(token.Id).Title);
    }

    [Fact]
    public void HardDeleteRemovesOnlyTheMatchingRows()
    {
        var gone = Token("gone");
        var kept = Token("kept");
        // An id that matches no row, so the second Delete is expected to return 0.
        var none = Guid.NewGuid();
        using (var repo = db.Repository<ApiToken>()) { repo.Insert(gone, kept); repo.SaveChanges(); }

        using (var repo = db.Repository<ApiToken>())
        {
            // Deleting by predicate removes rows at once and returns their count, with no
            // SaveChanges.
            Assert.Equal(1, repo.Delete(t => t.Id == gone.Id));
            Assert.Equal(0, repo.Delete(t => t.Id == none));
        }

        using var read = db.Repository<ApiToken>();
        Assert.Null(read.GetById(gone.Id));
        Assert.NotNull(read.GetById(kept.Id));
    }

    [Fact]
    public void AuditableInsertAndUpdateAreAuditedForTheProfileUser()
    {
        var account = NewAccount("audited");
        using (var repo = db.Repository<Account>())
        {
            repo.Insert(account);
            repo.SaveChanges();
            account.Name = "audited-renamed";
            repo.Update(account);
            repo.SaveChanges();
        }

        using var ctx = db.Context(null);
        // Ordering by Operation puts Created before Modified, the order the assertion expects.
        var audits = ctx.Audits.Where(a => a.EntityId == account.Id).OrderBy(a => a.Operation).ToList();
        Assert.Equal([AuditOperation.Created, AuditOperation.Modified], audits.Select(a => a.Operation));
        Assert.All(audits, a => Assert.Equal(db.User.Id, a.UserId));
        // The Modified audit's Value holds the entity after the change, so it contains the new
        // name.
        Assert.Contains("audited-renamed", audits[1].Value);
    }

    [Fact]
    public void SoftDeleteKeepsTheRowAndIsAuditedAsDeletion()
    {
        // A CloudAccount delete is soft: the row stays with Deleted set, and the audit records it
        // as a deletion.
        var cloud = new CloudAccount { AccountId = db.Account.Id, UserId = db.User.Id, CloudType = CloudProvider.AWS, Name = "s3", StorageTier = StorageTier.Global, Active = true };
        using (var repo = db.Repository<CloudAccount>())
        {
            repo.Insert(cloud);
            repo.SaveChanges();
            repo.Delete(cloud);
            repo.SaveChanges();
        }

        using var ctx = db.Context(null);
        Assert.True(ctx.CloudAccounts.Single(c => c.Id == cloud.Id).Deleted);
        // One Created and one Deleted audit are expected, with no Modified row for the soft
        // delete.
        Assert.Equal([AuditOperation.Created, AuditOperation.Deleted],
            ctx.Audits.Where(a => a.EntityId == cloud.Id).OrderBy(a => a.Operation).Select(a => a.Operation).ToList());
    }

    [Fact]
    public void ContextWithoutProfileWritesNoAudit()
    {
        var account = NewAccount("unaudited");
        // Context(null) has no profile, so saving through it adds the row without any audit.
        using (var ctx = db.Context(null)) { ctx.Accounts.Add(account); ctx.SaveChanges(); }

        using var read = db.Context(null);
        Assert.True(read.Accounts.Any(a => a.Id == account.Id));
        Assert.False(read.Audits.Any(a => a.EntityId == account.Id));
    }
}
