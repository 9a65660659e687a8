/*
 * Drives any provider through one fixed sequence under the given storage and prefix: two uploads,
 * storage and object listings, a whole and a ranged download, metadata, copy, delete and a signed
 * download link. Each step checks against the bytes uploaded at the start, so later steps only
 * pass when earlier ones worked. Ids returned by the uploads are passed along for providers that
 * address objects by id instead of path.
 */
using System.Text;
using TorraRix.Cloud.Transfer;
using TorraRix.Entities;

namespace TorraRix.Cloud.Tests;

/// <summary>
/// The job set every provider offers its callers, run on two objects the test makes under a
/// prefix: upload, list storages and objects, download (whole and a range), metadata, copy,
/// delete and a signed download link (fetched when the host serves it).
/// </summary>
internal static class ProviderJobs
{
    /// <summary>
    /// The test objects are a few dozen bytes, far below the 5 MiB chunk size, so each one moves as
    /// a single chunk.
    /// </summary>
    public static readonly TransferOptions Options = new() { ChunkSize = 5 * 1024 * 1024, RetryCount = 1, ConcurrentChunks = 2, ConcurrentFiles = 1 };

    public static async Task<Uri> RunAsync(ICloudProviderTransferService provider, ICloudAccount account, string storage, string prefix = "jobs/", bool fetchSignedUri = true)
    {
        // A GUID in the content makes each run's first object unique.
        var a = Encoding.UTF8.GetBytes("alpha " + Guid.NewGuid());
        var b = Encoding.UTF8.GetBytes("bravo bytes");
        var metaA = await provider.UploadObjectAsync(account, storage, prefix + "a.txt", new MemoryStream(a), Options, name: "a.txt");
        var metaB = await provider.UploadObjectAsync(account, storage, prefix + "b.txt", new MemoryStream(b), Options, name: "b.txt");
        Assert.Equal(a.Length, metaA.Size);

        // Either the name or the id may match, since providers differ in which one callers pass as
        // the storage.
        Assert.Contains(await provider.GetStorages(account, false, false), s => s.Name == storage || s.Id == storage);
        // Only files count, sorted by name, so folders and the listing order don't matter.
        Assert.Equal(new[] { "a.txt", "b.txt" }, await NamesAsync(provider, account, storage, prefix));

        var whole = new MemoryStream();
        await provider.DownloadObjectAsync(account, storage, prefix + "a.txt", whole, Options, id: metaA.ObjectId, name: "a.txt");
        Assert.Equal(a, whole.ToArray());
        var part = new MemoryStream();
        // Start 2 and end 5 are both inclusive, so four bytes come back, the same as the slice
        // a[2..6].
        using (var range = await provider.GetObjectStreamAsync(account, storage, prefix + "a.txt", 2, 5, metaA.ObjectId))
            await range.CopyToAsync(part);
        Assert.Equal(a[2..6], part.ToArray());

        var meta = await provider.GetObjectMetadata(account, storage, prefix + "b.txt", id: metaB.ObjectId);
        Assert.Equal(b.Length, meta.Size);

        await provider.CopyObjectAsync(account, storage, prefix + "b.txt", storage, prefix + "c.txt", Options, id: metaB.ObjectId, name: "c.txt");
        await provider.DeleteObjectAsync(account, storage, prefix + "b.txt", id: metaB.ObjectId);
        Assert.Equal(new[] { "a.txt", "c.txt" }, await NamesAsync(provider, account, storage, prefix));

        // When fetchSignedUri is false the link is returned unfetched, for hosts that don't serve
        // it.
        var uri = await provider.GenerateDownloadUri(account, storage, prefix + "a.txt", 1, id: metaA.ObjectId);
        if (fetchSignedUri)
        {
            using var http = new HttpClient();
            Assert.Equal(a, await http.GetByteArrayAsync(uri));
        }
        return uri;
    }

    private static async Task<string[]> NamesAsync(ICloudProviderTransferService provider, ICloudAccount account, string storage, string prefix)
    {
        var list = await provider.GetStorageObjects(account, storage, prefix);
        // Sorted with the default string comparer so the result can be compared with a fixed
        // array.
        return list.Data.Where(o => o.Type == Storage.CloudStorageObjectType.File).Select(o => o.Name).OrderBy(n => n).ToArray();
    }
}
