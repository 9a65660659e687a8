/*
 * Bucket list entry that pairs a bucket title with its "s3BucketName" value, both read from
 * camelCase JSON.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;

public class ListBucketsResponse
{
    [JsonPropertyName("bucketTitle")]
    public string BucketTitle { get; set; }

    [JsonPropertyName("s3BucketName")]
    public string s3BucketName { get; set; }
}
