/*
 * Provides create, read, update and delete calls for FastrSettings, in two parallel sets: one
 * plain and one with the ForUser suffix. Each call is a single SendAsync with the caller's token.
 * Identifiers travel in different places depending on the call. The cloud account id and the user
 * id go in the URL path, while ids for deletion go in the query string. Both list calls return the
 * DTOResDesktopObject struct, which holds a page of items, a total and paging options.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Servives;
using System;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services.Backend;

public class DesktopFastrSettingsService : HttpClientServiceBase, IDesktopFastrSettingsService
{
    public DesktopFastrSettingsService(HttpClient client) : base(client)
    {
    }

    /// <summary>
    /// The cloud account id is placed in the path as a segment, not in the query string.
    /// </summary>
    public async Task<FastrSettings?> GetByCloudAccountId(Guid cloudAccountId, string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<FastrSettings?>(HttpMethod.Get, $"/api/fastrsettings/get_by_cloud_account/{cloudAccountId}", null, token, cancellationToken);
    }

    /// <summary>
    /// Because the result is a struct, this call never yields null, though Data inside it may still
    /// be null.
    /// </summary>
    public async Task<DTOResDesktopObject<FastrSettings>> GetAll(string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<DTOResDesktopObject<FastrSettings>>(HttpMethod.Get, "/api/fastrsettings/get_all", null, token, cancellationToken);
    }

    /// <summary>
    /// The user id is appended as a path segment to the same get_all route.
    /// </summary>
    public async Task<DTOResDesktopObject<FastrSettings>> GetAllForUser(Guid userId, string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<DTOResDesktopObject<FastrSettings>>(HttpMethod.Get, $"/api/fastrsettings/get_all/{userId}", null, token, cancellationToken);
    }

    public async Task<FastrSettings?> Insert(FastrSettings value, string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<FastrSettings?>(HttpMethod.Post, "/api/fastrsettings/insert", value, token, cancellationToken);
    }

    /// <summary>
    /// Takes no user id argument, so the request identifies no user beyond what the value itself
    /// holds. The same applies to UpdateForUser.
    /// </summary>
    public async Task<FastrSettings?> InsertForUser(FastrSettings value, string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<FastrSettings?>(HttpMethod.Post, "/api/fastrsettings/insert_for_user", value, token, cancellationToken);
    }

    public async Task<FastrSettings?> Update(FastrSettings value, string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<FastrSettings?>(HttpMethod.Put, "/api/fastrsettings/update", value, token, cancellationToken);
    }

    public async Task<FastrSettings?> UpdateForUser(FastrSettings value, string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<FastrSettings?>(HttpMethod.Put, "/api/fastrsettings/update_for_user", value, token, cancellationToken);
    }

    /// <summary>
    /// Unlike the get calls, the id here goes in the query string.
    /// </summary>
    public async Task Delete(Guid id, string token, CancellationToken cancellationToken = default)
    {
        await SendAsync(HttpMethod.Delete, $"/api/fastrsettings/delete?id={id}", null, token, cancellationToken);
    }

    public async Task DeleteForUser(Guid id, string token, CancellationToken cancellationToken = default)
    {
        await SendAsync(HttpMethod.Delete, $"/api/fastrsettings/delete_for_user?id={id}", null, token, cancellationToken);
    }
}
