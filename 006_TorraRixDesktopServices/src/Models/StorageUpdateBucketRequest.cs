/*
 * Bucket update options. Unlike the create request, it carries no object-lock flag.
 */
namespace TorraRix.Desktop.Services.Models;

public struct StorageUpdateBucketRequest
{
    public Guid CloudAccountId { get; set; }
    public string BucketName { get; set; }
    public bool IsPublic { get; set; }
    public bool IsEncrypted { get; set; }
    public bool VersioningEnabled { get; set; }
}
