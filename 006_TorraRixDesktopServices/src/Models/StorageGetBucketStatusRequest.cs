/*
 * Identifies a bucket by name within a cloud account for a status lookup.
 */
namespace TorraRix.Desktop.Services.Models;

public struct StorageGetBucketStatusRequest
{
    public Guid CloudAccountId { get; set; }
    public string BucketName { get; set; }
}
