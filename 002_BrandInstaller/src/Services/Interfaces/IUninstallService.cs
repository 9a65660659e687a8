/*
 * Uninstall outcome and its service contract; RequiresReboot is true exactly when
 * PendingRebootPaths is non-empty, and ShellRestartFailed defaults to false.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrandInstaller.Services.Interfaces;

public sealed record UninstallResult(
    IReadOnlyList<string> PendingRebootPaths,
    bool ShellRestartFailed = false)
{
    public bool RequiresReboot => PendingRebootPaths.Count > 0;
}

public interface IUninstallService
{
    Task<UninstallResult> UninstallAsync(CancellationToken ct = default);
}
