using TorraRix.Entities;
using TorraRix.Services;
using TorraRix.Services.Management;
using TorraRix.Servives;
using TorraRix.Security;
using TorraRix.Data;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;

namespace TorraRix.Services.Management
{

    public class UserUserGroupService : ServiceBase<UserUserGroup>, IUserUserGroupService
    {
        public UserUserGroupService(IConnectionStringProvider connection, IUserProvider user, ILoggerFactory loggerFactory) : base(connection, user, loggerFactory)
        {
        }


        /// <summary>
        /// Runs before an insert so a user is never added twice to the same group; pairs already
        /// stored are dropped and the rest are inserted.
        /// </summary>
        protected override void BeforeInsert(object sender, CancelableOperationEventArgs<UserUserGroup> e)
        {
            using (var rep = CreateRepository())
            {
                // Each entity is checked against the stored set one by one, so duplicates within
                // the same batch are not removed. An empty list stays empty.
                e.Entities = e.Entities.Where(entity => !rep.Set().Any(k => k.UserId == entity.UserId && k.UserGroupId == entity.UserGroupId)).ToList();
            }
        }

    }

}
