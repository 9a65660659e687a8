namespace TorraRix.Entities;

/// <summary>
/// Bit values, so several operations can be combined in one mask.
/// </summary>
public enum AuditOperation : int
{
    Insert = 0x1,
    Update = 0x2,
    Delete = 0x4,
    // Names SaveLogs uses, same values.
    Created = Insert,
    Modified = Update,
    Deleted = Delete
}
