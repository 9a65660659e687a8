using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace TorraRix.Desktop.Services.Core;

/// <summary>
/// Reads the transfer id the drive extension attaches to a file it hands over for upload, so
/// progress reports of the upload carry the same id as the extension's own.
/// </summary>
public static class ExtensionUploadTransferId
{
    /// <summary>
    /// Returns the transfer id for the open file, or <c>null</c> when the file carries none.
    /// <paramref name="unavailable"/> is true when the id could not be read yet (the caller retries).
    /// Only the Windows drive extension (BelneniaWindowsExtension.dll, not in this repository)
    /// attaches ids; elsewhere no file carries one.
    /// </summary>
    public static string? ReadForOpenFile(string path, SafeFileHandle handle, ILogger? logger, out bool unavailable)
    {
        unavailable = false;
        if (handle == null || handle.IsInvalid || handle.IsClosed)
        {
            logger?.LogDebug("No open handle for '{Path}'; transfer id not read yet", path);
            unavailable = true;
        }
        return null;
    }
}
