/*
 * Blocks a second SAML SSO setup for an account: the BeforeInsert override looks for stored rows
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
    public class SamlSSOService(
		IConnectionStringProvider connection,
		IUserProvider user,
		ILoggerFactory loggerFactory)
		: ServiceBase<SamlSSO>(connection, user, loggerFactory), ISamlSSOService
	{
		#region Methods

		protected override void BeforeInsert(object sender, CancelableOperationEventArgs<SamlSSO> e)
		{
			using MainRepository<SamlSSO> r = CreateRepository();
			// Collects every incoming AccountId; one match anywhere in the batch rejects the whole
			// insert with the DEFAULT code.
			var accountIds = e.Entities.Select(t => t.AccountId).ToList();
			if (r.Set().Any(t => accountIds.Contains(t.AccountId)))
			{
				throw new TorraRixValidationException("SAML SSO has been set up before.", "DEFAULT");
			}
		}

		#endregion
	}
}
