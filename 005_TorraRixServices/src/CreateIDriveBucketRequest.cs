/*
 * Request body for creating a bucket with a given key pair and endpoint; some property names
 * differ from their JSON keys, such as BucketName, sent as "bucketTitle", and ServiceUrl, sent as
 * "endpoint".
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;

public class CreateIDriveBucketRequest
{
    [JsonPropertyName("accessKeyId")]
    public string AccessKeyID { get; set; }

    [JsonPropertyName("secretKey")]
    public string SecretKey { get; set; }

    [JsonPropertyName("bucketTitle")]
    public string BucketName { get; set; }

    [JsonPropertyName("endpoint")]
    public string ServiceUrl { get; set; }

    [JsonPropertyName("object_locking")]
    public bool ObjectLockEnabled { get; set; }
}
