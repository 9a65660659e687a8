/*
 * Ways a subscription is paid, numbered 1 to 3, so 0 is unnamed.
 */
namespace TorraRix.Entities;

public enum PaymentMethod
{
    Stripe = 1,
    DirectTransfer = 2,
    ExternalBilling = 3
}
