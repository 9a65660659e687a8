using System.Linq;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services.CloudDrive;

public class ProjectSharedCloudDriveService : ServiceBase<ProjectSharedCloudDrive>, IProjectSharedCloudDriveService
{
    public ProjectSharedCloudDriveService(IConnectionStringProvider connection, IUserProvider user, ILoggerFactory loggerFactory) : base(connection, user, loggerFactory)
    {
    }

    /// <summary>
    /// Drops links whose drive and project pair already exists, so only new pairs are inserted.
    /// </summary>
    protected override void BeforeInsert(object sender, CancelableOperationEventArgs<ProjectSharedCloudDrive> e)
    {
        using var rep = this.CreateRepository();

        // ToList forces the filter to run now, while the repository is still open. Each entity
        // costs one existence query, and duplicates within the same batch are not removed by this
        // check.
        e.Entities = e.Entities.Where(entity =>
            !rep.Set().Any(k => k.SharedCloudDriveId == entity.SharedCloudDriveId && k.ProjectId == entity.ProjectId)
        ).ToList();
    }
}
