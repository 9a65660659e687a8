using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using TorraRix.Cloud.Providers.LocalHttp;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;
using TorraRix.Error;

namespace TorraRix.Cloud.Tests;

/// <summary>
/// The LocalHttp provider as the factory builds it, against two Fastr server stand-ins
/// (.ci/start-fastr.sh; by hand: FASTR_STUB_URL_A/B and FASTR_STUB_ROOT_A/B, each root holding a bucket "bucket").
/// </summary>
public class LocalHttpProviderTests
{
    private static readonly string UrlA = Env("FASTR_STUB_URL_A", "http://127.0.0.1:5081");
    private static readonly string UrlB = Env("FASTR_STUB_URL_B", "http://127.0.0.1:5083");
    private static readonly string RootA = Env("FASTR_STUB_ROOT_A", Path.Combine(Path.GetTempPath(), "fastr-a"));
    private static readonly string RootB = Env("FASTR_STUB_ROOT_B", Path.Combine(Path.GetTempPath(), "fastr-b"));
    private const string Bucket = "bucket";
    /// <summary>
    /// Chunks of 5 MiB, one retry, and one chunk and one file at a time. The sizes in the tests are
    /// chosen against this chunk size.
    /// </summary>
    private static readonly TransferOptions Options = new() { ChunkSize = 5 * 1024 * 1024, RetryCount = 1, ConcurrentChunks = 1, ConcurrentFiles = 1 };

    private static string Env(string name, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(name);
        // An empty variable falls back the same way as an unset one.
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    private static LocalHttpProviderService Provider(string serverUrl, long? maxBytesPerSecond = null)
    {
        ICloudProviderTransferFactory factory = new CloudProviderFactory();
        var options = new LocalHttpProviderServiceOptions { ServerBaseAddress = serverUrl, MaxBytesPerSecond = maxBytesPerSecond };
        // The factory result is cast to the concrete class because the peer-to-peer methods are
        // reached through LocalHttpProviderService.
        return (LocalHttpProviderService)factory.CreateProvider(CloudProvider.LocalHttp, _ => Task.CompletedTask, NullLoggerFactory.Instance, options);
    }

    private static CloudAccount Account(string serviceUrl) => LocalHosts.Account(CloudProvider.LocalHttp, serviceUrl: serviceUrl);

    /// <summary>
    /// The byte at index i is i*7 mod 251. Data(3) is {0,7,14}, and i=36 gives 252 mod 251 = 1, so
    /// offset errors in ranges show up as mismatches.
    /// </summary>
    private static byte[] Data(int size) => Enumerable.Range(0, size).Select(i => (byte)(i * 7 % 251)).ToArray();

    /// <summary>
    /// "t" plus 12 hex characters gives a folder unique to each test, so tests sharing a root do
    /// not collide.
    /// </summary>
    private static string Prefix() => "t" + Guid.NewGuid().ToString("N")[..12];

    [Fact]
    public async Task Storages_upload_list_ranged_download_checksum_delete()
    {
        ICloudProviderTransferService provider = Provider(UrlA);
        var account = Account(UrlA);
        var dir = Prefix();
        // The space in the name checks that keys are encoded on the wire and land on disk as "a
        // b.bin".
        var key = dir + "/a b.bin";
        var content = Data(200_000);
        // Lowercase hex, to compare equal with the checksum the provider reports.
        var sha = Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

        Assert.Contains(await provider.GetStorages(account), s => s.Name == Bucket);

        var uploaded = await provider.UploadObjectAsync(account, Bucket, key, new MemoryStream(content), Options);
        Assert.Equal((content.Length, sha), (uploaded.Size, uploaded.Sha256Checksum));
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(RootA, Bucket, dir, "a b.bin")));

        var listed = Assert.Single((await provider.GetStorageObjects(account, Bucket, dir + "/")).Data);
        // The listed path may start with '/', so it is trimmed before comparing with the key.
        Assert.Equal((key, (long)content.Length), (listed.Path.TrimStart('/'), listed.Size));

        // The range 1000 to 1999 includes its end, giving 1000 bytes. That matches
        // content[1000..2000], whose end is exclusive.
        await using (var range = await provider.GetObjectStreamAsync(account, Bucket, key, 1000, 1999))
        {
            var part = new MemoryStream();
            await range.CopyToAsync(part);
            Assert.Equal(content[1000..2000], part.ToArray());
        }

        var target = new MemoryStream();
        var downloaded = await provider.DownloadObjectAsync(account, Bucket, key, target, Options);
        Assert.Equal(content, target.ToArray());
        Assert.Equal(sha, downloaded.Sha256Checksum);

