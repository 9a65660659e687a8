/*
 * Answers two lookups over the rows that give user groups permissions on projects: one by project,
 * one by user group. Each method opens its own context and selects the permission rows for the
 * given id. It inner-joins them to non-deleted entities that pass the caller's optional predicate,
 * pairs each match with its row in a DTO, then applies the filter options.
 */
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Services.DTO;
using TorraRix.Entities;
using TorraRix.Security;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using System.ComponentModel.Design;
using System.Security.Cryptography;

namespace TorraRix.Services.CloudDrive
{
    public class UserGroupProjectPermissionService : ServiceBase<UserGroupProjectPermission>, IUserGroupProjectPermissionService
    {
        public UserGroupProjectPermissionService(Data.IConnectionStringProvider connection,
            IUserProvider user, ILoggerFactory loggerFactory)
        : base(connection, user, loggerFactory)
        {
        }

        /// <summary>
        /// Lists the user groups with a permission on a project. Deleted ones are left out; the predicate filters UserGroup.
        /// </summary>
        public DTOCollection<UserGroupProjectPermissionDTO> GetUserGroupsAssignedToProject(Guid projectId, DTOFilterOption options, Expression<Func<UserGroup, bool>> predicate = null)
        {
            using var context = new MainContext(this, CurrentUser);
            // Because this is an inner join, a permission row is dropped when its user group is
            // deleted, missing or fails the predicate. A null predicate becomes an always-true
            // one. The Project is read through the row's navigation property, so it is not checked
            // for deletion.
            return context.UserGroupProjectPermissions.Where(t => t.ProjectId == projectId)
                .Join(context.UserGroups.Where(o => !o.Deleted).Where(predicate ?? (o => true)), t => t.UserGroupId, o => o.Id,
                    (t, o) => new UserGroupProjectPermissionDTO { UserGroup = o, Project = t.Project, Permission = t })
                .ToDTOCollection(options);
        }

        /// <summary>
        /// Lists the projects a user group has a permission on. Deleted ones are left out; the predicate filters Project.
        /// </summary>
        public DTOCollection<UserGroupProjectPermissionDTO> GetProjectsAssignedToUserGroup(Guid userGroupId, DTOFilterOption options, Expression<Func<Project, bool>> predicate = null)
        {
            using var context = new MainContext(this, CurrentUser);
            // The same join, mirrored: rows pointing to deleted projects drop out, while the
            // UserGroup comes unfiltered from the row.
            return context.UserGroupProjectPermissions.Where(t => t.UserGroupId == userGroupId)
                .Join(context.Projects.Where(o => !o.Deleted).Where(predicate ?? (o => true)), t => t.ProjectId, o => o.Id,
                    (t, o) => new UserGroupProjectPermissionDTO { Project = o, UserGroup = t.UserGroup, Permission = t })
                .ToDTOCollection(options);
        }
    }
}
