/*
 * Value-type pair of a base address and a price identifier.
 */
namespace TorraRix.Desktop.Services.Models;

public struct BillingSubscribtionRequest
{
    public string BaseAddress { get; set; }
    public string PriceId { get; set; }
}
