/*
 * Settable contract for a user's subscription to a package or a feature, both ids nullable, with
 * start and optional end dates, type, payment method and reference, status and timestamps.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface IProductSubscription : IBaseEntity
{
    Guid UserId { get; set; }
    Guid? ProductPackageId { get; set; }
    Guid? ProductFeatureId { get; set; }
    DateTime StartDate { get; set; }
    DateTime? EndDate { get; set; }
    SubscriptionType SubscriptionType { get; set; }
    PaymentMethod PaymentMethod { get; set; }
    string PaymentReference { get; set; }
    string FeatureReference { get; set; }
    SubscriptionStatus Status { get; set; }
    DateTime CreateDate { get; set; }
    DateTime? ModifiedDate { get; set; }
}
