/*
 * Entity for a priced add-on feature; it starts with a monthly period and FeatureType 0, which
 * matches no named ProductFeatureType bit.
 */
using TorraRix.Data;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

public class ProductFeature : BaseEntity, IProductFeature
{
    [MaxLength(255), Required] public string Name { get; set; }
    [MaxLength(1000), Required] public string Description { get; set; }
    /// <summary>
    /// Range is checked only where DataAnnotations validation runs; EF Core does not enforce it on
    /// save.
    /// </summary>
    [Range(0.0, 1000.0), Required] public decimal Price { get; set; }
    [Required] public SubscriptionDuration Duration { get; set; } = SubscriptionDuration.Monthly;
    [Required] public ProductFeatureType FeatureType { get; set; } = 0;
    [MaxLength(64), Required] public string PriceId { get; set; } 
}
