/*
 * Defines the two transfer directions, Upload as 1 and Download as 2.
 */
namespace TorraRix.Desktop.Agent.Controllers;

public enum MigrationType
{
    Upload = 1,
    Download = 2
}
