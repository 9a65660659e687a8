/*
 * Contract for user-to-user-group membership links, with the inherited read and write operations
 * plus one lookup from each side.
 */
using System;
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Services.DTO;
using TorraRix.Servives;

namespace TorraRix.Services.Management
{
    public interface IUserUserGroupService: IServiceBaseRead<UserUserGroup>, IServiceBaseWrite<UserUserGroup>
    {
        /// <summary>
        /// The group is fixed, and the optional predicate, null by default, narrows users. The
        /// reverse method fixes the user and narrows groups.
        /// </summary>
        DTOCollection<UserUserGroupDTO> GetUsersAssignedToUserGroup(Guid userGroupId, DTOFilterOption options, Expression<Func<User, bool>> predicate = null);
        DTOCollection<UserUserGroupDTO> GetUserGroupsAssignedToUser(Guid userId, DTOFilterOption options, Expression<Func<UserGroup, bool>> predicate = null);
    }
}
