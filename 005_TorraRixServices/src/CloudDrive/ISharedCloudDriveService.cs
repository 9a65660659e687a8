/*
 * Shared cloud drive contract: the inherited read and write operations plus three queries, one per
 * user and two filtered by predicate and options.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Services.DTO;
using TorraRix.Servives;

namespace TorraRix.Services.CloudDrive
{
    public interface ISharedCloudDriveService: IServiceBaseRead<SharedCloudDrive>, IServiceBaseWrite<SharedCloudDrive>
    {
        /// <summary>
        /// Unlike the other queries here, this returns a plain List with no filter options, and it
        /// takes a cancellation token that defaults to none.
        /// </summary>
        List<UserSharedCloudDrivePermission> GetSharedCloudDriveAssignedToUser(Guid userId, CancellationToken cancellationToken=default);
        DTOCollection<SharedCloudDrive> GetSharedDriveWithAccount(Expression<Func<SharedCloudDrive, bool>> predicate, DTOFilterOption option);
        /// <summary>
        /// Same predicate and option shape as GetSharedDriveWithAccount, but it returns detail DTOs
        /// instead of entities.
        /// </summary>
        DTOCollection<SharedCloudDriveWithDetailsDTO> GetAllWithDetails(Expression<Func<SharedCloudDrive, bool>> predicate, DTOFilterOption option);
    }
}
