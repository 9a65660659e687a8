/*
 * Request body naming a user email and a bucket title, sent as camelCase JSON.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;

public class CreateStorageRequest
{
    [JsonPropertyName("userEmail")]
    public string UserEmail { get; set; }

    [JsonPropertyName("bucketTitle")]
    public string BucketTitle { get; set; }
}
