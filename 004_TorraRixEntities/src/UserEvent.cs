using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

/// <summary>
/// A user's subscription to a named event and how it is delivered.
/// </summary>
public class UserEvent : BaseEntity
{
    [Required] public Guid UserId { get; set; }
    [MaxLength(255), Required] public string EventName { get; set; }
    [Required] public EventSubscriber Subscriber { get; set; }

    [JsonIgnore] public User User { get; set; }
}
