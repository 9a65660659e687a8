/*
 * Pairs a shared cloud drive and a project with the ProjectSharedCloudDrive record that links
 * them.
 */
namespace TorraRix.Services.DTO;

using TorraRix.Data;
    using TorraRix.Entities;

public class SharedCloudDriveProjectDTO : IDTO
{
    public SharedCloudDrive SharedCloudDrive { get; set; }
    public Project Project { get; set; }
    public ProjectSharedCloudDrive ProjectSharedCloudDrive { get; set; }
}
