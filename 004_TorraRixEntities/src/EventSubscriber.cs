/*
 * Subscriber channels as bit values; None is 0 and All has Email's value, 1.
 */
namespace TorraRix.Entities;

public enum EventSubscriber : int
{
    None = 0x0,
    Email = 0x1,
    All = Email
}
