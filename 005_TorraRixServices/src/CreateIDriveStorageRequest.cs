/*
 * Request body for setting up storage for a user, with account name, bucket title, region, default
 * password, sharing flag and storage tier; being a struct, it is copied on assignment, so changes
 * to a copy do not reach the original.
 */
using TorraRix.Entities;
using System.Text.Json.Serialization;

namespace TorraRix.Services;

public struct CreateIDriveStorageRequest
{
    [JsonPropertyName("firstname")]
    public string FirstName { get; set; }

    [JsonPropertyName("userEmail")]
    public string UserEmail { get; set; }

    [JsonPropertyName("cloudAccountName")]
    public string CloudAccountName { get; set; }

    [JsonPropertyName("bucketTitle")]
    public string BucketTitle { get; set; }

    /// <summary>
    /// The JSON key is "region" although the property is named RegionName.
    /// </summary>
    [JsonPropertyName("region")]
    public string RegionName { get; set; }

    [JsonPropertyName("defaultPassword")]
    public string DefaultPassword { get; set; }

    [JsonPropertyName("shared")]
    public bool Shared { get; set; }

    [JsonPropertyName("storageTier")]
    public StorageTier StorageTier { get; set; }
}
