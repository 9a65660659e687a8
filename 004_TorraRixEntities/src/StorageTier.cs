namespace TorraRix.Entities;

/// <summary>
/// All is zero, so it matches no bit in a mask test.
/// </summary>
public enum StorageTier
{
    All = 0x0,
    Perform = 0x1,
    Global = 0x2,
    Scale = 0x4,
    Archive = 0x8,
    BelneniaConnection = 0x10,
    // Names the services and agent use, same values.
    Hot = Perform,
    Standard = Global
}
