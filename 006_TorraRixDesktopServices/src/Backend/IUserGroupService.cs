/*
 * Declares asynchronous calls for user groups: insert, paged listing with or without details,
 * update, delete, user-to-group assignments and a bulk import of user-group relations. Every call
 * takes a token string first and an optional cancellation token last.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Security.Authentication;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services.Backend
{
    public interface IUserGroupService
    {
        Task<UserGroup?> InsertuserGroup(string token, UserGroup userGroup, CancellationToken cancellationToken = default);

        Task<DTOResDesktopObject<UserGroup>> GetUserGroups(string token, int page, int pagesize, string sortfield, bool descending, string? name, CancellationToken cancellationToken = default);

        Task<DTOResDesktopObject<UserGroupWithDetailsDTO>> GetUserGroupsWithDetails(string token, int page, int pagesize, string sortfield, bool descending, string? name, CancellationToken cancellationToken = default);


        Task<UserGroup?> UpdateUserGroup(string token, UserGroup userGroup, CancellationToken cancellationToken = default);

        Task DeleteUserGroup(string token, Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Both assignment queries page UserUserGroupDTO rows. One lists a group's users filtered
        /// by an optional username, and the other lists a user's groups filtered by an optional
        /// name.
        /// </summary>
        Task<DTOResDesktopObject<UserUserGroupDTO>> GetAssignedUsers(string token, int page, int pagesize, string sortfield, bool descending, Guid userGroupId, string? username, CancellationToken cancellationToken = default);
        Task<DTOResDesktopObject<UserUserGroupDTO>> GetAssignedUserGroups(string token, int page, int pagesize, string sortfield, bool descending, Guid userId, string? name, CancellationToken cancellationToken = default);
        /// <summary>
        /// AssignUser takes an array of links, while UnAssignUser removes one link by its own id.
        /// </summary>
        Task AssignUser(string token, UserUserGroup[] userUserGroup, CancellationToken cancellationToken = default);
        Task UnAssignUser(string token, Guid userUserGroupId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Takes the List&lt;UserUserGroupRelation&gt; shape that ISSOService.GetUserUserGroups
        /// returns.
        /// </summary>
        Task ImportUsers(string token, List<UserUserGroupRelation> values, CancellationToken cancellationToken = default);
    }
}
