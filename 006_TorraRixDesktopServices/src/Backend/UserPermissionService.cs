/*
 * Client-side wrapper over the permission endpoints for four grant kinds: a user or a user group,
 * each on a project or on a shared cloud drive. Each kind has an add that POSTs an array, an edit
 * that PUTs an array to the same path, and a delete that sends DELETE to that path with the Guid
 * as the id query value. Eight paged lookups list grants from either side, from a user or group to
 * its resources or from a resource to its users or groups. Every call goes through the inherited
 * SendAsync with the caller's token, and the class keeps no state of its own.
 */
namespace TorraRix.Desktop.Services.Backend;

using TorraRix.Entities;
using TorraRix.Servives;

public class UserPermissionService : HttpClientServiceBase, IUserPermissionService
{
    /// <summary>
    /// This only forwards the HttpClient to the base class and initialises nothing else.
    /// </summary>
    public UserPermissionService(HttpClient client) : base(client)
    {
    }

    /// <summary>
    /// All permissions in the array go out in one request body, and nothing here checks for a null
    /// or empty array.
    /// </summary>
    public async Task AddUserGroupProjectPermission(string token, UserGroupProjectPermission[] permissions, CancellationToken cancellationToken = default)
    {
        await SendAsync(HttpMethod.Post, "/api/permission/usergroups_project_permission", permissions, token, cancellationToken);
    }

    /// <summary>
    /// This has the same batch POST shape as the project variant, used for group grants on shared
    /// cloud drives.
    /// </summary>
    public async Task AddUserGroupSharedCloudDrivePermission(string token, UserGroupSharedCloudDrivePermission[] permissions, CancellationToken cancellationToken = default)
    {
        await SendAsync(HttpMethod.Post, "/api/permission/usergroup_sharedclouddrive_permission", permissions, token, cancellationToken);
    }

    /// <summary>
    /// This batch POST of direct user grants on projects shares its path with
    /// EditUserProjectPermission and DeleteUserProjectPermission.
    /// </summary>
    public async Task AddUserProjectPermission(string token, UserProjectPermission[] permissions, CancellationToken cancellationToken = default)
    {
        await SendAsync(HttpMethod.Post, "/api/permission/users_project_permission", permissions, token, cancellationToken);
    }

    /// <summary>
    /// This batch POST of direct user grants on shared cloud drives uses the path that its Edit and
    /// Delete counterparts also use.
    /// </summary>
    public async Task AddUserSharedCloudDrivePermission(string token, UserSharedCloudDrivePermission[] permissions, CancellationToken cancellationToken = default)
    {
        await SendAsync(HttpMethod.Post, "/api/permission/users_sharedclouddrive_permision", permissions, token, cancellationToken);
    }

    public async Task DeleteUserGroupProjectPermission(string token, Guid permissionId, CancellationToken cancellationToken = default)
    {
        // No body is sent, so the permission Guid in the query is the only argument that reaches
        // the request apart from the token.
        await SendAsync(HttpMethod.Delete, $"/api/permission/usergroups_project_permission?id={permissionId}", null, token, cancellationToken);
    }

    public async Task DeleteUserGroupSharedCloudDrivePermission(string token, Guid permissionId, CancellationToken cancellationToken = default)
    {
        // Like the group project delete, this sends only the Guid as the id value on the add and
        // edit path.
        await SendAsync(HttpMethod.Delete, $"/api/permission/usergroup_sharedclouddrive_permission?id={permissionId}", null, token, cancellationToken);
    }

    public async Task DeleteUserProjectPermission(string token, Guid permissionId, CancellationToken cancellationToken = default)
    {
        // This deletes a single grant by id; removing several grants needs one call each.
        await SendAsync(HttpMethod.Delete, $"/api/permission/users_project_permission?id={permissionId}", null, token, cancellationToken);
    }

    public async Task DeleteUserSharedCloudDrivePermission(string token, Guid permissionId, CancellationToken cancellationToken = default)
    {
        // This has the same id-only DELETE shape as the other three deletes.
        await SendAsync(HttpMethod.Delete, $"/api/permission/users_sharedclouddrive_permision?id={permissionId}", null, token, cancellationToken);
    }

