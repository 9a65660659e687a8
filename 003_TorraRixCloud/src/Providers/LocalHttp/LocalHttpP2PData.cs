using System.Text.Json;

namespace TorraRix.Cloud.Providers.LocalHttp;

/// <summary>
/// Cached P2P negotiation data.
/// Stored in the credentials data as part of the JSON wrapper.
/// </summary>
public class LocalHttpP2PData
{
    /// <summary>
    /// Connection mode, stored as int.
    /// </summary>
    public int ConnectionMode { get; set; }

    /// <summary>
    /// Detected NAT type, stored as int.
    /// </summary>
    public int DetectedNatType { get; set; }

    /// <summary>
    /// When NAT was detected (UTC).
    /// </summary>
    public DateTime? NatDetectedAt { get; set; }

    /// <summary>
    /// Our public IP as seen by the STUN server.
    /// </summary>
    public string? PublicIp { get; set; }

    /// <summary>
    /// Our STUN-discovered endpoint (ip:port).
    /// </summary>
    public string? StunEndpoint { get; set; }

    /// <summary>
    /// Available candidates.
    /// </summary>
    public string? Candidates { get; set; }

    /// <summary>
    /// Machine ID used for signal registration.
    /// </summary>
    public string? MachineId { get; set; }

    /// <summary>
    /// The QUIC port used for signal registration.
    /// </summary>
    public int QuicPort { get; set; }

    /// <summary>
    /// Service URL candidates from the server during last negotiation.
    /// </summary>
    public string[]? ServiceUrlCandidates { get; set; }

    /// <summary>
    /// Deserialize P2P data from a CredentialsData JSON string.
    /// Returns null if the string is null, empty, or invalid JSON.
    /// </summary>
    public static LocalHttpP2PData? FromCredentialsData(string? credentialsData)
    {
        if (string.IsNullOrEmpty(credentialsData))
            return null;

        try
        {
            // Case-insensitive so that both PascalCase and camelCase property names in the stored
            // JSON bind.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var wrapper = JsonSerializer.Deserialize<LocalHttpCredentialsWrapper>(credentialsData, options);
            return wrapper?.P2P;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Serialize P2P data into the CredentialsData JSON wrapper format.
    /// Preserves existing wrapper structure if credentials data already exists.
    /// </summary>
    public static string ToCredentialsData(string? existingCredentialsData, LocalHttpP2PData p2pData)
    {
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        LocalHttpCredentialsWrapper wrapper;

        if (!string.IsNullOrEmpty(existingCredentialsData))
        {
            try
            {
                // A JSON literal null deserializes to null, so it is replaced with an empty
                // wrapper.
                wrapper = JsonSerializer.Deserialize<LocalHttpCredentialsWrapper>(existingCredentialsData, options)
                       ?? new LocalHttpCredentialsWrapper();
            }
            catch
            {
                // Unparseable existing data is dropped entirely, including LicenseId and
                // LicenseKey, and only the new P2P data is written.
                wrapper = new LocalHttpCredentialsWrapper();
            }
        }
        else
        {
            wrapper = new LocalHttpCredentialsWrapper();
        }

        wrapper.P2P = p2pData;
        // Output uses the default PascalCase names, since the naming policy is left unset.
        return JsonSerializer.Serialize(wrapper, options);
    }
}

/// <summary>
/// JSON wrapper for the credentials data.
/// Stores license data alongside optional P2P negotiation data.
/// </summary>
public class LocalHttpCredentialsWrapper
{
    /// <summary>
    /// P2P negotiation data, or null if none is cached.
    /// </summary>
    public LocalHttpP2PData? P2P { get; set; }

    /// <summary>
    /// License ID. May be null.
    /// </summary>
    public Guid? LicenseId { get; set; }

    /// <summary>
    /// License key for server auth.
    /// </summary>
    public string? LicenseKey { get; set; }
}
