/*
 * Declares subscription periods, Monthly 1 and Yearly 2, and the read-only account contract: name,
 * description, period, active flag, billing-skip flag and date, and creation date.
 */
using TorraRix.Common;
using TorraRix.Data;
using System.ComponentModel.DataAnnotations;

namespace TorraRix.Entities;

public enum AccountSubscriptionType
{
    Monthly = 1,
    Yearly = 2
}

[Auditable]
public interface IAccount : IBaseEntity, ILogicalDeleteableEntity
{
    string Name { get; }
    string Description { get; }
    AccountSubscriptionType SubscriptionType { get; }
    bool Active { get; }

    bool SkipBilling { get; }
    DateTime SkipBillingDate { get; }
    DateTime CreateDate { get; }
}
