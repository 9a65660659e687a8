/*
 * Holds four flags for a bucket's versioning, encryption, public access and object lock settings.
 */
namespace TorraRix.Services;

public class BucketStatus
{
    public bool VersioningEnabled { get; set; }
    public bool EncryptionEnabled { get; set; }
    public bool IsPublic { get; set; }
    public bool ObjectLockEnabled { get; set; }
}
