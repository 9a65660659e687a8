/*
 * Billing contract: read the current subscription, subscribe with a request that yields a string,
 * unsubscribe with a success flag, and list active subscriptions.
 */
using TorraRix.Desktop.Services.Models;

namespace TorraRix.Desktop.Services.Backend;

public interface IBillingService
{
    Task<UserSubscription> BillingStatus(string token, CancellationToken cancellationToken = default);
    Task<string> BillingSubscribe(string token, BillingSubscribtionRequest request, CancellationToken cancellationToken = default);
    Task<bool> BillingUnSubscribe(string token, CancellationToken cancellationToken = default);
    Task<List<UserSubscription>> ActiveSubscriptions(string token, CancellationToken cancellationToken = default);
}
