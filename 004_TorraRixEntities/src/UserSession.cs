using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace TorraRix.Entities;

/// <summary>
/// A login session; open while LogoutDateTime is null, Terminate is false and ExpirationTime lies ahead.
/// </summary>
public class UserSession : BaseEntity, IExternalSessionInfo
{
    [Required] public Guid UserId { get; set; }
    [Required] public DateTime LoginDateTime { get; set; }
    public DateTime? LogoutDateTime { get; set; }
    [Required] public DateTime ExpirationTime { get; set; }
    [MaxLength(64)] public string IpAddress { get; set; }
    [MaxLength(512)] public string UserAgent { get; set; }
    public ChallengeType ChallengeType { get; set; }
    public string ExternalSession { get; set; }
    public string ExternalAccessToken { get; set; }
    [Required] public bool Terminate { get; set; }

    [JsonIgnore] public User User { get; set; }
}
