using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

/// <summary>
/// A replication job between two buckets.
/// </summary>
[Auditable]
public class SyncInfo : BaseEntity, ISyncInfo
{
    [Required] public Guid UserId { get; set; }
    [Required] public Guid SourceCloudAccountId { get; set; }
    public string SourceBucket { get; set; }
    [Required] public Guid DestinationCloudAccountId { get; set; }
    public string DestinationBucket { get; set; }
    public bool AllowDelete { get; set; }
    [Required, DefaultValue(true)] public bool Active { get; set; } = true;
    [Required, DefaultValue(false)] public bool Deleted { get; set; }

    public CloudAccount SourceCloudAccount { get; set; }
    public CloudAccount DestinationCloudAccount { get; set; }

    ICloudAccount ISyncInfo.SourceCloudAccount => SourceCloudAccount;
    ICloudAccount ISyncInfo.DestinationCloudAccount => DestinationCloudAccount;
}
