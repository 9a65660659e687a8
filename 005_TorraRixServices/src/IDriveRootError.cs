/*
 * Outer JSON shape whose "error" key holds an IDriveErrorResponse.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;

public class IDriveRootError
{
    [JsonPropertyName("error")]
    public IDriveErrorResponse Error { get; set; }
}
