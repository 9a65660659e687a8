/*
 * Named event with untyped data and the security identity behind it.
 */
using TorraRix.Security;

namespace TorraRix.Messaging
{
  public interface IEventSource
  {
    string Name { get; }
    object Data { get; }
    ISecurityProfile Identity { get; }
  }
}
