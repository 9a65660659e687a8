/*
 * Read-only contract for a sync from a source cloud account and bucket to a destination one, owned
 * by a user, with a delete switch.
 */
using TorraRix.Data;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

[Auditable]
public interface ISyncInfo : IBaseEntity, ILogicalDeleteableEntity
{
    Guid UserId { get; }

    ICloudAccount SourceCloudAccount { get; }
    string SourceBucket { get; }

    ICloudAccount DestinationCloudAccount { get; }
    string DestinationBucket { get; }

    bool AllowDelete { get; }
}
