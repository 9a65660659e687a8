/*
 * Reply holding a list of region entries under the "regions" key.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace TorraRix.Services;

public class IDriveRegions
{
    [JsonPropertyName("regions")]
    public List<IDriveRegionRes> Regions { get; set; }
}
