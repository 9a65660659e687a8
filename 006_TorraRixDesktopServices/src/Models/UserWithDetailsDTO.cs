/*
 * JSON shape for a user with details: identity, type and status fields plus nested lists of group,
 * project and drive entries.
 */
using TorraRix.Entities;
using System.Text.Json.Serialization;

namespace TorraRix.Desktop.Services.Models;

public struct UserWithDetailsDTO
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }
    [JsonPropertyName("email")]
    public string Email { get; set; }
    [JsonPropertyName("username")]
    public string Username { get; set; }
    [JsonPropertyName("firstname")]
    public string? Firstname { get; set; }
    [JsonPropertyName("lastname")]
    public string? Lastname { get; set; }
    [JsonPropertyName("userType")]
    public UserType UserType { get; set; }
    [JsonPropertyName("status")]
    public UserStatus Status { get; set; }
    /// <summary>
    /// Copies of this struct share these list references, and System.Text.Json leaves a list null
    /// when its key is absent.
    /// </summary>
    [JsonPropertyName("groups")]
    public List<UserUserGroupDTO> Groups { get; set; }
    [JsonPropertyName("projectsData")]
    public List<UserProjectPermissionDTO> ProjectsData { get; set; }
    [JsonPropertyName("drivesData")]
    public List<UserSharedCloudDrivePermissionDTO> DrivesData { get; set; }

}
