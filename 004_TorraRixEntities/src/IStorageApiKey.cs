/*
 * Settable contract for a storage API key; it exposes the access key but not the secret key that
 * StorageApiKey also stores.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface IStorageApiKey : IBaseEntity
{
    Guid UserId { get; set; }
    Guid AccountId { get; set; }
    string Name { get; set; }
    string AccessKey { get; set; }
    string Description { get; set; }
    string Region { get; set; }
    string StorageDn { get; set; }
    StorageTier StorageTier { get; set; }
    DateTime CreateDate { get; set; }
}
