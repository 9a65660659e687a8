/*
 * Declares asynchronous permission calls for four pairings: users or user groups, each against
 * projects or shared cloud drives. Every pairing has the same five calls: add and edit taking an
 * array of permission records, delete by a permission Guid, and two paged queries listing the
 * pairing from each side. Every call takes a token string first and an optional cancellation token
 * last.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using System;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services.Backend
{
    public interface IUserPermissionService
    {
        /// <summary>
        /// Add and Edit both take an array, so several permissions are written per call. Delete
        /// removes one by the permission's own id, not by the user or project id.
        /// </summary>
        Task AddUserProjectPermission(string token, UserProjectPermission[] permissions, CancellationToken cancellationToken = default);
        Task EditUserProjectPermission(string token, UserProjectPermission[] permissions, CancellationToken cancellationToken = default);
        Task DeleteUserProjectPermission(string token, Guid permissionId, CancellationToken cancellationToken = default);
        /// <summary>
        /// The id argument sets the query direction: a project id lists its users and a user id
        /// lists its projects. Both calls page UserProjectPermissionDTO rows, with page, pagesize,
        /// sortfield and descending controlling the slice and order. The user-side query filters by
        /// an optional username, and the project-side query by an optional name.
        /// </summary>
        Task<DTOResDesktopObject<UserProjectPermissionDTO>> GetUsersAssignedToProject(string token, Guid projectId, int page, int pagesize, string sortfield, bool descending, string? username, CancellationToken cancellationToken = default);
        Task<DTOResDesktopObject<UserProjectPermissionDTO>> GetProjectsAssignedToUser(string token, Guid userId, int page, int pagesize, string sortfield, bool descending, string? name, CancellationToken cancellationToken = default);

        Task AddUserSharedCloudDrivePermission(string token, UserSharedCloudDrivePermission[] permissions, CancellationToken cancellationToken = default);
        Task EditUserSharedCloudDrivePermission(string token, UserSharedCloudDrivePermission[] permissions, CancellationToken cancellationToken = default);
        Task DeleteUserSharedCloudDrivePermission(string token, Guid permissionId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Shared cloud drive permissions for users follow the same shape, paging
        /// UserSharedCloudDrivePermissionDTO rows in both directions.
        /// </summary>
        Task<DTOResDesktopObject<UserSharedCloudDrivePermissionDTO>> GetUsersAssignedToSharedCloudDrive(string token, Guid sharedCloudDriveId, int page, int pagesize, string sortfield, bool descending, string? username, CancellationToken cancellationToken = default);
        Task<DTOResDesktopObject<UserSharedCloudDrivePermissionDTO>> GetSharedCloudDrivesAssignedToUser(string token, Guid userId, int page, int pagesize, string sortfield, bool descending, string? name, CancellationToken cancellationToken = default);

        Task AddUserGroupProjectPermission(string token, UserGroupProjectPermission[] permissions, CancellationToken cancellationToken = default);
        Task EditUserGroupProjectPermission(string token, UserGroupProjectPermission[] permissions, CancellationToken cancellationToken = default);
        Task DeleteUserGroupProjectPermission(string token, Guid permissionId, CancellationToken cancellationToken = default);
        /// <summary>
        /// For user groups, both directions filter by an optional name, whereas the user pairings
        /// use username when listing users.
        /// </summary>
        Task<DTOResDesktopObject<UserGroupProjectPermissionDTO>> GetUserGroupsAssignedToProject(string token, Guid projectId, int page, int pagesize, string sortfield, bool descending, string? name, CancellationToken cancellationToken = default);
        Task<DTOResDesktopObject<UserGroupProjectPermissionDTO>> GetProjectsAssignedToUserGroup(string token, Guid userGroupId, int page, int pagesize, string sortfield, bool descending, string? name, CancellationToken cancellationToken = default);

        Task AddUserGroupSharedCloudDrivePermission(string token, UserGroupSharedCloudDrivePermission[] permissions, CancellationToken cancellationToken = default);
        Task EditUserGroupSharedCloudDrivePermission(string token, UserGroupSharedCloudDrivePermission[] permissions, CancellationToken cancellationToken = default);
        Task DeleteUserGroupSharedCloudDrivePermission(string token, Guid permissionId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Shared cloud drive permissions for groups page UserGroupSharedCloudDrivePermissionDTO
        /// rows from either the drive's side or the group's side.
        /// </summary>
        Task<DTOResDesktopObject<UserGroupSharedCloudDrivePermissionDTO>> GetUserGroupsAssignedToSharedCloudDrive(string token, Guid sharedCloudDriveId, int page, int pagesize, string sortfield, bool descending, string? name, CancellationToken cancellationToken = default);
        Task<DTOResDesktopObject<UserGroupSharedCloudDrivePermissionDTO>> GetSharedCloudDrivesAssignedToUserGroup(string token, Guid userGroupId, int page, int pagesize, string sortfield, bool descending, string? name, CancellationToken cancellationToken = default);

    }
}
