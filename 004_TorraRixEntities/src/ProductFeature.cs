/*
 * Describes a single purchasable feature with a price, a billing duration, a feature type, an
 * external price id and a Deleted flag.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using TorraRix.Data;

namespace TorraRix.Entities;

public class ProductFeature : BaseEntity, IProductFeature {
    [Required]
    [MaxLength(255)]
    public string Name { get; set; }
    [MaxLength(500)]
    public string Description { get; set; }
    [Required]
    public decimal Price { get; set; }
    [Required]
    public SubscriptionDuration Duration { get; set; } // 'monthly', 'yearly'
    [Required]
    public ProductFeatureType FeatureType { get; set; } // 'toggle', 'quantity'
    /// <summary>
    /// Unlike ProductPackage.PriceId, this property has no MaxLength, so only its presence is
    /// validated.
    /// </summary>
    [Required]
    public string PriceId { get; set; }
    [Required]
    [DefaultValue(false)]
    public bool Deleted { get; set; }
}
