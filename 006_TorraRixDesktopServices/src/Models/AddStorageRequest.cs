/*
 * Value-type request that names a cloud account, a bucket and a shared flag.
 */
namespace TorraRix.Desktop.Services.Models;

public struct AddStorageRequest
{
    public string CloudAccountName { get; set; }
    public string BucketName { get; set; }
    public bool Shared { get; set; }
}
