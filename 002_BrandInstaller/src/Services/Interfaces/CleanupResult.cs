using System.Collections.Generic;

namespace BrandInstaller.Services.Interfaces;

/// <summary>
///     Result of an uninstall cleanup run.
/// </summary>
/// <param name="PendingReboot">Items that could only be scheduled for removal at the next reboot.</param>
/// <param name="Failed">Items that could not be removed.</param>
public sealed record CleanupResult(
    IReadOnlyList<string> PendingReboot,
    IReadOnlyList<string> Failed)
{
    /// <summary>True if at least one item could only be removed after a reboot.</summary>
    public bool RequiresReboot => PendingReboot.Count > 0;
}
