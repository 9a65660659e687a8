/*
 * Manages accounts. It rejects names that clash with stored ones and sets fixed defaults on new
 * accounts before insert. After insert it dispatches one creation event per account.
 * GetAccountReport projects each account into a report row, with its live user count and the bytes
 * it transferred last month, in one database query.
 */
using TorraRix.Entities;
using TorraRix.Messaging;
using TorraRix.Security;
using System;
using System.Linq;
using TorraRix.Data;
using TorraRix.Error;
using TorraRix.DataAccess.Main;
using System.Linq.Expressions;

namespace TorraRix.Services.Management
{
    public class AccountService : ServiceBase<Account>, IAccountService
    {
        public AccountService(IConnectionStringProvider connection) : base(connection)
        {
        }
        public AccountService(IConnectionStringProvider connection, IUserProvider user) : base(connection,user)
        {
        }

        public AccountService(IConnectionStringProvider connection, IUserProvider user,Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(connection, user, loggerFactory)
        {
        }

        /// <summary>
        /// Dispatched by AfterInsert with the new account as its payload.
        /// </summary>
        public static EventName EVENT_ACCOUNT_CREATE = ("account.create", "Create new account");

        /// <summary>
        /// Returns only the creation event; it is the one event DispatchEvent is called with here.
        /// </summary>
        public override EventName[] EventNames
        {
            get
            {
                return [EVENT_ACCOUNT_CREATE];
            }
        }

        /// <summary>
        /// Accounts with their count of users that are not deleted and the bytes their transfers
        /// moved last calendar month (UTC). No cost is priced per transfer, so LastMonthCost stays 0.
        /// </summary>
        public DTOCollection<AccountReport> GetAccountReport(DTOFilterOption options, Expression<Func<Account, bool>> predicate = null)
        {
            // With no predicate, every account, deleted ones included, goes into the report.
            predicate ??= t => true;
            // A call on any day of March gives monthStart as March 1 at 00:00 UTC and
            // lastMonthStart as February 1. In January, AddMonths(-1) rolls back to December of
            // the prior year.
            var monthStart = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            var lastMonthStart = monthStart.AddMonths(-1);
            using var ctx = new MainContext(this, CurrentUser);
            // The query runs inside ToDTOCollection, so it must finish before the context created
            // above is disposed at return.
            return ctx.Accounts.Where(predicate).Select(a => new AccountReport
            {
                Id = a.Id,
                Name = a.Name,
                Description = a.Description,
                Active = a.Active,
                CreateDate = a.CreateDate,
                Deleted = a.Deleted,
                SubscriptionType = a.SubscriptionType,
                SkipBilling = a.SkipBilling,
                SkipBillingDate = a.SkipBillingDate,
                UsersCount = a.Users.Count(u => !u.Deleted),
                LastMonthUsage = ctx.TransferHistories
                    .Where(t => t.AccountId == a.Id && t.EndDate >= lastMonthStart && t.EndDate < monthStart)
                    .Sum(t => t.TransferredSize)
            }).ToDTOCollection(options);
        }

        protected override void BeforeInsert(object sender, CancelableOperationEventArgs<Account> e)
        {
            using(var repo = CreateRepository())
            {
                // Both sides are upper-cased, so "Acme" and "ACME" count as the same name.
                var accountNames = e.Entities.Select(t => t.Name.ToUpper()).ToList();

                if (repo.Set().Any(t => accountNames.Contains(t.Name.ToUpper())))
                    throw new TorraRixValidationException("Account's name is duplicated.", "DEFAULT");
                
                // These defaults overwrite whatever the caller set, so every new account starts
                // active, not deleted and billed.
                foreach(var account in e.Entities)
                {
                    account.CreateDate = DateTime.UtcNow;
                    account.SkipBillingDate = DateTime.UtcNow;
                    account.Active = true;
                    account.SkipBilling = false;
                    account.Deleted = false;

                }
            }
                
        }

        protected override void AfterInsert(object sender, OperationEventArgs<Account> e)
        {
            // Runs only after the insert succeeded, so no event fires for a batch rejected by
            // BeforeInsert.
            foreach(var account in e.Entities)
            {
                //Dispatch event for the account creation operation.
                DispatchEvent(EVENT_ACCOUNT_CREATE, account);
            }
        }
    }
}
