namespace TorraRix.Entities;

/// <summary>
/// A step of a sync cycle; the services store it as given.
/// </summary>
public class SyncCycleStep : BaseEntity
{
}
