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
    /// Data service for permissions of single users on projects. Storage, security checks, logging
    /// and event dispatch come from the base service unchanged.
    /// </summary>
    public class UserProjectPermissionService : ServiceBase<UserProjectPermission>, IUserProjectPermissionService
    {
        public UserProjectPermissionService(Data.IConnectionStringProvider connection,
            IUserProvider user, ILoggerFactory loggerFactory)
        : base(connection, user, loggerFactory)
        {
        }

        /// <summary>
        /// Lists the users with a permission on a project. Deleted ones are left out; the predicate filters User.
        /// </summary>
        public DTOCollection<UserProjectPermissionDTO> GetUsersAssingedToProject(Guid projectId, DTOFilterOption options, Expression<Func<User, bool>> predicate = null)
        {
            using var context = new MainContext(this, CurrentUser);
            return context.UserProjectPermissions.Where(t => t.ProjectId == projectId)
                .Join(context.Users.Where(o => !o.Deleted).Where(predicate ?? (o => true)), t => t.UserId, o => o.Id,
                    (t, o) => new UserProjectPermissionDTO { User = o, Project = t.Project, Permission = t })
                .ToDTOCollection(options);
        }

        /// <summary>
        /// Lists the projects a user has a permission on. Deleted ones are left out; the predicate filters Project.
        /// </summary>
        public DTOCollection<UserProjectPermissionDTO> GetProjectsAssignedToUser(Guid userId, DTOFilterOption options, Expression<Func<Project, bool>> predicate = null)
        {
            using var context = new MainContext(this, CurrentUser);
            return context.UserProjectPermissions.Where(t => t.UserId == userId)
                .Join(context.Projects.Where(o => !o.Deleted).Where(predicate ?? (o => true)), t => t.ProjectId, o => o.Id,
                    (t, o) => new UserProjectPermissionDTO { Project = o, User = t.User, Permission = t })
                .ToDTOCollection(options);
        }
    }
}
