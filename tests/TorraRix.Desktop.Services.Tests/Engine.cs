using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TorraRix.Cloud;
using TorraRix.Cloud.Transfer;
using TorraRix.Desktop.Services.Core;
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;

// LiteDB 5.0's shared BsonMapper builds its type maps without a lock, so two state stores
// opened at the same moment can fail; the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorraRix.Desktop.Services.Tests;

/// <summary>
/// A drive or backup as the agent builds it: the factories with 003's CloudProviderFactory, the
/// LocalHttp provider on the Fastr server stand-in (.ci/start-fastr.sh; by hand: FASTR_STUB_URL_A
/// and FASTR_STUB_ROOT_A, the root holding a bucket "bucket"), a temp folder and a temp state store.
/// Each test works under its own prefix in the bucket.
/// </summary>
internal sealed class Engine : IDisposable
{
    public static readonly string Url = Env("FASTR_STUB_URL_A", "http://127.0.0.1:5081");
    public static readonly string Root = Env("FASTR_STUB_ROOT_A", Path.Combine(Path.GetTempPath(), "fastr-a"));
    public const string Bucket = "bucket";
    public static readonly ILoggerFactory Logs = NullLoggerFactory.Instance;

    public Engine()
    {
        Prefix = "t" + Guid.NewGuid().ToString("N")[..12];
        Temp = Directory.CreateTempSubdirectory("desktop-services-").FullName;
        Local = Directory.CreateDirectory(Path.Combine(Temp, "local")).FullName;
        Cloud = Directory.CreateDirectory(Path.Combine(Root, Bucket, Prefix)).FullName;
    }

    public string Prefix { get; }
    public string Temp { get; }
    /// <summary>The watched local folder.</summary>
    public string Local { get; }
    /// <summary>Where the stand-in keeps this test's objects.</summary>
    public string Cloud { get; }
    public string StatePath => Path.Combine(Temp, "state");

    private static string Env(string name, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    private CloudAccount Account() => new()
    {
        Id = Guid.NewGuid(), AccountId = Guid.NewGuid(), UserId = Guid.NewGuid(),
        CloudType = CloudProvider.LocalHttp, Name = "fastr", ServiceUrl = Url, Active = true
    };

    // Callers must set the workers and the cache size themselves.
    private static TransferOptions Options() => new() { ChunkSize = 5 * 1024 * 1024, RetryCount = 1, ConcurrentChunks = 1, ConcurrentFiles = 2 };

    public CloudDriveModel DriveModel() => new()
    {
        Name = "drive", LocalPath = Local, StorageName = Bucket, StorageId = Bucket, Prefix = Prefix,
        DriveType = CloudDriveType.LocalPath, SyncType = CloudDriveSyncType.Mirror, AllowDelete = true, KeepFileAfterUpload = true,
        MaximumCacheSize = 1L << 30, SyncIntervalSeconds = 2, TransferOptions = Options(),
        Account = Account(), UserModel = new UserModel()
    };

    public ICloudDriveService Drive() => new CloudDriveServiceFactory(Logs, new CloudProviderFactory(), new CloudDriveOsServiceFactory(), new FileOperationBudget(4))
        .Create(StatePath, DriveModel(), null, null, null, _ => Task.CompletedTask);

    /// <summary>A drive's downloader on its own, with no sync beside it and no progress reporter.</summary>
    public FileDownloader Downloader(long maximumCacheSize, bool rotationalCache, ICloudProviderTransferService? provider = null)
    {
        var model = DriveModel();
        model.MaximumCacheSize = maximumCacheSize;
        model.RotationalCache = rotationalCache;
        var states = new FileStateManager(new LiteDB.LiteDatabase($"filename={StatePath}.db"), Logs);
        provider ??= ((ICloudProviderTransferFactory)new CloudProviderFactory()).CreateProvider(CloudProvider.LocalHttp, _ => Task.CompletedTask, Logs);
        return new FileDownloader(states, provider, model, new FileEncryptor(model, null, Logs), model.TransferOptions, new FileOperationBudget(4), new FileDownloaderOptions(), Logs);
    }

    public ICloudBackupService Backup() => new CloudBackupServiceFactory(Logs, new CloudProviderFactory(), new FileOperationBudget(4))
        .Create(StatePath, new CloudBackupModel
        {
            Name = "backup", LocalPath = Local, StorageName = Bucket, StorageId = Bucket, Prefix = Prefix,
            SyncIntervalSeconds = 2, TransferOptions = Options(), Account = Account(), KeepFileAfterUpload = true
        }, null, _ => Task.CompletedTask);

    public static async Task Until(Func<bool> condition, string what, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("Timed out waiting until " + what);
            await Task.Delay(200);
        }
    }

    public static string? Read(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (IOException) { return null; }
    }

    public void Dispose()
    {
        try { Directory.Delete(Temp, true); } catch (IOException) { }
        try { Directory.Delete(Cloud, true); } catch (IOException) { }
    }
}
