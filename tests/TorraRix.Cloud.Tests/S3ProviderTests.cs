/*
 * Runs each S3-compatible provider that the factory builds through the shared ProviderJobs run
 * against local moto endpoints, then checks single behaviours one at a time. These are a
 * signature-checked download, a folder move cancelled midway, an empty upload, cleanup of a
 * multipart upload cancelled late, an empty account and empty folders, the access-log change feed,
 * and not-found errors. Each test that writes objects first makes a fresh, randomly named bucket,
 * so no test sees another's objects. Providers come from Create, so every test gets a new instance
 * with no shared provider state.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using TorraRix.Cloud.Providers;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;

namespace TorraRix.Cloud.Tests;

/// <summary>
/// The S3-speaking providers as the factory builds them, against moto (.ci/start-moto.sh):
/// AWS through AWS_ENDPOINT_URL_S3, Wasabi through WASABI_URL, generic S3, Cloudflare (over TLS)
/// and Atomosphere through the account's ServiceUrl.
/// </summary>
public class S3ProviderTests
{
    /// <summary>
    /// The callback handed to the factory finishes at once and the logger factory discards
    /// everything, so no test depends on either.
    /// </summary>
    private static ICloudProviderTransferService Create(CloudProvider type) =>
        ((ICloudProviderTransferFactory)new CloudProviderFactory()).CreateProvider(type, _ => Task.CompletedTask, NullLoggerFactory.Instance);

    [Fact]
    public async Task Aws_jobs()
    {
        // The AWS and Wasabi accounts are built without a serviceUrl, unlike the GenericS3,
        // Cloudflare and Atomosphere ones, so these two cases show that the provider finds the
        // moto endpoint without one in the account.
        var bucket = await LocalHosts.NewBucketAsync(LocalHosts.Moto);
        await ProviderJobs.RunAsync(Create(CloudProvider.AWS), LocalHosts.Account(CloudProvider.AWS), bucket);
    }

    [Fact]
    public async Task Wasabi_jobs()
    {
        var bucket = await LocalHosts.NewBucketAsync(LocalHosts.Moto);
        await ProviderJobs.RunAsync(Create(CloudProvider.Wasabi), LocalHosts.Account(CloudProvider.Wasabi), bucket);
    }

    [Fact]
    public async Task GenericS3_jobs()
    {
        var bucket = await LocalHosts.NewBucketAsync(LocalHosts.Moto);
        await ProviderJobs.RunAsync(Create(CloudProvider.GenericS3), LocalHosts.Account(CloudProvider.GenericS3, serviceUrl: LocalHosts.Moto), bucket);
    }

    [Fact]
    public async Task Cloudflare_jobs_over_tls()
    {
        // The bucket is made on the TLS endpoint and the account points at that same endpoint, so
        // the provider reaches the server that holds the bucket.
        var bucket = await LocalHosts.NewBucketAsync(LocalHosts.MotoTls);
        await ProviderJobs.RunAsync(Create(CloudProvider.Cloudflare), LocalHosts.Account(CloudProvider.Cloudflare, serviceUrl: LocalHosts.MotoTls), bucket);
    }

    [Fact]
    public async Task GenericS3_download_passes_a_signature_check()
    {
        // MotoAuth gives the URL and credentials of an endpoint that checks request signatures, so
        // a download signed with wrong keys would fail here rather than pass silently.
        var (url, key, secret) = LocalHosts.MotoAuth;
        // A "N"-format Guid is 32 lower-case hex digits, so the name is "t" plus 20 of them, 21
        // characters in all: unique per run, starting with a letter and within S3's bucket-name
        // rules.
        var bucket = "t" + Guid.NewGuid().ToString("N")[..20];
        // ForcePathStyle puts the bucket in the URL path rather than in the host name, which a
        // local endpoint could not resolve.
        using var s3 = new Amazon.S3.AmazonS3Client(key, secret, new Amazon.S3.AmazonS3Config { ServiceURL = url, ForcePathStyle = true });
        await s3.PutBucketAsync(bucket);
        await s3.PutObjectAsync(new Amazon.S3.Model.PutObjectRequest { BucketName = bucket, Key = "a.txt", ContentBody = "signed" });

        var downloaded = new MemoryStream();
        // The account carries the same key, secret and URL that created the object, so success
        // proves the provider signed with them.
        await Create(CloudProvider.GenericS3).DownloadObjectAsync(LocalHosts.Account(CloudProvider.GenericS3, key, secret, url), bucket, "a.txt", downloaded, ProviderJobs.Options);
        Assert.Equal("signed", Encoding.UTF8.GetString(downloaded.ToArray()));
    }

    [Fact]
    public async Task Atomosphere_jobs()
    {
        var bucket = await LocalHosts.NewBucketAsync(LocalHosts.Moto);
        await ProviderJobs.RunAsync(Create(CloudProvider.Atomosphere), LocalHosts.Account(CloudProvider.Atomosphere, serviceUrl: LocalHosts.Moto), bucket);
    }

    [Fact]
    public async Task Cancelled_folder_move_loses_no_object()
    {
        var provider = Create(CloudProvider.AWS);
        var bucket = await LocalHosts.NewBucketAsync(LocalHosts.Moto);
        var account = LocalHosts.Account(CloudProvider.AWS);
        var names = new[] { "1.txt", "2.txt", "3.txt", "4.txt" };
        foreach (var name in names)
            await provider.UploadObjectAsync(account, bucket, "src/" + name, new MemoryStream(new byte[1000]), ProviderJobs.Options, name: name);

        // A move reports half of each object's bytes for its copy and half for its delete, so past
        // 2000 bytes the first source is gone; the user cancels there.
        using var cancel = new CancellationTokenSource();
        // A 5 MiB chunk is far above each 1000-byte object, so every object moves in one piece.
        // One file and one chunk at a time make progress grow object by object, which is what
        // makes the cancel point predictable.
        var options = new TransferOptions { ChunkSize = 5 * 1024 * 1024, RetryCount = 1, ConcurrentChunks = 1, ConcurrentFiles = 1 };
        // The cancellation may surface as any exception type, so only the fact that one is thrown
        // is checked.
        await Assert.ThrowsAnyAsync<Exception>(() => provider.MoveObjectAsync(account, bucket, "src/", bucket, "dst/", options, cancel.Token,
            new OnReport(p => { if (p.Bytes > 2000) cancel.Cancel(); })));

        // Names are gathered from both prefixes. An object counts as lost only if it is in
        // neither, so one that was copied but not yet deleted, and so sits in both, still passes.
        var left = (await provider.GetStorageObjects(account, bucket, "src/")).Data.Select(o => o.Name)
            .Concat((await provider.GetStorageObjects(account, bucket, "dst/")).Data.Select(o => o.Name));
        Assert.All(names, name => Assert.Contains(name, left));
    }

    [Fact]
    public async Task Cloudflare_uploads_an_empty_file()
    {
        var bucket = await LocalHosts.NewBucketAsync(LocalHosts.MotoTls);
        // A zero-length stream is uploaded, and the returned metadata must report a size of 0.
        var meta = await Create(CloudProvider.Cloudflare).UploadObjectAsync(LocalHosts.Account(CloudProvider.Cloudflare, serviceUrl: LocalHosts.MotoTls),
            bucket, "empty.txt", new MemoryStream(), ProviderJobs.Options, name: "empty.txt");
        Assert.Equal(0, meta.Size);
    }

    [Theory]
    [InlineData(CloudProvider.AWS)]
    [InlineData(CloudProvider.Cloudflare)]
    public async Task Upload_cancelled_after_its_last_part_is_aborted(CloudProvider type)
    {
        var url = type == CloudProvider.Cloudflare ? LocalHosts.MotoTls : LocalHosts.Moto;
        var bucket = await LocalHosts.NewBucketAsync(url);
        // That is 6,291,456 bytes. The cancel fires only when Transfering progress equals exactly
        // this count, after every byte has been sent, so the upload is cancelled at its latest
        // point.
        var data = new byte[6 * 1024 * 1024];
        using var cancel = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<Exception>(() => Create(type).UploadObjectAsync(LocalHosts.Account(type, serviceUrl: url),
            bucket, "big.bin", new MemoryStream(data), ProviderJobs.Options, cancel.Token,
            new OnReport(p => { if (p.Status == TransferProgressStatus.Transfering && p.Bytes == data.Length) cancel.Cancel(); })));

        // A separate SDK client lists open multipart uploads in the bucket. None may remain, which
        // means the provider aborted the upload it began. The ?? [] treats a null list as empty.
        using var s3 = new Amazon.S3.AmazonS3Client("test", "test", new Amazon.S3.AmazonS3Config { ServiceURL = url, ForcePathStyle = true });
        Assert.Empty((await s3.ListMultipartUploadsAsync(bucket)).MultipartUploads ?? []);
    }

    /// <summary>
    /// This class wraps a lambda as an IProgress. Unlike Progress&lt;T&gt;, it calls the lambda at
    /// once on the reporting thread, so a test can cancel at the exact report it sees.
    /// </summary>
    private sealed class OnReport(Action<ITransferProgress> report) : IProgress<ITransferProgress>
    {
        public void Report(ITransferProgress value) => report(value);
    }

    [Fact]
    public async Task Empty_account_and_empty_folder()
    {
        var provider = Create(CloudProvider.AWS);
        // The access key from EmptyMotoAccessKeyAsync belongs to an account the test expects to
        // hold no buckets, and GetStorages must return an empty result for it rather than fail.
        Assert.Empty(await provider.GetStorages(LocalHosts.Account(CloudProvider.AWS, accessKey: await LocalHosts.EmptyMotoAccessKeyAsync()), false, false));

        var bucket = await LocalHosts.NewBucketAsync(LocalHosts.Moto);
        var account = LocalHosts.Account(CloudProvider.AWS);
        // The folder "empty" holds nothing beneath it. Copying and moving it must still work: the
        // root afterwards lists "empty" and "moved" but not "copy", so the move removed its
        // source.
        await provider.CreateFolderAsync(account, bucket, "", "empty");
        await provider.CopyObjectAsync(account, bucket, "empty/", bucket, "copy/", ProviderJobs.Options);
        await provider.MoveObjectAsync(account, bucket, "copy/", bucket, "moved/", ProviderJobs.Options);
        Assert.Equal(new[] { "empty", "moved" }, (await provider.GetStorageObjects(account, bucket, "")).Data.Select(o => o.Name).OrderBy(n => n));
        // Copying a prefix that does not exist wraps TorraRixNotFoundException inside a
        // TorraRixException, whereas GetObjectMetadata below throws the not-found exception
        // directly.
        var ex = await Assert.ThrowsAsync<TorraRixException>(() => provider.CopyObjectAsync(account, bucket, "none/", bucket, "x/", ProviderJobs.Options));
        Assert.IsType<TorraRixNotFoundException>(ex.InnerException);
    }

    [Fact]
    public async Task Aws_change_feed_reads_access_logs()
    {
        var bucket = await LocalHosts.NewBucketAsync(LocalHosts.Moto);
        var account = LocalHosts.Account(CloudProvider.AWS);
        var aws = (ICloudProviderLoggingService)Create(CloudProvider.AWS);
        var provider = (ICloudProviderTransferService)aws;

        // Logging is switched on for the bucket before the log object is written, and the state
        // must read back as enabled.
        await aws.EnbaleStorageLogging(account, bucket, true);
        Assert.True(await aws.IsStorageLoggingEnabled(account, bucket));

        // S3 delivers access logs into the logging bucket; moto's own are of another layout, so
        // the test writes one the way S3 does.
        var log = string.Join("\n",
            $"owner {bucket} [06/Feb/2026:00:00:38 +0000] 192.0.2.3 arn req1 REST.PUT.OBJECT docs/new.txt \"PUT /{bucket}/docs/new.txt HTTP/1.1\" 200 - - 12 70 10 \"-\" \"ua\" -",
            $"owner {bucket} [06/Feb/2026:00:01:38 +0000] 192.0.2.3 arn req2 REST.DELETE.OBJECT docs/old.txt \"DELETE /{bucket}/docs/old.txt HTTP/1.1\" 204 - - - 10 - \"-\" \"ua\" -",
            $"owner {bucket} [06/Feb/2026:00:02:38 +0000] 192.0.2.3 arn req3 REST.GET.OBJECT docs/new.txt \"GET /{bucket}/docs/new.txt HTTP/1.1\" 200 - 12 12 10 \"-\" \"ua\" -",
            $"owner {bucket} [06/Feb/2026:00:03:38 +0000] 192.0.2.3 arn req4 REST.PUT.OBJECT docs/gone.txt \"PUT /{bucket}/docs/gone.txt HTTP/1.1\" 200 - - 5 70 10 \"-\" \"ua\" -",
            $"owner {bucket} [06/Feb/2026:00:04:38 +0000] 192.0.2.3 arn req5 REST.DELETE.OBJECT docs/gone.txt \"DELETE /{bucket}/docs/gone.txt HTTP/1.1\" 204 - - - 10 - \"-\" \"ua\" -");
        // The log object goes into the bucket that GetLoggingStorageName names for this bucket,
        // under a name that later calls must report in LogFiles. A trailing newline ends the last
        // record.
        var logBucket = aws.GetLoggingStorageName(bucket);
        await provider.UploadObjectAsync(account, logBucket, "wcsm2026-02-06-00-05-00", new MemoryStream(Encoding.UTF8.GetBytes(log + "\n")), ProviderJobs.Options);

        // There is one change per key, and the last operation wins. gone.txt was put with 5 bytes
        // and then deleted, so it is a Delete of size 0. new.txt takes its 12 from the object-size
        // field of its PUT, and the later GET adds nothing. old.txt is only deleted.
        var changes = await aws.GetStorageChanges(account, bucket);
        Assert.Equal(new[] { ("docs/gone.txt", 0L, ObjectChangeType.Delete), ("docs/new.txt", 12L, ObjectChangeType.Insert), ("docs/old.txt", 0L, ObjectChangeType.Delete) },
            changes.Changes.Select(c => (c.Key, c.Size, c.Type)).OrderBy(c => c.Key));
        // Filtering by Insert leaves only new.txt.
        Assert.Equal(new[] { "docs/new.txt" }, (await aws.GetStorageChanges(account, bucket, changeType: ObjectChangeType.Insert)).Changes.Select(c => c.Key));
        Assert.Contains("wcsm2026-02-06-00-05-00", changes.LogFiles);

        // Once its log files are marked processed, a log file no longer appears in later change
        // reads.
        await aws.SetStorageChangesAsProcessed(account, bucket, changes.LogFiles);
        Assert.DoesNotContain("wcsm2026-02-06-00-05-00", (await aws.GetStorageChanges(account, bucket)).LogFiles);
    }

    [Fact]
    public async Task Missing_object_is_not_found()
    {
        var bucket = await LocalHosts.NewBucketAsync(LocalHosts.Moto);
        var provider = Create(CloudProvider.AWS);
        // Looking up the metadata of an absent object throws TorraRixNotFoundException itself, not
        // wrapped in another exception.
        await Assert.ThrowsAsync<TorraRixNotFoundException>(() =>
            provider.GetObjectMetadata(LocalHosts.Account(CloudProvider.AWS), bucket, "missing.txt"));
    }

    [Fact]
    public async Task Missing_bucket_is_refused()
    {
        var provider = Create(CloudProvider.GenericS3);
        // ThrowsAnyAsync also accepts subclasses of TorraRixException. ToString includes the
        // messages of inner exceptions, so "bucket" may appear at any level.
        var ex = await Assert.ThrowsAnyAsync<TorraRixException>(() =>
            provider.GetStorageObjects(LocalHosts.Account(CloudProvider.GenericS3, serviceUrl: LocalHosts.Moto), "no-such-bucket-" + Guid.NewGuid().ToString("N")[..8], ""));
        Assert.Contains("bucket", ex.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}
