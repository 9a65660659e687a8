/*
 * Request body naming, by email, the user whose regions are listed.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;
public class IDriveListUserRegionsRequest
{
    [JsonPropertyName("email")]
    public string Email { get; set; }
}
