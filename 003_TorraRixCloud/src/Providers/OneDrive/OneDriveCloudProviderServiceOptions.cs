/*
 * Holds the app registration's client id, tenant id and secret, bound from a configuration section
 * through the base constructor. Also holds the token endpoint's JSON reply, whose fields
 * Newtonsoft.Json maps by their OAuth 2.0 names.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace TorraRix.Cloud.Providers.OneDrive;

/// <summary>
/// The app registration used for the refresh_token grant.
/// </summary>
public class OneDriveCloudProviderServiceOptions : CloudProviderServiceOptions
{
    public OneDriveCloudProviderServiceOptions()
    {
    }

    public OneDriveCloudProviderServiceOptions(IConfiguration config, string configSectionName, bool validate = false) : base(config, configSectionName, validate)
    {
    }

    public string ClientId { get; set; }
    public string TenantId { get; set; }
    public string ClientSecret { get; set; }
}

/// <summary>
/// The token endpoint's answer (OAuth 2.0 names).
/// </summary>
public class OneDriveTokenResponse
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }

    /// <summary>
    /// Token lifetime in seconds, per OAuth 2.0; if the field is absent the property keeps its
    /// default of 0.
    /// </summary>
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }
}
