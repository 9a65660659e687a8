namespace TorraRix.Entities;

/// <summary>
/// Bit values; zero is not a valid status.
/// </summary>
public enum SubscriptionStatus
{
    Pending = 1,
    Active = 2,
    Cancelled = 4,
    Expired = 8,
    // Names the billing service uses, same values.
    Registered = Active,
    Waiting = Pending
}
