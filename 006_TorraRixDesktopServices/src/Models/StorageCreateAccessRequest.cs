/*
 * Request to create storage access for one cloud account, with a permission level, an all-buckets
 * flag and an explicit bucket list.
 */
using TorraRix.Services;

namespace TorraRix.Desktop.Services.Models;

public struct StorageCreateAccessRequest
{
    public string Name { get; set; }
    public string Region { get; set; }
    public string StorageDn { get; set; }
    public StoragePermission Permission { get; set; }
    public bool AllBuckets { get; set; }
    public string[] SelectedBuckets { get; set; }
    public Guid CloudAccountId { get; set; }
}
