/*
 * Builds one page of projects, each with its non-deleted users, user groups and shared cloud
 * drives. The base repository fetches and pages the projects. Their ids then filter three join
 * queries on a MainContext, and each result is grouped into a lookup keyed by project id. Each DTO
 * is filled by indexing those lookups, and the page keeps the total count of the whole match.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix.Services.DTO;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services.CloudDrive
{
    public class ProjectService : ServiceBase<Project>, IProjectService
    {
        /// <summary>
        /// Only passes the connection, user and logger dependencies to ServiceBase, which supplies
        /// CreateRepository and CurrentUser.
        /// </summary>
        public ProjectService(IConnectionStringProvider connection, IUserProvider user, ILoggerFactory loggerFactory)
            : base(connection, user, loggerFactory)
        {
        }

        /// <summary>
        /// Returns the page of projects matching the predicate as ProjectWithDetailsDTO items,
        /// each with its non-deleted users, user groups and shared cloud drives.
        /// Related data is loaded with joins (no Include).
        /// </summary>
        public DTOCollection<ProjectWithDetailsDTO> GetAllWithDetails(
            Expression<Func<Project, bool>> predicate,
            DTOFilterOption option)
        {
            // 1) Projects page
            using var repository = CreateRepository();

            var projects = repository.GetAll(predicate).ToDTOCollection(option);
            // Only the ids on this page filter the later queries, so related rows are loaded for
            // the shown projects alone.
            var projectIds = projects.Data.Select(p => p.Id).ToList();

            // An empty page skips the context and all three queries, but still passes
            // projects.Total. For example, asking for a page past the end of 25 matches returns no
            // items with a total of 25.
            if (projectIds.Count == 0)
            {
                return DTOCollection<ProjectWithDetailsDTO>.FromPrePaginated(Array.Empty<ProjectWithDetailsDTO>(), projects.Total, option);
            }

            // Each query below is made into a list before ToLookup. Grouping keeps each query's
            // sort, so users follow username order, groups follow name order and drives follow
            // reverse name order. Indexing a lookup with an id it lacks yields an empty sequence,
            // so a project with no links gets empty lists.
            using var context = new MainContext(this, CurrentUser);

            // 2) Related users
            var usersLookup = context.UserProjectPermissions
                .Join(context.Users, upp => upp.UserId, u => u.Id, (upp, u) => new { upp, u })
                .Where(x => projectIds.Contains(x.upp.ProjectId) && !x.u.Deleted)
                .OrderBy(x => x.u.Username)
                .ToList()
                .Select(x => new { x.upp.ProjectId, upp = x.upp, u = x.u })
                .ToLookup(x => x.ProjectId, x => (x.upp, x.u));

            // 3) Related groups
            var groupsLookup = context.UserGroupProjectPermissions
                .Join(context.UserGroups, ugpp => ugpp.UserGroupId, ug => ug.Id, (ugpp, ug) => new { ugpp, ug })
                .Where(x => projectIds.Contains(x.ugpp.ProjectId) && !x.ug.Deleted)
                .OrderBy(x => x.ug.Name)
                .ToList()
                .Select(x => new { x.ugpp.ProjectId, ugpp = x.ugpp, ug = x.ug })
                .ToLookup(x => x.ProjectId, x => (x.ugpp, x.ug));

            // 4) Related drives
            var drivesLookup = context.ProjectSharedCloudDrives
                .Join(context.SharedCloudDrives, pscd => pscd.SharedCloudDriveId, scd => scd.Id, (pscd, scd) => new { pscd, scd })
                .Where(x => projectIds.Contains(x.pscd.ProjectId) && !x.scd.Deleted)
                .OrderByDescending(x => x.scd.Name)
                .ToList()
                .Select(x => new { x.pscd.ProjectId, pscd = x.pscd, scd = x.scd })
                .ToLookup(x => x.ProjectId, x => (x.pscd, x.scd));

            // 5) Map to DTO
            var dtos = projects.Data
                .Select(p => new ProjectWithDetailsDTO
                {
                    Id = p.Id,
                    Name = p.Name,
                    Description = p.Description,
                    UsersData = usersLookup[p.Id].Select(u => new UserProjectPermissionDTO { User = u.Item2, Permission = u.Item1 }).ToList(),
                    GroupsData = groupsLookup[p.Id].Select(g => new UserGroupProjectPermissionDTO { UserGroup = g.Item2, Permission = g.Item1 }).ToList(),
                    DrivesData = drivesLookup[p.Id].Select(d => new SharedCloudDriveProjectDTO { SharedCloudDrive = d.Item2, ProjectSharedCloudDrive = d.Item1 }).ToList(),
                })
                .ToArray();

            // The DTOs are already paged, so they are passed as they are, with the total from the
            // first query.
            return DTOCollection<ProjectWithDetailsDTO>.FromPrePaginated(dtos, projects.Total, option);
        }
    }
}
