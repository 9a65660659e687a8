/*
 * Describes one operation on an object key in a shared cloud drive. It names the local drive, the
 * user, the account and the modification time.
 */
namespace TorraRix.Desktop.Services.Models;

public class SharedDriveNotification
{
    public Guid LocalDriveId { get; set; }
    public Guid SharedCloudDriveId { get; set; }
    public string ObjectKey { get; set; }
    public SharedDriveOperation Operation { get; set; }
    public string User { get; set; }
    public string AccountId { get; set; }
    public DateTime ModifiedDateUtc { get; set; }
}
