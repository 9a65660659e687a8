/*
 * Declares asynchronous calls for projects: insert, paged listing with or without details, update
 * and delete, plus the links between projects and shared cloud drives. Every call takes a token
 * string first and an optional cancellation token last.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using System;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services.Backend
{
    public interface IProjectService
    {
        Task<Project?> InsertProject(string token, Project project, CancellationToken cancellationToken = default);

        /// <summary>
        /// name is an optional filter, and null means no filter.
        /// </summary>
        Task<DTOResDesktopObject<Project>> GetProjects(string token, int page, int pagesize, string sortfield, bool descending, string? name, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the same arguments as GetProjects, including the optional name filter, but pages
        /// ProjectWithDetailsDTO rows.
        /// </summary>
        Task<DTOResDesktopObject<ProjectWithDetailsDTO>> GetProjectsWithDetails(string token, int page, int pagesize, string sortfield, bool descending, string? name, CancellationToken cancellationToken = default);

        Task<Project?> UpdateProject(string token, Project project, CancellationToken cancellationToken = default);

        Task DeleteProject(string token, Guid id, CancellationToken cancellationToken = default);


        /// <summary>
        /// Both assignment queries page SharedCloudDriveProjectDTO rows, one filtered by project id
        /// and the other by shared cloud drive id.
        /// </summary>
        Task<DTOResDesktopObject<SharedCloudDriveProjectDTO>> GetAssignedSharedCloudDrives(string token, int page, int pagesize, string sortfield, bool descending, Guid projectId, CancellationToken cancellationToken = default);

        Task<DTOResDesktopObject<SharedCloudDriveProjectDTO>> GetAssignedProjects(string token, int page, int pagesize, string sortfield, bool descending, Guid sharedCloudDriveId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Assignment takes an array, so several links go in one call, while unassignment removes a
        /// single link by its own Guid.
        /// </summary>
        Task AssignSharedCloudDrive(string token, ProjectSharedCloudDrive[] projectSharedCloudDrive, CancellationToken cancellationToken = default);
        Task UnAssignSharedCloudDrive(string token, Guid projectSharedCloudDriveId, CancellationToken cancellationToken = default);
    }
}
