/*
 * Blocks inserting account log settings for any account that already has one stored. Before an
 * insert, the hook collects the batch's AccountIds and queries the repository once; a match throws
 * a validation exception, which stops the insert.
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
    public class AccountLogSettingService : ServiceBase<AccountLogSetting>,IAccountLogSettingService
    {
        public AccountLogSettingService(IConnectionStringProvider connection, IUserProvider user, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(connection, user, loggerFactory)
        {
        }

        protected override void BeforeInsert(object sender, CancelableOperationEventArgs<AccountLogSetting> e)
        {
            using (var repo = CreateRepository())
            {
                var accountIds = e.Entities.Select(t => t.AccountId).ToList();
                // Only rows already stored are compared. An empty batch gives an empty list, so
                // Any is false and the insert goes on.
                if (repo.Set().Any(t => accountIds.Contains(t.AccountId)))
                    throw new TorraRixValidationException("Log Setting for this Account has been set up before.", "DEFAULT");

            }

        }
    }
}
