namespace BrandInstaller.Services.Interfaces;

/// <summary>
/// Copies the running installer into the install path.
/// </summary>
public interface IInstallerCopyService
{
    /// <summary>
    /// Copies the currently running installer into the install path.
    /// Returns the destination file path.
    /// </summary>
    Task<string> CopyInstallerAsync(string installPath, CancellationToken ct = default);
}
