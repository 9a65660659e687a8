/*
 * Manages product subscriptions on top of ServiceBase. Before an insert, it checks the user on the
 * first subscription in the batch against the Users table, rejects the insert if that user is not
 * an owner, and stamps a UTC creation time on every entity. The two read methods share one
 * pattern: a missing predicate becomes match-all, the filter is composed onto ProductSubscriptions
 * inside a MainContext opened for the current user, and rows are projected before ToDTOCollection
 * applies the caller's options. One projection keeps the package and feature objects; the other
 * flattens them into name columns for a report.
 */
using System;
using System.Linq;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Security;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;

namespace TorraRix.Services.Common
{
    /// <summary>
    /// Service for subscription management
    /// </summary>
    public class ProductSubscriptionService : ServiceBase<ProductSubscription>, IProductSubscriptionService
	{
		#region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ProductSubscriptionService"/> class.
        /// </summary>
        /// <param name="connection">The connection.</param>
        /// <param name="user">The user.</param>
        /// <param name="loggerFactory">The logger factory.</param>
		public ProductSubscriptionService(IConnectionStringProvider connection, IUserProvider user = null, ILoggerFactory loggerFactory = null) : base(connection, user, loggerFactory) { }

		#endregion

		#region Methods :: Event

        /// <summary>
        /// Before Product Subscription Insert entity event
        /// </summary>
        /// <param name="sender">Event Sender</param>
        /// <param name="e">Event Arguments</param>
		protected override void BeforeInsert(object sender, CancelableOperationEventArgs<ProductSubscription> e)
		 {
			// The context is opened with this service and CurrentUser, the same pairing the query
			// methods use, and is disposed once validation and stamping finish.
			using (var context = new MainContext(this, CurrentUser))
			{
                // Only the UserId of the first entity in the batch is looked up. The check passes
                // when a user with that Id has Owner equal to true. First() throws on an empty
                // batch before any query result is tested.
                if(context.Users.FirstOrDefault(t => t.Id == e.Entities.First().UserId && t.Owner == true) == null)
                {
                    // Throwing from this handler stops the insert before any creation dates are
                    // set.
                    throw new TorraRixValidationException("User should be the owner of account.", "DEFAULT");
                }

                // Stamping happens only after the owner check succeeds, so a rejected batch is
                // left untouched.
                foreach (var item in e.Entities)
                {
                    // Any CreateDate the caller supplied is overwritten. Each entity gets its own
                    // UtcNow call, so times within one batch can differ slightly.
                    item.CreateDate = DateTime.UtcNow;
                }
            }
		 }

		#endregion

        #region Method :: Get

        /// <summary>
        /// Get data by predicate with options
        /// </summary>
        /// <param name="options">Filter options to query certain data</param>
        /// <param name="predicate">Predicate to query data based on desired condition</param>
        /// <returns>Collection of subscription</returns>
        public DTOCollection<ProductSubscription> GetIncludedAll(DTOFilterOption options, Expression<Func<ProductSubscription, bool>> predicate = null)
        {
            // A null predicate is replaced with an expression that is true for every row, so Where
            // always receives a filter and the call returns all subscriptions.
            predicate = predicate ?? (t => true);

            // ToDTOCollection runs inside this block, while the context is still open.
            using (var model = new MainContext(this, CurrentUser))
            {
                // Because predicate is an expression tree, Where composes it onto the query
                // instead of filtering in memory row by row.
                var query = model.ProductSubscriptions.Where(predicate);

                // Scalar fields are copied into a new ProductSubscription, and the ProductPackage
                // and ProductFeature objects are carried over, so callers get the related entities
                // with each row.
                return query.Select(subscription => new ProductSubscription
                {
                    Id = subscription.Id,
                    UserId = subscription.UserId,
                    ProductPackageId = subscription.ProductPackageId,
                    ProductFeatureId = subscription.ProductFeatureId,
                    StartDate = subscription.StartDate,
                    EndDate = subscription.EndDate,
                    SubscriptionType = subscription.SubscriptionType,
                    PaymentMethod = subscription.PaymentMethod,
                    PaymentReference = subscription.PaymentReference,
                    FeatureReference = subscription.FeatureReference,
                    Status = subscription.Status,
                    CreateDate = subscription.CreateDate,
                    ModifiedDate = subscription.ModifiedDate,
                    ProductPackage = subscription.ProductPackage,
                    ProductFeature = subscription.ProductFeature
                }).ToDTOCollection(options);
            }
        }

        /// <summary>
        /// Get data by predicate with options
        /// </summary>
        /// <param name="options">Filter options to query certain data</param>
        /// <param name="predicate">Predicate to query data based on desired condition</param>
        /// <returns>Collection of subscription</returns>
        public DTOCollection<TorraRix.Services.Management.SubscriptionReport> GetSubscriptionReport(DTOFilterOption options, Expression<Func<ProductSubscription, bool>> predicate = null)
        {
            // The same null-to-match-all rule applies as in GetIncludedAll, so both methods treat
            // a missing filter alike.
            predicate = predicate ?? (t => true);

            using (var model = new MainContext(this, CurrentUser))
            {
                var query = model.ProductSubscriptions.Where(predicate);

                // Unlike GetIncludedAll, each row carries only the package and feature Name
                // values, not the related objects.
                return query.Select(subscription => new TorraRix.Services.Management.SubscriptionReport
                {
                    Id = subscription.Id,
                    UserId = subscription.UserId,
                    ProductPackageId = subscription.ProductPackageId,
                    ProductFeatureId = subscription.ProductFeatureId,
                    StartDate = subscription.StartDate,
                    EndDate = subscription.EndDate,
                    SubscriptionType = subscription.SubscriptionType,
                    PaymentMethod = subscription.PaymentMethod,
                    PaymentReference = subscription.PaymentReference,
                    FeatureReference = subscription.FeatureReference,
                    Status = subscription.Status,
                    CreateDate = subscription.CreateDate,
                    ModifiedDate = subscription.ModifiedDate,
                    PackageName = subscription.ProductPackage.Name,
                    FeatureName = subscription.ProductFeature.Name
                }).ToDTOCollection(options);
            }
        }
        #endregion
    }
}
