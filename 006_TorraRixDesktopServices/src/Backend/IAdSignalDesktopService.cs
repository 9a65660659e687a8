/*
 * Backend calls for materials: add one, fetch a page filtered by an optional title, and compare
 * materials. None of the cancellation tokens has a default, so every caller must pass one.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Services;

namespace TorraRix.Desktop.Services.Backend;

public interface IAdSignalDesktopService
{
    Task<CreateMaterialResponse> AddMaterial(string token, AddMaterialRequest request, CancellationToken cancellationToken);
    Task<DTOResDesktopObject<Material>> GetMaterial(string token, int page, string? title, CancellationToken cancellationToken);
    Task<CompareMaterialsResponse> CompareMaterials(string token, CompareMaterialsRequest request, CancellationToken cancellationToken);
}
