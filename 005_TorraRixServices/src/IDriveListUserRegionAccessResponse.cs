/*
 * Reply listing a user's access keys for one region, together with that region's "storage_dn"
 * value and any error.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;
public class IDriveListUserRegionAccessResponse
{
    [JsonPropertyName("storage_dn")]
    public string StorageDomain { get; set; }

    [JsonPropertyName("access_keys")]
    public IDriveUserRegionAccessKey[] AccessKeys { get; set; }

    [JsonPropertyName("error")]
    public IDriveAPIError Error { get; set; }
}
