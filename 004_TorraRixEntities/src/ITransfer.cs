/*
 * Defines transfer kinds and the read-only transfer contract: the same six fields for source and
 * destination (account, bucket, bucket id, path, id, region), kind, skip, delete and tree options,
 * sync cycle, owner, totals and an optional retry batch id.
 */
using TorraRix.Data;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

public enum TransferType : int
{
    /// <summary>
    /// Adhoc is 0, the value an unset TransferType field holds.
    /// </summary>
    Adhoc = 0,
    PaymentSync = 1,
    FileSystemSync = 2,
    /// <summary>
    /// Every bit set: as a filter it matches any type.
    /// </summary>
    All = -1
}

[Auditable]
public interface ITransfer : IBaseEntity
{
    ICloudAccount SourceCloudAccount { get; }
    string SourceBucket { get; }
    string SourceBucketId { get; }
    string SourcePath { get; }
    string SourceId { get; }
    string SourceRegion { get; }

    ICloudAccount DestinationCloudAccount { get; }
    string DestinationBucket { get; }
    string DestinationBucketId { get; }
    string DestinationPath { get; }
    string DestinationId { get; }
    string DestinationRegion { get; }

    TransferType TransferType { get; }
    bool AllowSkip { get; }
    bool AllowDelete { get; }
    bool KeepSourceTree { get; }

    ISyncCycle SyncCycle { get; }
    Guid UserId { get; }
    long Total { get; }
    long TotalSize { get; }
    Guid? RetryBatchTransferID { get; }
}
