/*
 * Copies the running executable to the configured subfolder and name under the install path, and
 * returns that destination to the caller. When the installer already runs from the destination,
 * the copy is skipped and the same path is returned. Otherwise it creates the folder and streams
 * the bytes with 80 KB buffers, replacing any existing file.
 */
using System.IO;
using BrandInstaller.Configuration;
using BrandInstaller.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace BrandInstaller.Services.Implementations;

/// <summary>
/// Copies the running installer to {installPath}\{InstallerSubfolder}\{InstallerExeName}, where the
/// uninstall entry's UninstallString points.
/// </summary>
public class InstallerCopyService : IInstallerCopyService
{
    private readonly BrandConfig _config;
    private readonly ILogger<InstallerCopyService> _logger;

    public InstallerCopyService(BrandConfig config, ILogger<InstallerCopyService> logger)
    {
        _config = config;
        _logger = logger;
    }

    public async Task<string> CopyInstallerAsync(string installPath, CancellationToken ct = default)
    {
        // ProcessPath can be null, and without it there is nothing to copy.
        var source = Environment.ProcessPath
            ?? throw new InvalidOperationException("The path of the running installer is unknown.");
        var destination = Path.Combine(installPath, _config.Installer.InstallerSubfolder, _config.Installer.InstallerExeName);

        // A reinstall started from the copied installer would copy the file onto itself.
        if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogInformation("Installer already runs from the install path: {Destination}", destination);
            return destination;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        _logger.LogInformation("Copying installer {Source} -> {Destination}", source, destination);

        await using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, useAsync: true))
        await using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
        {
            await input.CopyToAsync(output, ct);
        }

        return destination;
    }
}
