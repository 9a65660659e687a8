using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

/// <summary>
/// A cloud-to-cloud transfer request and its state.
/// </summary>
[Auditable]
public class Transfer : BaseEntity, ITransfer
{
    [Required] public Guid UserId { get; set; }
    [Required] public Guid SourceCloudAccountId { get; set; }
    public string SourceBucket { get; set; }
    public string SourceBucketId { get; set; }
    public string SourcePath { get; set; }
    public string SourceId { get; set; }
    public string SourceRegion { get; set; }
    [Required] public Guid DestinationCloudAccountId { get; set; }
    public string DestinationBucket { get; set; }
    public string DestinationBucketId { get; set; }
    public string DestinationPath { get; set; }
    public string DestinationId { get; set; }
    public string DestinationRegion { get; set; }
    public TransferType TransferType { get; set; }
    public TransferStatus TransferStatus { get; set; }
    public bool AllowSkip { get; set; }
    public bool AllowDelete { get; set; }
    public bool KeepSourceTree { get; set; }
    public Guid? SyncCycleId { get; set; }
    public long Total { get; set; }
    public long TotalSize { get; set; }
    public Guid? RetryBatchTransferID { get; set; }
    [Required] public DateTime RequestDate { get; set; } = DateTime.UtcNow;

    public CloudAccount SourceCloudAccount { get; set; }
    public CloudAccount DestinationCloudAccount { get; set; }
    [JsonIgnore] public SyncCycle SyncCycle { get; set; }

    ICloudAccount ITransfer.SourceCloudAccount => SourceCloudAccount;
    ICloudAccount ITransfer.DestinationCloudAccount => DestinationCloudAccount;
    ISyncCycle ITransfer.SyncCycle => SyncCycle;
}
