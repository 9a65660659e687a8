/*
 * Builds a page of user groups with their linked projects, users and shared cloud drives. Groups
 * matching the predicate are fetched first, and the ids of the returned groups drive three batched
 * join queries, one per kind of link. Each query skips deleted targets, is materialized, and is
 * grouped into a lookup keyed by group id. Each group is then mapped to a details DTO that carries
 * the group's original total.
 */
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Log;
using TorraRix.Security;
using TorraRix.Servives;
using TorraRix.Services.DTO;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace TorraRix.Services.Management
{
    public class UserGroupService(IConnectionStringProvider connection, IUserProvider user, ILoggerFactory loggerFactory) :
     ServiceBase<UserGroup>(connection, user, loggerFactory), IUserGroupService
    {
        /// <summary>
        /// The predicate filters user groups only; option shapes the group collection and is passed
        /// on unchanged to the result.
        /// </summary>
        public DTOCollection<UserGroupWithDetailsDTO> GetAllWithDetails(Expression<Func<UserGroup, bool>> predicate, DTOFilterOption option)
        {
            using (var repo = CreateRepository())
            {
                // Only paged.Data is expanded below, while paged.Total is carried through as the
                // overall count.
                var paged = repo.GetAll(predicate).ToDTOCollection(option);
                // Every detail query filters with this list through Contains, so only link rows
                // belonging to these groups are loaded.
                var groupIds = paged.Data.Select(g => g.Id).ToList();
                // With no groups there is nothing to join, so the three detail queries are skipped
                // but the original total is still reported.
                if (groupIds.Count == 0)
                {
                    return DTOCollection<UserGroupWithDetailsDTO>.FromPrePaginated(Array.Empty<UserGroupWithDetailsDTO>(), paged.Total, option);
                }
                // The detail queries run on their own context, created with this service and the
                // current user, and disposed before the repository.
                using (var mainCtx = new MainContext(this, CurrentUser))
                {
                    // Projects with their permission per group
                    var projectsLookup = mainCtx.UserGroupProjectPermissions
                        .Join(mainCtx.Projects, ugpp => ugpp.ProjectId, p => p.Id, (ugpp, p) => new { ugpp, p })
                        .Where(x => groupIds.Contains(x.ugpp.UserGroupId) && !x.p.Deleted)
                        .OrderBy(x => x.p.Name)
                        .ToList()
                        .Select(x => new
                        {
                            x.ugpp.UserGroupId,
                            ugpp = x.ugpp,
                            p = x.p
                        })
                        .ToLookup(x => x.UserGroupId, x => (x.ugpp, x.p));

                    // Users with their UserUserGroup record                    
                    var usersLookup = mainCtx.UserUserGroups
                        .Join(mainCtx.Users, uug => uug.UserId, u => u.Id, (uug, u) => new { uug, u })
                        .Where(x => groupIds.Contains(x.uug.UserGroupId) && !x.u.Deleted)
                        .OrderByDescending(x => x.u.Username)
                        .ToList()
                        .Select(x => new
                        {
                            x.uug.UserGroupId,
                            uug = x.uug,
                            u = x.u
                        })
                        .ToLookup(x => x.UserGroupId, x => (x.uug, x.u));

                    // SharedCloudDrives with their permission per group                    
                    var drivesLookup = mainCtx.UserGroupSharedCloudDrivePermissions
                        .Join(mainCtx.SharedCloudDrives, ugsdp => ugsdp.SharedCloudDriveId, scd => scd.Id, (ugsdp, scd) => new { ugsdp, scd })
                        .Where(x => groupIds.Contains(x.ugsdp.UserGroupId) && !x.scd.Deleted)
                        .OrderBy(x => x.scd.Name)
                        .ToList()
                        .Select(x => new
                        {
                            x.ugsdp.UserGroupId,
                            ugsdp = x.ugsdp,
                            scd = x.scd
                        })
                        .ToLookup(x => x.UserGroupId, x => (x.ugsdp, x.scd));

                    // Transform results
                    var list = paged.Data.Select(g => new UserGroupWithDetailsDTO
                    {
                        Id = g.Id,
                        Name = g.Name,
                        Description = g.Description,
                        ProjectsData = [.. projectsLookup[g.Id].Select(p => new UserGroupProjectPermissionDTO { Project = p.p, Permission = p.ugpp })],
                        UsersData = [.. usersLookup[g.Id].Select(u => new UserUserGroupDTO { User = u.u, UserUserGroup = u.uug })],
                        DrivesData = [.. drivesLookup[g.Id].Select(d => new UserGroupSharedCloudDrivePermissionDTO { SharedCloudDrive = d.scd, Permission = d.ugsdp })]
                    }).ToArray();
                    // The lookup indexer yields an empty sequence for a missing key, so a group
                    // with no links gets empty arrays rather than null. Projects and drives are
                    // listed by name ascending and users by username descending.
                    return DTOCollection<UserGroupWithDetailsDTO>.FromPrePaginated(list, paged.Total, option);
                }
            }
        }
    }


}
