/*
 * An event name paired with a description, which converts implicitly to and from a string or a
 * (Name, Description) tuple.
 */
namespace TorraRix.Messaging;

public record struct EventName(string Name, string Description)
{
    public static implicit operator (string Name, string Description)(EventName @event) => (@event.Name, @event.Description);
    
    public static implicit operator string(EventName @event) => @event.Name;

    public static implicit operator EventName((string Name, string Description) @event) => new EventName(@event.Name, @event.Description);

    /// <summary>
    /// A bare string becomes both the name and the description; for example, "saved" gives
    /// ("saved", "saved").
    /// </summary>
    public static implicit operator EventName(string name) => new EventName(name, name);
}
