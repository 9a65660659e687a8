/*
 * Reads and changes the caller's billing state through four desktop endpoints, one SendAsync call
 * each. Status returns one UserSubscription, and ActiveSubscriptions returns a list of the same
 * type. Subscribing posts a BillingSubscribtionRequest and returns a string from the reply.
 * Unsubscribing takes no body and returns a bool.
 */
using TorraRix.Desktop.Services.Models;
using TorraRix.Entities;
using TorraRix.Servives;
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TorraRix.Desktop.Services.Backend;

public class BillingService : HttpClientServiceBase, IBillingService
{
    public BillingService(HttpClient client) : base(client)
    {
    }

    public async Task<UserSubscription?> BillingStatus(string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<UserSubscription?>(HttpMethod.Get, "/api/desktop/billing_status", null, token, cancellationToken);
    }

    /// <summary>
    /// The result is whatever string the server returns in the reply body, and it may be null.
    /// </summary>
    public async Task<string?> BillingSubscribe(string token, BillingSubscribtionRequest request, CancellationToken cancellationToken = default)
    {
        return await SendAsync<string?>(HttpMethod.Post, "/api/desktop/billing_subscribe", request, token, cancellationToken);
    }

    /// <summary>
    /// Unsubscribing uses POST rather than DELETE and sends no body. The bool is read from the
    /// reply.
    /// </summary>
    public async Task<bool> BillingUnSubscribe(string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<bool>(HttpMethod.Post, "/api/desktop/billing_unsubscribe", null, token, cancellationToken);
    }

    public async Task<List<UserSubscription>?> ActiveSubscriptions(string token, CancellationToken cancellationToken = default)
    {
        return await SendAsync<List<UserSubscription>?>(HttpMethod.Get, "/api/desktop/active_subscriptions", null, token, cancellationToken);
    }
}

/// <summary>
/// This shape is used both for the single billing status and for each entry in the active
/// subscriptions list.
/// </summary>
public class UserSubscription
{
    public string? Status { get; set; }
    /// <summary>
    /// The period dates are nullable, so a missing value stays null instead of becoming
    /// DateTime.MinValue.
    /// </summary>
    public DateTime? CurrentPeriodStart { get; set; }
    public DateTime? CurrentPeriodEnd { get; set; }
    public string? PriceId { get; set; }

    public PaymentMethod PaymentMethod { get; set; }

    public SubscriptionType SubscriptionType { get; set; }

    public string? SubscriptionTitle { get; set; }

    /// <summary>
    /// The price is a nullable decimal, so an absent price stays null rather than being read as
    /// zero.
    /// </summary>
    public decimal? Price { get; set; }
}
