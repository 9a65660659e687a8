/*
 * Allows one Entra ID SSO setup per account. Before an insert, the batch's AccountIds are checked
 * against stored rows in one query; any match throws a validation exception, which stops the whole
 * insert.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;
using System;
using System.Buffers;
using System.Linq;
using System.Text.Json;

namespace TorraRix.Services.Management
{
    public class EntraIDSSOService : ServiceBase<EntraIDSSO>, IEntraIDSSOService
    {
        public EntraIDSSOService(IConnectionStringProvider connection, IUserProvider user, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(connection, user, loggerFactory)
        {
        }

        protected override void BeforeInsert(object sender, CancelableOperationEventArgs<EntraIDSSO> e)
        {
            using (var repo = CreateRepository())
            {
                var accountIds = e.Entities.Select(t => t.AccountId).ToList();
                // The check compares against stored rows only; an empty batch passes.
                if (repo.Set().Any(t => accountIds.Contains(t.AccountId)))
                    throw new TorraRixValidationException("Azure AD SSO has been set up before.", "DEFAULT");
            }
        }
    }
}
