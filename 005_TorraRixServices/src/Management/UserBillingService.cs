/*
 * Links application users to Stripe billing. It creates a Stripe customer when billing rows are
 * inserted, opens checkout sessions, and creates subscriptions for app plans, invited-user seats,
 * Fastr servers, connections and storage. It also reads back what an account currently has.
 * Subscriptions are created on the account owner's customer, except the checkout path, which uses
 * the given user's own customer. The metadata written at creation (userId, appSubscription,
 * userSubscription, subscriptionType, includeFreeStorage) is what the read methods match on. Those
 * read methods page through active subscriptions, take the newest match, and then fall back to the
 * trial date and to included subscriptions from the product subscription service. Stripe
 * credentials live in Stripe's static configuration, so every instance in the process shares the
 * values set last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using TorraRix.Data;
using TorraRix.DataAccess.Main;
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Log;
using TorraRix.Security;
using TorraRix.Services.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Stripe;
using Stripe.Checkout;
using SubscriptionService = Stripe.SubscriptionService;
using PaymentMethod = TorraRix.Entities.PaymentMethod;

namespace TorraRix.Services.Management
{
    public partial class UserBillingService : ServiceBase<UserBilling>, IUserBillingService
    {
        /// <summary>
        /// Holds the API key and base address and every plan and price id used here. These price
        /// ids also decide which entries GetActiveSubscriptions drops and which per-unit rate
        /// StorageCreateInvoice charges.
        /// </summary>
        private readonly IBillingOptions _billingOptions;
        /// <summary>
        /// Supplies subscriptions recorded outside Stripe, each with its own status, dates and
        /// payment method. Each read method consults it only when the Stripe lookup did not end as
        /// active, except GetActiveSubscriptions, which always appends them.
        /// </summary>
        private readonly IProductSubscriptionService _productSubscriptionService;

        /// <summary>
        /// Passes null for both the user provider and the logger factory through to the full
        /// constructor.
        /// </summary>
        public UserBillingService(IConnectionStringProvider connection, IBillingOptions billingOptions,
            IProductSubscriptionService productSubscriptionService) : this(connection, billingOptions, null, null,
            productSubscriptionService)
        {
        }

        /// <summary>
        /// Same as the full constructor but with a null logger factory.
        /// </summary>
        public UserBillingService(IConnectionStringProvider connection, IBillingOptions billingOptions, IUserProvider user,
            IProductSubscriptionService productSubscriptionService) : this(connection, billingOptions, user, null,
            productSubscriptionService)
        {
        }

        /// <summary>
        /// Every other constructor ends here, so constructing any instance rewrites the global
        /// Stripe settings below before the options and product service are stored.
        /// </summary>
        public UserBillingService(IConnectionStringProvider connection, IBillingOptions billingOptions, IUserProvider user,
            ILoggerFactory loggerFactory, IProductSubscriptionService productSubscriptionService) : base(connection, user, loggerFactory)
        {
            // StripeConfiguration is static, so this key applies to the whole process and each new
            // instance overwrites the key set by any other. Instances built with different options
            // cannot hold different keys at the same time.
            StripeConfiguration.ApiKey = billingOptions.ApiKey;
            // The global client is replaced only when a custom API base is configured. With a null
            // ApiBase, whatever client was set before stays in place, including one pointed at
            // another base by an earlier instance.
            if (billingOptions.ApiBase != null)
            {
                // The replacement client is built with the same key as the ApiKey assignment
                // above, so the two settings agree.
                StripeConfiguration.StripeClient = new StripeClient(billingOptions.ApiKey, apiBase: billingOptions.ApiBase);
            }
            _billingOptions = billingOptions;
            _productSubscriptionService = productSubscriptionService;
        }

        /// <summary>
        /// Builds a hosted Checkout session in subscription mode for one unit of the given price
        /// and returns its URL. The customer is the billing row of userId itself rather than of the
        /// account owner. Metadata is attached through SubscriptionData, so it lands on the
        /// subscription Stripe creates after payment. Its userId and appSubscription=true are
        /// exactly what GetSubscription and GetAppSubscription later match.
        /// </summary>
        public async Task<string> CreateSubscriptionUrl(Guid userId, string priceId, string baseAddress)
        {
            // Each method opens its own MainContext built from this service and the current user,
            // and disposes it when the method returns.
            using (var context = new MainContext(this, CurrentUser))
            {
                // If no billing row exists, reading CustomerId below throws inside the try. The
                // caller then gets a TorraRixValidationException rather than a null URL.
                var userBilling = await context.UserBillings.FirstOrDefaultAsync(t => t.UserId == userId);

                try
                {
                    // SuccessUrl and CancelUrl are plain string concatenations, so either the base
                    // or the configured paths must carry the separator between them. Nothing is
                    // inserted or trimmed.
                    var options = new SessionCreateOptions
                    {
                        SuccessUrl = baseAddress + _billingOptions.SuccessUrl,
                        CancelUrl = baseAddress + _billingOptions.CancelUrl,
                        Customer = userBilling.CustomerId,
                        LineItems = new List<SessionLineItemOptions>
                        {
                            new SessionLineItemOptions
                            {
                                Price = priceId,
                                Quantity = 1,
                            },
                        },
                        Mode = "subscription",
                        SubscriptionData = new SessionSubscriptionDataOptions()
                        {
                            Metadata = new Dictionary<string, string>
                            {
                                { "userId", userId.ToString() },
                                { "appSubscription", "true" },
                                { "subscriptionType", SubscriptionType.App.ToString() }
                            }
                        }
                    };
                    // SessionService uses the static Stripe configuration set in the constructor.
                    var service = new SessionService();
                    var session = await service.CreateAsync(options);
                    // Nothing is written to the database here; the subscription itself comes into
                    // being through checkout, not through this call.
                    return session.Url;
                }
                catch (Exception e)
                {
                    // Any failure, including a Stripe error or a missing billing row, is logged
                    // and rethrown as a validation exception carrying the original message.
                    Logger.LogError(e, "Failed to subscribe");
                    throw new TorraRixValidationException("Failed to subscribe: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Resolves a single status for userId: "active", "trial" or "unpaid". An owner is judged
        /// by their own app subscription. Any other member is judged first by the owner's app
        /// subscription and then, only if that is active, by their own seat subscription on the
        /// owner's customer. At each stage an included subscription from the product subscription
        /// service can stand in when Stripe gave nothing active.
        /// </summary>
        public async Task<UserSubscription> GetSubscription(Guid userId)
        {
            using (var context = new MainContext(this, CurrentUser))
            {
                // Account is included because the skip-billing check below reads it. A missing
                // user is rejected before any billing or Stripe lookup.
                var user = await context.Users.Include(t => t.Account)
                    .FirstOrDefaultAsync(t => t.Id == userId);
                if (user == null)
                {
                    throw new TorraRixValidationException("User not found");
                }

                // Example: SkipBilling true with a SkipBillingDate of tomorrow returns active from
                // the user's creation date to that date, with no Stripe call. Once the date
                // passes, the normal checks run even though SkipBilling is still true. PriceId,
                // PaymentMethod and SubscriptionType stay unset in this shortcut result.
                if (user.Account.SkipBilling && user.Account.SkipBillingDate >= DateTime.UtcNow)
                {
                    return new UserSubscription
                    {
                        Status = "active",
                        CurrentPeriodStart = user.CreateDate,
                        CurrentPeriodEnd = user.Account.SkipBillingDate
                    };
                }

                // Owner branch: the user's own billing row and customer are queried directly.
                if (user.Owner)
                {
                    var userBilling = await context.UserBillings.FirstOrDefaultAsync(t => t.UserId == userId);

                    try
                    {
                        var allSubscriptions = new List<Subscription>();
                        // Only subscriptions Stripe reports as active are fetched, so any other
                        // status never reaches the metadata matching below.
                        var subscriptionListOptions = new SubscriptionListOptions
                        {
                            Limit = 100,
                            Customer = userBilling.CustomerId,
                            Status = "active"
                        };

                        var subscriptionService = new SubscriptionService();
                        StripeList<Subscription> subscriptions;

                        // Pages through the customer's subscriptions 100 at a time. StartingAfter
                        // takes the last id of each page so the next call continues after it, and
                        // the loop stops when Stripe reports no further page. With 230 active
                        // subscriptions this makes three calls returning 100, 100 and 30.
                        do
                        {
                            subscriptions = await subscriptionService.ListAsync(subscriptionListOptions);
                            allSubscriptions.AddRange(subscriptions);
                            subscriptionListOptions.StartingAfter = subscriptions.Data.LastOrDefault()?.Id;
                        } while (subscriptions.HasMore);

                        // Ordering newest first by Created means that when several subscriptions
                        // carry the same userId and appSubscription flag, the most recently
                        // created one decides the result.
                        var orderedSubscriptions = allSubscriptions.OrderByDescending(sub => sub.Created);
                        // ContainsKey is checked before each index, so subscriptions from the
                        // connection, storage, Fastr and seat paths, which lack appSubscription,
                        // are skipped instead of throwing. In this class only
                        // CreateSubscriptionUrl writes appSubscription=true.
                        var subscription = orderedSubscriptions.FirstOrDefault(sub =>
                            sub.Metadata.ContainsKey("userId") && sub.Metadata["userId"] == userId.ToString() &&
                            sub.Metadata.ContainsKey("appSubscription") && sub.Metadata["appSubscription"] == "true");

                        var result = new UserSubscription();
                        if (subscription != null)
                        {
                            result.Status = "active";
                            result.CurrentPeriodStart = subscription.StartDate;
                            result.CurrentPeriodEnd = subscription.EndedAt;
                            // PriceId comes from the first item only: a subscription with several
                            // items reports just that one, and an empty item list leaves PriceId
                            // null.
                            result.PriceId = subscription.Items.Data.FirstOrDefault()?.Price.Id;
                            result.PaymentMethod = PaymentMethod.ExternalBilling;
                            result.SubscriptionType = SubscriptionType.App;
                        }
                        else
                        {
                            // With no active app subscription, the trial date decides. A
                            // TrialExpirationDate equal to or later than now gives trial; an
                            // earlier one gives unpaid. In this owner branch both cases report the
                            // period from the user's creation date to the trial expiry.
                            if (userBilling.TrialExpirationDate >= DateTime.UtcNow)
                            {
                                result.Status = "trial";
                            }
                            else
                            {
                                result.Status = "unpaid";
                            }

                            result.CurrentPeriodStart = userBilling.User.CreateDate;
                            result.CurrentPeriodEnd = userBilling.TrialExpirationDate;
                        }

                        // Stripe gave no active result, so an included App subscription recorded
                        // for this user may override it.
                        if (result.Status != "active")
                        {
                            // Takes the first row of the first page of up to 200 App entries for
                            // the user, in the order the CreateDate sort option produces. Any
                            // later rows are ignored.
                            var includedFeature = _productSubscriptionService.GetIncludedAll(new DTOFilterOption
                            {
                                Page = 1,
                                PageSize = 200,
                                Sort = new DTOSortOption[] { new DTOSortOption("CreateDate", true) }
                            }, t => t.UserId == userId && t.SubscriptionType == SubscriptionType.App).Data.FirstOrDefault();

                            if (includedFeature != null)
                            {
                                // Only Registered counts as active here, and every other status
                                // yields unpaid. The included entry replaces all period, price and
                                // payment fields, so a trial result becomes unpaid if the entry is
                                // not Registered.
                                result.Status = includedFeature.Status == SubscriptionStatus.Registered ? "active" : "unpaid";
                                result.CurrentPeriodStart = includedFeature.StartDate;
                                result.CurrentPeriodEnd = includedFeature.EndDate;
                                // ProductPackage may be absent, which leaves PriceId null.
                                result.PriceId = includedFeature.ProductPackage?.PriceId;
                                result.PaymentMethod = includedFeature.PaymentMethod;
                                result.SubscriptionType = includedFeature.SubscriptionType;
                            }
                        }

                        return result;
                    }
                    catch (Exception e)
                    {
                        // Stripe errors, failures of the product subscription service and a
                        // missing billing row all end here, wrapped with the original message.
                        Logger.LogError(e, "Failed to Get Subscription");
                        throw new TorraRixValidationException("Failed to Get Subscription: " + e.Message);
                    }
                }
                else
                {
                    // Non-owner branch: the account owner is looked up because seat subscriptions
                    // are billed to the owner's customer.
                    var ownerUser = await context.Users
                        .FirstOrDefaultAsync(t => t.AccountId == user.AccountId && t.Owner);

                    var userBilling = await context.UserBillings.FirstOrDefaultAsync(t => t.UserId == ownerUser.Id);

                    try
                    {
                        var allSubscriptions = new List<Subscription>();
                        var subscriptionListOptions = new SubscriptionListOptions
                        {
                            Limit = 100,
                            Customer = userBilling.CustomerId,
                            Status = "active"
                        };

                        var subscriptionService = new SubscriptionService();
                        StripeList<Subscription> subscriptions;

                        // Same paging loop as the owner branch, run over the owner's customer.
                        do
                        {
                            subscriptions = await subscriptionService.ListAsync(subscriptionListOptions);
                            allSubscriptions.AddRange(subscriptions);
                            subscriptionListOptions.StartingAfter = subscriptions.Data.LastOrDefault()?.Id;
                        } while (subscriptions.HasMore);

                        var orderedSubscriptions = allSubscriptions.OrderByDescending(sub => sub.Created);
                        // The owner's own app subscription is matched first, by the owner's id, to
                        // decide whether the account as a whole is paid.
                        var subscription = orderedSubscriptions.FirstOrDefault(sub =>
                            sub.Metadata.ContainsKey("userId") && sub.Metadata["userId"] == ownerUser.Id.ToString() &&
                            sub.Metadata.ContainsKey("appSubscription") && sub.Metadata["appSubscription"] == "true");

                        var result = new UserSubscription();
                        // Found: the account is active through the owner's app subscription,
                        // reported with that subscription's first item price.
                        if (subscription != null)
                        {
                            result.Status = "active";
                            result.CurrentPeriodStart = subscription.StartDate;
                            result.CurrentPeriodEnd = subscription.EndedAt;
                            result.PriceId = subscription.Items.Data.FirstOrDefault()?.Price.Id;
                            result.PaymentMethod = PaymentMethod.ExternalBilling;
                            result.SubscriptionType = SubscriptionType.App;
                        }
                        else
                        {
                            // Unlike the owner branch, an expired trial here leaves the period
                            // fields unset.
                            if (userBilling.TrialExpirationDate >= DateTime.UtcNow)
                            {
                                result.Status = "trial";
                                result.CurrentPeriodStart = userBilling.User.CreateDate;
                                result.CurrentPeriodEnd = userBilling.TrialExpirationDate;
                            }
                            else
                            {
                                result.Status = "unpaid";
                            }
                        }

                        if (result.Status != "active")
                        {
                            var includedFeature = _productSubscriptionService.GetIncludedAll(new DTOFilterOption
                            {
                                Page = 1,
                                PageSize = 200,
                                Sort = new DTOSortOption[] { new DTOSortOption("CreateDate", true) }
                            }, t => t.UserId == ownerUser.Id &&
                                    t.SubscriptionType == SubscriptionType.App).Data.FirstOrDefault();

                            if (includedFeature != null)
                            {
                                // Here Waiting also counts as active. The other
                                // included-subscription checks in this class accept only
                                // Registered.
                                result.Status = includedFeature.Status == SubscriptionStatus.Registered || includedFeature.Status == SubscriptionStatus.Waiting ? "active" : "unpaid";
                                result.CurrentPeriodStart = includedFeature.StartDate;
                                result.CurrentPeriodEnd = includedFeature.EndDate;
                                result.PriceId = includedFeature.ProductPackage?.PriceId;
                                result.PaymentMethod = includedFeature.PaymentMethod;
                                result.SubscriptionType = includedFeature.SubscriptionType;
                            }
                        }

                        // Gate: if the account itself is not active, the member's seat is never
                        // examined and the account-level result is returned as is. A member of an
                        // unpaid account therefore reads as unpaid whatever their seat says.
                        if (result.Status != "active")
                        {
                            return result;
                        }

                        // Seat subscriptions sit on the owner's customer but are tagged with the
                        // member's own id and userSubscription=true, as InvitedUsersSubscribe
                        // writes them. The search reuses the list already fetched, so no further
                        // Stripe call is made.
                        var userSubscription = orderedSubscriptions.FirstOrDefault(sub =>
                            sub.Metadata.ContainsKey("userId") && sub.Metadata["userId"] == userId.ToString() &&
                            sub.Metadata.ContainsKey("userSubscription") && sub.Metadata["userSubscription"] == "true");

                        // A matching seat replaces the account-level fields. Its SubscriptionType
                        // is reported as App, not as the seat type stored in its metadata.
                        if (userSubscription != null)
                        {
                            result.Status = "active";
                            result.CurrentPeriodStart = userSubscription.StartDate;
                            result.CurrentPeriodEnd = userSubscription.EndedAt;
                            result.PriceId = userSubscription.Items.Data.FirstOrDefault()?.Price.Id;
                            result.PaymentMethod = PaymentMethod.ExternalBilling;
                            result.SubscriptionType = SubscriptionType.App;
                        }
                        else
                        {
                            // Without a seat, the owner's trial date decides again, overwriting
                            // the active account result. Example: the account is active through an
                            // included Waiting entry, the member has no seat, and the owner's
                            // trial has expired; the member reads as unpaid.
                            if (userBilling.TrialExpirationDate >= DateTime.UtcNow)
                            {
                                result.Status = "trial";
                                result.CurrentPeriodStart = userBilling.User.CreateDate;
                                result.CurrentPeriodEnd = userBilling.TrialExpirationDate;
                            }
                            else
                            {
                                result.Status = "unpaid";
                            }
                        }

                        // An included seat entry can still make the member active. It must belong
                        // to the owner, carry the member's id as FeatureReference, and be one of
                        // the three seat types; only Registered counts as active.
                        if (result.Status != "active")
                        {
                            var includedFeature = _productSubscriptionService.GetIncludedAll(new DTOFilterOption
                            {
                                Page = 1,
                                PageSize = 200,
                                Sort = new DTOSortOption[] { new DTOSortOption("CreateDate", true) }
                            }, t => t.UserId == ownerUser.Id &&
                                    t.FeatureReference == userId.ToString() &&
                                    (t.SubscriptionType == SubscriptionType.AdminUser ||
                                     t.SubscriptionType == SubscriptionType.CreativeUser ||
                                     t.SubscriptionType == SubscriptionType.StandardUser)).Data.FirstOrDefault();

                            if (includedFeature != null)
                            {
                                result.Status = includedFeature.Status == SubscriptionStatus.Registered ? "active" : "unpaid";
                                result.CurrentPeriodStart = includedFeature.StartDate;
                                result.CurrentPeriodEnd = includedFeature.EndDate;
                                result.PriceId = includedFeature.ProductPackage?.PriceId;
                                result.PaymentMethod = includedFeature.PaymentMethod;
                                result.SubscriptionType = includedFeature.SubscriptionType;
                            }
                        }

                        return result;
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, "Failed to Get Subscription");
                        throw new TorraRixValidationException("Failed to Get Subscription: " + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Reports only the account-level app status for userId's account, always judged through
        /// the owner, whether or not userId is the owner. No seat subscription is consulted. The
        /// steps mirror GetSubscription's owner branch, except that a trial result also sets
        /// PaymentMethod and SubscriptionType, and an unpaid result still carries the creation and
        /// trial dates.
        /// </summary>
        public async Task<UserSubscription> GetAppSubscription(Guid userId)
        {
            using (var context = new MainContext(this, CurrentUser))
            {
                var user = await context.Users.Include(t => t.Account)
                    .FirstOrDefaultAsync(t => t.Id == userId);
                if (user == null)
                {
                    throw new TorraRixValidationException("User not found");
                }

                // The owner is found by account and Owner flag; when userId is the owner this is
                // the same row.
                var owner = await context.Users
                    .FirstOrDefaultAsync(t => t.AccountId == user.AccountId && t.Owner);

                // Skip-billing is read from userId's account, which is the owner's account too, so
                // it applies equally to every member.
                if (user.Account.SkipBilling && user.Account.SkipBillingDate >= DateTime.UtcNow)
                {
                    return new UserSubscription
                    {
                        Status = "active",
                        CurrentPeriodStart = user.CreateDate,
                        CurrentPeriodEnd = user.Account.SkipBillingDate
                    };
                }

                // Subscriptions are listed from the owner's billing customer, matching how the
                // create methods in this class file them.
                var userBilling = await context.UserBillings.FirstOrDefaultAsync(t => t.UserId == owner.Id);

                try
                {
                    var allSubscriptions = new List<Subscription>();
                    var subscriptionListOptions = new SubscriptionListOptions
                    {
                        Limit = 100,
                        Customer = userBilling.CustomerId,
                        Status = "active"
                    };

                    var subscriptionService = new SubscriptionService();
                    StripeList<Subscription> subscriptions;

                    // Same paging as GetSubscription: 100 per call, continuing after the last id
                    // until no page remains.
                    do
                    {
                        subscriptions = await subscriptionService.ListAsync(subscriptionListOptions);
                        allSubscriptions.AddRange(subscriptions);
                        subscriptionListOptions.StartingAfter = subscriptions.Data.LastOrDefault()?.Id;
                    } while (subscriptions.HasMore);

                    var orderedSubscriptions = allSubscriptions.OrderByDescending(sub => sub.Created);
                    // The newest active subscription tagged with the owner's id and
                    // appSubscription=true decides the account status.
                    var subscription = orderedSubscriptions.FirstOrDefault(sub =>
                        sub.Metadata.ContainsKey("userId") && sub.Metadata["userId"] == owner.Id.ToString() &&
                        sub.Metadata.ContainsKey("appSubscription") && sub.Metadata["appSubscription"] == "true");


                    var result = new UserSubscription();
                    if (subscription != null)
                    {
                        result.Status = "active";
                        result.CurrentPeriodStart = subscription.StartDate;
                        result.CurrentPeriodEnd = subscription.EndedAt;
                        result.PriceId = subscription.Items.Data.FirstOrDefault()?.Price.Id;
                        result.PaymentMethod = PaymentMethod.ExternalBilling;
                        result.SubscriptionType = SubscriptionType.App;
                    }
                    else
                    {
                        if (userBilling.TrialExpirationDate >= DateTime.UtcNow)
                        {
                            result.Status = "trial";
                            result.CurrentPeriodStart = userBilling.User.CreateDate;
                            result.CurrentPeriodEnd = userBilling.TrialExpirationDate;
                            // In this method a trial result also names external billing and the
                            // App type. GetSubscription leaves both unset for trials.
                            result.PaymentMethod = PaymentMethod.ExternalBilling;
                            result.SubscriptionType = SubscriptionType.App;
                        }
                        else
                        {
                            result.Status = "unpaid";
                            // An unpaid result still reports the creation date and the
                            // trial-expiry date.
                            result.CurrentPeriodStart = userBilling.User.CreateDate;
                            result.CurrentPeriodEnd = userBilling.TrialExpirationDate;
                        }
                    }

                    if (result.Status != "active")
                    {
                        // Same included App fallback as GetSubscription's owner branch, keyed on
                        // the owner's id, with only Registered counting as active.
                        var includedFeature = _productSubscriptionService.GetIncludedAll(new DTOFilterOption
                        {
                            Page = 1,
                            PageSize = 200,
                            Sort = new DTOSortOption[] { new DTOSortOption("CreateDate", true) }
                        }, t => t.UserId == owner.Id && t.SubscriptionType == SubscriptionType.App).Data.FirstOrDefault();

                        if (includedFeature != null)
                        {
                            result.Status = includedFeature.Status == SubscriptionStatus.Registered ? "active" : "unpaid";
                            result.CurrentPeriodStart = includedFeature.StartDate;
                            result.CurrentPeriodEnd = includedFeature.EndDate;
                            result.PriceId = includedFeature.ProductPackage?.PriceId;
                            result.PaymentMethod = includedFeature.PaymentMethod;
                            result.SubscriptionType = includedFeature.SubscriptionType;
                        }
                    }

                    return result;
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Failed to Get Subscription");
                    throw new TorraRixValidationException("Failed to Get Subscription: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Lists the active billing items for userId's account. First come the active Stripe
        /// subscriptions on the owner's customer, newest first and titled from the local product
        /// tables. Then come the included subscriptions for the owner. Finally, entries with free
        /// or monthly storage price ids are dropped. Unlike the other read methods there is no
        /// skip-billing shortcut, and nothing stops at the first match.
        /// </summary>
        public async Task<List<UserSubscription>> GetActiveSubscriptions(Guid userId)
        {
            using (var context = new MainContext(this, CurrentUser))
            {
                var user = await context.Users.Include(t => t.Account)
                    .FirstOrDefaultAsync(t => t.Id == userId);

                if (user == null)
                {
                    throw new TorraRixValidationException("User not found");
                }

                // Entries are listed from the owner's customer, so a member sees the same list as
                // the owner.
                var owner = await context.Users
                    .FirstOrDefaultAsync(t => t.AccountId == user.AccountId && t.Owner);

                var userBilling = await context.UserBillings.FirstOrDefaultAsync(t => t.UserId == owner.Id);

                try
                {
                    var allSubscriptions = new List<Subscription>();
                    var subscriptionListOptions = new SubscriptionListOptions
                    {
                        Limit = 100,
                        Customer = userBilling.CustomerId,
                        Status = "active"
                    };

                    var subscriptionService = new SubscriptionService();
                    StripeList<Subscription> subscriptions;

                    do
                    {
                        subscriptions = await subscriptionService.ListAsync(subscriptionListOptions);
                        allSubscriptions.AddRange(subscriptions);
                        subscriptionListOptions.StartingAfter = subscriptions.Data.LastOrDefault()?.Id;
                    } while (subscriptions.HasMore);

                    // Newest first, so Stripe entries appear from the latest created down, ahead
                    // of the included entries appended later.
                    var orderedSubscriptions = allSubscriptions.OrderByDescending(sub => sub.Created);


                    var result = new List<UserSubscription>();
                    var type = SubscriptionType.App;

                    foreach (var subscription in orderedSubscriptions)
                    {
                        // Each Stripe entry starts as active with external billing. Type, title
                        // and price are filled in only when its metadata has a subscriptionType
                        // key. Subscriptions without that key, such as those from
                        // StorageYearlySubscribe, keep the default type and no title.
                        var userSubscription = new UserSubscription
                        {
                            Status = "active",
                            CurrentPeriodStart = subscription.StartDate,
                            CurrentPeriodEnd = subscription.EndedAt,
                            PriceId = subscription.Items.Data.FirstOrDefault()?.Price.Id,
                            PaymentMethod = PaymentMethod.ExternalBilling
                        };

                        if (subscription.Metadata.ContainsKey("subscriptionType"))
                        {
                            // TryParse assigns its out value either way: the parsed value on
                            // success, or the enum's zero value on an unrecognised string. That
                            // value is stored and chooses the lookup below, so the App initial
                            // value above is never carried into an entry. Parsing is
                            // case-sensitive and also accepts numeric strings.
                            Enum.TryParse(subscription.Metadata["subscriptionType"], out type);
                            userSubscription.SubscriptionType = type;

                            // App subscriptions are titled from ProductPackages by matching
                            // PriceId. Every other type, including seats, connections, storage and
                            // Fastr, is titled from ProductFeatures. This costs one database query
                            // per subscription.
                            if (type == SubscriptionType.App)
                            {
                                var packageId = await context.ProductPackages.FirstOrDefaultAsync(t =>
                                    t.PriceId == userSubscription.PriceId);

                                if (packageId != null)
                                {
                                    userSubscription.SubscriptionTitle = packageId.Name;
                                    userSubscription.Price = packageId.Price;
                                }
                                else
                                {
                                    // When no local row has this price id, a fixed title is used
                                    // and Price stays unset.
                                    userSubscription.SubscriptionTitle = "App Subscription";
                                }
                            }
                            else
                            {
                                var featureId = await context.ProductFeatures.FirstOrDefaultAsync(t =>
                                    t.PriceId == userSubscription.PriceId);

                                if (featureId != null)
                                {
                                    userSubscription.SubscriptionTitle = featureId.Name;
                                    userSubscription.Price = featureId.Price;
                                }
                                else
                                {
                                    userSubscription.SubscriptionTitle = "Feature Subscription";
                                }
                            }
                        }

                        // Subscriptions created with includeFreeStorage=true by the storage
                        // methods are left out. One with the key set to false, or with no such
                        // key, is kept.
                        if (subscription.Metadata.ContainsKey("includeFreeStorage"))
                        {
                            if (subscription.Metadata["includeFreeStorage"] != "true")
                            {
                                result.Add(userSubscription);
                            }
                        }
                        else
                        {
                            result.Add(userSubscription);
                        }
                    }


                    // Every included subscription for the owner is appended, whatever its type or
                    // status, up to the first page of 200. Status follows the Registered-only
                    // rule.
                    var includedFeatures = _productSubscriptionService.GetIncludedAll(new DTOFilterOption
                    {
                        Page = 1,
                        PageSize = 200,
                        Sort = new DTOSortOption[] { new DTOSortOption("CreateDate", true) }
                    }, t => t.UserId == owner.Id).Data;

                    foreach (var feature in includedFeatures)
                    {
                        // App entries take price id, title and price from ProductPackage, and
                        // every other type takes them from ProductFeature. A missing navigation
                        // leaves those fields null.
                        var userSub = new UserSubscription
                        {
                            Status = feature.Status == SubscriptionStatus.Registered ? "active" : "unpaid",
                            CurrentPeriodStart = feature.StartDate,
                            CurrentPeriodEnd = feature.EndDate,
                            PriceId = feature.SubscriptionType == SubscriptionType.App
                                ? feature.ProductPackage?.PriceId
                                : feature.ProductFeature?.PriceId,
                            PaymentMethod = feature.PaymentMethod,
                            SubscriptionType = feature.SubscriptionType,
                            SubscriptionTitle = feature.SubscriptionType == SubscriptionType.App
                                ? feature.ProductPackage?.Name
                                : feature.ProductFeature?.Name,
                            Price = feature.SubscriptionType == SubscriptionType.App
                                ? feature.ProductPackage?.Price
                                : feature.ProductFeature?.Price
                        };

                        result.Add(userSub);
                    }

                    var freeConnectionPriceId = _billingOptions.FreeConnectionPlanId;
                    var freeUserPriceId = _billingOptions.FreeUserPlanId;

                    // This final filter applies to Stripe and included entries alike. Example:
                    // entries priced FreeConnectionPlanId, an app package, and
                    // PerformStorageMonthlyPlanId reduce to the single app package. Yearly
                    // storage, Fastr and paid seat plans are not in this list and remain. An entry
                    // with a null PriceId is also dropped if any of these six options is null.
                    result = result.Where(t => t.PriceId != freeConnectionPriceId &&
                                               t.PriceId != freeUserPriceId &&
                                               t.PriceId != _billingOptions.GlobalStorageMonthlyPlanId &&
                                               t.PriceId != _billingOptions.PerformStorageMonthlyPlanId &&
                                               t.PriceId != _billingOptions.ScaleStorageMonthlyPlanId &&
                                               t.PriceId != _billingOptions.ArchiveStorageMonthlyPlanId).ToList();

                    return result;
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Failed to Get Subscription");
                    throw new TorraRixValidationException("Failed to Get Subscription: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Creates a seat subscription for an invited user on the account owner's customer. The
        /// owner is found from the current user's account, not from userId. userId goes only into
        /// the metadata, which GetSubscription and UnSubscribeInvitedUser later match together with
        /// userSubscription=true.
        /// </summary>
        public async Task InvitedUsersSubscribe(Guid userId, UserType userType,
            AccountSubscriptionType accountSubscriptionType, bool IsFree)
        {
            try
            {
                using (var context = new MainContext(this, CurrentUser))
                {
                    // Looking the owner up through CurrentUser's account means the charge goes to
                    // whichever account the caller belongs to.
                    var ownerUser = await context.Users.Include(t => t.Account)
                        .FirstOrDefaultAsync(t => t.AccountId == CurrentUser.AccountId && t.Owner);
                    if (ownerUser == null)
                    {
                        throw new TorraRixValidationException("Admin user not found");
                    }

                    // A missing billing row makes the CustomerId read below throw, and the outer
                    // catch reports it as a validation error.
                    var userBilling = await context.UserBillings.FirstOrDefaultAsync(t => t.UserId == ownerUser.Id);

                    var newPlanId = "";
                    var subType = SubscriptionType.App;
                    var subTypeString = "";
                    // IsFree overrides userType: the free user plan is used and the type is
                    // recorded as InvitedUser. Otherwise the user type picks the monthly plan, and
                    // any unlisted type is billed as a standard user.
                    if (IsFree)
                    {
                        newPlanId = _billingOptions.FreeUserPlanId;
                        subType = SubscriptionType.InvitedUser;
                        subTypeString = subType.ToString();
                    }
                    else
                    {
                        switch (userType)
                        {
                            case UserType.AdminUser:
                                newPlanId = _billingOptions.AdminUserMonthlyPlanId;
                                subType = SubscriptionType.AdminUser;
                                subTypeString = subType.ToString();
                                break;
                            case UserType.CreativeUser:
                                newPlanId = _billingOptions.CreativeUserMonthlyPlanId;
                                subType = SubscriptionType.CreativeUser;
                                subTypeString = subType.ToString();
                                break;
                            case UserType.StandardUser:
                                newPlanId = _billingOptions.StandardUserMonthlyPlanId;
                                subType = SubscriptionType.StandardUser;
                                subTypeString = subType.ToString();
                                break;
                            default:
                                newPlanId = _billingOptions.StandardUserMonthlyPlanId;
                                subType = SubscriptionType.StandardUser;
                                subTypeString = subType.ToString();
                                break;
                        }
                    }

                    // The subscription is created directly, without a checkout session, with
                    // BillingCycleAnchor two minutes after the current UTC time.
                    var subscriptionService = new SubscriptionService();
                    var subscriptionOptions = new SubscriptionCreateOptions
                    {
                        Customer = userBilling.CustomerId,
                        Items = new List<SubscriptionItemOptions>
                        {
                            new SubscriptionItemOptions
                            {
                                Plan = newPlanId
                            }
                        },
                        BillingCycleAnchor = DateTime.UtcNow.AddMinutes(2),
                        Metadata = new Dictionary<string, string>
                        {
                            { "userId", userId.ToString() },
                            { "userSubscription", "true" },
                            { "subscriptionType", subTypeString }
                        }
                    };

                    // The created subscription is neither returned nor stored locally; later reads
                    // find it only through its metadata.
                    await subscriptionService.CreateAsync(subscriptionOptions);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to Subscribe");
                throw new TorraRixValidationException("Failed to Subscribe: " + e.Message);
            }
        }

        /// <summary>
        /// Adds the Fastr server plan to the owner's customer. The metadata userId is the owner's
        /// id rather than the userId argument, and fastrId identifies the server. The
        /// fastrSubscription key is not read in this class; GetActiveSubscriptions lists the
        /// subscription through its subscriptionType.
        /// </summary>
        public async Task FastrSubscribe(Guid userId, Guid fastrId)
        {
            try
            {
                using (var context = new MainContext(this, CurrentUser))
                {
                    var ownerUser = await context.Users.Include(t => t.Account)
                        .FirstOrDefaultAsync(t => t.AccountId == CurrentUser.AccountId && t.Owner);
                    if (ownerUser == null)
                    {
                        throw new TorraRixValidationException("Admin user not found");
                    }

                    var userBilling = await context.UserBillings.FirstOrDefaultAsync(t => t.UserId == ownerUser.Id);

                    var newPlanId = _billingOptions.FastrServerPlanId;

                    var subscriptionService = new SubscriptionService();
                    var subscriptionOptions = new SubscriptionCreateOptions
                    {
                        Customer = userBilling.CustomerId,
                        Items = new List<SubscriptionItemOptions>
                        {
                            new SubscriptionItemOptions
                            {
                                Plan = newPlanId
                            }
                        },
                        BillingCycleAnchor = DateTime.UtcNow.AddMinutes(2),
                        Metadata = new Dictionary<string, string>
                        {
                            { "userId", ownerUser.Id.ToString() },
                            { "fastrId", fastrId.ToString() },
                            { "fastrSubscription", "true" },
                            { "subscriptionType", SubscriptionType.Fastr.ToString() }
                        }
                    };

                    await subscriptionService.CreateAsync(subscriptionOptions);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to Subscribe");
                throw new TorraRixValidationException("Failed to Subscribe: " + e.Message);
            }
        }

        /// <summary>
        /// Adds a connection plan for a cloud account, free or paid, to the owner's customer, with
        /// the owner's id and the connection id in metadata. A free connection still creates a
        /// Stripe subscription, which GetActiveSubscriptions then hides by its price id.
        /// </summary>
        public async Task ConnectionSubscribe(Guid userId, Guid cloudAccountId, AccountSubscriptionType accountSubscriptionType, bool IsFree)
        {
            try
            {
                using (var context = new MainContext(this, CurrentUser))
                {
                    var ownerUser = await context.Users.Include(t => t.Account)
                        .FirstOrDefaultAsync(t => t.AccountId == CurrentUser.AccountId && t.Owner);
                    if (ownerUser == null)
                    {
                        throw new TorraRixValidationException("Admin user not found");
                    }

                    var userBilling = await context.UserBillings.FirstOrDefaultAsync(t => t.UserId == ownerUser.Id);

                    var newPlanId = "";
                    // IsFree alone chooses between the free and the paid connection plan.
                    if (IsFree)
                    {
                        newPlanId = _billingOptions.FreeConnectionPlanId;
                    }
                    else
                    {
                        newPlanId = _billingOptions.ConnectionPlanId;
                    }

                    var subscriptionService = new SubscriptionService();
                    var subscriptionOptions = new SubscriptionCreateOptions
                    {
                        Customer = userBilling.CustomerId,
                        Items = new List<SubscriptionItemOptions>
                        {
                            new SubscriptionItemOptions
                            {
                                Plan = newPlanId
                            }
                        },
                        BillingCycleAnchor = DateTime.UtcNow.AddMinutes(2),
                        Metadata = new Dictionary<string, string>
                        {
                            { "userId", ownerUser.Id.ToString() },
                            { "connectionId", cloudAccountId.ToString() },
                            { "connectionSubscription", "true" },
                            { "subscriptionType", SubscriptionType.Connection.ToString() }
                        }
                    };

                    await subscriptionService.CreateAsync(subscriptionOptions);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to Subscribe");
                throw new TorraRixValidationException("Failed to Subscribe: " + e.Message);
            }
        }

        /// <summary>
        /// Adds a monthly storage plan for the chosen tier with quantity 0, so it starts with no
        /// units. StorageCreateInvoice charges usage against these same monthly plan ids.
        /// </summary>
        public async Task StorageSubscribe(Guid userId, StorageTier storageTier, bool hasFreeStorage)
        {
            try
            {
                using (var context = new MainContext(this, CurrentUser))
                {
                    var ownerUser = await context.Users.Include(t => t.Account)
                        .FirstOrDefaultAsync(t => t.AccountId == CurrentUser.AccountId && t.Owner);
                    if (ownerUser == null)
                    {
                        throw new TorraRixValidationException("Admin user not found");
                    }

                    var userBilling = await context.UserBillings.FirstOrDefaultAsync(t => t.UserId == ownerUser.Id);

                    var newPlanId = "";
                    var subType = SubscriptionType.GlobalStorage;
                    var subTypeString = "";
                    // Archive has its own monthly plan here, and any unlisted tier falls back to
                    // Global.
                    switch (storageTier)
                    {
                        case StorageTier.Perform:
                            newPlanId = _billingOptions.PerformStorageMonthlyPlanId;
                            subType = SubscriptionType.PerformStorage;
                            subTypeString = subType.ToString();
                            break;
                        case StorageTier.Global:
                            newPlanId = _billingOptions.GlobalStorageMonthlyPlanId;
                            subType = SubscriptionType.GlobalStorage;
                            subTypeString = subType.ToString();
                            break;
                        case StorageTier.Scale:
                            newPlanId = _billingOptions.ScaleStorageMonthlyPlanId;
                            subType = SubscriptionType.ScaleStorage;
                            subTypeString = subType.ToString();
                            break;
                        case StorageTier.Archive:
                            newPlanId = _billingOptions.ArchiveStorageMonthlyPlanId;
                            subType = SubscriptionType.ArchiveStorage;
                            subTypeString = subType.ToString();
                            break;
                        default:
                            newPlanId = _billingOptions.GlobalStorageMonthlyPlanId;
                            subType = SubscriptionType.GlobalStorage;
                            subTypeString = subType.ToString();
                            break;
                    }

                    var subscriptionService = new SubscriptionService();
                    // The flag is stored as the string true or false. GetActiveSubscriptions hides
                    // the subscription only when it reads exactly true.
                    var freestorage = hasFreeStorage ? "true" : "false";
                    // Metadata records the userId argument rather than the owner's id, unlike the
                    // Fastr and connection methods. It also includes the subscriptionType that
                    // GetActiveSubscriptions parses.
                    var subscriptionOptions = new SubscriptionCreateOptions
                    {
                        Customer = userBilling.CustomerId,
                        Items = new List<SubscriptionItemOptions>
                        {
                            new SubscriptionItemOptions
                            {
                                Plan = newPlanId,
                                Quantity = 0
                            }
                        },
                        BillingCycleAnchor = DateTime.UtcNow.AddMinutes(2),
                        Metadata = new Dictionary<string, string>
                        {
                            { "userId", userId.ToString() },
                            { "storageSubscription", "true" },
                            { "includeFreeStorage", freestorage },
                            { "subscriptionType", subTypeString }
                        }
                    };

                    await subscriptionService.CreateAsync(subscriptionOptions);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to Subscribe");
                throw new TorraRixValidationException("Failed to Subscribe: " + e.Message);
            }
        }

        /// <summary>
        /// Yearly counterpart of StorageSubscribe with an explicit quantity. No subscriptionType
        /// key is written, so GetActiveSubscriptions lists it untitled. Because yearly ids are not
        /// in that method's filter, the entry stays in the list unless includeFreeStorage is true.
        /// </summary>
        public async Task StorageYearlySubscribe(Guid userId, int quantity, StorageTier storageTier, bool hasFreeStorage = false)
        {
            try
            {
                using (var context = new MainContext(this, CurrentUser))
                {
                    var ownerUser = await context.Users.Include(t => t.Account)
                        .FirstOrDefaultAsync(t => t.AccountId == CurrentUser.AccountId && t.Owner);
                    if (ownerUser == null)
                    {
                        throw new TorraRixValidationException("Admin user not found");
                    }

                    var userBilling = await context.UserBillings.FirstOrDefaultAsync(t => t.UserId == ownerUser.Id);

                    var newPlanId = "";
                    // Only Perform and Scale have their own yearly plans here; every other tier,
                    // Archive included, uses the Global yearly plan.
                    switch (storageTier)
                    {
                        case StorageTier.Perform:
                            newPlanId = _billingOptions.PerformStorageYearlyPlanId;
                            break;
                        case StorageTier.Global:
                            newPlanId = _billingOptions.GlobalStorageYearlyPlanId;
                            break;
                        case StorageTier.Scale:
                            newPlanId = _billingOptions.ScaleStorageYearlyPlanId;
                            break;
                        default:
                            newPlanId = _billingOptions.GlobalStorageYearlyPlanId;
                            break;
                    }

                    var subscriptionService = new SubscriptionService();
                    var freestorage = hasFreeStorage ? "true" : "false";
                    var subscriptionOptions = new SubscriptionCreateOptions
                    {
                        Customer = userBilling.CustomerId,
                        Items = new List<SubscriptionItemOptions>
                        {
                            new SubscriptionItemOptions
                            {
                                // The caller's quantity is sent as given.
                                Plan = newPlanId,
                                Quantity = quantity
                            }
                        },
                        BillingCycleAnchor = DateTime.UtcNow.AddMinutes(2),
                        Metadata = new Dictionary<string, string>
                        {
                            { "userId", userId.ToString() },
                            { "storageSubscription", "true" },
                            { "includeFreeStorage", freestorage }
                        }
                    };

                    await subscriptionService.CreateAsync(subscriptionOptions);
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to Subscribe");
                throw new TorraRixValidationException("Failed to Subscribe: " + e.Message);
            }
        }

        /// <summary>
        /// Charges storage usage as a one-off invoice item on the customer of accountId's owner,
        /// then finalizes the invoice that item reports. With free storage the first unit is not
        /// charged. The per-unit rate depends on which monthly storage plan priceId names.
        /// </summary>
        public async Task StorageCreateInvoice(Guid userId, Guid accountId, int storageUsage, bool hasFreeStorage, string priceId)
        {
            try
            {
                using (var context = new MainContext(this, CurrentUser))
                {
                    // Unlike the create methods, the owner comes from the accountId argument, not
                    // from CurrentUser, so this can bill an account other than the caller's.
                    var ownerUser = await context.Users.Include(t => t.Account)
                        .FirstOrDefaultAsync(t => t.AccountId == accountId && t.Owner);
                    if (ownerUser == null)
                    {
                        throw new TorraRixValidationException("Admin user not found");
                    }

                    var userBilling = await context.UserBillings.FirstOrDefaultAsync(t => t.UserId == ownerUser.Id);

                    // GetSubscription opens its own context and throws on a missing user or a
                    // Stripe failure. Its returned status does not gate the charge.
                    var subscription = await GetSubscription(userId);
                    if (subscription == null)
                    {
                        throw new TorraRixValidationException("User subscription not found");
                    }

                    // With free storage, a usage of 0 or 1 invoices nothing. Without free storage
                    // every usage is invoiced, and a usage of 0 gives an amount of 0.
                    if (!hasFreeStorage || storageUsage > 1)
                    {
                        // The rate per unit stays 15 when priceId matches none of the four monthly
                        // plans.
                        var newUsage = 15;
                        if (priceId == _billingOptions.GlobalStorageMonthlyPlanId)
                        {
                            newUsage = 15;
                        }
                        else if (priceId == _billingOptions.PerformStorageMonthlyPlanId)
                        {
                            newUsage = 20;
                        }
                        else if (priceId == _billingOptions.ScaleStorageMonthlyPlanId)
                        {
                            newUsage = 10;
                        }
                        else if (priceId == _billingOptions.ArchiveStorageMonthlyPlanId)
                        {
                            newUsage = 5;
                        }

                        // One unit is waived when free storage applies. A usage of 1 in that case
                        // never gets here because of the condition above.
                        var usage = storageUsage;
                        if (hasFreeStorage)
                        {
                            usage = storageUsage - 1;
                        }

                        // Amount is in the smallest currency unit, hence the factor 100. Example:
                        // usage 3 with free storage on the Perform plan charges (3 - 1) x 20 x 100
                        // = 4000 cents. Usage 2 without free storage on an unknown price charges 2
                        // x 15 x 100 = 3000. The product is computed in int, so at rate 20 a usage
                        // above 1,073,741 wraps in the default unchecked context.
                        var invoiceItemOptions = new InvoiceItemCreateOptions
                        {
                            Customer = userBilling.CustomerId,
                            Amount = usage * newUsage * 100,
                            Currency = "usd",
                            Description = "Storage Usage Charges",
                        };

                        var invoiceItemService = new InvoiceItemService();
                        var invoiceItem = await invoiceItemService.CreateAsync(invoiceItemOptions);
                        // Finalizes, through a blocking call inside this async method, the invoice
                        // whose id the created item reports.
                        new InvoiceService().FinalizeInvoice(invoiceItem.InvoiceId);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Failed to Subscribe");
                throw new TorraRixValidationException("Failed to Subscribe: " + e.Message);
            }
        }

        /// <summary>
        /// Cancels subscriptions on userId's own billing customer. Any failure, including a missing
        /// billing row, is logged and returns false instead of throwing. A run that cancelled some
        /// subscriptions before failing also returns false.
        /// </summary>
        public async Task<bool> UnSubscribeAccount(Guid userId)
        {
            using (var context = new MainContext(this, CurrentUser))
            {
                var userBilling = await context.UserBillings.FirstOrDefaultAsync(t => t.UserId == userId);

                try
                {
                    // No status filter is set, and only this single page of up to 100 is fetched;
                    // subscriptions beyond it are not seen.
                    var subscriptionListOptions = new SubscriptionListOptions
                    {
                        Limit = 100,
                        Customer = userBilling.CustomerId
                    };

                    StripeList<Subscription> subscriptions = await new SubscriptionService().ListAsync(subscriptionListOptions);

                    // Each cancellation is awaited in turn, and a failure stops the loop, leaving
                    // the remaining subscriptions in place.
                    foreach (var subscription in subscriptions)
                    {
                        await new SubscriptionService().CancelAsync(subscription.Id,
                            new SubscriptionCancelOptions());
                    }

                    return true;
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Failed to unSubscribe");
                    return false;
                }
            }
        }

        /// <summary>
        /// Cancels an invited user's seat: the newest active subscription on the owner's customer
        /// tagged with this user's id and userSubscription=true, as InvitedUsersSubscribe writes
        /// them. Returns true when one was cancelled and false when none matched. Any older
        /// matching seats stay active.
        /// </summary>
        public async Task<bool> UnSubscribeInvitedUser(Guid userId)
        {
            using (var context = new MainContext(this, CurrentUser))
            {
                var user = await context.Users.Include(t => t.Account)
                    .FirstOrDefaultAsync(t => t.Id == userId);

                var owner = await context.Users
                    .FirstOrDefaultAsync(t => t.AccountId == user.AccountId && t.Owner);

                var userBilling = await context.UserBillings.FirstOrDefaultAsync(t => t.UserId == owner.Id);

                try
                {
                    // Only active subscriptions are considered, paged 100 at a time as in the read
                    // methods.
                    var subscriptionListOptions = new SubscriptionListOptions
                    {
                        Limit = 100,
                        Customer = userBilling.CustomerId,
                        Status = "active"
                    };

                    var subscriptionService = new SubscriptionService();
                    StripeList<Subscription> subscriptions;
                    var allSubscriptions = new List<Subscription>();

                    do
                    {
                        subscriptions = await subscriptionService.ListAsync(subscriptionListOptions);
                        allSubscriptions.AddRange(subscriptions);
                        subscriptionListOptions.StartingAfter = subscriptions.Data.LastOrDefault()?.Id;
                    } while (subscriptions.HasMore);

                    var orderedSubscriptions = allSubscriptions.OrderByDescending(sub => sub.Created);
                    var subscription = orderedSubscriptions.FirstOrDefault(sub =>
                        sub.Metadata.ContainsKey("userId") && sub.Metadata["userId"] == userId.ToString() &&
                        sub.Metadata.ContainsKey("userSubscription") && sub.Metadata["userSubscription"] == "true");

                    if (subscription != null)
                    {
                        // The same SubscriptionService instance that listed the subscriptions
                        // performs the cancel.
                        await subscriptionService.CancelAsync(subscription.Id,
                            new SubscriptionCancelOptions());
                        return true;
                    }

                    return false;
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Failed to Unsubscribe invited user");
                    // Unlike UnSubscribeAccount, failures here are rethrown as a validation
                    // exception rather than returned as false.
                    throw new TorraRixValidationException("Failed to Unsubscribe invited user: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Runs before UserBilling rows are inserted and creates the Stripe customer that every
        /// later method bills. One customer is created per call, using the first entity's user
        /// email as both email and name. That same customer id is assigned to every entity in the
        /// batch, so rows inserted together share one customer.
        /// </summary>
        protected override void BeforeInsert(object sender, CancelableOperationEventArgs<UserBilling> e)
        {
            try
            {
                var customerService = new CustomerService();
                var customerOptions = new CustomerCreateOptions
                {
                    Email = e.Entities.Select(t => t.User.Email).FirstOrDefault(),
                    Name = e.Entities.Select(t => t.User.Email).FirstOrDefault()
                };

                // Blocking create call inside the hook. If it throws, no entity is changed and the
                // Stripe message is passed on in a validation exception.
                var customer = customerService.Create(customerOptions);
                foreach (var entity in e.Entities)
                {
                    entity.CustomerId = customer.Id;
                    entity.CreateDate = DateTime.UtcNow;
                    entity.Active = true;
                    // User is cleared only after the emails above have been read from it. Clearing
                    // it before customer creation would make the email lookup throw.
                    entity.User = null;

                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to add customer to stripe");
                throw new TorraRixValidationException("Failed to add customer to stripe: " + ex.Message);
            }
        }

        /// <summary>
        /// Reports whether a subscription's latest invoice has status paid, making one blocking
        /// Stripe call. A subscription without a latest invoice id counts as not paid.
        /// </summary>
        private static bool IsLatestInvoicePaid(Subscription subscription)
        {
            if (string.IsNullOrEmpty(subscription.LatestInvoiceId))
                return false;

            var invoiceService = new InvoiceService();
            var invoice = invoiceService.Get(subscription.LatestInvoiceId);

            return invoice.Status == "paid";
        }
    }
}
