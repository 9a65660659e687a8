/*
 * Holds one page of a listing: its entries, the bucket and path they came from, and a token for
 * the next page.
 */
namespace TorraRix.Cloud.Storage;

internal class CloudStorageObjectCollection : ICloudStorageObjectCollection
{
    public CloudStorageObjectCollection(ICollection<ICloudStorageObject> data, string continuationToken, string bucket, string path)
    {
        this.Data = data.ToList();
        // A blank or whitespace token becomes null, so null means there is no further page.
        ContinuationToken = string.IsNullOrWhiteSpace(continuationToken) ? null : continuationToken;
        this.BucketName = bucket;
        this.Path = path;

    }

    public IReadOnlyCollection<ICloudStorageObject> Data { get; }

    public string ContinuationToken { get; }

    public string BucketName { get; }

    public string Path { get; }
}
