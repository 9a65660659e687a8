/*
 * Runs a real drive or its downloader from Engine against the LocalHttp provider. Each test's
 * cloud objects live as plain files in engine.Cloud, so the tests create and check objects with
 * ordinary file calls. Every check polls through Engine.Until every 200 ms until a condition holds
 * or a timeout expires. The tests cover sync of uploads, renames, deletes and downloads, the retry
 * limit for a locked file, rotational cache eviction, folder and repeated downloads, a dropped
 * download, and an encrypted-cache move. The drive or downloader is disposed in finally before the
 * using Engine deletes its temp and cloud folders.
 */
using TorraRix.Cloud.Providers.LocalHttp;
using TorraRix.Desktop.Services.Core;
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Tests;

public class DriveTests
{
    [Fact]
    public async Task Drive_uploads_renames_deletes_and_downloads()
    {
        // Engine's Dispose runs after the finally below, so the drive has stopped before its
        // folders are deleted.
        using var engine = new Engine();
        var drive = engine.Drive();
        await drive.StartAsync();
        try
        {
            var local = Path.Combine(engine.Local, "a.txt");
            await File.WriteAllTextAsync(local, "first");
            // Engine.Read gives null while the file is missing or cannot be read, so a
            // half-written upload just keeps the poll going.
            await Engine.Until(() => Engine.Read(Path.Combine(engine.Cloud, "a.txt")) == "first", "a.txt is uploaded");
            await Engine.Until(() => drive.FileStateManager.Get(local)?.State == FileState.Normal, "a.txt is Normal");

            var renamed = Path.Combine(engine.Local, "b.txt");
            // Holds the time of b.txt's last state change. The long is read and written through
            // Interlocked so the event handler and the poll never see a torn value.
            long lastChange = DateTime.UtcNow.Ticks;
            drive.FileStateManager.StateChanged += (_, e) => { if (e.Path == renamed) Interlocked.Exchange(ref lastChange, DateTime.UtcNow.Ticks); };
            File.Move(local, renamed);
            await Engine.Until(() => Engine.Read(Path.Combine(engine.Cloud, "b.txt")) == "first"
                && !File.Exists(Path.Combine(engine.Cloud, "a.txt")), "the cloud object is renamed");

            // A move is a copy and a delete on the server, so a sync may fetch the newer object
            // once; the record then carries the cloud object's time. A delete while that fetch runs
            // would be undone by the download, so the test waits until b.txt has been left alone
            // for more than two sync intervals.
            await Engine.Until(() => DateTime.UtcNow.Ticks - Interlocked.Read(ref lastChange) > TimeSpan.FromSeconds(5).Ticks
                && drive.FileStateManager.Get(renamed) is { State: FileState.Normal } r
                && Math.Abs((r.LastModifiedDateUtc - File.GetLastWriteTimeUtc(Path.Combine(engine.Cloud, "b.txt"))).TotalSeconds) < 1, "b.txt is in step with the cloud");
            // Deleted only after the wait above. Its 5 s exceeds two of DriveModel's 2 s sync
            // intervals.
            File.Delete(renamed);
            await Engine.Until(() => !File.Exists(Path.Combine(engine.Cloud, "b.txt")), "the cloud object is deleted");

            // Writing into engine.Cloud creates a new object, which the mirror sync must bring
            // down to Local.
            await File.WriteAllTextAsync(Path.Combine(engine.Cloud, "c.txt"), "from the cloud");
            await Engine.Until(() => Engine.Read(Path.Combine(engine.Local, "c.txt")) == "from the cloud", "c.txt is downloaded");
            await Engine.Until(() => drive.FileStateManager.Get(Path.Combine(engine.Local, "c.txt"))?.State == FileState.Normal, "c.txt is Normal");

            var report = new DriveReportService().GetFileStates(drive);
            // Directories are left out, so the report's total must match the number of file
            // records alone.
            var stored = drive.FileStateManager.GetAll(t => !t.IsDirectory);
            Assert.Equal(stored.Length, report.Total);
            Assert.Equal(stored.Count(t => t.State == FileState.Normal), report.StateCounts.Single(c => c.State == "Normal").Count);
            Assert.Contains(report.Files, f => f.FileName == "c.txt" && f.State == "Normal");
            // The renamed and deleted files must have left no records behind.
            Assert.DoesNotContain(report.Files, f => f.FileName == "a.txt" || f.FileName == "b.txt");
        }
        finally
        {
            // Disposal is in finally, so the drive's workers stop even when an assertion throws.
            await drive.DisposeAsync();
        }
    }

