/*
 * Reply listing a user's regions, each with a region name, user and public bucket "_dn" values,
 * and a server-active flag. IsServerActive is not nullable, so a region entry without that key
 * reads as false.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;

public class IDriveUserRegion
{
    [JsonPropertyName("region")]
    public string Region { get; set; }

    [JsonPropertyName("user_dn")]
    public string UserDomain { get; set; }

    [JsonPropertyName("public_bucket_dn")]
    public string PublicBucketDomain { get; set; }

    [JsonPropertyName("server_active")]
    public bool IsServerActive { get; set; }
}

public class IDriveListUserRegionResponse
{
    [JsonPropertyName("user_regions")]
    public IDriveUserRegion[] Regions { get; set; }

    [JsonPropertyName("error")]
    public IDriveAPIError Error { get; set; }
}
