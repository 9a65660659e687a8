/*
 * Tests UserBillingService, acting as an account owner, against Stripe.net pointed at the
 * ServiceApis endpoint, where checkout sessions stay unpaid until the test posts to their /pay
 * URL. Each test makes a fresh account and owner with a billing row whose trial has ended, so no
 * subscription state carries over from other tests. GetActiveSubscriptions is expected to list the
 * Stripe-billed subscriptions together with direct-transfer rows stored through
 * ProductSubscriptionService.
 */
using TorraRix.Entities;
using TorraRix.Error;
using TorraRix.Services.Common;
using TorraRix.Services.Management;

namespace TorraRix.Services.Tests;

/// <summary>
/// Billing through Stripe.net on the ServiceApis stand-in (IBillingOptions.ApiBase), which answers
/// unpaid: a subscription only becomes active once the test pays its checkout session.
/// </summary>
public class BillingTests(ServiceDatabase db) : IClassFixture<ServiceDatabase>
{
    /// <summary>
    /// Every Pay call shares this one client.
    /// </summary>
    static readonly HttpClient Http = new();

    /// <summary>A new account whose owner has a billing row (trial over), with the services as that owner.</summary>
    (User Owner, IUserBillingService Billing, IProductSubscriptionService Included) Owner()
    {
        // The random name keeps each test's account distinct within the shared fixture.
        var account = new Account { Name = "Acct " + Guid.NewGuid().ToString("N")[..8], CreateDate = DateTime.UtcNow, SkipBillingDate = DateTime.UtcNow, Active = true };
        var owner = new User
        {
            Username = $"own{Guid.NewGuid():N}@example.test", Firstname = "O", Lastname = "Wner", Owner = true,
            UserType = UserType.Admin, Status = UserStatus.Verified, CreateDate = DateTime.UtcNow
        };
        owner.Email = owner.Username;
        // The account and the owner are written in a single SaveChanges before any service reads
        // them.
        using (var ctx = db.Context())
        {
            ctx.Accounts.Add(account);
            owner.AccountId = account.Id;
            ctx.Users.Add(owner);
            ctx.SaveChanges();
        }
        // The services act as the new owner rather than the fixture's admin, so they work within
        // this account.
        var signedIn = new ServiceDatabase.SignedIn(owner);
        IProductSubscriptionService included = new ProductSubscriptionService(db.Connection, signedIn, db.Logs);
        IUserBillingService billing = new UserBillingService(db.Connection, new BillingSettings(), signedIn, db.Logs, included);
        // No CustomerId is supplied here, yet the first test expects a cus_ id on the row after
        // Insert.
        billing.Insert(new UserBilling { UserId = owner.Id, User = owner, ProductId = "prod_app", TrialExpirationDate = DateTime.UtcNow.AddDays(-1) });
        return (owner, billing, included);
    }

    /// <summary>
    /// Posting to the checkout URL plus /pay marks that session as paid; a non-success status
    /// throws, so the test fails at this point.
    /// </summary>
    static async Task Pay(string checkoutUrl) => (await Http.PostAsync(checkoutUrl + "/pay", null)).EnsureSuccessStatusCode();

    [Fact]
    public async Task StatusIsUnpaidAndDirectSubscriptionsStayInactiveWithoutPayment()
    {
        var (owner, billing, _) = Owner();
        Assert.StartsWith("cus_", billing.GetAll(t => t.UserId == owner.Id).Data.Single().CustomerId);

        Assert.Equal("unpaid", (await billing.GetSubscription(owner.Id)).Status);
        // Connecting without payment activates nothing: the app subscription stays unpaid and the
        // active list stays empty.
        await billing.ConnectionSubscribe(owner.Id, Guid.NewGuid(), default, false);

        Assert.Equal("unpaid", (await billing.GetAppSubscription(owner.Id)).Status);
        Assert.Empty(await billing.GetActiveSubscriptions(owner.Id));
    }

