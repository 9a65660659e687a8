/*
 * Contract for the link entity between projects and shared cloud drives, with the inherited read
 * and write operations. Two lookups walk the link from either end and return the same DTO type.
 */
using System;
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Services.DTO;
using TorraRix.Servives;

namespace TorraRix.Services.CloudDrive
{
    public interface IProjectSharedCloudDriveService: IServiceBaseRead<ProjectSharedCloudDrive>, IServiceBaseWrite<ProjectSharedCloudDrive>
    {
        /// <summary>
        /// The optional predicate filters the drive side of the link, while the project side is
        /// fixed by projectId.
        /// </summary>
        DTOCollection<SharedCloudDriveProjectDTO> GetSharedCloudDrivesAssignedToProject(Guid projectId, DTOFilterOption options, Expression<Func<SharedCloudDrive, bool>> predicate = null);
        DTOCollection<SharedCloudDriveProjectDTO> GetProjectsAssignedToSharedCloudDrive(Guid sharedCloudDriveId, DTOFilterOption options, Expression<Func<Project, bool>> predicate = null);
    }
}
