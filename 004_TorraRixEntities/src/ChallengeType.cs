namespace TorraRix.Entities;

/// <summary>
/// Ordinal values start at zero with None; keep this order, as values are persisted.
/// </summary>
public enum ChallengeType
{
    None,
    TOTP,
    SMS
}
