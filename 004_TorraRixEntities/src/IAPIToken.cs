/*
 * Read-only view of an API token's title, token, key, encryption flag, expiry and creation time.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface IApiToken : IBaseEntity
{
    string Title { get; }
    string Token { get; }
    string EncryptionKey { get; }
    bool IsEncrypted { get; }
    DateTime ExpirationDate { get; }
    DateTime CreateDate { get; }
}
