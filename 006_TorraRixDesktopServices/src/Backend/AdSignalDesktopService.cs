/*
 * Calls three desktop material endpoints, one each for adding material, listing it by page and
 * title, and comparing materials. Each call goes through the inherited SendAsync with the caller's
 * token. The paged listing returns DTOResDesktopObject, a struct holding the items of one page
 * alongside Total and paging Options. DesktopFastrSettingsService reuses the same struct.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Servives;
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorraRix.Services;

namespace TorraRix.Desktop.Services.Backend;

public class AdSignalDesktopService : HttpClientServiceBase, IAdSignalDesktopService
{
    public AdSignalDesktopService(HttpClient client) : base(client)
    {
    }

    public async Task<CreateMaterialResponse?> AddMaterial(string token, AddMaterialRequest request, CancellationToken cancellationToken)
    {
        return await SendAsync<CreateMaterialResponse?>(HttpMethod.Post, "/api/desktop/add_material", request, token, cancellationToken);
    }

    /// <summary>
    /// The result type is a struct, so this task never yields a null wrapper, even when the list
    /// inside it is missing.
    /// </summary>
    public async Task<DTOResDesktopObject<Material>> GetMaterial(string token, int page, string title, CancellationToken cancellationToken)
    {
        // title is escaped, so characters like '&' or '#' stay in its value; page is sent as given
        // with no range check.
        string path = $"/api/desktop/get_materials?page={page}&title={Uri.EscapeDataString(title ?? string.Empty)}";
        return await SendAsync<DTOResDesktopObject<Material>>(HttpMethod.Get, path, null, token, cancellationToken);
    }

    public async Task<CompareMaterialsResponse?> CompareMaterials(string token, CompareMaterialsRequest request, CancellationToken cancellationToken)
    {
        return await SendAsync<CompareMaterialsResponse?>(HttpMethod.Post, "/api/desktop/compare_materials", request, token, cancellationToken);
    }
}

/// <summary>
/// Data is a reference-typed property and is null in a default instance, so callers must check it
/// before enumerating.
/// </summary>
public struct DTOResDesktopObject<T>
{
    public List<T> Data { get; set; }
    public int Total { get; set; }
    public DTOResOption Options { get; set; }
}

/// <summary>
/// Carries the PageSize and Page values returned by the server.
/// </summary>
public struct DTOResOption
{
    public int PageSize { get; set; }
    public int Page { get; set; }
}
