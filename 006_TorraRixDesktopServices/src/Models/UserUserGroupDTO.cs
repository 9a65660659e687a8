/*
 * Value-type JSON shape that links a user, a user group and the UserUserGroup record.
 */
using TorraRix.Entities;
using System.Text.Json.Serialization;

namespace TorraRix.Desktop.Services.Models;

public struct UserUserGroupDTO
{
    [JsonPropertyName("user")]
    public User User { get; set; }
    [JsonPropertyName("userGroup")]
    public UserGroup UserGroup { get; set; }
    [JsonPropertyName("userUserGroup")]
    public UserUserGroup UserUserGroup { get; set; }
}
