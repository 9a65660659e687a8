/*
 * Carries one bucket's name, used space and object count, read from camelCase JSON;
 * CloudInfoResponse gathers a list of these.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;
public class BucketInfoResponse
{
    [JsonPropertyName("bucketName")]
    public string? BucketName { get; set; }

    [JsonPropertyName("usedSpaceSize")]
    public decimal UsedSpaceSize { get; set; }

    [JsonPropertyName("objectCount")]
    public long ObjectCount { get; set; }
}
