using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Services.DTO;
using TorraRix.Entities;
using TorraRix.Security;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using System.ComponentModel.Design;

namespace TorraRix.Services.CloudDrive
{
    /// <summary>
    /// Data service for permissions of user groups on shared cloud drives. Storage, security
    /// checks, logging and event dispatch come from the base service unchanged.
    /// </summary>
    public class UserGroupSharedCloudDrivePermissionService : ServiceBase<UserGroupSharedCloudDrivePermission>, IUserGroupSharedCloudDrivePermissionService
    {
        public UserGroupSharedCloudDrivePermissionService(Data.IConnectionStringProvider connection,
            IUserProvider user, ILoggerFactory loggerFactory)
        : base(connection, user, loggerFactory)
        {
        }

        /// <summary>
        /// Lists the user groups with a permission on a shared cloud drive. Deleted ones are left out; the predicate filters UserGroup.
        /// </summary>
        public DTOCollection<UserGroupSharedCloudDrivePermissionDTO> GetUserGroupsAssignedToSharedCloudDrive(Guid sharedCloudDriveId, DTOFilterOption options, Expression<Func<UserGroup, bool>> predicate = null)
        {
            using var context = new MainContext(this, CurrentUser);
            return context.UserGroupSharedCloudDrivePermissions.Where(t => t.SharedCloudDriveId == sharedCloudDriveId)
                .Join(context.UserGroups.Where(o => !o.Deleted).Where(predicate ?? (o => true)), t => t.UserGroupId, o => o.Id,
                    (t, o) => new UserGroupSharedCloudDrivePermissionDTO { UserGroup = o, SharedCloudDrive = t.SharedCloudDrive, Permission = t })
                .ToDTOCollection(options);
        }

        /// <summary>
        /// Lists the shared cloud drives a user group has a permission on. Deleted ones are left out; the predicate filters SharedCloudDrive.
        /// </summary>
        public DTOCollection<UserGroupSharedCloudDrivePermissionDTO> GetSharedCloudDrivesAssignedToUserGroup(Guid userGroupId, DTOFilterOption options, Expression<Func<SharedCloudDrive, bool>> predicate = null)
        {
            using var context = new MainContext(this, CurrentUser);
            return context.UserGroupSharedCloudDrivePermissions.Where(t => t.UserGroupId == userGroupId)
                .Join(context.SharedCloudDrives.Where(o => !o.Deleted).Where(predicate ?? (o => true)), t => t.SharedCloudDriveId, o => o.Id,
                    (t, o) => new UserGroupSharedCloudDrivePermissionDTO { SharedCloudDrive = o, UserGroup = t.UserGroup, Permission = t })
                .ToDTOCollection(options);
        }
    }
}
