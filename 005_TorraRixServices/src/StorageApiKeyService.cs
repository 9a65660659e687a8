/*
 * Exposes StorageApiKey records through ServiceBase with no added behaviour; the constructor only
 * passes the connection, user and logging providers to the base class.
 */
namespace TorraRix.Services
{
    
	using Microsoft.Extensions.Logging;
	using TorraRix.Entities;
	using TorraRix.Security;
    using TorraRix.Servives;

    using TorraRix.Log;
    using TorraRix.Data;

    public class StorageApiKeyService : ServiceBase<StorageApiKey>, IStorageApiKeyService
    {
        public StorageApiKeyService(IConnectionStringProvider connection, IUserProvider user, ILoggerFactory loggerFactory) : base(connection, user, loggerFactory)
        {
        }
    }
}
