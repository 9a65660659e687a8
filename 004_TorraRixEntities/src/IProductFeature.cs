/*
 * Settable contract for a priced add-on feature: name, description, price, billing period, feature
 * kind and price id.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface IProductFeature : IBaseEntity, ILogicalDeleteableEntity
{
    string Name { get; set; }
    string Description { get; set; }
    decimal Price { get; set; }
    SubscriptionDuration Duration { get; set; }
    ProductFeatureType FeatureType { get; set; }
    string PriceId { get; set; }
}
