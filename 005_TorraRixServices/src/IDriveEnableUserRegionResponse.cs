/*
 * Reply to enabling storage in a region: a nullable added flag, the resulting "storage_dn" value,
 * and any error.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;

public class IDriveEnableUserRegionResponse
{
    [JsonPropertyName("storage_added")]
    public bool? IsStorageAdded { get; set; }

    [JsonPropertyName("storage_dn")]
    public string StorageDomain { get; set; }

    [JsonPropertyName("error")]
    public IDriveAPIError Error { get; set; }
}