    [Fact]
    public async Task Locked_file_is_retried_then_given_up()
    {
        using var engine = new Engine();
        var drive = engine.Drive();
        await drive.StartAsync();
        try
        {
            var local = Path.Combine(engine.Local, "locked.txt");
            // FileShare.None keeps every other open of the file failing for as long as this stream
            // lives.
            using (var held = new FileStream(local, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                held.Write("locked"u8);
                // Flush puts the bytes on disk while the handle stays open. The 40 s limit covers
                // the 15.5 s of backoff summed below.
                held.Flush();
                // Five retries back off 0.5 + 1 + 2 + 4 + 8 s before the uploader gives up.
                await Engine.Until(() => drive.FileStateManager.Get(local)?.State == FileState.Error, "the upload is given up", 40);
            }
            // Once the upload is given up, no object of that name may have reached the bucket.
            Assert.False(File.Exists(Path.Combine(engine.Cloud, "locked.txt")));
        }
        finally
        {
            await drive.DisposeAsync();
        }
    }

    [Fact]
    public async Task Rotational_cache_evicts_the_oldest_file_and_its_size()
    {
        using var engine = new Engine();
        // Two 10-byte files make 20 bytes, which is over the 15-byte limit. The rotational cache
        // must then drop the older one.
        var downloader = engine.Downloader(maximumCacheSize: 15, rotationalCache: true);
        await downloader.StartAsync();
        try
        {
            var states = downloader.FileStateManager;
            async Task Fetch(string name)
            {
                await File.WriteAllTextAsync(Path.Combine(engine.Cloud, name), "0123456789");
                var local = Path.Combine(engine.Local, name);
                // A record added in Downloading state is what makes the downloader fetch the
                // object into Local.
                states.Add(new FileStateModel { Path = local, ObjectName = name, State = FileState.Downloading, Size = 10, LastModifiedDateUtc = DateTime.UtcNow, LastReadWriteDateUtc = DateTime.UtcNow });
                await Engine.Until(() => states.Get(local)?.State == FileState.Normal, name + " is downloaded");
                // The total grows two seconds after the state is set.
                await Task.Delay(3000);
            }

            await Fetch("one.txt");
            Assert.Equal(10, states.CacheSize);
            await Fetch("two.txt");
            Assert.False(File.Exists(Path.Combine(engine.Local, "one.txt")));
            // After one.txt is evicted only two.txt counts, so the size is 10 again and not 20.
            Assert.Equal(10, states.CacheSize);
        }
        finally
        {
            await downloader.DisposeAsync();
        }
    }

    [Fact]
    public async Task Folder_download_fetches_its_files_once_and_settles()
    {
        using var engine = new Engine();
        // 1L << 30 is 1,073,741,824 bytes, far above anything the test downloads, so eviction
        // cannot interfere.
        var downloader = engine.Downloader(maximumCacheSize: 1L << 30, rotationalCache: false);
        await downloader.StartAsync();
        try
        {
            var states = downloader.FileStateManager;
            Directory.CreateDirectory(Path.Combine(engine.Cloud, "dir"));
            await File.WriteAllTextAsync(Path.Combine(engine.Cloud, "dir", "a.txt"), "0123456789");
            var folder = Path.Combine(engine.Local, "dir");
            var file = Path.Combine(folder, "a.txt");
            // Both records start as Temporary, so nothing is fetched until the folder's state
            // changes.
            states.Add(new FileStateModel { Path = folder, ObjectName = "dir", IsDirectory = true, State = FileState.Temporary, Size = 0, LastModifiedDateUtc = DateTime.UtcNow, LastReadWriteDateUtc = DateTime.UtcNow }, false);
            states.Add(new FileStateModel { Path = file, ObjectName = "a.txt", State = FileState.Temporary, Size = 10, LastModifiedDateUtc = DateTime.UtcNow, LastReadWriteDateUtc = DateTime.UtcNow }, false);
            var fetches = 0;
            // Counts each time a.txt enters Downloading, which shows whether it was fetched more
            // than once.
            states.StateChanged += (_, e) => { if (e.Path == file && e.State == FileState.Downloading) Interlocked.Increment(ref fetches); };

            // Only the folder is marked. Its file is expected to be fetched from that alone.
            states.Update(folder, FileState.Downloading);
            await Engine.Until(() => states.Get(file)?.State == FileState.Normal, "a.txt is downloaded");
            // Waits 3 s so that a second fetch, if one were queued, would show up in the count.
            await Task.Delay(3000);
            Assert.Equal(1, fetches);
            // The folder itself must settle to Normal once its file is done.
            Assert.Equal(FileState.Normal, states.Get(folder).State);
        }
        finally
        {
            await downloader.DisposeAsync();
        }
    }

    [Fact]
    public async Task Download_requested_twice_behind_another_is_fetched_once()
    {
        using var engine = new Engine();
        var downloader = engine.Downloader(maximumCacheSize: 1L << 30, rotationalCache: false);
        var states = downloader.FileStateManager;
        // Writes the object into the cloud folder and adds a Temporary record for it, which is not
        // yet fetched.
        string Placeholder(string name)
        {
            File.WriteAllText(Path.Combine(engine.Cloud, name), "0123456789");
            var local = Path.Combine(engine.Local, name);
            states.Add(new FileStateModel { Path = local, ObjectName = name, State = FileState.Temporary, Size = 10, LastModifiedDateUtc = DateTime.UtcNow, LastReadWriteDateUtc = DateTime.UtcNow }, false);
            return local;
        }
        var a = Placeholder("a.txt");
        var b = Placeholder("b.txt");
        var fetches = 0;
        // Counts each time a.txt reaches Normal. A second fetch would reach Normal again and raise
        // the count to 2.
        states.StateChanged += (_, e) => { if (e.Path == a && e.State == FileState.Normal) Interlocked.Increment(ref fetches); };

        // Queued before the workers start: b's request stands ahead of both of a's.
        states.Update(b, FileState.Downloading);
        states.Update(a, FileState.Downloading);
        states.Update(a, FileState.Downloading);
        // Starts the workers with all three requests already queued.
        await downloader.StartAsync();
        try
        {
            await Engine.Until(() => states.Get(a)?.State == FileState.Normal && states.Get(b)?.State == FileState.Normal, "a.txt and b.txt are downloaded");
            // 5 s gives a second fetch of a.txt time to run and finish before the count is read.
            await Task.Delay(5000);
            Assert.Equal(1, fetches);
        }
        finally
        {
            await downloader.DisposeAsync();
        }
    }

    [Fact]
    public async Task Failed_download_leaves_no_partial_file_and_settles()
    {
        using var engine = new Engine();
        // Every GET fails in DropsDownloads, so the download can never get the object's bytes.
        var downloader = engine.Downloader(maximumCacheSize: 1L << 30, rotationalCache: false, new DropsDownloads());
        await downloader.StartAsync();
        try
        {
            var states = downloader.FileStateManager;
            await File.WriteAllTextAsync(Path.Combine(engine.Cloud, "lost.txt"), "0123456789");
            var local = Path.Combine(engine.Local, "lost.txt");
            states.Add(new FileStateModel { Path = local, ObjectName = "lost.txt", State = FileState.Downloading, Size = 10, LastModifiedDateUtc = DateTime.UtcNow, LastReadWriteDateUtc = DateTime.UtcNow });

            // The failed download must turn the record back to Temporary rather than leaving it
            // Downloading.
            await Engine.Until(() => states.Get(local)?.State == FileState.Temporary, "the failed download is settled");
            // No partial file may be left in Local.
            Assert.False(File.Exists(local));
        }
        finally
        {
            await downloader.DisposeAsync();
        }
    }

    /// <summary>LocalHttp on the stand-in, with every GET dropped as by a lost connection; HEAD still answers.</summary>
    private sealed class DropsDownloads() : LocalHttpProviderService(new LocalHttpProviderServiceOptions { ServerBaseAddress = Engine.Url }, Engine.Logs)
    {
        // Both client factories are overridden so that the HTTP/2 fallback drops GETs too. An
        // explicit base URL wins over the account's ServiceUrl.
        protected override HttpClient CreateClient(ICloudAccount account = null, string baseUrlOverride = null) => Client(baseUrlOverride ?? account.ServiceUrl);
        protected override HttpClient CreateHttp2FallbackClient(ICloudAccount account = null, string baseUrlOverride = null) => Client(baseUrlOverride ?? account.ServiceUrl);
        // Each call builds a new HttpClient whose pipeline starts with Drops.
        private static HttpClient Client(string url) => new(new Drops()) { BaseAddress = new Uri(url) };

        // Drops wraps a plain SocketsHttpHandler, which carries every request it passes on.
        private sealed class Drops() : DelegatingHandler(new SocketsHttpHandler())
        {
            /// <summary>
            /// Every GET throws HttpRequestException before any network call, while HEAD and all
            /// other methods go through.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                request.Method == HttpMethod.Get ? throw new HttpRequestException("Connection reset") : base.SendAsync(request, cancellationToken);
        }
    }

    [Fact]
    public async Task Encrypted_cache_stays_when_a_rename_changes_only_the_extension()
    {
        using var engine = new Engine();
        var model = engine.DriveModel();
        model.PermanentLocalPath = Path.Combine(engine.Temp, "cache");
        model.LocalCacheEncrypted = true;
        // The cache folder is named after the file's stem, "report", which both report.txt and
        // report.md share.
        var cache = Directory.CreateDirectory(Path.Combine(model.PermanentLocalPath, "report")).FullName;

        // Neither local file exists. The test only checks what the move does to the cache folder.
        await new FileEncryptor(model, null, Engine.Logs).MoveEncryptedFileAsync(Path.Combine(engine.Local, "report.txt"), Path.Combine(engine.Local, "report.md"));
        // With the stem unchanged, the encrypted cache folder stays where it was.
        Assert.True(Directory.Exists(cache));
    }
}
