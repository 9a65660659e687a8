/*
 * Holds a user's current subscription: its status, period start and end, price id, payment method,
 * type, title and price, with most fields nullable.
 */
using System;
using TorraRix.Entities;

namespace TorraRix.Services.Management
{
    public class UserSubscription
    {
        public string? Status { get; set; }
        public DateTime? CurrentPeriodStart { get; set; }
        public DateTime? CurrentPeriodEnd { get; set; }
        public string? PriceId { get; set; }
        public PaymentMethod PaymentMethod { get; set; }
        public SubscriptionType SubscriptionType { get; set; }
        public string? SubscriptionTitle { get; set; }
        public decimal? Price { get; set; }
    }
}
