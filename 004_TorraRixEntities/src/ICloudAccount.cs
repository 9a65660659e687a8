/*
 * Read-only contract for a cloud storage account: owner ids, provider, name, endpoint, flags and
 * tier. It adds credential data marked NotLoggable to the access and secret keys it inherits.
 */
using TorraRix.Data;
using TorraRix.Log;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

public interface ICloudAccount : IBaseEntity, IAccessKeySecretKeyProvider, ILogicalDeleteableEntity
{
    Guid AccountId { get; }
    Guid UserId { get; }
    CloudProvider CloudType { get; }
    string Name { get; }
    [NotLoggable] string CredentialsData { get; }
    string ServiceUrl { get; }
    bool Active { get; }
    bool Shared { get; }
    bool InternalStorage { get; }
    StorageTier StorageTier { get; }
}
