/*
 * Names an event, describes it and says which subscribers it targets, with an optional array of
 * user strings.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
    using TorraRix.Entities;

public class UserNotifications : IDTO
{
    string _eventName;
    string _eventDescription;
    /// <summary>
    /// Defaults to All, while Users stays null until it is set.
    /// </summary>
    EventSubscriber _eventSubscriber = EventSubscriber.All;
    string[] _users;

    public string EventName { get => _eventName; set => _eventName = value; }
    public string EventDescription { get => _eventDescription; set => _eventDescription = value; }
    public EventSubscriber EventSubscriber { get => _eventSubscriber; set => _eventSubscriber = value; }
    public string[] Users { get => _users; set => _users = value; }
}
