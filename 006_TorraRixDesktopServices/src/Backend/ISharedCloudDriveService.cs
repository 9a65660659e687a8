/*
 * Declares asynchronous insert, update, delete and paged listing for shared cloud drives, each
 * taking a token string first and an optional cancellation token last.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using System;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services.Backend
{
    public interface ISharedCloudDriveService
    {
        Task<SharedCloudDrive?> InsertSharedCloudDrive(string token, SharedCloudDrive sharedCloudDrive, CancellationToken cancellationToken = default);
        Task<DTOResDesktopObject<SharedCloudDrive>> GetSharedCloudDrives(string token, int page, int pagesize, string sortfield, bool descending, string? name, CancellationToken cancellationToken = default);

        Task<SharedCloudDrive?> UpdateSharedCloudDrive(string token, SharedCloudDrive sharedCloudDrive, CancellationToken cancellationToken = default);

        Task DeleteSharedCloudDrive(string token, Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the same paging, sort and optional name filter as GetSharedCloudDrives, but pages
        /// SharedCloudDriveWithDetailsDTO rows.
        /// </summary>
        Task<DTOResDesktopObject<SharedCloudDriveWithDetailsDTO>> GetSharedCloudDrivesWithDetails(string token, int page, int pagesize, string sortfield, bool descending, string? name, CancellationToken cancellationToken = default);
    }
}
