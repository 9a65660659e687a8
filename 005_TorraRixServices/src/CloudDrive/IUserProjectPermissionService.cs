/*
 * Contract for per-user project permission links, with the inherited read and write operations and
 * one lookup from each side.
 */
using System;
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Services.DTO;
using TorraRix.Servives;

namespace TorraRix.Services.CloudDrive
{
    public interface IUserProjectPermissionService : IServiceBaseRead<UserProjectPermission>, IServiceBaseWrite<UserProjectPermission>
    {
        /// <summary>
        /// Fixes the project and filters users through an optional predicate that defaults to null.
        /// </summary>
        DTOCollection<UserProjectPermissionDTO> GetUsersAssingedToProject(Guid projectId, DTOFilterOption options, Expression<Func<User, bool>> predicate = null);
        /// <summary>
        /// Fixes the user and filters projects through the optional predicate instead.
        /// </summary>
        DTOCollection<UserProjectPermissionDTO> GetProjectsAssignedToUser(Guid userId, DTOFilterOption options, Expression<Func<Project, bool>> predicate = null);
    }
}
