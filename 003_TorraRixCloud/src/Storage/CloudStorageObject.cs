/*
 * Describes one listed storage entry; only Id and IsUploading can change after construction.
 */
namespace TorraRix.Cloud.Storage;

internal class CloudStorageObject : ICloudStorageObject
{
    /// <summary>
    /// Name is the last path segment once trailing slashes are removed, so "docs/reports/" becomes
    /// "docs/reports" and then "reports". Id stays null here.
    /// </summary>
    public CloudStorageObject(string path, long size, DateTime lastModified, CloudStorageObjectType type)
    {
        Path = path;
        var parts = path.TrimEnd('/').Split('/');
        Name = parts.Last();

        Size = size;

        Type = type;

        LastModifiedUtc = lastModified;


    }

    public CloudStorageObject(string id, string name, string path, long size, DateTime lastModified, CloudStorageObjectType type)
    {
        Id = id;
        Name = name;
        Path = path;

        Size = size;

        Type = type;

        LastModifiedUtc = lastModified;
    }
    public string? Id { get; set; }
    public string Name { get; }
    public string Path { get; }
    public long Size { get; }
    public DateTime LastModifiedUtc { get; }
    public CloudStorageObjectType Type { get; }

    public bool IsUploading { get; set; }
}