    [Fact]
    public async Task SubscribingIsActiveOnlyOncePaidAndUnsubscribingEndsIt()
    {
        var (owner, billing, _) = Owner();
        // Creating the checkout URL does not start the subscription on its own; the status stays
        // unpaid until Pay.
        var url = await billing.CreateSubscriptionUrl(owner.Id, "price_app_monthly", "https://app.example.test");
        Assert.Equal("unpaid", (await billing.GetSubscription(owner.Id)).Status);

        await Pay(url);

        var paid = await billing.GetSubscription(owner.Id);
        Assert.Equal(("active", "price_app_monthly", SubscriptionType.App), (paid.Status, paid.PriceId, paid.SubscriptionType));
        // UnSubscribeAccount returns true, and the status then goes back to unpaid.
        Assert.True(await billing.UnSubscribeAccount(owner.Id));
        Assert.Equal("unpaid", (await billing.GetSubscription(owner.Id)).Status);
    }

    [Fact]
    public async Task ActiveSubscriptionsNamePackagesAndFeaturesAndLeaveFreePlansOut()
    {
        var (owner, billing, included) = Owner();
        var signedIn = new ServiceDatabase.SignedIn(owner);
        var priceId = "price_team_" + Guid.NewGuid().ToString("N")[..8];
        ((IProductPackageService)new ProductPackageService(db.Connection, signedIn, db.Logs)).Insert(new ProductPackage { Name = "Team", Description = "", Price = 49, PriceId = priceId, Duration = SubscriptionDuration.Monthly });
        var sso = new ProductFeature { Name = "SSO " + priceId, Description = "", Price = 9, PriceId = "price_sso_" + priceId, FeatureType = ProductFeatureType.SSO, Duration = SubscriptionDuration.Monthly };
        ((IProductFeatureService)new ProductFeatureService(db.Connection, signedIn, db.Logs)).Insert(sso);
        // This feature subscription is stored directly as a DirectTransfer row and is never sent
        // to Stripe.
        included.Insert(new ProductSubscription
        {
            UserId = owner.Id, ProductFeatureId = sso.Id, SubscriptionType = SubscriptionType.SSO, PaymentMethod = PaymentMethod.DirectTransfer,
            Status = SubscriptionStatus.Registered, StartDate = DateTime.UtcNow, PaymentReference = "", FeatureReference = ""
        });

        await Pay(await billing.CreateSubscriptionUrl(owner.Id, priceId, "https://app.example.test"));
        await billing.ConnectionSubscribe(owner.Id, Guid.NewGuid(), default, false);
        await billing.ConnectionSubscribe(owner.Id, Guid.NewGuid(), default, true);

        var active = await billing.GetActiveSubscriptions(owner.Id);
        // The expected order is the two Stripe-billed entries, titled Feature Subscription and
        // Team, followed by the direct-transfer feature under its own name.
        Assert.Equal(["Feature Subscription", "Team", sso.Name], active.Select(s => s.SubscriptionTitle));
        Assert.All(active, s => Assert.Equal("active", s.Status));
        // The Stripe-billed entries report ExternalBilling, while the stored row keeps
        // DirectTransfer.
        Assert.Equal([PaymentMethod.ExternalBilling, PaymentMethod.ExternalBilling, PaymentMethod.DirectTransfer], active.Select(s => s.PaymentMethod));
    }

    [Fact]
    public async Task CustomerUnknownToStripeIsAnError()
    {
        var (owner, billing, _) = Owner();
        using (var ctx = db.Context())
        {
            // The row is edited directly to a customer id that Stripe does not know.
            ctx.UserBillings.Single(t => t.UserId == owner.Id).CustomerId = "cus_unknown";
            ctx.SaveChanges();
        }

        var ex = await Assert.ThrowsAsync<TorraRixValidationException>(() => billing.GetSubscription(owner.Id));

        // Stripe's own error text comes through inside the validation exception's message.
        Assert.Contains("No such customer: 'cus_unknown'", ex.Message);
    }
}
