namespace TorraRix.Entities;

public enum UserStatus
{
    Active = 1 << 0,
    Inactive = 1 << 1,
    Pending = 1 << 2,

    /// <summary>
    /// All equals 7, so a mask test against it matches any status.
    /// </summary>
    All = Active | Inactive | Pending,

    // Names the services and authenticators use, same values: a created user waits for
    // confirmation; a confirmed (verified) user is active.
    Created = Pending,
    Confirmed = Active,
    Verified = Active
}
