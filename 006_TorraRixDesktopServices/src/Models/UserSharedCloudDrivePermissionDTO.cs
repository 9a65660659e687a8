/*
 * JSON shape that pairs a user and a shared cloud drive with a permission record. The property
 * SharedClouDrive maps to the "sharedCloudDrive" key.
 */
using TorraRix.Entities;
using System.Text.Json.Serialization;

namespace TorraRix.Desktop.Services.Models;

public struct UserSharedCloudDrivePermissionDTO
{
    [JsonPropertyName("user")]
    public User User { get; set; }
    [JsonPropertyName("sharedCloudDrive")]
    public SharedCloudDrive SharedClouDrive { get; set; }
    [JsonPropertyName("permission")]
    public UserSharedCloudDrivePermission Permission { get; set; }
}
