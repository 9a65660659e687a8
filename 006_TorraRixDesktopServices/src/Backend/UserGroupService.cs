/*
 * Client-side wrapper over the user-group HTTP endpoints: each method builds a relative path and
 * hands it to the inherited SendAsync along with the caller's token and cancellation token. Writes
 * send their argument as the body, while reads and deletes pass a null body and carry everything
 * in the query. Apart from the HttpClient given to its base, the class keeps no state, so calls
 * need no particular order.
 */
namespace TorraRix.Desktop.Services.Backend;

using TorraRix.Entities;
using TorraRix.Security.Authentication;
using TorraRix.Servives;

public class UserGroupService(HttpClient client) : HttpClientServiceBase(client), IUserGroupService
{
    /// <summary>
    /// Posts the group as the request body and returns whatever SendAsync&lt;UserGroup&gt;
    /// produces.
    /// </summary>
    public async Task<UserGroup> InsertuserGroup(string token, UserGroup userGroup, CancellationToken cancellationToken = default)
    {
        return await SendAsync<UserGroup>(HttpMethod.Post, "/api/usergroup/insert", userGroup, token, cancellationToken);
    }

    /// <summary>
    /// The name is escaped; other values are interpolated into the query unescaped, and the boolean
    /// goes out in its default text form, "True" or "False".
    /// </summary>
    public Task<DTOResDesktopObject<UserGroup>> GetUserGroups(string token, int page, int pagesize, string sortfield, bool descending, string name, CancellationToken cancellationToken = default)
    {
        // A null name becomes an empty value, so the name key is always present: page 1, size 20,
        // sort Name, ascending, no name gives
        // get_all?page=1&name=&pagesize=20&sortfield=Name&descending=False.
        var url = $"/api/usergroup/get_all?page={page}&name={Uri.EscapeDataString(name ?? string.Empty)}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
        // The task is returned without await, so an exception thrown synchronously by SendAsync
        // reaches the caller at the call itself, not when the task is awaited.
        return SendAsync<DTOResDesktopObject<UserGroup>>(HttpMethod.Get, url, null, token, cancellationToken);
    }

    public async Task<DTOResDesktopObject<Models.UserGroupWithDetailsDTO>> GetUserGroupsWithDetails(string token, int page, int pagesize, string sortfield, bool descending, string name, CancellationToken cancellationToken = default)
    {
        // Unlike GetUserGroups, this lowercases the boolean, escapes sortfield too and omits name
        // and sortfield when null or empty: page 2, size 10, descending, name ops, no sort field
        // gives get_all_with_details?page=2&pagesize=10&descending=true&name=ops.
        var queryParams = new List<string>
        {
            $"page={page}",
            $"pagesize={pagesize}",
            $"descending={descending.ToString().ToLower()}"
        };
        
        if (!string.IsNullOrEmpty(name))
        {
            queryParams.Add($"name={Uri.EscapeDataString(name)}");
        }
        
        if (!string.IsNullOrEmpty(sortfield))
        {
            queryParams.Add($"sortfield={Uri.EscapeDataString(sortfield)}");
        }
        
        var queryString = string.Join("&", queryParams);
        var url = $"/api/usergroup/get_all_with_details?{queryString}";
        return await SendAsync<DTOResDesktopObject<Models.UserGroupWithDetailsDTO>>(HttpMethod.Get, url, null, token, cancellationToken);
    }

    public Task<UserGroup> UpdateUserGroup(string token, UserGroup userGroup, CancellationToken cancellationToken = default)
    {
        return SendAsync<UserGroup>(HttpMethod.Put, "/api/usergroup/update", userGroup, token, cancellationToken);
    }

    public async Task DeleteUserGroup(string token, Guid id, CancellationToken cancellationToken = default)
    {
        // The Guid goes out in its default hyphenated form as the id value; no body is sent and no
        // result is read.
        await SendAsync(HttpMethod.Delete, $"/api/usergroup/delete?id={id}", null, token, cancellationToken);
    }

    /// <summary>
    /// Filters the users of one group by username; the username is escaped and the sort field is
    /// sent as given, without escaping.
    /// </summary>
    public async Task<DTOResDesktopObject<Models.UserUserGroupDTO>> GetAssignedUsers(string token, int page, int pagesize, string sortfield, bool descending, Guid userGroupId, string username, CancellationToken cancellationToken = default)
    {
        // This uses the same layout as GetUserGroups with userGroupId added, and a null username
        // still sends an empty username= pair.
        var url = $"/api/usergroup/get_assigned_users?page={page}&userGroupId={userGroupId}&username={Uri.EscapeDataString(username ?? string.Empty)}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
        return await SendAsync<DTOResDesktopObject<Models.UserUserGroupDTO>>(HttpMethod.Get, url, null, token, cancellationToken);
    }

    public async Task<DTOResDesktopObject<Models.UserUserGroupDTO>> GetAssignedUserGroups(string token, int page, int pagesize, string sortfield, bool descending, Guid userId, string name, CancellationToken cancellationToken = default)
    {
        // This mirrors GetAssignedUsers, keyed by userId and filtered by name, and returns the
        // same UserUserGroupDTO type.
        var url = $"/api/usergroup/get_assigned_usergroups?page={page}&userId={userId}&name={Uri.EscapeDataString(name ?? string.Empty)}&pagesize={pagesize}&sortfield={sortfield}&descending={descending}";
        return await SendAsync<DTOResDesktopObject<Models.UserUserGroupDTO>>(HttpMethod.Get, url, null, token, cancellationToken);
    }

    public async Task AssignUser(string token, UserUserGroup[] userUserGroup, CancellationToken cancellationToken = default)
    {
        // The whole array goes out as a single POST body rather than one request per entry.
        await SendAsync(HttpMethod.Post, "/api/usergroup/assign_users", userUserGroup, token, cancellationToken);
    }

    public async Task UnAssignUser(string token, Guid userUserGroupId, CancellationToken cancellationToken = default)
    {
        await SendAsync(HttpMethod.Delete, $"/api/usergroup/unassign_user?id={userUserGroupId}", null, token, cancellationToken);
    }

    public async Task ImportUsers(string token, List<UserUserGroupRelation> values, CancellationToken cancellationToken = default)
    {
        // Nothing here checks for an empty list before it is posted.
        await SendAsync(HttpMethod.Post, "/api/usergroup/import_users", values, token, cancellationToken);
    }
}
