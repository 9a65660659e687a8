/*
 * Plain data classes that Newtonsoft.Json fills from OneDrive (Microsoft Graph) responses: drive
 * items with parent and folder facets, sharing links, paged child listings and copy-monitor
 * status, plus a token holder. None holds logic; the JsonProperty names bind the API's camelCase
 * and "@"-prefixed annotation keys to the C# properties.
 */
using Newtonsoft.Json;

namespace TorraRix.Cloud.Providers.OneDrive;

#region OneDrive API Responses

public class OneDriveItem
{
    [JsonProperty("id")]
    public string Id { get; set; }
    
    [JsonProperty("name")]
    public string Name { get; set; }
    
    [JsonProperty("size")]
    public long Size { get; set; }
    
    [JsonProperty("lastModifiedDateTime")]
    public DateTimeOffset LastModifiedDateTime { get; set; }
    
    [JsonProperty("parentReference")]
    public ParentReference? ParentReference { get; set; }
    
    /// <summary>
    /// Folder declares no members, so this value tells only whether the JSON had a folder key; it
    /// stays null when the key is absent.
    /// </summary>
    [JsonProperty("folder")]
    public Folder? Folder { get; set; }
    
    [JsonProperty("@microsoft.graph.downloadUrl")]
    public string? DownloadUrl { get; set; }
}

public class ParentReference
{
    [JsonProperty("id")]
    public string Id { get; set; }
    
    [JsonProperty("path")]
    public string Path { get; set; }
}

public class Folder
{
}

public class OneDriveSharingLink
{
    /// <summary>
    /// No JsonProperty here or on WebUrl; Newtonsoft matches names case-insensitively by default,
    /// so "link" and "webUrl" still bind.
    /// </summary>
    public SharingLink? Link { get; set; }
}

public class SharingLink
{
    public string? WebUrl { get; set; }
}

public class OneDriveChildrenResponse
{
    public List<OneDriveItem>? Value { get; set; }
    
    /// <summary>
    /// Null when the response has no next-page link.
    /// </summary>
    [JsonProperty("@odata.nextLink")]
    public string? OdataNextLink { get; set; }
}

public class OneDriveCopyMonitorStatus
{
    [JsonProperty("status")]
    public string Status { get; set; }
    
    [JsonProperty("percentageComplete")]
    public double PercentageComplete { get; set; }
    
    [JsonProperty("resourceId")]
    public string ResourceId { get; set; }
    
    [JsonProperty("errorMessage")]
    public string? ErrorMessage { get; set; }
}

#endregion

public class OneDriveCredentials
{
    public string? AccessToken { get; set; }
    
    public string? RefreshToken { get; set; }
    
    public DateTime ExpiryTime { get; set; }
}