    public async Task EditUserGroupProjectPermission(string token, UserGroupProjectPermission[] permissions, CancellationToken cancellationToken = default)
    {
        // The path is identical to the add's and only PUT versus POST tells the two apart, so a
        // changed path must be changed for both methods and the delete.
        await SendAsync(HttpMethod.Put, "/api/permission/usergroups_project_permission", permissions, token, cancellationToken);
    }

    public async Task EditUserGroupSharedCloudDrivePermission(string token, UserGroupSharedCloudDrivePermission[] permissions, CancellationToken cancellationToken = default)
    {
        // This is the PUT counterpart of AddUserGroupSharedCloudDrivePermission and sends the
        // whole array in one body.
        await SendAsync(HttpMethod.Put, "/api/permission/usergroup_sharedclouddrive_permission", permissions, token, cancellationToken);
    }

    public async Task EditUserProjectPermission(string token, UserProjectPermission[] permissions, CancellationToken cancellationToken = default)
    {
        // This replaces direct user project grants in one batch PUT on the shared path.
        await SendAsync(HttpMethod.Put, "/api/permission/users_project_permission", permissions, token, cancellationToken);
    }

    public async Task EditUserSharedCloudDrivePermission(string token, UserSharedCloudDrivePermission[] permissions, CancellationToken cancellationToken = default)
    {
        // This is the batch PUT counterpart of AddUserSharedCloudDrivePermission.
        await SendAsync(HttpMethod.Put, "/api/permission/users_sharedclouddrive_permision", permissions, token, cancellationToken);
    }

    /// <summary>
    /// The name filter is escaped, other query values are interpolated as is, and the boolean goes out as "True" or "False".
    /// </summary>
    public async Task<DTOResDesktopObject<Models.UserProjectPermissionDTO>> GetProjectsAssignedToUser(string token, Guid userId, int page, int pagesize, string sortfield, bool descending, string name, CancellationToken cancellationToken = default)
    {
        // Example: page 2, size 10, sort Name, ascending, null name gives ?userId=<hyphenated
        // guid>&page=2&name=&pagesize=10&sortfield=Name&descending=False.
        var url = $"/api/permission/get_projects_assigned_to_user?userId={userId}&page={page}&name={Uri.EscapeDataString(name ?? string.Empty)}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
        return await SendAsync<DTOResDesktopObject<Models.UserProjectPermissionDTO>>(HttpMethod.Get, url, null, token, cancellationToken);
    }

    public async Task<DTOResDesktopObject<Models.UserGroupProjectPermissionDTO>> GetProjectsAssignedToUserGroup(string token, Guid userGroupId, int page, int pagesize, string sortfield, bool descending, string name, CancellationToken cancellationToken = default)
    {
        // This uses the same query layout as GetProjectsAssignedToUser with userGroupId leading,
        // and it returns UserGroupProjectPermissionDTO, the same type
        // GetUserGroupsAssignedToProject returns.
        var url = $"/api/permission/get_projects_assigned_to_usergroup?userGroupId={userGroupId}&page={page}&name={Uri.EscapeDataString(name ?? string.Empty)}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
        return await SendAsync<DTOResDesktopObject<Models.UserGroupProjectPermissionDTO>>(HttpMethod.Get, url, null, token, cancellationToken);
    }

    public async Task<DTOResDesktopObject<Models.UserSharedCloudDrivePermissionDTO>> GetSharedCloudDrivesAssignedToUser(string token, Guid userId, int page, int pagesize, string sortfield, bool descending, string name, CancellationToken cancellationToken = default)
    {
        // This uses the same layout keyed by userId and returns UserSharedCloudDrivePermissionDTO,
        // which GetUsersAssignedToSharedCloudDrive also returns.
        var url = $"/api/permission/get_sharedclouddrive_assigned_to_user?userId={userId}&page={page}&name={Uri.EscapeDataString(name ?? string.Empty)}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
        return await SendAsync<DTOResDesktopObject<Models.UserSharedCloudDrivePermissionDTO>>(HttpMethod.Get, url, null, token, cancellationToken);
    }

