/*
 * Manages rows that link users to user groups on top of the shared ServiceBase. Before an insert,
 * incoming rows whose user and group pair is already stored are dropped, so repeat assignments are
 * skipped rather than duplicated. Two queries join the link table to users or groups, hide deleted
 * records and apply an optional caller predicate.
 */
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Services.DTO;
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


        protected override void BeforeInsert(object sender, CancelableOperationEventArgs<UserUserGroup> e)
        {
            using (var rep = CreateRepository())
            {
                // Rows are checked only against stored rows, so two identical pairs in one batch
                // both pass. For example, if (U1,G1) is already stored it is removed, while a new
                // (U1,G2) stays.
                e.Entities = e.Entities.Where(entity => !rep.Set().Any(k => k.UserId == entity.UserId && k.UserGroupId == entity.UserGroupId)).ToList();
            }
        }

        /// <summary>
        /// Lists the members of a user group. Deleted ones are left out; the predicate filters User.
        /// </summary>
        public DTOCollection<UserUserGroupDTO> GetUsersAssignedToUserGroup(Guid userGroupId, DTOFilterOption options, Expression<Func<User, bool>> predicate = null)
        {
            using var context = new MainContext(this, CurrentUser);
            // This is an inner join, so a link whose user is deleted, missing or rejected by the
            // predicate gives no row. A null predicate matches every user.
            return context.UserUserGroups.Where(t => t.UserGroupId == userGroupId)
                .Join(context.Users.Where(o => !o.Deleted).Where(predicate ?? (o => true)), t => t.UserId, o => o.Id,
                    (t, o) => new UserUserGroupDTO { User = o, UserGroup = t.UserGroup, UserUserGroup = t })
                .ToDTOCollection(options);
        }

        /// <summary>
        /// Lists the user groups a user is a member of. Deleted ones are left out; the predicate filters UserGroup.
        /// </summary>
        public DTOCollection<UserUserGroupDTO> GetUserGroupsAssignedToUser(Guid userId, DTOFilterOption options, Expression<Func<UserGroup, bool>> predicate = null)
        {
            using var context = new MainContext(this, CurrentUser);
            // This is the same join from the user's side. User comes from the link's navigation
            // property, while UserGroup is the filtered joined group.
            return context.UserUserGroups.Where(t => t.UserId == userId)
                .Join(context.UserGroups.Where(o => !o.Deleted).Where(predicate ?? (o => true)), t => t.UserGroupId, o => o.Id,
                    (t, o) => new UserUserGroupDTO { UserGroup = o, User = t.User, UserUserGroup = t })
                .ToDTOCollection(options);
        }
    }
}
