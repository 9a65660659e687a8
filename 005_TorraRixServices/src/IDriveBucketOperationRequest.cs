/*
 * Request body for acting on an existing bucket, with owner email, bucket title, key pair and
 * endpoint; the key id goes out as "accessKeyID", while CreateIDriveBucketRequest uses
 * "accessKeyId".
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;
public class IDriveBucketOperationRequest
{
    [JsonPropertyName("userEmail")]
    public string UserEmail { get; set; }

    [JsonPropertyName("bucketTitle")]
    public string BucketTitle { get; set; }

    [JsonPropertyName("accessKeyID")]
    public string AccessKey { get; set; }

    [JsonPropertyName("secretKey")]
    public string SecretKey { get; set; }

    [JsonPropertyName("endpoint")]
    public string ServiceUrl { get; set; }
}