        await provider.DeleteObjectAsync(account, Bucket, key);
        Assert.False(File.Exists(Path.Combine(RootA, Bucket, dir, "a b.bin")));
        // Once the file is deleted, a metadata lookup must throw the not-found exception.
        await Assert.ThrowsAsync<TorraRixNotFoundException>(() => provider.GetObjectMetadata(account, Bucket, key));
    }

    [Fact]
    public async Task Upload_over_a_smaller_different_file_replaces_it()
    {
        ICloudProviderTransferService provider = Provider(UrlA);
        var key = Prefix() + "/older.bin";
        var server = Path.Combine(RootA, Bucket, key);
        Directory.CreateDirectory(Path.GetDirectoryName(server)!);
        // The older file is one whole chunk long, so a resume would skip the first chunk.
        await File.WriteAllBytesAsync(server, new byte[Options.ChunkSize]);
        // 5,242,880 + 100,000 = 5,342,880 bytes, whose first chunk differs from the zeros already
        // on the server.
        var content = Data(Options.ChunkSize + 100_000);

        await provider.UploadObjectAsync(Account(UrlA), Bucket, key, new MemoryStream(content), Options);

        // The whole file equals the new content, so the first chunk was rewritten, not skipped.
        Assert.Equal(content, File.ReadAllBytes(server));
    }

    [Fact]
    public async Task Chunk_upload_falls_back_to_http2_when_http3_fails()
    {
        using var provider = new Http3FailsOnUpload(new LocalHttpProviderServiceOptions { ServerBaseAddress = UrlA });
        var account = Account(UrlA);
        var key = Prefix() + "/fallback.bin";
        var content = Data(100_000);

        var uploaded = await ((ICloudProviderTransferService)provider).UploadObjectAsync(account, Bucket, key, new MemoryStream(content), Options);

        Assert.Equal(content.Length, uploaded.Size);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(RootA, Bucket, key)));
    }

    /// <summary>An HTTP/3 connection that answers reads but drops every upload, so uploads go on over HTTP/2.</summary>
    private sealed class Http3FailsOnUpload(LocalHttpProviderServiceOptions options) : LocalHttpProviderService(options, NullLoggerFactory.Instance)
    {
        /// <summary>
        /// Every client this subclass creates sends through FailsOnPut. The base address is the
        /// override, then the account's ServiceUrl, then the options.
        /// </summary>
        protected override HttpClient CreateClient(ICloudAccount account = null, string baseUrlOverride = null) =>
            new(new FailsOnPut()) { BaseAddress = new Uri(baseUrlOverride ?? account?.ServiceUrl ?? Options.ServerBaseAddress) };

        private sealed class FailsOnPut() : DelegatingHandler(new SocketsHttpHandler())
        {
            /// <summary>
            /// PUT requests throw HttpRequestException without being sent; other methods go to the
            /// server unchanged.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
                request.Method == HttpMethod.Put
                    ? throw new HttpRequestException("HTTP/3 connection lost")
                    : base.SendAsync(request, cancellationToken);
        }
    }

    [Fact]
    public async Task P2P_transfer_to_second_server_completes()
    {
        var provider = Provider(UrlA);
        var account = Account(UrlA);
        var key = Prefix() + "/p2p.bin";
        // 6 MiB plus 5 bytes with 1 MB chunks makes six full chunks and a final chunk of 5 bytes.
        var content = Data(6 * 1024 * 1024 + 5);
        await provider.UploadObjectAsync(account, Bucket, key, new MemoryStream(content), Options);

        var id = await provider.InitiatePeerToPeerTransferAsync(account, Bucket, key, UrlB, Bucket, key, overwrite: true, chunkSizeMB: 1);
        var status = await WaitAsync(provider, account, id, s => s.Status is "completed" or "failed" or "cancelled");

        Assert.Equal("completed", status.Status);
        // TransferredBytes must count every byte, the short last chunk included.
        Assert.Equal(content.Length, status.TransferredBytes);
        Assert.Equal(content, File.ReadAllBytes(Path.Combine(RootB, Bucket, key)));
    }

    [Fact]
    public async Task P2P_transfer_cancelled_stops()
    {
        // At 256 KiB/s a 4 MiB copy takes about 16 s (4,194,304 / 262,144), which leaves time to
        // cancel it part way.
        var provider = Provider(UrlA, maxBytesPerSecond: 256 * 1024);
        var account = Account(UrlA);
        var key = Prefix() + "/slow.bin";
        await provider.UploadObjectAsync(account, Bucket, key, new MemoryStream(Data(4 * 1024 * 1024)), Options);

        var id = await provider.InitiatePeerToPeerTransferAsync(account, Bucket, key, UrlB, Bucket, key, overwrite: true, chunkSizeMB: 1);
        // Waiting for the first bytes makes sure the cancel hits a transfer that is already
        // running.
        await WaitAsync(provider, account, id, s => s.TransferredBytes > 0);
        Assert.True(await provider.CancelPeerToPeerTransferAsync(account, id));

        var status = await provider.GetPeerToPeerTransferStatusAsync(account, id);
        Assert.Equal("cancelled", status.Status);
        // Fewer bytes than the total shows the copy stopped before finishing.
        Assert.True(status.TransferredBytes < status.TotalBytes);
        // Cancelling an unknown id returns false instead of throwing.
        Assert.False(await provider.CancelPeerToPeerTransferAsync(account, "no-such-transfer"));
    }

    [Fact]
    public async Task Unreachable_server_fails()
    {
        // Binding port 0 then stopping the listener leaves a port with nothing listening on it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        ICloudProviderTransferService provider = Provider(url);
        var account = Account(url);

        // GetStorages lets HttpRequestException through, while the upload failure comes out as a
        // TorraRixException.
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.GetStorages(account));
        await Assert.ThrowsAnyAsync<TorraRixException>(() =>
            provider.UploadObjectAsync(account, Bucket, "x.txt", new MemoryStream(Encoding.UTF8.GetBytes("x")), Options));
    }

    private static async Task<LocalHttpProviderService.P2PTransferStatusResponse> WaitAsync(
        LocalHttpProviderService provider, CloudAccount account, string id, Func<LocalHttpProviderService.P2PTransferStatusResponse, bool> done)
    {
        // 300 polls with a 100 ms pause give about 30 s, plus request time, before
        // TimeoutException.
        for (var i = 0; i < 300; i++)
        {
            var status = await provider.GetPeerToPeerTransferStatusAsync(account, id);
            if (done(status)) return status;
            await Task.Delay(100);
        }
        throw new TimeoutException("P2P transfer " + id + " did not reach the expected state");
    }
}
