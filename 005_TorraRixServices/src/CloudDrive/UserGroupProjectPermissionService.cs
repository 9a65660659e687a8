using TorraRix.DataAccess.Specifications;
using TorraRix.Entities;
using TorraRix.Security;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using System.ComponentModel.Design;
using System.Security.Cryptography;

namespace TorraRix.Services.CloudDrive
{
    /// <summary>
    /// Data service for permissions of user groups on projects. Storage, security checks, logging
    /// and event dispatch all come from the base service; this class adds no behaviour of its own.
    /// </summary>
    public class UserGroupProjectPermissionService : Servives.ServiceBase<UserGroupProjectPermission>, IUserGroupProjectPermissionService
    {
        public UserGroupProjectPermissionService(Data.IConnectionStringProvider connection,
            IUserProvider user, ILoggerFactory loggerFactory)
        : base(connection, user, loggerFactory)
        {
        }
    }
}
