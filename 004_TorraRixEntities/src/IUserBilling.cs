/*
 * Read-only billing link from a user to customer and product ids, with an optional trial expiry.
 */
using TorraRix.Data;

namespace TorraRix.Entities;

public interface IUserBilling : IBaseEntity
{
    Guid UserId { get; }
    string CustomerId { get; }
    string ProductId { get; }
    DateTime CreateDate { get; }
    DateTime? TrialExpirationDate { get; }
    bool Active { get; }
}