    public async Task<DTOResDesktopObject<Models.UserGroupSharedCloudDrivePermissionDTO>> GetSharedCloudDrivesAssignedToUserGroup(string token, Guid userGroupId, int page, int pagesize, string sortfield, bool descending, string name, CancellationToken cancellationToken = default)
    {
        // This uses the same layout keyed by userGroupId, and a null name still sends an empty
        // name= pair.
        var url = $"/api/permission/get_sharedclouddrive_assigned_to_usergroup?userGroupId={userGroupId}&page={page}&name={Uri.EscapeDataString(name ?? string.Empty)}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
        return await SendAsync<DTOResDesktopObject<Models.UserGroupSharedCloudDrivePermissionDTO>>(HttpMethod.Get, url, null, token, cancellationToken);
    }

    public async Task<DTOResDesktopObject<Models.UserGroupProjectPermissionDTO>> GetUserGroupsAssignedToProject(string token, Guid projectId, int page, int pagesize, string sortfield, bool descending, string name, CancellationToken cancellationToken = default)
    {
        // This is the reverse of GetProjectsAssignedToUserGroup: the project id leads and name
        // filters the groups.
        var url = $"/api/permission/get_usergroups_assigned_to_project?projectId={projectId}&page={page}&name={Uri.EscapeDataString(name ?? string.Empty)}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
        return await SendAsync<DTOResDesktopObject<Models.UserGroupProjectPermissionDTO>>(HttpMethod.Get, url, null, token, cancellationToken);
    }

    public async Task<DTOResDesktopObject<Models.UserGroupSharedCloudDrivePermissionDTO>> GetUserGroupsAssignedToSharedCloudDrive(string token, Guid sharedCloudDriveId, int page, int pagesize, string sortfield, bool descending, string name, CancellationToken cancellationToken = default)
    {
        // The drive Guid goes out first, before the shared page, name and sort keys.
        var url = $"/api/permission/get_usergroups_assigned_to_sharedclouddrive?sharedCloudDrive={sharedCloudDriveId}&page={page}&name={Uri.EscapeDataString(name ?? string.Empty)}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
        return await SendAsync<DTOResDesktopObject<Models.UserGroupSharedCloudDrivePermissionDTO>>(HttpMethod.Get, url, null, token, cancellationToken);
    }

    public async Task<DTOResDesktopObject<Models.UserProjectPermissionDTO>> GetUsersAssignedToProject(string token, Guid projectId, int page, int pagesize, string sortfield, bool descending, string username, CancellationToken cancellationToken = default)
    {
        // This filters by username rather than name, escaped the same way, and returns
        // UserProjectPermissionDTO like GetProjectsAssignedToUser.
        var url = $"/api/permission/get_users_assigned_to_project?projectId={projectId}&page={page}&username={Uri.EscapeDataString(username ?? string.Empty)}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
        return await SendAsync<DTOResDesktopObject<Models.UserProjectPermissionDTO>>(HttpMethod.Get, url, null, token, cancellationToken);
    }

    public async Task<DTOResDesktopObject<Models.UserSharedCloudDrivePermissionDTO>> GetUsersAssignedToSharedCloudDrive(string token, Guid sharedCloudDriveId, int page, int pagesize, string sortfield, bool descending, string username, CancellationToken cancellationToken = default)
    {
        // This is the user-side twin of GetUserGroupsAssignedToSharedCloudDrive and is keyed by
        // sharedCloudDriveId with a username filter.
        var url = $"/api/permission/get_users_assigned_to_sharedclouddrive?sharedCloudDriveId={sharedCloudDriveId}&page={page}&username={Uri.EscapeDataString(username ?? string.Empty)}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
        return await SendAsync<DTOResDesktopObject<Models.UserSharedCloudDrivePermissionDTO>>(HttpMethod.Get, url, null, token, cancellationToken);
    }
}
