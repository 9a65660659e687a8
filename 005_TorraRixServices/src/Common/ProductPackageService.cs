/*
 * Exposes ProductPackage records through the shared ServiceBase with no added behaviour; its
 * dependencies go straight to the base constructor.
 */
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Security;
using TorraRix.Services;
using TorraRix.Servives;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services.Common
{
    public class ProductPackageService : ServiceBase<ProductPackage>, IProductPackageService
    {
        /// <summary>
        /// Unlike the feature service, every argument here is required.
        /// </summary>
        public ProductPackageService(IConnectionStringProvider connection, IUserProvider user, ILoggerFactory loggerFactory) : base(connection, user,  loggerFactory)
        {
        }
    }
}
