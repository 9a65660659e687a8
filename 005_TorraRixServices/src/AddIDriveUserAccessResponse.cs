/*
 * Shapes the JSON reply to a request that adds an access key: a nullable created flag, the issued
 * key pair under "data", and any error object.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;

public class IDriveAddAccessKeyData
{
    [JsonPropertyName("access_key")]
    public string AccessKey { get; set; }

    [JsonPropertyName("secret_key")]
    public string SecretKey { get; set; }
}

public class CreateIDriveAddAccessKeyResponse
{
    [JsonPropertyName("user_created")]
    public bool? UserCreated { get; set; }

    [JsonPropertyName("data")]
    public IDriveAddAccessKeyData Data { get; set; }

    [JsonPropertyName("error")]
    public IDriveAPIError Error { get; set; }
}
