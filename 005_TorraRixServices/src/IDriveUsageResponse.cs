/*
 * Usage reply holding an array of per-date stats; downloads, uploads and disk used are doubles,
 * and the date is kept as an unparsed string. Both types are structs.
 */
using System.Text.Json.Serialization;

namespace TorraRix.Services;
public struct IDriveUsageStats
{
    [JsonPropertyName("downloads")]
    public double Downloads { get; set; }

    [JsonPropertyName("uploads")]
    public double Uploads { get; set; }

    [JsonPropertyName("disk_used")]
    public double DiskUsed { get; set; }

    [JsonPropertyName("date")]
    public string Date { get; set; }
}

public struct IDriveUsage
{
    [JsonPropertyName("usage_stats")]
    public IDriveUsageStats[] UsageStates { get; set; }
}
