/*
 * Options for creating a bucket in a cloud account: visibility, encryption, versioning and object
 * lock, all false by default.
 */
namespace TorraRix.Desktop.Services.Models;

public struct StorageCreateBucketRequest
{
    public Guid CloudAccountId { get; set; }
    public string BucketName { get; set; }
    public bool IsPublic { get; set; }
    public bool IsEncrypted { get; set; }
    public bool VersioningEnabled { get; set; }
    public bool ObjectLockEnabled { get; set; }
}
