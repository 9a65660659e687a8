using Newtonsoft.Json;

namespace TorraRix.Cloud.Providers.GoogleDrive
{
    /// <summary>
    /// The token endpoint's answer (OAuth 2.0 names).
    /// </summary>
    public class GoogleDriveTokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }

    /// <summary>
    /// One shared drive of the drives list (Drive v3 names).
    /// </summary>
    public class GoogleDriveInfo
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("createdTime")]
        public DateTime? CreatedTime { get; set; }
    }
}
