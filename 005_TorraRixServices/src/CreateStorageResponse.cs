/*
 * Reply carrying the access key, secret key and endpoint issued for newly created storage.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;

public class CreateStorageResponse
{
    [JsonPropertyName("accessKey")]
    public string AccessKey { get; set; }

    [JsonPropertyName("secretKey")]
    public string SecretKey { get; set; }

    [JsonPropertyName("endpoint")]
    public string Endpoint { get; set; }
}
