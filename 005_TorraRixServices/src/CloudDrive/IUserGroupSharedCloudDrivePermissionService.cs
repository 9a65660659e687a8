/*
 * Contract for user-group-to-shared-drive permission links: the inherited read and write
 * operations plus a lookup from each end, each returning the same permission DTO.
 */
using System;
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Services.DTO;
using TorraRix.Servives;

namespace TorraRix.Services.CloudDrive
{
    public interface IUserGroupSharedCloudDrivePermissionService : IServiceBaseRead<UserGroupSharedCloudDrivePermission>, IServiceBaseWrite<UserGroupSharedCloudDrivePermission>
    {
        /// <summary>
        /// The drive is fixed by id, and the optional predicate, null by default, narrows the user
        /// groups.
        /// </summary>
        DTOCollection<UserGroupSharedCloudDrivePermissionDTO> GetUserGroupsAssignedToSharedCloudDrive(Guid sharedCloudDriveId, DTOFilterOption options, Expression<Func<UserGroup, bool>> predicate = null);
        /// <summary>
        /// Mirror lookup: the user group is fixed, and the predicate narrows SharedCloudDrive rows
        /// instead.
        /// </summary>
        DTOCollection<UserGroupSharedCloudDrivePermissionDTO> GetSharedCloudDrivesAssignedToUserGroup(Guid userGroupId, DTOFilterOption options, Expression<Func<SharedCloudDrive, bool>> predicate = null);
    }
}
