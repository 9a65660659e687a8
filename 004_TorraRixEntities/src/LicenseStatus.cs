namespace TorraRix.Entities;

/// <summary>
/// Stored as ints; add new states at the end rather than renumbering.
/// </summary>
public enum LicenseStatus
{
    Generated = 0,
    Activated = 1,
    Expired = 2,
    Revoked = 3,
    Suspended = 4,
    // Names the licence service uses, same values.
    Pending = Generated,
    Active = Activated
}
