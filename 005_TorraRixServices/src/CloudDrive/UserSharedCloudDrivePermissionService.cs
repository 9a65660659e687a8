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
    /// Data service for permissions of single users on shared cloud drives. Storage, security
    /// checks, logging and event dispatch come from the base service unchanged.
    /// </summary>
    public class UserSharedCloudDrivePermissionService : ServiceBase<UserSharedCloudDrivePermission>, IUserSharedCloudDrivePermissionService
    {
        public UserSharedCloudDrivePermissionService(Data.IConnectionStringProvider connection,
            IUserProvider user, ILoggerFactory loggerFactory)
        : base(connection, user, loggerFactory)
        {
        }

        /// <summary>
        /// Lists the users with a permission on a shared cloud drive. Deleted ones are left out; the predicate filters User.
        /// </summary>
        public DTOCollection<UserSharedCloudDrivePermissionDTO> GetUsersAssignedToSharedClouDrive(Guid sharedCloudDriveId, DTOFilterOption options, Expression<Func<User, bool>> predicate = null)
        {
            using var context = new MainContext(this, CurrentUser);
            return context.UserSharedCloudDrivePermissions.Where(t => t.SharedCloudDriveId == sharedCloudDriveId)
                .Join(context.Users.Where(o => !o.Deleted).Where(predicate ?? (o => true)), t => t.UserId, o => o.Id,
                    (t, o) => new UserSharedCloudDrivePermissionDTO { User = o, SharedClouDrive = t.SharedCloudDrive, Permission = t })
                .ToDTOCollection(options);
        }

        /// <summary>
        /// Lists the shared cloud drives a user has a permission on. Deleted ones are left out; the predicate filters SharedCloudDrive.
        /// </summary>
        public DTOCollection<UserSharedCloudDrivePermissionDTO> GetSharedCloudDrivesAssignedToUser(Guid userId, DTOFilterOption options, Expression<Func<SharedCloudDrive, bool>> predicate = null)
        {
            using var context = new MainContext(this, CurrentUser);
            return context.UserSharedCloudDrivePermissions.Where(t => t.UserId == userId)
                .Join(context.SharedCloudDrives.Where(o => !o.Deleted).Where(predicate ?? (o => true)), t => t.SharedCloudDriveId, o => o.Id,
                    (t, o) => new UserSharedCloudDrivePermissionDTO { SharedClouDrive = o, User = t.User, Permission = t })
                .ToDTOCollection(options);
        }
    }
}
