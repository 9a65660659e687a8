/*
 * Carries the requested account subscription type.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models;

public struct UpdateSubscriptionRequest
{
    public AccountSubscriptionType SubscriptionType { get; set; }
}
