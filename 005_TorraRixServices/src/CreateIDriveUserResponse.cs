/*
 * Reply to a user-creation call; UserCreated is not nullable, so a reply without that key reads as
 * false.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;
public class CreateIDriveUserResponse
{

    [JsonPropertyName("user_created")]
    public bool UserCreated { get; set; }

    [JsonPropertyName("error")]
    public IDriveAPIError Error { get; set; }
}
