/*
 * OS-level drive service that can register, unregister and open, with a generation string and an
 * adoption flag the caller can set.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Desktop.Services;

public interface ICloudDriveOsService : IRunnableService
{
    ICloudDriveModel Model { get; }
    string? DatabaseGeneration { get; set; }
    bool AdoptedExistingRecords { get; set; }
    Task RegisterAsync();
    Task UnregisterAsync();
    Task OpenAsync();
    /// <summary>
    /// As a static abstract member, this is invoked on the implementing type or through a
    /// constrained generic parameter, never through an instance.
    /// </summary>
    static abstract Task Initialize();
}
