/*
 * Service for FastrServer entities built on ServiceBase; its only added behaviour runs on insert.
 */
namespace TorraRix.Services.Services
{
    
	using Microsoft.Extensions.Logging;

	using TorraRix.Entities;
	using TorraRix.Security;
    using TorraRix.Servives;
	using TorraRix.Data;

	public class FastrServerService : ServiceBase<FastrServer>, IFastrServerService
	{
		#region Constructors

		public FastrServerService(IConnectionStringProvider connection, IUserProvider user, ILoggerFactory loggerFactory) : base(connection, user, loggerFactory)
		{
		}

		#endregion
		
		#region Events

		/// <summary>
		/// Sets every inserted server to Active and not Deleted, overriding any values the caller
		/// supplied.
		/// </summary>
		protected override void BeforeInsert(object sender, CancelableOperationEventArgs<FastrServer> e)
		{
			using (CreateRepository())
			{
				foreach (var i in e.Entities)
				{
					i.Active = true;
					i.Deleted = false;
				}
			}
		}

		#endregion
	}
}
