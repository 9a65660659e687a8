using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Services.DTO;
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

    /// <summary>
    /// Lists the shared cloud drives linked to a project. Deleted ones are left out; the predicate filters SharedCloudDrive.
    /// </summary>
    public DTOCollection<SharedCloudDriveProjectDTO> GetSharedCloudDrivesAssignedToProject(Guid projectId, DTOFilterOption options, Expression<Func<SharedCloudDrive, bool>> predicate = null)
    {
        using var context = new MainContext(this, CurrentUser);
        return context.ProjectSharedCloudDrives.Where(t => t.ProjectId == projectId)
            .Join(context.SharedCloudDrives.Where(o => !o.Deleted).Where(predicate ?? (o => true)), t => t.SharedCloudDriveId, o => o.Id,
                (t, o) => new SharedCloudDriveProjectDTO { SharedCloudDrive = o, Project = t.Project, ProjectSharedCloudDrive = t })
            .ToDTOCollection(options);
    }

    /// <summary>
    /// Lists the projects linked to a shared cloud drive. Deleted ones are left out; the predicate filters Project.
    /// </summary>
    public DTOCollection<SharedCloudDriveProjectDTO> GetProjectsAssignedToSharedCloudDrive(Guid sharedCloudDriveId, DTOFilterOption options, Expression<Func<Project, bool>> predicate = null)
    {
        using var context = new MainContext(this, CurrentUser);
        return context.ProjectSharedCloudDrives.Where(t => t.SharedCloudDriveId == sharedCloudDriveId)
            .Join(context.Projects.Where(o => !o.Deleted).Where(predicate ?? (o => true)), t => t.ProjectId, o => o.Id,
                (t, o) => new SharedCloudDriveProjectDTO { Project = o, SharedCloudDrive = t.SharedCloudDrive, ProjectSharedCloudDrive = t })
            .ToDTOCollection(options);
    }
}
