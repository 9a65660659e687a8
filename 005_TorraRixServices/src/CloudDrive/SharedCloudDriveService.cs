/*
 * Reads shared cloud drives for callers in three ways. The first way returns drives with their
 * cloud account attached. The second pages drives, then attaches project allocations, direct user
 * permissions and group permissions for that page using three batched queries keyed by the page's
 * drive ids. The third resolves every drive a given user can reach through direct, group, project
 * or group-via-project permissions. Each method opens its own MainContext from this service and
 * CurrentUser and disposes it before returning. The injected cloud account service is used only to
 * decrypt account keys on the drives returned for a user.
 */
using TorraRix.Data;
using TorraRix.DataAccess;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Log;
using TorraRix.Messaging;
using TorraRix.Security;
using TorraRix.Servives;
using TorraRix.Services.DTO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TorraRix.Services.CloudDrive
{
    public partial class SharedCloudDriveService : ServiceBase<SharedCloudDrive>, ISharedCloudDriveService
    {
        /// <summary>
        /// Used by GetSharedCloudDriveAssignedToUser to decrypt the keys of each returned drive's
        /// cloud account.
        /// </summary>
        private readonly ICloudAccountService _cloudAccountService;

        /// <summary>
        /// The connection, user and logger factory go to ServiceBase; only the cloud account
        /// service is kept here.
        /// </summary>
        public SharedCloudDriveService(IConnectionStringProvider connection, IUserProvider user, ILoggerFactory loggerFactory, ICloudAccountService cloudAccountService) : base(connection, user, loggerFactory)
        {
            _cloudAccountService = cloudAccountService;
        }

        public DTOCollection<SharedCloudDrive> GetSharedDriveWithAccount(System.Linq.Expressions.Expression<Func<SharedCloudDrive, bool>> predicate, DTOFilterOption option)
        {
            // The query must be materialized inside this using block, because the context is
            // disposed when it ends.
            using (var context = new MainContext(this, CurrentUser))
            {
                // Eager-loads CloudAccount so that each drive in the result carries its account
                // without a second query.
                var query = context.SharedCloudDrives.Include(scd => scd.CloudAccount);
                // The predicate is applied in the database query, and ToDTOCollection then applies
                // the filter option to the filtered drives.
                return query.Where(predicate).ToDTOCollection(option);
            }
        }

        /// <summary>
        /// Project rows are sorted by project name descending, users by username ascending, and
        /// groups by name ascending. Deleted projects, users and groups are left out. The rows are
        /// loaded to memory and grouped with ToLookup, which keeps that order within each drive.
        /// Indexing a lookup with a drive id that has no rows yields an empty sequence, so such a
        /// drive gets empty lists rather than null. Only UsersData links back to the drive through
        /// SharedClouDrive.
        /// </summary>
        public DTOCollection<SharedCloudDriveWithDetailsDTO> GetAllWithDetails(
            System.Linq.Expressions.Expression<Func<SharedCloudDrive, bool>> predicate,
            DTOFilterOption option)
        {
            using (var context = new MainContext(this, CurrentUser))
            {
                // 1. Base drives query (for pagination + total count)
                var baseQuery = context.SharedCloudDrives
                    .Include(scd => scd.CloudAccount)
                    .Where(predicate);

                // Paging happens here, so the three detail queries below only ask for the drives
                // on this page. driveCollection.Total is passed on unchanged to the result.
                var driveCollection = baseQuery.ToDTOCollection(option);
                // The Contains calls below use this list of page drive ids, which narrows each
                // join to the current page.
                var driveIds = driveCollection.Data.Select(d => d.Id).ToList();

                // An empty page returns at once with an empty array but the original Total, so
                // callers still see the count. This also skips three queries that would filter on
                // an empty id list.
                if (driveIds.Count == 0)
                    return DTOCollection<SharedCloudDriveWithDetailsDTO>.FromPrePaginated(
                        Array.Empty<SharedCloudDriveWithDetailsDTO>(), driveCollection.Total, option);

                // 2. Project allocations for these drives
                var projectsLookup = context.ProjectSharedCloudDrives
                    .Join(context.Projects,
                        pscd => pscd.ProjectId,
                        p => p.Id,
                        (pscd, p) => new { pscd, p })
                    .Where(x => driveIds.Contains(x.pscd.SharedCloudDriveId) && !x.p.Deleted)
                    .OrderByDescending(x => x.p.Name)
                    .Select(x => new
                    {
                        x.pscd.SharedCloudDriveId,
                        x.pscd,
                        x.p
                    })
                    .ToList()
                    .ToLookup(x => x.SharedCloudDriveId, x => (x.pscd, x.p));

                // 3. User-direct permissions for these drives
                var usersLookup = context.UserSharedCloudDrivePermissions
                    .Join(context.Users,
                        uscdp => uscdp.UserId,
                        u => u.Id,
                        (uscdp, u) => new { uscdp, u })
                    .Where(x => driveIds.Contains(x.uscdp.SharedCloudDriveId) && !x.u.Deleted)
                    .OrderBy(x => x.u.Username)
                    .Select(x => new
                    {
                        x.uscdp.SharedCloudDriveId,
                        x.uscdp,
                        x.u
                    })
                    .ToList()
                    .ToLookup(x => x.SharedCloudDriveId, x => (x.uscdp, x.u));

                // 4. Group permissions for these drives
                var groupsLookup = context.UserGroupSharedCloudDrivePermissions
                    .Join(context.UserGroups,
                        ugsdp => ugsdp.UserGroupId,
                        ug => ug.Id,
                        (ugsdp, ug) => new { ugsdp, ug })
                    .Where(x => driveIds.Contains(x.ugsdp.SharedCloudDriveId) && !x.ug.Deleted)
                    .OrderBy(x => x.ug.Name)
                    .Select(x => new
                    {
                        x.ugsdp.SharedCloudDriveId,
                        x.ugsdp,
                        x.ug
                    })
                    .ToList()
                    .ToLookup(x => x.SharedCloudDriveId, x => (x.ugsdp, x.ug));

                // 5. Assemble DTOs
                return DTOCollection<SharedCloudDriveWithDetailsDTO>.FromPrePaginated(
                    driveCollection.Data.Select(d => new SharedCloudDriveWithDetailsDTO
                    {
                        // Base SharedCloudDrive fields
                        Id = d.Id,
                        AccountId = d.AccountId,
                        CreatorUserId = d.CreatorUserId,
                        CloudAccountId = d.CloudAccountId,
                        Active = d.Active,
                        Name = d.Name,
                        Prefix = d.Prefix,
                        PrefixId = d.PrefixId,
                        StorageId = d.StorageId,
                        StorageName = d.StorageName,
                        ObjectsPerFolder = d.ObjectsPerFolder,
                        AllowDelete = d.AllowDelete,
                        LocalCacheEncrypted = d.LocalCacheEncrypted,
                        CloudObjectsEncrypted = d.CloudObjectsEncrypted,
                        DriveType = d.DriveType,
                        SyncType = d.SyncType,
                        Deleted = d.Deleted,
                        CloudAccount = d.CloudAccount,
                        // Details
                        ProjectsData = projectsLookup[d.Id]
                            .Select(p => new SharedCloudDriveProjectDTO
                            {
                                Project = p.p,
                                ProjectSharedCloudDrive = p.pscd
                            })
                            .ToList(),
                        UsersData = usersLookup[d.Id]
                            .Select(u => new UserSharedCloudDrivePermissionDTO
                            {
                                User = u.u,
                                SharedClouDrive = d,
                                Permission = u.uscdp
                            })
                            .ToList(),
                        GroupsData = groupsLookup[d.Id]
                            .Select(g => new UserGroupSharedCloudDrivePermissionDTO
                            {
                                UserGroup = g.ug,
                                Permission = g.ugsdp
                            })
                            .ToList()
                    }).ToArray(),
                    driveCollection.Total,
                    option);
            }
        }

        /// <summary>
        /// Permissions are resolved in a fixed priority: direct user grants, then the user's group
        /// grants, then the user's project grants, then group grants inherited through projects.
        /// Each stage excludes drives already covered by an earlier stage. For example, with a
        /// direct Read on drive A and a group granting Write on A and B, A keeps Read and B gets
        /// Write. Within one stage a drive can still appear more than once (two groups, or two
        /// projects); the final GroupBy keeps the first row for each drive. Rows from the later
        /// stages are new objects built from the granting row's PermissionType.
        /// </summary>
        public List<UserSharedCloudDrivePermission> GetSharedCloudDriveAssignedToUser(Guid userId, CancellationToken cancellationToken = default)
        {
            // All queries below share this one context, including the per-drive loads in the loop.
            using (var context = new MainContext(this, CurrentUser))
            {
                // Direct drive permissions for this user
                var directPermissions = context.UserSharedCloudDrivePermissions
                    .Where(uscdp => uscdp.UserId == userId)
                    .ToList();

                // These ids keep the group stage from re-granting drives the user already holds
                // directly. A drive is excluded even when the group's permission type differs from
                // the direct one.
                var directPermissionDriveIds = directPermissions
                    .Select(dp => dp.SharedCloudDriveId)
                    .ToList();

                // User's group IDs (shared for both group permission queries)
                var userGroupIds = context.UserUserGroups
                    .Where(ugu => ugu.UserId == userId)
                    .Select(ugu => ugu.UserGroupId)
                    .ToList();

                // Group-based direct drive permissions (exclude drives already in direct permissions)
                var groupDrivePermissions = context.UserGroupSharedCloudDrivePermissions
                    .Where(ugscdp => userGroupIds.Contains(ugscdp.UserGroupId) && !directPermissionDriveIds.Contains(ugscdp.SharedCloudDriveId))
                    .Select(ugscdp => new UserSharedCloudDrivePermission
                    {
                        UserId = userId,
                        SharedCloudDriveId = ugscdp.SharedCloudDriveId,
                        PermissionType = ugscdp.PermissionType
                    })
                    .ToList();

                // Combined drive IDs that already have permissions
                var combinedDriveIds = directPermissionDriveIds
                    .Concat(groupDrivePermissions.Select(ugp => ugp.SharedCloudDriveId))
                    .ToList();

                // Project permission-based drive permissions (exclude drives already accounted for)
                var projectPermissions = context.UserProjectPermissions
                    .Where(upp => upp.UserId == userId)
                    .Join(context.ProjectSharedCloudDrives,
                          upp => upp.ProjectId,
                          pscd => pscd.ProjectId,
                          (upp, pscd) => new
                          {
                              SharedCloudDriveId = pscd.SharedCloudDriveId,
                              PermissionType = upp.PermissionType
                          })
                .Where(scd => !combinedDriveIds.Contains(scd.SharedCloudDriveId))
                    .Select(scd => new UserSharedCloudDrivePermission
                    {
                        UserId = userId,
                        SharedCloudDriveId = scd.SharedCloudDriveId,
                        PermissionType = scd.PermissionType
                    })
                    .ToList();

                // Update combined drive IDs to include project permission drives
                combinedDriveIds = combinedDriveIds
                    .Concat(projectPermissions.Select(pp => pp.SharedCloudDriveId))
                    .ToList();

                // User group permissions inherited through projects (exclude drives already accounted for)
                var groupProjectPermissions = context.UserGroupProjectPermissions
                    .Where(ugpp => userGroupIds.Contains(ugpp.UserGroupId))
                    .Join(context.ProjectSharedCloudDrives,
                          ugpp => ugpp.ProjectId,
                          pscd => pscd.ProjectId,
                          (ugpp, pscd) => new
                          {
                              SharedCloudDriveId = pscd.SharedCloudDriveId,
                              PermissionType = ugpp.PermissionType
                          })
                   .Where(scd => !combinedDriveIds.Contains(scd.SharedCloudDriveId))
                    .Select(scd => new UserSharedCloudDrivePermission
                    {
                        UserId = userId,
                        SharedCloudDriveId = scd.SharedCloudDriveId,
                        PermissionType = scd.PermissionType
                    })
                    .ToList();

                // Combine all permissions
                var permissions = directPermissions
                    .Concat(groupDrivePermissions)
                    .Concat(projectPermissions)
                    .Concat(groupProjectPermissions)
                    .GroupBy(p => p.SharedCloudDriveId)
                    .Select(g => g.First())
                    .ToList();

                // Load related entities for each permission
                var result = new List<UserSharedCloudDrivePermission>();
                // Runs one query per collected permission to load the drive with its account. A
                // drive that is missing or marked Deleted drops its permission, so the result
                // never points at a deleted drive.
                foreach (var permission in permissions)
                {
                    // The Deleted check is done here and not in the earlier stages. A deleted
                    // drive can therefore still block a lower-priority stage's grant before it is
                    // itself dropped.
                    var driveWithAccount = context.SharedCloudDrives
                        .Include(scd => scd.CloudAccount)
                        .FirstOrDefault(scd => scd.Id == permission.SharedCloudDriveId && !scd.Deleted);

                    // A null result means the drive id has no matching row, or the drive is marked
                    // Deleted.
                    if (driveWithAccount != null)
                    {
                        // Attaching the drive here allows the decryption loop to reach its
                        // CloudAccount through the permission.
                        permission.SharedCloudDrive = driveWithAccount;
                        result.Add(permission);
                    }
                }

                // Decrypt keys before returning to caller
                foreach (var permission in result)
                {
                    // Replaces the account on each drive with the value returned by DecryptKeys,
                    // which is given the cloud account service. This runs only for permissions
                    // whose drive was found.
                    permission.SharedCloudDrive.CloudAccount = permission.SharedCloudDrive.CloudAccount
                        .DecryptKeys(_cloudAccountService);
                }

                // Each drive appears at most once, with the permission from the highest-priority
                // stage that granted it.
                return result;
            }
        }
    }
}
