/*
 * Blocks a second Okta SSO setup for an account: the BeforeInsert override looks for stored rows
 * whose AccountId matches any incoming entity and throws a validation error if one exists.
 */
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Security;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services.Management
{
	public class OktaSSOService(
		IConnectionStringProvider connection,
		IUserProvider user,
		ILoggerFactory loggerFactory)
		: ServiceBase<OktaSSO>(connection, user, loggerFactory), IOktaSSOService
	{
		#region Methods

		protected override void BeforeInsert(object sender, CancelableOperationEventArgs<OktaSSO> e)
		{
			using MainRepository<OktaSSO> r = CreateRepository();
			// Collects every incoming AccountId; inserting accounts 3 and 7 fails if account 7
			// already has a row.
			var accountIds = e.Entities.Select(t => t.AccountId).ToList();
			if (r.Set().Any(t => accountIds.Contains(t.AccountId)))
			{
				throw new TorraRixValidationException("Okta SSO has been set up before.", "DEFAULT");
			}
		}

		#endregion
	}
}
