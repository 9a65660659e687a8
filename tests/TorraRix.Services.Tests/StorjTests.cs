/*
 * Runs the Storj service against the HTTP API at ServiceApis.Url, then checks its buckets directly
 * through the S3 endpoint and keys the service hands back. xUnit constructs the class anew for
 * each test, so every test has its own email and never meets storage made by another test. Each
 * test calls CreateStorageAsync before any bucket call. After DeleteStorageAsync, ListBucketsAsync
 * throws.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging.Abstractions;
using TorraRix.Error;

namespace TorraRix.Services.Tests;

/// <summary>Storj: its API on the ServiceApis stand-in, buckets on moto behind it.</summary>
public class StorjTests
{
    readonly IStorjService service = new StorjService(ServiceApis.NoDatabase, new StorjSettings(), null, NullLoggerFactory.Instance);
    /// <summary>
    /// The random part keeps parallel tests and repeated runs apart on the shared API.
    /// </summary>
    readonly string email = $"sj{Guid.NewGuid():N}@example.test";

    [Fact]
    public async Task StorageIsCreatedOnceAndDeleted()
    {
        var storage = await service.CreateStorageAsync(new CreateStorageRequest { UserEmail = email, BucketTitle = "first" });
        // The storage's endpoint is the plain-HTTP address in ServiceApis.Moto, not the TLS one.
        Assert.Equal(ServiceApis.Moto, storage.Endpoint);
        Assert.Equal(["first"], (await service.ListBucketsAsync(email)).Select(b => b.BucketTitle));

        var again = await Assert.ThrowsAsync<TorraRixValidationException>(() => service.CreateStorageAsync(new CreateStorageRequest { UserEmail = email, BucketTitle = "second" }));
        // The API's refusal comes wrapped: its text is on the inner exception, not on the
        // TorraRixValidationException itself.
        Assert.Contains("already exists", again.InnerException.Message);

        await service.DeleteStorageAsync(email);
        await Assert.ThrowsAsync<TorraRixValidationException>(() => service.ListBucketsAsync(email));
    }

    [Fact]
    public async Task BucketsAreCreatedMeasuredAndDeletedWhenEmpty()
    {
        var storage = await service.CreateStorageAsync(new CreateStorageRequest { UserEmail = email, BucketTitle = "photos" });
        await service.CreateBucketAsync(new CreateBucketRequest { UserEmail = email, BucketTitle = "docs" });
        var buckets = await service.ListBucketsAsync(email);
        // Order() sorts the titles, so the check doesn't depend on the order in which the API
        // lists buckets.
        Assert.Equal(["docs", "photos"], buckets.Select(b => b.BucketTitle).Order());
        // ForcePathStyle puts the bucket in the URL path instead of the host name, which an
        // endpoint on a bare IP address needs. The object goes to the bucket's s3BucketName, not
        // to its title.
        using (var s3 = new AmazonS3Client(storage.AccessKey, storage.SecretKey, new AmazonS3Config { ServiceURL = storage.Endpoint, ForcePathStyle = true }))
            await s3.PutObjectAsync(new PutObjectRequest { BucketName = buckets.Single(b => b.BucketTitle == "photos").s3BucketName, Key = "p.jpg", ContentBody = "1234567" });

        var info = await service.GetCloudAccountInfoAsync(email);
        // "1234567" is seven bytes, so one object of size 7 gives (1, 7), while docs stays at zero
        // objects.
        Assert.Equal((1L, 7m), (info.TotalObjectCount, info.TotalUsedSpaceSize));
        Assert.Equal(0, info.BucketsInfo.Single(b => b.BucketName == "docs").ObjectCount);

        var full = await Assert.ThrowsAsync<TorraRixValidationException>(() => service.DeleteBucketAsync(email, "photos"));
        Assert.Contains("not empty", full.InnerException.Message);
        await service.DeleteBucketAsync(email, "docs");
        Assert.Equal(["photos"], (await service.ListBucketsAsync(email)).Select(b => b.BucketTitle));
    }

    [Fact]
    public async Task InvalidBucketNameIsRefusedBeforeTheApi()
    {
        await service.CreateStorageAsync(new CreateStorageRequest { UserEmail = email, BucketTitle = "main" });

        // The title has upper case and an underscore, both outside S3 bucket naming. The list that
        // follows shows no bucket was made.
        var ex = await Assert.ThrowsAsync<TorraRixValidationException>(() => service.CreateBucketAsync(new CreateBucketRequest { UserEmail = email, BucketTitle = "Bad_Name" }));

        Assert.Equal("Invalid bucket name", ex.InnerException.Message);
        Assert.Equal(["main"], (await service.ListBucketsAsync(email)).Select(b => b.BucketTitle));
    }
}
