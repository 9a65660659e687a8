namespace TorraRix.Entities;

/// <summary>
/// Ordinal values start at zero with None; keep this order, as values are persisted.
/// </summary>
public enum ChallengeType
{
    None,
    TOTP,
    SMS,
    // Names the authenticators use, same values.
    Unknown = None,
    SoftwareTokenMFA = TOTP,
    SMS_MFA = SMS
}
