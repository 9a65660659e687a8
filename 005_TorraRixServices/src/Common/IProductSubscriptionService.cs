/*
 * Product subscription contract: the inherited read and write operations plus two queries over
 * subscriptions, each with options and an optional predicate.
 */
using System;
using System.Linq.Expressions;
using TorraRix.Data;
using TorraRix.Entities;
using TorraRix.Services.Management;
using TorraRix.Servives;

namespace TorraRix.Services.Common
{
    public interface IProductSubscriptionService : IServiceBaseRead<ProductSubscription>,
        IServiceBaseWrite<ProductSubscription>
    {
        /// <summary>
        /// Returns SubscriptionReport rows, a type from the Management namespace imported above,
        /// rather than entities.
        /// </summary>
        DTOCollection<SubscriptionReport> GetSubscriptionReport(DTOFilterOption options,
            Expression<Func<ProductSubscription, bool>> predicate = null);

        /// <summary>
        /// Returns ProductSubscription entities themselves, filtered the same way.
        /// </summary>
        DTOCollection<ProductSubscription> GetIncludedAll(DTOFilterOption options,
            Expression<Func<ProductSubscription, bool>> predicate = null);
    }
}
