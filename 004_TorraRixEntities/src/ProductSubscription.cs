/*
 * Links a user to a product package or product feature, with start and end dates, a payment method
 * and reference, a status, and creation and modification times.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using TorraRix.Data;

namespace TorraRix.Entities;

public class ProductSubscription : BaseEntity, IProductSubscription {
    public Guid UserId { get; set; }
    /// <summary>
    /// Both ids are nullable, so each relationship is optional; nothing in this class requires
    /// exactly one of them to be set.
    /// </summary>
    public Guid? ProductPackageId { get; set; }
    public Guid? ProductFeatureId { get; set; }
    // Navigation properties
    [JsonIgnore]
    [ForeignKey(nameof(UserId))]
    public User User { get; set; }
    [JsonIgnore]
    [ForeignKey(nameof(ProductPackageId))]
    public ProductPackage ProductPackage { get; set; }
    [JsonIgnore]
    [ForeignKey(nameof(ProductFeatureId))]
    public ProductFeature ProductFeature { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Initialized at construction, so a CreateDate that is never assigned holds the construction
    /// time in UTC rather than DateTime.MinValue.
    /// </summary>
    public DateTime CreateDate { get; set; } = DateTime.UtcNow;
    public SubscriptionType SubscriptionType { get; set; } // 'package', 'feature'
    public PaymentMethod PaymentMethod { get; set; } // 'stripe', 'manual'
    public string PaymentReference { get; set; }
    public string FeatureReference { get; set; }
    public SubscriptionStatus Status { get; set; }
    public DateTime? ModifiedDate { get; set; }
}
