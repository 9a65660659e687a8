/*
 * Lists, inserts and deletes API tokens. Here the auth token follows the value or id instead of
 * coming first.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Backend;

public interface IApiTokenService
{
    Task<ApiToken[]> GetAll(string token, CancellationToken cancellationToken = default);
    Task<ApiToken> Insert(ApiToken value, string token, CancellationToken cancellationToken = default);
    Task Delete(Guid id, string token, CancellationToken cancellationToken = default);
}
