/*
 * Manages API tokens with no custom hooks, so all storage and validation behavior comes from the
 * shared service base.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;

namespace TorraRix.Services.Management
{
    public class ApiTokenService : ServiceBase<ApiToken>,IApiTokenService
    {
        public ApiTokenService(IConnectionStringProvider connection, IUserProvider user, Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : base(connection, user, loggerFactory)
        {
        }
    }
}
