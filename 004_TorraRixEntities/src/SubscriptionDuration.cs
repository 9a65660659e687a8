/*
 * Billing periods: Monthly is 1 and Annually, implicitly, 2.
 */
namespace TorraRix.Entities;

public enum SubscriptionDuration
{
    Monthly = 1,
    Annually
}
