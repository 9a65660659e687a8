/*
 * Contract for per-user shared-drive permission links, with the inherited read and write
 * operations and one lookup in each direction returning the same DTO.
 */
using System;
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Services.DTO;
using TorraRix.Servives;

namespace TorraRix.Services.CloudDrive
{
    public interface IUserSharedCloudDrivePermissionService: IServiceBaseRead<UserSharedCloudDrivePermission>, IServiceBaseWrite<UserSharedCloudDrivePermission>
    {
        /// <summary>
        /// The drive id is fixed, and the optional predicate, null by default, narrows the users.
        /// </summary>
        DTOCollection<UserSharedCloudDrivePermissionDTO> GetUsersAssignedToSharedClouDrive(Guid sharedCloudDriveId, DTOFilterOption options, Expression<Func<User, bool>> predicate = null);
        /// <summary>
        /// The user id is fixed, and the predicate narrows SharedCloudDrive rows.
        /// </summary>
        DTOCollection<UserSharedCloudDrivePermissionDTO> GetSharedCloudDrivesAssignedToUser(Guid userId, DTOFilterOption options, Expression<Func<SharedCloudDrive, bool>> predicate = null);
    }
}
