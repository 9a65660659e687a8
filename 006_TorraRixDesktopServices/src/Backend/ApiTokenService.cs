/*
 * Lists, inserts and deletes ApiToken records with one SendAsync call each. The string token
 * parameter is the caller's credential passed to SendAsync, and it is a separate thing from the
 * ApiToken values being managed. Insert and Delete take the value or id first and the token
 * second.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TorraRix.Servives;
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Backend;

public class ApiTokenService : HttpClientServiceBase, IApiTokenService
{
    public ApiTokenService(HttpClient client) : base(client)
    {
    }

    /// <summary>
    /// The reply is read as an array, which may be null.
    /// </summary>
    public async Task<ApiToken[]?> GetAll(string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<ApiToken[]?>(
            HttpMethod.Get,
            "/api/apitoken/get_all",
            null,
            token,
            cancellationToken);
    }

    public async Task<ApiToken?> Insert(ApiToken value, string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<ApiToken?>(
            HttpMethod.Post,
            "/api/apitoken/insert",
            value,
            token,
            cancellationToken);
    }

    /// <summary>
    /// The id goes in the query string, and the call returns no reply value.
    /// </summary>
    public async Task Delete(Guid id, string token, CancellationToken cancellationToken = default)
    {
        await SendAsync(
            HttpMethod.Delete,
            $"/api/apitoken/delete?id={id}",
            null,
            token,
            cancellationToken);
    }
}
