/*
 * Reports a license check: IsValid and Error give the outcome, with the license and its nullable
 * expiry, type and connection limit.
 */
using TorraRix.Data;
using TorraRix.Entities;

namespace TorraRix.Services.Services;

public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public string Error { get; set; }
    public FastrLicense License { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public LicenseType? LicenseType { get; set; }
    public int? MaxConnections { get; set; }
}
