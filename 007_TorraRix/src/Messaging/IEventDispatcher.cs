/*
 * Publishes a list of event names and an EventPool event carrying sources.
 */
namespace TorraRix.Messaging
{
  public interface IEventDispatcher
  {
    EventName[] EventNames { get; }
    event EventHandler<IEventSource> EventPool;
  }
}
