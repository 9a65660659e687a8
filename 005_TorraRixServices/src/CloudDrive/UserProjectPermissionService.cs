using TorraRix.DataAccess.Specifications;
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
    public class UserProjectPermissionService : Servives.ServiceBase<UserProjectPermission>, IUserProjectPermissionService
    {
        public UserProjectPermissionService(Data.IConnectionStringProvider connection,
            IUserProvider user, ILoggerFactory loggerFactory)
        : base(connection, user, loggerFactory)
        {
        }
    }
}
