/*
 * Request body that identifies the storage to delete by user email and the "storage_dn" value held
 * in EndPoint.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;

public class DeleteStorageRequest
{

    [JsonPropertyName("email")]
    public string UserEmail { get; set; }

    [JsonPropertyName("storage_dn")]
    public string EndPoint { get; set; }
}
