/*
 * Reply to removing a user region; the JSON "removed" flag is stored in the property named
 * UserCreated.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;
public class DeleteIDriveUserRegionResponse
{
    [JsonPropertyName("removed")]
    public bool? UserCreated { get; set; }

    [JsonPropertyName("error")]
    public IDriveAPIError Error { get; set; }
}
