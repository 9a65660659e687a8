/*
 * Entity for a user's subscription to a package or a feature, with dates, type, payment method and
 * reference, feature reference and status.
 */
using TorraRix.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

public class ProductSubscription : BaseEntity, IProductSubscription
{
    public Guid UserId { get; set; }
    public Guid? ProductPackageId { get; set; }
    public Guid? ProductFeatureId { get; set; }

    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public SubscriptionType SubscriptionType { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    /// <summary>
    /// Required makes both reference columns non-nullable, each holding up to 64 characters.
    /// </summary>
    [MaxLength(64), Required] public string PaymentReference { get; set; }

    [MaxLength(64), Required] public string FeatureReference { get; set; }

    public SubscriptionStatus Status { get; set; }
    /// <summary>
    /// There is no initializer, so CreateDate is DateTime.MinValue until it is set.
    /// </summary>
    public DateTime CreateDate { get; set; }
    public DateTime? ModifiedDate { get; set; }
}
