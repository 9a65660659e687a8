/*
 * Integration tests for the IDrive service. A class fixture provisions one user with storage once,
 * and most tests reuse its settings, email, bucket and keys. Each test makes its own uniquely
 * named buckets, so the tests don't depend on run order. Bucket tests pair the service with a
 * direct S3 client to check its effects from outside. Two tests build fresh settings and emails so
 * that deleting storage or refusing a request never touches the shared user.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging.Abstractions;
using TorraRix.Error;

namespace TorraRix.Services.Tests;

/// <summary>
/// IDrive e2: the reseller API on the ServiceApis stand-in, S3 on the storage domain it names (moto
/// over HTTPS). Storage provisioning waits 5 s after enabling a region, as the service does.
/// </summary>
public class IDriveTests(IDriveTests.Provisioned user) : IClassFixture<IDriveTests.Provisioned>
{
    /// <summary>
    /// A new service is built per call; tests pass the fixture's Settings so they run against the
    /// same configuration that provisioned the user.
    /// </summary>
    static IIDriveService Service(IDriveSettings settings) => new IDriveService(ServiceApis.NoDatabase, settings, null, NullLoggerFactory.Instance);

    /// <summary>
    /// "b" plus the first 12 hex digits of a GUID gives a 13-character lowercase name starting with
    /// a letter, such as b3f2a9c01d4e7, so it meets S3 naming rules and differs on every call.
    /// </summary>
    static string NewBucket() => "b" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>
    /// Region key OR is later checked to be listed as Oregon; the accented, hyphenated first name
    /// exercises non-ASCII input.
    /// </summary>
    static CreateIDriveStorageRequest Storage(string email, string bucket) => new()
    {
        FirstName = "José-Ann", UserEmail = email, BucketTitle = bucket, RegionName = "OR", DefaultPassword = "Secret-123"
    };

    /// <summary>One IDrive user with storage in one region, provisioned once for the class.</summary>
    public sealed class Provisioned : IAsyncLifetime
    {
        public IDriveSettings Settings { get; } = new();
        /// <summary>
        /// A GUID in the address makes every run provision a new IDrive user.
        /// </summary>
        public string Email { get; } = $"e2{Guid.NewGuid():N}@example.test";
        public string Bucket { get; } = NewBucket();
        public CreateStorageResponse Storage { get; private set; }
        /// <summary>
        /// Authority keeps the host and any non-default port of the endpoint; this is the value
        /// passed as StorageDN when issuing access keys.
        /// </summary>
        public string Domain => new Uri(Storage.Endpoint).Authority;

        /// <summary>
        /// xUnit awaits this before the class's tests run, so Storage is set by the time any test
        /// reads it.
        /// </summary>
        public async Task InitializeAsync() => Storage = await Service(Settings).CreateStorageAsync(IDriveTests.Storage(Email, Bucket));
        /// <summary>
        /// Nothing is torn down; the provisioned user and bucket stay on the endpoint.
        /// </summary>
        public Task DisposeAsync() => Task.CompletedTask;
    }

    [Fact]
    public async Task StorageMakesUserRegionKeyAndBucketThenReusesTheRegion()
    {
        var service = Service(user.Settings);
        Assert.Equal(ServiceApis.MotoTls, user.Storage.Endpoint);
        Assert.Contains("Oregon", (await service.GetRegionsAsync()).Where(r => r.RegionKey == "OR").Select(r => r.RegionName));

        // The same user asks for more storage in the region it has: no new user, same domain.
        var second = NewBucket();
        // Same email and region as the fixture, so the service should reuse the existing region
        // instead of making a user.
        var more = await service.CreateStorageAsync(Storage(user.Email, second));
        Assert.Equal(user.Storage.Endpoint, more.Endpoint);
        // Reuse of the region still issues a fresh key pair.
        Assert.NotEqual(user.Storage.AccessKey, more.AccessKey);
        // Listing with the new key shows the fixture's bucket too, proving both keys reach the
        // same account.
        var buckets = await service.ListBucketsAsync(new IDriveBucketOperationRequest { AccessKey = more.AccessKey, SecretKey = more.SecretKey, ServiceUrl = more.Endpoint });
        Assert.Contains(user.Bucket, buckets.Select(b => b.BucketTitle));
        Assert.Contains(second, buckets.Select(b => b.s3BucketName));
    }

    [Fact]
    public async Task BucketPolicyVersioningEncryptionStatusAndDelete()
    {
        var service = Service(user.Settings);
        var bucket = NewBucket();
        var (key, secret, url) = (user.Storage.AccessKey, user.Storage.SecretKey, user.Storage.Endpoint);
        // Only this request names the key AccessKeyID; the other bucket requests use AccessKey.
        await service.CreateBucketAsync(new CreateIDriveBucketRequest { AccessKeyID = key, SecretKey = secret, ServiceUrl = url, BucketName = bucket });

        await service.PutBucketPolicyAsync(new IDrivePutBucketPolicyRequest { AccessKey = key, SecretKey = secret, ServiceUrl = url, BucketName = bucket, IsPublic = true });
        // ForcePathStyle puts the bucket in the URL path, so no per-bucket host name has to
        // resolve on the local endpoint.
        using var s3 = new AmazonS3Client(key, secret, new AmazonS3Config { ServiceURL = url, ForcePathStyle = true });
        // A public policy is recognised by its resource ARN covering every object in the bucket.
        Assert.Contains($"arn:aws:s3:::{bucket}/*", (await s3.GetBucketPolicyAsync(new GetBucketPolicyRequest { BucketName = bucket })).Policy);
        await service.BucketVersioningEnabledAsync(new IDriveBucketVersioningRequest { AccessKey = key, SecretKey = secret, ServiceUrl = url, BucketName = bucket, VersioningEnabled = true });
        await service.BucketEncryptionEnabledAsync(new IDriveBucketEncryptionRequest { AccessKey = key, SecretKey = secret, ServiceUrl = url, BucketName = bucket, EncryptionEnabled = true });
        var status = await service.GetBucketStatusAsync(new IDriveBucketStatusRequest { AccessKey = key, SecretKey = secret, ServiceUrl = url, BucketName = bucket });
        // Object lock is never requested, so it must read back false.
        Assert.Equal((true, true, false), (status.VersioningEnabled, status.EncryptionEnabled, status.ObjectLockEnabled));

        await service.BucketVersioningEnabledAsync(new IDriveBucketVersioningRequest { AccessKey = key, SecretKey = secret, ServiceUrl = url, BucketName = bucket, VersioningEnabled = false });
        await service.BucketEncryptionEnabledAsync(new IDriveBucketEncryptionRequest { AccessKey = key, SecretKey = secret, ServiceUrl = url, BucketName = bucket, EncryptionEnabled = false });
        status = await service.GetBucketStatusAsync(new IDriveBucketStatusRequest { AccessKey = key, SecretKey = secret, ServiceUrl = url, BucketName = bucket });
        Assert.Equal((false, false), (status.VersioningEnabled, status.EncryptionEnabled));

        // This request identifies the bucket by BucketTitle and is reused for info, delete and
        // list.
        var request = new IDriveBucketOperationRequest { AccessKey = key, SecretKey = secret, ServiceUrl = url, BucketTitle = bucket };
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = "a.txt", ContentBody = "hello" });
        var info = await service.GetBucketInfoAsync(request);
        // "hello" is 5 bytes, so one object gives ObjectCount 1 and UsedSpaceSize 5.
        Assert.Equal((1L, 5m), (info.ObjectCount, info.UsedSpaceSize));
        // A bucket that still holds an object must be refused; it is deleted only after the object
        // goes.
        await Assert.ThrowsAsync<TorraRixValidationException>(() => service.DeleteBucketAsync(request));

        await s3.DeleteObjectAsync(bucket, "a.txt");
        await service.DeleteBucketAsync(request);
        Assert.DoesNotContain(bucket, (await service.ListBucketsAsync(request)).Select(b => b.BucketTitle));
    }

    [Fact]
    public async Task BucketInfoCountsEveryListingPage()
    {
        var service = Service(user.Settings);
        var bucket = NewBucket();
        var (key, secret, url) = (user.Storage.AccessKey, user.Storage.SecretKey, user.Storage.Endpoint);
        await service.CreateBucketAsync(new CreateIDriveBucketRequest { AccessKeyID = key, SecretKey = secret, ServiceUrl = url, BucketName = bucket });
        using var s3 = new AmazonS3Client(key, secret, new AmazonS3Config { ServiceURL = url, ForcePathStyle = true });
        // One more object than a listing page holds.
        await Parallel.ForEachAsync(Enumerable.Range(0, 1001), new ParallelOptions { MaxDegreeOfParallelism = 16 },
            async (i, ct) => await s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = $"o{i}", ContentBody = "x" }, ct));

        // The service has to follow continuation across listing pages: 1001 one-byte objects give
        // 1001 and 1001, while stopping after a first page of 1000 would give 1000.
        var info = await service.GetBucketInfoAsync(new IDriveBucketOperationRequest { AccessKey = key, SecretKey = secret, ServiceUrl = url, BucketTitle = bucket });
        Assert.Equal((1001L, 1001m), (info.ObjectCount, info.UsedSpaceSize));
    }

    [Fact]
    public async Task AccessKeysAreIssuedAndRemovedAndAnUnknownKeyIsAnApiError()
    {
        var service = Service(user.Settings);
        // The key is scoped to the fixture's bucket and located by the storage domain.
        var created = await service.CreateAccessKeyAsync(new CreateIDriveAccessKeyRequest { Email = user.Email, Name = "reader", Permission = 0, StorageDN = user.Domain, Buckets = [user.Bucket] });
        Assert.False(string.IsNullOrEmpty(created.Data.SecretKey));

        await service.DeleteAccessKeyAsync(new RemoveIDriveAccessKeyRequest { Email = user.Email, AccessKey = created.Data.AccessKey });

        // Deleting the same key twice must fail; the provider's message is carried in
        // InnerException.
        var ex = await Assert.ThrowsAsync<TorraRixValidationException>(() =>
            service.DeleteAccessKeyAsync(new RemoveIDriveAccessKeyRequest { Email = user.Email, AccessKey = created.Data.AccessKey }));
        Assert.Contains("Access key not found", ex.InnerException.Message);
    }

    [Fact]
    public async Task UsageHasOneRowPerDayOfTheUser()
    {
        // UTC date, so the expected row matches a day computed on the same clock as the request
        // range.
        var today = DateTime.UtcNow.Date;
        var usage = await Service(user.Settings).GetStorageUsage(new IDriveStorageUsageRequest
        {
            Email = user.Email, DateFrom = today.AddDays(-7).ToString("yyyy-MM-dd"), DateTo = today.ToString("yyyy-MM-dd")
        });
        // The range spans eight days, but the user only exists from this run, so exactly today's
        // row is expected.
        Assert.Equal([today.ToString("yyyy-MM-dd")], usage.UsageStates.Select(u => u.Date));
    }

    [Fact]
    public async Task DeletedStorageTakesTheRegionAndItsKeys()
    {
        // Own settings and user, so deleting storage here cannot remove the fixture's region.
        var settings = new IDriveSettings();
        var service = Service(settings);
        var email = $"gone{Guid.NewGuid():N}@example.test";
        var storage = await service.CreateStorageAsync(Storage(email, NewBucket()));
        var domain = new Uri(storage.Endpoint).Authority;

        // EndPoint takes the domain alone, not the full endpoint URL.
        await service.DeleteStorageAsync(new DeleteStorageRequest { UserEmail = email, EndPoint = domain });

        // With the region gone, issuing a key on that domain has nothing to attach to.
        var ex = await Assert.ThrowsAsync<TorraRixValidationException>(() =>
            service.CreateAccessKeyAsync(new CreateIDriveAccessKeyRequest { Email = email, Name = "again", Permission = 2, StorageDN = domain }));
        Assert.Contains("No region", ex.InnerException.Message);
    }

    [Fact]
    public async Task InvalidBucketNameIsRefusedBeforeAnyUserIsMade()
    {
        var settings = new IDriveSettings();
        var email = $"bad{Guid.NewGuid():N}@example.test";

        // Uppercase letters and an underscore make the name invalid before any provisioning call.
        var ex = await Assert.ThrowsAsync<TorraRixValidationException>(() => Service(settings).CreateStorageAsync(Storage(email, "Not_A_Bucket")));

        Assert.Equal("Invalid bucket name", ex.InnerException.Message);
        // A usage lookup for the email returns an HTTP 400, showing no user was created by the
        // refused request.
        var usage = await Assert.ThrowsAsync<TorraRixValidationException>(() => Service(settings).GetStorageUsage(new IDriveStorageUsageRequest { Email = email, DateFrom = "2025-01-01", DateTo = "2025-01-02" }));
        Assert.Contains("400", usage.InnerException.Message);
    }
}
