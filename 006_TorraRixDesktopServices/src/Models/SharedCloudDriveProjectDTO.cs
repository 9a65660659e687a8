/*
 * Groups a shared cloud drive, a project and the entity linking the two into one value.
 */
using TorraRix.Entities;

namespace TorraRix.Desktop.Services.Models;

public struct SharedCloudDriveProjectDTO
{
    public SharedCloudDrive SharedCloudDrive { get; set; }
    public Project Project { get; set; }
    public ProjectSharedCloudDrive ProjectSharedCloudDrive { get; set; }
}
