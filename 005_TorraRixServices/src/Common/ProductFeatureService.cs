/*
 * Exposes ProductFeature records through the shared ServiceBase, adding no behaviour of its own
 * beyond handing its dependencies to the base constructor.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix.Services;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services.Common
{
    public class ProductFeatureService : ServiceBase<ProductFeature>, IProductFeatureService
    {
        /// <summary>
        /// The user and logger factory are optional here and default to null.
        /// </summary>
        public ProductFeatureService(IConnectionStringProvider connection, IUserProvider user = default, ILoggerFactory loggerFactory = default) : base(connection, user,  loggerFactory)
        {
        }
    }
}
