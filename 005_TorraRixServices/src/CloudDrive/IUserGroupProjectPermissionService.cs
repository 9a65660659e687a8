/*
 * Contract for user-group-to-project permission links, with the inherited read and write
 * operations plus one lookup from each end of the link.
 */
using System;
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Services.DTO;
using TorraRix.Servives;

namespace TorraRix.Services.CloudDrive
{
    public interface IUserGroupProjectPermissionService : IServiceBaseRead<UserGroupProjectPermission>, IServiceBaseWrite<UserGroupProjectPermission>
    {
        /// <summary>
        /// The optional predicate filters UserGroup rows and defaults to null, while projectId
        /// fixes the other side.
        /// </summary>
        DTOCollection<UserGroupProjectPermissionDTO> GetUserGroupsAssignedToProject(Guid projectId, DTOFilterOption options, Expression<Func<UserGroup, bool>> predicate = null);
        /// <summary>
        /// Mirror lookup: userGroupId is fixed and the optional predicate filters Project instead.
        /// </summary>
        DTOCollection<UserGroupProjectPermissionDTO> GetProjectsAssignedToUserGroup(Guid userGroupId, DTOFilterOption options, Expression<Func<Project, bool>> predicate = null);
    }
}
