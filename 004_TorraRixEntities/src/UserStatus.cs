namespace TorraRix.Entities;

public enum UserStatus
{
    Active = 1 << 0,
    Inactive = 1 << 1,
    Pending = 1 << 2,

    /// <summary>
    /// All equals 7, so a mask test against it matches any status.
    /// </summary>
    All = Active | Inactive | Pending
}
